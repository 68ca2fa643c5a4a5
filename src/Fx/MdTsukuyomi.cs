using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.GameState;
using NR.Hero;


namespace NR.Fx
{

    // Tsukuyomi: a moon rises over the field and an eye opens on its face, the
    // screen is washed red while it holds, and units can be wrapped in cocoons.
    public class MdTsukuyomi : MonoBehaviour
    {
        /// <summary>
        /// Null once the moon object is gone.
        /// </summary>
        public Transform Moon { get { return moon ? moon.transform : null; } }
        GameObject moon, cap; Mesh capMesh; Material capMat, moonMat;
        Vector3 centre, facing; float t, size, redAt = -1f, redOff = -1f;
        float endAt = -1f, lightAt = -1f, riseFrom = -1f, riseRest;
        public const float RiseTime = 2.0f;   // how long the moon takes to rise
        public const float RedTime = 0.15f;   // how long the eye takes to open
        readonly List<MdCocoon> cocoons = new List<MdCocoon>();

        public static MdTsukuyomi Begin(Vector3 centre) { return Begin(centre, Vector3.zero); }

        // toward sets the side the moon comes up on; without it the nearest hero's
        // facing is used, and failing that the camera
        public static MdTsukuyomi Begin(Vector3 centre, Vector3 toward)
        {
            var go = new GameObject("JJK_md_tsukuyomi"); go.layer = 2;
            var t = go.AddComponent<MdTsukuyomi>();
            t.Build(centre, toward);
            return t;
        }

        // where the nearest hero is looking, among the heroes close to the centre
        static Vector3 HeroFacing(Vector3 c)
        {
            // Only heroes within 3 units of the centre count, because the limit is on the squared
            // distance.
            Vector3 f = Vector3.zero; float best = 9f;
            foreach (HeroAvatar h in UnityEngine.Object.FindObjectsOfType<HeroAvatar>())
            {
                if (!h || !h.gameObject.activeInHierarchy) continue;
                Vector3 d = h.transform.position - c; d.y = 0;
                if (d.sqrMagnitude < best) { best = d.sqrMagnitude; f = h.transform.forward; }
            }
            // Zero when no hero is near, which makes Build fall back to the camera.
            return f;
        }

