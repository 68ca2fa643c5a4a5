/*
 * Builds and configures one Unity ParticleSystem on a new child GameObject through chained calls
 * that each return the same PSB. The constructor leaves a stopped, non-looping, world-space system
 * with no continuous emission and no emitter shape, and later calls switch on and fill in its
 * modules. With Blob set (by Lumps), the size-over-lifetime curve is rebuilt whenever the size
 * curve, the alpha keys or BlobShrink changes, and opacity is baked into particle size instead of
 * colour alpha. Size records a split factor that later Rate, RateDistance and Burst calls multiply
 * into their counts, so Size must come first. The Blob checks happen at call time, so Lumps must
 * come before calls whose result depends on Blob.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace NR.Fx;

public class PSB
{
    /// <summary>
    /// The wrapped system; every builder method writes through its module structs, which are views
    /// onto this system, so assigning to the local copy changes the system.
    /// </summary>
    public readonly ParticleSystem ps;
    public readonly ParticleSystemRenderer r;
    public GameObject go => ps.gameObject;
    public bool Blob;
    /// <summary>
    /// Upper bound on blob start size applied in Size; zero or less turns the cap off.
    /// </summary>
    public float BlobMax;
    /// <summary>
    /// Y multiplier for blob start size; any value other than 1 makes Size use separate X, Y and Z
    /// start sizes.
    /// </summary>
    public float BlobStretchY = 1f;
    bool shrink;
    public bool BlobShrink
    {
        get => shrink;
        // Setting this rebuilds the size curve at once, because the shrink factor is baked into
        // it.
        set
        {
            shrink = value;
            ApplySize();
        }
    }
    /// <summary>
    /// Multiplier that Size applies to blob start sizes; it only affects Size calls made after it
    /// is set.
    /// </summary>
    public float BlobSize = 1f;
    AnimationCurve sizeC;
    (float, float)[] alphaK;
    /// <summary>
    /// Emission multiplier from the last Size call, from 1 up to 2; it stays 1 unless a blob start
    /// size was capped by BlobMax.
    /// </summary>
    float split = 1f;

    public PSB(Transform parent, string name, Material mat)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        ps = go.AddComponent<ParticleSystem>();
        // Stopping and clearing before configuring keeps a freshly added system from running with
        // default settings; Unity refuses some main-module changes, such as duration, while a
        // system is playing.
        if (go.activeInHierarchy)
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = TabsLook.Sprite(mat);
        r.renderMode = ParticleSystemRenderMode.Billboard;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.sortMode = ParticleSystemSortMode.None;
        r.minParticleSize = 0;
        // Maximum on-screen particle size, as a fraction of the viewport; MaxScreen overrides it.
        r.maxParticleSize = 50f;
        var m = ps.main;
        m.playOnAwake = true;
        m.loop = false;
        m.duration = 1f;
        m.simulationSpace = ParticleSystemSimulationSpace.World;
        m.scalingMode = ParticleSystemScalingMode.Hierarchy;
        m.maxParticles = 500;
        var em = ps.emission;
        em.enabled = true;
        // Zero rate means nothing is emitted until Rate, RateDistance or Burst is called.
        em.rateOverTime = 0f;
        var sh = ps.shape;
        sh.enabled = false;
    }

    public PSB Main(float duration, float lifeMin, float lifeMax, float speedMin, float speedMax,
    float sizeMin, float sizeMax, bool loop = false, float gravity = 0f)
    {
        var m = ps.main;
        m.duration = duration;
        m.loop = loop;
        m.startLifetime = new(lifeMin, lifeMax);
        m.startSpeed = new(speedMin, speedMax);
        m.gravityModifier = gravity;
        // Start size goes through Size, so blob scaling, the BlobMax cap and the split factor all
        // apply here too.
        return Size(sizeMin, sizeMax);
    }

    public PSB Local()
    {
        var m = ps.main;
        m.simulationSpace = ParticleSystemSimulationSpace.Local;
        return this;
    }
    public PSB Delay(float d)
    {
        var m = ps.main;
        m.startDelay = d;
        return this;
    }

    public PSB Max(int n)
    {
        var m = ps.main;
        m.maxParticles = n;
        return this;
    }

    public PSB Color(Color a)
    {
        var m = ps.main;
        m.startColor = a;
        return this;
    }

    public PSB Color(Color a, Color b)
    {
        var m = ps.main;
        m.startColor = new ParticleSystem.MinMaxGradient(a, b);
        return this;
    }

    public PSB Rotation(float minDeg, float maxDeg)
    {
        // Unity's start rotation is in radians, so the degree arguments are converted.
        var m = ps.main;
        m.startRotation = new ParticleSystem.MinMaxCurve(
            minDeg * Mathf.Deg2Rad, maxDeg * Mathf.Deg2Rad);
        return this;
    }

    public PSB Size3D(Vector3 min, Vector3 max)
    {
        var m = ps.main;
        m.startSize3D = true;
        m.startSizeX = new(min.x, max.x);
        m.startSizeY = new(min.y, max.y);
        m.startSizeZ = new(min.z, max.z);
        return this;
    }

    public PSB Rate(float r)
    {
        var em = ps.emission;
        // For example, Rate(20) after a Size call that set split to 1.5 emits 30 particles per
        // second; called before that Size call it stays 20.
        em.rateOverTime = r * split;
        return this;
    }

    public PSB RateDistance(float r)
    {
        var em = ps.emission;
        em.rateOverDistance = r * split;
        return this;
    }

    public PSB Burst(float time, int count, int cycles = 1, float interval = 0.05f)
    {
        // Single-particle bursts are never scaled; for example, count 10 with split 1.2 becomes
        // 12.
        if (count > 1 && split > 1f)
            count = Mathf.RoundToInt(count * split);
        var em = ps.emission;
        // Existing bursts are read back and the new one appended, so each call adds a burst
        // instead of replacing the list.
        var n = em.burstCount;
        var bs = new ParticleSystem.Burst[n + 1];
        em.GetBursts(bs);
        // Count is used for both minimum and maximum and must fit in a short.
        bs[n] = new ParticleSystem.Burst(time, (short)count, (short)count, cycles, interval);
        em.SetBursts(bs);
        return this;
    }

    public PSB Sphere(float radius, float thickness = 1f)
    {
        var sh = ps.shape;
        sh.enabled = true;
        sh.shapeType = ParticleSystemShapeType.Sphere;
        sh.radius = radius;
        sh.radiusThickness = thickness;
        return this;
    }

    public PSB Hemisphere(float radius)
    {
        var sh = ps.shape;
        sh.enabled = true;
        sh.shapeType = ParticleSystemShapeType.Hemisphere;
        sh.radius = radius;
        return this;
    }

    public PSB Circle(float radius, float thickness = 1f, float arc = 360f)
    {
        var sh = ps.shape;
        sh.enabled = true;
        sh.shapeType = ParticleSystemShapeType.Circle;
        sh.radius = radius;
        sh.radiusThickness = thickness;
        sh.arc = arc;
        return this;
    }

    public PSB Cone(float angle, float radius, float length = 1f)
    {
        var sh = ps.shape;
        sh.enabled = true;
        sh.shapeType = ParticleSystemShapeType.Cone;
        sh.angle = angle;
        sh.radius = radius;
        sh.length = length;
        return this;
    }

    public PSB Box(Vector3 size)
    {
        var sh = ps.shape;
        sh.enabled = true;
        sh.shapeType = ParticleSystemShapeType.Box;
        sh.scale = size;
        return this;
    }

    public PSB ShapeRot(Vector3 euler)
    {
        var sh = ps.shape;
        // Only moves or turns the emitter shape; it does not enable the shape module.
        sh.rotation = euler;
        return this;
    }

    public PSB ShapePos(Vector3 p)
    {
        var sh = ps.shape;
        sh.position = p;
        return this;
    }

    public PSB Edge(float radius)
    {
        var sh = ps.shape;
        sh.enabled = true;
        sh.shapeType = ParticleSystemShapeType.SingleSidedEdge;
        sh.radius = radius;
        return this;
    }

    public PSB ColorOverLife(params (float, Color)[] keys)
    {
        // Blob particles take their opacity from size, so each key's alpha is moved into alphaK
        // and the colour key is made opaque. The caller's keys array is changed in place.
        if (Blob)
        {
            var ak = new (float, float)[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                ak[i] = (keys[i].Item1, keys[i].Item2.a);
                var c = keys[i].Item2;
                c.a = 1f;
                keys[i].Item2 = c;
            }
            alphaK = ak;
            ApplySize();
        }
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        var ck = new GradientColorKey[keys.Length];
        var ka = new GradientAlphaKey[keys.Length];
        for (int i = 0; i < keys.Length; i++)
        {
            // Colour and alpha keys share the times from keys; Unity's Gradient holds at most
            // eight of each.
            ck[i] = new GradientColorKey(keys[i].Item2, keys[i].Item1);
            ka[i] = new GradientAlphaKey(keys[i].Item2.a, keys[i].Item1);
        }
        g.SetKeys(ck, ka);
        col.color = g;
        return this;
    }

    public PSB AlphaOverLife(params (float, float)[] keys)
    {
        // In blob mode only the alpha keys are stored and the size curve rebuilt; the colour
        // gradient is left as it is.
        if (Blob)
        {
            alphaK = keys;
            ApplySize();
            return this;
        }
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        var ka = new GradientAlphaKey[keys.Length];
        for (int i = 0; i < keys.Length; i++)
            ka[i] = new GradientAlphaKey(keys[i].Item2, keys[i].Item1);
        // White colour keys leave the start colour untouched, so only alpha changes over the
        // lifetime.
        g.SetKeys(new[]
        {
            new GradientColorKey(UnityEngine.Color.white, 0f),
            new GradientColorKey(UnityEngine.Color.white, 1f)
        }, ka);
        col.color = g;
        return this;
    }

    public PSB SizeOverLife(params (float, float)[] keys)
    {
        // Keys are (normalized lifetime, size multiplier) pairs.
        var c = new AnimationCurve();
        foreach (var k in keys)
            c.AddKey(new Keyframe(k.Item1, k.Item2));
        return SizeCurve(c);
    }

    public PSB Steps(params (float, Color)[] keys)
    {
        var col = ps.colorOverLifetime;
        col.enabled = true;
        // Fixed mode shows the colour of the next key at or after the sample time, so each colour
        // is stored at the following key's time to make it hold from its own time onward. For
        // example, (0, red), (0.5, blue) stores red at 0.5 and blue at 1, giving red for the first
        // half of the life and blue for the second.
        var g = new Gradient { mode = GradientMode.Fixed };
        var ck = new GradientColorKey[keys.Length];
        for (int i = 0; i < keys.Length; i++)
            ck[i] = new GradientColorKey(keys[i].Item2, i + 1 < keys.Length ? keys[i + 1].Item1 : 1f);
        g.SetKeys(ck, new[]
        {
            new GradientAlphaKey(1f, 0f),
            new GradientAlphaKey(1f, 1f)
        });
        col.color = g;
        return this;
    }

    public PSB Lumps(Mesh[] meshes, float size)
    {
        // Switches to blob mode: random meshes from the array, world-aligned, sized by BlobSize,
        // with default alpha keys that hold full opacity up to 0.6 of the life and then fade to
        // zero by its end.
        r.renderMode = ParticleSystemRenderMode.Mesh;
        r.SetMeshes(meshes);
        r.alignment = ParticleSystemRenderSpace.World;
        Blob = true;
        BlobSize = size;
        alphaK = new[] { (0f, 1f), (0.6f, 1f), (1f, 0f) };
        ApplySize();
        return this;
    }

    /// <summary>
    /// Piecewise-linear lookup over (time, value) keys sorted by time. Null or empty keys give 1,
    /// and values outside the key range clamp to the first or last value. For example, with the
    /// Lumps default keys, x = 0.8 gives t = (0.8 - 0.6) / 0.4 = 0.5 and the result is 0.5. The
    /// 1e-05 floor avoids dividing by zero when two keys share a time.
    /// </summary>
    static float Linear((float, float)[] k, float x)
    {
        if (k == null || k.Length == 0)
            return 1f;
        if (x <= k[0].Item1)
            return k[0].Item2;
        for (int i = 1; i < k.Length; i++)
        {
            if (x <= k[i].Item1)
            {
                var t = (x - k[i - 1].Item1) / Mathf.Max(1e-05f, k[i].Item1 - k[i - 1].Item1);
                return Mathf.Lerp(k[i - 1].Item2, k[i].Item2, t);
            }
        }
        return k[k.Length - 1].Item2;
    }

    /// <summary>
    /// Outside blob mode this only applies the size curve, or a constant 1. In blob mode it samples
    /// a new curve whose value is size × alpha^0.8 × a fade-in ramp over the first 0.08 of the life
    /// × (1 − t when BlobShrink is set).
    /// </summary>
    void ApplySize()
    {
        var sol = ps.sizeOverLifetime;
        sol.enabled = true;
        if (!Blob)
        {
            sol.size = new ParticleSystem.MinMaxCurve(1f, sizeC ?? AnimationCurve.Constant(0f, 1f, 1f));
            return;
        }
        // The SortedSet removes duplicate times and keeps keys in order. Fixed times at 0.04 and
        // 0.08 shape the fade-in ramp, the source key times keep each corner, and the tenths fill
        // the gaps between them.
        var times = new SortedSet<float> { 0f, 0.04f, 0.08f, 1f };
        if (sizeC != null)
            foreach (var key in sizeC.keys)
                times.Add(Mathf.Clamp01(key.time));
        if (alphaK != null)
            foreach (var a in alphaK)
                times.Add(Mathf.Clamp01(a.Item1));
        for (int i = 1; i < 10; i++)
            times.Add(i / 10f);
        var c = new AnimationCurve();
        foreach (var t in times)
        {
            var s = sizeC != null ? sizeC.Evaluate(t) : 1f;
            var a = Mathf.Clamp01(Linear(alphaK, t));
            // For example, with no size curve and the Lumps default alpha: at t = 0.04 the ramp is
            // 0.5, so the size is 0.5; at t = 0.8 alpha is 0.5, so the size is 0.5^0.8 ≈ 0.57; at
            // t = 0 and t = 1 the size is 0.
            c.AddKey(new Keyframe(t, Mathf.Max(0f, s) * Mathf.Pow(a, 0.8f) * Mathf.Clamp01(t / 0.08f) * (BlobShrink ? 1f - t : 1f)));
        }
        sol.size = new ParticleSystem.MinMaxCurve(1f, c);
    }

    public PSB RotOverLife(float minDeg, float maxDeg)
    {
        var rol = ps.rotationOverLifetime;
        rol.enabled = true;
        // Turns around the z axis only, at a random rate between the two limits, given in degrees
        // per second and converted to radians.
        rol.z = new ParticleSystem.MinMaxCurve(minDeg * Mathf.Deg2Rad, maxDeg * Mathf.Deg2Rad);
        return this;
    }

    public PSB Velocity(Vector3 v, bool local = false)
    {
        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        // Local makes the constant velocity follow the system's rotation; world keeps it on fixed
        // world axes.
        vel.space = local ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
        vel.x = v.x;
        vel.y = v.y;
        vel.z = v.z;
        return this;
    }

    public PSB Radial(float r)
    {
        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.radial = r;
        // Zero linear velocity is only written when x, y and z are still zero constants. This enables the
        // axes for radial motion without overwriting velocity already set through Velocity.
        if (vel.x.mode == ParticleSystemCurveMode.Constant && vel.x.constant == 0f
            && vel.y.mode == ParticleSystemCurveMode.Constant && vel.y.constant == 0f
            && vel.z.mode == ParticleSystemCurveMode.Constant && vel.z.constant == 0f)
        {
            vel.x = 0f;
            vel.y = 0f;
            vel.z = 0f;
        }
        return this;
    }

    public PSB Orbital(float x, float y, float z)
    {
        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.orbitalX = x;
        vel.orbitalY = y;
        vel.orbitalZ = z;
        // Zeroing x, y and z overwrites any velocity set by Velocity, so Velocity must be called
        // after Orbital to keep both.
        vel.x = 0f;
        vel.y = 0f;
        vel.z = 0f;
        return this;
    }

    public PSB Drag(float d)
    {
        var lim = ps.limitVelocityOverLifetime;
        lim.enabled = true;
        lim.drag = d;
        lim.multiplyDragByParticleSize = false;
        // Drag scales with particle speed but not with particle size.
        lim.multiplyDragByParticleVelocity = true;
        return this;
    }

    public PSB Noise(float strength, float freq = 0.5f, float scroll = 0.5f)
    {
        var n = ps.noise;
        n.enabled = true;
        n.strength = strength;
        n.frequency = freq;
        n.scrollSpeed = scroll;
        n.quality = ParticleSystemNoiseQuality.Medium;
        return this;
    }

    public PSB Sheet(int tilesX, int tilesY, float cycles = 1f, bool randomRow = false)
    {
        if (Blob)
            return this;
        var tsa = ps.textureSheetAnimation;
        tsa.enabled = true;
        tsa.numTilesX = tilesX;
        tsa.numTilesY = tilesY;
        tsa.animation = ParticleSystemAnimationType.WholeSheet;
        // Fractional cycle counts are rounded, with a minimum of one full pass; for example, 2.4
        // gives 2 and 0.3 gives 1.
        tsa.cycleCount = Mathf.Max(1, Mathf.RoundToInt(cycles));
        if (randomRow)
        {
            tsa.animation = ParticleSystemAnimationType.SingleRow;
            tsa.rowMode = ParticleSystemAnimationRowMode.Random;
        }
        return this;
    }

    public PSB SheetStartFrameRandom(int frames)
    {
        if (Blob)
            return this;
        var tsa = ps.textureSheetAnimation;
        // A random start frame in [0, (frames − 0.01) / frames] keeps the value just below 1, so
        // the last frame can be picked without wrapping back to the first; for example, frames = 4
        // gives 0 to 0.9975. A frame-over-time of zero then keeps each particle on its start
        // frame.
        tsa.startFrame = new ParticleSystem.MinMaxCurve(0f, (frames - 0.01f) / frames);
        tsa.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
        return this;
    }

    public PSB Stretch(float lengthScale, float velocityScale = 0f)
    {
        if (Blob)
            return this;
        r.renderMode = ParticleSystemRenderMode.Stretch;
        r.lengthScale = lengthScale;
        r.velocityScale = velocityScale;
        return this;
    }

    public PSB Horizontal()
    {
        if (!Blob)
            r.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
        return this;
    }

    public PSB Vertical()
    {
        if (!Blob)
            r.renderMode = ParticleSystemRenderMode.VerticalBillboard;
        return this;
    }

    public PSB MeshMode(Mesh mesh)
    {
        r.renderMode = ParticleSystemRenderMode.Mesh;
        r.mesh = mesh;
        return this;
    }

    public PSB AlignLocal()
    {
        r.alignment = ParticleSystemRenderSpace.Local;
        return this;
    }

    public PSB AlignVelocity()
    {
        r.alignment = ParticleSystemRenderSpace.Velocity;
        return this;
    }

    public PSB Sort(int fudge)
    {
        r.sortingFudge = fudge;
        return this;
    }

    public PSB SortDistance()
    {
        r.sortMode = ParticleSystemSortMode.Distance;
        return this;
    }

    public PSB MaxScreen(float s)
    {
        r.maxParticleSize = s;
        return this;
    }

    public PSB Trails(Material mat, float ratio, float life, float width = 1f)
    {
        var tr = ps.trails;
        tr.enabled = true;
        tr.ratio = ratio;
        tr.lifetime = life;
        tr.widthOverTrail = width;
        tr.dieWithParticles = true;
        tr.sizeAffectsWidth = true;
        tr.inheritParticleColor = true;
        r.trailMaterial = TabsLook.Sprite(mat);
        return this;
    }

    public PSB FlipBlend()
    {
        if (Blob)
            return this;
        // Adds the second UV set and the blend factor to the vertex data, which a shader can use
        // to blend each frame into the next.
        r.SetActiveVertexStreams(new List<ParticleSystemVertexStream>
        {
            ParticleSystemVertexStream.Position,
            ParticleSystemVertexStream.Color,
            ParticleSystemVertexStream.UV,
            ParticleSystemVertexStream.UV2,
            ParticleSystemVertexStream.AnimBlend
        });
        return this;
    }

    public PSB Book(int tilesX, int tilesY, bool blend = true)
    {
        if (Blob)
            return this;
        var tsa = ps.textureSheetAnimation;
        tsa.enabled = true;
        tsa.numTilesX = tilesX;
        tsa.numTilesY = tilesY;
        tsa.animation = ParticleSystemAnimationType.WholeSheet;
        tsa.cycleCount = 1;
        // A 0-to-1 linear frame curve plays the whole sheet exactly once over each particle's
        // lifetime.
        tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
        if (blend)
            FlipBlend();
        return this;
    }

    public PSB BookRange(int tilesX, int tilesY, float from, float to, bool blend = true)
    {
        if (Blob)
            return this;
        var tsa = ps.textureSheetAnimation;
        tsa.enabled = true;
        tsa.numTilesX = tilesX;
        tsa.numTilesY = tilesY;
        tsa.animation = ParticleSystemAnimationType.WholeSheet;
        tsa.cycleCount = 1;
        // From and to are normalized sheet positions, so only that part of the sheet is played
        // over the lifetime; for example, 0.5 to 1 plays the second half of the frames.
        tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, from, 1f, to));
        if (blend)
            FlipBlend();
        return this;
    }

    public PSB BookLoop(int tilesX, int tilesY, float cycles = 1f, bool blend = true)
    {
        if (Blob)
            return this;
        var tsa = ps.textureSheetAnimation;
        tsa.enabled = true;
        tsa.numTilesX = tilesX;
        tsa.numTilesY = tilesY;
        tsa.animation = ParticleSystemAnimationType.WholeSheet;
        tsa.cycleCount = Mathf.Max(1, Mathf.RoundToInt(cycles));
        // Random start offsets keep particles out of step while they loop through the sheet.
        tsa.startFrame = new ParticleSystem.MinMaxCurve(0f, 0.999f);
        tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
        if (blend)
            FlipBlend();
        return this;
    }

    public PSB Unscaled()
    {
        var m = ps.main;
        // Unscaled time keeps the effect running when the game's time scale is changed or set to
        // zero.
        m.useUnscaledTime = true;
        return this;
    }

    public PSB Gravity(float g)
    {
        var m = ps.main;
        m.gravityModifier = g;
        return this;
    }

    public PSB Prewarm()
    {
        var m = ps.main;
        m.prewarm = true;
        return this;
    }

    public PSB Speed(float sim)
    {
        var m = ps.main;
        m.simulationSpeed = sim;
        return this;
    }

    public PSB StartRot3D(Vector3 minDeg, Vector3 maxDeg)
    {
        var m = ps.main;
        m.startRotation3D = true;
        m.startRotationX = new(minDeg.x * Mathf.Deg2Rad, maxDeg.x * Mathf.Deg2Rad);
        m.startRotationY = new(minDeg.y * Mathf.Deg2Rad, maxDeg.y * Mathf.Deg2Rad);
        m.startRotationZ = new(minDeg.z * Mathf.Deg2Rad, maxDeg.z * Mathf.Deg2Rad);
        return this;
    }

    public PSB Collide(float bounce = 0.3f, float dampen = 0.4f, float lifeLoss = 0f, float radiusScale = 0.5f)
    {
        var col = ps.collision;
        col.enabled = true;
        col.type = ParticleSystemCollisionType.World;
        col.mode = ParticleSystemCollisionMode.Collision3D;
        // Particles collide only with world colliders on the layers in Combat.MapMask; dynamic
        // colliders are ignored, and at most 64 collision shapes are used.
        col.collidesWith = Combat.MapMask;
        col.bounce = bounce;
        col.dampen = dampen;
        col.lifetimeLoss = lifeLoss;
        col.radiusScale = radiusScale;
        col.quality = ParticleSystemCollisionQuality.Medium;
        col.maxCollisionShapes = 64;
        col.enableDynamicColliders = false;
        return this;
    }

    public PSB Spin3D(float degPerSec)
    {
        var rol = ps.rotationOverLifetime;
        rol.enabled = true;
        rol.separateAxes = true;
        var rad = degPerSec * Mathf.Deg2Rad;
        // Each axis gets a random spin rate anywhere between −degPerSec and +degPerSec, converted
        // to radians.
        rol.x = new ParticleSystem.MinMaxCurve(-rad, rad);
        rol.y = new ParticleSystem.MinMaxCurve(-rad, rad);
        rol.z = new ParticleSystem.MinMaxCurve(-rad, rad);
        return this;
    }

    public PSB SizeCurve(AnimationCurve c)
    {
        // Storing the curve matters in blob mode, where ApplySize resamples it together with the
        // alpha keys.
        sizeC = c;
        ApplySize();
        return this;
    }

    public PSB SpeedRange(float min, float max)
    {
        var m = ps.main;
        m.startSpeed = new(min, max);
        return this;
    }

    public PSB Life(float min, float max)
    {
        var m = ps.main;
        m.startLifetime = new(min, max);
        return this;
    }

    public PSB Size(float min, float max)
    {
        var m = ps.main;
        if (Blob)
        {
            // BlobSize scales blob sizes before the cap is checked.
            min *= BlobSize;
            max *= BlobSize;
        }
        split = 1f;
        // Capping a large blob shrinks both sizes by the same ratio and raises split to emit more
        // particles, up to double. For example, BlobMax 0.5 and Size(0.4, 1.0) give k = 0.5, split
        // = 2 and sizes 0.2 to 0.5; with max 0.6 instead, k ≈ 0.83 and split = 1.2.
        if (Blob && BlobMax > 0f && max > BlobMax)
        {
            var k = BlobMax / max;
            split = Mathf.Min(1f / k, 2f);
            min *= k;
            max = BlobMax;
        }
        if (Blob && BlobStretchY != 1f)
        {
            m.startSize3D = true;
            m.startSizeX = new(min, max);
            m.startSizeY = new(min * BlobStretchY, max * BlobStretchY);
            m.startSizeZ = new(min, max);
            return this;
        }
        m.startSize = new(min, max);
        return this;
    }

    public PSB Donut(float radius, float donutRadius)
    {
        var sh = ps.shape;
        sh.enabled = true;
        sh.shapeType = ParticleSystemShapeType.Donut;
        sh.radius = radius;
        sh.donutRadius = donutRadius;
        return this;
    }

    public PSB ShapeScale(Vector3 sc)
    {
        var sh = ps.shape;
        sh.scale = sc;
        return this;
    }

    public PSB InheritVel(float k)
    {
        var iv = ps.inheritVelocity;
        iv.enabled = true;
        iv.mode = ParticleSystemInheritVelocityMode.Initial;
        iv.curve = k;
        return this;
    }

    public PSB Pivot(Vector3 p)
    {
        r.pivot = p;
        return this;
    }

    public PSB Play()
    {
        // True also plays any child particle systems.
        ps.Play(true);
        return this;
    }

    public PSB Pos(Vector3 p)
    {
        // Position and rotation are set relative to the parent given to the constructor.
        go.transform.localPosition = p;
        return this;
    }

    public PSB Rot(Vector3 e)
    {
        go.transform.localEulerAngles = e;
        return this;
    }
}
