/*
 * Defines a library of named PhysMove definitions as shared static readonly instances, each built
 * by a chain of builder calls on a name and a length. In every move, the first values of the
 * tuples given to T start at 0 and end at that length. The first arguments of Dash, Twist, Whoosh
 * and Hit are all smaller than it, and each T is directly followed by a Gain call. Where a move
 * has several T calls, the first names the limb used by Hit. The later ones carry a smaller first
 * Gain value, except in PalmBlast and OverheadSmash, where both hands match.
 */
using UnityEngine;

namespace NR.Anim
{
    /// <summary>
    /// Static initializers run in textual order on first use of the class. An exception in any
    /// builder chain therefore becomes a TypeInitializationException for every field here.
    /// </summary>
    public static class Moves
    {
        // ---------------- punches ----------------

        public static readonly PhysMove Jab = new PhysMove("jab", 0.26f)
            .T(Limb.RHand, (0f, 0.22f, 0.35f, 0.25f), (0.07f, 0.08f, 0.42f, 1.05f), (0.14f, 0.1f, 0.42f, 0.95f), (0.26f, 0.24f, 0.3f, 0.3f))
            .Gain(210, 18, 520)
            .T(Limb.LHand, (0f, -0.22f, 0.38f, 0.3f), (0.26f, -0.22f, 0.38f, 0.3f)).Gain(90, 12, 420)
            .Dash(0.02f, 0f, 0f, 1.6f)
            .Twist(0.02f, -160f)
            .Whoosh(0.03f, 0.3f, 1.3f)
            .Hit(0.09f, Limb.RHand, 1.7f, 75f, 0f, 0.4f, 2.2f);

        /// <summary>
        /// Mirrors Jab with the hands swapped: the second tuple values and Twist's second argument
        /// change sign. The length and the Dash, Twist and Hit magnitudes are slightly larger.
        /// </summary>
        public static readonly PhysMove Cross = new PhysMove("cross", 0.3f)
            .T(Limb.LHand, (0f, -0.22f, 0.36f, 0.25f), (0.08f, -0.05f, 0.44f, 1.1f), (0.16f, -0.08f, 0.44f, 0.95f), (0.3f, -0.24f, 0.3f, 0.3f))
            .Gain(210, 18, 520)
            .T(Limb.RHand, (0f, 0.24f, 0.34f, 0.3f), (0.3f, 0.22f, 0.36f, 0.28f)).Gain(90, 12, 420)
            .Dash(0.02f, 0f, 0f, 1.8f)
            .Twist(0.03f, 170f)
            .Whoosh(0.03f, 0.3f, 1.25f)
            .Hit(0.1f, Limb.LHand, 1.7f, 85f, 0f, 0.5f, 2.6f);

        /// <summary>
        /// From here on Hit takes ten arguments instead of seven. The right-hand track's second
        /// value swings from 0.65 to -0.1 between 0.1 and 0.17, and Hit at 0.15 falls inside that
        /// swing.
        /// </summary>
        public static readonly PhysMove Hook = new PhysMove("hook", 0.34f)
            .T(Limb.RHand, (0f, 0.45f, 0.35f, 0.1f), (0.1f, 0.65f, 0.42f, 0.7f), (0.17f, -0.1f, 0.45f, 0.95f), (0.34f, 0.1f, 0.3f, 0.35f))
            .Gain(220, 17, 540)
            .T(Limb.LHand, (0f, -0.2f, 0.4f, 0.3f), (0.34f, -0.2f, 0.4f, 0.3f)).Gain(90, 12, 420)
            .Dash(0.04f, 0f, 0f, 1.5f)
            .Twist(0.06f, -260f)
            .Whoosh(0.07f, 0.4f, 1.1f)
            .Hit(0.15f, Limb.RHand, 1.75f, 120f, -4.5f, 1.2f, 2.5f, true, false, 0f);

