using HarmonyLib;
using Landfall.TABS;
using NR.Abilities;
using NR.Hero;
using TFBGames;
using UnityEngine;

namespace NR.SixPaths
{
    // A held lock on a unit: whoever takes it holds it for a while, until it runs out, the
    // unit falls, or the holder gives it back. Being a `HeroAbility`, it goes through the
    // ability's own lock, begin and finish.
    public class SnPairLock : HeroAbility
    {
        private object by;
        private float until;
        private bool held;
        private bool cine;      // whether this hold freezes the host's OWN input
        private bool locking;   // inside the `TryLock` call below

        public bool Holding { get { return held && by != null; } }

        // Cinematic while the lock is being taken, while nothing is held, and for a hold that
        // freezes the host's own input.
        public override bool Cinematic { get { return locking || !held || cine; } }

        // Whether the lock was taken (or, for the one already holding it, extended).
        //
        // `cinematic` is whether the hold freezes the host's OWN movement and attacks for
        // the same seconds.
        public bool Take(object who, float seconds, bool cinematic)
        {
            // A dead, dying or bodiless host refuses the lock, and so does a null taker.
            if (!unit || !look || !look.Avatar || look.Dying || !Combat.Alive(unit) || who == null) return false;
            if (held)
            {
                if (by != who) return false;
                // Another taker cannot extend someone else's hold; only the holder can.
                until = Time.time + seconds;   // the holder's own second cast extends it
                cine = cinematic;
                return true;
            }
            // A running avatar or Kunitsukami refuses the lock; any other running ability
            // is cut short.
            HeroAbility busy = NRAbility.Running(unit) as HeroAbility;
            if (busy is SnAvatarAbility || busy is SkKunitsukamiAbility) return false;
            if (busy && busy != this) busy.CutShort();
            // While TryLock runs, Cinematic reads true, so the lock is taken as a cinematic one.
            locking = true;
            cine = cinematic;
            // If the lock fails, cine has already been set, but the lock stays free.
            bool ok = TryLock();
            locking = false;
            if (!ok) return false;
            by = who;
            until = Time.time + seconds;
            held = true;
            Begin();
            return true;
        }

        // `who` gives it back. Anyone else is refused - the one who took it is the one who
        // keeps it.
        public void Give(object who)
        {
            if (!held || who != by) return;
            held = false;
            by = null;
            Finish();
        }

        // For the host going down: the lock must not outlive the body it binds.
        public void Drop()
        {
            // Finish is not called here, so the ability's own end is skipped.
            held = false;
            by = null;
        }

        protected override void Update()
        {
            base.Update();
            // A hold ends on time or when the host falls, and then goes through Finish.
            if (held && (Time.time > until || !Combat.Alive(unit)))
            {
                held = false;
                by = null;
                Finish();
            }
        }
    }
}
