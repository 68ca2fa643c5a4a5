using System.Collections.Generic;
using Landfall.TABS;
using NR.Abilities;
using NR.Hero;
using TFBGames;
using UnityEngine;

namespace NR.SixPaths
{
    // A cloak on one ally for a few seconds - healing over time, a small heal up front and
    // a speed boost that is handed back when it ends.
    public class SnAllyCloak : MonoBehaviour
    {
        private Unit unit;
        private float until;
        private float healPerSec;
        private bool hadBoost;
        private Vector2 oldBoost;
        private Vector2 mine;

        public static SnAllyCloak Give(Unit u, float seconds, float healShare, float boost)
        {
            if (!Combat.Alive(u)) return null;
            SnAllyCloak c = u.GetComponent<SnAllyCloak>();
            // A second cast refreshes the cloak on the same component, and the boost that was
            // there before is saved only the first time.
            if (!c)
            {
                c = u.gameObject.AddComponent<SnAllyCloak>();
                c.unit = u;
                c.hadBoost = MoveKit.Boost.TryGetValue(u, out c.oldBoost);
            }
            c.until = Time.time + seconds;
            // `healShare` of the pool over the life of the cloak; a small snap up front.
            float hp = u.data.maxHealth;
            // The heal is spread over the cloak's life. For example 1000 HP, a share of 0.5 and 5
            // s gives 100 HP per second. A zero seconds value divides by zero.
            c.healPerSec = hp * healShare / seconds;
            u.data.health = Mathf.Min(hp, u.data.health + hp * 0.1f);
            // An earlier boost that has not run out keeps its strength if it is the stronger one;
            // the cloak's own boost never runs out by time (MaxValue).
            float oldMag = c.hadBoost && Time.time < c.oldBoost.x ? c.oldBoost.y : 1f;
            c.mine = new Vector2(float.MaxValue, Mathf.Max(oldMag, boost));
            MoveKit.Boost[u] = c.mine;
            return c;
        }

        private void Update()
        {
            if (!unit || !unit.data || unit.data.Dead || Time.time > until || !NRAbility.InBattle)
            {
                End();
                return;
            }
            DataHandler d = unit.data;
            d.health = Mathf.Min(d.maxHealth, d.health + healPerSec * Time.deltaTime);
        }

        private void End()
        {
            // The boost is handed back only if it is still the cloak's own; if someone else has
            // changed it since, theirs is left alone.
            if (unit && MoveKit.Boost.TryGetValue(unit, out Vector2 cur) && cur == mine)
            {
                if (hadBoost) MoveKit.Boost[unit] = oldBoost;
                else MoveKit.Boost.Remove(unit);
            }
            Destroy(this);
        }
    }
}
