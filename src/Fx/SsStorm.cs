using System.Collections.Generic;
using UnityEngine;
using NR;

namespace NR.Fx {

/// Kirin. A storm gathers over a point on the ground and stands there: rings of
/// cloud lumps overhead, circling in from wide and settling, dust and grit going
/// around on the ground below, and lightning flashing from lump to lump and now
/// and then reaching down. The screen darkens while it is up.
public class SsStorm : MonoBehaviour {
  class Lump {
    public Transform t; public MeshRenderer mr;
    public float ang, r, r0, r1, y, size, born, flashUntil; public Vector3 squash;
  }
  /// <summary>
  /// This holds every storm that has not ended, for Near. A storm leaves it on End or when
  /// destroyed.
  /// </summary>
  static readonly List<SsStorm> live = new List<SsStorm>();
  List<Lump> lumps = new List<Lump>();
  Material cloud, flash;
  SsBolts bolts;
  /// <summary>
  /// hurry speeds only the gathering clock tg. An endAt of -1 means the storm has not ended.
  /// </summary>
  float radius, seconds, t, tg, nextFlash, spin, holdUntil, hurry = 1f, endAt = -1f;
  GameObject swirl;

  /// Where the storm is, on the ground.
  public Vector3 Ground { get; private set; }
  /// How high the cloud sits over the ground.
  public float Height { get; private set; }
  /// Just under the cloud, over the middle of the storm.
  public Vector3 Eye { get { return Ground + Vector3.up * (Height - 1.2f); } }
  public float Radius { get { return radius; } }
  /// What the storm lifts off the ground, dropped again once the storm breaks.
  public SsRise Rise { get; private set; }
  /// How formed it is, 0..1, over the gathering.
  public float Gathered { get { return Mathf.Clamp01(tg / Mathf.Max(0.1f, Gather)); } }
  /// <summary>
  /// Gathering takes the storm's seconds, but never more than 2.4 s.
  /// </summary>
  float Gather { get { return Mathf.Min(seconds, 2.4f); } }

  /// The nearest storm standing over (or near) a point, ignoring ones that are ending.
  public static SsStorm Near(Vector3 p, float slack = 8f) {
    SsStorm best = null; float db = float.MaxValue;
    foreach (var s in live) {
      // Destroyed storms and storms that are winding down are skipped.
      if (!s || s.endAt >= 0f) continue;
      Vector3 d = s.Ground - p; d.y = 0; float dist = d.magnitude;
      if (dist < s.radius + slack && dist < db) { db = dist; best = s; }
    }
    return best;
  }

  public float Charge;   // 0..1: more lightning while the wielder is putting more into it

  public static SsStorm Make(Vector3 pos, float radius, float seconds, float height = 0) {
    Vector3 g = SsK.Ground(pos);
    GameObject go = SsK.Root("storm", g, Quaternion.identity);
    var fx = go.AddComponent<SsStorm>();
    fx.radius = Mathf.Clamp(radius, 3f, 30f);
    fx.seconds = Mathf.Clamp(seconds, 0.3f, 20f);
    // With no height given, the cloud height follows the radius; a radius of 8 gives 15 + 4.4 =
    // 19.4.
    fx.Ground = g; fx.Height = height > 0 ? height : 15f + fx.radius * 0.55f;
    fx.holdUntil = fx.seconds + 4f;     // ends by itself a while past its set time
    fx.Build();
    live.Add(fx);
    FxUtil.SetLayer(go);
    go.SetActive(true);
    return fx;
  }