        void Build(Vector3 c, Vector3 toward)
        {
            centre = c;
            Camera cam = CamUtil.Main;
            Vector3 dir = toward; dir.y = 0;
            // no direction from outside, where the hero is looking says it best
            if (dir.sqrMagnitude < 0.0001f) { dir = HeroFacing(c); dir.y = 0; }
            Vector3 from;
            if (dir.sqrMagnitude > 0.0001f)
            {
                // high up along the given direction
                dir.Normalize();
                // With a given direction the moon sits high and close: the far clip times 0.4,
                // kept between 220 and 420, which makes it 0.695 out and 0.719 up, about 44
                // degrees above the horizon.
                float dist = cam ? Mathf.Clamp(cam.farClipPlane * 0.4f, 220f, 420f) : 400;
                from = c + dir * dist * 0.695f + Vector3.up * dist * 0.719f;
                size = dist * 0.573f;
            }
            else
            {
                // no direction at all: out past the centre as seen from the camera
                dir = cam ? c - cam.transform.position : Vector3.forward; dir.y = 0;
                if (dir.sqrMagnitude < 1f) dir = cam ? cam.transform.forward : Vector3.forward;
                dir.y = 0;
                if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
                dir.Normalize();
                // With no direction the moon sits lower and further out, 0.95 out and 0.3 up, and
                // is drawn smaller next to its distance.
                float dist = cam ? Mathf.Clamp(cam.farClipPlane * 0.62f, 220f, 520f) : 400;
                from = c + dir * dist * 0.95f + Vector3.up * dist * 0.3f;
                size = dist * 0.36f;
            }
            facing = (c - from).normalized;
            moon = new GameObject("moon"); moon.layer = 2;
            moon.transform.SetParent(transform, false);
            moon.transform.position = from;
            moon.transform.rotation = Quaternion.LookRotation(facing);
            // light from above, ahead and to the side, baked into the vertex colours
            Vector3 light = (facing + Vector3.up * 0.35f + Vector3.Cross(Vector3.up, facing) * 0.25f).normalized;
            List<Vector3> wv;
            // Each vertex colour is lit by hand, with the light turned into the moon's own space,
            // because the sky material takes no scene lighting.
            Mesh bodyMesh = MdMesh.LumpySphere(UnityEngine.Random.Range(0, 999), 3, 0.025f, 16,
                (p, nn) =>
            {
                Vector3 u = p.normalized;
                Color k = Mathf.PerlinNoise(u.x * 2.2f + 3.1f, u.y * 2.2f + u.z * 1.3f + 7.7f) > 0.56f
                    ? MdTones.MoonMare : MdTones.Moon;
                // The vertex colour picks its craters at random, so each moon looks a little
                // different.
                if (UnityEngine.Random.value < 0.06f) k = MdTones.MoonCrater;
                float diff = 0.5f + 0.55f * Mathf.Max(0f, Vector3.Dot(nn, Quaternion.Inverse(
                    Quaternion.LookRotation(facing)) * light));
                var tt = k.linear; return new Color(tt.r * diff, tt.g * diff, tt.b * diff, 1f);
            }, out wv);
            moonMat = new Material(MdMat.Sky()) { name = "JJK_mdfx_moon" };
            var mo = MdK.Obj("body", moon.transform, bodyMesh, moonMat);
            MdK.Own(mo, bodyMesh);
            mo.transform.localScale = Vector3.one * size;
            // the eye on the moon's face, a mesh rebuilt as it opens
            capMesh = new Mesh { name = "JJK_mdfx_moon_eye" };
            capMesh.MarkDynamic();
            capMat = MdMat.SkyTex(MdTex.RinneSharingan);
            // Slightly above 1 so the eye shows a touch brighter than the moon.
            capMat.color = new Color(1.05f, 1.05f, 1.05f, 1f);
            cap = MdK.Obj("eye", moon.transform, capMesh, capMat);
            MdK.Own(cap, capMesh);
            cap.transform.localScale = Vector3.one * size;
            cap.SetActive(false);
            // starts at nothing and grows in Update
            moon.transform.localScale = Vector3.zero;
        }

        // starts the eye opening
        public void TurnRed() { if (redAt < 0f) redAt = t; }

        // the instant the light lands: the moon stops, the red comes up, the eye opens
        public void Light()
        {
            if (lightAt >= 0f) return;
            lightAt = t;
            // The light makes the eye fully open right away, by moving the start of the red back
            // by a full RedTime.
            if (redAt < 0f || t - redAt < RedTime) redAt = t - RedTime;
            // a rise still under way settles from where it is to full size
            float prog = t / RiseTime;
            // riseRest keeps how far the rise had gone, so Update settles from that size over 0.12
            // s instead of jumping.
            if (prog < 1f) { riseFrom = t; riseRest = Mathf.Clamp01(prog); }
            NrTone tRed = MdTones.Red;
            // The screen turns red at 0.32 alpha, ramping at rate 12; Update later lowers it to
            // 0.13, and End takes it to zero.
            ScreenFx.Tint("md_tsukuyomi", new Color(0.92f, 0.04f, 0.1f, 0.32f), 12f, false);
            Vector3 g, n; GameObject go; Transform tt;
            g = NrK.Ground(centre, out n);
            go = NrK.Root("tsukuyomi_light", g, Quaternion.identity);
            tt = go.transform;
            // two red rings spreading over the ground
            MdK.AlphaSteps(new NrP(tt, "wave").Life(.8f, .8f).Size(340, 340).Burst(1).Point()
                .At(Vector3.up * RedTime)
                .Flat(NrMat.Cut(MdTex.RingThin, .25f, 1.6f))
                .Steps((0f, tRed.core), (.20f, tRed.body), (.65f, tRed.dark))
                .SizeOver(NrCurves.C(0, 0, .75f, .85f, 1, 1)),
                (.45f, 1f), (.75f, .7f), (1f, .32f)).MaxSize(1000f);
            MdK.AlphaSteps(new NrP(tt, "wave2").Delay(.1f).Life(.75f, .75f).Size(300, 300).Burst(1).Point()
                .At(Vector3.up * .12f)
                .Flat(NrMat.Cut(MdTex.RingThin, .25f, 1.3f))
                .Steps((0f, tRed.body), (.6f, tRed.dark))
                .SizeOver(NrCurves.C(0, 0, .75f, .85f, 1, 1)),
                (.45f, 1f), (.75f, .7f), (1f, .32f)).MaxSize(1000f);
            NrK.Go(go, 1.2f);
            // and a ring flashing around the moon
            if (moon)
            {
                var go2 = NrK.Root("tsukuyomi_moonring", moon.transform.position, Quaternion.identity);
                MdK.AlphaSteps(new NrP(go2.transform, "ring").Life(.6f, .6f)
                    .Size(size * 1.7f, size * 1.7f).Burst(1).Point()
                    .Billboard(NrMat.Cut(MdTex.RingThin, .25f, 1.6f))
                    .Steps((0f, tRed.core), (.25f, tRed.body), (.65f, tRed.dark))
                    .SizeOver(NrCurves.C(0, .6f, .4f, .88f, 1, 1)),
                    (.45f, 1f), (.75f, .7f), (1f, .32f)).MaxSize(1000f);
                NrK.Go(go2, .8f);
            }
            NrK.Shake(centre, 6f);
        }

