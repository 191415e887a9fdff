// Stand-in for Unity (UnityEngine): particle systems, cloth and audio: their settings as fields, nothing simulated or played.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    // A particle system's settings, held in its modules. Nothing is simulated: Play/Stop set the
    // playing flag, and the particles are only those given by SetParticles.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        // Unity's modules are views onto their system; here each is a class the system owns, so a
        // module got from the system and changed changes the system. A copy of the system
        // (Instantiate) shares its original's modules until first use, then takes its own copy.
        public abstract class Module
        {
            internal ParticleSystem owner;
            internal Module Copy() => (Module)MemberwiseClone();
        }

        public class MainModule : Module
        {
            public float duration = 5f;
            public bool loop = true;
            public bool playOnAwake = true;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve startRotation = 0f;
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve gravityModifier = 0f;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public Transform customSimulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public int maxParticles = 1000;
        }

        public class EmissionModule : Module
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
        }

        public class ShapeModule : Module
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f;
            public float radius = 1f;
            public float radiusThickness = 1f;
            public float arc = 360f;
            public Vector3 position = Vector3.zero;
            public Vector3 rotation = Vector3.zero;
            public Vector3 scale = Vector3.one;
        }

        public class VelocityOverLifetimeModule : Module
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve x, y, z;
        }

        public class LimitVelocityOverLifetimeModule : Module
        {
            public bool enabled;
            public MinMaxCurve limit = 1f;
            public float dampen;
        }

        public class ForceOverLifetimeModule : Module { public bool enabled; }

        public class NoiseModule : Module
        {
            public bool enabled;
            public bool separateAxes;
            public MinMaxCurve strengthX = 1f, strengthY = 1f, strengthZ = 1f;
            public float frequency = 0.5f;
            public MinMaxCurve scrollSpeed;
            public bool damping = true;
        }

        public class CollisionModule : Module { public bool enabled; }

        public class SubEmittersModule : Module
        {
            internal ParticleSystem[] systems = new ParticleSystem[0];
            public bool enabled;
            public int subEmittersCount => systems.Length;
            public ParticleSystem GetSubEmitterSystem(int index) => systems[index];
        }

        public class SizeOverLifetimeModule : Module
        {
            public bool enabled;
            public MinMaxCurve size = 1f;
        }

        public class ColorOverLifetimeModule : Module
        {
            public bool enabled;
            public MinMaxGradient color = Color.white;
        }

        public class RotationOverLifetimeModule : Module
        {
            public bool enabled;
            public MinMaxCurve z;
        }

        public class TextureSheetAnimationModule : Module
        {
            public bool enabled;
            public ParticleSystemAnimationMode mode = ParticleSystemAnimationMode.Grid;
            public int numTilesX = 1, numTilesY = 1;
            public ParticleSystemAnimationType animation = ParticleSystemAnimationType.WholeSheet;
            public ParticleSystemAnimationRowMode rowMode = ParticleSystemAnimationRowMode.Custom;
            public int rowIndex;
            public MinMaxCurve frameOverTime = new MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
            public MinMaxCurve startFrame;
            public int cycleCount = 1;
            public float frameOverTimeMultiplier { get => frameOverTime.multiplier; set => frameOverTime.multiplier = value; }
            public float startFrameMultiplier { get => startFrame.multiplier; set => startFrame.multiplier = value; }
        }

        // A value that is a constant, two constants, or a curve times a multiplier.
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }

            // A curve reads 0 here, as in Unity.
            public float constant { get => constantMax; set => constantMax = value; }
            internal float multiplier
            {
                get => mode == ParticleSystemCurveMode.Curve ? curveMultiplier : constantMax;
                set { if (mode == ParticleSystemCurveMode.Curve) curveMultiplier = value; else constantMax = value; }
            }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        // A colour, two colours, or a gradient.
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color color) : this() { colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; }

            public Color color { get => colorMax; set => colorMax = value; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Particle
        {
            public Vector3 position;
            public Vector3 velocity;
            public float remainingLifetime;
            public float startLifetime;
        }

        public struct EmitParams
        {
            public Vector3 position;
            public Vector3 velocity;
            public float startSize;
            public float startLifetime;
        }

        private MainModule _main;
        private EmissionModule _emission;
        private ShapeModule _shape;
        private VelocityOverLifetimeModule _velocity;
        private LimitVelocityOverLifetimeModule _limit;
        private ForceOverLifetimeModule _force;
        private NoiseModule _noise;
        private CollisionModule _collision;
        private SubEmittersModule _subEmitters;
        private SizeOverLifetimeModule _size;
        private ColorOverLifetimeModule _color;
        private RotationOverLifetimeModule _rotation;
        private TextureSheetAnimationModule _sheet;
        // Replaced, never written into, so a copy of the system may share it.
        private Particle[] _particles = new Particle[0];
        private bool _playing;

        // This system's own module (made on first use, or copied from the original it was cloned from).
        private T Own<T>(ref T m) where T : Module, new()
        {
            if (m == null) m = new T();
            else if (!ReferenceEquals(m.owner, this)) m = (T)m.Copy();
            m.owner = this;
            return m;
        }

        public MainModule main => Own(ref _main);
        public EmissionModule emission => Own(ref _emission);
        public ShapeModule shape => Own(ref _shape);
        public VelocityOverLifetimeModule velocityOverLifetime => Own(ref _velocity);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => Own(ref _limit);
        public ForceOverLifetimeModule forceOverLifetime => Own(ref _force);
        public NoiseModule noise => Own(ref _noise);
        public CollisionModule collision => Own(ref _collision);
        public SubEmittersModule subEmitters => Own(ref _subEmitters);
        public SizeOverLifetimeModule sizeOverLifetime => Own(ref _size);
        public ColorOverLifetimeModule colorOverLifetime => Own(ref _color);
        public RotationOverLifetimeModule rotationOverLifetime => Own(ref _rotation);
        public TextureSheetAnimationModule textureSheetAnimation => Own(ref _sheet);

        public bool isPlaying => _playing;
        public int particleCount => _particles.Length;

        // withChildren: the systems under this one too (inactive ones included).
        private IEnumerable<ParticleSystem> These(bool withChildren)
        {
            return withChildren && gameObject != null ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }

        public void Play(bool withChildren = true) { foreach (var s in These(withChildren)) s._playing = true; }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var s in These(withChildren))
            {
                s._playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s._particles = new Particle[0];
            }
        }

        public void Clear(bool withChildren = true) { foreach (var s in These(withChildren)) s._particles = new Particle[0]; }

        // Copies the live particles into the buffer; returns how many were copied.
        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, _particles.Length);
            Array.Copy(_particles, particles, n);
            return n;
        }

        // Adds count particles as the params give them (up to maxParticles); nothing moves them.
        public void Emit(EmitParams emitParams, int count)
        {
            // Emitted particles take only the params' position, velocity and lifetime, and
            // startSize is dropped; a field left unset gives zero here, whereas Unity falls back
            // on the system's own settings (shape, start speed, lifetime and so on) for any field
            // the params do not set.
            int n = Math.Max(0, Math.Min(count, main.maxParticles - _particles.Length));
            var p = new Particle[_particles.Length + n];
            Array.Copy(_particles, p, _particles.Length);
            for (int i = _particles.Length; i < p.Length; i++)
                p[i] = new Particle { position = emitParams.position, velocity = emitParams.velocity, startLifetime = emitParams.startLifetime, remainingLifetime = emitParams.startLifetime };
            _particles = p;
        }

        // The first size particles of the array become the live ones (up to maxParticles).
        public void SetParticles(Particle[] particles, int size)
        {
            int n = Math.Max(0, Math.Min(Math.Min(size, particles.Length), main.maxParticles));
            var p = new Particle[n];
            Array.Copy(particles, p, n);
            _particles = p;
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
        public ParticleSystemSortMode sortMode = ParticleSystemSortMode.None;
        public float maxParticleSize = 0.5f;
        public float sortingFudge;
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemRenderMode { Billboard, HorizontalBillboard }
    public enum ParticleSystemShapeType { Cone, Circle }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemScalingMode { Hierarchy, Local }
    public enum ParticleSystemSortMode { None }
    public enum ParticleSystemAnimationType { WholeSheet }
    public enum ParticleSystemAnimationMode { Grid }
    public enum ParticleSystemAnimationRowMode { Custom }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    // Cloth settings; nothing is simulated. The coefficients, one per vertex of the skinned mesh
    // beside it, are handed out as a copy and taken back by assignment.
    public class Cloth : Component
    {
        private ClothSkinningCoefficient[] _coefficients;
        public bool useGravity = true;
        public float damping;
        public float stretchingStiffness = 1f;
        public float bendingStiffness;
        public float friction = 0.5f;
        public float worldVelocityScale = 0.5f;
        public float worldAccelerationScale = 1f;
        public Vector3 randomAcceleration;

        public ClothSkinningCoefficient[] coefficients
        {
            get
            {
                if (_coefficients == null)
                {
                    var smr = GetComponent<SkinnedMeshRenderer>();
                    if (smr == null || smr.sharedMesh == null) return new ClothSkinningCoefficient[0];
                    _coefficients = new ClothSkinningCoefficient[smr.sharedMesh.vertexCount];
                    for (int i = 0; i < _coefficients.Length; i++) _coefficients[i].maxDistance = float.MaxValue;
                }
                return (ClothSkinningCoefficient[])_coefficients.Clone();
            }
            set { _coefficients = value == null ? null : (ClothSkinningCoefficient[])value.Clone(); }
        }
    }

    public struct ClothSkinningCoefficient
    {
        public float maxDistance;
        public float collisionSphereDistance;
    }

    // A clip holds its samples (interleaved channels); nothing is played.
    public class AudioClip : Object
    {
        private float[] _data = new float[0];
        private int _channels, _frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0 || frequency <= 0 || lengthSamples < 0) throw new ArgumentException("bad clip format");
            return new AudioClip { name = name, _channels = channels, _frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        // offsetSamples counts sample frames; data is interleaved and wraps round the clip's end.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0) return false;
            int start = offsetSamples * _channels;
            for (int i = 0; i < data.Length && i < _data.Length; i++) _data[(start + i) % _data.Length] = data[i];
            return true;
        }
    }

    // A sound source's settings; Play/Stop only set the playing flag.
    public class AudioSource : Behaviour
    {
        private AnimationCurve[] _curves = new AnimationCurve[4];
        private bool _playing;
        public AudioClip clip;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public float volume = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public float dopplerLevel = 1f;
        public float spread;
        public int priority = 128;

        // A disabled source or one on an inactive object does not play.
        public bool isPlaying => _playing && enabled && gameObject != null && gameObject.activeInHierarchy;

        public void Play() { _playing = clip != null; }
        public void Stop() { _playing = false; }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            var c = (AnimationCurve[])_curves.Clone();
            c[(int)type] = curve;
            _curves = c;
        }
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => _curves[(int)type];
    }

    public enum AudioSourceCurveType { CustomRolloff }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
}
