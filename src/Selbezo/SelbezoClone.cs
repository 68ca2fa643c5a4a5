/*
 * Manages two kinds of copies for an owner unit. ShadowCloneUnit is attached to a spawned TABS
 * unit, made either with PlainKit.Clone or from the SelbezoContent.Clone blueprint on the owner's
 * team, and holds a deadline. Each frame it kills that unit once time runs out, the owner dies or
 * the battle ends; once the unit is dead, Vanish poofs it and hides and freezes it together with
 * its mount. ClonePuppet is either a clip-driven avatar ticked in LateUpdate or a statue baked
 * from a posed body that Lunge can slide; it poofs half a second after its owner dies.
 */
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using NR.Abilities;
using NR.Anim;
using NR.Fx;
using NR.Hero;

namespace NR.Selbezo
{
    // The copy is a real TABS unit. Its own ragdoll does the walking,
    // blocking and hitting, for as long as the jutsu lets it live.
    public class ShadowCloneUnit : MonoBehaviour
    {
        public Unit Owner;
        public float Until; // seconds, Time.time

        private Unit unit;
        /// <summary>
        /// Set by Vanish; it stops Update, blocks a second Vanish and excludes the copy from Count.
        /// </summary>
        private bool gone;

        private void Start()
        {
            unit = GetComponent<Unit>();
        }

        private void Update()
        {
            if (gone || !unit || !unit.data) return;
            if (unit.data.Dead) { Vanish(); return; }
            // Expiry only kills the unit; Vanish runs once Update sees data.Dead.
            if (Time.time > Until || !Combat.Alive(Owner) || !NRAbility.InBattle) Combat.Kill(unit, null);
        }

        public void Vanish()
        {
            if (gone) return;
            gone = true;
            if (!unit) unit = GetComponent<Unit>();
            // Poofs at the chest when a rig exists, otherwise at the transform.
            NrFx.Poof(unit && unit.data && unit.data.mainRig ? Combat.Chest(unit) : transform.position, 1.1f, "nr_user_clone_vanish");
            var avatar = GetComponent<HeroLook>();
            if (avatar)
            {
                if (avatar.Avatar) Destroy(avatar.Avatar.gameObject);
                avatar.enabled = false;
            }
            // The copy's GameObject is not destroyed, only hidden, made non-colliding and frozen.
            Gone(gameObject);
            // A mounted unit is its own unit; it goes with the copy.
            var m = GetComponent<Mount>();
            // Only a mount whose other unit differs from this one is taken down with it.
            if (m && m.OtherData && m.OtherData.unit && m.OtherData.unit != unit)
            {
                var line = m.OtherData.unit;
                if (Combat.Alive(line)) Combat.Kill(line, null);
                Gone(line.gameObject);
            }
        }

        private static void Gone(GameObject g)
        {
            // The true argument includes inactive children too.
            foreach (var r in g.GetComponentsInChildren<Renderer>(true)) if (r) r.enabled = false;
            foreach (var c in g.GetComponentsInChildren<Collider>(true)) if (c) c.enabled = false;
            // Velocity is zeroed before the bodies are made kinematic.
            foreach (var rb in g.GetComponentsInChildren<Rigidbody>(true)) if (rb) { rb.velocity = Vector3.zero; rb.isKinematic = true; }
        }

        /// <summary>
        /// Scans every ShadowCloneUnit in the scene on each call.
        /// </summary>
        public static int Count(Unit owner)
        {
            int n = 0;
            foreach (var b in FindObjectsOfType<ShadowCloneUnit>()) if (b && !b.gone && b.Owner == owner) n++;
            return n;
        }

        public static Unit SpawnCopy(Unit owner, Vector3 at, float yaw, float seconds, bool sound = true)
        {
            var u = PlainKit.Clone(owner, at, yaw, 0.12f);
            if (!u) return null;
            var beh = u.gameObject.AddComponent<ShadowCloneUnit>();
            beh.Owner = owner;
            // Until is an absolute Time.time, not a duration.
            beh.Until = Time.time + seconds;
            NrFx.Poof(at + Vector3.up, 1.2f, sound ? "nr_user_clone_appear" : null);
            return u;
        }

