using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using NR;
using NR.Anim;
using NR.Fx;
using NR.Hero;

namespace NR.SixPaths
{
    // SUSANOO + KURAMA RIDING: GIANT SLASH. Susanoo stands down while the
    // armoured Kurama swings one colossal sword across the arc in front of
    // him in three passes; Susanoo is raised again once the sword is gone.
    public class SxGiantSlash : SxCombo
    {
        /// <summary>
        /// Flat radius of the arc, and of the band the cut reaches. Cut's enemy query adds a metre
        /// to it.
        /// </summary>
        private const float Reach = 13f;

        public override int Id => 502;
        public override string Name => "Susanoo Kurama: Giant Slash";
        public override float Seconds => 5.2f;
        public override float CdMin => 35f;
        public override float CdMax => 45f;

        public override bool Phases(SxPair p)
        {
            return p.NRiding && p.SArmoured;
        }

        public override bool Keep(SxRun r)
        {
            return r.N.Kurama;
        }

        /// <summary>
        /// Qualifies the slash when at least five live foes stand inside the 100 degree half-arc,
        /// or three with one of 2000 max HP or more. `forced` skips both tests, so the plan can
        /// hold zero foes and a null Target.
        /// </summary>
        public override bool Check(SxPair p, bool forced, out SxPlan plan)
        {
            plan = null;
            BigAvatar k = p.N.Kurama;
            Vector3 at = k.transform.position;
            // Distance is measured flat, so height does not take a foe out of reach.
            var arc = p.Foes.Where(e => Combat.Alive(e) && SxKit.Flat(at, Combat.Pos(e)) <= Reach).ToList();
            if (arc.Count == 0 && !forced)
            {
                return false;
            }
            // Aimed along where more of them stand, so the line of cut takes
            // them too.
            Vector3 mean = Vector3.zero;
            foreach (Unit e in arc)
            {
                // Each foe adds a unit direction, so the aim follows where most foes stand, not
                // how far away they are.
                mean += SxKit.Dir(at, Combat.Pos(e), k.Forward);
            }
            // Directions that cancel out, or an empty arc, leave a near-zero sum. The aim then
            // falls back to Kurama's own facing.
            Vector3 dir = mean.sqrMagnitude > 0.001f
                ? new Vector3(mean.x, 0f, mean.z).normalized : k.Forward;
            // 100 degrees on either side of the aim, the same span the three passes of Cut cover.
            var cut = arc.Where(e => Vector3.Angle(dir, SxKit.Dir(at, Combat.Pos(e), dir)) <= 100f).ToList();
            // The cut counts as heavy when any foe in it has 2000 max HP or more.
            bool heavy = cut.Any(e => SxKit.MaxHp(e) >= 2000f);
            if (cut.Count < 5 && !(cut.Count >= 3 && heavy) && !forced)
            {
                return false;
            }
            plan = new SxPlan
            {
                Point = at,
                Dir = dir,
                Count = cut.Count,
                Target = cut.OrderByDescending(SxKit.MaxHp).FirstOrDefault()
            };
            return true;
        }

