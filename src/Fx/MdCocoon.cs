/*
 * Grows a stone cocoon around a unit in stages after an optional delay: a ground burst with
 * cracks, dust and chips, then six spiral roots rebuilt into one dynamic mesh, and a shell mesh
 * built once in Setup that stays hidden until it scales up. Wrap creates the host object and runs
 * Setup, which fixes the ground point, height H and width W that every later step reuses. Update
 * drives all of this from the shared clock t. It calls Burst once, grows the roots over 0.5s and
 * the shell from 0.12s to 0.55s after the delay, and then lets the closed shell wobble. Release
 * shatters and hides the shell and switches Update to pulling the roots back in, after which the
 * object destroys itself.
 */
using Landfall.TABS;
using NR.Abilities;
using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx
{
    // Casulo de pedra em volta da unidade.
    // t=0 burst no chao (craquelado + poeira), raizes comecam a crescer
    // t=0.12 casca comeca a crescer
    // t=0.55 pronto, casca fechada. Depois so a casca pulsa.
    public class MdCocoon : MonoBehaviour
    {
        Unit unit;
        Vector3 at;              // chao, onde cai e nasce
        float H, W;              // altura e largura
        /// <summary>
        /// t counts seconds since creation and includes the delay; phases use t - delay.
        /// </summary>
        float t, delay;
        Transform shell;
        Mesh rootMesh; GameObject rootObj;
        bool started, closed;
        /// <summary>
        /// Negative means not released; otherwise it holds the t at which Release ran.
        /// </summary>
        float releaseAt = -1f;

        public static MdCocoon Wrap(Unit u) { return Wrap(u, 0f); }
        public static MdCocoon Wrap(Unit u, float delay)
        {
            // Returns null when the unit has no data or main rig, so callers must check the
            // result.
            if (!u || !u.data || !u.data.mainRig) return null;
            var go = new GameObject("JJK_md_cocoon"); go.layer = 2;
            var b = go.AddComponent<MdCocoon>();
            b.unit = u; b.delay = Mathf.Max(0f, delay);
            b.Setup();
            return b;
        }

        void Setup()
        {
            Vector3 mid = unit.data.mainRig.position;
            Vector3 up;
            at = NrK.Ground(mid, out up);   // point, normal
            // casulo tem que engolir a cabeca
            float topY = unit.data.head ? unit.data.head.position.y + 0.45f : mid.y + 1.1f;
            // Example: head at y 2.0 and ground at 0 gives topY 2.45, so H = 2.45 * 1.1 = 2.695
            // and W = 2.695 * 0.48 ≈ 1.29.
            H = Mathf.Clamp(topY - at.y, 1.2f, 8f) * 1.1f;
            W = Mathf.Clamp(H * 0.48f, 0.75f, 3.5f);
            transform.position = at;
            // Each root gets a start angle, a swirl in turns with the sign alternating per root, a
            // length as a fraction of H, a tube radius scaled by H, and a start offset t0 within
            // the growth progress.
            for (int i = 0; i < 6; i++)
                roots.Add((Random.Range(0f, 6.28f), Random.Range(0.6f, 1.25f) * (i % 2 == 0 ? 1f : -1f),
                           Random.Range(0.55f, 1.02f), Random.Range(0.045f, 0.08f) * H / 2f,
                           Random.Range(0f, 0.12f)));
            // raizes: nascem no chao e sobem em espiral
            rootMesh = new Mesh { name = "JJK_mdfx_cocoon_roots" };
            rootMesh.MarkDynamic();
            rootObj = MdK.Obj("roots", transform, rootMesh, MdMat.Baked(false), true);
            MdK.Own(rootObj, rootMesh);
            shell = BuildShell();
            // The shell is built now but stays inactive until Update reaches its growth phase.
            shell.gameObject.SetActive(false);
        }

        Transform BuildShell()
        {
            var b = new MdBuild(Craters.SunDir) { ambient = 0.6f, direct = 0.5f };
            const int AX = 12, RG = 13;
            var ring = new Vector3[AX, RG];
            float seed = Random.Range(0f, 6.28f);
            for (int i = 0; i <= AX - 1; i++)
            {
                float k = i / (float)(AX - 1);
                // fuso de ovo, topo fecha estreito
                float prof = W * 0.5f * Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Lerp(0.08f, 1f, k)), 0.7f);
                // Above 90% of the height the radius is narrowed by up to a further 40%, which
                // makes the top close more tightly.
                if (k > 0.9f) prof *= Mathf.Lerp(1f, 0.6f, (k - 0.9f) / 0.1f);
                for (int j = 0; j < RG; j++)
                {
                    // Odd rings are turned by 0.12 rad so that the quads do not line up in
                    // straight columns.
                    float a = seed + j * Mathf.PI * 2f / RG + (i % 2) * 0.12f;
                    float lump = 1f + 0.06f * Mathf.Sin(a * 3f + k * 9f);
                    ring[i, j] = new Vector3(Mathf.Cos(a) * prof * lump,
                        Mathf.Lerp(-0.15f, H * 1.04f, k), Mathf.Sin(a) * prof * lump);
                }
            }
            // The apex sits slightly above the last ring at H * 1.04 and closes the cap with a
            // triangle fan.
            Vector3 top = new Vector3(0f, H * 1.08f, 0f);
            // casca com veios escuros espalhados ao acaso
            for (int i = 0; i < AX - 1; i++)
                for (int j = 0; j < RG; j++)
                {
                    int j1 = (j + 1) % RG;
                    // About 16% of the quads get the darker vein tone.
                    Color fill = Random.value < 0.16f ? MdTones.CocoonVein : MdTones.Cocoon;
                    b.Quad(ring[i, j], ring[i + 1, j], ring[i + 1, j1], ring[i, j1], fill, 0, true);
                }
            for (int j = 0; j < RG; j++)
                b.Tri(ring[AX - 1, j], top, ring[AX - 1, (j + 1) % RG], MdTones.Cocoon, 0, true);
            var m = b.Make("cocoon");
            var go = MdK.Obj("shell", transform, m, MdMat.Baked(true), true);
            MdK.Own(go, m);
            return go.transform;
        }

        void Burst()
        {
            started = true;
            Vector3 up;
            Vector3 g = NrK.Ground(at, out up);
            NrCrater.CrackFan(g, up, Random.onUnitSphere, 180f, W * 0.4f, W * 1.1f, 5, 14f);
            var go = NrK.Root("cocoon_burst", g, Quaternion.FromToRotation(Vector3.up, up));
            MdK.Dust(go.transform, Vector3.zero, W * 0.45f, 4f, 9, 0.35f, 0.7f);
            new NrP(go.transform, "chips").Life(0.6f, 1f).Speed(2f, 5f).Size(0.05f, 0.12f)
                .Burst(8, 0f).Cone(35f, W * 0.4f, true).Gravity(2.5f)
                .Rot3D().Mesh(NrMat.Earth(NrTones.Rock, 0.4f), NrMesh.Rocks)
                .Spin3D(300f).SizeOver(NrCurves.Hold).Collide(0.3f, 0.5f, 0f);
            NrK.Go(go, 1.3f);
            NrK.Shake(g, 2f);
        }

        void DrawRoots(float k)
        {
            var b = new MdBuild(Craters.SunDir) { ambient = 0.58f, direct = 0.5f };
            foreach (var root in roots)
            {
                float seed = root.Item1, swirl = root.Item2, len = root.Item3, rot = root.Item4, t0 = root.Item5;
                // A root with t0 only starts once k passes t0, and it still reaches full length
                // when k = 1.
                float lk = Mathf.Clamp01((k - t0) / (1f - t0));
                if (lk <= 0.01f) continue;
                var path = new List<Vector3>();
                var rad = new List<float>();
                for (int i = 0; i <= 14; i++)
                {
                    // p runs only up to lk, so a partly grown root is a shorter piece of the same
                    // spiral.
                    float p = lk * i / 14f;
                    // nasce fora da casca e encosta nela ao subir
                    float y = Mathf.Lerp(-0.3f, H * len, p);
                    float k2 = Mathf.Clamp01(y / Mathf.Max(0.1f, H * 1.04f));
                    // This is the same profile formula as the shell, offset by the tube radius, so
                    // the root rides on the shell surface.
                    float surf = W * 0.5f * Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Lerp(0.08f, 1f, k2)), 0.7f) + rot * 0.9f;
                    // The extra 0.45 fades out by p = 0.2, so each root starts away from the shell
                    // and bends onto it.
                    float radi = surf + Mathf.Lerp(0.45f, 0f, Mathf.Clamp01(p * 5f));
                    float a = seed + swirl * Mathf.PI * 2f * p;
                    path.Add(new Vector3(Mathf.Cos(a) * radi, y, Mathf.Sin(a) * radi));
                    // The radius tapers from 1.3 to 0.6 times rot, and the last point is 0 so the
                    // tip is pointed.
                    rad.Add(i == 14 ? 0f : rot * Mathf.Lerp(1.3f, 0.6f, p));
                }
                b.Tube(path, rad, 5, (i, s) => (s + i / 3) % 3 == 0 ? MdTones.PaleDark : MdTones.Pale, 0f, 0, true);
            }
            rootMesh.Clear();
            rootMesh.SetVertices(b.v); rootMesh.SetColors(b.c);
            rootMesh.SetTriangles(b.t[0], 0);
            rootMesh.RecalculateNormals(); rootMesh.RecalculateBounds();
        }

        void Closed()
        {
            var go = NrK.Root("cocoon_shut", at, Quaternion.identity);
            MdK.Dust(go.transform, Vector3.zero, W * 0.45f, 2.5f, 6, 0.3f, 0.6f);
            NrK.Go(go, 0.8f);
        }

        // abre o casulo: estilhaca a casca e recolhe as raizes
        public void Release()
        {
            // !this catches a destroyed component; a second call does nothing.
            if (!this || releaseAt >= 0f) return;
            releaseAt = t;
            // While still in the delay nothing is shown yet, so it is destroyed without effects.
            if (!started) { Destroy(gameObject); return; }
            Vector3 c = at + Vector3.up * H * 0.5f;
            var b = NrK.Root("cocoon_break", c, Quaternion.identity);
            var p = b.transform;
            var shp = new NrP(p, "shards").Life(0.7f, 1.2f).Speed(3f, 7f).Size(0.18f * W, 0.36f * W)
                .Burst(16, 0f).Rot3D().Gravity(2f)
                .Mesh(NrMat.Earth(MdTones.Cocoon, 0.4f), NrMesh.Rocks)   // pedra crua
                .SizeOver(NrCurves.Hold).Spin3D(320f).Collide(0.3f, 0.5f, 0f).ps.shape;
            shp.shapeType = ParticleSystemShapeType.Box;
            // Shards spawn throughout a box of the shell's size, centred halfway up.
            shp.scale = new Vector3(W, H, W);
            // clarão interno curto
            new NrP(p, "star").Life(0.07f, 0.07f).Size(1.4f, 1.4f).Burst(1, 0f).Point()
                .Billboard(NrMat.Cut(NrTex.Star, 0.5f, 2.4f, true)).Color(Color.white);
            // poeira no volume da casca
            var shpDust = new NrP(p, "dust").Life(0.6f, 1f).Speed(1f, 3f).Size(0.3f, 0.55f).Burst(10, 0f)
                .Rot3D().Mesh(NrMat.Dust(NrTones.DustPale), NrMesh.Blobs).SizeOver(NrCurves.PopLate)
                .Drag(0.2f, 0f, 0f)
                // sobe devagar
                .Force(Vector3.up * 0.6f).ps.shape;
            shpDust.shapeType = ParticleSystemShapeType.Box;
            shpDust.scale = new Vector3(W, H, W);
            NrK.Go(b, 1.5f);
            if (shell) shell.gameObject.SetActive(false);
        }

        void Update()
        {
            t += Time.deltaTime;
            // Outside battle the cocoon removes itself after one second.
            if (!NRAbility.InBattle && t > 1f) { Destroy(gameObject); return; }
            if (t - delay < 0f) return;

            // Burst runs on the first frame past the delay, and that sets started.
            if (!started) Burst();

            float lt = t - delay;
            if (releaseAt >= 0f)
            {
                // raizes recolhem em 0.35s, depois some
                float open = Mathf.Clamp01((t - releaseAt) / 0.35f);
                Roots(1f - MdK.EaseIn(open));
                if (open >= 1f) Destroy(gameObject);
                return;
            }

            Roots(MdK.EaseOut(lt / 0.5f));

            // Casca cresce junto com as raizes, nao espera elas terminarem.
            float sk = (lt - 0.12f) / 0.43f;
            // The closing dust puff fires only once.
            if (sk >= 1f && !closed) { closed = true; Closed(); }
            if (sk > 0f)
            {
                if (!shell.gameObject.activeSelf) shell.gameObject.SetActive(true);
                float h = MdK.Pop(sk, 1.08f);
                float w = Mathf.Lerp(0.7f, 1f, MdK.EaseOut(sk));
                float wob = sk >= 1f ? 1f + 0.015f * Mathf.Sin(t * 3f) : 1f;
                // Y scale is kept at 0.02 or more so the shell never collapses to zero.
                shell.localScale = new Vector3(w * wob, Mathf.Max(0.02f, h), w * wob);
            }
            // guarda-costas: abre sozinho se ninguem chamar Release()
            if (t > delay + 30f) Release();
        }

        // 6 raizes; redesenha so em passos de 1/24
        readonly List<(float seed, float swirl, float len, float rot, float t0)> roots = new List<(float, float, float, float, float)>();
        float drawn = -1f;
        void Roots(float k)
        {
            // Example: k = 0.51 rounds to 12/24 = 0.5, so a redraw happens only when k crosses a
            // new 1/24 step; drawn = -1 forces the first draw.
            float q = Mathf.Round(k * 24f) / 24f;
            if (Mathf.Abs(q - drawn) < 1e-4f) return;
            drawn = q; DrawRoots(q);
        }
    }
}