        // A copy from the clone blueprint on the owner's team, without its
        // placement effects.
        public static Unit Spawn(Unit owner, Vector3 at, float yaw, float seconds, bool sound = true)
        {
            var blueprint = SelbezoContent.Clone;
            if (!blueprint || !owner) return null;
            Unit u;
            // Spawns 0.05 above the ground, turned by yaw only.
            blueprint.Spawn(at + Vector3.up * 0.05f, Quaternion.Euler(0f, yaw, 0f), owner.Team, out u, 1f);
            if (!u) return null;
            // Placement effect objects are destroyed so the copy appears without them.
            foreach (var fx in u.GetComponentsInChildren<PlacementSpawnEffects>(true)) if (fx) Destroy(fx.gameObject);
            var beh = u.gameObject.AddComponent<ShadowCloneUnit>();
            beh.Owner = owner;
            beh.Until = Time.time + seconds;
            NrFx.Poof(at + Vector3.up, 1.2f, sound ? "nr_user_clone_appear" : null);
            return u;
        }
    }

    // ClonePuppet is one copy: either an avatar driven by clips, or a statue
    // baked off a unit's posed body. It goes when its owner dies.
    public class ClonePuppet : MonoBehaviour
    {
        public HeroAvatar A { get; private set; }
        private float yaw;
        private GameObject copy;
        /// <summary>
        /// The owner is null when Make gets no look.
        /// </summary>
        private Unit owner;          // null for the sign
        /// <summary>
        /// True only while an owner exists to be watched; cleared once the puppet has poofed for
        /// it.
        /// </summary>
        private bool owned;
        /// <summary>
        /// Accumulates only while the owner is dead or missing and is never reset.
        /// </summary>
        private float ownerGone;

        // A statue of the unit's own posed body. Lunge() slides its root
        // toward a point.
        public static ClonePuppet MakeCopy(Unit of, Vector3 ground, float yaw, bool poof = true)
        {
            var mesh = new List<Mesh>();
            var go = PlainKit.Statue(of, ground, yaw, mesh);
            if (!go) return null;
            var p = go.AddComponent<ClonePuppet>();
            p.copy = go;
            p.yaw = yaw;
            p.owner = of;
            // The implicit Unity object-to-bool conversion makes this true only when a live unit
            // was given.
            p.owned = of;
            // The baked meshes belong to this puppet and are destroyed in OnDestroy.
            p.baked.AddRange(mesh);
            // The poof height follows the unit's scale, never below 0.5.
            if (poof) NrFx.Poof(ground + Vector3.up * 1f * Mathf.Max(0.5f, Abilities.Slashes.ScaleOf(of)), 1f, "nr_user_clone_appear");
            return p;
        }

        public static ClonePuppet Make(SelbezoLook owner, Vector3 ground, float yaw, bool poof = true)
        {
            if (SelbezoContent.P1 == null) return null;
            // Without an owner look, no team material is applied.
            var avatar = HeroAvatar.Create(SelbezoContent.P1, false, owner ? owner.TeamMaterial : null);
            if (!avatar) return null;
            avatar.gameObject.name = "JJK_nr_puppet";
            var p = avatar.gameObject.AddComponent<ClonePuppet>();
            p.A = avatar;
            p.yaw = yaw;
            p.owner = owner ? owner.GetComponent<Unit>() : null;
            p.owned = p.owner;
            avatar.Place(ground, yaw);
            // Hand poses are set for L, R or both hands, based on the event's side.
            avatar.Player.OnEvent += (clip, e) =>
            {
                // Hand poses come from the clip's hand events.
                if (e.name != "hand" || e.pose == null || !p.A) return;
                if (e.side == "L" || e.side == "both") p.A.SetHand("L", e.pose);
                if (e.side == "R" || e.side == "both") p.A.SetHand("R", e.pose);
            };
            p.Face("determined");
            if (poof) NrFx.Poof(ground + Vector3.up * 1f, 1f, "nr_user_clone_appear");
            return p;
        }