        public override IEnumerator Play(SxRun r)
        {
            SnLook N = r.N;
            SsLook S = r.S;
            SxClock cue = new SxClock();
            BigAvatar k = N.Kurama;
            Vector3 dir = r.Plan.Dir;
            // Only stages 1 and 2 are used for the borrowed blade and the raise, whatever stage
            // Susanoo stood at.
            int stage = Mathf.Clamp(S.SusanooStage, 1, 2);
            bool dropped = false;
            bool back = false;
            r.KaTurn = 240f;

            // The sword's look: copies of the Susanoo sword's materials and of
            // its outline's, put on whichever blade Kurama swings.
            var look = SwordLook(S.Susanoo);
            GameObject sword = null;
            bool swordOn = false;

            // Units already cut, and the steel sounds played so far.
            var hit = new HashSet<Unit>();
            int sounds = 0;
            float soundAt = -1f;

            // Shows or hides the blade. It uses the rider's own sword prop where the body has one,
            // and otherwise a borrowed blade made once and destroyed on hide. The hand is only set
            // back to a claw if the sword had been out.
            void Sword(bool on)
            {
                BigAvatar su = N.Kurama;
                HeroAvatar body = su ? su.Body : null;
                Transform s = body ? body.PropTransform("sword") : null;
                if (s)
                {
                    // The burst plays only on the change from hidden to shown, so repeated "on"
                    // events do not stack bursts.
                    if (on && !swordOn)
                    {
                        NR.Fx.FxLib.Spawn("purple_burst", s.position, 1.6f);
                    }
                    body.ShowProp("sword", on);
                    if (on)
                    {
                        body.SetHand("R", "fist");
                    }
                    else if (swordOn)
                    {
                        body.SetHand("R", "claw");
                    }
                    swordOn = on;
                    return;
                }
                if (!on)
                {
                    if (sword)
                    {
                        UnityEngine.Object.Destroy(sword);
                    }
                    sword = null;
                    swordOn = false;
                    return;
                }
                // The borrowed blade is never made twice. Without a body there is no hand to hang
                // it on.
                if (sword || !body)
                {
                    return;
                }
                Transform hand = body.B[9];
                if (!hand)
                {
                    return;
                }
                // A prop the model does not carry is borrowed from the pack
                // Susanoo is built from and, failing that, an energy blade.
                sword = BorrowedSword(hand, stage);
                Dress(sword.transform, look);
                swordOn = true;
                body.SetHand("R", "fist");
                NR.Fx.FxLib.Spawn("purple_burst", hand.position, 1.6f);
            }

            // Raises Susanoo again, unless he is dying, not yet at the phase
            // for it, or already standing.
            void RaiseTo(float grow)
            {
                if (!S || S.Dying || S.Phase < 2 || S.Susanoo)
                {
                    return;
                }
                // From phase 3 he always comes back at stage 2.
                int st = S.Phase >= 3 ? 2 : stage;
                BigAvatar su = S.RaiseSusanoo(st, grow, -1f);
                if (su)
                {
                    SsFx.SusanooForm(su.Body, st, grow);
                }
            }

            // Only events of the sword clip matter. The claw fallback sends none, so the timed
            // passes below handle that case.
            Action<AnimClip, AnimClip.Event> onEvent = (cl, e) =>
            {
                if (cl == null || cl.Name != "ka_sx_sword")
                {
                    return;
                }
                if (e.name == "prop" && e.prop == "sword")
                {
                    // Any of these spellings counts as "on". Every other value hides the sword.
                    Sword(e.state == "on" || e.state == "show" || e.state == "1" || e.state == "true");
                    return;
                }
                if (e.name == "hit")
                {
                    // The pass number comes from how many hit events precede this one in the clip,
                    // so the three hits run passes 0, 1 and 2 in order.
                    Cut(r, k, dir, CountHits(cl, e.t), hit, ref sounds, ref soundAt);
                    return;
                }
                if (e.name == "hand" && swordOn)
                {
                    // The timeline can return the hand mid-clip; the blade hand
                    // stays a fist while the sword is out.
                    if (e.side == "R" || e.side == "both")
                    {
                        if (N.Kurama && N.Kurama.Body)
                        {
                            N.Kurama.Body.SetHand("R", "fist");
                        }
                    }
                }
            };

            SxArmour armour = null;

            if (k)
            {
                k.OnEvent += onEvent;
            }
            if (k && k.Body)
            {
                // Gives the rider's own sword the Susanoo sword's materials before the clip can
                // show it.
                Dress(k.Body.PropTransform("sword"), look);
            }

            // Runs however the combo ends. Susanoo is raised here only if he was dropped and the
            // normal return at 4.9 s never ran, so he is never raised twice.
            r.Undo.Add(() =>
            {
                if (k)
                {
                    k.OnEvent -= onEvent;
                }
                Sword(false);
                if (armour)
                {
                    armour.Off(0.3f);
                }
                if (dropped && !back)
                {
                    RaiseTo(0.35f);
                }
                if (S) S.StandAfoot(false);
            });

            SxKit.Track(cue, SxKit.On(S), 0f, "sx_sword_ss", new SxStand[]
            {
                SxKit.St("ss_chidori_current", 0.2f, "burst", 1f, 0.1f),
                SxKit.St("ss_kirin", 2f, "call", 1f, 0.1f),
                SxKit.St("ss_su_cmd_slash", 3.47f, "command", 1f, 0.1f),
                SxKit.St("ss_idle", 4.9f, null, 1f, 0.3f)
            });
            SxKit.Track(cue, SxKit.Rider(() => N.Kurama), 0f, "sx_sword_sn", new SxStand[]
            {
                SxKit.St("sn_avatar_cast", 3.47f, "cast", 1f, 0.1f)
            });

            cue.At(0f, () =>
            {
                SxKit.Face(N, k.transform.position + dir * 10f);
                N.Emote("determined", 3f);
                S.Emote("mangekyo", 3f);
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                r.Cam.Shot(k.transform.position + dir * 30f + side * 12f + Vector3.up * 3f,
                    k.transform.position + Vector3.up * 7f, 58f, true, 3f, 90f);
            });
            // Susanoo stands down and Sasuke stands afoot, his flames
            // streaming onto Kurama.
            cue.At(0.20f, () =>
            {
                // The flame stream starts at Susanoo's bone while he still stands, so it has to be
                // read before DropSusanoo.
                Vector3 top = S.Susanoo ? S.Susanoo.Bone(1) : S.Avatar.ChestPos;
                S.DropSusanoo(0.6f);
                S.StandAfoot(true);
                dropped = true;
                SxKit.Face(S, k.transform.position);
                SsFx.SusanooFlames(S.Avatar.transform, 1.2f, 2.5f);
                r.Keep(SxFx.FlameStream(top, k.transform, 1.1f));
            });
            // Kurama's armour goes on.
            cue.At(0.6f, () =>
            {
                SxSfx.Exact(k.Bone(1), 1f, "sx_armour_on", null);
                armour = SxFx.ArmourOn(N.Kurama, 1.1f);
            });
            // The sword clip plays where it exists, else the claw; the blade
            // comes up just after.
            cue.At(1.7f, () =>
            {
                if (N.Kurama)
                {
                    // The clip name is checked again here, because the cut and the sword events
                    // depend on which clip plays.
                    N.Kurama.Act(SxKit.Has("ka_sx_sword") ? "ka_sx_sword" : "ka_claw", 1f, null, 0.15f);
                }
            });
            cue.At(1.97f, () => { Sword(true); });
            cue.At(3.02f, () =>
            {
                SxSfx.Big(r, k.transform.position + dir * 8f, 1f, "sx_giant_slash", true);
            });
            // The cut follows the rider's own `hit` events where the sword
            // clip exists; without it the three passes are timed here.
            cue.At(3.47f, () =>
            {
                if (!N.Kurama)
                {
                    return;
                }
                r.Keep(SxFx.GiantSlash(N.Kurama.transform.position, dir, Reach, 100f, -100f, 0.25f));
                // With the sword clip present, its own hit events call Cut. Running it here as
                // well would only find foes already in `hit`.
                if (!SxKit.Has("ka_sx_sword"))
                {
                    Cut(r, N.Kurama, dir, 0, hit, ref sounds, ref soundAt);
                }
            });
            cue.At(3.53f, () =>
            {
                if (!SxKit.Has("ka_sx_sword"))
                {
                    Cut(r, N.Kurama, dir, 1, hit, ref sounds, ref soundAt);
                }
            });
            cue.At(3.6f, () =>
            {
                if (!SxKit.Has("ka_sx_sword"))
                {
                    Cut(r, N.Kurama, dir, 2, hit, ref sounds, ref soundAt);
                }
            });
            // Release the sword and raise Susanoo again.
            cue.At(4.9f, () =>
            {
                Sword(false);
                if (armour)
                {
                    armour.Off(0.5f);
                }
                // RaiseTo does nothing when Susanoo is dying, below phase 2 or already standing.
                RaiseTo(0.6f);
                SsFx.SusanooFlames(S.Avatar.transform, 1.4f, 2.5f);
                SxSfx.Pick(S.Avatar.ChestPos, 0.6f, new[] { "ss_susanoo_armour" });
                // Marks the return as done, so Undo will not raise him a second time.
                back = true;
                S.Emote("smirk", 1.5f);
            });
            cue.At(5.15f, () => S.StandAfoot(false));

            // Runs the cue for the full 5.2 s of the move.
            yield return cue.Run(Seconds);
        }

