// Stand-in for the Unity engine's ParticleSystem (see README.md): modules keep their values (struct modules write through
// to their system), Play/Stop are state, and particleCount counts what emission made while emitting, over each
// particle's start lifetime. Nothing is drawn; particles are only counted.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Every enabled system is stepped from the engine frame loop, and particleCount is the length
    /// of a list of death times. Emission adds whole particles from the pending fraction, each
    /// stamped with clock plus a start lifetime, and Advance drops the entries whose time has
    /// passed. Shape, colour-over-lifetime, custom-data and inherit-velocity values, and the main
    /// module's speed, size, colour, gravity, space and scaling values, are only stored; nothing in
    /// the simulation reads them.
    /// </summary>
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCustomData { Custom1 = 0, Custom2 = 1 }
    public enum ParticleSystemCustomDataMode { Disabled = 0, Vector = 1, Color = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }

    public enum ParticleSystemShapeType
    {
        Sphere = 0, SphereShell = 1, Hemisphere = 2, HemisphereShell = 3, Cone = 4, Box = 5, Mesh = 6, ConeShell = 7,
        ConeVolume = 8, ConeVolumeShell = 9, Circle = 10, CircleEdge = 11, SingleSidedEdge = 12, MeshRenderer = 13,
        SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20,
    }

    // All module values and the run state of one system (an engine class, so Instantiate deep-copies it).
    internal sealed class ParticleSystemData
    {
        // main
        internal float duration = 5f;
        internal bool loop = true;
        internal ParticleSystem.MinMaxCurve startLifetime = 5f;
        internal ParticleSystem.MinMaxCurve startSpeed = 5f;
        internal ParticleSystem.MinMaxCurve startSize = 1f;
        internal ParticleSystem.MinMaxGradient startColor = Color.white;
        internal ParticleSystem.MinMaxCurve gravityModifier = 0f;
        internal ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
        internal ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        internal bool playOnAwake = true;
        internal int maxParticles = 1000;
        // emission
        internal bool emissionEnabled = true;
        internal ParticleSystem.MinMaxCurve rateOverTime = 10f;
        internal ParticleSystem.MinMaxCurve rateOverDistance = 0f;
        internal ParticleSystem.Burst[] bursts = Array.Empty<ParticleSystem.Burst>();
        // shape
        internal bool shapeEnabled = true;
        internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        internal float angle = 25f;
        internal float radius = 1f;
        internal Vector3 shapePosition;
        internal Vector3 shapeRotation;
        internal Mesh shapeMesh;
        internal MeshRenderer shapeMeshRenderer;
        internal SkinnedMeshRenderer shapeSkinnedMeshRenderer;
        // colour over lifetime
        internal bool colorOverLifetimeEnabled;
        internal ParticleSystem.MinMaxGradient colorOverLifetime = Color.white;
        // custom data
        internal bool customDataEnabled;
        internal ParticleSystemCustomDataMode[] customModes = new ParticleSystemCustomDataMode[2];
        internal int[] customComponentCounts = { 4, 4 };
        internal ParticleSystem.MinMaxCurve[] customVectors = new ParticleSystem.MinMaxCurve[8];
        internal ParticleSystem.MinMaxGradient[] customColors = { Color.white, Color.white };
        // inherit velocity
        internal bool inheritVelocityEnabled;

        // run state
        internal bool playing;       // simulating (emitting, or letting the last particles die)
        internal bool emitting;
        internal bool paused;
        internal float time;         // position in the duration
        internal double clock;       // total simulated time
        internal float pending;      // fractional particles not yet emitted
        internal List<double> deaths = new();
        internal int[] burstCycles = Array.Empty<int>();
        internal bool hasLastPosition;
        internal Vector3 lastPosition;

        internal void ResetRun()
        {
            playing = emitting = paused = false;
            time = 0f;
            pending = 0f;
            deaths.Clear();
            burstCycles = new int[bursts.Length];
            hasLastPosition = false;
        }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private static readonly List<ParticleSystem> s_live = new();
        private static bool s_hooked;

        internal ParticleSystemData m_data = new();
        internal System.Random m_random;

        // ---- modules ----

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public CustomDataModule customData => new CustomDataModule(this);
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule(this);

        // ---- state ----

        public bool isEmitting => m_data.playing && !m_data.paused && m_data.emitting;
        public int particleCount => m_data.deaths.Count;

        internal override void AfterClone(Object source)
        {
            m_data.ResetRun();
            m_random = null;
        }

        private void OnEnable()
        {
            Hook();
            if (!s_live.Contains(this)) s_live.Add(this);
            if (m_data.playOnAwake && !m_data.playing) PlaySelf();
        }

        private void OnDisable()
        {
            s_live.Remove(this);
            m_data.ResetRun();
        }

        internal override void OnEngineDestroyed() => s_live.Remove(this);

        private static void Hook()
        {
            if (s_hooked) return;
            s_hooked = true;
            EngineLoop.FrameStep += dt =>
            {
                foreach (ParticleSystem ps in s_live.ToArray())
                {
                    if (!ps || ps.gameObject == null || !ps.gameObject.activeInHierarchy || ps.gameObject.IsPrefabAsset) continue;
                    ps.Advance(dt);
                }
            };
        }

        private IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren || gameObject == null) { yield return this; yield break; }
            foreach (ParticleSystem ps in gameObject.GetComponentsInChildren<ParticleSystem>(true)) yield return ps;
        }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) ps.PlaySelf();
        }

        private void PlaySelf()
        {
            ParticleSystemData d = m_data;
            if (d.paused) { d.paused = false; d.playing = true; return; }
            if (d.playing && d.emitting) return;
            if (!d.playing)
            {
                d.time = 0f;
                d.pending = 0f;
                d.burstCycles = new int[d.bursts.Length];
            }
            d.playing = true;
            d.emitting = true;
            d.hasLastPosition = false;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ParticleSystemData d = ps.m_data;
                d.emitting = false;
                d.paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) d.deaths.Clear();
                d.playing = d.deaths.Count > 0;
                d.time = 0f;
                d.pending = 0f;
            }
        }

        // Fast-forwards the system by t seconds (in fixed steps) and leaves it paused, as the engine does.
        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);

        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ParticleSystemData d = ps.m_data;
                if (restart)
                {
                    d.ResetRun();
                    d.clock = 0d;
                }
                if (!d.playing || restart)
                {
                    d.playing = true;
                    d.emitting = true;
                }
                d.paused = false;
                float step = fixedTimeStep ? Math.Max(0.001f, Time.fixedDeltaTime) : Math.Max(0.001f, t);
                float left = Math.Max(0f, t);
                while (left > 1e-6f)
                {
                    float dt = Math.Min(step, left);
                    ps.Advance(dt, ignoreMovement: true);
                    left -= dt;
                }
                if (d.playing) d.paused = true;
            }
        }

        private float Rand()
        {
            if (m_random == null)
                m_random = new System.Random(GetInstanceID());
            return (float)m_random.NextDouble();
        }

        internal void Advance(float dt, bool ignoreMovement = false)
        {
            ParticleSystemData d = m_data;
            if (!d.playing || d.paused || dt <= 0f) return;
            d.clock += dt;
            d.deaths.RemoveAll(x => x <= d.clock + 1e-9);

            Vector3 pos = transform != null ? transform.position : Vector3.zero;
            float moved = d.hasLastPosition && !ignoreMovement ? Vector3.Distance(pos, d.lastPosition) : 0f;
            d.lastPosition = pos;
            d.hasLastPosition = true;

            if (d.emitting)
            {
                float duration = Math.Max(0.0001f, d.duration);
                float t0 = d.time, t1 = d.time + dt;
                bool ends = !d.loop && t1 >= duration;
                if (ends) t1 = duration;
                if (d.emissionEnabled)
                {
                    float span = Math.Max(0f, t1 - t0);
                    float lerp = Rand();
                    d.pending += Math.Max(0f, d.rateOverTime.Evaluate(t0 / duration, lerp)) * span;
                    d.pending += Math.Max(0f, d.rateOverDistance.Evaluate(t0 / duration, lerp)) * moved;
                    FireBursts(d, t0, t1, duration);
                }
                int n = (int)Math.Floor(d.pending);
                d.pending -= n;
                for (int i = 0; i < n && d.deaths.Count < d.maxParticles; i++)
                    d.deaths.Add(d.clock + Math.Max(0f, d.startLifetime.Evaluate(t0 / duration, Rand())));
                if (ends)
                {
                    d.time = duration;
                    d.emitting = false;
                }
                else if (t1 >= duration)
                {
                    d.time = t1 - duration * (float)Math.Floor(t1 / duration);
                    d.burstCycles = new int[d.bursts.Length];
                }
                else d.time = t1;
            }
            if (!d.emitting && d.deaths.Count == 0) d.playing = false;
        }

        private void FireBursts(ParticleSystemData d, float t0, float t1, float duration)
        {
            if (d.burstCycles.Length != d.bursts.Length) d.burstCycles = new int[d.bursts.Length];
            for (int i = 0; i < d.bursts.Length; i++)
            {
                Burst b = d.bursts[i];
                while (true)
                {
                    int k = d.burstCycles[i];
                    if (b.cycleCount > 0 && k >= b.cycleCount) break;
                    float at = b.time + k * Math.Max(0.0001f, b.repeatInterval);
                    if (at >= duration || at >= t1) break;
                    d.burstCycles[i] = k + 1;
                    if (at < t0 - 1e-6f) continue;
                    if (b.probability < 1f && Rand() > b.probability) continue;
                    d.pending += Math.Max(0f, (float)Math.Round(b.count.Evaluate(0f, Rand())));
                    if (b.cycleCount == 1) break;
                }
            }
        }

        // ---- value types ----

        public struct MinMaxCurve
        {
            private ParticleSystemCurveMode m_Mode;
            private float m_CurveMultiplier;
            private float m_ConstantMin;
            private float m_ConstantMax;

            public MinMaxCurve(float constant)
            {
                m_Mode = ParticleSystemCurveMode.Constant;
                m_CurveMultiplier = 0f;
                m_ConstantMin = 0f;
                m_ConstantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                m_Mode = ParticleSystemCurveMode.TwoConstants;
                m_CurveMultiplier = 0f;
                m_ConstantMin = min;
                m_ConstantMax = max;
            }

            public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
            public float constant { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float constantMin { get => m_ConstantMin; set => m_ConstantMin = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }

            // The engine's "multiplier": the (max) constant in constant modes, the curve multiplier otherwise.
            internal float Multiplier
            {
                get => m_Mode == ParticleSystemCurveMode.Constant || m_Mode == ParticleSystemCurveMode.TwoConstants ? m_ConstantMax : m_CurveMultiplier;
                set
                {
                    if (m_Mode == ParticleSystemCurveMode.Constant || m_Mode == ParticleSystemCurveMode.TwoConstants) m_ConstantMax = value;
                    else m_CurveMultiplier = value;
                }
            }

            /// <summary>
            /// Curve modes return only the stored multiplier here, whatever the time, because this
            /// stub keeps no curves. Unity evaluates the curve at that time and scales it by the
            /// multiplier.
            /// </summary>
            public float Evaluate(float time, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case ParticleSystemCurveMode.Constant: return m_ConstantMax;
                    case ParticleSystemCurveMode.TwoConstants: return m_ConstantMin + (m_ConstantMax - m_ConstantMin) * lerpFactor;
                    default: return m_CurveMultiplier;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            public override string ToString() => m_Mode == ParticleSystemCurveMode.TwoConstants ? $"{m_ConstantMin}..{m_ConstantMax}" : Multiplier.ToString();
        }

        public struct MinMaxGradient
        {
            private Color m_ColorMax;

            public MinMaxGradient(Color color)
            {
                m_ColorMax = color;
            }

            /// <summary>
            /// This stub drops the min colour, so only the max colour is kept. Unity keeps both
            /// colours for its two-colour modes.
            /// </summary>
            public MinMaxGradient(Color min, Color max)
            {
                m_ColorMax = max;
            }

            public Color color { get => m_ColorMax; set => m_ColorMax = value; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Burst
        {
            private float m_Time;
            private MinMaxCurve m_Count;
            private int m_RepeatCount;
            private float m_RepeatInterval;
            private float m_InvProbability;

            public Burst(float _time, short _count) : this(_time, new MinMaxCurve(_count), 1, 0.01f) { }

            public Burst(float _time, MinMaxCurve _count, int _cycleCount, float _repeatInterval)
            {
                m_Time = _time;
                m_Count = _count;
                m_RepeatCount = _cycleCount - 1;
                m_RepeatInterval = _repeatInterval;
                m_InvProbability = 0f;
            }

            public float time { get => m_Time; set => m_Time = value; }
            public MinMaxCurve count { get => m_Count; set => m_Count = value; }
            public int cycleCount { get => m_RepeatCount + 1; set => m_RepeatCount = value - 1; }
            public float repeatInterval { get => m_RepeatInterval; set => m_RepeatInterval = value; }
            public float probability { get => 1f - m_InvProbability; set => m_InvProbability = 1f - Math.Clamp(value, 0f, 1f); }
        }

        // ---- modules (structs that write through to their system) ----

        public struct MainModule
        {
            internal ParticleSystem m_ParticleSystem;
            internal MainModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }
            private ParticleSystemData D => m_ParticleSystem.m_data;

            public bool loop { get => D.loop; set => D.loop = value; }
            public MinMaxCurve startLifetime { get => D.startLifetime; set => D.startLifetime = value; }
            public float startLifetimeMultiplier { get => D.startLifetime.Multiplier; set => D.startLifetime.Multiplier = value; }
            public MinMaxCurve startSpeed { get => D.startSpeed; set => D.startSpeed = value; }
            public float startSpeedMultiplier { get => D.startSpeed.Multiplier; set => D.startSpeed.Multiplier = value; }
            public MinMaxCurve startSize { get => D.startSize; set => D.startSize = value; }
            public float startSizeMultiplier { get => D.startSize.Multiplier; set => D.startSize.Multiplier = value; }
            public MinMaxGradient startColor { get => D.startColor; set => D.startColor = value; }
            public MinMaxCurve gravityModifier { get => D.gravityModifier; set => D.gravityModifier = value; }
            public float gravityModifierMultiplier { get => D.gravityModifier.Multiplier; set => D.gravityModifier.Multiplier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => D.simulationSpace; set => D.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => D.scalingMode; set => D.scalingMode = value; }
            public bool playOnAwake { get => D.playOnAwake; set => D.playOnAwake = value; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem m_ParticleSystem;
            internal EmissionModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }
            private ParticleSystemData D => m_ParticleSystem.m_data;

            public bool enabled { get => D.emissionEnabled; set => D.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => D.rateOverTime; set => D.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => D.rateOverDistance; set => D.rateOverDistance = value; }

            public void SetBursts(Burst[] bursts) => SetBursts(bursts, bursts?.Length ?? 0);

            public void SetBursts(Burst[] bursts, int size)
            {
                var copy = new Burst[Math.Max(0, Math.Min(size, bursts?.Length ?? 0))];
                if (copy.Length > 0) Array.Copy(bursts, copy, copy.Length);
                D.bursts = copy;
                D.burstCycles = new int[copy.Length];
            }
        }

        public struct ShapeModule
        {
            internal ParticleSystem m_ParticleSystem;
            internal ShapeModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }
            private ParticleSystemData D => m_ParticleSystem.m_data;

            public bool enabled { get => D.shapeEnabled; set => D.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => D.shapeType; set => D.shapeType = value; }
            public float angle { get => D.angle; set => D.angle = value; }
            public float radius { get => D.radius; set => D.radius = value; }
            public Vector3 position { get => D.shapePosition; set => D.shapePosition = value; }
            public Vector3 rotation { get => D.shapeRotation; set => D.shapeRotation = value; }
            public Mesh mesh { get => D.shapeMesh; set => D.shapeMesh = value; }
            public MeshRenderer meshRenderer { get => D.shapeMeshRenderer; set => D.shapeMeshRenderer = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => D.shapeSkinnedMeshRenderer; set => D.shapeSkinnedMeshRenderer = value; }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem m_ParticleSystem;
            internal ColorOverLifetimeModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }
            private ParticleSystemData D => m_ParticleSystem.m_data;

            public bool enabled { get => D.colorOverLifetimeEnabled; set => D.colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => D.colorOverLifetime; set => D.colorOverLifetime = value; }
        }

        public struct CustomDataModule
        {
            internal ParticleSystem m_ParticleSystem;
            internal CustomDataModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }
            private ParticleSystemData D => m_ParticleSystem.m_data;

            public bool enabled { get => D.customDataEnabled; set => D.customDataEnabled = value; }

            public void SetMode(ParticleSystemCustomData stream, ParticleSystemCustomDataMode mode) => D.customModes[(int)stream] = mode;
            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => D.customModes[(int)stream];

            public void SetVectorComponentCount(ParticleSystemCustomData stream, int count) =>
                D.customComponentCounts[(int)stream] = Math.Clamp(count, 0, 4);
            public int GetVectorComponentCount(ParticleSystemCustomData stream) => D.customComponentCounts[(int)stream];

            public void SetVector(ParticleSystemCustomData stream, int component, MinMaxCurve curve) =>
                D.customVectors[(int)stream * 4 + Math.Clamp(component, 0, 3)] = curve;
            public MinMaxCurve GetVector(ParticleSystemCustomData stream, int component) =>
                D.customVectors[(int)stream * 4 + Math.Clamp(component, 0, 3)];

            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient) => D.customColors[(int)stream] = gradient;
            public MinMaxGradient GetColor(ParticleSystemCustomData stream) => D.customColors[(int)stream];
        }

        public struct InheritVelocityModule
        {
            internal ParticleSystem m_ParticleSystem;
            internal InheritVelocityModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }
            private ParticleSystemData D => m_ParticleSystem.m_data;

            public bool enabled { get => D.inheritVelocityEnabled; set => D.inheritVelocityEnabled = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        internal ParticleSystemRenderMode m_renderMode = ParticleSystemRenderMode.Billboard;
        internal ParticleSystemRenderSpace m_alignment = ParticleSystemRenderSpace.View;
        internal float m_lengthScale = 2f;
        internal float m_velocityScale;
        internal float m_cameraVelocityScale;

        public ParticleSystemRenderMode renderMode { get => m_renderMode; set => m_renderMode = value; }
        public ParticleSystemRenderSpace alignment { get => m_alignment; set => m_alignment = value; }
        public float lengthScale { get => m_lengthScale; set => m_lengthScale = value; }
        public float velocityScale { get => m_velocityScale; set => m_velocityScale = value; }
        public float cameraVelocityScale { get => m_cameraVelocityScale; set => m_cameraVelocityScale = value; }

        internal override Mesh BoundsMesh => null;
    }
}
