// Stand-in for Unity's particle system (ParticleSystem with its modules and structs, ParticleSystemRenderer, the ParticleSystem* enums): holds its settings and keeps real particles, aged lazily from Time.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemAnimationRowMode { Random = 1 }
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0 }
    public enum ParticleSystemCollisionQuality { Medium = 1 }
    public enum ParticleSystemCollisionType { World = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemInheritVelocityMode { Initial = 0 }
    public enum ParticleSystemMeshShapeType { Triangle = 2 }
    public enum ParticleSystemNoiseQuality { Medium = 1, High = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { World = 1, Local = 2, Velocity = 4 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, SingleSidedEdge = 12, SkinnedMeshRenderer = 14, Donut = 17 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemTrailMode { PerParticle = 0 }
    public enum ParticleSystemTrailTextureMode { Stretch = 0 }
    public enum ParticleSystemVertexStream { Position = 0, Normal = 1, Color = 3, UV = 4, UV2 = 5, AnimBlend = 8 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        [NonSerialized] internal bool auto;
        // Instantiate adds the original's renderer after the clone's system has added one: keep a single renderer.
        internal override void OnAdded()
        {
            var first = GetComponent<ParticleSystemRenderer>();
            if (first != this && first.auto) { gameObject.components.Remove(first); first.destroyed = true; }
        }
        internal Mesh[] meshes = new Mesh[0];
        internal List<ParticleSystemVertexStream> streams = new List<ParticleSystemVertexStream>
            { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public bool enableGPUInstancing { get; set; } = true;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float sortingFudge { get; set; }
        public Vector3 pivot { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
        public void SetMeshes(Mesh[] meshes) { this.meshes = (Mesh[])meshes.Clone(); mesh = meshes.Length > 0 ? meshes[0] : null; }
        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams) => this.streams = new List<ParticleSystemVertexStream>(streams);
    }

    public sealed class ParticleSystem : Component
    {
        // Settings (plain fields: a memberwise clone copies them). Defaults are Unity's.
        internal float mDuration = 5f, mSimSpeed = 1f;
        internal bool mLoop = true, mPrewarm, mPlayOnAwake = true, mSize3D, mRot3D, mUnscaled;
        internal int mMax = 1000;
        internal MinMaxCurve mDelay, mLifetime = 5f, mSpeed = 5f, mSize = 1f, mSizeX = 1f, mSizeY = 1f, mSizeZ = 1f,
            mRot, mRotX, mRotY, mRotZ, mGravity;
        internal MinMaxGradient mColor = Color.white;
        internal ParticleSystemSimulationSpace mSpace;
        internal ParticleSystemScalingMode mScaling = ParticleSystemScalingMode.Local;
        internal bool eOn = true;
        internal MinMaxCurve eRate = 10f, eDist;
        internal Burst[] eBursts = new Burst[0];
        internal bool shOn = true, shMeshColors = true;
        internal ParticleSystemShapeType shType = ParticleSystemShapeType.Cone;
        internal float shAngle = 25f, shArc = 360f, shDonut = 0.2f, shLength = 5f, shRadius = 1f, shThick = 1f, shRandomDir;
        internal ParticleSystemMeshShapeType shMeshType;
        internal Vector3 shPos, shRotation, shScale = Vector3.one;
        internal SkinnedMeshRenderer shSkin;
        internal bool colOn, colDynamic = true; internal MinMaxCurve colBounce = 1f, colDampen, colLoss; internal LayerMask colMask;
        internal int colMaxShapes = 256; internal ParticleSystemCollisionMode colMode; internal ParticleSystemCollisionQuality colQuality;
        internal float colRadius = 1f; internal ParticleSystemCollisionType colType;
        internal bool cloOn; internal MinMaxGradient cloColor = Color.white;
        internal bool fOn; internal ParticleSystemSimulationSpace fSpace; internal MinMaxCurve fX, fY, fZ;
        internal bool ivOn; internal MinMaxCurve ivCurve; internal ParticleSystemInheritVelocityMode ivMode;
        internal bool lvOn, lvBySize = true, lvByVel; internal float lvDampen; internal MinMaxCurve lvDrag, lvLimit = 1f;
        internal bool nOn, nDamping = true; internal float nFreq = 0.5f; internal int nOctaves = 1; internal ParticleSystemNoiseQuality nQuality = ParticleSystemNoiseQuality.High;
        internal MinMaxCurve nScroll, nStrength = 1f;
        internal bool rOn, rSeparate; internal MinMaxCurve rX, rY, rZ = new MinMaxCurve(Mathf.PI / 4f);
        internal bool sOn; internal MinMaxCurve sSize = 1f;
        internal bool tsOn; internal ParticleSystemAnimationType tsAnim; internal int tsCycles = 1, tsX = 1, tsY = 1;
        internal MinMaxCurve tsFrame = 1f, tsStart; internal ParticleSystemAnimationRowMode tsRow;
        internal bool trOn, trDie = true, trInherit = true, trSizeWidth = true; internal MinMaxCurve trLife = 1f, trWidth = 1f;
        internal float trMinVertex = 0.2f, trRatio = 1f; internal ParticleSystemTrailMode trMode; internal ParticleSystemTrailTextureMode trTexture;
        internal bool vOn; internal ParticleSystemSimulationSpace vSpace; internal MinMaxCurve vX, vY, vZ, vOrbX, vOrbY, vOrbZ, vRadial;
        uint seed; bool autoSeed = true;

        // Run-time state; a clone made by Instantiate gets a fresh one (particles are not copied, as in Unity).
        sealed class Sim
        {
            public ParticleSystem owner;
            public readonly List<Particle> list = new List<Particle>();
            public bool playing, emitting, paused, dirty, active, fresh = true;
            public float lastScaled, lastUnscaled, t, acc, distAcc, delayLerp;
            public Vector3 lastPos;
            public System.Random rng;
            public float R() => (float)rng.NextDouble();
        }
        /// <summary>
        /// Every auto-seeded system draws its seed from this one generator, which has a fixed seed,
        /// so a run repeats the same particles. An auto-seeded system is seeded once, when its
        /// run-time state is made, not on each Play; Unity picks a new random seed each time an
        /// auto-seeded system starts playing.
        /// </summary>
        static readonly System.Random seeds = new System.Random(1);
        [NonSerialized] Sim sim;
        Sim S
        {
            get
            {
                if (sim != null && sim.owner == this) return sim;
                sim = new Sim { owner = this, lastScaled = Time.time, lastUnscaled = Time.unscaledTime, lastPos = transform.position };
                Reseed(sim);
                return sim;
            }
        }
        void Reseed(Sim s) { lock (seeds) s.rng = new System.Random(autoSeed ? seeds.Next() : (int)seed); }

        // Unity adds the renderer with the system. The clock starts now; whether it plays is decided on first
        // use (so a clone made by Instantiate decides with its copied settings).
        internal override void OnAdded()
        {
            if (!GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>().auto = true;
            _ = S;
        }

        ParticleSystem Ticked() { Tick(); return this; }
        public MainModule main => new MainModule(Ticked());
        public EmissionModule emission => new EmissionModule(Ticked());
        public ShapeModule shape => new ShapeModule(Ticked());
        public CollisionModule collision => new CollisionModule(Ticked());
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(Ticked());
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(Ticked());
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule(Ticked());
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(Ticked());
        public NoiseModule noise => new NoiseModule(Ticked());
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(Ticked());
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(Ticked());
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(Ticked());
        public TrailModule trails => new TrailModule(Ticked());
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(Ticked());

        public uint randomSeed { get => seed; set { seed = value; if (!autoSeed) Reseed(S); } }
        public bool useAutoRandomSeed { get => autoSeed; set { autoSeed = value; Reseed(S); } }
        public int particleCount { get { Tick(); return sim.list.Count; } }
        public bool isPlaying { get { Tick(); return sim.playing && !sim.paused; } }
        public bool isEmitting { get { Tick(); return sim.emitting && !sim.paused; } }

        IEnumerable<ParticleSystem> Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play(bool withChildren = true) { foreach (var p in Family(withChildren)) { p.Tick(); p.Begin(); } }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var p in Family(withChildren))
            {
                var s = p.S; p.Tick();
                s.emitting = false; s.paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.list.Clear();
                if (s.list.Count == 0) s.playing = false;
            }
        }

        void Begin()
        {
            var s = sim;
            if (!s.active) return;
            if (s.paused) { s.paused = false; return; }
            if (s.playing && s.emitting) return;
            if (!autoSeed) Reseed(s);
            s.playing = s.emitting = true; s.t = 0f; s.acc = 0f; s.distAcc = 0f; s.delayLerp = s.R(); s.lastPos = transform.position;
        }

        public void Emit(int count)
        {
            Tick();
            var none = new EmitParams();
            for (int i = 0; i < count; i++) Spawn(none, 0f, CycleNorm());
        }
        public void Emit(EmitParams emitParams, int count)
        {
            Tick();
            for (int i = 0; i < count; i++) Spawn(emitParams, 0f, CycleNorm());
        }
        public int GetParticles(Particle[] particles)
        {
            Tick();
            int n = Math.Min(particles.Length, sim.list.Count);
            sim.list.CopyTo(0, particles, 0, n);
            return n;
        }
        public void SetParticles(Particle[] particles, int size = -1)
        {
            Tick();
            if (size < 0 || size > particles.Length) size = particles.Length;
            sim.list.Clear();
            for (int i = 0; i < size && i < mMax; i++) sim.list.Add(particles[i]);
            sim.dirty = true;
        }

        float CycleNorm() => mDuration > 0f ? Mathf.Repeat(sim.t - mDelay.Evaluate(0f, sim.delayLerp), mDuration) / mDuration : 0f;

        // Brings the system up to the current time: ages and moves the particles, drops the dead ones,
        // runs the emission module while playing, and ends a non-looping system after its duration.
        // As in Unity, an inactive system is stopped and cleared, and one that becomes active (or is
        // added or instantiated active) starts playing if playOnAwake.
        void Tick()
        {
            var s = S;
            // A new system counts from when it was added; a reactivated one from now.
            bool act = gameObject.activeInHierarchy, restarted = act && !s.active && !s.fresh;
            s.fresh = false;
            if (act != s.active)
            {
                s.active = act;
                if (!act) { s.list.Clear(); s.playing = s.emitting = s.paused = false; }
                else if (mPlayOnAwake) Begin();
            }
            // Time.time runs behind the frame inside fixed steps: the clocks only move forward.
            float now = Mathf.Max(Time.time, s.lastScaled), nowU = Mathf.Max(Time.unscaledTime, s.lastUnscaled);
            float dt = (mUnscaled ? nowU - s.lastUnscaled : now - s.lastScaled) * mSimSpeed;
            s.lastScaled = now; s.lastUnscaled = nowU;
            if (s.paused || restarted || !act || dt < 0f) dt = 0f;
            var pos = transform.position;
            if (dt <= 0f && !s.dirty && pos == s.lastPos) return;
            s.dirty = false;
            // The whole gap since the system was last queried is applied to each particle in one
            // step, so the gravity, force and velocity curves are sampled once per query at the
            // particle's age at that moment; Unity advances particles every frame and samples its
            // curves at each step.
            for (int i = 0; i < s.list.Count; i++) { var p = s.list[i]; Age(ref p, dt); s.list[i] = p; }
            if (s.playing && s.emitting)
            {
                float delay = mDelay.Evaluate(0f, s.delayLerp), t0 = s.t, w0 = t0 - delay;
                s.t += dt;
                float w1 = s.t - delay;
                if (w1 > 0f && eOn) EmitWindow(Mathf.Max(0f, w0), mLoop ? w1 : Mathf.Min(w1, mDuration), w1);
                // Distance emission needs a move made over elapsed time (not a jump before the first update).
                if (eOn && dt > 0f && t0 > 0f && mSpace == ParticleSystemSimulationSpace.World) EmitOverDistance(s.lastPos, pos);
                if (!mLoop && w1 >= mDuration) s.emitting = false;
            }
            s.lastPos = pos;
            s.list.RemoveAll(p => p.remainingLifetime <= 0f);
            if (s.playing && !s.emitting && s.list.Count == 0) s.playing = false;
        }

        // Emits what the emission module gives over [a, b) of emission time; `now` is the current emission time.
        void EmitWindow(float a, float b, float now)
        {
            if (b <= a) return;
            var s = sim;
            float d = Mathf.Max(mDuration, 0.0001f);
            // Particles born before now - (longest lifetime) are already dead: only the tail of a long gap is emitted.
            float g = Mathf.Max(a, now - mLifetime.Max());
            if (g >= b) return;
            int steps = Mathf.Max(1, Mathf.CeilToInt((b - g) / 0.02f));
            float h = (b - g) / steps;
            for (int k = 0; k < steps; k++)
            {
                float x = g + (k + 1) * h;
                s.acc += eRate.Evaluate(Mathf.Repeat(x - h * 0.5f, d) / d, s.R()) * h;
                for (; s.acc >= 1f; s.acc -= 1f) Spawn(default, now - x, Mathf.Repeat(x, d) / d);
            }
            for (int c = Mathf.FloorToInt(g / d), last = mLoop ? Mathf.FloorToInt(b / d) : 0; c <= last; c++)
                foreach (var u in eBursts)
                {
                    float iv = Mathf.Max(u.repeatInterval, 0.001f);
                    int j = Mathf.Max(0, Mathf.CeilToInt((g - c * d - u.time) / iv));
                    for (; u.cycleCount <= 0 || j < u.cycleCount; j++)
                    {
                        float at = u.time + j * iv, te = c * d + at;
                        if (at >= d || te >= b) break;
                        if (te < g) continue;
                        for (int n = s.rng.Next(u.minCount, Math.Max(u.minCount, u.maxCount) + 1); n > 0; n--) Spawn(default, now - te, at / d);
                    }
                }
        }

        void EmitOverDistance(Vector3 from, Vector3 to)
        {
            var s = sim;
            float dist = Vector3.Distance(from, to);
            if (dist <= 0f) return;
            float rate = eDist.Evaluate(CycleNorm(), s.R());
            s.distAcc += rate * dist;
            int n = Mathf.FloorToInt(s.distAcc);
            s.distAcc -= n;
            for (int i = 1; i <= n; i++) Spawn(default, 0f, CycleNorm(), Vector3.Lerp(from, to, (float)i / n) - to);
        }

        void Spawn(EmitParams e, float age, float tn, Vector3 shift = default)
        {
            var s = sim;
            if (s.list.Count >= mMax) return;
            Shape(out var lp, out var ld);
            bool world = mSpace == ParticleSystemSimulationSpace.World;
            var tr = transform;
            var p = new Particle { lerp = s.R() };
            p.position = e.hasPos ? e.pos + (e.applyShapeToPosition ? (world ? tr.rotation * lp : lp) : Vector3.zero)
                : (world ? tr.TransformPoint(lp) + shift : lp);
            p.velocity = e.hasVel ? e.vel : (world ? tr.rotation * ld : ld) * mSpeed.Evaluate(tn, s.R());
            p.startSize3D = e.hasSize3D ? e.size3 : e.hasSize ? Vector3.one * e.size
                : mSize3D ? new Vector3(mSizeX.Evaluate(tn, s.R()), mSizeY.Evaluate(tn, s.R()), mSizeZ.Evaluate(tn, s.R()))
                : Vector3.one * mSize.Evaluate(tn, s.R());
            p.startLifetime = p.remainingLifetime = e.hasLife ? e.life : mLifetime.Evaluate(tn, s.R());
            p.startColor = e.hasColor ? e.color : (Color32)mColor.Evaluate(tn, s.R());
            p.rotation3D = e.hasRot3D ? e.rot3 : mRot3D
                ? new Vector3(mRotX.Evaluate(tn, s.R()), mRotY.Evaluate(tn, s.R()), mRotZ.Evaluate(tn, s.R())) * Mathf.Rad2Deg
                : new Vector3(0f, 0f, mRot.Evaluate(tn, s.R()) * Mathf.Rad2Deg);
            Age(ref p, age);
            if (p.remainingLifetime > 0f) s.list.Add(p);
        }

        // Samples the shape module: a point and a direction in the system's local space.
        void Shape(out Vector3 p, out Vector3 d)
        {
            p = Vector3.zero; d = Vector3.forward;
            if (!shOn) return;
            var s = sim;
            float th = Mathf.Clamp01(shThick), inner = 1f - th, arc = shArc * Mathf.Deg2Rad * s.R();
            var ring = new Vector3(Mathf.Cos(arc), Mathf.Sin(arc), 0f);
            switch (shType)
            {
                case ParticleSystemShapeType.Sphere:
                case ParticleSystemShapeType.Hemisphere:
                    d = RandomUnit();
                    if (shType == ParticleSystemShapeType.Hemisphere && d.z < 0f) d.z = -d.z;
                    p = d * shRadius * Mathf.Pow(Mathf.Lerp(inner * inner * inner, 1f, s.R()), 1f / 3f);
                    break;
                case ParticleSystemShapeType.Cone:
                {
                    float f = Mathf.Sqrt(Mathf.Lerp(inner * inner, 1f, s.R())), ang = shAngle * Mathf.Deg2Rad * f;
                    p = ring * shRadius * f;
                    d = ring * Mathf.Sin(ang) + Vector3.forward * Mathf.Cos(ang);
                    break;
                }
                case ParticleSystemShapeType.Circle:
                    p = ring * shRadius * Mathf.Sqrt(Mathf.Lerp(inner * inner, 1f, s.R()));
                    d = ring;
                    break;
                case ParticleSystemShapeType.Box:
                    p = new Vector3(s.R() - 0.5f, s.R() - 0.5f, s.R() - 0.5f);
                    break;
                case ParticleSystemShapeType.Donut:
                {
                    float b = s.R() * 2f * Mathf.PI;
                    d = ring * Mathf.Cos(b) + Vector3.forward * Mathf.Sin(b);
                    p = ring * shRadius + d * shDonut * Mathf.Sqrt(Mathf.Lerp(inner * inner, 1f, s.R()));
                    break;
                }
                case ParticleSystemShapeType.SingleSidedEdge:
                    p = new Vector3(Mathf.Lerp(-shRadius, shRadius, s.R()), 0f, 0f);
                    d = Vector3.up;
                    break;
                // Points come uniformly from the renderer's bounding box, with directions pointing
                // away from its centre, not from the mesh's vertices, edges or triangles as in
                // Unity; meshShapeType and useMeshColors play no part.
                case ParticleSystemShapeType.SkinnedMeshRenderer:
                    if (!shSkin) break;
                    var bb = shSkin.bounds;
                    var w = bb.center + Vector3.Scale(bb.extents, new Vector3(s.R() * 2f - 1f, s.R() * 2f - 1f, s.R() * 2f - 1f));
                    p = transform.InverseTransformPoint(w);
                    d = transform.InverseTransformDirection(w - bb.center).normalized;
                    if (d == Vector3.zero) d = RandomUnit();
                    return;
            }
            if (shRandomDir > 0f) d = Vector3.Lerp(d, RandomUnit(), Mathf.Clamp01(shRandomDir)).normalized;
            var q = Quaternion.Euler(shRotation);
            p = q * Vector3.Scale(p, shScale) + shPos;
            d = q * d;
        }

        Vector3 RandomUnit()
        {
            var s = sim;
            float z = s.R() * 2f - 1f, a = s.R() * 2f * Mathf.PI, r = Mathf.Sqrt(1f - z * z);
            return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
        }

        // Moves a particle on by dt: its velocity, gravity scaled by gravityModifier, and the constant
        // parts of force and velocity over lifetime.
        void Age(ref Particle p, float dt)
        {
            if (dt <= 0f) return;
            float nt = p.startLifetime > 0f ? Mathf.Clamp01(1f - p.remainingLifetime / p.startLifetime) : 0f;
            var acc = ToSim(Physics.gravity * mGravity.Evaluate(nt, p.lerp), ParticleSystemSimulationSpace.World);
            if (fOn) acc += ToSim(new Vector3(fX.Evaluate(nt, p.lerp), fY.Evaluate(nt, p.lerp), fZ.Evaluate(nt, p.lerp)), fSpace);
            var extra = vOn ? ToSim(new Vector3(vX.Evaluate(nt, p.lerp), vY.Evaluate(nt, p.lerp), vZ.Evaluate(nt, p.lerp)), vSpace) : Vector3.zero;
            p.position += (p.velocity + extra) * dt + acc * (0.5f * dt * dt);
            p.velocity += acc * dt;
            p.remainingLifetime -= dt;
        }

        Vector3 ToSim(Vector3 v, ParticleSystemSimulationSpace space)
        {
            if (space == mSpace) return v;
            return mSpace == ParticleSystemSimulationSpace.World ? transform.rotation * v : Quaternion.Inverse(transform.rotation) * v;
        }

        public struct Particle
        {
            internal float lerp;
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public Vector3 startSize3D { get; set; }
            public float startSize { get => startSize3D.x; set => startSize3D = new Vector3(value, value, value); }
            public Color32 startColor { get; set; }
            public Vector3 rotation3D { get; set; }
            public float GetCurrentSize(ParticleSystem system)
            {
                if (system == null || !system.sOn) return startSize;
                float nt = startLifetime > 0f ? Mathf.Clamp01(1f - remainingLifetime / startLifetime) : 0f;
                return startSize * system.sSize.Evaluate(nt, lerp);
            }
        }

        public struct EmitParams
        {
            internal Vector3 pos, vel, size3, rot3; internal float size, life; internal Color32 color;
            internal bool hasPos, hasVel, hasSize, hasSize3D, hasRot3D, hasLife, hasColor;
            public bool applyShapeToPosition { get; set; }
            public Vector3 position { get => pos; set { pos = value; hasPos = true; } }
            public Vector3 velocity { get => vel; set { vel = value; hasVel = true; } }
            public float startSize { get => size; set { size = value; hasSize = true; } }
            public float startLifetime { get => life; set { life = value; hasLife = true; } }
            public Color32 startColor { get => color; set { color = value; hasColor = true; } }
            public Vector3 rotation3D { get => rot3; set { rot3 = value; hasRot3D = true; } }
        }

        public struct Burst
        {
            internal float time, repeatInterval; internal short minCount, maxCount; internal int cycleCount;
            public Burst(float _time, short _count) : this(_time, _count, _count, 1, 0.01f) { }
            public Burst(float _time, short _minCount, short _maxCount, int _cycleCount, float _repeatInterval)
            {
                time = _time; minCount = _minCount; maxCount = _maxCount; cycleCount = _cycleCount; repeatInterval = _repeatInterval;
            }
        }

        public struct MinMaxCurve
        {
            ParticleSystemCurveMode m_Mode;
            float m_Min, m_Max, m_Multiplier;
            AnimationCurve m_CurveMin, m_CurveMax;
            public MinMaxCurve(float constant) : this() { m_Max = constant; }
            public MinMaxCurve(float min, float max) : this() { m_Mode = ParticleSystemCurveMode.TwoConstants; m_Min = min; m_Max = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                m_Mode = ParticleSystemCurveMode.Curve; m_Multiplier = multiplier; m_CurveMax = curve;
            }
            public ParticleSystemCurveMode mode => m_Mode;
            public float constant => m_Max;
            internal float multiplier
            {
                get => m_Mode == ParticleSystemCurveMode.Curve || m_Mode == ParticleSystemCurveMode.TwoCurves ? m_Multiplier : m_Max;
                set { if (m_Mode == ParticleSystemCurveMode.Curve || m_Mode == ParticleSystemCurveMode.TwoCurves) m_Multiplier = value; else m_Max = value; }
            }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public float Evaluate(float time, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(m_Min, m_Max, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return At(m_CurveMax, time) * m_Multiplier;
                    case ParticleSystemCurveMode.TwoCurves: return Mathf.Lerp(At(m_CurveMin, time), At(m_CurveMax, time), lerpFactor) * m_Multiplier;
                    default: return m_Max;
                }
            }
            static float At(AnimationCurve c, float t) => c == null ? 0f : c.Evaluate(t);
            // Largest value the curve reaches over normalized time 0..1 (curves sampled at 1/16 steps).
            internal float Max()
            {
                if (m_Mode == ParticleSystemCurveMode.Constant) return m_Max;
                if (m_Mode == ParticleSystemCurveMode.TwoConstants) return Mathf.Max(m_Min, m_Max);
                float best = 0f;
                for (int i = 0; i <= 16; i++)
                    best = Mathf.Max(best, Mathf.Max(At(m_CurveMin, i / 16f), At(m_CurveMax, i / 16f)) * m_Multiplier);
                return best;
            }
        }

        public struct MinMaxGradient
        {
            int m_Mode; // 0 colour, 1 two colours, 2 gradient
            Color m_Min, m_Max;
            Gradient m_Gradient;
            public MinMaxGradient(Color color) : this() { m_Max = color; }
            public MinMaxGradient(Color min, Color max) : this() { m_Mode = 1; m_Min = min; m_Max = max; }
            public MinMaxGradient(Gradient gradient) : this() { m_Mode = 2; m_Gradient = gradient; }
            public Gradient gradient => m_Gradient;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
            public Color Evaluate(float time, float lerpFactor) => m_Mode == 1 ? Color.Lerp(m_Min, m_Max, lerpFactor)
                : m_Mode == 2 ? (m_Gradient != null ? m_Gradient.Evaluate(time) : Color.white) : m_Max;
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) => s = system;
            public float duration { get => s.mDuration; set => s.mDuration = value; }
            public bool loop { get => s.mLoop; set => s.mLoop = value; }
            /// <summary>
            /// Only stored: Begin starts an empty system, whereas Unity starts a looping system
            /// with prewarm on as though one full cycle had already run.
            /// </summary>
            public bool prewarm { get => s.mPrewarm; set => s.mPrewarm = value; }
            public bool playOnAwake { get => s.mPlayOnAwake; set => s.mPlayOnAwake = value; }
            public int maxParticles { get => s.mMax; set => s.mMax = Math.Max(0, value); }
            public MinMaxCurve startDelay { get => s.mDelay; set => s.mDelay = value; }
            public MinMaxCurve startLifetime { get => s.mLifetime; set => s.mLifetime = value; }
            public MinMaxCurve startSpeed { get => s.mSpeed; set => s.mSpeed = value; }
            public MinMaxCurve startSize { get => s.mSize; set => s.mSize = value; }
            public bool startSize3D { get => s.mSize3D; set => s.mSize3D = value; }
            public MinMaxCurve startSizeX { get => s.mSizeX; set => s.mSizeX = value; }
            public MinMaxCurve startSizeY { get => s.mSizeY; set => s.mSizeY = value; }
            public MinMaxCurve startSizeZ { get => s.mSizeZ; set => s.mSizeZ = value; }
            public MinMaxCurve startRotation { get => s.mRot; set => s.mRot = value; }
            public bool startRotation3D { get => s.mRot3D; set => s.mRot3D = value; }
            public MinMaxCurve startRotationX { get => s.mRotX; set => s.mRotX = value; }
            public MinMaxCurve startRotationY { get => s.mRotY; set => s.mRotY = value; }
            public MinMaxCurve startRotationZ { get => s.mRotZ; set => s.mRotZ = value; }
            public MinMaxGradient startColor { get => s.mColor; set => s.mColor = value; }
            public MinMaxCurve gravityModifier { get => s.mGravity; set => s.mGravity = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.mSpace; set => s.mSpace = value; }
            public float simulationSpeed { get => s.mSimSpeed; set => s.mSimSpeed = value; }
            public ParticleSystemScalingMode scalingMode { get => s.mScaling; set => s.mScaling = value; }
            public bool useUnscaledTime { get => s.mUnscaled; set => s.mUnscaled = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.eOn; set => s.eOn = value; }
            public MinMaxCurve rateOverTime { get => s.eRate; set => s.eRate = value; }
            public float rateOverTimeMultiplier { get => s.eRate.multiplier; set => s.eRate.multiplier = value; }
            public MinMaxCurve rateOverDistance { get => s.eDist; set => s.eDist = value; }
            public int burstCount => s.eBursts.Length;
            public int GetBursts(Burst[] bursts)
            {
                int n = Math.Min(bursts.Length, s.eBursts.Length);
                Array.Copy(s.eBursts, bursts, n);
                return n;
            }
            public void SetBursts(Burst[] bursts) => s.eBursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.shOn; set => s.shOn = value; }
            public ParticleSystemShapeType shapeType { get => s.shType; set => s.shType = value; }
            public float angle { get => s.shAngle; set => s.shAngle = value; }
            public float arc { get => s.shArc; set => s.shArc = value; }
            public float donutRadius { get => s.shDonut; set => s.shDonut = value; }
            public float length { get => s.shLength; set => s.shLength = value; }
            public float radius { get => s.shRadius; set => s.shRadius = value; }
            public float radiusThickness { get => s.shThick; set => s.shThick = value; }
            public float randomDirectionAmount { get => s.shRandomDir; set => s.shRandomDir = value; }
            public Vector3 position { get => s.shPos; set => s.shPos = value; }
            public Vector3 rotation { get => s.shRotation; set => s.shRotation = value; }
            public Vector3 scale { get => s.shScale; set => s.shScale = value; }
            public ParticleSystemMeshShapeType meshShapeType { get => s.shMeshType; set => s.shMeshType = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => s.shSkin; set => s.shSkin = value; }
            public bool useMeshColors { get => s.shMeshColors; set => s.shMeshColors = value; }
        }

        /// <summary>
        /// Settings only: particles here pass through colliders and never bounce, lose lifetime or
        /// die on contact, as they would in Unity with this module enabled.
        /// </summary>
        public struct CollisionModule
        {
            readonly ParticleSystem s;
            internal CollisionModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.colOn; set => s.colOn = value; }
            public MinMaxCurve bounce { get => s.colBounce; set => s.colBounce = value; }
            public MinMaxCurve dampen { get => s.colDampen; set => s.colDampen = value; }
            public MinMaxCurve lifetimeLoss { get => s.colLoss; set => s.colLoss = value; }
            public LayerMask collidesWith { get => s.colMask; set => s.colMask = value; }
            public bool enableDynamicColliders { get => s.colDynamic; set => s.colDynamic = value; }
            public int maxCollisionShapes { get => s.colMaxShapes; set => s.colMaxShapes = value; }
            public ParticleSystemCollisionMode mode { get => s.colMode; set => s.colMode = value; }
            public ParticleSystemCollisionQuality quality { get => s.colQuality; set => s.colQuality = value; }
            public float radiusScale { get => s.colRadius; set => s.colRadius = value; }
            public ParticleSystemCollisionType type { get => s.colType; set => s.colType = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.cloOn; set => s.cloOn = value; }
            public MinMaxGradient color { get => s.cloColor; set => s.cloColor = value; }
        }

        public struct ForceOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ForceOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.fOn; set => s.fOn = value; }
            public ParticleSystemSimulationSpace space { get => s.fSpace; set => s.fSpace = value; }
            public MinMaxCurve x { get => s.fX; set => s.fX = value; }
            public MinMaxCurve y { get => s.fY; set => s.fY = value; }
            public MinMaxCurve z { get => s.fZ; set => s.fZ = value; }
        }

        /// <summary>
        /// Settings only: Spawn never adds the emitter's movement to a new particle's velocity, as
        /// Unity does for a world-space system with this module enabled.
        /// </summary>
        public struct InheritVelocityModule
        {
            readonly ParticleSystem s;
            internal InheritVelocityModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.ivOn; set => s.ivOn = value; }
            public MinMaxCurve curve { get => s.ivCurve; set => s.ivCurve = value; }
            public ParticleSystemInheritVelocityMode mode { get => s.ivMode; set => s.ivMode = value; }
        }

        /// <summary>
        /// Settings only: Age applies no speed limit, dampening or drag here, unlike Unity with
        /// this module enabled.
        /// </summary>
        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.lvOn; set => s.lvOn = value; }
            public float dampen { get => s.lvDampen; set => s.lvDampen = value; }
            public MinMaxCurve drag { get => s.lvDrag; set => s.lvDrag = value; }
            public MinMaxCurve limit { get => s.lvLimit; set => s.lvLimit = value; }
            public bool multiplyDragByParticleSize { get => s.lvBySize; set => s.lvBySize = value; }
            public bool multiplyDragByParticleVelocity { get => s.lvByVel; set => s.lvByVel = value; }
        }

        /// <summary>
        /// Settings only: particles get no turbulence here, unlike Unity with this module enabled.
        /// </summary>
        public struct NoiseModule
        {
            readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.nOn; set => s.nOn = value; }
            public bool damping { get => s.nDamping; set => s.nDamping = value; }
            public float frequency { get => s.nFreq; set => s.nFreq = value; }
            public int octaveCount { get => s.nOctaves; set => s.nOctaves = value; }
            public ParticleSystemNoiseQuality quality { get => s.nQuality; set => s.nQuality = value; }
            public MinMaxCurve scrollSpeed { get => s.nScroll; set => s.nScroll = value; }
            public MinMaxCurve strength { get => s.nStrength; set => s.nStrength = value; }
        }

        /// <summary>
        /// Settings only: a particle keeps the rotation3D it was spawned with, whereas Unity turns
        /// it at this angular velocity while the module is enabled.
        /// </summary>
        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal RotationOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.rOn; set => s.rOn = value; }
            public bool separateAxes { get => s.rSeparate; set => s.rSeparate = value; }
            public MinMaxCurve x { get => s.rX; set => s.rX = value; }
            public MinMaxCurve y { get => s.rY; set => s.rY = value; }
            public MinMaxCurve z { get => s.rZ; set => s.rZ = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.sOn; set => s.sOn = value; }
            public MinMaxCurve size { get => s.sSize; set => s.sSize = value; }
        }

        public struct TextureSheetAnimationModule
        {
            readonly ParticleSystem s;
            internal TextureSheetAnimationModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.tsOn; set => s.tsOn = value; }
            public ParticleSystemAnimationType animation { get => s.tsAnim; set => s.tsAnim = value; }
            public int cycleCount { get => s.tsCycles; set => s.tsCycles = value; }
            public MinMaxCurve frameOverTime { get => s.tsFrame; set => s.tsFrame = value; }
            public int numTilesX { get => s.tsX; set => s.tsX = value; }
            public int numTilesY { get => s.tsY; set => s.tsY = value; }
            public ParticleSystemAnimationRowMode rowMode { get => s.tsRow; set => s.tsRow = value; }
            public MinMaxCurve startFrame { get => s.tsStart; set => s.tsStart = value; }
        }

        public struct TrailModule
        {
            readonly ParticleSystem s;
            internal TrailModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.trOn; set => s.trOn = value; }
            public bool dieWithParticles { get => s.trDie; set => s.trDie = value; }
            public bool inheritParticleColor { get => s.trInherit; set => s.trInherit = value; }
            public bool sizeAffectsWidth { get => s.trSizeWidth; set => s.trSizeWidth = value; }
            public MinMaxCurve lifetime { get => s.trLife; set => s.trLife = value; }
            public float minVertexDistance { get => s.trMinVertex; set => s.trMinVertex = value; }
            public ParticleSystemTrailMode mode { get => s.trMode; set => s.trMode = value; }
            public float ratio { get => s.trRatio; set => s.trRatio = value; }
            public ParticleSystemTrailTextureMode textureMode { get => s.trTexture; set => s.trTexture = value; }
            public MinMaxCurve widthOverTrail { get => s.trWidth; set => s.trWidth = value; }
        }

        /// <summary>
        /// Age adds only the x, y and z curves as extra linear velocity; the orbital and radial
        /// settings have no effect here, unlike Unity, which turns particles around the system's
        /// centre and pushes them away from it.
        /// </summary>
        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.vOn; set => s.vOn = value; }
            public ParticleSystemSimulationSpace space { get => s.vSpace; set => s.vSpace = value; }
            public MinMaxCurve x { get => s.vX; set => s.vX = value; }
            public MinMaxCurve y { get => s.vY; set => s.vY = value; }
            public MinMaxCurve z { get => s.vZ; set => s.vZ = value; }
            public MinMaxCurve orbitalX { get => s.vOrbX; set => s.vOrbX = value; }
            public MinMaxCurve orbitalY { get => s.vOrbY; set => s.vOrbY = value; }
            public MinMaxCurve orbitalZ { get => s.vOrbZ; set => s.vOrbZ = value; }
            public MinMaxCurve radial { get => s.vRadial; set => s.vRadial = value; }
        }
    }
}
