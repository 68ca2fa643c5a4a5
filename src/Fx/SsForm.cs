/*
 * Plays a timed transformation on a hero avatar by driving the blend values of its SsSusanooSkin
 * each frame and spawning one-shot effects at set points. Form and Fade are the entry points: each
 * removes any running SsForm on the avatar, adds a fresh one, and fires an opening effect (Burst
 * or Peel). Update then maps elapsed time to a 0..1 progress u and writes Body, Armour,
 * FlameStrength and Glow, calling Clank and Done once each. The component destroys itself when the
 * sequence ends or the skin is gone.
 */
using System;
using UnityEngine; 
using NR.Hero;
using Object = UnityEngine.Object;

namespace NR.Fx {
  /// <summary>one suit moment - the burst, plate call, unmask, peel.</summary>
  public class SsForm : MonoBehaviour {
    SsSusanooSkin skin;
    int stage;
    float seconds, t;
    bool fade, done, armoured;
    /// <summary>
    /// Starts the skin at zero body and armour with strong flames, so the first Update ramps from
    /// that. Stage is clamped to 0..2 and duration floored at 0.2 s, which keeps t / seconds
    /// finite.
    /// </summary>
    public static void Form(HeroAvatar a, int stage, float seconds) {
      if (!(bool)a) return;
      var sk = SsSusanooSkin.Apply(a, stage);
      foreach (var s in a.GetComponents<SsForm>()) Destroy(s);
      var s2 = a.gameObject.AddComponent<SsForm>();
      s2.skin = sk; s2.stage = Mathf.Clamp(stage,0,2); s2.seconds = Mathf.Max(.2f, seconds);
      sk.Body = 0; sk.Armour = 0; sk.FlameStrength = 3; sk.Glow = 1.6f;
      s2.Burst();
    }
    /// <summary>
    /// Reuses the avatar's skin if present, otherwise applies stage 1 so there is something to
    /// fade.
    /// </summary>
    public static void Fade(HeroAvatar a, float seconds) {
      if (!(bool)a) return;
      var sk = a.GetComponent<SsSusanooSkin>(); if (!sk) sk = SsSusanooSkin.Apply(a, 1);
      foreach (var s in a.GetComponents<SsForm>()) Destroy(s);
      var s2 = a.gameObject.AddComponent<SsForm>();
      s2.skin = sk; s2.fade = true; s2.seconds = Mathf.Max(.2f, seconds);
      s2.Peel();
    }
    void Update() {
      if (!skin) { Destroy(this); return; }
      t += Time.deltaTime;
      float u = Mathf.Clamp01(t / seconds);
      // Hash input changes twelve times a second, so the flicker steps rather than varies
      // smoothly.
      float f = SsK.Hash(Mathf.Floor(Time.time*12)*1.7f+stage); // flicker accent
      if (fade) {
        // the flesh gives back, last to go is the bone
        float r = 1f - u;
        skin.Body  = Mathf.Clamp01(r * (.55f + .6f*f));
        // Squaring r makes armour drop faster than body: at u = 0.5, r = 0.5 gives body
        // 0.5·(0.55+0.6f) but armour 0.25·(0.6+0.5f).
        skin.Armour= Mathf.Clamp01(r * r * (.6f + .5f*f));
        skin.FlameStrength = 2.6f * r*r;
        // At the end, all values are forced to zero so flicker cannot leave residue.
        if (u >= 1 && skin) { skin.Body=0; skin.Armour=0; skin.FlameStrength=0;
          if (skin.Flames) skin.Flames.Off(.3f);
          Destroy(this); }
        return;
      }
      // body spreads first, then plates
      if (u < .08f) skin.Body = 0;
      else if (u < .72f) { float q = (u - .08f)/.64f; skin.Body = Mathf.Clamp01(q * (.35f + .75f*f)); }
      else skin.Body = 1;
      // flames billow in, thinner as the suit hardens (they're inside it)
      skin.FlameStrength = Mathf.Lerp(3f, 1f, SsK.Smooth(u));
      skin.Glow = Mathf.Lerp(1.6f, 1f, u);
      if (stage >= 1) {
        // plates call in, with a clank at the top
        if (u < .62f) skin.Armour = 0;
        else {
          // The armoured flag keeps Clank to a single call even though this branch runs every
          // frame after u = 0.62.
          if (!armoured) { armoured = true; Clank(); }
          float q = (u-.62f)/.10f;
          // Eases to an overshoot of 1.4 by u = 0.72, then settles to 1 by u = 0.84; at u = 0.78
          // the lerp factor is 0.5, giving 1.2.
          skin.Armour = q < 1 ? 1.4f * SsK.EaseOut(q) : Mathf.Lerp(1.4f, 1f, Mathf.Clamp01((u-.72f)/.12f));
        }
      } else skin.Armour = 1;
      if (u >= 1 && !done) { done = true; Done(); }
      // Stays alive 0.3 s past the end before resetting Glow and removing itself.
      if (done && t > seconds + .3f) { skin.Glow=1; Destroy(this); }
    }

