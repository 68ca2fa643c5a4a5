using Landfall.TABS;
using NR.Abilities;
using NR.Anim;
using NR.Fx;
using NR.Hero;
using UnityEngine;

namespace NR.Selbezo
{
    /// <summary>Kawarimi no Jutsu: on being hit, swap with a log and reappear near the attacker.</summary>
    public static class Substitution
    {
        public static int Count;

        /// <summary>Swap to a free spot near the attacker, drop the log where he was, and
        /// turn back toward him.</summary>
        /// <returns>False if nowhere in range was free — the hit simply lands.</returns>
        public static bool Do(SelbezoLook look, Unit attacker, Vector3 dir)
        {
            var u = look ? look.Unit : null;
            var a = look ? look.Avatar : null;
            if (!u || !a || look.Dying || !Combat.Alive(u)) return false;
            float s = a.Scale; var from = a.transform.position;
            // Nothing happens until a free spot is found, so a failed dodge leaves him untouched.
            if (!Spot(u, attacker, dir, s, out var to)) return false;

            // The jutsu interrupts whatever he is doing, including his own ability
            var running = NRAbility.Running(u) as HeroAbility;
            if (running != null) running.CutShort();
            look.StopAct();

            // Control is taken off before the teleport and the avatar is placed by hand
            // afterwards.
            look.Control = false;
            HeroDodge.MakeImmune(u, .75f);
            Count++;
            NrFx.Poof(a.ChestPos, 1.25f, "nr_poof");
            DropLog(look, from, dir);

            var off = to - from; off.y = 0;
            // Only the flat offset is applied; height comes from the ground under the spot.
            Combat.Teleport(u, off, true);
            var back = attacker && Combat.Alive(attacker)
                ? (Combat.Pos(attacker) - to) : -dir;
            back.y = 0;
            float yaw = back.sqrMagnitude > 1e-4f
                ? Mathf.Atan2(back.x, back.z) * Mathf.Rad2Deg
                : look.AvatarYaw;
            a.Place(to, yaw);
            look.AvatarYaw = yaw;
            look.SyncRagdoll();
            NrFx.Poof(to + Vector3.up * .9f * s, 1f, "nr_poof");
            look.Act("nr_sub_land", 1.15f, null, .03f);
            look.Emote("smirk", 1.4f);

            // Taijutsu is the one answer to arriving point blank.
            var tai = u.GetComponentInChildren<NrTaijutsuAbility>();
            // Landing within 3.5 scaled units of the attacker makes the next move taijutsu.
            if (tai && attacker && Combat.Alive(attacker) && Combat.Flat(Combat.Pos(attacker) - to) < 3.5f * s)
                tai.ForceNext();
            return true;
        }

        /// <summary>Behind the attacker if there is room, otherwise a side-step away from
        /// the hit.</summary>
        static bool Spot(Unit u, Unit attacker, Vector3 dir, float s, out Vector3 to)
        {
            var from = Combat.Ground(Combat.Pos(u));
            var d = dir; d.y = 0;
            // With no usable hit direction, the unit's own backward direction is used.
            d = d.sqrMagnitude > 1e-4f ? d.normalized : -Combat.Forward(u);
            if (attacker && Combat.Alive(attacker) && Combat.Flat(Combat.Pos(attacker) - from) < 9f)
            {
                var af = Combat.Forward(attacker); af.y = 0;
                af = af.sqrMagnitude > 1e-4f ? af.normalized : d;
                // Behind his shoulder: the strike lands in empty air.
                float arm = 1.5f * Mathf.Max(1f, attacker.transform.localScale.x);
                var behind = Combat.Ground(Combat.Pos(attacker) - af * arm + Vector3.up * 1.5f);
                // The spot behind is rejected if it is blocked or more than 3 units above or
                // below.
                if (Nav.Free(behind, s) && Mathf.Abs(behind.y - from.y) < 3f) { to = behind; return true; }
            }
            var side = Vector3.Cross(Vector3.up, d) * (Random.value < .5f ? 1f : -1f);
            // Tried in order: either side, back and to one side, then straight back; all scaled by
            // his size.
            var cand = new[] { side * 4.5f, -side * 4.5f, -d * 4f + side * 2f, -d * 4.5f };
            foreach (var c in cand)
            {
                var p = Combat.Ground(from + c * s + Vector3.up * 1.5f);
                if (Nav.Free(p, s) && Nav.Clear(from, p, s)) { to = p; return true; }
            }
            // No spot found: returns false and "to" holds the start point.
            to = from; return false;
        }

        /// <summary>A prop log from the kit that falls where he stood and poofs away after
        /// a few seconds.</summary>
        static void DropLog(SelbezoLook look, Vector3 at, Vector3 dir)
        {
            var pack = SelbezoContent.P1;
            if (pack == null || !pack.Props.TryGetValue("log", out var prop) || !prop.Mesh) return;
            var go = new GameObject("JJK_nr_log");
            go.transform.position = at + Vector3.up *
                .75f * (look.Avatar ? look.Avatar.Scale : 1f);
            go.transform.rotation = Quaternion.Euler(
                Random.Range(-8f, 8f), Random.Range(0f, 360f), Random.Range(-8f, 8f));
            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = prop.Mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = prop.Mat;
            if (prop.Outline)
            {
                var o = new GameObject("outline"); o.transform.SetParent(go.transform, false);
                o.AddComponent<MeshFilter>().sharedMesh = prop.Outline;
                o.AddComponent<MeshRenderer>().sharedMaterial = HeroModel.Outline;
            }

            var b = prop.Mesh.bounds;
            var col = go.AddComponent<BoxCollider>();
            col.center = b.center; col.size = b.size;

            var rb = go.AddComponent<Rigidbody>();
            rb.mass = 25f; rb.drag = .3f; rb.angularDrag = .5f;
            var flat = dir; flat.y = 0;
            rb.velocity = (flat.sqrMagnitude > 1e-4f ? flat.normalized : Vector3.zero) * 3.5f
                + Vector3.up * 1.2f;
            rb.angularVelocity = Random.insideUnitSphere * 3f;
            // Layer 20 is set on the log and its outline child.
            go.layer = 20;
            foreach (Transform t in go.transform) t.gameObject.layer = 20;

            HeroSfx.Pick(at, .8f, "nr_log_thunk");
            go.AddComponent<LogTimer>().At = Time.time + 3.5f;
        }

        class LogTimer : MonoBehaviour
        {
            public float At;
            void Update()
            {
                if (Time.time < At) return;
                NrFx.Poof(transform.position, .9f, "nr_poof");
                Destroy(gameObject);
            }
        }
    }
}