        /// <summary>
        /// The left-hand track's third value climbs from -0.25 to 0.85 between 0.1 and 0.2, and Hit
        /// at 0.18 falls inside that climb. Its sixth Hit value, 13, is the largest positive one in
        /// the library.
        /// </summary>
        public static readonly PhysMove Uppercut = new PhysMove("uppercut", 0.4f)
            .T(Limb.LHand, (0f, -0.2f, -0.2f, 0.25f), (0.1f, -0.12f, -0.25f, 0.6f), (0.2f, -0.05f, 0.85f, 0.85f), (0.4f, -0.2f, 0.4f, 0.3f))
            .Gain(230, 17, 560)
            .T(Limb.RHand, (0f, 0.22f, 0.38f, 0.3f), (0.4f, 0.22f, 0.38f, 0.3f)).Gain(90, 12, 420)
            .Dash(0.05f, 0f, 0.6f, 1.6f)
            .Whoosh(0.1f, 0.45f, 0.95f)
            .Hit(0.18f, Limb.LHand, 1.8f, 150f, 0f, 13f, 1.5f, true, false, 3f);

        // ---------------- kicks ----------------

        public static readonly PhysMove Roundhouse = new PhysMove("roundhouse", 0.52f)
            .T(Limb.RFoot, (0f, 0.15f, -0.95f, -0.1f), (0.13f, 0.75f, -0.2f, 0.45f), (0.24f, -0.25f, 0.25f, 1.05f), (0.34f, -0.5f, 0.1f, 0.6f), (0.52f, 0.12f, -0.95f, 0f))
            .Gain(240, 16, 620)
            .T(Limb.RHand, (0f, 0.4f, 0.3f, -0.1f), (0.3f, 0.55f, 0.25f, -0.25f), (0.52f, 0.25f, 0.3f, 0.2f)).Gain(80, 11, 420)
            .T(Limb.LHand, (0f, -0.3f, 0.4f, 0.3f), (0.52f, -0.3f, 0.4f, 0.3f)).Gain(80, 11, 420)
            .Dash(0.06f, 0f, 0.4f, 1.8f)
            .Twist(0.1f, -420f)
            .Whoosh(0.14f, 0.6f, 0.9f)
            .Hit(0.24f, Limb.RFoot, 2f, 260f, -6f, 5f, 15f, true, true, 5f);

        /// <summary>
        /// Roundhouse on the other foot, with the track's second values and the fifth Hit value
        /// flipped in sign. Twist's second argument is 620 against -420, and the length is 0.6
        /// against 0.52.
        /// </summary>
        public static readonly PhysMove SpinKick = new PhysMove("spinkick", 0.6f)
            .T(Limb.LFoot, (0f, -0.15f, -0.95f, -0.1f), (0.2f, -0.6f, -0.3f, -0.5f), (0.33f, 0.2f, 0.3f, 1.1f), (0.45f, 0.5f, 0f, 0.6f), (0.6f, -0.12f, -0.95f, 0f))
            .Gain(240, 16, 620)
            .T(Limb.RHand, (0f, 0.3f, 0.35f, 0.2f), (0.6f, 0.3f, 0.35f, 0.2f)).Gain(70, 11, 420)
            .Dash(0.05f, 0f, 0.8f, 2f)
            .Twist(0.08f, 620f)
            .Whoosh(0.22f, 0.65f, 0.85f)
            .Hit(0.33f, Limb.LFoot, 2.1f, 300f, 4f, 6f, 17f, true, true, 6f);

        /// <summary>
        /// Dash's fourth argument, 3.2, is the largest here. Both hand tracks share keyframe times
        /// 0, 0.18 and 0.36 with mirrored second values.
        /// </summary>
        public static readonly PhysMove Knee = new PhysMove("knee", 0.36f)
            .T(Limb.RFoot, (0f, 0.12f, -0.95f, -0.1f), (0.1f, 0.1f, -0.35f, 0.5f), (0.18f, 0.06f, -0.05f, 0.8f), (0.36f, 0.12f, -0.95f, 0.05f))
            .Gain(240, 17, 600)
            .T(Limb.RHand, (0f, 0.25f, 0.5f, 0.6f), (0.18f, 0.2f, 0.2f, 0.4f), (0.36f, 0.24f, 0.35f, 0.3f)).Gain(110, 13, 420)
            .T(Limb.LHand, (0f, -0.25f, 0.5f, 0.6f), (0.18f, -0.2f, 0.2f, 0.4f), (0.36f, -0.24f, 0.35f, 0.3f)).Gain(110, 13, 420)
            .Dash(0.03f, 0f, 1.2f, 3.2f)
            .Whoosh(0.06f, 0.4f, 1f)
            .Hit(0.17f, Limb.RFoot, 1.8f, 170f, 0f, 9f, 4f, true, false, 2f);

