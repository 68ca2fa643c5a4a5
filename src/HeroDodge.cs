using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using NR.Hero;
using NR.Abilities;

namespace NR
{
    /// <summary>
    /// The dodging hero: every incoming melee blow, shot or blast aimed at one of our free heroes gets a roll against the
    /// hero's own escape chance. An escaped hit leaves the hero briefly immune, so the same attack's follow-up hits pass
    /// through instead of being rolled for again.
    /// </summary>
    public static class HeroDodge
    {
        public static int Escapes; public static int Rolls; public static int Swings; public static int Shots; public static int Blasts;
        public static bool Enabled => NRPlugin.Dodge;
        static readonly Dictionary<Unit, float> immuneUntil = new Dictionary<Unit, float>();
        static readonly Dictionary<Unit, float> nextTry = new Dictionary<Unit, float>();

        /// <summary>
        /// Height scale times a mass factor; a 60 mass rig gives sqrt(4) = 2, and light rigs never
        /// drop below 1.
        /// </summary>
        static float Size(Unit u) => u && u.data && u.data.mainRig ? u.transform.localScale.y * Mathf.Max(1, Mathf.Sqrt(u.data.mainRig.mass / 15f)) : 1f;

        /// <summary>The unit's look, if it is one of ours and is free to dodge (not dead, not mid fall, not busy).</summary>
        static HeroLook Free(Unit u)
        {
            // SureHit > 0 means a hit this mod forces, which must never be dodged.
            if (!Enabled || !Combat.Alive(u) || Combat.SureHit > 0 || Fx.Cutscene.Playing || !NRAbility.InBattle || u.data.fallTime > .3f
                || u.GetComponent<NRParalyzed>()) return null;
            if (NRAbility.Running(u) is Hero.HeroAbility ha && ha.Cinematic) return null;   // mid cast or choreography: untouchable
            var plain = Hero.PlainLook.Of(u);
            if (plain && plain.Control) return null;
            if (CrossMod.Busy(u)) return null;     // another installed mod is driving this one
            var look = u.GetComponent<HeroLook>();
            return look && look.Avatar && !look.Dying ? look : null;
        }

        static bool Immune(Unit u) => immuneUntil.TryGetValue(u, out float t) && Time.time < t;
        /// <summary>
        /// Takes the later end time, so a short immunity never shortens a longer one.
        /// </summary>
        public static void MakeImmune(Unit u, float seconds) { if (u) immuneUntil[u] = Mathf.Max(Immune(u) ? immuneUntil[u] : 0, Time.time + seconds); }

        /// <summary>One incoming hit against a free character: roll for a way out and, on success, let the look play the escape.</summary>
        static bool Roll(HeroLook look, Unit attacker, Vector3 point, Vector3 dir, HitInfo.Kind kind, bool big, float damage)
        {
            var u = look.Unit;
            float now = Time.time;
            if (nextTry.TryGetValue(u, out float t) && now < t) return false;   // overlapping sources (a burst, a swarm) are one decision
            // Blocks new rolls for 0.35 s whether this roll wins or not.
            nextTry[u] = now + .35f;
            Rolls++;
            float c = look.EscapeChance(kind, big, damage) * NRPlugin.DodgeChance;
            // A chance of 1 or more always escapes; 0 or less only passes on a random value of
            // exactly 0.
            if (Random.value > c) return false;
            // A won roll still fails if the look cannot play an escape.
            if (!look.Escape(attacker, point, dir, kind, big)) return false;
            Escapes++;
            return true;
        }

        /// <summary>A hit heading for <paramref name="victim"/> through the game's own damage entry point.</summary>
        public static bool TryDodge(Unit victim, Unit attacker, Vector3 dir, float damage, bool magic = false)
        {
            if (!victim) return false;
            if (Immune(victim)) return true;                     // a hit that already won and is generating its own others: let it
            var look = Free(victim);
            if (!look) return false;
            // Hits under 4 damage, from teammates or from itself are not rolled.
            if (!attacker || attacker == victim || attacker.Team == victim.Team || damage < 4) return false;
            if (!HitInfo.Get(victim, out var point, out var rb, out var kind, out var src))
            {
                point = Combat.Chest(victim);
                kind = magic ? HitInfo.Kind.Blast : HitInfo.Kind.Projectile;
            }
            // Big: blasts, hits above 12% of max health, or an attacker over twice the victim's
            // size.
            bool big = kind == HitInfo.Kind.Blast || (victim.data.maxHealth > 0 && damage > victim.data.maxHealth * .12f)
                       || Size(attacker) > Size(victim) * 2f;
            // With no usable direction, uses the line from attacker to victim.
            var pdir = dir.sqrMagnitude > 1e-4f ? dir.normalized : (Combat.Pos(victim) - Combat.Pos(attacker)).normalized;
            if (!Roll(look, attacker, point, pdir, kind, big, damage)) return false;
            MakeImmune(victim, .35f);   // covers the window in which new rolls are blocked
            return true;
        }

