/*
 * A hold that one caller places on a unit. Take locks the unit for a time, and a later Take by the
 * same caller only extends it and updates the cinematic flag. Give by the holder, the unit's death
 * or the timeout ends it through Finish; Drop clears it without Finish.
 */
using UnityEngine;
using NR.Abilities;
using NR.Hero;

namespace NR.SixPaths
{
    public class SsPairLock : HeroAbility
    {
        private object by;
        private float until;
        private bool held, cine;
        private bool locking;
        public bool Holding { get { return held && by != null; } }

        public override bool Cinematic
        {
            // Reports cinematic while the lock is being acquired, whenever nothing is held, or
            // when the holder asked for it.
            get { return locking || !held || cine; }
        }

        public bool Take(object who, float seconds, bool cinematic)
        {
            if (unit == null || look == null || look.Avatar == null || look.Dying || !Combat.Alive(unit)) return false;
            if (held) { if (by != who) return false; until = Time.time + seconds; cine = cinematic; return true; }
            NRAbility cur = NRAbility.Running(unit);
            HeroAbility cha = cur as HeroAbility;
            // A different running cinematic ability blocks the take; a non-cinematic one is cut
            // short first.
            if (cha != null && cha != (HeroAbility)this && cha.Cinematic) return false;
            if (cha != null && cha != (HeroAbility)this) cha.CutShort();
            // locking stays true across TryLock, so Cinematic reports true during it.
            locking = true; cine = cinematic;
            bool ok = TryLock();
            locking = false;
            if (!ok) return false;
            by = who; until = Time.time + seconds; held = true;
            Begin();
            return true;
        }

        public void Give(object who)
        {
            if (!held || who != by) return;
            held = false; by = null;
            Finish();
        }

        public void Drop() { held = false; by = null; }

        protected override void Update()
        {
            base.Update();
            // Ends the hold at timeout or when the unit dies.
            if (held && (Time.time > until || !Combat.Alive(unit)))
            {
                held = false; by = null;
                Finish();
            }
        }
    }
}
