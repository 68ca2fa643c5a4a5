/*
 * Gives same-team allies near the caster a timed cloak, with a chakra beam and staggered sounds
 * for each one. Update picks the allies and casts only when one of them is hurt or several are
 * under pressure. Do then either plays a mounted cast from phase 2 on or dashes to an ally and
 * plays a touch clip. In both branches Give runs once, on the first matching event or after the
 * animation.
 */
namespace NR.SixPaths {

    public class SnChakraTransferAbility : SnAbility {
        protected override bool AnyPhase => true;
        protected override float InitialCooldown => UnityEngine.Random.Range(4f, 8f);
        private const float Range = 18f, Seconds = 10f;

        /// <summary>
        /// Candidates exclude the caster, both kinds of shadow clone, and allies who already have a
        /// cloak. They are ordered by health fraction, lowest first, and capped at eight.
        /// </summary>
        private System.Collections.Generic.List<Landfall.TABS.Unit> Allies() {
            var from = Center;
            return new System.Collections.Generic.List<Landfall.TABS.Unit>(System.Linq.Enumerable.Take(
                System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(Combat.AllAlive(), u => u && u != unit && u.Team == unit.Team && !u.GetComponent<SnCloneUnit>() && !u.GetComponent<NR.Selbezo.ShadowCloneUnit>() && UnityEngine.Vector3.Distance(Combat.Pos(u), from) < Range && !u.GetComponent<SnAllyCloak>()),
                u => NR.Hero.MoveAbility.Hp01(u)), 8));
        }

        protected override void Update() {
            base.Update();
            if (!Usable || !Ready || IsClone) return;
            var allies = Allies();
            if (allies.Count == 0) return;
            int hurt = System.Linq.Enumerable.Count(allies, u => NR.Hero.MoveAbility.Hp01(u) < 0.8f);
            int crowded = System.Linq.Enumerable.Count(allies, u => Combat.EnemiesIn(unit, Combat.Pos(u), 7f).Count > 0);
            // The cast needs at least one ally below 80% health, or at least two allies with an
            // enemy within 7 units, unless Forced.
            if (hurt == 0 && crowded < 2 && !Forced) return;
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = UnityEngine.Random.Range(22f, 28f);
            StartCoroutine(Do(allies));
        }

        private System.Collections.IEnumerator Do(System.Collections.Generic.List<Landfall.TABS.Unit> allies) {
            Begin();
            look.Emote("determined", 2f);
            if (SL) SL.Glow(3);
            bool given = false;
            // From phase 2 on, when K exists, the mounted cast waits until the clip's "cast" event
            // time, using 0.33 s when the event time is not found.
            if (Phase >= 2 && K) {
                RiderCast(0f, "sn_avatar_cast");
                yield return Wait(NR.Hero.MoveAbility.EventTime(Clip("sn_avatar_cast"), "cast", .33f));
                Give(allies);
                given = true;
                yield return Wait(0.6f);
            } else {
                // The caster moves to whichever of the three most-hurt living allies is closest to
                // Center.
                var first = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(System.Linq.Enumerable.Take(allies, 3), Combat.Alive), u => (Combat.Pos(u) - Center).sqrMagnitude));
                if (first && A && Combat.Flat(Combat.Pos(first) - A.transform.position) > 1.2f) yield return DashTo(first, 0.62f * A.Scale, 9f, look.RunClip, 1.6f);
                if (first) Face(Combat.Chest(first));
                // The event names accepted cover each candidate clip, since Clip may fall back to
                // a clip with different event names.
                yield return Play(Clip("sn_chakra_transfer", "md_limbo", "nr_sign_clone"), first, e => { if (!given && (e == "transfer" || e == "touch" || e == "limbo" || e == "sign")) { given = true; Give(allies); } }, 1f, 0f, new[] { "transfer" }, 0.5f, .06f);
            }
            if (!given) Give(allies);
            if (SL) SL.Glow(0);
            Finish();
        }

        private void Give(System.Collections.Generic.List<Landfall.TABS.Unit> allies) {
            // The beam starts at the rider's or K body's bone 1 in the mounted phase, and at the
            // avatar's bone 9 otherwise.
            var hand = Phase >= 2 && K ? (SL.Rider ? SL.Rider.B[1] : K.Body.B[1]) : A ? A.B[9] : null;
            if (hand) { if (NR.Hero.HeroSfx.Has("sn_transfer")) NR.Hero.HeroSfx.Exact(hand.position, 1f, "sn_transfer"); else NR.Hero.HeroSfx.Pick(hand.position, 1f, "md_regen"); }
            int ping = 0;
            foreach (var v in allies) {
                if (!Combat.Alive(v)) continue;
                var chest = v.data.torso ? v.data.torso : v.data.mainRig ? v.data.mainRig.transform : null;
                if (hand && chest) NR.Fx.SnFx.ChakraTransfer(hand, chest);
                // Only the first four allies with a chest get a ping, at 0.42, 0.535, 0.65 and
                // 0.765 s with falling volume.
                if (chest && ping < 4) {
                    float vol = new[] { 1f, .85f, .7f, .6f }[ping];
                    var at = chest;
                    NR.Hero.HeroRunner.Delay(0.42f + 0.115f * ping, () => { if (at) NR.Hero.HeroSfx.Exact(at.position, vol, "sn_transfer_ally"); });
                    ping++;
                }
                // Every living ally gets the cloak, whether or not it had a chest for the beam.
                SnAllyCloak.Give(v, Seconds, 0.3f, 1.5f);
            }
        }
    }
}