        // The hits that come before this one are the pass it belongs to.
        private static int CountHits(AnimClip cl, float t)
        {
            int n = 0;
            foreach (AnimClip.Event e in cl.Events)
            {
                if (e.name != "hit")
                {
                    continue;
                }
                if (e.t >= t - 0.001f)
                {
                    return n;
                }
                n++;
            }
            return 0;
        }

        // One pass of the cut: pass 0 takes the 33..100 degree band of the
        // arc, pass 1 the middle from -33 to 33, pass 2 the band from -100
        // to -33; anyone within 2.5 m is taken by the first pass that runs.
        // Each pass gouges the ground along its band.
        private static void Cut(SxRun r, BigAvatar k, Vector3 fwd, int n,
            HashSet<Unit> hit, ref int sounds, ref float soundAt)
        {
            if (!k)
            {
                return;
            }
            Vector3 at = k.transform.position;
            float t0 = n == 0 ? 33f : n == 1 ? -33f : -100f;
            float t1 = n == 0 ? 100f : n == 1 ? 33f : -33f;
            Unit own = r.NU;
            foreach (Unit e in Combat.EnemiesIn(own, at, Reach + 1f))
            {
                // `hit` is shared by all three passes, so a foe is cut at most once per move even
                // where bands meet at ±33 degrees.
                if (!Combat.Alive(e) || hit.Contains(e))
                {
                    continue;
                }
                UnityEngine.Vector3 rel = SxKit.Dir(at, Combat.Pos(e), fwd);
                // The angle is signed about world up, so the sign picks the side of the aim.
                float ang = UnityEngine.Vector3.SignedAngle(fwd, rel, UnityEngine.Vector3.up);
                if (SxKit.Flat(at, Combat.Pos(e)) <= 2.5f || ang >= t0 && ang <= t1)
                {
                    hit.Add(e);
                    // The fling is mostly sideways along the swing with some outward push, in a
                    // 0.8 to 0.6 mix, normalised.
                    Vector3 out_ = (UnityEngine.Vector3.Cross(rel, UnityEngine.Vector3.up) * 0.8f
                        + rel * 0.6f).normalized;
                    // At most three steel sounds, never two at once.
                    if (sounds < 3 && UnityEngine.Time.time - soundAt > 0.03f)
                    {
                        sounds++;
                        soundAt = UnityEngine.Time.time;
                        SxSfx.Pick(Combat.Chest(e), 0.8f, new[] { "ss_sword_hit", "nr_kunai_hit" });
                    }
                    // The throw happens only when Hurt returns false.
                    if (!SxKit.Hurt(own, e, 3200f, out_, 3, false))
                    {
                        SxKit.Throw(e, own, out_, 36f, 10f, 14f);
                    }
                }
            }
            // Each band is gouged at its centre, 10 m out: +75, ±25 for the wide middle band, and
            // -75 degrees.
            float[] off;
            switch (n)
            {
                case 0:
                    off = new[] { 75f };
                    break;
                case 1:
                    off = new[] { 25f, -25f };
                    break;
                default:
                    off = new[] { -75f };
                    break;
            }
            foreach (float yaw in off)
            {
                Vector3 rel =
                    Quaternion.Euler(0, yaw, 0) * fwd;
                SxKit.Crater(CraterKind.Gouge,
                    SxKit.G(at + rel * 10f), 3.2f, 1.8f,
                    UnityEngine.Vector3.Cross(rel, UnityEngine.Vector3.up));
            }
            // Only the middle pass gets the weight, the gold flash and the camera shake. The side
            // passes get a lighter screen shake.
            if (n == 1)
            {
                SxKit.Weight(at + fwd * 8f, 0.12f, 30f, true, 45f);
                SxKit.Flash(at, SxKit.GoldFlash, .04f, .25f, 45f);
                r.Cam.Shake(0.45f, 0.7f);
            }
            else
            {
                ScreenFx.Shake(at, 14f);
            }
        }

