/*
 * Stand-in for UnityEngine's meshes, renderers, materials, shaders and textures, and for
 * UnityEngine.Rendering's enums. No picture is drawn: a renderer only keeps what it would draw, so
 * the host can read it back. A mesh made unreadable with UploadMeshData(true) hides its arrays and
 * gives its real data through the vertex and index buffers, as a GPU copy would. Textures hold
 * RGBA32 pixels, bottom row first; ImageConversion hands JPEG and PNG work to StbImageSharp and
 * StbImageWriteSharp. WebCamTexture's devices are the .png and .jpg files in the folder named by
 * the environment variable WEBCAM_DIR, each delivering its picture as its frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal }
    public enum VertexAttributeFormat { Float32 }

    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, baseVertex;
        public MeshTopology topology;
    }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles }

    /// <summary>
    /// Dispose has an empty body here, unlike Unity, where it releases the GPU buffer. count is the
    /// length of the held array, so a buffer from GetVertexBuffer counts floats (3 or 6 per
    /// vertex), not vertices as Unity's does.
    /// </summary>
    public sealed class GraphicsBuffer : IDisposable
    {
        readonly Array data;
        internal GraphicsBuffer(Array data) { this.data = data; }
        public int count => data.Length;
        public void GetData(Array into) => Buffer.BlockCopy(data, 0, into, 0, Buffer.ByteLength(into));
        public void Dispose() { }
    }

    public class Mesh : Object
    {
        Vector3[] vertices_ = new Vector3[0], normals_ = new Vector3[0];
        Vector2[] uv_ = new Vector2[0];
        Color[] colors_ = new Color[0];
        int[] triangles_ = new int[0];

        public bool isReadable { get; private set; } = true;
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public int vertexCount => vertices_.Length;
        /// <summary>
        /// Always 1 in this stub, and GetSubMesh ignores its index, unlike Unity, where a mesh can
        /// hold several submeshes.
        /// </summary>
        public int subMeshCount => 1;

        T[] Read<T>(T[] a) => isReadable ? a : new T[0];
        public Vector3[] vertices { get => Read(vertices_); set { vertices_ = value; RecalculateBounds(); } }
        public Vector3[] normals { get => Read(normals_); set => normals_ = value; }
        public Vector2[] uv { get => Read(uv_); set => uv_ = value; }
        public Color[] colors { get => Read(colors_); set => colors_ = value; }
        public int[] triangles { get => Read(triangles_); set => triangles_ = value; }

        public void Clear() { vertices_ = normals_ = new Vector3[0]; uv_ = new Vector2[0]; colors_ = new Color[0]; triangles_ = new int[0]; }
        public void RecalculateBounds() => bounds = Bounds.FromPoints(vertices_);

        public void RecalculateNormals()
        {
            var n = new Vector3[vertices_.Length];
            for (int i = 0; i + 2 < triangles_.Length; i += 3)
            {
                var c = Vector3.Cross(vertices_[triangles_[i + 1]] - vertices_[triangles_[i]], vertices_[triangles_[i + 2]] - vertices_[triangles_[i]]);
                n[triangles_[i]] += c; n[triangles_[i + 1]] += c; n[triangles_[i + 2]] += c;
            }
            normals_ = n.Select(v => v.normalized).ToArray();
        }

        // Sends the data to the GPU; with true, the arrays can no longer be read from script.
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        // The GPU vertex layout: stream 0 holds float3 positions, then float3 normals when present.
        public bool HasVertexAttribute(VertexAttribute a) => a == VertexAttribute.Position || normals_.Length == vertices_.Length;
        /// <summary>
        /// Format, stream and offset come back fixed here whatever the mesh holds, while Unity
        /// reports the mesh's real vertex layout.
        /// </summary>
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute a) => VertexAttributeFormat.Float32;
        public int GetVertexAttributeDimension(VertexAttribute a) => HasVertexAttribute(a) ? 3 : 0;
        public int GetVertexAttributeStream(VertexAttribute a) => 0;
        public int GetVertexAttributeOffset(VertexAttribute a) => a == VertexAttribute.Normal ? 12 : 0;
        public int GetVertexBufferStride(int stream) => HasVertexAttribute(VertexAttribute.Normal) ? 24 : 12;

        public GraphicsBuffer GetVertexBuffer(int stream)
        {
            bool withNormals = HasVertexAttribute(VertexAttribute.Normal);
            var floats = new List<float>();
            for (int i = 0; i < vertices_.Length; i++)
            {
                floats.AddRange(new[] { vertices_[i].x, vertices_[i].y, vertices_[i].z });
                if (withNormals) floats.AddRange(new[] { normals_[i].x, normals_[i].y, normals_[i].z });
            }
            return new GraphicsBuffer(floats.ToArray());
        }

        public GraphicsBuffer GetIndexBuffer() => new GraphicsBuffer(indexFormat == IndexFormat.UInt16
            ? triangles_.Select(i => (ushort)i).ToArray() : (Array)triangles_.Select(i => (uint)i).ToArray());

        public SubMeshDescriptor GetSubMesh(int index) =>
            new SubMeshDescriptor { indexStart = 0, indexCount = triangles_.Length, topology = MeshTopology.Triangles };
    }

    public class Shader : Object
    {
        static readonly string[] Known = { "Sprites/Default", "UI/Default", "Standard" };
        /// <summary>
        /// Only these three names are found here, and each call makes a new Shader; Unity finds any
        /// shader included in the build.
        /// </summary>
        public static Shader Find(string name) => Array.IndexOf(Known, name) >= 0 ? new Shader { name = name } : null;
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; }
        public int renderQueue { get; set; }
        public Texture mainTexture { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        internal virtual Mesh DrawnMesh => null;

        // World-space box around the mesh's local bounds.
        public Bounds bounds
        {
            get
            {
                var mesh = DrawnMesh;
                if (!mesh) return new Bounds(transform.position, Vector3.zero);
                var b = mesh.bounds;
                var m = transform.localToWorldMatrix;
                return Bounds.FromPoints(Enumerable.Range(0, 8).Select(i => m.MultiplyPoint3x4(b.center +
                    Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)))));
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh DrawnMesh { get { var f = GetComponent<MeshFilter>(); return f ? f.sharedMesh : null; } }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh DrawnMesh => sharedMesh;
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        internal Color32[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        /// <summary>
        /// Empty body in this stub; in Unity, Apply uploads the changed pixels to the GPU so they
        /// are drawn.
        /// </summary>
        public void Apply() { }
        internal void Resize(int w, int h, Color32[] colors) { width = w; height = h; pixels = colors; }
    }

    public static class ImageConversion
    {
        // StbImage works top row first; Unity textures bottom row first.
        static Color32[] FromRows(byte[] rgba, int w, int h)
        {
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    px[y * w + x] = new Color32(rgba[s], rgba[s + 1], rgba[s + 2], rgba[s + 3]);
                }
            return px;
        }

        static byte[] ToRows(Texture2D t)
        {
            var rgba = new byte[t.width * t.height * 4];
            for (int y = 0; y < t.height; y++)
                for (int x = 0; x < t.width; x++)
                {
                    var c = t.pixels[y * t.width + x];
                    int d = ((t.height - 1 - y) * t.width + x) * 4;
                    rgba[d] = c.r; rgba[d + 1] = c.g; rgba[d + 2] = c.b; rgba[d + 3] = c.a;
                }
            return rgba;
        }

        internal static Color32[] Decode(byte[] data, out int w, out int h)
        {
            var img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            w = img.Width;
            h = img.Height;
            return FromRows(img.Data, w, h);
        }

        // Replaces the texture's size and pixels with the decoded picture; false when it is no picture.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            try { var px = Decode(data, out int w, out int h); tex.Resize(w, h, px); return true; }
            catch (Exception) { return false; }
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(ToRows(tex), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(ToRows(tex), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, quality);
            return ms.ToArray();
        }
    }

    public struct WebCamDevice
    {
        public string name { get; internal set; }
    }

    public class WebCamTexture : Texture
    {
        Color32[] frame;
        int w, h;

        public WebCamTexture(string deviceName) { this.deviceName = deviceName; }

        static IEnumerable<string> Files()
        {
            var dir = Environment.GetEnvironmentVariable("WEBCAM_DIR");
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return Enumerable.Empty<string>();
            return Directory.GetFiles(dir).Where(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.Ordinal);
        }

        /// <summary>
        /// Device names here are the picture files' names; Unity lists the attached cameras.
        /// </summary>
        public static WebCamDevice[] devices => Files().Select(f => new WebCamDevice { name = Path.GetFileName(f) }).ToArray();

        public string deviceName { get; }
        public bool isPlaying { get; private set; }
        // A camera with a picture delivers a new frame in every frame of the game.
        public bool didUpdateThisFrame => isPlaying && frame != null;
        public override int width => isPlaying ? w : 16;
        public override int height => isPlaying ? h : 16;

        public void Play()
        {
            var file = Files().FirstOrDefault(f => Path.GetFileName(f) == deviceName);
            frame = file == null ? null : ImageConversion.Decode(File.ReadAllBytes(file), out w, out h);
            isPlaying = true;
        }

        public void Stop() { isPlaying = false; frame = null; }
        public Color32[] GetPixels32() => frame == null ? new Color32[width * height] : (Color32[])frame.Clone();
    }
}