  void Build() {
    // Darker by night, lighter by day.
    cloud = NrMat.Flat(Mathf.Lerp(0.4f, 1f, Mathf.InverseLerp(0.3f, 1f, SsK.DayLight)));
    flash = NrMat.Flat(2.3f);   // bright, for a lump while lightning leaves it
    // The lumps lie in three rings, each lump circling at its own radius and height,
    // its own mesh, size and squash, and starting to form at its own time.
    float ks = Mathf.Sqrt(radius / 8f);
    float[] shares = new float[] { 0.36f, 0.66f, 0.96f };
    for (int ri = 0; ri < shares.Length; ri++) {
      float L = Mathf.Lerp(4.6f, 6.4f, ri / 2f) * ks;       // outer rings have bigger lumps
      // This fills each ring's circumference with lumps, clamped to between 5 and 30. For a radius
      // of 8 the three rings get 5, 7 and 9 lumps.
      int n = Mathf.Clamp(Mathf.RoundToInt(2 * Mathf.PI * radius * 1.5f * shares[ri] / (L * 1.25f)), 5, 30);
      for (int i = 0; i < n; i++) {
        Mesh m = SsMesh.Cloud(Random.Range(0, 8));
        GameObject o = MdK.Obj("cloud", transform, m, cloud, false);
        var l = new Lump { t = o.transform, mr = o.GetComponent<MeshRenderer>(),
          ang = ((i + Random.Range(-.3f, .3f)) / n) * Mathf.PI * 2f,
          r1 = radius * 1.5f * shares[ri] * Random.Range(.92f, 1.08f),
          y = Height + Random.Range(-0.6f, 1f) + ri * 0.6f * ks,
          size = L * Random.Range(.85f, 1.2f), born = Random.Range(0, Gather * 0.4f),
          squash = new Vector3(Random.Range(1f, 1.25f), Random.Range(.85f, 1.1f), Random.Range(1f, 1.25f)) };
        // Each lump starts 1.6 to 2.1 times wider than where it settles, and circles inward.
        l.r0 = l.r1 * Random.Range(1.6f, 2.1f);
        o.transform.rotation = Quaternion.Euler(0, Random.Range(0, 360f), 0);
        // A lump stays invisible until its time to form comes.
        o.transform.localScale = Vector3.zero;
        lumps.Add(l);
      }
    }
    bolts = SsBolts.Make(transform, "storm_bolts", SsTones.Kirin, 2.8f, 1.5f, 1f);
    bolts.autoDestroy = false;
    // The storm's pull up: made here, where the seconds are known.
    Rise = SsRise.Make(Ground, 0.8f, radius * 0.9f, Mathf.RoundToInt(10 + radius * 1.2f),
      seconds, 2.2f + radius * 0.12f, 1f, seconds + 6f);
    // Dust and grit going around on the ground under it, starting once it has
    // gathered a while.
    swirl = SsK.Root("storm_swirl", Ground, Quaternion.identity);
    new NrP(swirl.transform, "dust").Delay(seconds * 0.25f).Loop(1).Rate(14 + radius * 2f)
      .Life(0.9f, 1.6f).Speed(0.5f, 1.5f).Size(0.45f, 0.95f).Circle(radius * 0.95f, 0.7f).At(Vector3.up * 0.3f)
      .Rot3D().Orbit(0, 1.1f, 0, -0.8f).Force(Vector3.up * 0.8f)
      .Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Spin3D(40f).Max(150);
    new NrP(swirl.transform, "grit").Delay(seconds * 0.4f).Loop(1).Rate(20).Life(0.7f, 1.2f)
      .Speed(0.5f, 2f).Size(0.05f, 0.12f).Circle(radius * 0.9f, 1f).At(Vector3.up * 0.2f)
      .Rot3D().Orbit(0, 1.8f, 0, 0).Force(Vector3.up * 1.5f)
      .Mesh(NrMat.Earth(NrTones.Rock, 0.4f), NrMesh.Rocks).SizeOver(NrCurves.Hold).Spin3D(200f).Max(100);
    NrK.Go(swirl, 60f);
  }
  void Update() {
    // t is real time and drives flashes, holding and ending. tg is gathering time, which runs
    // faster while hurried.
    float dt = Time.deltaTime; t += dt; tg += dt * hurry;
    float f = Gathered;
    // Winding down over a second and a half or so once it has ended.
    float wind = endAt >= 0f ? Mathf.Clamp01((t - endAt) / 1.6f) : 0f;
    // Turning faster as it gathers and as more is put into it.
    spin = Mathf.Lerp(0.18f, 0.5f, f) + 1.4f * Charge;
    foreach (var l in lumps) {
      if (!l.t) continue;
      l.ang += spin * dt * Mathf.Lerp(1.3f, 0.75f, l.r1 / (radius * 1.5f));   // outer lumps turn less fast
      // Each lump forms over 60% of the gathering time, counted from its own start, with at least
      // 0.2 s.
      float u = Mathf.Clamp01((tg - l.born) / Mathf.Max(0.2f, Gather * 0.6f));
      float r = Mathf.Lerp(l.r0, l.r1, SsK.EaseOut(u)) * (1f + 0.6f * wind);   // the circles widen as it lifts
      // Each lump swells to its size as it comes in, settling slightly as it does,
      // and shrinks away as the storm winds down.
      float S = l.size * Mathf.Clamp01(SsK.EaseOut(u * 1.6f)) * (1f - SsK.EaseIn(wind));
      l.t.localPosition = new Vector3(Mathf.Cos(l.ang) * r, l.y - Height * 0.03f * (1f - u), Mathf.Sin(l.ang) * r);
      // The scale is kept just above zero rather than at zero.
      l.t.localScale = Vector3.Scale(l.squash, Vector3.one * Mathf.Max(0.001f, S));
      Material m = t < l.flashUntil ? flash : cloud;
      // The material is swapped only when it changes.
      if (l.mr.sharedMaterial != m) l.mr.sharedMaterial = m;
    }
    // Lightning inside it, more often as it gathers and as it's charged.
    if (wind <= 0f && tg > Gather * 0.3f && t >= nextFlash) {
      nextFlash = t + Mathf.Lerp(0.5f, 0.12f, Mathf.Max(f, Charge)) * Random.Range(.6f, 1.3f);
      Flicker();
    }
    // ...and it gets dark while it's working up.
    try { ScreenFx.Tint("ss_storm", new Color(.02f, .03f, .08f, 0.22f * f * (1f - wind)), 2f); } catch { }

    // Without Hold, the storm ends by itself 4 s past its set time.
    if (endAt < 0f && t > holdUntil) End();
    // The storm is destroyed 1.6 s after End, when the wind-down is complete.
    if (wind >= 1f) Destroy(gameObject);
  }
  void Flicker() {
    if (lumps.Count == 0) return;
    var a = lumps[Random.Range(0, lumps.Count)];
    if (!a.t) return;
    a.flashUntil = t + 0.09f;
    var b = lumps[Random.Range(0, lumps.Count)];
    // If the same lump is picked twice, it only flashes and no bolt is drawn.
    if (!b.t || b == a) return;
    // From the underside of one lump to another, no longer than the storm allows.
    Vector3 p = a.t.position - Vector3.up * a.size * 0.2f;
    Vector3 q = b.t.position - Vector3.up * b.size * 0.2f;
    // The bolt is shortened to 1.6 radii, keeping its direction.
    if ((p - q).magnitude > radius * 1.6f) q = p + (q - p).normalized * radius * 1.6f;
    bolts.Add(new SsBolts.Bolt { a = p, b = q, width = 0.3f * Mathf.Sqrt(radius / 8f),
      life = 0.2f, jag = 0.12f, seg = 1.1f, forks = 2, taper = 0.4f });   // cloud to cloud, forking all the way
    if (Random.value < 0.25f + 0.5f * Charge) {
      // sometimes one reaches down
      Vector3 d = p + (Vector3.down * Random.Range(4f, 8f) + Random.insideUnitSphere * 3f);
      bolts.Add(new SsBolts.Bolt { a = p, b = d, width = 0.24f * Mathf.Sqrt(radius / 8f),
        life = 0.17f, jag = 0.15f, seg = 0.9f, forks = 2, taper = 0.1f });
    }
  }
  /// Hold it at least this much longer, so it doesn't end by itself while still in use.
  public void Hold(float more) { holdUntil = Mathf.Max(holdUntil, t + more); }
  /// Finish the rest of the gathering in at most this many seconds.
  public void Hurry(float seconds) {
    float left = Gather - tg;
    // This only ever raises hurry. For example, with a gathering of 2.4 s, tg at 0.4 and seconds
    // at 0.5, the remaining 2 s run at four times the speed.
    if (left > seconds) hurry = Mathf.Max(hurry, left / Mathf.Max(0.05f, seconds));
  }

  /// Break the storm: it winds down, the swirl stops and what it lifted is dropped.
  public void End() {
    // Calling this more than once does nothing.
    if (endAt >= 0f) return;
    endAt = t; live.Remove(this);
    // The wind dies when the storm does.
    if (swirl) foreach (var p in swirl.GetComponentsInChildren<ParticleSystem>()) p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    if (Rise && !Rise.Released) Rise.Drop(0.6f);
  }
  /// <summary>
  /// The swirl outlives the storm by 2 s so its particles can fade, and the tint fades back to
  /// clear over 3 s.
  /// </summary>
  void OnDestroy() { live.Remove(this); if (swirl) Destroy(swirl, 2f);
    try { ScreenFx.Tint("ss_storm", new Color(0, 0, 0, 0), 3f); } catch { }
  }
}
}
