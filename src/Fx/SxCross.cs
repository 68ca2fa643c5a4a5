/*
 * Shows a camera-facing X of a gold stroke and a bolt-toned stroke that pops in, flickers and
 * crackles in place. It then either fades out after 1.3 seconds or, when Burst is called,
 * stretches its strokes and spawns a one-shot explosion through BurstAt. A static list tracks
 * marks that have not burst, so Near can pick the closest one to a point. Make sets home and
 * builds the strokes that LateUpdate reads every frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx
{
    public class SxCross : MonoBehaviour
    {
        /// <summary>
        /// Shared by every mark; holds marks from Make until Burst or destruction.
        /// </summary>
        static readonly List<SxCross> live = new List<SxCross>();
        Transform a, b;
        SsBolts crackle;
        /// <summary>
        /// burstT stays negative until Burst, then counts seconds of the collapse.
        /// </summary>
        float t, life = 1.3f, burstT = -1f, len = 3.4f;
        Vector3 home;
        public static SxCross Make(Vector3 at)
        {
            GameObject o = SxK.Root("cross_mark", at);
            var c = o.AddComponent<SxCross>();
            c.home = at;
            c.Build();
            FxUtil.SetLayer(o);
            o.SetActive(true);
            live.Add(c);
            return c;
        }
        /// <summary>
        /// Returns the unburst mark whose home is strictly closer than range, or null; on a tie the
        /// earlier entry wins.
        /// </summary>
        public static SxCross Near(Vector3 p, float range)
        {
            SxCross best = null;
            float d = range;
            foreach (var c in live)
            {
                if (!c || c.burstT >= 0f) continue;
                float dd = (c.home - p).magnitude;
                if (dd < d) { d = dd; best = c; }
            }
            return best;
        }
        void Build()
        {
            var gold = new NrTone { core = Color.white, body = SxTones.Gold.body, dark = SxTones.Gold.dark, glow = 1.8f };
            var bolt = new NrTone { core = Color.white, body = SxTones.Bolt.body, dark = SxTones.Bolt.dark, glow = 1.8f };
            a = NrK.MeshObj("gold", transform, SxMesh.Stroke(gold), NrMat.Flat(2f)).transform;
            b = NrK.MeshObj("bolt", transform, SxMesh.Stroke(bolt), NrMat.Flat(2.2f)).transform;
            // Opposite 35 degree tilts about Z cross the strokes into an X; BurstAt's ray angles
            // follow the same two lines.
            a.localRotation = Quaternion.Euler(0, 0, 35f);
            b.localRotation = Quaternion.Euler(0, 0, -35f);
            b.localPosition = Vector3.back * 0.01f;
            crackle = SsBolts.Make(transform, "crackle", SxTones.Bolt, 2.8f, 1.5f);
            crackle.autoDestroy = false;
            new NrP(transform, "flicker")
                .Loop(1f).Rate(30).Life(0.15f, 0.3f).Speed(0.5f, 2f).Size(0.12f, 0.24f)
                .Sphere(0.6f).Rot3D()
                .Mesh(NrMat.Flat(1.6f), NrMesh.Blobs)
                .Steps((0f, SxTones.Gold.core), (0.3f, SxTones.Gold.body), (0.7f, SxTones.Gold.dark))
                .SizeOver(NrCurves.Pop).Force(Vector3.up * 3f).Max(60);
            transform.localScale = Vector3.zero;
        }
        void LateUpdate()
        {
            float dt = Time.deltaTime;
            t += dt;
            Camera cam = CamUtil.Main;
            // 毎フレームカメラへ向ける
            if (cam)
            {
                Vector3 d = home - cam.transform.position;
                if (d.sqrMagnitude > 0.0001f)
                    transform.rotation = Quaternion.LookRotation(d, cam.transform.up);
            }
            // Collapse over 0.12 seconds: strokes lengthen to 2.2 times len while thinning to
            // nothing, so p 0.5 gives 5.44 long and 0.255 thick. Scale is forced to one so a burst
            // during pop-in or fade still shows, and the early return skips fading and crackle.
            if (burstT >= 0f)
            {
                burstT += dt;
                float p = Mathf.Clamp01(burstT / 0.12f);
                transform.localScale = Vector3.one;
                // 両腕が一直線に伸びて消える
                a.localScale = new Vector3(len * (1 + 1.2f * p), 0.34f * (1 - p * p), 1);
                b.localScale = new Vector3(len * (1 + 1.2f * p), 0.34f * (1 - p * p), 1);
                if (p >= 1f) Destroy(gameObject);
                return;
            }
            float s = t < 0.08f ? MdK.Pop(t / 0.08f, 1.25f) : 1f;
            // Fade over 0.15 seconds after life: at t 1.375, q is 0.5 and s is 0.75.
            if (t > life)
            {
                float q = Mathf.Clamp01((t - life) / 0.15f);
                s = 1 - q * q;
                if (q >= 1f) { Destroy(gameObject); return; }
            }
            transform.localScale = Vector3.one * Mathf.Max(0.001f, s);
            transform.position = home + Random.insideUnitSphere * 0.03f;
            // 微かに明滅
            float fl = 0.34f * (1f + 0.08f * Mathf.Sin(t * 60f));
            a.localScale = new Vector3(len, fl, 1);
            b.localScale = new Vector3(len, fl, 1);
            // Counts twelfths of a second of global time. New bolts are added only when the count
            // changes, so there are at most two per tick whatever the frame rate, and a long frame
            // skips ticks rather than queueing them.
            float step = Mathf.Floor(Time.time * 12f);
            if (step != lastStep)
            {
                lastStep = step;
                Vector3 dir = b.TransformDirection(Vector3.right);
                for (int i = 0; i < 2; i++)
                {
                    // Start falls between -0.45 and 0.3 of len along the bolt stroke; with len 3.4
                    // and at 0, the end lands 0.51 to 1.19 from home.
                    float at = Random.Range(-0.45f, 0.3f);
                    Vector3 p0 = home + dir * len * at;
                    crackle.Add(new SsBolts.Bolt
                    {
                        a = p0,
                        b = home + dir * len * (at + Random.Range(0.15f, 0.35f)) + Random.insideUnitSphere * 0.2f,
                        width = 0.07f, life = 0.17666668f, jag = 0.3f, seg = 0.18f, forks = 1
                    });
                }
            }
        }
        /// <summary>
        /// Starts at -1 so the first LateUpdate, where the step is at least zero, emits bolts.
        /// </summary>
        float lastStep = -1f;
        /// <summary>
        /// A second call returns at once. Removing the mark from live first stops Near from handing
        /// it out again; the burst lies in the camera's right and up, or in world axes without a
        /// camera.
        /// </summary>
        public void Burst(float size)
        {
            if (burstT >= 0f) return;
            burstT = 0f;
            live.Remove(this);
            Camera cam = CamUtil.Main;
            Vector3 right = cam ? cam.transform.right : Vector3.right;
            Vector3 up = cam ? cam.transform.up : Vector3.up;
            BurstAt(home, size, right, up);
        }
        public static void BurstAt(Vector3 at, float size, Vector3 right, Vector3 up)
        {
            // Scale factor for every effect below; size 10 becomes 4, and size 0 becomes 0.3.
            float z = Mathf.Clamp(size, 0.3f, 4f);
            GameObject o = SxK.Root("cross_burst", at);
            var tr = o.transform;
            SxK.Star(tr, Vector3.zero, 7f * z, 0.1f, Color.white, 3.2f);
            new NrP(tr, "disc").Life(0.06f, 0.06f).Size(2.6f * z, 2.6f * z).Burst(1)
                .Point().Billboard(NrMat.Cut(NrTex.Disc, 0.5f, 3f))
                .Color(Color.white).SizeOver(NrCurves.Shrink);
            // 35 and 215 point both ways along one stroke line, and -35 and 145 along the other;
            // the first two get gold rays, the last two the bolt tone.
            float[] ang = { 35f, 215f, -35f, 145f };
            for (int i = 0; i < 4; i++)
            {
                float r = ang[i] * Mathf.Deg2Rad;
                Vector3 dir = (right * Mathf.Cos(r) + up * Mathf.Sin(r)).normalized;
                var tone = i < 2 ? new NrTone { core = Color.white, body = SxTones.Gold.core, dark = SxTones.Gold.body, glow = 2f } : SxTones.Bolt;
                new NrP(tr, "rays" + i)
                    .Life(0.16f, 0.3f).Speed(28 * z, 52 * z).Size(0.12f * z, 0.24f * z).Burst(10)
                    .Cone(7f, 0.1f).At(Vector3.zero, Quaternion.LookRotation(dir).eulerAngles)
                    .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.6f), 0f, 0f).Color(tone.core, tone.body)
                    .SizeOver(NrCurves.Shrink).Drag(0.15f)
                    .Trail(0.4f, NrCurves.Taper, NrMat.Flat(2f), true, 0.1f);
            }
            new NrP(tr, "ring").Life(0.22f, 0.22f).Size(6f * z, 6f * z).Burst(1)
                .Point().Billboard(NrMat.Cut(MdTex.RingThin, 0.25f, 1.8f))
                .Steps((0f, Color.white), (0.3f, SxTones.Gold.body), (0.7f, SxTones.Purple.dark)).SizeOver(NrCurves.Shock);
            SxK.Shell(tr, Vector3.zero, 5.5f * z, 0.3f, SxTones.Gold.core, 1.5f);
            SxK.Shell(tr, Vector3.zero, 4.2f * z, 0.26f, SxTones.Purple.body, 1.5f, 0.04f);
            SxK.Lumps(tr, "gold", 14, 0.4f, 6f * z, 13f * z, 0.25f * z, 0.55f * z, SxTones.Gold, 1.6f, 0.3f, 0.6f);
            SxK.Lumps(tr, "violet", 12, 0.4f, 6f * z, 13f * z, 0.25f * z, 0.5f * z, SxTones.Purple, 1.6f, 0.3f, 0.6f);
            // ジグザグの稲妻
            var bolts = SsBolts.Make(tr, "bolts", SxTones.Bolt, 2.8f, 1.5f);
            for (int i = 0; i < 8; i++)
                bolts.Add(new SsBolts.Bolt
                {
                    a = at, b = at + Random.onUnitSphere * Random.Range(2f, 4f) * z,
                    width = 0.12f * z, life = 0.22f, delay = Random.Range(0f, 0.06f), jag = 0.25f, seg = 0.3f, forks = 2
                });
            // The ground layer is added only when at is less than 3.5 above the point SxK.Ground
            // returns, which also holds when at is below it.
            Vector3 g0 = SxK.Ground(at, out Vector3 gn);
            if (at.y - g0.y < 3.5f) // 有効射程に地面があるとき
            {
                GameObject go = SxK.Root("cross_ground", g0, Quaternion.FromToRotation(Vector3.up, gn));
                SxK.GroundRing(go.transform, Vector3.zero, 14f * z, 0.4f, new NrTone { core = Color.white, body = SxTones.Gold.core, dark = SxTones.Gold.body, glow = 1.7f }, 1.7f, true);
                SxK.GroundRing(go.transform, Vector3.up * 0.04f, 9f * z, 0.34f, SxTones.Purple, 1.4f, true);
                SnK.DustRing(go.transform, 1f, 13f * z, 30, 0.8f, 1.5f);
                NrFx.Pebbles(go.transform, 12, 9f * z, 0.18f);
                SnDebris.Throw(g0, 2.5f * z, 8, 9f, 4f, 0.22f);
                SxK.Go(go, 2f);
            }
            SxK.Shake(at, 14f * z);
            SxK.Go(o, 1.2f);
        }
        /// <summary>
        /// Keeps marks that fade out without bursting from staying in the shared list.
        /// </summary>
        void OnDestroy() { live.Remove(this); }
    }
}
