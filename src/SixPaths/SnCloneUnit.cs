using HarmonyLib;
using Landfall.TABS;
using NR.Abilities;
using NR.Anim;
using NR.Fx;
using NR.Hero;
using TFBGames;
using UnityEngine;

namespace NR.SixPaths
{
    // A copy is a real unit on the owner's team. It lives until its time runs out, its
    // owner falls or the battle ends, and vanishes in smoke when it dies.
    public class SnCloneUnit : MonoBehaviour
    {
        public Unit Owner;
        public float Until;
        private Unit unit;
        private bool gone;

        private void Start() { unit = GetComponent<Unit>(); }

        private void Update()
        {
            // Nothing runs once the copy has vanished or before its Unit and data exist.
            if (gone || !unit || !unit.data) return;
            // A dead copy vanishes on the frame its death is seen, whoever killed it.
            if (unit.data.Dead) { Vanish(); return; }
            // Expiry, a fallen owner or the battle ending each kill the copy, and the next frame's
            // death check makes it vanish.
            if (Time.time > Until || !Combat.Alive(Owner) || !NRAbility.InBattle)
                Combat.Kill(unit, null);
        }

        // The copy vanishes with a puff of smoke and a sound. Every visual is switched
        // off AND the avatar destroyed - the body must be gone, not hiding.
        public void Vanish()
        {
            // Vanish can be reached from Update and from outside, so a second call must do
            // nothing.
            if (gone) return;
            gone = true;
            if (!unit) unit = GetComponent<Unit>();
            // Without a main rig the chest cannot be read, so the smoke falls back to the object's
            // own position.
            Vector3 at = unit && unit.data && unit.data.mainRig ? Combat.Chest(unit) : transform.position;
            SnFx.ClonePoof(at);
            SnLook.PoofSound(at);

            HeroLook suit = GetComponent<HeroLook>();
            if (suit)
            {
                if (suit.Avatar) Destroy(suit.Avatar.gameObject);
                // The look is switched off after its avatar is destroyed, so it stops driving a
                // body that is gone.
                suit.enabled = false;
            }
            Gone(gameObject);

            // A mounted copy takes its mount down with it, or the mount is left standing
            // under nobody.
            Mount mt = GetComponent<Mount>();
            // Only a mount that carries a different unit is taken down; a mount pointing back at
            // the copy itself is skipped.
            if (mt && mt.OtherData && mt.OtherData.unit && mt.OtherData.unit != unit)
            {
                Unit body = mt.OtherData.unit;
                if (Combat.Alive(body)) Combat.Kill(body, null);
                // The mount's body is switched off even if it was already dead.
                Gone(body.gameObject);
            }
        }

        // Switch a body off for good - renderers, colliders, and rigidbodies stopped and
        // made kinematic.
        private static void Gone(GameObject g)
        {
            foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true)) if (r) r.enabled = false;
            foreach (Collider c in g.GetComponentsInChildren<Collider>(true)) if (c) c.enabled = false;
            foreach (Rigidbody rb in g.GetComponentsInChildren<Rigidbody>(true))
                if (rb)
                {
                    rb.velocity = Vector3.zero;
                    // ContinuousSpeculative goes before isKinematic, since the continuous modes
                    // other than speculative are not allowed on kinematic bodies.
                    rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                    rb.isKinematic = true;
                }
        }

        /// <summary>
        /// Copies that have vanished but are not yet destroyed are not counted. This searches the
        /// whole scene on each call.
        /// </summary>
        public static int Count(Unit owner)
        {
            int n = 0;
            foreach (SnCloneUnit c in Object.FindObjectsOfType<SnCloneUnit>())
                if (c && !c.gone && c.Owner == owner) n++;
            return n;
        }

        // `PlainKit.Clone` - the unit's own spawn pipeline - living for `seconds`.
        public static Unit SpawnCopy(Unit owner, Vector3 at, float yaw, float seconds)
        {
            // The 0.15 is passed straight through to PlainKit.Clone.
            Unit copy = PlainKit.Clone(owner, at, yaw, 0.15f);
            if (!copy) return null;
            SnCloneUnit c = copy.gameObject.AddComponent<SnCloneUnit>();
            c.Owner = owner;
            c.Until = Time.time + seconds;
            SnFx.ClonePoof(at + Vector3.up);       // `at` is the unit's pivot, feet on the floor
            SnLook.PoofSound(at + Vector3.up);
            return copy;
        }

        // The clone blueprint, spawned through the game's own pipeline and stripped of its
        // spawn FX.
        public static Unit Spawn(Unit owner, Vector3 at, float yaw, float seconds)
        {
            UnitBlueprint bp = SnContent.Clone;
            if (!bp || !owner) return null;
            // The 0.05 lift keeps the new unit from spawning into the floor.
            bp.Spawn(at + Vector3.up * 0.05f, Quaternion.Euler(0f, yaw, 0f), owner.Team, out Unit u);
            if (!u) return null;
            // The blueprint's placement effects are destroyed, so only the smoke puff marks the
            // arrival.
            foreach (PlacementSpawnEffects fx in u.GetComponentsInChildren<PlacementSpawnEffects>(true))
                if (fx) Destroy(fx.gameObject);
            SnCloneUnit c = u.gameObject.AddComponent<SnCloneUnit>();
            c.Owner = owner;
            // For example, spawned at 10 s with 8 seconds, the copy is killed just after 18 s.
            c.Until = Time.time + seconds;
            SnFx.ClonePoof(at + Vector3.up);
            SnLook.PoofSound(at + Vector3.up);
            return u;
        }
    }
}
