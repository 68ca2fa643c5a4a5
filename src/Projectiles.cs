/*
 * Tracks projectiles from the moment they get their launch velocity. LaunchPatch adds each new
 * shot to Live, creates the Runner on the first launch and checks the shot against heroes at once.
 * Runner.Update drops dead shots and tests each remaining one against each living enemy hero.
 * Rolled makes sure a shot is judged only once per launch. Runner.LateUpdate runs Bend on shots
 * registered through PassBy, after other scripts have moved them. PassPatch skips the game's hit
 * for colliders that belong to the registered hero.
 */
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using NR.Abilities;
using NR.Hero;
using UnityEngine;

namespace NR
{
    // Projectiles and the heroes they fly at.
    //
    // A projectile registered through PassBy ignores hits on that hero's unit and, while it is
    // close, is pushed sideways out of the hero's body segments so it flies past instead of
    // striking him. A shot found heading into a hero's body at launch or in flight is handed to
    // the hero (BodyShot), or else to the dodge logic.
    public static class Projectiles
{
    // Projectiles launched since they were last found gone.
    public static readonly List<MoveTransform> Live = new List<MoveTransform>();
    /// <summary>
    /// Mirrors Live as a set, so a projectile launched again is added to Live only once.
    /// </summary>
    private static readonly HashSet<MoveTransform> known = new HashSet<MoveTransform>();
    // Projectiles already judged against a hero's body once.
    public static readonly HashSet<MoveTransform> Rolled = new HashSet<MoveTransform>();
    /// <summary>
    /// Maps each shot to the unit it must miss. Bend removes an entry when the shot or the unit is
    /// gone or the shot has flown past, and a relaunch also removes it.
    /// </summary>
    private static readonly Dictionary<MoveTransform, Unit> passing = new Dictionary<MoveTransform, Unit>();
    // bone index pairs of the body segments; -1 extends the first bone along its up axis
    private static readonly int[,] Segs = { { 0, 2 }, { 3, -1 }, { 4, 5 }, { 5, 6 }, { 7, 8 }, { 8, 9 },
        { 10, 11 }, { 11, 12 }, { 13, 14 }, { 14, 15 } };
    /// <summary>
    /// One radius per Segs row, in the same order, later multiplied by the avatar's Scale.
    /// </summary>
    private static readonly float[] SegR = { 0.21f, 0.15f, 0.09f, 0.09f, 0.09f, 0.09f, 0.11f, 0.09f,
        0.11f, 0.09f };
    /// <summary>
    /// A scratch list, needed because entries cannot be removed from passing while it is being
    /// enumerated.
    /// </summary>
    private static readonly List<MoveTransform> gone = new List<MoveTransform>();
    private static readonly Dictionary<MoveTransform, Vector3> lastAt = new Dictionary<MoveTransform, Vector3>();
    private const float Margin = 0.03f; // clearance kept outside each body segment
    private static Runner runner;
    private static float nextScan;
    /// <summary>
    /// The cache is keyed by object name, so every shot with the same name gets the first shot's
    /// verdict.
    /// </summary>
    private static readonly Dictionary<string, bool> boom = new Dictionary<string, bool>();
    private static readonly string[] BoomNames = { "bomb", "rocket", "missile", "grenade", "shell",
        "firework", "dynamite", "explo" };
    private static readonly List<Unit> ragdollHeroes = new List<Unit>();

    [HarmonyPatch(typeof(ProjectileHit), "Hit", new System.Type[] { typeof(UnityEngine.RaycastHit), typeof(float) })]
    private static class PassPatch
    {
        // Returning false skips the original Hit. Any exception lets the hit go ahead as normal.
        private static bool Prefix(ProjectileHit __instance, RaycastHit sentHit)
        {
            try { return !Passes(__instance, sentHit.collider); } catch { return true; }
        }
    }

    [HarmonyPatch(typeof(MoveTransform), "InitializeVelocity")]
    private static class LaunchPatch
    {
        /// <summary>
        /// This runs as a postfix, so the shot's velocity is already set when Fired reads it.
        /// </summary>
        private static void Postfix(MoveTransform __instance)
        {
            try
            {
                if (!__instance) return;
                // A relaunched MoveTransform starts out unjudged and unregistered.
                Rolled.Remove(__instance);
                passing.Remove(__instance);
                if (known.Add(__instance)) Live.Add(__instance);
                if (!runner)
                {
                    var go = new GameObject("JJK_Projectiles");
                    Object.DontDestroyOnLoad(go);                  // outlives scene loads
                    runner = go.AddComponent<Runner>();
                }
                Fired(__instance);                                 // aimed at a hero already
            }
            catch { }
        }
    }

