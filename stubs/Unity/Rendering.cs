// A plain stand-in for Unity's engine, written for this game: materials, meshes, renderers, lights,
// cameras, textures and audio as plain state. There is no renderer and no sound device
// (SystemInfo.graphicsDeviceType is Null); what is computed is what the game reads back.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; }
    }

    public class Material : Object
    {
        static Material defaultMaterial;
        internal static Material Default => defaultMaterial ??= new Material("Default-Material");
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly HashSet<string> keywords = new HashSet<string>();
        int queue = -1;
        internal Material(string name) { this.name = name; }
        public Material(Material source)
        {
            name = source.name; color = source.color; mainTexture = source.mainTexture; queue = source.queue;
            foreach (var pair in source.floats) floats[pair.Key] = pair.Value;
            keywords.UnionWith(source.keywords);
        }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        /// <summary>2000 (geometry) unless set.</summary>
        public int renderQueue { get => queue < 0 ? 2000 : queue; set => queue = value; }
        public void SetFloat(string property, float value) => floats[property] = value;
        public void SetInt(string property, int value) => floats[property] = value;
        public float GetFloat(string property) => floats.TryGetValue(property, out float v) ? v : 0;
        public int GetInt(string property) => (int)GetFloat(property);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4 }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true) { this.width = width; this.height = height; }
        /// <summary>Reads the size from the PNG header; the pixels are not needed without a renderer.</summary>
        internal static Texture2D FromPng(string name, byte[] png)
        {
            int Read(int at) => png.Length >= at + 4 ? png[at] << 24 | png[at + 1] << 16 | png[at + 2] << 8 | png[at + 3] : 0;
            return new Texture2D(Read(16), Read(20)) { name = name };
        }
        /// <summary>
        /// ReadPixels and Apply do nothing and EncodeToPNG below gives an empty array, so no image
        /// can be captured; Unity copies the pixels and encodes them as PNG.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void Apply() { }
        public byte[] EncodeToPNG() => Array.Empty<byte>();
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public void Release() { }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public Bounds bounds { get; set; }
        public void SetVertices(List<Vector3> list) { vertices = list.ToArray(); RecalculateBounds(); }
        /// <summary>
        /// The submesh index is ignored and the list replaces the one triangle array, unlike Unity,
        /// which sets the triangles of that submesh.
        /// </summary>
        public void SetTriangles(List<int> list, int submesh) => triangles = list.ToArray();
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        static readonly Dictionary<PrimitiveType, Mesh> primitives = new Dictionary<PrimitiveType, Mesh>();
        /// <summary>Unity's primitive sizes: unit cube and sphere, capsule and cylinder two high.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (primitives.TryGetValue(type, out var mesh)) return mesh;
            var size = type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1, 2, 1) :
                type == PrimitiveType.Plane ? new Vector3(10, 0, 10) : type == PrimitiveType.Quad ? new Vector3(1, 1, 0) : Vector3.one;
            // A primitive here has only its bounds, with no vertices, triangles or colors, and
            // each type's Mesh is cached and handed out again; Unity's primitive meshes carry real
            // geometry.
            return primitives[type] = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// mesh is the shared mesh itself here, so changing it changes every filter that holds that
        /// Mesh; Unity's mesh getter first gives this filter its own copy.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        Material shared;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => shared; set => shared = value; }
        public Material material
        {
            get { if (shared != null && !ownsMaterial) { shared = new Material(shared); ownsMaterial = true; } return shared; }
            set { shared = value; ownsMaterial = true; }
        }
        bool ownsMaterial;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        /// <summary>The world-space box around the mesh.</summary>
        public virtual Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var local = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                var matrix = transform.localToWorldMatrix;
                var box = new Bounds(matrix.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    box.Encapsulate(matrix.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return box;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = Array.Empty<Vector3>();
        public bool useWorldSpace { get; set; } = true;
        public bool generateLightingData { get; set; }
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public override Bounds bounds
        {
            get
            {
                if (points.Length == 0) return default;
                Vector3 World(Vector3 p) => useWorldSpace ? p : transform.TransformPoint(p);
                var box = new Bounds(World(points[0]), Vector3.zero);
                foreach (var p in points) box.Encapsulate(World(p));
                return box;
            }
        }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public float range { get; set; } = 10;
        public LightShadows shadows { get; set; }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public sealed class Camera : Behaviour
    {
        public float depth { get; set; }
        public float fieldOfView { get; set; } = 60;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// aspect always follows the fixed screen size, even when targetTexture is set, whereas
        /// Unity takes it from the camera's render target and viewport.
        /// </summary>
        public float aspect => (float)Screen.width / Screen.height;
        public void Render() { }
        /// <summary>The ray through a screen pixel (origin bottom left) for this camera's projection.</summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            float x = position.x / Screen.width * 2 - 1, y = position.y / Screen.height * 2 - 1;
            var t = transform;
            if (orthographic)
                return new Ray(t.position + t.right * (x * orthographicSize * aspect) + t.up * (y * orthographicSize) + t.forward * nearClipPlane, t.forward);
            float tan = Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad);
            var direction = t.rotation * new Vector3(x * tan * aspect, y * tan, 1);
            return new Ray(t.position + direction.normalized * nearClipPlane, direction);
        }
    }

    public sealed class AudioClip : Object
    {
        float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    /// <summary>Plays nothing aloud; isPlaying follows Play, Stop and the clip's length.</summary>
    public sealed class AudioSource : Behaviour
    {
        float playingUntil = -1;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool isPlaying => playingUntil >= 0 && (loop || Time.unscaledTime < playingUntil);
        public void Play() => playingUntil = Time.unscaledTime + (clip == null ? 0 : clip.length / Mathf.Max(.01f, Mathf.Abs(pitch)));
        public void Stop() => playingUntil = -1;
        /// <summary>
        /// PlayOneShot does nothing at all here and leaves isPlaying as it was, where Unity plays
        /// the clip once alongside whatever the source is playing.
        /// </summary>
        public void PlayOneShot(AudioClip shot) { }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1;
    }
}
