/*
 * Names six body parts: both hands, both feet, head and torso.
 */
namespace NR.Anim
{
    public enum Limb { RHand, LHand, RFoot, LFoot, Head, Torso }
}