        /// <summary>
        /// Its sixth Hit value, -22, is negative, which it shares only with OverheadSmash.
        /// </summary>
        public static readonly PhysMove AxeKick = new PhysMove("axekick", 0.55f)
            .T(Limb.RFoot, (0f, 0.12f, -0.95f, 0f), (0.15f, 0.2f, 0.3f, 0.7f), (0.26f, 0.15f, 1f, 0.85f), (0.36f, 0.1f, -0.5f, 0.95f), (0.55f, 0.12f, -0.95f, 0.1f))
            .Gain(250, 16, 640)
            .T(Limb.LHand, (0f, -0.35f, 0.3f, 0.1f), (0.55f, -0.35f, 0.3f, 0.1f)).Gain(70, 11, 420)
            .Dash(0.05f, 0f, 0.5f, 1.5f)
            .Whoosh(0.24f, 0.6f, 0.8f)
            .Hit(0.34f, Limb.RFoot, 2f, 280f, 0f, -22f, 3f, true, true, 2f);

        // ---------------- two-handed ----------------

        public static readonly PhysMove PalmBlast = new PhysMove("palm", 0.4f)
            .T(Limb.RHand, (0f, 0.2f, 0.25f, 0.1f), (0.12f, 0.12f, 0.3f, 0.2f), (0.2f, 0.06f, 0.4f, 1.1f), (0.4f, 0.2f, 0.3f, 0.3f))
            .Gain(230, 17, 560)
            .T(Limb.LHand, (0f, -0.2f, 0.25f, 0.1f), (0.12f, -0.12f, 0.3f, 0.2f), (0.2f, -0.06f, 0.4f, 1.1f), (0.4f, -0.2f, 0.3f, 0.3f))
            .Gain(230, 17, 560)
            .Dash(0.1f, 0f, 0f, 2.6f)
            .Whoosh(0.13f, 0.5f, 1f)
            .Hit(0.2f, Limb.RHand, 1.9f, 220f, 0f, 4f, 20f, true, true, 4f);

        /// <summary>
        /// Exact mirror of ClawL in the second tuple values, Twist's second argument and the fifth
        /// Hit value.
        /// </summary>
        public static readonly PhysMove ClawR = new PhysMove("clawR", 0.3f)
            .T(Limb.RHand, (0f, 0.6f, 0.7f, 0.2f), (0.09f, 0.45f, 0.75f, 0.75f), (0.16f, -0.25f, 0.1f, 1f), (0.3f, 0.05f, 0.1f, 0.4f))
            .Gain(240, 16, 600)
            .T(Limb.LHand, (0f, -0.3f, 0.2f, 0.2f), (0.3f, -0.3f, 0.2f, 0.2f)).Gain(80, 11, 420)
            .Dash(0.03f, 0f, 0f, 2f)
            .Twist(0.05f, -240f)
            .Whoosh(0.07f, 0.45f, 1.2f)
            .Hit(0.14f, Limb.RHand, 1.85f, 130f, -3f, 0.8f, 3f, true, false, 0f);

        /// <summary>
        /// Only Whoosh's third argument, 1.15 against 1.2, breaks the mirror with ClawR.
        /// </summary>
        public static readonly PhysMove ClawL = new PhysMove("clawL", 0.3f)
            .T(Limb.LHand, (0f, -0.6f, 0.7f, 0.2f), (0.09f, -0.45f, 0.75f, 0.75f), (0.16f, 0.25f, 0.1f, 1f), (0.3f, -0.05f, 0.1f, 0.4f))
            .Gain(240, 16, 600)
            .T(Limb.RHand, (0f, 0.3f, 0.2f, 0.2f), (0.3f, 0.3f, 0.2f, 0.2f)).Gain(80, 11, 420)
            .Dash(0.03f, 0f, 0f, 2f)
            .Twist(0.05f, 240f)
            .Whoosh(0.07f, 0.45f, 1.15f)
            .Hit(0.14f, Limb.LHand, 1.85f, 130f, 3f, 0.8f, 3f, true, false, 0f);

