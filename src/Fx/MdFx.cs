/*
 * Spawns short-lived visual effects for a character's abilities: shield hits, staff forming and
 * breaking, bursts, meteors, healing, heartbeats, a forehead eye, rods, lift-off, flight trails
 * and dive impacts. Most public methods build a root object with NrK.Root, attach particle
 * emitters configured through chained NrP calls, and hand the root to NrK.Go with a lifetime.
 * Longer-running effects are delegated to component objects such as MdOrbShot, MdStaffForm,
 * MdForest, MdRod, MdMeteor, MdAura and MdFlightTrail. The shared state is five lazily built plain
 * materials held in static fields, plus the ForeheadLocal offset that ThirdEye and EyeGlint both
 * read through Forehead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NR.Hero;
using UnityEngine;

namespace NR.Fx
{
    public static class MdFx
    {
        /// <summary>
        /// Offset in the head's local space. It is public and mutable, and Forehead reads it on
        /// every call, so changing it moves both the ThirdEye and EyeGlint anchors.
        /// </summary>
        public static Vector3 ForeheadLocal = new Vector3(0f, 0.002f, 0.075f);

        /// <summary>
        /// Cache fields stay null until their property is first read.
        /// </summary>
        static Material black, dark, wood, pale, red;
        /// <summary>
        /// Unity's bool conversion treats a destroyed material as false, so a lost material is
        /// rebuilt on the next read. The assignment expression both stores the new material and
        /// returns it.
        /// </summary>
        internal static Material Black  { get { return black  ? black  : (black  = Mat(MdTones.Black));           } }
        /// <summary>
        /// Dark is the one cached material built from a literal color rather than an MdTones entry.
        /// </summary>
        internal static Material Dark   { get { return dark   ? dark   : (dark   = Mat(new Color(0.25f, 0.1f, 0.4f))); } }
        internal static Material Wood   { get { return wood   ? wood   : (wood   = Mat(MdTones.Bark));            } }
        internal static Material Pale   { get { return pale   ? pale   : (pale   = Mat(MdTones.Pale));            } }
        internal static Material Red    { get { return red    ? red    : (red    = Mat(MdTones.Red.body));       } }

        static Material Mat(Color c)
        {
            // Materials are created at runtime from the Standard shader and all share one name, so
            // they can only be told apart by their color.
            Material m = new Material(Shader.Find("Standard")) { color = c, name = "JJK_mdfx_plain" };
            // Zero glossiness gives a matte surface with no specular highlight.
            m.SetFloat("_Glossiness", 0f);
            // The material is marked DontDestroyOnLoad, so the cached reference stays in use
            // across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(m);
            return m;
        }

        /// <summary>一枚の平面色プリミティブ(Cube/Quad/Sphere)。MdK.Cube/Quad 共通の下請け。</summary>
        internal static GameObject Shape(PrimitiveType t, Material m, Vector3 pos, Vector3 scale, string name)
        {
            // Helper shared by MdK.Cube and MdK.Quad that creates one flat-colored primitive.
            GameObject o = GameObject.CreatePrimitive(t);
            // Removes the collider so the shape takes no part in physics. Destroy is deferred, so
            // the collider still exists until the end of this frame.
            UnityEngine.Object.Destroy(o.GetComponent<Collider>());
            // Layer 2 is Unity's built-in Ignore Raycast layer, and the name prefix groups these
            // objects in the hierarchy.
            o.name = "JJK_md_" + name; o.layer = 2; o.transform.position = pos; o.transform.localScale = scale;
            // Assigning sharedMaterial uses the cached material directly instead of making a
            // per-renderer copy.
            o.GetComponent<Renderer>().sharedMaterial = m;
            return o;
        }

        internal static Coroutine Run(IEnumerator e)
        {
            // Returns null without starting the enumerator when no plugin instance exists, so
            // callers must accept a null Coroutine.
            return NRPlugin.Instance ? NRPlugin.Instance.StartCoroutine(e) : null;
        }

        /// <summary>頭の下の身体メッシュ("body")。無ければ null。</summary>
        internal static SkinnedMeshRenderer Body(HeroAvatar a)
        {
            // A destroyed or null avatar yields null.
            if (!a) return null;
            // Transform.Find with a plain name searches only the avatar's direct children.
            Transform b = a.transform.Find("body");
            // Returns null when the child exists but has no SkinnedMeshRenderer.
            return b ? b.GetComponent<SkinnedMeshRenderer>() : null;
        }

        // ---------- 結界 ----------

        public static void OrbShot(Transform orb, Vector3 to, float speed, Action<Vector3> onHit)
        {
            // With no orb, onHit still fires at once with the target point, so the hit logic
            // resolves even without visuals.
            if (!orb) { if (onHit != null) onHit(to); return; }
            // Each shot gets its own holder object, and the MdOrbShot component on it drives the
            // flight.
            GameObject go = new GameObject("JJK_mdfx_orbshot");
            go.AddComponent<MdOrbShot>().Go(orb, to, speed, onHit);
        }

        /// <summary>術式を消し尽くす 球体形 接触型:音も無く残らない
        /// 触れたメランコリッククリスタルから小さく消える→結界に触れる。</summary>
        public static void OrbErase(Vector3 pos, float radius)
        {
            // Passes straight through to MdErase.Spawn.
            MdErase.Spawn(pos, radius);
        }

        /// <summary>結晶で受け止める:衝撃の方向へ光の輪と破片を返す</summary>
        public static void ShieldBlock(UnityEngine.Vector3 pos, UnityEngine.Vector3 normal, float size)
        {
            // A near-zero normal is replaced by forward so LookRotation gets a usable direction.
            // Normalize sits outside the if and runs every time.
            if (normal.sqrMagnitude < 0.0001f) normal = UnityEngine.Vector3.forward; normal.Normalize();
            // Every emitter size below scales by sz. For example, size 5 clamps to sz 3, which
            // makes the star 4.5 units across.
            float sz = Mathf.Clamp(size, 0.3f, 3f); NrTone t = MdTones.Ripple;
            // The root sits 0.08 units out along the normal. When the normal is almost vertical
            // (|y| > 0.95), the up hint switches to forward, because LookRotation with forward
            // parallel to up is degenerate.
            GameObject root = NrK.Root("shield_hit", pos + normal * 0.08f,
                Quaternion.LookRotation(normal, Mathf.Abs(normal.y) > 0.95f ? Vector3.forward : Vector3.up));
            Transform tr = root.transform;
            // The star flashes first. Three ripple bands follow, each delayed by r×0.05 s and
            // pushed r×0.02 further along local forward, and then the stretched glancing streaks.
            new NrP(tr, "star").Life(0.07f, 0.07f).Size(1.5f * sz, 1.5f * sz).Burst(1, 0).Point().Roll().Billboard(NrMat.Cut(NrTex.Star, 0.5f, 2.8f)).Color(t.core);
            // 広がる結界(シャボン)
            for (int r = 0; r < 3; r++)
                new NrP(tr, "ripple" + r).Delay(r * 0.05f).Life(0.24f, 0.24f).Size(1.9f * sz, 1.9f * sz).Burst(1, 0)
                 .Point().LocalAlign().At(Vector3.forward * 0.02f * r, new Vector3(90f, 0f, 0f))
                 .Mesh(NrMat.Flat(1.7f), new Mesh[] { NrMesh.BandThin })
                 .Steps(new ValueTuple<float, Color>[] { (0f, t.core), (0.3f, t.body), (0.68f, t.dark) })
                 .SizeOver(NrCurves.C(new float[] { 0f,0.2f, 0.3f,0.75f, 1f,1f }));
            // 逸れた破片が光の筋になって流れる
            new NrP(tr, "glance").Life(0.16f, 0.32f).Speed(9f * sz, 18f * sz).Size(0.05f * sz, 0.09f * sz).Burst(14, 0).Circle(0.25f * sz, 0f, false, 360f)
                .Gravity(0.8f).Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.2f), 0f, 0f).Color(t.core, t.body).SizeOver(NrCurves.Shrink).Drag(0.25f, 0f, 0f).Trail(0.25f, NrCurves.Taper, NrMat.Flat(1.8f), true, 0.1f);
            // The flecks use a fixed black tint rather than the ripple tone.
            new NrP(tr, "flecks").Life(0.25f, 0.45f).Speed(4f * sz, 9f * sz).Size(0.08f * sz, 0.16f * sz).Burst(10, 0).Circle(0.6f * sz, 0f, false, 360f)
                .Rot3D().Mesh(NrMat.Tint(MdTones.Black), new Mesh[] { NrMesh.Shard }).SizeOver(NrCurves.Shrink).Drag(0.22f, 0f, 0f).Spin3D(500f);
            // Five smoke blobs leave in a 40° cone.
            new NrP(tr, "puff").Life(0.25f, 0.4f).Speed(1.5f * sz, 3.5f * sz).Size(0.2f * sz, 0.36f * sz).Burst(5, 0).Cone(40f, 0.2f * sz, false)
                .Rot3D().Mesh(NrMat.Lit(NrTones.SmokeWhite), NrMesh.Blobs).SizeOver(NrCurves.Hold).Drag(0.3f, 0f, 0f);
            // Shake strength grows with size: 5 at sz 1 and 9 at sz 3.
            NrK.Shake(pos, 3f + 2f * sz); NrK.Go(root, 0.8f);
        }

        // ---------- 錫杖 ----------

        /// <summary>錫杖を有効な道具形へ。城から伸ばした杖が 世界でほどけ 杖としての形に成る</summary>
        public static void StaffForm(Transform staff, float seconds)
        {
            // A null staff produces no effect at all.
            if (!staff) return;
            // The staff is reactivated first, so a hidden staff becomes visible before MdStaffForm
            // animates it.
            if (!staff.gameObject.activeSelf) staff.gameObject.SetActive(true);
            GameObject go = new GameObject("JJK_mdfx_staffform");
            // Duration has a 0.15 s floor, so zero or negative seconds still give a short
            // animation.
            go.AddComponent<MdStaffForm>().Go(staff, Mathf.Max(0.15f, seconds));
        }

        /// <summary>錫杖を折る: 描画を外し 杖に沿って光の破片と塵 錫の響きを残して崩れる</summary>
        public static void StaffBreak(Transform staff)
        {
            if (!staff) return;
            Vector3 a, b;
            // The debris effect is only built when a mesh gives the staff's end points. The staff
            // is hidden further down in either case.
            if (StaffLine(staff, out a, out b))
            {
                // The root sits at the staff's midpoint with its local z running from end a to end
                // b.
                GameObject root = NrK.Root("staffbreak", (a + b) * 0.5f, Quaternion.LookRotation((b - a).normalized));
                // len sets the depth of every emitter box below.
                Transform t = root.transform; float len = (b - a).magnitude;
                // 光の破片が杖の全長に沿って飛ぶ
                var shard = new NrP(t, "shards").Life(0.9f, 1.4f).Speed(2f, 6.5f).Size(0.06f, 0.16f).Burst(22).Rot3D().Gravity(2.2f)
                 .Mesh(MdMat.Orb, new Mesh[] { NrMesh.Shard, NrMesh.Rock(1), NrMesh.Rock(2) })
                 .SizeOver(NrCurves.Hold).Spin3D(400f).Collide(0.3f, 0.5f);
                // Shards spawn inside a thin box as long as the staff along local z.
                // randomDirectionAmount 1 launches them in fully random directions instead of
                // along the box.
                var s1 = shard.ps.shape; s1.shapeType = ParticleSystemShapeType.Box; s1.scale = new Vector3(0.06f, 0.06f, len); s1.randomDirectionAmount = 1f;
                // 錫の塵が杖のまま舞い落ちる
                var dust = new NrP(t, "dust").Life(0.5f, 0.8f).Speed(0.5f, 1.6f).Size(0.18f, 0.32f).Burst(9).Rot3D()
                 .Mesh(NrMat.Dust(MdTones.DustDark), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Drag(0.3f, 0f, 0f).Force(Vector3.up * 0.8f);
                // Dust uses a slightly thicker box of the same length.
                var s2 = dust.ps.shape; s2.shapeType = ParticleSystemShapeType.Box; s2.scale = new Vector3(0.1f, 0.1f, len);
                // 杖の響像
                var glint = new NrP(t, "sparks").Life(0.15f, 0.3f).Speed(5f, 10f).Size(0.04f, 0.07f).Burst(8)
                 .Gravity(1f).Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 1.8f), 0f, 0f).Color(MdTones.Purple.core, MdTones.Purple.body)
                 .SizeOver(NrCurves.Shrink).Drag(0.3f, 0f, 0f);
                // Sparks come from the thinnest box.
                var s3 = glint.ps.shape; s3.shapeType = ParticleSystemShapeType.Box; s3.scale = new Vector3(0.05f, 0.05f, len);
                // The 2 s lifetime leaves room for shards with up to 1.4 s of life to fall and
                // collide.
                NrK.Go(root, 2f);
            }
            // Deactivating the staff here is what stops it rendering after the break.
            staff.gameObject.SetActive(false);
        }

        /// <summary>錫杖の両端: メッシュ境界の最長軸の端と端(杖頭と杖尻)/非表示でも取れる/メッシュが無ければ false。</summary>
        internal static bool StaffLine(Transform staff, out Vector3 a, out Vector3 b)
        {
            // Both outputs start at the staff position, or at the origin for a null staff, so
            // callers get defined values even when false is returned.
            Vector3 px = staff ? staff.position : Vector3.zero;
            a = b = px;
            // Passing true includes inactive children, so a hidden staff can still be measured.
            MeshFilter mf = staff ? staff.GetComponentInChildren<MeshFilter>(true) : null;
            if (!mf || !mf.sharedMesh) return false;
            Bounds bb = mf.sharedMesh.bounds;
            // Picks the longest bounds axis, with ties going to x, then y. For example, size (0.1,
            // 1.8, 0.1) gives axis 1.
            int axis = bb.size.x >= bb.size.y && bb.size.x >= bb.size.z ? 0 : bb.size.y >= bb.size.z ? 1 : 2;
            // Both end points start at the bounds center, so they lie on the box's central line.
            Vector3 lo = bb.center, hi = bb.center;
            // Only the chosen axis moves, to the minimum for lo and the maximum for hi.
            lo[axis] = bb.min[axis];
            hi[axis] = bb.max[axis];
            // The points are converted with the mesh's own transform, so any child offset,
            // rotation or scale is included.
            a = mf.transform.TransformPoint(lo);
            b = mf.transform.TransformPoint(hi);
            return true;
        }

        /// <summary>波紋: 指定点に広がる輪を3重に走らせる</summary>
        public static void Ripple(Vector3 at, float size = 1f)
        {
            // An identity rotation keeps the rings in world orientation regardless of the caller.
            var go = NrK.Root("ripple", at, Quaternion.identity);
            // The size argument has a 0.3 floor: size 1 gives 1.4, and size 0.1 gives 0.42.
            MdK.Ripples(go.transform, Vector3.zero, MdTones.Ripple, 3, 0.15f, 1.4f * Mathf.Max(0.3f, size),
                0.32f, 0.07f, 1.8f);
            // The root is handed off with a 0.8 s lifetime.
            NrK.Go(go, 0.8f);
        }

        // ---------- 蒼 ----------

        /// <summary>地面に刺さる 炸裂: 光/殻/塊/葉/地の輪/粉塵/小石/カメラの揺れ</summary>
        public static void GodBurst(Vector3 pos, float size = 1f)
        {
            // Size is clamped to 0.4–3 before it scales every part of the burst.
            float sz = Mathf.Clamp(size, 0.4f, 3f);
            // NrK.Ground returns the surface point and its normal through n.
            Vector3 ground = NrK.Ground(pos, out Vector3 n);
            // The root's local up follows the ground normal, so the ring and dust lie on slopes.
            GameObject root = NrK.Root("god_burst", ground, Quaternion.FromToRotation(Vector3.up, n));
            // The flash, shell, lumps and leaves are centred 1.2 units above the ground along the
            // local up axis.
            Transform t = root.transform; NrTone tone = MdTones.Life; Vector3 at = Vector3.up * 1.2f;
            new NrP(t, "star").Life(0.1f, 0.1f).Size(5f * sz, 5f * sz).Burst(1).Point().Roll().At(at)
                .Billboard(NrMat.Cut(NrTex.Star8, 0.5f, 3f)).Color(tone.core);
            new NrP(t, "shell").Life(0.45f, 0.45f).Size(7f * sz, 7f * sz).Burst(1).Point().At(at).Color(tone.body)
                .Mesh(NrMat.Erode(1.3f), new Mesh[] { NrMesh.Sphere })
                .SizeOver(NrCurves.Shock).Alpha((0f, 0.5f), (0.3f, 0.4f), (1f, 0.2f));
            // The lump count is round(24×sz): sz 1.5 gives 36, and sz 0.4 gives 10.
            new NrP(t, "lumps").Life(0.4f, 0.7f).Speed(9f * sz, 18f * sz).Size(0.3f * sz, 0.6f * sz).Burst(Mathf.RoundToInt(24f * sz))
                .Sphere(0.5f).At(at).Rot3D().Mesh(NrMat.Flat(1.4f), NrMesh.Blobs)
                .Steps((0f, MdTones.PaleLight), (0.25f, MdTones.Pale), (0.65f, MdTones.PaleDark))
                .SizeOver(NrCurves.Pop).Drag(0.16f, 0f, 0f).Spin3D(100f);
            // The leaf count is fixed at 30 and their size does not scale with sz.
            new NrP(t, "leaves").Life(0.5f, 0.9f).Speed(6f * sz, 14f * sz).Size(0.1f, 0.18f).Burst(30)
                .Sphere(0.5f).At(at).Roll().Billboard(NrMat.Cut(MdTex.Leaf, 0.5f, 1.7f))
                .Color(tone.body, tone.core).SizeOver(NrCurves.Pop).Drag(0.2f, 0f, 0f).Noise(1.2f, 0.5f, true).Spin(400f);
            MdK.GroundRing(t, Vector3.zero, 16f * sz, 0.38f, tone, 1.25f);
            // The dust count is round(22 + 8×sz), which is 30 at sz 1.
            MdK.Dust(t, Vector3.zero, 0.8f * sz, 13f * sz, Mathf.RoundToInt(22f + 8f * sz), 0.6f * sz, 1.2f);
            NrFx.Pebbles(t, 10, 8f * sz, 0.15f * sz);
            // Shake is 14×sz, from 5.6 at the smallest size up to 42.
            NrK.Shake(ground, 14f * sz);
            NrK.Go(root, 2f);
        }

        // ---------- 燃え尽きろ ----------

        /// <summary>発動地点の上空に現れた隕石の核が 一筋に落ちて燃え尽きる 着弾で onImpact</summary>
        public static void Meteor(Vector3 target, float size, Action<Vector3> onImpact)
        {
            // Forwards to MdMeteor.Fall, passing a zero vector as the third argument.
            MdMeteor.Fall(target, size, Vector3.zero, onImpact);
        }

        // ---------- 蒼 ----------

        /// <summary>胸から立ち上がる 音にならないノック 足の裏へ押し返される広がりで身体から生命の増えが返る</summary>
        public static void Regen(HeroAvatar a)
        {
            if (!a) return;
            // 連続で重ねない(0.6s)
            MdRegenMark mark = a.GetComponent<MdRegenMark>();
            if (!mark) mark = a.gameObject.AddComponent<MdRegenMark>();
            // Calls within 0.6 s of the last play are dropped. For example, plays at 10.0 and then
            // 10.5 mean the second is skipped, while 10.7 would play.
            if (Time.time - mark.at < 0.6f) return;
            mark.at = Time.time;
            // The avatar scale has a 0.5 floor, so very small avatars still get a visible effect.
            NrTone t = MdTones.Life; float sz = Mathf.Max(0.5f, a.Scale);
            GameObject root = NrK.Root("regen", a.ChestPos, Quaternion.identity);
            // The effect follows a.B[1] when it exists and otherwise follows the avatar's own
            // transform.
            root.AddComponent<NrFollow>().target = a.B[1] ? a.B[1] : a.transform;
            Transform tr = root.transform;
            // May be null, in which case the emitters below fall back to a sphere shape.
            SkinnedMeshRenderer body = Body(a);
            // 周りから生命が身体へ吸い寄せられる
            new NrP(tr, "rush").Local().Duration(0.85f).Rate(60f).Life(0.255f, 0.3f).Speed(-4f * sz, -3.2f * sz).Size(0.035f * sz, 0.06f * sz)
                .Sphere(1.2f * sz, 0f).Stretch(NrMat.Cut(NrTex.Dot, 0.3f, 1.4f), 7f, 0f).Color(t.body, t.dark)
                .SizeOver(NrCurves.C(new float[] { 0f,0.3f, 0.25f,1f, 1f,0f }));
            // 肉の上る筋が残る(身体メッシュがあれば表面に 無ければ小さな球に広がる)
            NrP knit = new NrP(tr, "knit").Duration(0.85f).Rate(40f).Life(0.15f, 0.3f).Size(0.05f * sz, 0.1f * sz)
             .Rot3D().Mesh(NrMat.Flat(1.4f), NrMesh.Blobs).Steps((0f, t.core), (0.4f, t.body)).SizeOver(NrCurves.Pop);
            // The knit particles emit from the skinned body surface when one is found, and
            // otherwise from a sphere of radius 0.4×sz.
            if (body) knit.Skin(body); else knit.Sphere(0.4f * sz);
            // 仕上げに殻と光 葉が身体から舞い上がる
            new NrP(tr, "shell").Delay(0.95f).Life(0.3f, 0.3f).Size(1.9f * sz, 1.9f * sz).Burst(1)
                .Point().Color(t.body).Mesh(NrMat.Erode(1.25f), new Mesh[] { NrMesh.Sphere })
                .SizeOver(NrCurves.Shock).Alpha((0f, 0.5f), (0.3f, 0.4f), (1f, 0.2f));
            new NrP(tr, "glint").Delay(0.95f).Life(0.09f, 0.09f).Size(1f * sz, 1f * sz).Burst(1)
                .Point().Billboard(NrMat.Cut(NrTex.Star, 0.5f, 2.2f)).Color(t.core);
            // The leaves use the same body-or-sphere fallback as knit.
            NrP leaves = new NrP(tr, "leaves").Delay(0.95f).Life(0.45f, 0.75f).Speed(0.8f, 2.4f).Size(0.09f * sz, 0.15f * sz).Burst(18)
             .Roll().Billboard(NrMat.Cut(MdTex.Leaf, 0.5f, 1.6f)).Color(t.body, t.core).SizeOver(NrCurves.Pop).Force(Vector3.up * 2f).Noise(1f, 0.6f).Spin(300f);
            if (body) leaves.Skin(body); else leaves.Sphere(0.4f * sz);
            // The 1.8 s lifetime covers the 0.95 s delay plus the leaves' longest life of 0.75 s.
            NrK.Go(root, 1.8f);
        }

        // ---------- 神 ----------

        /// <summary>拍動: 胸から殻と光の輪が2度走る</summary>
        public static void Heartbeat(HeroAvatar a, float size = 1f)
        {
            // A null or destroyed avatar produces no effect.
            if (!a) return;
            // The size floor applies before the avatar scale multiplies in, so a.Scale itself is
            // not floored here. For example, size 1 and Scale 1.2 give sz 1.44 and a shell of
            // about 3.17.
            NrTone t = MdTones.Life; float sz = Mathf.Max(0.4f, size) * a.Scale;
            GameObject root = NrK.Root("heartbeat", a.ChestPos, Quaternion.identity);
            // The heartbeat follows the same target as Regen, a.B[1] or else the avatar's
            // transform.
            root.AddComponent<NrFollow>().target = a.B[1] ? a.B[1] : a.transform;
            Transform tr = root.transform;
            new NrP(tr, "shell").Life(0.3f, 0.3f).Size(2.2f * sz, 2.2f * sz).Burst(1)
                .Point().Color(t.body).Mesh(NrMat.Erode(1.2f), new Mesh[] { NrMesh.Sphere })
                .SizeOver(NrCurves.Shock).Alpha((0f, 0.45f), (0.3f, 0.38f), (1f, 0.2f));
            // Two rings are passed to MdK.Ripples, with 2.6×sz as the size argument.
            MdK.Ripples(tr, Vector3.zero, t, 2, 0.4f, 2.6f * sz, 0.3f, 0.07f, 1.5f);
            // Shake strength is fixed at 2 and does not scale with the avatar.
            NrK.Shake(a.ChestPos, 2f);
            NrK.Go(root, 0.8f);
        }

        /// <summary>身体にまとうオーラ(0.2〜30秒)</summary>
        public static void Aura(HeroAvatar a, float seconds)
        {
            if (!a) return;
            // Duration is clamped to 0.2–30 s before MdAura.On receives it.
            MdAura.On(a, Mathf.Clamp(seconds, 0.2f, 30f));
        }

        // ---------- 森 ----------

        /// <summary>from から水平な dir 方向へ 長さ length・幅 width の森を生やす/幹ごとに onTrunk</summary>
        public static MdForest Forest(Vector3 from, Vector3 dir, float length, float width, Action<Vector3> onTrunk)
        {
            // The direction is flattened to horizontal. A vertical or zero direction falls back to
            // world forward.
            dir.y = 0f; if (dir.sqrMagnitude < 1e-4f) dir = Vector3.forward;
            // Length has a minimum of 2 and width a minimum of 1. The returned MdForest lets the
            // caller keep hold of the spawned forest.
            return MdForest.Spawn(from, dir.normalized, Mathf.Max(2f, length), Mathf.Max(1f, width), onTrunk);
        }

        /// <summary>額に開く眼: 光の裂け目 星 見開かれた眼と輪 火花</summary>
        public static void ThirdEye(Transform head)
        {
            if (!head) return;
            // Scale comes from the head's world x scale with a 0.5 floor.
            NrTone t = MdTones.Red; float sz = Mathf.Max(0.5f, head.lossyScale.x);
            // The root is placed at the forehead in world space with the head's rotation, then
            // parented with worldPositionStays so it keeps that pose while following the head.
            GameObject root = NrK.Root("third_eye", Forehead(head), head.rotation);
            root.transform.SetParent(head, true);
            Transform tr = root.transform;
            // 外殻を突き抜けて開く
            new NrP(tr, "slit").Life(0.1f, 0.1f).Size(0.12f * sz, 0.12f * sz).Burst(1)
                .Point().Billboard(NrMat.Cut(NrTex.Star, 0.5f, 1.8f)).Color(t.core)
                .SizeOver(NrCurves.C(new float[] { 0f,0.2f, 1f,1f }));
            // The star waits 0.12 s, just past the slit's 0.1 s life, so it appears as the slit
            // fades.
            new NrP(tr, "star").Delay(0.12f).Life(0.1f, 0.1f).Size(0.28f * sz, 0.28f * sz).Burst(1)
                .Point().Billboard(NrMat.Cut(NrTex.Star, 0.5f, 1.6f)).Color(t.core);
            // 開いた眼
            MdK.AlphaSteps(new NrP(tr, "eye").Delay(0.12f).Life(0.4f, 0.4f).Size(0.16f * sz, 0.16f * sz).Burst(1)
                .Point().Billboard(NrMat.Cut(MdTex.Ripple, 0.25f, 1.15f))
                .Steps((0f, t.body), (0.6f, t.dark)).SizeOver(NrCurves.C(new float[] { 0f,0.25f, 0.3f,1f, 1f,1.7f })),
                (0.45f, 1f), (0.75f, 0.7f), (1f, 0.32f)).SpinZ(-160f);
            // Two rings start at 0.12 s and 0.20 s.
            for (int i = 0; i < 2; i++)
                MdK.AlphaSteps(new NrP(tr, "ripple" + i).Delay(0.12f + i * 0.08f).Life(0.3f, 0.3f)
                    .Size(0.42f * sz, 0.42f * sz).Burst(1).Point().Billboard(NrMat.Cut(MdTex.RingThin, 0.25f, 1.15f))
                    .Steps((0f, t.body), (0.6f, t.dark)).SizeOver(NrCurves.C(new float[] { 0f,0.15f, 0.3f,0.75f, 1f,1f })),
                    (0.45f, 1f), (0.75f, 0.7f), (1f, 0.32f));
            // 飛び散る火花
            new NrP(tr, "sparks").Delay(0.12f).Life(0.12f, 0.25f).Speed(1.5f * sz, 3.5f * sz).Size(0.012f * sz, 0.022f * sz).Burst(10)
                .Sphere(0.02f).Gravity(0.3f).Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 1.8f), 0f, 0f).Color(t.core, t.body)
                .SizeOver(NrCurves.Shrink).Drag(0.3f, 0f, 0f).Trail(0.25f, NrCurves.Taper, NrMat.Flat(1.6f), true, 0.1f);
            // The shake is scheduled at 0.12 s to match the eye opening. The lambda reads
            // tr.position when it runs, so it uses the head's position at that moment.
            NrK.At(root, 0.12f, () => NrK.Shake(tr.position, 2f));
            // The 0.9 s lifetime is handed to NrK.Go.
            NrK.Go(root, 0.9f);
        }

        /// <summary>
        /// There is no null check here, so callers check head first, as ThirdEye and EyeGlint do.
        /// </summary>
        public static Vector3 Forehead(Transform head)
        {
            return head.TransformPoint(ForeheadLocal);
        }

        /// <summary>額に一瞬光る星</summary>
        public static void EyeGlint(Transform head)
        {
            if (!head) return;
            // Uses the same scale floor as ThirdEye.
            float sz = Mathf.Max(0.5f, head.lossyScale.x);
            GameObject root = NrK.Root("eye_glint", Forehead(head), head.rotation);
            // Parented to the head like ThirdEye, so the glint moves with it.
            root.transform.SetParent(head, true);
            new NrP(root.transform, "glint").Life(0.14f, 0.14f).Size(0.4f * sz, 0.4f * sz).Burst(1)
             .Point().Billboard(NrMat.Cut(NrTex.Star, 0.5f, 2f)).Color(MdTones.Red.core)
             .SizeOver(NrCurves.C(new float[] { 0f,0.3f, 0.3f,1f, 1f,0f })).SpinZ(160f);
            // The short 0.3 s lifetime covers the 0.14 s glint.
            NrK.Go(root, 0.3f);
        }

        // ---------- 貫く ----------

        /// <summary>錫杖を地に立てる: 足元の地面に輪・粉塵・地割れ・揺れ</summary>
        public static void StaffPlant(Vector3 pos)
        {
            NrTone t = MdTones.Purple;
            // Snaps the plant point to the ground surface and normal.
            Vector3 surf = NrK.Ground(pos, out Vector3 n);
            GameObject root = NrK.Root("plant", surf, Quaternion.FromToRotation(Vector3.up, n));
            Transform tr = root.transform;
            MdK.GroundRing(tr, Vector3.zero, 2.8f, 0.25f, t, 1.3f);
            MdK.Dust(tr, Vector3.zero, 0.2f, 3.5f, 7, 0.28f, 0.7f);
            // The crack fan gets a random direction from Random.onUnitSphere, so the cracks differ
            // on each plant.
            NrCrater.CrackFan(surf, n, UnityEngine.Random.onUnitSphere, 180f, 0.1f, 0.9f, 4, 10f);
            // Shake strength is 2.5 at the surface point.
            NrK.Shake(surf, 2.5f); NrK.Go(root, 1.2f);
        }

        /// <summary>from から各 to へ棒を投げる/着弾ごとに onHit(番号, 位置)</summary>
        public static void Receivers(Vector3 from, Vector3[] to, float speed, Action<int, Vector3> onHit)
        {
            // A null array ends the call with no visuals. An empty array still shows the flick but
            // throws no rods.
            if (to == null) return;
            GameObject cast = NrK.Root("rods_cast", from, Quaternion.identity);
            new NrP(cast.transform, "flick").Life(0.08f, 0.08f).Size(0.9f, 0.9f).Burst(1, 0)
                .Point().Billboard(NrMat.Cut(NrTex.Star, 0.5f, 2.4f)).Color(MdTones.Ripple.body);
            NrK.Go(cast, 0.4f);
            // Each rod gets its index, a speed floored at 4, and a fifth argument that grows by
            // 0.025 per index. For example, four targets get 0, 0.025, 0.05 and 0.075.
            for (int i = 0; i < to.Length; i++)
                MdRod.Throw(from, to[i], Mathf.Max(4f, speed), i, i * 0.025f, onHit);
        }

        /// <summary>at 付近の棒を消す</summary>
        public static void RodsFade(Vector3 at)
        {
            // Passes a fixed radius of 1.6 around the given point.
            MdRod.FadeNear(at, 1.6f);
        }

        /// <summary>飛び立ち: 足元に風の輪・粉塵・小石 光の塊と風の筋が舞い上がる</summary>
        public static void LiftOff(Vector3 pos)
        {
            // The Purple tone colors only the flicker blobs, while the ring and gust use the Wind
            // tone.
            NrTone t = MdTones.Purple;
            // Snaps to the ground like StaffPlant, and the root's up follows the surface normal.
            Vector3 surf = NrK.Ground(pos, out Vector3 n);
            GameObject root = NrK.Root("liftoff", surf, Quaternion.FromToRotation(Vector3.up, n));
            Transform tr = root.transform;
            MdK.GroundRing(tr, Vector3.zero, 6f, 0.3f, NrTones.Wind, 1.4f);
            MdK.Dust(tr, Vector3.zero, 0.5f, 9f, 16, 0.45f, 0.9f);
            NrFx.Pebbles(tr, 6, 5f, 0.1f);
            // Flicker blobs start 0.1 units up and get an extra upward force of 5 as they rise.
            new NrP(tr, "flicker").Life(0.25f, 0.45f).Speed(2f, 5f).Size(0.12f, 0.24f).Burst(12)
                .Circle(0.35f, 0.4f, true, 360f).At(Vector3.up * 0.1f).Rot3D().Mesh(NrMat.Flat(1.5f), NrMesh.Blobs)
                .Steps((0f, t.core), (0.2f, t.body), (0.62f, t.dark))
                .SizeOver(NrCurves.Pop).Force(Vector3.up * 5f).Drag(0.2f, 0f, 0f);
            // White-to-wind streaks leave from a 0.4 radius circle and trail behind them.
            new NrP(tr, "gust").Life(0.25f, 0.4f).Speed(8f, 14f).Size(0.05f, 0.08f).Burst(10).Circle(0.4f, 0f, true, 360f)
                .At(Vector3.up * 0.2f).Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 1.8f), 0f, 0f)
                .Color(Color.white, NrTones.Wind.body).SizeOver(NrCurves.Shrink).Drag(0.3f, 0f, 0f).Trail(0.3f, NrCurves.Taper, NrMat.Flat(1.6f), true, 0.1f);
            // Shake is 3 and the lifetime 1.6 s.
            NrK.Shake(surf, 3f); NrK.Go(root, 1.6f);
        }

        /// <summary>飛行: 対象に付いて流れる軌跡</summary>
        public static void FlightTrail(Transform t, float seconds)
        {
            if (!t) return;
            GameObject go = NrK.Root("flight", t.position, Quaternion.identity);
            // The trail component gets seconds clamped to 0.2–20.
            go.AddComponent<MdFlightTrail>().Build(t, Mathf.Clamp(seconds, 0.2f, 20f));
            // The lifetime uses the raw seconds plus 1.5. For example, seconds 30 gives a 20 s
            // trail with a 31.5 s lifetime, and seconds 0 gives a 0.2 s trail with 1.5 s.
            NrK.Go(go, seconds + 1.5f);
        }

        /// <summary>急降下の着地: 爆風 輪が大きく広がり 塊が砕けて飛び クレーターが残る</summary>
        public static void DiveImpact(Vector3 pos, float size)
        {
            // Size is clamped to 0.4–2.5.
            float sz = Mathf.Clamp(size, 0.4f, 2.5f);
            Vector3 ground = NrK.Ground(pos, out Vector3 n);
            // The blast is placed at the ground point with 1.8×sz.
            NrBoom.Blast(ground, 1.8f * sz, MdTones.Purple);
            GameObject root = NrK.Root("dive", ground, Quaternion.FromToRotation(Vector3.up, n));
            Transform t = root.transform; NrTone tone = MdTones.Purple;
            new NrP(t, "star").Life(0.09f, 0.09f).Size(6f * sz, 6f * sz).Burst(1).Point().Roll().At(Vector3.up * 1.2f)
                .Billboard(NrMat.Cut(NrTex.Star8, 0.5f, 3.2f)).Color(tone.core);
            // The lump count is round(26×sz) and the low debris count is round(20×sz): at sz 2.5
            // that is 65 and 50.
            new NrP(t, "lumps").Life(0.4f, 0.75f).Speed(8f * sz, 18f * sz).Size(0.35f * sz, 0.75f * sz).Burst(Mathf.RoundToInt(26 * sz))
                .Cone(38f, 0.6f * sz, true).Rot3D().Mesh(NrMat.Flat(1.5f), NrMesh.Blobs)
                .Steps((0f, tone.core), (0.18f, tone.body), (0.6f, tone.dark))
                .SizeOver(NrCurves.Pop).Drag(0.15f, 0f, 0f).Spin3D(120f);
            // The low debris leaves flat from a circle 0.35 up, with an upward force of 2 and
            // higher speed than the lumps.
            new NrP(t, "low").Life(0.35f, 0.6f).Speed(12f * sz, 22f * sz).Size(0.3f * sz, 0.6f * sz).Burst(Mathf.RoundToInt(20 * sz))
                .Circle(0.8f * sz, 0f, true, 360f).At(Vector3.up * 0.35f).Rot3D().Mesh(NrMat.Flat(1.5f), NrMesh.Blobs)
                .Steps((0f, tone.core), (0.18f, tone.body), (0.6f, tone.dark))
                .SizeOver(NrCurves.Pop).Drag(0.16f, 0f, 0f).Force(Vector3.up * 2f).Spin3D(120f);
            new NrP(t, "dome").Life(0.4f, 0.4f).Size(7.5f * sz, 7.5f * sz).Burst(1).Point().Color(tone.body)
                .Mesh(NrMat.Erode(1.4f), new Mesh[] { NrMesh.Sphere })
                .SizeOver(NrCurves.Shock).Alpha((0f, 0.5f), (0.3f, 0.4f), (1f, 0.2f));
            // The ground ring uses 18×sz with the same Purple tone.
            MdK.GroundRing(t, Vector3.zero, 18f * sz, 0.4f, tone, 1.3f);
            // The crater is made at the ground point with 3.8×sz and a downward direction,
            // independent of the root's lifetime.
            Craters.Make(CraterKind.Fragments, ground, 3.8f * sz, 2.3f, Vector3.down);
            NrK.Go(root, 1.5f);
        }
    }
}