        // The sword's own look: copies of its blade materials and of its
        // outline's, or null where Susanoo carries no sword.
        private static Material[][] SwordLook(BigAvatar su)
        {
            Transform s = su && su.Body ? su.Body.PropTransform("sword") : null;
            MeshRenderer mr = s ? s.GetComponent<MeshRenderer>() : null;
            if (!mr)
            {
                return null;
            }
            Transform ol = s.Find("outline");
            Renderer or = ol ? ol.GetComponent<Renderer>() : null;
            return new[]
            {
                Copies(mr.sharedMaterials),
                or ? Copies(or.sharedMaterials) : null
            };
        }

        private static Material[] Copies(Material[] m)
        {
            return m.Select(x => x ? new Material(x) : null).ToArray();
        }

        // Puts the sword look on a blade, without shadows, and on its
        // outline where it has one.
        private static void Dress(Transform sword, Material[][] look)
        {
            if (!sword || look == null)
            {
                return;
            }
            MeshRenderer mr = sword.GetComponent<MeshRenderer>();
            if (mr)
            {
                mr.sharedMaterials = look[0];
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }
            Transform ol = sword.Find("outline");
            Renderer or = ol ? ol.GetComponent<Renderer>() : null;
            // An outline is only re-dressed when the look carried outline materials.
            if (or && look[1] != null)
            {
                or.sharedMaterials = look[1];
            }
        }