    /// <summary>
    /// A later call for the same shot replaces the unit stored before, and null arguments are
    /// ignored.
    /// </summary>
    public static void PassBy(MoveTransform mt, Unit u)
    {
        if (!mt || !u) return;
        passing[mt] = u;
    }

    /// <summary>
    /// Gives a segment's world-space endpoints, or false if a bone is missing. With Scale 1, a -1
    /// row reaches 0.24 along bone 3's up axis. Segments ending at bone 6, 9, 12 or 15 are
    /// lengthened by 0.1·Scale past that bone.
    /// </summary>
    private static bool Seg(HeroAvatar a, int i, out Vector3 b0, out Vector3 b1)
    {
        b0 = b1 = Vector3.zero;
        Transform from = a.B[Segs[i, 0]];
        if (!from) return false;
        b0 = from.position;
        if (Segs[i, 1] < 0)
        {
            b1 = b0 + from.rotation * Vector3.up * 0.24f * a.Scale;
            return true;
        }
        Transform to = a.B[Segs[i, 1]];
        if (!to) return false;
        b1 = to.position;
        int end = Segs[i, 1];
        if (end == 6 || end == 9 || end == 12 || end == 15)
            b1 += (b1 - b0).normalized * 0.1f * a.Scale;
        return true;
    }

    private static void Bend(float dt)
    {
        gone.Clear();
        foreach (var kv in passing)
        {
            MoveTransform mt = kv.Key;
            Unit unit = kv.Value;
            if (!mt || !mt.isActiveAndEnabled || !unit) { gone.Add(mt); continue; }
            HeroLook look = unit.GetComponent<HeroLook>();
            HeroAvatar av = look ? look.Avatar : null;
            if (!av) continue;
            Vector3 pos = mt.transform.position;
            Vector3 vel = mt.velocity;
            Vector3 toChest = av.ChestPos - pos;
            // Shots slower than 1 m/s are skipped but stay registered.
            if (vel.sqrMagnitude < 1f) continue;
            // A shot moving away and more than 2·Scale from the chest is treated as past and
            // unregistered.
            if (Vector3.Dot(toChest, vel) < 0f && toChest.sqrMagnitude > 4f * av.Scale * av.Scale)
            {
                gone.Add(mt);                                      // already past the hero
                continue;
            }
            // This waits until the shot is within 0.07 s of reaching 0.6·Scale from the chest. At
            // 5 m and 20 m/s, (5−0.6)/20 = 0.22, so the shot is left alone for now.
            if ((toChest.magnitude - 0.6f * av.Scale) / vel.magnitude > 0.07f)
            {
                lastAt[mt] = pos;
                continue;
            }
            // The look-ahead time is the time to reach the chest plus 0.08, clamped to 0.04..0.5.
            // At 1 m and 20 m/s that gives 0.05+0.08 = 0.13 s.
            float ahead = Mathf.Clamp(toChest.magnitude / vel.magnitude + 0.08f, 0.04f, 0.5f);
            float mul = ShotPaths.VelMul(mt);
            for (int iter = 0; iter < 4; iter++)
            {
                // The path is predicted as two straight pieces, pos to mid and mid to end,
                // including gravity drop. Mid uses half the time, so its drop is a quarter of the
                // end's drop. VelMul scales both.
                Vector3 mid = pos + (vel * (ahead * 0.5f) + Vector3.down * (0.5f * mt.gravity * ahead * ahead * 0.25f)) * mul;
                Vector3 end = pos + (vel * ahead + Vector3.down * (0.5f * mt.gravity * ahead * ahead)) * mul;
                float deepest = 0f;
                Vector3 push = Vector3.zero;
                // The first pass over the segments tests the pos–mid piece, and the second tests
                // mid–end.
                for (int q = 0; q < SegR.Length * 2; q++)
                {
                    int s = q % SegR.Length;
                    Vector3 s0, s1;
                    if (!Seg(av, s, out s0, out s1)) continue;
                    bool first = q < SegR.Length;
                    Vector3 onPath, onBone;
                    float along;
                    float dist = SegSeg(first ? pos : mid, first ? mid : end, s0, s1, out onPath, out onBone, out along);
                    // Positive depth means the path enters the padded segment. With Scale 1 on
                    // segment 0, the clearance is 0.21+0.03 = 0.24, so a distance of 0.1 gives a
                    // depth of 0.14.
                    float depth = (SegR[s] + Margin + (s >= 2 ? 0.02f : 0f)) * av.Scale - dist;
                    if (depth <= 0f) continue;
                    Vector3 away = onPath - onBone;
                    // The part along the velocity is removed, so the push only moves the shot
                    // sideways. The fallbacks cover a path that passes right through the bone's
                    // axis.
                    away -= Vector3.Project(away, vel);
                    if (away.sqrMagnitude < 1e-06f) away = Vector3.Cross(vel, Vector3.up);
                    if (away.sqrMagnitude < 1e-06f) away = Vector3.right;
                    push += away.normalized * depth;
                    if (depth > deepest) deepest = depth;
                }
                if (deepest <= 0f || push.sqrMagnitude < 1e-08f) break;
                // The summed pushes set the direction and the deepest overlap sets the distance.
                // After at most 4 rounds the shot can still overlap.
                pos += push.normalized * deepest;
                // Only the position changes, and the velocity is left as it was.
                mt.transform.position = pos;
            }
            lastAt[mt] = pos;
        }
        foreach (MoveTransform mt in gone)
        {
            passing.Remove(mt);
            lastAt.Remove(mt);
        }
    }

