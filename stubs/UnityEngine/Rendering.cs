// Stand-in for Unity's meshes, materials, textures, renderers and cameras. They hold what is set on them;
// there is no renderer, so a camera draws nothing and what is read back from it is black.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's rendering types as holders of what is set on them; the only real output is
    /// the PNG encoder, and a camera render only lets the active features of the current pipeline
    /// add their passes.
    /// </summary>
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();

        /// <summary>Every shader the game ships answers to its name.</summary>
        public static Shader Find(string name)
        {
            // Any name gives a shader in this stub, kept and handed back for later calls with that
            // name, unlike Unity, where Find returns null for a shader that cannot be found.
            if (!loaded.TryGetValue(name, out var s)) loaded[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        readonly HashSet<string> keywords = new HashSet<string>();

        internal static readonly Material Default = new Material(Shader.Find("Standard")) { name = "Default-Material" };

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public void SetColor(string property, Color c) => colors[property] = c;
        public Color GetColor(string property) => colors.TryGetValue(property, out var c) ? c : default;
        public void SetTexture(string property, Texture t) => textures[property] = t;
        public Texture GetTexture(string property) => textures.TryGetValue(property, out var t) ? t : null;
        public void SetFloat(string property, float f) => floats[property] = f;
        public void SetTextureOffset(string property, Vector2 offset) => offsets[property] = offset;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        /// <summary>A property is known once something has been set under its name.</summary>
        public bool HasProperty(string property)
            => colors.ContainsKey(property) || textures.ContainsKey(property) || floats.ContainsKey(property);
    }

    public sealed class Mesh : Object
    {
        static readonly Dictionary<PrimitiveType, Mesh> primitives = new Dictionary<PrimitiveType, Mesh>();

        public IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; private set; } = new Vector3[0];
        public Vector2[] uv { get; private set; } = new Vector2[0];
        public int[] triangles { get; private set; } = new int[0];
        public Bounds bounds { get; set; }

        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); RecalculateBounds(); }
        /// <summary>
        /// The channel is ignored, so any channel overwrites uv, unlike Unity, which keeps a
        /// separate set of UVs for each channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) => uv = v.ToArray();
        /// <summary>
        /// The submesh is ignored, so the triangles always replace the whole list, unlike Unity,
        /// which keeps separate triangles for each submesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        // Normals only light a mesh, and nothing is drawn here.
        public void RecalculateNormals() { }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        // The corners that give each of Unity's primitives its size: a 1 m cube, a 1 m sphere, a 1 by 2 m cylinder.
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (primitives.TryGetValue(type, out var mesh)) return mesh;
            // Each primitive is only the eight corners of a box: Plane and Quad also get a 1 m box
            // here, unlike Unity's flat 10 m plane and flat 1 m quad.
            float h = type == PrimitiveType.Cylinder || type == PrimitiveType.Capsule ? 1f : 0.5f;
            var corners = new List<Vector3>();
            foreach (float x in new[] { -0.5f, 0.5f }) foreach (float y in new[] { -h, h }) foreach (float z in new[] { -0.5f, 0.5f })
                corners.Add(new Vector3(x, y, z));
            mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(corners);
            return primitives[type] = mesh;
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] pixels;
        readonly TextureFormat format;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.format = format;
            pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        /// <summary>
        /// Does nothing in this stub, since no GPU copy is kept, while in Unity Apply uploads the
        /// changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true) { }

        /// <summary>Reads a block from RenderTexture.active; nothing is ever drawn there, so it comes back black.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height && destY + y < height; y++)
                for (int x = 0; x < (int)source.width && destX + x < width; x++)
                    pixels[(destY + y) * width + destX + x] = new Color32(0, 0, 0, 255);
        }

        /// <summary>A PNG file of the pixels: 8-bit RGB or RGBA, rows top first, deflated in one zlib stream.</summary>
        public byte[] EncodeToPNG()
        {
            bool alpha = format != TextureFormat.RGB24;
            int channels = alpha ? 4 : 3;
            var raw = new byte[(width * channels + 1) * height];
            int at = 0;
            for (int y = height - 1; y >= 0; y--)
            {
                raw[at++] = 0; // no filter
                for (int x = 0; x < width; x++)
                {
                    var p = pixels[y * width + x];
                    raw[at++] = p.r; raw[at++] = p.g; raw[at++] = p.b;
                    if (alpha) raw[at++] = p.a;
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new MemoryStream();
            BigEndian(header, (uint)width); BigEndian(header, (uint)height);
            header.Write(new byte[] { 8, (byte)(alpha ? 6 : 2), 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", header.ToArray());
            Chunk(png, "IDAT", Zlib(raw));
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static byte[] Zlib(byte[] data)
        {
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x01);
            using (var deflate = new DeflateStream(z, CompressionLevel.Fastest, true)) deflate.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (byte d in data) { a = (a + d) % 65521; b = (b + a) % 65521; }
            BigEndian(z, (b << 16) | a);
            return z.ToArray();
        }

        static void Chunk(Stream png, string type, byte[] data)
        {
            BigEndian(png, (uint)data.Length);
            var body = type.Select(c => (byte)c).Concat(data).ToArray();
            png.Write(body, 0, body.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte d in body)
            {
                crc ^= d;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            BigEndian(png, ~crc);
        }

        static void BigEndian(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }
    }

    public sealed class RenderTexture : Texture
    {
        /// <summary>
        /// The depth is ignored in this stub, unlike Unity, which gives the texture a depth buffer
        /// of that many bits.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }

        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material sharedMaterial { get => materials.FirstOrDefault(); set => materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }

        /// <summary>The world box around what it draws.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // A mesh's local box carried through a transform into a world box.
        internal static Bounds WorldBounds(Mesh mesh, Transform t)
        {
            if (mesh == null) return new Bounds(t.position, Vector3.zero);
            Bounds local = mesh.bounds, world = new Bounds(t.TransformPoint(local.min), Vector3.zero);
            foreach (float x in new[] { local.min.x, local.max.x }) foreach (float y in new[] { local.min.y, local.max.y }) foreach (float z in new[] { local.min.z, local.max.z })
                world.Encapsulate(t.TransformPoint(new Vector3(x, y, z)));
            return world;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
        public override Bounds bounds => WorldBounds(GetComponent<MeshFilter>()?.sharedMesh, transform);
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds => WorldBounds(sharedMesh, transform);
    }

    public sealed class TrailRenderer : Renderer
    {
        /// <summary>
        /// TrailRenderer keeps the base bounds, an empty box at its position, unlike Unity, whose
        /// bounds cover the trail's points.
        /// </summary>
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
    }

    public sealed class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }

        /// <summary>The first live, enabled camera tagged MainCamera.</summary>
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.tag == "MainCamera");

        /// <summary>One render: the pipeline's active features add their passes, and nothing is drawn.</summary>
        public void Render() => GraphicsSettings.currentRenderPipeline?.Render(this);
    }

    public sealed class Canvas : Behaviour, IRectTransformUser
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class ScriptableObject : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
        internal abstract void Render(Camera camera);
    }
}

namespace UnityEngine.Rendering.Universal
{
    /// <summary>The pipeline asset, with its renderer data kept in a private list as the game's is.</summary>
    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        readonly ScriptableRendererData[] m_RendererDataList;

        public UniversalRenderPipelineAsset(params ScriptableRendererData[] rendererData) { m_RendererDataList = rendererData; }

        internal override void Render(Camera camera)
        {
            // Features of every renderer data in the list add passes for each camera, unlike
            // Unity's URP, where a camera uses only its own renderer's features.
            foreach (var data in m_RendererDataList)
                foreach (var feature in data.rendererFeatures)
                    if (feature != null && feature.isActive) feature.AddRenderPasses(camera);
        }
    }

    public class ScriptableRendererData : ScriptableObject
    {
        public List<ScriptableRendererFeature> rendererFeatures { get; } = new List<ScriptableRendererFeature>();
    }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool active) => isActive = active;

        /// <summary>What the feature adds to each camera's render.</summary>
        public abstract void AddRenderPasses(Camera camera);
    }
}