        // The blade when the build carries no sword: the sword prop of the
        // Susanoo pack where it exists, and failing that an elongated glowing
        // purple cube, so the cut always has a blade.
        private static GameObject BorrowedSword(Transform hand, int stage)
        {
            HeroModel.Prop p = null;
            HeroModel.Pack su = SsContent.SusanooPack(stage);
            if (su != null)
            {
                su.Props.TryGetValue("sword", out p);
            }
            GameObject g = new GameObject("JJK_sx_sword");
            g.transform.SetParent(hand, false);
            // The fixed offset and rotation are in hand-bone space.
            g.transform.localPosition = new Vector3(-0.01f, -0.04f, 0.075f);
            g.transform.localRotation = UnityEngine.Quaternion.identity;
            g.layer = hand.gameObject.layer;
            if (p != null && p.Mesh)
            {
                g.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
                g.AddComponent<MeshRenderer>().sharedMaterial = p.Mat;
            }
            else
            {
                GameObject c = FxMesh.MeshObj("blade", NrMesh.Cube, NrMat.Tint(new Color(0.6f, 0.3f, 1f), 1.8f, true), g.transform);
                // The cube is scaled to 1.62 m along local z and moved forward by half of that, so
                // it runs out from the grip and not through it.
                c.transform.localPosition = new Vector3(0f, 0.03f, 0.81f);
                c.transform.localScale = new Vector3(0.05f, 0.14f, 1.62f);
                c.layer = g.layer;
            }
            return g;
        }
    }
}