    // closest points of segments p0-p1 and q0-q1; returns their distance
    private static float SegSeg(Vector3 p0, Vector3 p1, Vector3 q0, Vector3 q1, out Vector3 onP, out Vector3 onQ, out float s)
    {
        Vector3 dp = p1 - p0;
        Vector3 dq = q1 - q0;
        Vector3 r = p0 - q0;
        float pp = Vector3.Dot(dp, dp);
        float qq = Vector3.Dot(dq, dq);
        float qr = Vector3.Dot(dq, r);
        float t;
        if (pp <= 1e-08f && qq <= 1e-08f)
        {
            s = 0f;
            t = 0f;
        }
        else if (pp <= 1e-08f)
        {
            s = 0f;
            t = Mathf.Clamp01(qr / qq);
        }
        else
        {
            float pr = Vector3.Dot(dp, r);
            if (qq <= 1e-08f)
            {
                t = 0f;
                s = Mathf.Clamp01(-pr / pp);
            }
            else
            {
                float pq = Vector3.Dot(dp, dq);
                float denom = pp * qq - pq * pq;
                s = denom > 1e-08f ? Mathf.Clamp01((pq * qr - pr * qq) / denom) : 0f;
                t = (pq * s + qr) / qq;
                if (t < 0f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-pr / pp);
                }
                else if (t > 1f)
                {
                    t = 1f;
                    s = Mathf.Clamp01((pq - pr) / pp);
                }
            }
        }
        onP = p0 + dp * s;
        onQ = q0 + dq * t;
        return (onP - onQ).magnitude;
    }

    public static bool Passes(ProjectileHit ph, Collider col)
    {
        // Returns true only when the hit collider shares a root transform with the registered
        // unit. It is a quick false when nothing is registered.
        if (passing.Count == 0 || !ph || !col) return false;
        MoveTransform mt = ph.GetComponent<MoveTransform>();
        Unit unit;
        return mt && passing.TryGetValue(mt, out unit) && unit && col.transform.root == unit.transform.root;
    }

    private static void Fired(MoveTransform mt)
    {
        if (HeroLook.Live.Count == 0 || !NRAbility.InBattle) return;
        Vector3 vel = mt.velocity;
        // Requires a speed of at least 2 m/s. A shot with no TeamHolder has no team and counts as
        // hostile to every hero.
        if (vel.sqrMagnitude < 4f) return;
        Vector3 pos = mt.transform.position;
        Team? team = TeamOf(mt);
        foreach (HeroLook look in HeroLook.Live)
        {
            if (!look || !look.Avatar || look.Dying || !look.Unit) continue;
            if (team.HasValue && team.Value == look.Unit.Team) continue;
            HeroAvatar av = look.Avatar;
            Vector3 feet = av.transform.position;
            float t = 0f;
            Vector3 at = Vector3.zero;
            // The body is 0.7·Scale wide here and reaches 0.12·Scale above the head. BodyShot's
            // result is ignored, and Rolled is not set, so Update may still judge the same shot.
            if (Body(pos, vel, feet, av.HeadPos.y - feet.y + 0.12f * av.Scale, 0.7f * av.Scale, ref t, ref at))
                look.BodyShot(mt);
        }
    }

    /// <summary>
    /// A shot counts as explosive if anything it spawns contains an Explosion, then if it contains
    /// one itself, then if its name holds one of BoomNames. A false verdict is cached as well.
    /// </summary>
    public static bool Explosive(Component shot)
    {
        if (!shot) return false;
        string name = shot.name;
        bool explosive;
        if (boom.TryGetValue(name, out explosive)) return explosive;
        ProjectileHit hit = shot.GetComponent<ProjectileHit>();
        if (hit && hit.objectsToSpawn != null)
        {
            foreach (ObjectToSpawn spawn in hit.objectsToSpawn)
            {
                if (spawn != null && spawn.objectToSpawn && spawn.objectToSpawn.GetComponentInChildren<Explosion>(true))
                {
                    explosive = true;
                    break;
                }
            }
        }
        if (!explosive && shot.GetComponentInChildren<Explosion>(true))
            explosive = true;
        if (!explosive)
        {
            string lower = name.ToLowerInvariant();
            foreach (string word in BoomNames)
            {
                if (lower.Contains(word))
                {
                    explosive = true;
                    break;
                }
            }
        }
        boom[name] = explosive;
        return explosive;
    }

