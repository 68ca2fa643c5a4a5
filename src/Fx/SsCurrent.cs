using UnityEngine;
using NR;

namespace NR.Fx {
/// Lightning wrapped around a body. On a caster it gathers for a moment, with fine
/// lightning drawn in and short bolts thrown around the body, then bursts: a star
/// of light at the middle, a shell and a ring on the ground, dust and pebbles, and
/// lashes reaching out along the ground and into the air. On anything else it takes
/// hold at once with a small snap, and lashes keep landing around it while it lasts.
public class SsCurrent : MonoBehaviour {
  public static float Build = 0.25f;
  Transform body;
  NR.Hero.HeroAvatar avatar;
  float radius, seconds, t;
  NrTone tone;
  SsBolts bolts;
  bool burst, victim;
  float build;
  ParticleSystem pull;
  float lastStep = -1f;

  public static SsCurrent Make(Transform body, float radius, float seconds, bool sixPaths = true) {
    if (!body) return null;
    GameObject go = SsK.Root("current", body.position, Quaternion.identity);
    var fx = go.AddComponent<SsCurrent>();
    fx.body = body; fx.avatar = body.GetComponentInParent<NR.Hero.HeroAvatar>();
    fx.victim = !fx.avatar;
    // A victim is taken at once; the caster's is a cast, which has a wind-up.
    fx.build = fx.victim ? 0f : Build;
    // A body with no HeroAvatar is a victim and gets a smaller minimum radius, 0.5 instead of 1;
    // both are capped at 20.
    fx.radius = Mathf.Clamp(radius, fx.victim ? 0.5f : 1f, 20f);
    // This keeps the life at least 0.2 s past the wind-up, so the burst always happens. For
    // example, a caster asking for 0 s still gets 0.45 s.
    fx.seconds = Mathf.Max(fx.build + 0.2f, seconds);
    fx.tone = sixPaths ? SsTones.ChidoriSp : SsTones.Chidori;
    fx.bolts = SsBolts.Make(go.transform, "bolts", fx.tone, 2.8f, 1.5f, 1f);
    fx.bolts.autoDestroy = false;   // this one is never still
    fx.transform.position = fx.Centre;
    // Converging fine lightning while it gathers.
    if (!fx.victim) fx.pull = new NrP(go.transform, "pull").Duration(SsCurrent.Build).Rate(120f)
      .Life(0.17f, 0.20f).Speed(-8f, -6.8f).Size(0.025f, 0.045f).Sphere(1.6f)
      .Stretch(NrMat.Cut(NrTex.Dot, 0.3f, 2.6f, true), 7f)
      .Color(fx.tone.core, fx.tone.body).SizeOver(NrCurves.C(0, 0.3f, 0.25f, 1, 1, 0)).ps;
    FxUtil.SetLayer(go);
    go.SetActive(true);
    return fx;
  }
  Vector3 Centre {
    get {
      // The centre sits a quarter unit below the chest, scaled with the avatar's size.
      if (avatar) return avatar.ChestPos - Vector3.up * 0.25f * avatar.Scale;
      return body ? body.position : transform.position;
    }
  }
  void LateUpdate() {
    t += Time.deltaTime;
    // The effect lingers 0.3 s past its time so the last bolts, which live about 0.19 s, can
    // finish. It goes at once if the body is destroyed.
    if (!body || t > seconds + 0.3f) { Destroy(gameObject); return; }
    Vector3 c = Centre; transform.position = c;
    // This runs only once, because both Snap and Burst set burst. A victim takes it on the first
    // frame, since its build is 0.
    if (!burst && t >= build) { if (victim) Snap(c); else Burst(c); }
    // Bolts are added in twelve steps a second of game time, one batch per step whatever the frame
    // rate. No new batches start once the set seconds are over.
    float step = Mathf.Floor(Time.time * 12f);
    if (step == lastStep || t > seconds) return;
    lastStep = step;
    if (!burst) {
      // Thrown around the body while it gathers. Most end mid-air, not in the ground.
      int many = 2 + Mathf.RoundToInt(5f * t / Build);
      for (int i = 0; i < many; i++) {
        Vector3 a = c + Vector3.Scale(Random.insideUnitSphere, new Vector3(0.35f, Tall, 0.35f));
        Vector3 b = a + Random.insideUnitSphere * 0.5f;
        bolts.Add(new SsBolts.Bolt { a = a, b = b, width = 0.04f, life = 1f / 6f, jag = 0.35f, seg = 0.08f });
      }
      return;
    }
    // This is the time since the burst.
    float u = t - build;
    // Holding a victim: short bolts over the body, and a couple of lashes out from it.
    if (victim) {
      for (int i = 0; i < 3; i++) {
        Vector3 a = c + Vector3.Scale(Random.insideUnitSphere, new Vector3(0.3f, Tall, 0.3f));
        bolts.Add(new SsBolts.Bolt { a = a, b = a + Random.insideUnitSphere * 0.55f,
          width = 0.045f, life = 1f / 6f, jag = 0.35f, seg = 0.08f, forks = 1 });
      }
      for (int k = 0; k < 2; k++) Lash(c, Random.Range(0.5f, 1f), 0.05f);
      return;
    }
    // Around the caster: many long, strong lashes just after the burst, fewer and
    // shorter ones after that.
    bool fresh = u < 0.35f;
    int n = fresh ? 9 : 4;
    for (int i = 0; i < n; i++) Lash(c, fresh ? Random.Range(0.6f, 1f) : Random.Range(0.3f, 0.7f),
      fresh ? 0.075f : 0.055f);
  }
  // One reach along the ground or up into the air above it, for catching a dash
  // or a jump with.
  void Lash(Vector3 c, float reach, float width) {
    float a = Random.Range(0f, Mathf.PI * 2f);
    Vector3 d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
    // Three in four lashes land on the ground, lifted 0.03 so they are not buried. The rest end in
    // the air at 80% of the reach.
    Vector3 end = Random.value < 0.75f
      ? SsK.Ground(c + d * radius * reach) + Vector3.up * 0.03f
      : c + (d + Vector3.up * Random.Range(0.3f, 1.2f)).normalized * radius * reach * 0.8f;
    // Lashes start a quarter unit out from the centre, anywhere from a little below it to about
    // half the body's height above.
    Vector3 start = c + d * 0.25f + Vector3.up * Random.Range(-0.4f, 0.5f) * Tall;
    bolts.Add(new SsBolts.Bolt { a = start, b = end, width = width, life = 0.18666667f,
      jag = 0.16f, seg = 0.3f, forks = 2, taper = 0.25f, bend = Random.Range(-0.12f, 0.12f) });
  }
  // Taking. Light, no lashing; the caster's own release does the rest just after.
  void Snap(Vector3 c) {
    burst = true;
    GameObject s = SsK.Root("current_snap", c, Quaternion.identity);
    SsK.Star(s.transform, Vector3.zero, 1.6f, 0.07f, tone.core, 3f, false);
    SsK.Glints(s.transform, "glints", 10, 9f, 0.05f, tone, 0.3f);
    NrK.Go(s, 0.5f);
  }
  float Tall { get { return avatar ? 0.9f * avatar.Scale : 0.9f; } }
  void Burst(Vector3 c) {
    // The root stands on the ground, so anything placed at c - f sits at the body's centre.
    burst = true; Vector3 f = SsK.Ground(c);
    GameObject go = SsK.Root("current_burst", f, Quaternion.identity);
    Transform t = go.transform;
    SsK.Star(t, c - f, 4.5f, 0.09f, tone.core, 3.2f, true);
    new NrP(t, "core").Life(0.12f).Size(1.6f).Burst(1).Point().At(c - f).Rot3D()
      .Mesh(NrMat.Flat(3f, true), NrMesh.Ball).Color(tone.core).SizeOver(NrCurves.Shrink);
    // The shell that held them releases outward in the same frame.
    SsK.Shell(t, c - f, radius * 1.1f, 0.32f, tone.body, 1.4f);
    SsK.GroundRing(t, Vector3.zero, radius * 1.7f, 0.35f, tone, 1.3f, 0.1f);
    NrFx.DustRing(t, 0.6f, radius * 3.2f, 22, 0.5f, 1.1f);
    NrFx.Pebbles(t, 8, 7f, 0.12f);
    SsK.Glints(t, "glints", 24, 16f, 0.07f, tone, 0.4f).At(c - f);
    // Sixteen lashes outward at once.
    for (int i = 0; i < 16; i++) Lash(c, Random.Range(0.75f, 1.05f), 0.09f);
    NrK.Go(go, 1.6f);
    NrK.Shake(c, 10f);
  }
}
}