        // wraps a unit in a cocoon, optionally after a delay
        public MdCocoon Roots(Unit u) { return Roots(u, 0f); }
        public MdCocoon Roots(Unit u, float delay)
        {
            // A missing unit or unit data gives null, and nothing is tracked.
            if (!u || !u.data) return null;
            var mc = MdCocoon.Wrap(u, delay);
            if (mc) cocoons.Add(mc);
            return mc;
        }

        public void End()
        {
            // Running End twice would restart the closing timers.
            if (endAt >= 0f) return;
            endAt = t; redOff = t;
            ScreenFx.Tint("md_tsukuyomi", new Color(0.92f, 0.04f, 0.1f, 0f), 4.0f, false);
        }

        void Update()
        {
            t += Time.deltaTime;
            // out of battle after the first second: clear the wash and go
            if (!NR.Abilities.NRAbility.InBattle && t > 1f)
            {
                ScreenFx.Tint("md_tsukuyomi", new Color(0.92f, 0.04f, 0.1f, 0f), 6f, false);
                Destroy(gameObject); return;
            }
            if (!moon) return;
            // the rise, or after the light, settling from where it stopped to full size
            float grow = riseFrom >= 0f
                ? Mathf.Lerp(MdK.Pop(riseRest, 1.04f), 1f, MdK.EaseOut((t - riseFrom) / 0.12f))
                : MdK.Pop(t / RiseTime, 1.04f);
            // The sink starts 0.8 s after End and lasts 1.6 s; in it the moon shrinks by up to 30%
            // and drops faster as it goes.
            float d = endAt >= 0f ? MdK.EaseIn(Mathf.Clamp01((t - endAt - 0.8f) / 1.6f)) : 0;
            moon.transform.localScale = Vector3.one * Mathf.Max(0, grow) * (1 - .3f * d);
            if (d > 0) moon.transform.position -= Vector3.up * size * 2.5f * Time.deltaTime * d;
            // the wash drops to a lower level once the light has held a while
            if (lightAt >= 0f && t - lightAt > 3.5f && endAt < 0f)
                ScreenFx.Tint("md_tsukuyomi", new Color(0.92f, 0.04f, 0.1f, .13f), 1.2f, false);
            // the moon flares briefly as the light lands. A self-lit sky sphere, so
            // it is done with the material rather than with light
            float flare = lightAt >= 0f ? 1f + .45f * Mathf.Clamp01(1 - Mathf.Abs(t - lightAt - .25f) / .6f) : 1f;
            if (moonMat) moonMat.SetColor("_Color", new Color(flare, flare, flare, 1));
            if (capMat) capMat.color = new Color(1.05f * flare, 1.05f * flare, 1.05f * flare, 1);
            // the eye opens with the red and closes after End, in steps so the mesh
            // isn't rebuilt every frame
            float k = 0f;
            if (redAt >= 0f) k = MdK.EaseOut((t - redAt) / RedTime);
            if (redOff >= 0f) k *= 1f - Mathf.Clamp01((t - redOff) / .8f);
            // Rounded to 24 steps, so the cap mesh is rebuilt at most 24 times while it opens and
            // 24 times while it closes.
            float kq = Mathf.Round(k * 24f) / 24f;
            if (Mathf.Abs(kq - capShown) > .0001f) { capShown = kq; Cap(kq); }
            // Destroyed 2.6 s after End, once the 2.4 s sink is over.
            if (endAt >= 0f && t - endAt > 2.6f) Destroy(gameObject);
        }