    Vector3 Feet => skin.Avatar.transform.position;
    /// <summary>
    /// Floored at 0.5 so effects on tiny avatars keep a minimum size.
    /// </summary>
    float Scale => Mathf.Max(.5f, skin.Avatar.Scale);

    void Burst() {
      // Effect scale grows with stage: Scale 1, stage 2 gives 1·(0.8+0.75) = 1.55, so the column
      // bursts RoundToInt(40.3) = 40 pieces.
      var c = SsTones.Susanoo; float s = Mathf.Sqrt(Scale) * (.8f + .25f*(stage+1));
      var f = SsK.Ground(Feet);
      var go = SsK.Root("susanoo_burst", f, Quaternion.identity); var t = go.transform;
      var up = Vector3.up*1.2f;
      SsK.Star(t, up, 5f*s, .10f, c.core, 3f, true);
      // a column slamming up out of the ground and up
      new NrP(t,"column").Life(.5f,.9f).Speed(9f*s,20f*s).Size(.5f*s,1f*s)
        .Burst(Mathf.RoundToInt(26*s)).Cone(18,.6f*s,true).Rot3D()
        .Mesh(NrMat.Flat(1.7f,true),NrMesh.Blobs).Steps((0f,c.core),(.2f,c.body),(.68f,c.dark)).SizeOver(NrCurves.Pop)
        .Drag(.14f).Spin3D(90);
      new NrP(t,"outward").Life(.45f,.8f).Speed(10f*s,18f*s).Size(.4f*s,.8f*s)
        .Burst(Mathf.RoundToInt(22*s)).Circle(.8f*s).At(Vector3.up*.4f)
        .Rot3D().Mesh(NrMat.Flat(1.7f,true),NrMesh.Blobs).Steps((0f,c.core),(.2f,c.body),(.68f,c.dark))
        .SizeOver(NrCurves.Pop).Drag(.16f).Force(Vector3.up*3f).Spin3D(90);
      SsK.Twin(t,"tall",true,c.body,c.dark,1.25f,.1f,p=>p.Life(.45f,.8f).Speed(.5f,2f).Size(1.3f*s,2.6f*s)
        .Burst(Mathf.RoundToInt(8*s)).Circle(1.6f*s,.6f).SizeOver(NrCurves.C(0,0,.12f,1,.35f,.8f,.6f,.9f,1,0)).Force(Vector3.up*3f), 1.2f);
      new NrP(t,"streams").Life(.7f,1.1f).Speed(10f*s,16f*s).Size(.45f*s,.8f*s)
        .Burst(18).Hemi(.8f*s).At(Vector3.up*.3f).Color(c.body,c.dark)
        .Orbit(0,2.5f,0).Noise(1.2f,.35f,true,.5f).Drag(.18f,.5f).TrailsOnly().Trail(.3f,NrCurves.Stroke,NrMat.Flat(1.6f,true),true,.1f);
      SsK.Shell(t, up, 7f*s, .45f, c.body, 1.3f);
      SsK.GroundRing(t, Vector3.zero, 18f*s, .5f, c, 1.6f, .1f);
      NrFx.DustRing(t, 1f*s, 15f*s, 30, .7f*s, 1.5f); NrFx.Pebbles(t, 12, 10f*s, .18f*s);
      NrK.Go(go, 2.2f); NrK.Shake(f, 15 + 5*stage);
    }
    void Clank() { // a flash + a ring flying off
      var c = SsTones.Susanoo;
      var av = skin.Avatar;
      var go = SsK.Root("susanoo_clank", av.ChestPos, Quaternion.identity);
      // Falls back to the avatar's own transform when B[1] is missing.
      go.AddComponent<NrFollow>().target = av.B[1] ? av.B[1] : av.transform;
      SsK.Star(go.transform, Vector3.zero, 3.5f*Scale, .08f, c.core, 2.8f);
      SsK.Shell(go.transform, Vector3.zero, 2.6f*Scale, .3f, c.core, 1.4f);
      NrK.Go(go, .6f); NrK.Shake(av.ChestPos, 11 + 3f*stage);
    }
    void Done() {
      var c = SsTones.Susanoo;
      var av = skin.Avatar;
      // Done's effect position falls back to HeadPos when B[3] is missing.
      var f = av.B[3] ? av.B[3].position : av.HeadPos;
      var go = SsK.Root("susanoo_done", f, Quaternion.identity); var t = go.transform;
      SsK.Star(t, Vector3.zero, 4f*Scale, .10f, c.core, 3f);
      new NrP(t,"ring").Life(.24f,.24f).Size(2.5f*Scale,2.5f*Scale).Burst(1).Point()
        .Billboard(NrMat.Cut(MdTex.RingThin, .25f, 1.8f)).Steps((0f,c.core),(.3f,c.body),(.7f,c.dark)).SizeOver(NrCurves.Shock);
      // the royal form's eyes come alight when the face is on
      if (stage >= 2 && av.B[3])
        for (int s=0;s<2;s++) {
          var eye = skin.EyeLocalNow;
          // Mirrors the eye's x for the second eye, then converts to world space so it can be
          // re-expressed in the effect root's local space below.
          var w = av.B[3].TransformPoint(new Vector3(eye.x*(s==0?1:-1), eye.y, eye.z));
          SsK.Star(t, t.InverseTransformPoint(w), 1.4f*Scale, .16f, NrK.Hex("FFF0A0"), 3f, false, .05f);
        }
      NrK.Go(go, .6f); NrK.Shake(f, 9 + 3f*stage);
    }
    void Peel() {
      var c = SsTones.Susanoo;
      var av = skin.Avatar;
      var body = av.transform.Find("body");
      var sk = body ? body.GetComponent<SkinnedMeshRenderer>() : null;
      var go = SsK.Root("susanoo_peel", av.transform.position, Quaternion.identity);
      // With a skinned body, size is divided by SsK.EmitScale of that renderer; otherwise plain
      // Scale is used.
      var k = sk ? Scale / SsK.EmitScale(sk) : Scale;
      var p = new NrP(go.transform, "peel").Life(.5f,.9f)
        .Speed(2f * Mathf.Sqrt(Scale)*k/Scale, 5f * Mathf.Sqrt(Scale)*k/Scale).Size(.3f*k,.6f*k)
        .Burst(46).Rot3D().Mesh(NrMat.Flat(1.7f,true),NrMesh.Blobs).Steps((0f,c.core),(.2f,c.body),(.6f,c.dark)).SizeOver(NrCurves.Pop)
        .Drag(.15f).Force(Vector3.up*3f).Spin3D(120);
      // Emits from the skinned mesh when found, else from a sphere raised by Scale.
      if (sk) p.Skin(sk); else p.Sphere(1f*Scale).At(Vector3.up*Scale);
      NrK.Go(go, 1.5f);
    }
  }
}
