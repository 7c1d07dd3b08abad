// Stand-in for UnityEngine's rendering and particles (the Unity engine can't be had here): particle
// systems with their modules, renderers, materials, shaders, textures and gradients. Nothing is
// drawn; a particle system counts its live particles from their lifetimes and the game clock.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }
    public enum TextureFormat { RGBA32 = 4 }

    /// <summary>An engine component: nothing is simulated per frame, its state is worked out from the clock when read.</summary>
    public sealed class ParticleSystem : Component
    {
        private static readonly System.Random random = new System.Random(1);
        private List<double> deaths = new List<double>(); // when each live particle's lifetime runs out
        private bool playing;
        private double playStart;
        internal bool playOnAwake = true, loop = true, shapeEnabled = true, emissionEnabled = true, colorEnabled;
        internal float duration = 5f, radius = 1f;
        internal int maxParticles = 1000;
        internal ParticleSystemSimulationSpace simulationSpace;
        internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        internal MinMaxGradient startColor, colorOverLifetimeColor;
        internal MinMaxCurve startLifetime = 5f, startSize = 1f, startSpeed = 5f, gravityModifier = 0f;

        public MainModule main => new MainModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        /// <summary>Adding a system adds its renderer; in the scene it starts playing when playOnAwake is set.</summary>
        internal override void Added()
        {
            if (!GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>();
            if (playOnAwake && !gameObject.IsPrefab) Play();
        }

        internal override Component CopyForInstantiate()
        {
            ParticleSystem copy = (ParticleSystem)base.CopyForInstantiate();
            copy.deaths = new List<double>(deaths);
            return copy;
        }

        /// <summary>The particles whose lifetime has not run out.</summary>
        public int particleCount
        {
            get { double now = Time.timeAsDouble; deaths.RemoveAll(d => d <= now); return deaths.Count; }
        }

        /// <summary>From Play until Stop; a system that doesn't loop also stops once its duration is over and its particles are gone.</summary>
        public bool isPlaying
        {
            get
            {
                if (playing && !loop && Time.timeAsDouble >= playStart + duration && particleCount == 0) playing = false;
                return playing;
            }
        }

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem p in Systems(withChildren)) if (!p.isPlaying) { p.playing = true; p.playStart = Time.timeAsDouble; }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem p in Systems(withChildren))
            {
                p.playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.deaths.Clear();
            }
        }

        /// <summary>Emits at once, up to maxParticles live, each living for a time drawn from startLifetime.</summary>
        public void Emit(int count)
        {
            double now = Time.timeAsDouble;
            for (int n = Math.Min(count, maxParticles - particleCount); n > 0; n--) deaths.Add(now + startLifetime.Sample());
        }

        private ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this };

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            /// <summary>Refused, as Unity does, while the system plays or has live particles.</summary>
            public float duration
            {
                get => s.duration;
                set
                {
                    if (s.isPlaying || s.particleCount > 0) Debug.LogError("Setting the duration while system is still playing is not supported.");
                    else s.duration = value;
                }
            }
            /// <summary>Lowering the limit removes the particles beyond it.</summary>
            public int maxParticles
            {
                get => s.maxParticles;
                set { s.maxParticles = Math.Max(0, value); if (s.particleCount > s.maxParticles) s.deaths.RemoveRange(s.maxParticles, s.deaths.Count - s.maxParticles); }
            }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radius; set => s.radius = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.colorOverLifetimeColor; set => s.colorOverLifetimeColor = value; }
        }

        /// <summary>A constant, or a range that each particle draws from.</summary>
        public struct MinMaxCurve
        {
            private readonly bool between;
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public MinMaxCurve(float constant) { between = false; constantMin = 0f; constantMax = constant; }
            public MinMaxCurve(float min, float max) { between = true; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            internal float Sample() => between ? constantMin + (constantMax - constantMin) * (float)random.NextDouble() : constantMax;
        }

        /// <summary>Nothing reads a particle's color here, so the color or gradient is not kept.</summary>
        public struct MinMaxGradient
        {
            public static implicit operator MinMaxGradient(Color color) => default;
            public static implicit operator MinMaxGradient(Gradient gradient) => default;
        }
    }

    public struct GradientColorKey
    {
        public GradientColorKey(Color color, float time) { }
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { }
    }

    /// <summary>Nothing is drawn, so the keys are not kept.</summary>
    public class Gradient
    {
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class Shader : Object
    {
        internal readonly HashSet<string> properties;
        public bool isSupported { get; }
        internal Shader(string name, bool isSupported, params string[] propertyNames)
        {
            this.name = name; this.isSupported = isSupported;
            properties = new HashSet<string>(propertyNames);
        }
    }

    /// <summary>Holds the values a shader would read; values for properties the shader lacks are ignored. Tags and keywords are not kept.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private int queue = -1;
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        /// <summary>-1 (the default) means the shader's queue, Geometry for these shaders.</summary>
        public int renderQueue { get => queue >= 0 ? queue : (int)Rendering.RenderQueue.Geometry; set => queue = value; }
        public Texture mainTexture { get => Get<Texture>("_MainTex"); set => Set("_MainTex", value); }
        public void SetOverrideTag(string tag, string val) { }
        public void EnableKeyword(string keyword) { }
        public void DisableKeyword(string keyword) { }
        public bool HasProperty(string name) => shader && shader.properties.Contains(name);
        public void SetFloat(string name, float value) => Set(name, value);
        public void SetInt(string name, int value) => Set(name, (float)value);
        public void SetColor(string name, Color value) => Set(name, value);
        private void Set(string name, object value) { if (HasProperty(name)) values[name] = value; }
        private T Get<T>(string name) => values.TryGetValue(name, out object v) && v is T t ? t : default;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        protected Texture() { }
    }

    /// <summary>Nothing reads the pixels here, so they are not kept; SetPixels only checks their number.</summary>
    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != width * height) Debug.LogError("SetPixels called with invalid number of pixels in the array");
        }
        public void Apply() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum BlendOp { Add = 0 }
    public enum RenderQueue { Geometry = 2000, Transparent = 3000 }
}
