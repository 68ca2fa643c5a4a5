/*
 * Builds throwaway particle and mesh effects in Unity. NrK.Root makes an inactive root object, and
 * NrP wraps a ParticleSystem made under it, configured through chained calls. NrK.Go then sets the
 * lifetime and activates the root. The root's NrDriver keeps one clock, passes it to every tick
 * added by NrK.ScaleOver or NrK.At, and destroys the root when the clock reaches its life.
 * NrFollow pins a root to a moving transform, and NrArc redraws a dynamic mesh arc from its own
 * clock.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;
using MinMaxCurve = UnityEngine.ParticleSystem.MinMaxCurve;
using MinMaxGradient = UnityEngine.ParticleSystem.MinMaxGradient;

namespace NR.Fx
{
  /// <summary>
  /// Each setter copies a module struct (main, emission, shape and so on), writes to it and returns
  /// this for chaining. Unity's module structs are handles onto the live system, so writing through
  /// the local copy changes the system.
  /// </summary>
  public sealed class NrP
  {
    public readonly ParticleSystem ps;
    /// <summary>
    /// ParticleSystemRenderer is added automatically with the ParticleSystem, so GetComponent finds
    /// it.
    /// </summary>
    public readonly ParticleSystemRenderer r;
    /// <summary>
    /// Used by Orbit to clear the linear velocity axes.
    /// </summary>
    static readonly MinMaxCurve Zero = new(0f);
    /// <summary>
    /// Remembered so that Mesh, which rewrites alignment, keeps local alignment even when
    /// LocalAlign was called first.
    /// </summary>
    bool localAlign;

    /// <summary>
    /// The defaults give a one-second, non-looping, motionless system. Particles simulate in world
    /// space, so they stay behind when the parent moves, and they inherit the parent's scale.
    /// </summary>
    public NrP(Transform parent, string name)
    {
      var go = new GameObject(name);
      // Layer 2 is Unity's built-in Ignore Raycast layer.
      go.layer = 2;
      go.transform.SetParent(parent, false);
      ps = go.AddComponent<ParticleSystem>();
      r = go.GetComponent<ParticleSystemRenderer>();
      var main = ps.main;
      main.duration = 1f;
      main.loop = false;
      main.playOnAwake = true;
      main.startLifetime = 1f;
      main.startSpeed = 0f;
      main.startSize = 1f;
      main.simulationSpace = ParticleSystemSimulationSpace.World;
      main.scalingMode = ParticleSystemScalingMode.Hierarchy;
      main.maxParticles = 400;
      var em = ps.emission;
      // With zero rate, the system emits nothing until Burst, Rate or RateDist is called.
      em.rateOverTime = 0f;
      var sh = ps.shape;
      sh.enabled = true;
      sh.shapeType = ParticleSystemShapeType.Sphere;
      sh.radius = 0.01f;
      r.renderMode = ParticleSystemRenderMode.Billboard;
      r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      r.receiveShadows = false;
      r.maxParticleSize = 20f;
      r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
      r.enableGPUInstancing = false;
      r.sharedMaterial = NrMat.Flat(1.8f);
    }

    /// <summary>
    /// Equal bounds give a constant, and unequal bounds give a random value per particle. For
    /// example, MM(0.5, 0.5) is always 0.5, while MM(0.2, 0.8) draws from 0.2 to 0.8.
    /// </summary>
    static MinMaxCurve MM(float a, float b) => a == b ? new MinMaxCurve(a) : new MinMaxCurve(a, b);

    public NrP Life(float a, float b) { var m = ps.main; m.startLifetime = MM(a, b); return this; }
    public NrP Life(float a) => Life(a, a);
    public NrP Speed(float a, float b) { var m = ps.main; m.startSpeed = MM(a, b); return this; }
    public NrP Size(float a, float b) { var m = ps.main; m.startSize = MM(a, b); return this; }
    public NrP Size(float a) => Size(a, a);
    /// <summary>
    /// Turns per-axis start size on; it stays on after later Size calls.
    /// </summary>
    public NrP Size3(Vector3 a) { var m = ps.main; m.startSize3D = true; m.startSizeX = a.x; m.startSizeY = a.y; m.startSizeZ = a.z; return this; }
    public NrP Color(Color c) { var m = ps.main; m.startColor = c; return this; }
    public NrP Color(Color a, Color b) { var m = ps.main; m.startColor = new MinMaxGradient(a, b); return this; }
    public NrP Gravity(float g) { var m = ps.main; m.gravityModifier = g; return this; }
    public NrP Delay(float d) { var m = ps.main; m.startDelay = d; return this; }
    /// <summary>
    /// Duration becomes the cycle length over which Rate and bursts repeat.
    /// </summary>
    public NrP Loop(float duration = 1f) { var m = ps.main; m.loop = true; m.duration = duration; return this; }
    /// <summary>
    /// Clamped to at least 0.05 s, so Duration(0) gives 0.05.
    /// </summary>
    public NrP Duration(float d) { var m = ps.main; m.duration = Mathf.Max(0.05f, d); return this; }
    public NrP Max(int n) { var m = ps.main; m.maxParticles = n; return this; }
    public NrP Local() { var m = ps.main; m.simulationSpace = ParticleSystemSimulationSpace.Local; return this; }
    public NrP Unscaled() { var m = ps.main; m.useUnscaledTime = true; return this; }

    /// <summary>
    /// Start rotation is in radians, so each particle gets a random angle from 0 to a full turn.
    /// </summary>
    public NrP Roll() { var m = ps.main; m.startRotation = new MinMaxCurve(0f, (float)(Math.PI * 2.0)); return this; }
    public NrP Rot3D()
    { var m = ps.main; m.startRotation3D = true; m.startRotationX = new MinMaxCurve(0f, (float)(Math.PI * 2.0));
      m.startRotationY = new MinMaxCurve(0f, (float)(Math.PI * 2.0)); m.startRotationZ = new MinMaxCurve(0f, (float)(Math.PI * 2.0)); return this; }

    /// <summary>
    /// Appends a burst rather than replacing existing ones. GetBursts fills an array one slot
    /// longer than the current count, and the new burst goes in the last slot. For example, a
    /// second call sees burstCount 1, builds a length-2 array, keeps the first burst and adds the
    /// new one at index 1.
    /// </summary>
    public NrP Burst(int n = 1, float t = 0f)
    {
      var em = ps.emission;
      var cur = new ParticleSystem.Burst[em.burstCount + 1];
      em.GetBursts(cur);
      cur[cur.Length - 1] = new ParticleSystem.Burst(t, (short)n);
      em.SetBursts(cur);
      return this;
    }

    public NrP Rate(float perSecond) { var e = ps.emission; e.rateOverTime = perSecond; return this; }
    /// <summary>
    /// Emits per metre the system moves, so it only emits while the object travels.
    /// </summary>
    public NrP RateDist(float perMetre) { var e = ps.emission; e.rateOverDistance = perMetre; return this; }

    // shape
    public NrP Point() { var s = ps.shape; s.enabled = false; return this; }
    /// <summary>
    /// The radius is clamped to at least 0.001. A thickness of 1 emits through the whole volume; 0
    /// emits only from the surface.
    /// </summary>
    public NrP Sphere(float radius, float thickness = 1f)
    { var s = ps.shape; s.enabled = true; s.shapeType = ParticleSystemShapeType.Sphere; s.radius = Mathf.Max(0.001f, radius); s.radiusThickness = thickness; return this; }
    /// <summary>
    /// The -90° X rotation turns the hemisphere's +Z axis to point up along +Y.
    /// </summary>
    public NrP Hemi(float radius, float thickness = 1f)
    { var s = ps.shape; s.enabled = true; s.shapeType = ParticleSystemShapeType.Hemisphere; s.radius = Mathf.Max(0.001f, radius); s.radiusThickness = thickness; s.rotation = new Vector3(-90f, 0f, 0f); return this; }
    /// <summary>
    /// With up false, the shape rotation is left as it was rather than reset.
    /// </summary>
    public NrP Cone(float angle, float radius, bool up = false)
    { var s = ps.shape; s.enabled = true; s.shapeType = ParticleSystemShapeType.Cone; s.angle = angle; s.radius = Mathf.Max(0.0001f, radius); if (up) s.rotation = new Vector3(-90f, 0f, 0f); return this; }
    /// <summary>
    /// With flat true, the circle lies in the horizontal plane. The default thickness of 0 emits
    /// from the rim only, and arc limits the emitting degrees.
    /// </summary>
    public NrP Circle(float radius, float thickness = 0f, bool flat = true, float arc = 360f)
    { var s = ps.shape; s.enabled = true; s.shapeType = ParticleSystemShapeType.Circle; s.radius = Mathf.Max(0.001f, radius); s.radiusThickness = thickness; s.arc = arc; s.rotation = flat ? new Vector3(-90f, 0f, 0f) : Vector3.zero; return this; }
    public NrP ShapeRot(Vector3 e) { var s = ps.shape; s.rotation = e; return this; }
    public NrP ShapePos(Vector3 p) { var s = ps.shape; s.position = p; return this; }
    /// <summary>
    /// Emits from random triangles of the skinned mesh, following its current pose.
    /// </summary>
    public NrP Skin(SkinnedMeshRenderer smr)
    { var s = ps.shape; s.enabled = true; s.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer; s.skinnedMeshRenderer = smr; s.meshShapeType = ParticleSystemMeshShapeType.Triangle; return this; }
    public NrP RandomDir(float k = 1f) { var s = ps.shape; s.randomDirectionAmount = k; return this; }

    // over lifetime
    public NrP SizeOver(AnimationCurve c)
    { var o = ps.sizeOverLifetime; o.enabled = true; o.size = new MinMaxCurve(1f, c); return this; }
    /// <summary>
    /// Replaces the whole colour-over-lifetime gradient, so Steps and Alpha overwrite each other
    /// and the last call wins.
    /// </summary>
    public NrP ColorOver(Gradient g)
    { var o = ps.colorOverLifetime; o.enabled = true; o.color = new MinMaxGradient(g); return this; }
    public NrP Steps(params (float t, Color c)[] keys) => ColorOver(NrK.Steps(keys));
    public NrP Alpha(params (float t, float a)[] keys) => ColorOver(NrK.Alpha(keys));
    /// <summary>
    /// With the default limit of 0, every moving particle is over the limit, so dampen slows all
    /// motion.
    /// </summary>
    public NrP Drag(float dampen, float limit = 0f, float drag = 0f)
    { var l = ps.limitVelocityOverLifetime; l.enabled = true; l.limit = limit; l.dampen = dampen; l.drag = drag; return this; }
    /// <summary>
    /// With ramp, strength is scaled over each particle's life by NrCurves.Ramp. Otherwise it stays
    /// constant, using one octave at medium quality.
    /// </summary>
    public NrP Noise(float strength, float frequency = 0.5f, bool ramp = true, float scroll = 0.5f)
    { var n = ps.noise; n.enabled = true; n.strength = ramp ? new MinMaxCurve(strength, NrCurves.Ramp) : new MinMaxCurve(strength);
      n.frequency = frequency; n.scrollSpeed = scroll; n.damping = true; n.octaveCount = 1;
      n.quality = ParticleSystemNoiseQuality.Medium; return this; }
    /// <summary>
    /// Overwrites all three linear axes. The space decides whether v is read in the system's local
    /// axes or in world axes.
    /// </summary>
    public NrP Vel(Vector3 v, bool local = false)
    { var m = ps.velocityOverLifetime; m.enabled = true; m.x = v.x; m.y = v.y; m.z = v.z;
      m.space = local ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World; return this; }
    /// <summary>
    /// If the module was off, the linear axes are zeroed so only orbital and radial motion applies.
    /// If Vel ran first, its axes are kept. A later Vel overwrites x, y and z but leaves the
    /// orbital values.
    /// </summary>
    public NrP Orbit(float x, float y, float z = 0f, float radial = 0f)
    { var m = ps.velocityOverLifetime; if (!m.enabled) { m.enabled = true; m.x = Zero; m.y = Zero; m.z = Zero; }
      m.orbitalX = x; m.orbitalY = y; m.orbitalZ = z; m.radial = radial; return this; }
    /// <summary>
    /// The force is always applied in world axes, whatever the simulation space.
    /// </summary>
    public NrP Force(Vector3 f)
    { var o = ps.forceOverLifetime; o.enabled = true; o.space = ParticleSystemSimulationSpace.World;
      o.x = f.x; o.y = f.y; o.z = f.z; return this; }
    /// <summary>
    /// Each particle spins at a random rate between -v and v radians per second. Spin(180) gives
    /// rates from -π to π.
    /// </summary>
    public NrP Spin(float degPerSec)
    { var ro = ps.rotationOverLifetime; ro.enabled = true; float v = degPerSec * Mathf.Deg2Rad; ro.z = new MinMaxCurve(-v, v); return this; }
    /// <summary>
    /// Every particle turns at the same rate in the same direction.
    /// </summary>
    public NrP SpinZ(float degPerSec)
    { var ro = ps.rotationOverLifetime; ro.enabled = true; ro.separateAxes = false; ro.z = new MinMaxCurve(degPerSec * Mathf.Deg2Rad); return this; }
    /// <summary>
    /// Each axis gets its own random rate in ±v.
    /// </summary>
    public NrP Spin3D(float degPerSec)
    { var ro = ps.rotationOverLifetime; ro.enabled = true; ro.separateAxes = true;
      float v = degPerSec * Mathf.Deg2Rad; ro.x = new MinMaxCurve(-v, v); ro.y = new MinMaxCurve(-v, v); ro.z = new MinMaxCurve(-v, v); return this; }

    /// <summary>
    /// A ratio of 1 gives every particle a trail. The trail lifetime is a fraction of the
    /// particle's life, shrunk by NrCurves.Shrink when requested. The width curve is scaled by
    /// particle size, and the colour follows the particle. Unity's bool conversion on mat falls
    /// back to the flat material when mat is null or destroyed.
    /// </summary>
    public NrP Trail(float lifeRatio, AnimationCurve width, Material mat = null, bool shrinkOverLife = true, float minDist = 0.1f)
    {
      var tr = ps.trails;
      tr.enabled = true;
      tr.mode = ParticleSystemTrailMode.PerParticle;
      tr.ratio = 1f;
      tr.lifetime = shrinkOverLife ? new MinMaxCurve(lifeRatio, NrCurves.Shrink) : new MinMaxCurve(lifeRatio);
      tr.minVertexDistance = minDist;
      tr.widthOverTrail = new MinMaxCurve(1f, width);
      tr.inheritParticleColor = true;
      tr.dieWithParticles = true;
      tr.sizeAffectsWidth = true;
      tr.textureMode = ParticleSystemTrailTextureMode.Stretch;
      r.trailMaterial = mat ? mat : NrMat.Flat(1.8f);
      return this;
    }

    /// <summary>
    /// Collides only with layers in Combat.MapMask and only with static colliders. Collision radius
    /// is half the particle size. Each hit removes the lifeLoss fraction of lifetime.
    /// </summary>
    public NrP Collide(float bounce = 0.3f, float dampen = 0.45f, float lifeLoss = 0f)
    {
      var c = ps.collision;
      c.enabled = true;
      c.type = ParticleSystemCollisionType.World;
      c.mode = ParticleSystemCollisionMode.Collision3D;
      c.collidesWith = Combat.MapMask;
      c.bounce = bounce;
      c.dampen = dampen;
      c.lifetimeLoss = lifeLoss;
      c.radiusScale = 0.5f;
      c.quality = ParticleSystemCollisionQuality.Medium;
      c.maxCollisionShapes = 64;
      c.enableDynamicColliders = false;
      return this;
    }

    public NrP Billboard(Material m) { r.renderMode = ParticleSystemRenderMode.Billboard; r.sharedMaterial = m; return this; }
    public NrP Stretch(Material m, float length = 1f, float velocity = 0.05f)
    { r.renderMode = ParticleSystemRenderMode.Stretch; r.lengthScale = length; r.velocityScale = velocity; r.sharedMaterial = m; return this; }
    public NrP Flat(Material m) { r.renderMode = ParticleSystemRenderMode.HorizontalBillboard; r.sharedMaterial = m; return this; }
    /// <summary>
    /// Re-applies alignment from localAlign, so Mesh and LocalAlign work in either order.
    /// </summary>
    public NrP Mesh(Material m, params Mesh[] meshes) { r.renderMode = ParticleSystemRenderMode.Mesh; r.alignment = localAlign ? ParticleSystemRenderSpace.Local : ParticleSystemRenderSpace.World; r.SetMeshes(meshes); r.sharedMaterial = m; return this; }
    /// <summary>
    /// Draws no particle geometry, only the trails set up by Trail.
    /// </summary>
    public NrP TrailsOnly() { r.renderMode = ParticleSystemRenderMode.None; return this; }
    public NrP LocalAlign() { localAlign = true; r.alignment = ParticleSystemRenderSpace.Local; return this; }
    public NrP Shadows() { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; r.receiveShadows = true; return this; }
    /// <summary>
    /// Sets the pose relative to the parent. The default euler of zero also resets rotation.
    /// </summary>
    public NrP At(Vector3 local, Vector3 euler = default) { ps.transform.localPosition = local; ps.transform.localEulerAngles = euler; return this; }
    public NrP MaxSize(float s) { r.maxParticleSize = s; return this; }
  }

  // ================================================================ driver ==
  /// <summary>Runs an effect root's timed ticks and destroys it once its clock passes its life.</summary>
  public class NrDriver : MonoBehaviour
  {
    /// <summary>
    /// Seconds until the root is destroyed; NrK.Go sets it.
    /// </summary>
    public float life = 3f;
    public bool unscaled;
    /// <summary>
    /// The shared clock passed to every tick. It starts at 0 when the driver is added.
    /// </summary>
    public float t;
    public readonly List<Action<float>> ticks = new();

    /// <summary>
    /// Ticks run in insertion order, each with the updated clock. A tick that throws is removed,
    /// and the index is stepped back so the next tick isn't skipped.
    /// </summary>
    void Update()
    {
      t += unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
      for (int i = 0; i < ticks.Count; i++)
      {
        try { ticks[i](t); }
        catch (Exception e) { ticks.RemoveAt(i--); NRPlugin.Log.LogWarning("nrfx tick: " + e.Message); }
      }
      // This runs after the ticks, so they see the final time at least once. Object.Destroy takes
      // effect at the end of the frame.
      if (t >= life) Object.Destroy(gameObject);
    }
  }

  // ============================================================= follow ==
  /// <summary>Keeps an effect root glued to a transform; once the target is gone, stops its
  /// particle systems emitting.</summary>
  public class NrFollow : MonoBehaviour
  {
    public Transform target;
    public Vector3 offset;
    /// <summary>
    /// Ensures emission is stopped only once after the target disappears.
    /// </summary>
    bool lost;

    /// <summary>
    /// Runs in LateUpdate, after the target has moved in Update. A destroyed target tests false.
    /// Stop with true reaches child systems and lets live particles finish. The root itself is not
    /// destroyed here.
    /// </summary>
    void LateUpdate()
    {
      if (target) transform.position = target.position + offset;
      else if (!lost)
      {
        lost = true;
        foreach (var p in GetComponentsInChildren<ParticleSystem>())
          p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
      }
    }
  }

  // ============================================================= helpers ==
  public static class NrK
  {
    /// <summary>
    /// Prepended to every root name by Root.
    /// </summary>
    public const string Prefix = "JJK_nrfx_";

    /// <summary>
    /// Takes hex digits without '#'. Unparseable text gives magenta.
    /// </summary>
    public static Color Hex(string hex) => ColorUtility.TryParseHtmlString("#" + hex, out var c) ? c : Color.magenta;

    public static Color Lerp(Color a, Color b, float t) => Color.Lerp(a, b, t);

    /// <summary>Hold colour, then hard-cut at each (t, colour) — anime frame.</summary>
    public static Gradient Steps(params (float t, Color c)[] keys)
    {
      // In Fixed mode each key's colour applies up to its time, so each colour is keyed at the
      // next entry's t. For example, (0, white), (0.3, red) gives white up to 0.3 and red after.
      // The first t is never used, and alpha stays opaque.
      var g = new Gradient { mode = GradientMode.Fixed };
      var ck = new GradientColorKey[keys.Length];
      for (int i = 0; i < keys.Length; i++) ck[i] = new GradientColorKey(keys[i].c, i + 1 < keys.Length ? keys[i + 1].t : 1f);
      g.SetKeys(ck, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
      return g;
    }

    /// <summary>
    /// The colour stays white, so only opacity varies. Alpha blends between the given times.
    /// </summary>
    public static Gradient Alpha(params (float t, float a)[] keys)
    {
      var g = new Gradient();
      var ak = new GradientAlphaKey[keys.Length];
      for (int i = 0; i < keys.Length; i++) ak[i] = new GradientAlphaKey(keys[i].a, keys[i].t);
      g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, ak);
      return g;
    }

    public static GameObject Root(string name, Vector3 pos) => Root(name, pos, Quaternion.identity);

    /// <summary>
    /// The root is made inactive so systems and components can be set up before NrK.Go activates
    /// it. Play on awake and components' Awake wait until then.
    /// </summary>
    public static GameObject Root(string name, Vector3 pos, Quaternion rot)
    {
      var go = new GameObject(Prefix + name);
      go.SetActive(false);
      go.layer = 2;
      go.transform.SetPositionAndRotation(pos, rot);
      return go;
    }

    /// <summary>
    /// Reuses an existing driver, so ScaleOver, At and Go share one clock.
    /// </summary>
    public static NrDriver Driver(GameObject root)
    {
      var d = root.GetComponent<NrDriver>();
      return d ? d : root.AddComponent<NrDriver>();
    }

    /// <summary>
    /// Meant as the final step: it activates the root, which starts its systems playing.
    /// </summary>
    public static GameObject Go(GameObject root, float life)
    {
      Driver(root).life = life;
      FxUtil.SetLayer(root);
      root.SetActive(true);
      return root;
    }

    /// <summary>Scales the target from its base scale along a curve over the given seconds.</summary>
    public static void ScaleOver(GameObject root, Transform target, AnimationCurve curve, float seconds, Vector3 baseScale)
    {
      // Applies the start scale at once so the first frame before any tick is already right.
      target.localScale = baseScale * curve.Evaluate(0f);
      // For example, with seconds 0.5 and t 0.25 the curve is read at 0.5, and after 0.5 s it
      // holds at curve(1). The check skips the tick once the target is destroyed.
      Driver(root).ticks.Add(t => { if (target) target.localScale = baseScale * curve.Evaluate(Mathf.Clamp01(t / seconds)); });
    }

    /// <summary>Fires once at t (seconds) — for one-shot bursts inside a looping effect.</summary>
    public static void At(GameObject root, float at, Action a)
    {
      // The closure keeps a flag so the action runs once, although the tick is called every frame.
      // An at of 0 or less fires on the first Update.
      bool done = false;
      Driver(root).ticks.Add(t => { if (!done && t >= at) { done = true; a(); } });
    }

    /// <summary>
    /// Zero or negative amounts are ignored.
    /// </summary>
    public static void Shake(Vector3 at, float amount) { if (amount > 0f) ScreenFx.Shake(at, amount); }

    public static GameObject MeshObj(string name, Transform parent, Mesh mesh, params Material[] mats)
    {
      var go = new GameObject(name) { layer = 2 };
      go.transform.SetParent(parent, false);
      var mf = go.AddComponent<MeshFilter>();
      mf.sharedMesh = mesh;
      var mr = go.AddComponent<MeshRenderer>();
      mr.sharedMaterials = mats;
      mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      mr.receiveShadows = false;
      mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
      return go;
    }

    /// <summary>Snaps a point to the ground below it, falling back to the point itself when the
    /// ground found is more than six metres off.</summary>
    public static Vector3 Ground(Vector3 p, out Vector3 n)
    {
      // Probing from 0.6 above p still finds ground when p sits slightly under it. For example, if
      // p.y is 10 and the ground is at 2, the gap of 8 exceeds 6, so p and an up normal are
      // returned.
      var g = Combat.Ground(p + Vector3.up * 0.6f, out n);
      if (Mathf.Abs(g.y - p.y) > 6f) { g = p; n = Vector3.up; }
      return g;
    }

    /// <summary>
    /// Float overload, so both bounds can be returned.
    /// </summary>
    public static float Rnd(float a, float b) => Random.Range(a, b);
  }

  /// <summary>A swept arc of brush around a character: a core, a body and a ragged rim layer,
  /// the rim in its own sub-mesh. While held, it is redrawn every <see cref="drawEvery"/> seconds.</summary>
  public class NrArc : MonoBehaviour
  {
    // Without rimHdr the rim is two thirds as bright as the body, as most callers set it.
    public static NrArc Make(Transform parent, string name, float hdr) => Make(parent, name, hdr, hdr * 2f / 3f);

    /// <summary>
    /// One renderer carries two materials: sub-mesh 0 (core and body) uses hdr, and sub-mesh 1
    /// (rim) uses rimHdr. The mesh is attached in Awake, which waits if the parent is still
    /// inactive.
    /// </summary>
    public static NrArc Make(Transform parent, string name, float hdr, float rimHdr)
    {
      var go = new GameObject(name);
      go.layer = 2;
      go.transform.SetParent(parent, false);
      go.AddComponent<MeshFilter>();
      var mr = go.AddComponent<MeshRenderer>();
      mr.sharedMaterials = new[] { NrMat.Flat(hdr), NrMat.Flat(rimHdr) };
      mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      mr.receiveShadows = false;
      mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
      return go.AddComponent<NrArc>();
    }

    /// <summary>
    /// Radius and width are in local units, scaled by scale; sweep is in degrees.
    /// </summary>
    public float radius = 1f, width = 0.3f, sweep = 180f;
    public float headTime = 0.08f, tailDelay = 0.03f, tailTime = 0.2f;
    /// <summary>
    /// coreShare extends the core inward from the radius, and rimShare is the outer part of the
    /// half-width. rag sets how ragged the rim's outer edge is.
    /// </summary>
    public float rag = 0.35f, coreShare = 0.3f, rimShare = 0.25f;
    public float lean = 0.4f;
    public float centre;
    public bool hold;
    public Color core = Color.white, body = Color.white, rim = Color.black;
    public int segments = 36;
    public float drawEvery = 1f / 12f;
    public float scale = 1f;
    /// <summary>
    /// Any positive value stands the band up; only its sign is checked.
    /// </summary>
    public float upright;
    /// <summary>
    /// Own clock in scaled time, separate from NrDriver.
    /// </summary>
    public float t;

    /// <summary>
    /// Buffers reused on every draw; triA holds core and body, triB the rim.
    /// </summary>
    readonly List<Vector3> v = new();
    readonly List<Color> c = new();
    readonly List<int> triA = new(), triB = new();
    Mesh mesh;
    /// <summary>
    /// Perlin offset for the ragged edge. While held, it is re-rolled on each redraw so the rim
    /// flickers.
    /// </summary>
    float seed, nextDraw;

    void Awake()
    {
      mesh = new Mesh { name = "JJK_nrfx_arc" };
      mesh.MarkDynamic();
      GetComponent<MeshFilter>().sharedMesh = mesh;
      seed = Random.value * 100f;
    }

    /// <summary>
    /// The mesh is made in Awake and owned here, so it is destroyed with the component.
    /// </summary>
    void OnDestroy() { if (mesh) Object.Destroy(mesh); }

    /// <summary>
    /// While held, the full arc is redrawn only every drawEvery seconds. Otherwise it is drawn
    /// every frame: the head eases out, and the tail eases in after tailDelay. For example, with
    /// headTime 0.08 at t 0.04, the head is 1-(0.5)², or 0.75. The tail is ((0.04-0.03)/0.2)², or
    /// 0.0025.
    /// </summary>
    void LateUpdate()
    {
      t += Time.deltaTime;
      if (t < nextDraw && hold) return;
      if (hold) { nextDraw = t + drawEvery; seed = Random.value * 100f; }
      float head = hold ? 1f : Mathf.Clamp01(1f - Mathf.Pow(1f - Mathf.Clamp01(t / Mathf.Max(0.001f, headTime)), 2f));
      float tail = hold ? 0f : Mathf.Clamp01((t - tailDelay) / Mathf.Max(0.001f, tailTime));
      tail *= tail;
      Draw(tail, head);
    }

    /// <summary>
    /// Each segment adds 6 vertices, an inner and outer edge for each of 3 layers. Offsets place
    /// the core from -coreShare to 0, the body up to 1-rimShare and the rim to 1. Only the rim's
    /// outer edge takes the noise factor.
    /// </summary>
    void Draw(float tail, float head)
    {
      v.Clear(); c.Clear(); triA.Clear(); triB.Clear();
      const int layers = 3;
      // When the span is under 0.01 or the scale is near zero, the lists stay empty and the mesh
      // is cleared, hiding the arc.
      if (head - tail > 0.01f && scale > 0.001f)
      {
        float r = radius * scale, w = width * scale;
        var offs = new[] { -coreShare, 0f, 1f - rimShare, 1f };
        for (int i = 0; i <= segments; i++)
        {
          float u = (float)i / segments;
          float ang = Mathf.Lerp(tail, head, u);
          // The half-width tapers to zero at both ends through sin^0.7, and is 0.75 to 1 times w
          // depending on the angle.
          float half = w * Mathf.Pow(Mathf.Sin(Mathf.PI * u), 0.7f) * (0.75f + 0.25f * Mathf.Sin(Mathf.PI * ang));
          float body1 = 1f + rag * (Mathf.PerlinNoise(seed + ang * 9f, 0.3f) - 0.5f);
          // ang from 0 to 1 spans the sweep centred on centre, measured from +Z toward +X. With
          // sweep 180 and centre 0, ang 0 points along -X and ang 1 along +X.
          float th = Mathf.Deg2Rad * (centre + (ang - 0.5f) * sweep);
          var dir = new Vector3(Mathf.Sin(th), 0f, Mathf.Cos(th));
          for (int l = 0; l < layers; l++)
          {
            float a0 = offs[l] * half, a1 = offs[l + 1] * half * (l == 2 ? body1 : 1f);
            if (upright > 0f)
            {
              // The offsets shift by coreShare·half so the inner core edge sits at height 0. lean
              // pushes the band outward by that amount per unit of height.
              float h0 = a0 + coreShare * half, h1 = a1 + coreShare * half;
              v.Add(dir * (r + h0 * lean) + Vector3.up * h0);
              v.Add(dir * (r + h1 * lean) + Vector3.up * h1);
            }
            else { v.Add(dir * (r + a0)); v.Add(dir * (r + a1)); }
            var col = l == 2 ? rim : l == 1 ? body : core;
            // Colours are converted to linear space before being stored.
            var lc = col.linear;
            c.Add(lc); c.Add(lc);
          }
        }
        for (int i = 0; i < segments; i++)
          for (int l = 0; l < layers; l++)
          {
            // For example, i=1 and l=2 give a=10 and b=16: matching edges in adjacent segments,
            // joined into a quad of two triangles.
            int a = i * (layers * 2) + l * 2, b = a + (layers * 2);
            var tris = l == 2 ? triB : triA; // rim draws last on top
            tris.Add(a); tris.Add(b); tris.Add(a + 1);
            tris.Add(a + 1); tris.Add(b); tris.Add(b + 1);
          }
      }
      mesh.Clear();
      // Both sub-meshes must exist before triangles are set for index 1, even when they are empty.
      mesh.subMeshCount = 2;
      mesh.SetVertices(v);
      mesh.SetColors(c);
      mesh.SetTriangles(triA, 0);
      mesh.SetTriangles(triB, 1);
      mesh.RecalculateBounds();
    }
  }
}
