// Stand-in for Unity's rendering, particle and audio data types (UnityEngine, .Audio, .Rendering): plain data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.Rendering;
namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        /// <summary>
        /// Unity's vertices, normals, uv and triangles getters return copies of the arrays; these
        /// return the stored array itself, so editing an element changes the mesh.
        /// </summary>
        public Vector3[] vertices { get; set; } = []; public Vector3[] normals { get; set; } = [];
        public Vector2[] uv { get; set; } = []; public int[] triangles { get; set; } = [];
        public IndexFormat indexFormat { get; set; } public Bounds bounds { get; set; }
        public void RecalculateBounds() { var b = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero); foreach (var v in vertices) b.Encapsulate(v); bounds = b; }
        public void RecalculateNormals()
        {
            int[] t = triangles; var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = vertices[t[i]], f = Vector3.Cross(vertices[t[i + 1]] - a, vertices[t[i + 2]] - a);
                for (int k = 0; k < 3; k++) n[t[i + k]] += f;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }
    }
    /// <summary>
    /// Getting mesh here returns sharedMesh itself, whereas Unity gives the filter its own copy on
    /// first access.
    /// </summary>
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true; public bool receiveShadows { get; set; } = true;
        /// <summary>
        /// Getting material likewise returns sharedMaterial itself, whereas Unity makes an instance
        /// for this renderer on first access; here a change reaches every renderer that shares it.
        /// </summary>
        public Material sharedMaterial { get; set; } public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        protected virtual Mesh Source() { var f = GetComponent<MeshFilter>(); return f ? f.sharedMesh : null; }
        public Bounds bounds
        {
            get
            {
                var m = Source(); if (!m) return new Bounds(transform.position, Vector3.zero);
                Vector3 lo = m.bounds.min, hi = m.bounds.max; var r = new Bounds(transform.TransformPoint(lo), Vector3.zero);
                for (int i = 1; i < 8; i++) r.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
                return r;
            }
        }
    }
    public class MeshRenderer : Renderer { }
    // For the game's content: a renderer whose mesh is its own.
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } protected override Mesh Source() => sharedMesh; }
    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } public ParticleSystemRenderSpace alignment { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }
    public class ParticleSystem : Component
    {
        bool playing = true, loop = true, prewarm, emit = true, shapeOn = true, sizeOn, colorOn;
        float duration = 5f; int max = 1000;
        MinMaxCurve life = 5f, speed = 5f, size = 1f, rate = 10f, sizeCurve = 1f;
        MinMaxGradient startColor = Color.white, color = Color.white;
        ParticleSystemSimulationSpace space; ParticleSystemScalingMode scaling = ParticleSystemScalingMode.Local;
        protected internal override void OnAdded() { if (!GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>(); }
        public bool isPlaying => playing;
        void Set(bool kids, bool on) { foreach (var p in kids ? GetComponentsInChildren<ParticleSystem>(true) : [this]) p.playing = on; }
        public void Play(bool withChildren = true) => Set(withChildren, true);
        /// <summary>
        /// stopBehavior is ignored, and Stop only clears the playing flag on this system and, by
        /// default, its children; Unity keeps or clears the live particles according to that
        /// argument.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = default) => Set(withChildren, false);
        public MainModule main => new(this); public EmissionModule emission => new(this); public ShapeModule shape => new(this);
        public SizeOverLifetimeModule sizeOverLifetime => new(this); public ColorOverLifetimeModule colorOverLifetime => new(this);
        public struct MainModule(ParticleSystem p)
        {
            public bool loop { get => p.loop; set => p.loop = value; } public bool prewarm { get => p.prewarm; set => p.prewarm = value; }
            public float duration { get => p.duration; set => p.duration = value; }
            public MinMaxCurve startLifetime { get => p.life; set => p.life = value; } public MinMaxCurve startSpeed { get => p.speed; set => p.speed = value; }
            public MinMaxCurve startSize { get => p.size; set => p.size = value; } public int maxParticles { get => p.max; set => p.max = value; }
            public MinMaxGradient startColor { get => p.startColor; set => p.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => p.space; set => p.space = value; }
            public ParticleSystemScalingMode scalingMode { get => p.scaling; set => p.scaling = value; }
        }
        public struct EmissionModule(ParticleSystem p) { public bool enabled { get => p.emit; set => p.emit = value; } public MinMaxCurve rateOverTime { get => p.rate; set => p.rate = value; } }
        public struct ShapeModule(ParticleSystem p) { public bool enabled { get => p.shapeOn; set => p.shapeOn = value; } }
        public struct SizeOverLifetimeModule(ParticleSystem p) { public bool enabled { get => p.sizeOn; set => p.sizeOn = value; } public MinMaxCurve size { get => p.sizeCurve; set => p.sizeCurve = value; } }
        public struct ColorOverLifetimeModule(ParticleSystem p) { public bool enabled { get => p.colorOn; set => p.colorOn = value; } public MinMaxGradient color { get => p.color; set => p.color = value; } }
        public struct MinMaxCurve
        {
            public float constant, curveMultiplier; public AnimationCurve curve;
            public MinMaxCurve(float multiplier, AnimationCurve curve) { curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new() { constant = constant };
        }
        public struct MinMaxGradient
        {
            public Color color; public Gradient gradient;
            public static implicit operator MinMaxGradient(Color c) => new() { color = c };
            public static implicit operator MinMaxGradient(Gradient g) => new() { gradient = g };
        }
    }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemRenderMode { Billboard, Stretch, Mesh = 4, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public class Shader : Object
    {
        internal readonly List<(string n, ShaderPropertyType t, float d)> props = new();
        static Dictionary<string, Shader> builtIn;
        public bool isSupported { get; private set; }
        // For the game's content: its own shader; props "name=kind[default] ...", kind c v f r t (a colour's default is grey).
        public static Shader Create(string name, string props, bool supported = true)
        {
            var s = new Shader { name = name, isSupported = supported };
            foreach (var p in props.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                s.props.Add((p[..p.IndexOf('=')], (ShaderPropertyType)"cvfrt".IndexOf(p[p.IndexOf('=') + 1]), float.TryParse(p[(p.IndexOf('=') + 2)..], CultureInfo.InvariantCulture, out var d) ? d : 0f));
            return s;
        }
        /// <summary>
        /// Only the three shaders built below are found, whereas Unity finds any shader included in
        /// the build.
        /// </summary>
        public static Shader Find(string name)
        {
            builtIn ??= new[]
            {
                Create("Standard", "_Color=c1 _MainTex=t _Glossiness=r.5 _GlossMapScale=r1 _SmoothnessTextureChannel=f _Metallic=r _MetallicGlossMap=t _BumpMap=t _EmissionColor=c _EmissionMap=t _Mode=f _SrcBlend=f1 _DstBlend=f _ZWrite=f1"),
                Create("Particles/Standard Unlit", "_MainTex=t _Color=c1 _Mode=f _SrcBlend=f1 _DstBlend=f _ZWrite=f1 _EmissionColor=c _EmissionMap=t"),
                Create("Sprites/Default", "_MainTex=t _Color=c1"),
            }.ToDictionary(s => s.name);
            return builtIn.TryGetValue(name, out var s) && s ? s : null;
        }
        public int GetPropertyCount() => props.Count; public string GetPropertyName(int i) => props[i].n;
        public ShaderPropertyType GetPropertyType(int i) => props[i].t;
    }
    public class Material : Object
    {
        readonly Dictionary<string, object> p = new(); readonly Dictionary<string, string> tags = new(); readonly HashSet<string> keys = new();
        public Shader shader { get; } public int renderQueue { get; set; } = 2000;
        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            foreach (var (n, t, d) in shader.props) p[n] = t switch { ShaderPropertyType.Color => new Color(d, d, d, 1f), ShaderPropertyType.Texture => null, _ => (object)d };
        }
        public Material(Material source) { shader = source.shader; name = source.name; renderQueue = source.renderQueue; p = new(source.p); keys = new(source.keys); tags = new(source.tags); }
        T Get<T>(string n) => p.TryGetValue(n, out var o) && o is T t ? t : default;
        public bool HasProperty(string n) => shader.props.Exists(x => x.n == n);
        public Texture GetTexture(string n) => Get<Texture>(n); public void SetTexture(string n, Texture v) => p[n] = v;
        public Color GetColor(string n) => Get<Color>(n); public void SetColor(string n, Color v) => p[n] = v;
        public float GetFloat(string n) => Get<float>(n); public void SetFloat(string n, float v) => p[n] = v;
        public void SetTextureScale(string n, Vector2 v) => p[n + ".scale"] = v;
        public void SetTextureOffset(string n, Vector2 v) => p[n + ".offset"] = v;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void EnableKeyword(string k) => keys.Add(k); public void DisableKeyword(string k) => keys.Remove(k);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }
    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; } public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int width { get; internal set; } public int height { get; internal set; }
    }
    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// mipChain is ignored and no pixel data is kept, whereas Unity's constructor allocates the
        /// pixels.
        /// </summary>
        public TextureFormat format { get; } public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; this.format = format; }
    }
    public static class ImageConversion
    {
        static readonly byte[] Png = { 137, 80, 78, 71, 13, 10, 26, 10 };
        /// <summary>
        /// Unity decodes PNG or JPG data into the texture's pixels and may change its size and
        /// format. This accepts only data that starts with the Png bytes and has an IHDR tag at
        /// byte 12, and it sets just width and height from the big-endian ints at bytes 16 and 20.
        /// Anything else returns false.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(Png) || !data.AsSpan(12, 4).SequenceEqual("IHDR"u8)) return false;
            int BE(int o) => data[o] << 24 | data[o + 1] << 16 | data[o + 2] << 8 | data[o + 3];
            tex.width = BE(16); tex.height = BE(20); return true;
        }
    }
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point; public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f; public float intensity { get; set; } = 1f; public LightShadows shadows { get; set; }
    }
    public class Camera : Behaviour { public static Camera main => Engine.All<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera")); }
    public class Animator : Behaviour { }
    public sealed class AudioClip : Object
    {
        float[] data = [];
        public int samples { get; private set; } public int channels { get; private set; } public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] d, int offsetSamples) => Copy(d, 0, data, offsetSamples * channels);
        static bool Copy(float[] a, int i, float[] b, int j) { int n = Math.Min(a.Length - i, b.Length - j); if (i < 0 || j < 0 || n < 0) return false; Array.Copy(a, i, b, j, n); return true; }
    }
    public class AudioSource : Behaviour
    {
        float at, t; bool on;
        public AudioClip clip { get; set; } public float volume { get; set; } = 1f; public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; } public float minDistance { get; set; } = 1f; public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f; public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool loop { get; set; } public bool playOnAwake { get; set; } = true;
        public float time
        {
            get => on && clip && clip.length > 0 ? (loop ? (Time.time - at) % clip.length : Math.Min(Time.time - at, clip.length)) : t;
            set { t = value; at = Time.time - value; }
        }
        public bool isPlaying => on && clip && (loop || Time.time - at < clip.length);
        public void Play() { at = Time.time - t; t = 0f; on = true; }
        public void Stop() { on = false; t = 0f; }
    }
    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new();
        // For the game's content (start/tests): puts an asset where Load finds it.
        public static void Put(string path, Object obj) => assets[path] = obj;
        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out var o) && o is T t && t ? t : null;
    }
}
namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly List<AudioMixerGroup> groups = new();
        // For the game's content (start/tests): adds a named group.
        public AudioMixerGroup AddGroup(string name) { var g = new AudioMixerGroup { name = name, audioMixer = this }; groups.Add(g); return g; }
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => groups.Where(g => g && g.name.Contains(subPath)).ToArray();
    }
    public class AudioMixerGroup : Object { public AudioMixer audioMixer { get; internal set; } }
}
namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