        // the eye as a spherical cap on the moon's front, opening from its centre
        // out as k goes from 0 to 1
        float capShown = -1f;
        void Cap(float k)
        {
            // A fully closed eye is hidden, not drawn with zero size.
            if (k <= .001f) { cap.SetActive(false); return; }
            cap.SetActive(true);
            // At k of 1 the cap opens to about 88 degrees, nearly the whole front half of the
            // sphere.
            float half = k * 1.5358897f;          // angular radius of the cap
            List<Vector3> v = new List<Vector3>(); List<Vector2> uv = new List<Vector2>();
            List<int> tri = new List<int>();
            // A radius of 0.535 puts the cap just outside the moon body, so it draws on top of it.
            v.Add(new Vector3(0, 0, .535f)); uv.Add(new Vector2(.5f, .5f));
            // rings of points on a sphere, scaled with the moon
            const int rs = 16;
            for (int i = 1; i <= rs; i++)
            {
                float th = half * i / rs;
                for (int j = 0; j < 56; j++)
                {
                    float ph = j * Mathf.PI * 2 / 56;
                    Vector3 q = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Sin(th) * Mathf.Sin(ph), Mathf.Cos(th)) * .535f;
                    v.Add(q);
                    // UVs come from a flat projection of x and y over the cap's 1.07 width, so the
                    // eye texture sits centred on the face.
                    uv.Add(new Vector2(.5f + q.x / 1.07f, .5f + q.y / 1.07f));
                }
            }
            for (int j = 0; j < 56; j++)
            {
                tri.Add(0);
                // The fan winding runs j+1 then j, so the triangles face outward toward the
                // viewer.
                tri.Add(1 + (j + 1) % 56);
                tri.Add(1 + j);
            }
            for (int i = 1; i < rs; i++)
            {
                int a = 1 + (i - 1) * 56;
                int b = 1 + i * 56;
                for (int j = 0; j < 56; j++)
                {
                    int jj = (j + 1) % 56;
                    tri.Add(a + j); tri.Add(a + jj); tri.Add(b + jj);
                    tri.Add(a + j); tri.Add(b + jj); tri.Add(b + j);
                }
            }
            // Clear goes first, so that indices from the last rebuild never point past the new
            // vertices.
            capMesh.Clear();
            capMesh.SetVertices(v);
            capMesh.SetUVs(0, uv);
            capMesh.SetTriangles(tri, 0);
            // plain white vertex colours
            Color[] vc = new Color[v.Count];
            for (int i = 0; i < vc.Length; i++) vc[i] = Color.white;
            capMesh.colors = vc;
            capMesh.RecalculateBounds();
        }

        void OnDestroy()
        {
            if (capMat) Destroy(capMat);
            if (moonMat) Destroy(moonMat);
            // clear the wash if End never ran
            if (lightAt >= 0f && endAt < 0f)
                ScreenFx.Tint("md_tsukuyomi", new Color(0.92f, 0.04f, 0.1f, 0), 3f, false);
        }
    }
}
