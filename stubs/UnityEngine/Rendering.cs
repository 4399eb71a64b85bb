// Stand-in for the Unity engine's rendering types (see README.md): renderers, materials, lights, cameras, textures (real PNG encoding), sprites, meshes; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new();
        private static readonly List<string> s_names = new();
        private static readonly Dictionary<string, Shader> s_found = new();

        private Shader(string name) { m_name = name ?? ""; }

        // Ids come from a registry: the same name always gives the same id.
        public static int PropertyToID(string name)
        {
            name ??= "";
            lock (s_ids)
            {
                if (s_ids.TryGetValue(name, out int id)) return id;
                id = s_names.Count + 1;
                s_names.Add(name);
                s_ids[name] = id;
                return id;
            }
        }

        /// <summary>
        /// Any non-null name gets a Shader here, made on first request and kept for later calls,
        /// whereas Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (s_found)
            {
                if (s_found.TryGetValue(name, out Shader s) && s) return s;
                return s_found[name] = new Shader(name);
            }
        }
    }

    // Property values by id, shared by Material and MaterialPropertyBlock.
    internal sealed class PropertyStore
    {
        internal Dictionary<int, Color> colors = new();
        internal Dictionary<int, float> floats = new();
        internal Dictionary<int, Texture> textures = new();

        internal bool IsEmpty => colors.Count == 0 && floats.Count == 0 && textures.Count == 0;
        internal bool Has(int id) => colors.ContainsKey(id) || floats.ContainsKey(id) || textures.ContainsKey(id);

        internal void Clear()
        {
            colors.Clear(); floats.Clear(); textures.Clear();
        }

        internal void CopyFrom(PropertyStore o)
        {
            colors = new Dictionary<int, Color>(o.colors);
            floats = new Dictionary<int, float>(o.floats);
            textures = new Dictionary<int, Texture>(o.textures);
        }

        internal Color GetColor(int id)
        {
            if (colors.TryGetValue(id, out Color c)) return c;
            return default;
        }

        internal float GetFloat(int id) => floats.TryGetValue(id, out float f) ? f : 0f;
        internal Texture GetTexture(int id) => textures.TryGetValue(id, out Texture t) ? t : null;
    }

    public class Material : Object
    {
        internal Shader m_shader;
        internal PropertyStore m_props = new();
        internal HashSet<string> m_keywords = new();

        private static readonly int s_color = Shader.PropertyToID("_Color");
        private static readonly int s_mainTex = Shader.PropertyToID("_MainTex");

        public Material(Shader shader) { m_shader = shader; }

        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            m_name = source.m_name;
            m_shader = source.m_shader;
            m_props.CopyFrom(source.m_props);
            m_keywords = new HashSet<string>(source.m_keywords);
        }

        internal override void AfterClone(Object source)
        {
            if (source is Material m)
            {
                m_props = new PropertyStore();
                m_props.CopyFrom(m.m_props);
                m_keywords = new HashSet<string>(m.m_keywords);
            }
        }

        public Shader shader { get => m_shader; set => m_shader = value; }

        public Color color { get => GetColor(s_color); set => SetColor(s_color, value); }

        public Texture mainTexture { get => GetTexture(s_mainTex); set => SetTexture(s_mainTex, value); }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// True only once a colour, float or texture has been set under this id on the material,
        /// unlike Unity, which checks whether the material's shader declares the property.
        /// </summary>
        public bool HasProperty(int nameID) => m_props.Has(nameID);

        public Color GetColor(int nameID) => m_props.GetColor(nameID);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_props.colors[nameID] = value;

        public float GetFloat(int nameID) => m_props.GetFloat(nameID);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_props.floats[nameID] = value;

        public Texture GetTexture(int nameID) => m_props.GetTexture(nameID);
        public void SetTexture(int nameID, Texture value) => m_props.textures[nameID] = value;

        public void EnableKeyword(string keyword) { if (keyword != null) m_keywords.Add(keyword); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertyStore m_props = new();

        public bool isEmpty => m_props.IsEmpty;
        public void Clear() => m_props.Clear();

        public void SetColor(int nameID, Color value) => m_props.colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_props.GetColor(nameID);

        public void SetFloat(int nameID, float value) => m_props.floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_props.GetFloat(nameID);
    }

    public class Renderer : Component
    {
        internal bool m_enabled = true;
        internal Material[] m_materials = Array.Empty<Material>();
        internal bool[] m_instanced = Array.Empty<bool>();
        internal Dictionary<int, PropertyStore> m_slotBlocks = new();   // per material index

        public bool enabled { get => m_enabled; set => m_enabled = value; }

        // A clone shares the material references but makes its own instances on first .material access.
        internal override void AfterClone(Object source)
        {
            m_instanced = new bool[m_materials.Length];
        }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                if (m_materials.Length == 0) { m_materials = new Material[1]; m_instanced = new bool[1]; }
                m_materials[0] = value;
                m_instanced[0] = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
        }

        // First access replaces the shared material with this renderer's own copy, as the engine does.
        public Material material
        {
            get => Instance(0);
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_materials.Length; i++) Instance(i);
                return (Material[])m_materials.Clone();
            }
        }

        private Material Instance(int i)
        {
            if (i >= m_materials.Length || m_materials[i] is null)
            {
                // No material to copy: the renderer gets a new plain one of its own.
                if (m_materials.Length <= i)
                {
                    Array.Resize(ref m_materials, i + 1);
                    Array.Resize(ref m_instanced, i + 1);
                }
                m_materials[i] = new Material(Shader.Find("Standard")) { name = "Default-Material (Instance)" };
                m_instanced[i] = true;
                return m_materials[i];
            }
            if (!m_instanced[i] || !m_materials[i])
            {
                Material src = m_materials[i];
                var copy = new Material(src) { name = src.name.EndsWith(" (Instance)") ? src.name : src.name + " (Instance)" };
                m_materials[i] = copy;
                m_instanced[i] = true;
            }
            return m_materials[i];
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null || properties.isEmpty) { m_slotBlocks.Remove(materialIndex); return; }
            var store = new PropertyStore();
            store.CopyFrom(properties.m_props);
            m_slotBlocks[materialIndex] = store;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            dest.Clear();
            if (m_slotBlocks.TryGetValue(materialIndex, out PropertyStore s)) dest.m_props.CopyFrom(s);
        }

        internal virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;

        // World-space box of the mesh bounds (a unit box when there is no mesh) through the transform.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh;
                Bounds local = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one);
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = local.center, e = local.extents;
                Bounds world = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    world.Encapsulate(m.MultiplyPoint3x4(corner));
                }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        internal Mesh m_sharedMesh;
        internal bool m_updateWhenOffscreen;
        internal bool m_forceMatrixRecalculationPerRender;

        public Mesh sharedMesh { get => m_sharedMesh; set => m_sharedMesh = value; }
        public bool updateWhenOffscreen { get => m_updateWhenOffscreen; set => m_updateWhenOffscreen = value; }
        public bool forceMatrixRecalculationPerRender { get => m_forceMatrixRecalculationPerRender; set => m_forceMatrixRecalculationPerRender = value; }

        internal override Mesh BoundsMesh => m_sharedMesh;

        // Nothing is skinned here: the baked mesh is the shared mesh's own geometry (empty without one).
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            mesh.Clear();
            if (m_sharedMesh == null) return;
            mesh.CopyGeometryFrom(m_sharedMesh);
        }
    }

    public sealed class Mesh : Object
    {
        internal Vector3[] m_vertices = Array.Empty<Vector3>();
        internal int[] m_triangles = Array.Empty<int>();
        internal Bounds m_bounds;
        internal bool m_readable = true;

        public Mesh() { }

        public bool isReadable => m_readable;

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
        }

        public int[] triangles
        {
            get => (int[])m_triangles.Clone();
        }

        public Bounds bounds { get => m_bounds; }

        public void Clear() => Clear(true);

        public void Clear(bool keepVertexLayout)
        {
            m_vertices = Array.Empty<Vector3>();
            m_triangles = Array.Empty<int>();
            m_bounds = default;
        }

        internal void CopyGeometryFrom(Mesh src)
        {
            m_vertices = (Vector3[])src.m_vertices.Clone();
            m_triangles = (int[])src.m_triangles.Clone();
            m_bounds = src.m_bounds;
        }
    }

    public sealed class MeshFilter : Component
    {
        internal Mesh m_sharedMesh;

        public Mesh sharedMesh { get => m_sharedMesh; set { m_sharedMesh = value; } }
    }

    public sealed class LODGroup : Component
    {
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }

    public sealed class Light : Behaviour
    {
        internal LightType m_type = LightType.Point;
        internal Color m_color = Color.white;
        internal float m_intensity = 1f;
        internal float m_range = 10f;
        internal float m_spotAngle = 30f;
        internal float m_innerSpotAngle = 21.80208f;
        internal LightShadows m_shadows = LightShadows.None;
        internal LightRenderMode m_renderMode = LightRenderMode.Auto;
        internal int m_cullingMask = -1;

        public LightType type { get => m_type; set => m_type = value; }
        public Color color { get => m_color; set => m_color = value; }
        public float intensity { get => m_intensity; set => m_intensity = value; }
        public float range { get => m_range; set => m_range = value; }
        public float spotAngle { get => m_spotAngle; set => m_spotAngle = value; }
        public float innerSpotAngle { get => m_innerSpotAngle; set => m_innerSpotAngle = value; }
        public LightShadows shadows { get => m_shadows; set => m_shadows = value; }
        public LightRenderMode renderMode { get => m_renderMode; set => m_renderMode = value; }
        public int cullingMask { get => m_cullingMask; set => m_cullingMask = value; }
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> s_live = new();

        internal float m_fieldOfView = 60f;
        internal float m_nearClipPlane = 0.3f;
        internal float m_farClipPlane = 1000f;
        internal CameraClearFlags m_clearFlags = CameraClearFlags.Skybox;
        internal Color m_backgroundColor = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        internal int m_cullingMask = -1;
        internal Rect m_rect = new Rect(0f, 0f, 1f, 1f);
        internal RenderTexture m_targetTexture;
        internal bool m_allowHDR = true;
        internal bool m_allowMSAA = true;

        public float fieldOfView { get => m_fieldOfView; set => m_fieldOfView = value; }
        public float nearClipPlane { get => m_nearClipPlane; set => m_nearClipPlane = value; }
        public float farClipPlane { get => m_farClipPlane; set => m_farClipPlane = value; }
        public CameraClearFlags clearFlags { get => m_clearFlags; set => m_clearFlags = value; }
        public Color backgroundColor { get => m_backgroundColor; set => m_backgroundColor = value; }
        public int cullingMask { get => m_cullingMask; set => m_cullingMask = value; }
        public Rect rect { get => m_rect; set => m_rect = value; }
        public RenderTexture targetTexture { get => m_targetTexture; set => m_targetTexture = value; }
        public bool allowHDR { get => m_allowHDR; set => m_allowHDR = value; }
        public bool allowMSAA { get => m_allowMSAA; set => m_allowMSAA = value; }
        private void OnEnable() { if (!s_live.Contains(this)) s_live.Add(this); }
        private void OnDisable() => s_live.Remove(this);
        internal override void OnEngineDestroyed() => s_live.Remove(this);

        public void CopyFrom(Camera other)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));
            m_fieldOfView = other.m_fieldOfView;
            m_nearClipPlane = other.m_nearClipPlane;
            m_farClipPlane = other.m_farClipPlane;
            m_clearFlags = other.m_clearFlags;
            m_backgroundColor = other.m_backgroundColor;
            m_cullingMask = other.m_cullingMask;
            m_rect = other.m_rect;
            m_targetTexture = other.m_targetTexture;
            m_allowHDR = other.m_allowHDR;
            m_allowMSAA = other.m_allowMSAA;
            if (transform != null && other.transform != null)
            {
                transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
                gameObject.layer = other.gameObject.layer;
            }
        }

        // Draws nothing: a solid-colour or skybox clear fills the target with the background colour.
        public void Render()
        {
            if (m_targetTexture == null) return;
            if (m_clearFlags == CameraClearFlags.SolidColor || m_clearFlags == CameraClearFlags.Skybox)
                m_targetTexture.Fill(m_backgroundColor);
        }
    }

    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7,
        ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16,
    }

    // Pixels are kept as Colors, row by row from the bottom (y = 0 is the bottom row, as in the engine).
    public class Texture : Object
    {
        internal int m_width, m_height;
        internal Color[] m_pixels = Array.Empty<Color>();

        public virtual int width { get => m_width; set => throw new NotSupportedException("Texture.width can't be set"); }
        public virtual int height { get => m_height; set => throw new NotSupportedException("Texture.height can't be set"); }

        internal void Allocate(int w, int h, Color fill)
        {
            if (w < 0 || h < 0) throw new ArgumentException("Texture size can't be negative");
            m_width = w;
            m_height = h;
            m_pixels = new Color[w * h];
            if (fill != default) Array.Fill(m_pixels, fill);
        }

        internal void Fill(Color c) => Array.Fill(m_pixels, StoreValue(c));

        internal virtual Color StoreValue(Color c) => c;

        internal Color Sample(int x, int y)
        {
            if (m_width == 0 || m_height == 0) return default;
            x = Math.Clamp(x, 0, m_width - 1);
            y = Math.Clamp(y, 0, m_height - 1);
            return m_pixels[y * m_width + x];
        }
    }

    public sealed class Texture2D : Texture
    {
        internal TextureFormat m_format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        /// <summary>
        /// The mipChain and linear arguments are ignored in this stub, so no mip levels exist,
        /// unlike Unity, where mipChain true gives the texture a mip chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_format = textureFormat;
            Allocate(width, height, default);
            Fill(default);
        }

        // 8-bit formats keep 8 bits per channel; formats without alpha read back opaque.
        internal override Color StoreValue(Color c)
        {
            switch (m_format)
            {
                case TextureFormat.RHalf: case TextureFormat.RGHalf: case TextureFormat.RGBAHalf:
                case TextureFormat.RFloat: case TextureFormat.RGFloat: case TextureFormat.RGBAFloat:
                    return c;
                case TextureFormat.RGB24: case TextureFormat.RGB565: case TextureFormat.DXT1:
                    return new Color(Q(c.r), Q(c.g), Q(c.b), 1f);
                case TextureFormat.Alpha8:
                    return new Color(1f, 1f, 1f, Q(c.a));
                case TextureFormat.R8: case TextureFormat.R16:
                    return new Color(Q(c.r), 0f, 0f, 1f);
                default:
                    return new Color(Q(c.r), Q(c.g), Q(c.b), Q(c.a));
            }
        }

        private static float Q(float v) => MathF.Round(Math.Clamp(v, 0f, 1f) * 255f) / 255f;

        public Color[] GetPixels() => (Color[])m_pixels.Clone();

        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_width, m_height, colors);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < blockWidth * blockHeight)
                throw new ArgumentException("Texture2D.SetPixels: the array is smaller than the block");
            if (x < 0 || y < 0 || x + blockWidth > m_width || y + blockHeight > m_height)
                throw new ArgumentException("Texture2D.SetPixels: the block is outside the texture");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    m_pixels[(y + j) * m_width + x + i] = StoreValue(colors[j * blockWidth + i]);
        }

        // Reads a block of the active render texture (a black screen when none is active) to (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
            {
                int dy = destY + j;
                if (dy < 0 || dy >= m_height) continue;
                for (int i = 0; i < w; i++)
                {
                    int dx = destX + i;
                    if (dx < 0 || dx >= m_width) continue;
                    int px = sx + i, py = sy + j;
                    Color c;
                    if (rt != null) c = px >= 0 && py >= 0 && px < rt.m_width && py < rt.m_height ? rt.m_pixels[py * rt.m_width + px] : default;
                    else c = Color.black;
                    m_pixels[dy * m_width + dx] = StoreValue(c);
                }
            }
        }

        /// <summary>
        /// Does nothing in this stub; unlike Unity, there is no GPU copy to upload, and SetPixels
        /// and ReadPixels already write straight into the kept pixels.
        /// </summary>
        public void Apply() { }
    }

    public sealed class RenderTexture : Texture
    {
        private static RenderTexture s_active;

        /// <summary>
        /// The depth and format arguments are ignored, and StoreValue is not overridden, so pixels
        /// keep full float colours whatever format is asked for, unlike Unity, where the format
        /// sets the stored precision.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            Allocate(width, height, default);
        }

        public static RenderTexture active { get => s_active; set => s_active = value; }

        /// <summary>
        /// Here Release only resets every pixel to the default colour and the texture keeps its
        /// size, whereas Unity frees the texture's hardware resources.
        /// </summary>
        public void Release() { Fill(default); }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            // Every call makes a new texture and nothing is pooled, unlike Unity, which can hand
            // back a released temporary of matching size and format.
            var rt = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp is null) return;
            if (ReferenceEquals(s_active, temp)) s_active = null;
            temp.Release();
        }
    }

    public static class Graphics
    {
        // Copies src into dst scaled with nearest sampling (a null dst is the screen: nothing to keep).
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source is null || dest is null) return;
            for (int y = 0; y < dest.m_height; y++)
            {
                int sy = source.m_height == 0 ? 0 : (int)((y + 0.5f) * source.m_height / dest.m_height);
                for (int x = 0; x < dest.m_width; x++)
                {
                    int sx = source.m_width == 0 ? 0 : (int)((x + 0.5f) * source.m_width / dest.m_width);
                    dest.m_pixels[y * dest.m_width + x] = source.Sample(sx, sy);
                }
            }
        }
    }

    public static class ImageConversion
    {
        // A real PNG: 8-bit RGBA, top row first, zlib-compressed IDAT.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            return Png.Encode(tex.m_width, tex.m_height, tex.m_pixels);
        }
    }

    internal static class Png
    {
        private static readonly uint[] s_crcTable = MakeCrcTable();

        internal static byte[] Encode(int width, int height, Color[] pixels)
        {
            var raw = new byte[(width * 4 + 1) * height];
            int o = 0;
            for (int row = height - 1; row >= 0; row--)
            {
                raw[o++] = 0; // filter: none
                for (int x = 0; x < width; x++)
                {
                    Color c = pixels[row * width + x];
                    raw[o++] = B(c.r); raw[o++] = B(c.g); raw[o++] = B(c.b); raw[o++] = B(c.a);
                }
            }
            byte[] compressed;
            using (var ms = new MemoryStream())
            {
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true)) z.Write(raw, 0, raw.Length);
                compressed = ms.ToArray();
            }
            using var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var ihdr = new byte[13];
            WriteBE(ihdr, 0, (uint)width);
            WriteBE(ihdr, 4, (uint)height);
            ihdr[8] = 8;  // bit depth
            ihdr[9] = 6;  // colour type RGBA
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", compressed);
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static byte B(float v) => (byte)MathF.Round(Math.Clamp(float.IsNaN(v) ? 0f : v, 0f, 1f) * 255f);

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4];
            WriteBE(len, 0, (uint)data.Length);
            s.Write(len);
            var td = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) td[i] = (byte)type[i];
            Buffer.BlockCopy(data, 0, td, 4, data.Length);
            s.Write(td);
            var crc = new byte[4];
            WriteBE(crc, 0, Crc32(td));
            s.Write(crc);
        }

        private static void WriteBE(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        private static uint[] MakeCrcTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        internal static uint Crc32(byte[] data)
        {
            uint c = 0xFFFFFFFFu;
            foreach (byte b in data) c = s_crcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }
    }

    public static class ScreenCapture
    {
        private static readonly List<string> s_pending = new();
        private static bool s_hooked;

        // Written at the end of the frame, as the engine does: a blank (black, opaque) PNG of the screen's size.
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);

        /// <summary>
        /// superSize is ignored in this stub, so the image always has the screen's size (clamped to
        /// 1 to 4096 per side), unlike Unity, which multiplies the resolution by superSize.
        /// </summary>
        public static void CaptureScreenshot(string filename, int superSize)
        {
            if (string.IsNullOrEmpty(filename)) return;
            lock (s_pending)
            {
                s_pending.Add(filename);
                if (!s_hooked) { s_hooked = true; EngineLoop.AfterFrame += WritePending; }
            }
        }

        private static void WritePending()
        {
            string[] files;
            lock (s_pending) { files = s_pending.ToArray(); s_pending.Clear(); }
            if (files.Length == 0) return;
            int w = Math.Clamp(Screen.width, 1, 4096), h = Math.Clamp(Screen.height, 1, 4096);
            var pixels = new Color[w * h];
            Array.Fill(pixels, Color.black);
            byte[] png = Png.Encode(w, h, pixels);
            foreach (string f in files)
            {
                try
                {
                    string dir = Path.GetDirectoryName(Path.GetFullPath(f));
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllBytes(f, png);
                }
                catch (Exception e) { Debug.LogError("ScreenCapture: " + e.Message); }
            }
        }
    }

    public sealed class Sprite : Object
    {
        internal Texture2D m_texture;
        internal Rect m_rect;
        internal float m_pixelsPerUnit = 100f;

        private Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) return null;
            if (rect.x < 0 || rect.y < 0 || rect.x + rect.width > texture.width + 0.001f || rect.y + rect.height > texture.height + 0.001f)
            {
                Debug.LogError("Could not create sprite: the rectangle is outside the texture.");
                return null;
            }
            return new Sprite
            {
                m_texture = texture,
                m_rect = rect,
                m_pixelsPerUnit = pixelsPerUnit,
            };
        }

        public Texture2D texture => m_texture;
        public Rect textureRect => m_rect;
        public float pixelsPerUnit => m_pixelsPerUnit;
    }

    public sealed class RenderSettings : Object
    {
        private RenderSettings() { }

        public static bool fog { get; set; }
    }
}
