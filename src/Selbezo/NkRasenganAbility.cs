using NR.Anim;
using UnityEngine;

namespace NR.Selbezo
{
    /// <summary>
    /// The fox form's Rasengan: the same ball as NrRasenganAbility, red, using the fox form's own
    /// form and strike clips when they exist and falling back to the base ones otherwise.
    /// </summary>
    public class NkRasenganAbility : NrRasenganAbility
    {
        // $: the red ball sits in the forepaw
        protected override Vector3 HoldAt => new Vector3(-0.05f, -0.25f, 0f);

        protected override bool ForAlt => true;
        protected override bool Red => true;

        /// <summary>
        /// The fox form clip is used when present, otherwise the base form clip.
        /// </summary>
        protected override string FormClip => AnimClip.Has("nk_rasengan_form") ? "nk_rasengan_form" : "nr_rasengan_form";
        /// <summary>
        /// Without a look component, the run clip falls back to nk_run.
        /// </summary>
        protected override string RunClip => look ? look.RunClip : "nk_run";
        /// <summary>
        /// The fox strike clip is used when present, otherwise the base strike clip.
        /// </summary>
        protected override string StrikeClip => AnimClip.Has("nk_rasengan_strike") ? "nk_rasengan_strike" : "nr_rasengan_strike";
        protected override float Damage => 2400f;
        protected override float Speed => 40f;
        protected override float Size => 0.46f;
        protected override bool Helper => false;
        protected override float InitialCooldown => Random.Range(3f, 6f);
    }
}