        /// <summary>One melee blow about to land on <paramref name="victim"/>; <paramref name="aim"/> is where the attack is
        /// pointed. The look may block or parry it with its own stance first; otherwise the hero rolls to escape.</summary>
        public static void SwingAt(Unit victim, Unit attacker, Vector3 aim, HitInfo.Kind kind, float swingTime, Component weapon = null)
        {
            if (!victim || Immune(victim)) return;   // a blow that already won and is generating its own others: let it
            var look = Free(victim);
            if (!look || !Combat.Alive(attacker) || attacker.Team == victim.Team) return;
            var off = Combat.Pos(victim) - Combat.Pos(attacker); off.y = 0;
            // Only close swings are rolled; reach grows with attacker size, e.g. 7.2 for size 2.
            if (off.magnitude > 3.6f * Mathf.Max(1f, Size(attacker))) return;
            if (look.BodySwing(attacker, weapon, aim, swingTime)) return;
            Swings++;
            var pdir = off.sqrMagnitude > 1e-4f ? off.normalized : Combat.Forward(attacker);
            bool big = Size(attacker) > Size(victim) * 2f;
            if (Roll(look, attacker, aim, pdir, kind, big, 0f))
                MakeImmune(victim, Mathf.Clamp(swingTime, .3f, 1f) + .2f);
        }

        /// <summary>Whether a colliding melee weapon's contact with <paramref name="victim"/> is dodged by the hero's body.</summary>
        public static bool MeleeContact(CollisionWeapon w, Unit victim, UnityEngine.Collision c)
        {
            if (!victim) return false;
            // Unlike other entry points, contact does not need a free hero; any look may dodge by
            // body.
            if (Immune(victim)) return true;                     // a hit that already won and is generating its own others: let it
            var look = victim.GetComponent<HeroLook>();
            return look && look.BodyDodges(w);
        }

        /// <summary>A shot that will reach <paramref name="victim"/> at <paramref name="point"/> in <paramref name="inSeconds"/>;
        /// an escaped shot is told to pass the hero by.</summary>
        public static bool TryEvadeShot(Unit victim, Vector3 point, Vector3 dir, float inSeconds, MoveTransform shot = null)
        {
            if (!victim) return false;
            if (Immune(victim))
            {
                if (shot) Projectiles.PassBy(shot, victim);
                return true;
            }
            var look = Free(victim);
            if (!look) return false;
            Shots++;
            if (!Roll(look, null, point, dir, HitInfo.Kind.Projectile, Projectiles.Explosive(shot), 0f)) return false;
            // Immunity lasts until the shot arrives, at most 1 s, plus 0.4 s.
            MakeImmune(victim, Mathf.Clamp(inSeconds, 0f, 1f) + .4f);
            if (shot) Projectiles.PassBy(shot, victim);
            return true;
        }

        /// <summary>An explosion going off: every free hero in its reach rolls to escape it, and the rigs of those that do are
        /// added to the explosion's protected rigs. Returns the rigs added, or null if none.</summary>
        public static List<Rigidbody> BlastAt(Explosion e)
        {
            if (!Enabled || HeroLook.Live.Count == 0) return null;
            List<Rigidbody> saved = null;
            Vector3 center = e.transform.position;
            foreach (var hero in HeroLook.Live)
            {
                var u = hero ? hero.Unit : null;
                if (!u || !Combat.Alive(u)) continue;
                // Reach is 0.8 beyond the blast radius, measured to the body's main rig.
                float reach = e.radius + .8f;
                if ((Combat.Pos(u) - center).sqrMagnitude > reach * reach) continue;
                bool escaped = Immune(u);
                if (!escaped)
                {
                    var look = Free(u);
                    var team = e.GetComponentInParent<TeamHolder>();
                    if (!look || (team && team.team == u.Team)) continue;
                    // Only small blasts, radius up to 3, can be escaped with the body alone.
                    if (e.radius <= 3f && look.BodyBlast(e)) escaped = true;
                }
                if (!escaped)
                {
                    // Checked again because BodyBlast may have changed the hero's state.
                    var look = Free(u);
                    if (!look) continue;
                    Blasts++;
                    escaped = Roll(look, null, Combat.Chest(u), Combat.Pos(u) - center, HitInfo.Kind.Blast, true, e.damage);
                    if (escaped) MakeImmune(u, .5f);
                }
                if (!escaped) continue;
                if (saved == null) saved = new List<Rigidbody>();
                foreach (var rb in Combat.Rigs(u))
                    if (rb && !e.protectedRigs.Contains(rb)) { e.protectedRigs.Add(rb); saved.Add(rb); }
            }
            return saved;
        }

        public static string Stats() => string.Format("escapes={0} rolls={1} swings={2} shots={3} blasts={4}", Escapes, Rolls, Swings, Shots, Blasts);

        /// <summary>
        /// Clears the timings kept per unit, so old units no longer keep immunity or roll delays.
        /// </summary>
        public static void Clear() { immuneUntil.Clear(); nextTry.Clear(); WeaponShape.Clear(); }
    }
}
