// Stand-in for UnityEngine.ParticleSystem, its modules, MinMaxCurve/MinMaxGradient/Burst and
// ParticleSystemRenderer (the engine is not available here). Nothing is simulated: the modules are views that
// write through to the system (as `var main = ps.main; main.loop = false;` expects), Play/Stop/Emit keep
// the playing state.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            // The multiplier the engine's *Multiplier properties read and scale.
            internal float Scale => mode switch { ParticleSystemCurveMode.Constant => constant, ParticleSystemCurveMode.TwoConstants => constantMax, _ => curveMultiplier };
            internal MinMaxCurve Scaled(float m)
            {
                var c = this; float old = Scale, k = old != 0f ? m / old : 0f;
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: c.constant = m; break;
                    case ParticleSystemCurveMode.TwoConstants: if (old != 0f) c.constantMin *= k; else c.constantMin = m; c.constantMax = m; break;
                    default: c.curveMultiplier = m; break;
                }
                return c;
            }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public Burst(float time, short count) : this() { this.time = time; this.count = count; }
        }

        // --- the settings, kept on the system so each module view writes through ---
        float _duration = 5f;
        MinMaxCurve _gravityCurve = 0f, _startDelayCurve = 0f, _lifetimeCurve = 5f, _sizeCurve = 1f, _speedCurve = 5f;
        bool _loop = true, _playOnAwake = true, _prewarm;
        int _maxParticles = 1000;
        ParticleSystemSimulationSpace _space;
        MinMaxGradient _startColor = Color.white;
        bool _emissionEnabled = true;
        MinMaxCurve _rateOverTime = 10f, _rateOverDistance = 0f;
        Burst[] _bursts = new Burst[0];
        bool _shapeEnabled = true;
        ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        float _shapeRadius = 1f, _shapeAngle = 25f;
        Vector3 _shapeRotation;
        bool _colorOverLifetimeEnabled, _sizeOverLifetimeEnabled, _collisionEnabled, _triggerEnabled, _lightsEnabled;
        MinMaxGradient _colorOverLifetime = Color.white;
        MinMaxCurve _sizeOverLifetime = 1f;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public TriggerModule trigger => new TriggerModule(this);
        public LightsModule lights => new LightsModule(this);

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public float duration { get => s._duration; set => s._duration = value; }
            public bool loop { get => s._loop; set => s._loop = value; }
            public bool playOnAwake { get => s._playOnAwake; set => s._playOnAwake = value; }
            public bool prewarm { get => s._prewarm; set => s._prewarm = value; }
            public int maxParticles { get => s._maxParticles; set => s._maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s._space; set => s._space = value; }
            public MinMaxGradient startColor { get => s._startColor; set => s._startColor = value; }
            public MinMaxCurve gravityModifier { get => s._gravityCurve; set => s._gravityCurve = value; }
            public MinMaxCurve startDelay { get => s._startDelayCurve; set => s._startDelayCurve = value; }
            public MinMaxCurve startLifetime { get => s._lifetimeCurve; set => s._lifetimeCurve = value; }
            public float startLifetimeMultiplier { get => s._lifetimeCurve.Scale; set => s._lifetimeCurve = s._lifetimeCurve.Scaled(value); }
            public MinMaxCurve startSize { get => s._sizeCurve; set => s._sizeCurve = value; }
            public float startSizeMultiplier { get => s._sizeCurve.Scale; set => s._sizeCurve = s._sizeCurve.Scaled(value); }
            public MinMaxCurve startSpeed { get => s._speedCurve; set => s._speedCurve = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s._emissionEnabled; set => s._emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s._rateOverTime; set => s._rateOverTime = value; }
            public float rateOverTimeMultiplier { get => s._rateOverTime.Scale; set => s._rateOverTime = s._rateOverTime.Scaled(value); }
            public float rateOverDistanceMultiplier { get => s._rateOverDistance.Scale; set => s._rateOverDistance = s._rateOverDistance.Scaled(value); }
            public void SetBursts(Burst[] bursts) => s._bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s._shapeEnabled; set => s._shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s._shapeType; set => s._shapeType = value; }
            public float radius { get => s._shapeRadius; set => s._shapeRadius = value; }
            public float angle { get => s._shapeAngle; set => s._shapeAngle = value; }
            public Vector3 rotation { get => s._shapeRotation; set => s._shapeRotation = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s._colorOverLifetimeEnabled; set => s._colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => s._colorOverLifetime; set => s._colorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s._sizeOverLifetimeEnabled; set => s._sizeOverLifetimeEnabled = value; }
            public MinMaxCurve size { get => s._sizeOverLifetime; set => s._sizeOverLifetime = value; }
        }

        public struct CollisionModule
        {
            readonly ParticleSystem s;
            internal CollisionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s._collisionEnabled; set => s._collisionEnabled = value; }
        }

        public struct TriggerModule
        {
            readonly ParticleSystem s;
            internal TriggerModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s._triggerEnabled; set => s._triggerEnabled = value; }
        }

        public struct LightsModule
        {
            readonly ParticleSystem s;
            internal LightsModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s._lightsEnabled; set => s._lightsEnabled = value; }
        }

        // --- playback: no simulation, but the state and the count of particles emitted ---
        bool _playing, _emitting;
        int _count;
        /// <summary>
        /// Starts false and changes only through Play and Stop. Nothing reads _playOnAwake to start
        /// the system, as Unity does, and with loop off nothing ends playback after duration, as it
        /// does in Unity.
        /// </summary>
        public bool isPlaying => _playing;
        public bool isEmitting => _emitting;

        void ForTree(bool withChildren, Action<ParticleSystem> act)
        {
            if (withChildren) foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true)) act(p);
            else act(this);
        }
        public void Play() => Play(true);
        public void Play(bool withChildren) => ForTree(withChildren, p => { p._playing = true; p._emitting = true; });
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// stopBehavior is ignored, so StopEmitting also clears the count, whereas Unity lets
        /// particles already emitted live out their lifetimes.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
            => ForTree(withChildren, p =>
            {
                // Without a simulation, emitted particles never die out on their own; stopping ends them.
                p._emitting = false; p._playing = false; p._count = 0;
            });
        public void Clear(bool withChildren = true) => ForTree(withChildren, p => p._count = 0);
        public void Emit(int count) => _count = Math.Min(_maxParticles, _count + Math.Max(0, count));
    }
}
