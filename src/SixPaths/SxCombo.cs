using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace NR.SixPaths
{
    public abstract class SxCombo
    {
        public abstract int Id { get; }
        public abstract string Name { get; }
        // What the script takes once it is under way, not counting the lead-in.
        public abstract float Seconds { get; }
        // A one-off never runs twice.
        public virtual bool Once { get { return false; } }
        /// <summary>How long after it ends before either of them uses it again.</summary>
        public virtual float CdMin { get { return 20f; } }
        /// <summary>
        /// The cooldown is drawn uniformly between CdMin and CdMax each time the combination
        /// starts.
        /// </summary>
        public virtual float CdMax { get { return 26f; } }
        /// <summary>The script's seconds plus its lead-in.</summary>
        public virtual float Length(SxRun r) { return Seconds + r.Lead; }

        // Its own phase rule.
        public abstract bool Phases(SxPair p);

        // Whether it can run now, and the plan it would run with.
        public abstract bool Check(SxPair p, bool forced, out SxPlan plan);
        /// <summary>
        /// Driven by SxRunner; an exception thrown from it aborts the run with "error".
        /// </summary>
        public abstract IEnumerator Play(SxRun r);

        // Called every frame while it runs; return false to abort when a combination needs an avatar it gave up.
        public virtual bool Keep(SxRun r) { return true; }
    }
}