        public void Play(string clip, float speed = 1f, float crossfade = 0.05f)
        {
            var c = AnimClip.Get(clip);
            if (c != null && A) A.Player.Play(c, crossfade, speed, true);
        }

        /// <summary>
        /// A statue has no avatar, so it always reports finished and Elapsed 0.
        /// </summary>
        public bool Finished { get { return !A || A.Player.Finished; } }
        public float Elapsed { get { return A ? A.Player.Elapsed : 0f; } }

        public void Face(string name)
        {
            if (!A) return;
            var f = NrFace.Get(name, false);
            A.SetFace(f.eye, f.brow, f.mouth, f.cyber, 0);
        }

        /// <summary>
        /// Prefers the avatar, then the statue, else null.
        /// </summary>
        private Transform Root { get { return A ? A.transform : (copy ? copy.transform : null); } }

        public Vector3 Position { get { return Root ? Root.position : transform.position; } }

        public void Place(Vector3 ground, float y)
        {
            yaw = y;
            if (A) { A.Place(ground, yaw); return; }
            if (copy) copy.transform.SetPositionAndRotation(ground, Quaternion.Euler(0f, yaw, 0f));
        }

        public void Turn(Vector3 toward)
        {
            var r = Root;
            if (!r) return;
            var d = toward - r.position;
            d.y = 0f;
            // Yaw is atan2(x, z): d = (1,0,0) gives 90°. Targets within 0.01 horizontally leave
            // the puppet as it is.
            if (d.sqrMagnitude > 0.0001f) Place(r.position, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg);
        }

        private void LateUpdate()
        {
            // When the owner is gone, the puppet goes too.
            if (owned && (!owner || !owner.data || owner.data.Dead))
            {
                // A short grace before it vanishes.
                ownerGone += Time.deltaTime;
                // After more than 0.5 s, owned is cleared so the puppet poofs once.
                if (ownerGone > 0.5f) { owned = false; Poof(); return; }
            }
            // A statue is never ticked; once both the avatar and the statue are gone, the
            // component removes itself.
            if (!A) { if (!copy) Destroy(this); return; }
            A.Player.Tick(Time.deltaTime);
            var cam = CamUtil.Main;
            // Detail level follows the camera distance.
            if (cam) A.Lod((cam.transform.position - A.transform.position).magnitude);
        }

        public void Poof()
        {
            if (A) { NrFx.Poof(A.ChestPos, 1f, "nr_user_clone_vanish"); Destroy(A.gameObject); }
            else if (copy) { NrFx.Poof(copy.transform.position + Vector3.up, 1f, "nr_user_clone_vanish"); Destroy(copy); }
        }

        private void OnDestroy()
        {
            // Destroys the meshes baked for the statue along with the puppet.
            foreach (var m in baked) if (m) Destroy(m);
            baked.Clear();
        }

        public void Lunge(Vector3 to, float seconds)
        {
            if (copy) StartCoroutine(LungeCo(to, seconds));
        }

        private System.Collections.IEnumerator LungeCo(Vector3 to, float seconds)
        {
            var from = copy.transform.position;
            float t = 0f;
            // Stops early if the statue is destroyed.
            while (copy && t < seconds)
            {
                t += Time.deltaTime;
                // The 0.05 floor avoids dividing by zero; k² eases in, so at half the time the
                // statue has covered a quarter of the way.
                float k = Mathf.Clamp01(t / Mathf.Max(0.05f, seconds));
                copy.transform.position = Vector3.Lerp(from, to, k * k);  // accelerate
                yield return null;
            }
        }

        private readonly List<Mesh> baked = new List<Mesh>();
    }
}
