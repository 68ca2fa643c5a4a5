namespace NR.Madara
{
    /// <summary>Base for the abilities of the alternate form; they are not tied to a phase.</summary>
    public abstract class GodAbility : MadaraAbility
    {
        protected override bool ForAlt => true;
        /// <summary>
        /// False keeps these abilities bound to the phase rules instead of running in any phase.
        /// </summary>
        protected override bool AnyPhase => false;
    }
}