    public static Team? TeamOf(MoveTransform mt)
    {
        TeamHolder holder = mt ? mt.GetComponent<TeamHolder>() : null;
        if (!holder) return null;
        return holder.team;
    }

    // Does a shot at p with velocity v reach the upright body standing at feet within 1.2 s?
    private static bool Body(Vector3 p, Vector3 v, Vector3 feet, float height, float r, ref float t, ref Vector3 at)
    {
        Vector3 flat = new Vector3(v.x, 0f, v.z);
        float flatSq = flat.sqrMagnitude;
        Vector3 toFeet = feet - p;
        toFeet.y = 0f;
        float time;
        if (flatSq > 1f) time = Vector3.Dot(toFeet, flat) / flatSq;
        else if (v.y < -0.5f) time = (feet.y + height * 0.65f - p.y) / v.y;
        else return false;
        if (time <= 0f || time > 1.2f) return false;
        Vector3 hitAt = p + v * time;
        float up = hitAt.y - feet.y;
        Vector3 side = hitAt - feet;
        side.y = 0f;
        if (up < -0.1f || up > height || side.magnitude > r) return false;
        t = time;
        at = hitAt;
        return true;
    }

    /// <summary>
    /// An order of 1000 makes Update and LateUpdate run after scripts on the default order.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    private class Runner : MonoBehaviour
    {
        private void LateUpdate()
        {
            if (passing.Count > 0 && !Fx.Cutscene.Playing) Bend(Time.deltaTime);
        }

        private void Update()
        {
            // Iterates backwards so RemoveAt does not skip the next element.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                MoveTransform mt = Live[i];
                if (!mt || !mt.isActiveAndEnabled)
                {
                    known.Remove(mt);
                    Rolled.Remove(mt);
                    Live.RemoveAt(i);
                }
            }
            if (Live.Count == 0 || !NRAbility.InBattle || Fx.Cutscene.Playing) return;
            foreach (HeroLook look in HeroLook.Live)
            {
                if (!look || !look.Avatar || look.Dying || !look.Unit || !Combat.Alive(look.Unit)) continue;
                HeroAvatar av = look.Avatar;
                Vector3 chest = av.ChestPos;
                Team team = look.Unit.Team;
                float range = 10f;
                foreach (MoveTransform mt in Live)
                {
                    if (!mt) continue;
                    Vector3 vel = mt.velocity;
                    float speedSq = vel.sqrMagnitude;
                    if (speedSq < 4f) continue;
                    Vector3 pos = mt.transform.position;
                    Vector3 toChest = chest - pos;
                    // Ignores shots more than 10 m from the chest and shots not heading toward it.
                    if (toChest.sqrMagnitude > range * range || Vector3.Dot(toChest, vel) <= 0f) continue;
                    Team? shotTeam = TeamOf(mt);
                    if (shotTeam.HasValue && shotTeam.Value == team) continue;
                    float t = Mathf.Clamp(Vector3.Dot(toChest, vel) / speedSq, 0f, 1.2f);
                    Vector3 at = pos + vel * t;
                    Vector3 feet = av.transform.position;
                    // This needs a shot not yet judged, a narrower 0.55·Scale body, and arrival in
                    // 0.04..0.5 s. The t and at computed above only matter as starting values,
                    // because Body overwrites them when it succeeds.
                    if (!Rolled.Contains(mt)
                        && Body(pos, vel, feet, av.HeadPos.y - feet.y + 0.12f * av.Scale, 0.55f * av.Scale, ref t, ref at)
                        && t <= 0.5f && t >= 0.04f)
                    {
                        // Marking the shot first means only one hero judges it, and only once.
                        Rolled.Add(mt);
                        // If BodyShot declines the shot, the dodge receives a point clamped
                        // between 0.2 above the feet and 0.1 above the head.
                        if (!look.BodyShot(mt))
                            HeroDodge.TryEvadeShot(look.Unit,
                                new Vector3(at.x, Mathf.Clamp(at.y, feet.y + 0.2f, av.HeadPos.y + 0.1f), at.z),
                                vel.normalized, t, mt);
                    }
                }
            }
        }
    }
}
}