        // ---------------- flashy ----------------

        public static readonly PhysMove Backhand = new PhysMove("backhand", 0.36f)
            .T(Limb.RHand, (0f, -0.4f, 0.4f, 0.4f), (0.1f, -0.5f, 0.45f, 0.7f), (0.18f, 0.6f, 0.45f, 0.95f), (0.36f, 0.3f, 0.2f, 0.3f))
            .Gain(250, 16, 620)
            .Dash(0.04f, 0f, 0f, 1.8f)
            .Twist(0.08f, 380f)
            .Whoosh(0.1f, 0.5f, 1f)
            .Hit(0.17f, Limb.RHand, 1.9f, 190f, 15f, 4f, 5f, true, true, 5f);

        /// <summary>
        /// Carries the largest fourth and seventh Hit values in the library, 320 and 26.
        /// </summary>
        public static readonly PhysMove FrontKick = new PhysMove("frontkick", 0.44f)
            .T(Limb.RFoot, (0f, 0.12f, -0.95f, -0.1f), (0.12f, 0.1f, -0.2f, 0.35f), (0.2f, 0.08f, 0.05f, 1.2f), (0.3f, 0.1f, -0.2f, 0.7f), (0.44f, 0.12f, -0.95f, 0f))
            .Gain(260, 16, 660)
            .T(Limb.RHand, (0f, 0.35f, 0.25f, -0.1f), (0.44f, 0.35f, 0.25f, -0.1f)).Gain(70, 11, 420)
            .T(Limb.LHand, (0f, -0.35f, 0.25f, -0.1f), (0.44f, -0.35f, 0.25f, -0.1f)).Gain(70, 11, 420)
            .Dash(0.06f, 0f, 0.3f, 2.4f)
            .Whoosh(0.12f, 0.6f, 0.85f)
            .Hit(0.2f, Limb.RFoot, 2.1f, 320f, 0f, 5f, 26f, true, true, 6f);

        /// <summary>
        /// The only move without a Hit call. Its foot track's third value dips to -1.05 at 0.26,
        /// below the -0.95 it starts and ends at, and its Gain values are the highest here.
        /// </summary>
        public static readonly PhysMove Stomp = new PhysMove("stomp", 0.5f)
            .T(Limb.RFoot, (0f, 0.12f, -0.95f, 0f), (0.16f, 0.15f, -0.1f, 0.4f), (0.26f, 0.14f, -1.05f, 0.55f), (0.5f, 0.12f, -0.95f, 0.1f))
            .Gain(280, 16, 700)
            .Dash(0.05f, 0f, 1.5f, 1.2f)
            .Whoosh(0.18f, 0.5f, 0.8f);

        /// <summary>
        /// Both hands share keyframe times and third and fourth values with mirrored second values
        /// and equal Gains, yet Hit names only the right hand.
        /// </summary>
        public static readonly PhysMove OverheadSmash = new PhysMove("smash", 0.5f)
            .T(Limb.RHand, (0f, 0.25f, 0.6f, 0.2f), (0.14f, 0.2f, 1.15f, 0.3f), (0.26f, 0.12f, -0.2f, 1f), (0.5f, 0.25f, 0.2f, 0.3f))
            .Gain(260, 16, 660)
            .T(Limb.LHand, (0f, -0.25f, 0.6f, 0.2f), (0.14f, -0.2f, 1.15f, 0.3f), (0.26f, -0.12f, -0.2f, 1f), (0.5f, -0.25f, 0.2f, 0.3f))
            .Gain(260, 16, 660)
            .Dash(0.08f, 0f, 1f, 2f)
            .Whoosh(0.18f, 0.6f, 0.75f)
            .Hit(0.25f, Limb.RHand, 2f, 300f, 0f, -24f, 4f, true, true, 2f);
    }
}
