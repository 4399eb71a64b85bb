// Stand-in for the Unity engine's rendering types (see README.md): renderers, materials, lights, cameras, textures (real PNG encoding), sprites, meshes; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }

    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
}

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

        internal static string NameOfID(int id)
        {
            lock (s_ids) return id >= 1 && id <= s_names.Count ? s_names[id - 1] : null;
        }

        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (s_found)
            {
                if (s_found.TryGetValue(name, out Shader s) && s) return s;
                return s_found[name] = new Shader(name);
            }
        }

        public int renderQueue => 2000;
        public bool isSupported => true;
    }

    // Property values by id, shared by Material and MaterialPropertyBlock.
    internal sealed class PropertyStore
    {
        internal Dictionary<int, Color> colors = new();
        internal Dictionary<int, float> floats = new();
        internal Dictionary<int, Vector4> vectors = new();
        internal Dictionary<int, Texture> textures = new();

        internal bool IsEmpty => colors.Count == 0 && floats.Count == 0 && vectors.Count == 0 && textures.Count == 0;
        internal bool Has(int id) => colors.ContainsKey(id) || floats.ContainsKey(id) || vectors.ContainsKey(id) || textures.ContainsKey(id);

        internal void Clear()
        {
            colors.Clear(); floats.Clear(); vectors.Clear(); textures.Clear();
        }

        internal void CopyFrom(PropertyStore o)
        {
            colors = new Dictionary<int, Color>(o.colors);
            floats = new Dictionary<int, float>(o.floats);
            vectors = new Dictionary<int, Vector4>(o.vectors);
            textures = new Dictionary<int, Texture>(o.textures);
        }

        internal Color GetColor(int id)
        {
            if (colors.TryGetValue(id, out Color c)) return c;
            if (vectors.TryGetValue(id, out Vector4 v)) return v;
            return default;
        }

        internal Vector4 GetVector(int id)
        {
            if (vectors.TryGetValue(id, out Vector4 v)) return v;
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
        internal int m_renderQueue = -1;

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
            m_renderQueue = source.m_renderQueue;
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

        public int renderQueue
        {
            get => m_renderQueue >= 0 ? m_renderQueue : (m_shader ? m_shader.renderQueue : 2000);
            set => m_renderQueue = value;
        }

        public string[] shaderKeywords
        {
            get { var a = new string[m_keywords.Count]; m_keywords.CopyTo(a); return a; }
            set { m_keywords = new HashSet<string>(value ?? Array.Empty<string>()); }
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_props.Has(nameID);

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_props.GetColor(nameID);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_props.colors[nameID] = value;

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_props.GetFloat(nameID);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_props.floats[nameID] = value;

        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);

        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => m_props.GetVector(nameID);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_props.vectors[nameID] = value;

        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_props.GetTexture(nameID);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_props.textures[nameID] = value;

        public void EnableKeyword(string keyword) { if (keyword != null) m_keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { if (keyword != null) m_keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) => keyword != null && m_keywords.Contains(keyword);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat is null) return;
            m_props.CopyFrom(mat.m_props);
            m_keywords = new HashSet<string>(mat.m_keywords);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertyStore m_props = new();

        public bool isEmpty => m_props.IsEmpty;
        public void Clear() => m_props.Clear();

        public bool HasProperty(string name) => m_props.Has(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_props.Has(nameID);
        public bool HasColor(string name) => HasColor(Shader.PropertyToID(name));
        public bool HasColor(int nameID) => m_props.colors.ContainsKey(nameID);
        public bool HasFloat(string name) => HasFloat(Shader.PropertyToID(name));
        public bool HasFloat(int nameID) => m_props.floats.ContainsKey(nameID);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_props.colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_props.GetColor(nameID);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_props.floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_props.GetFloat(nameID);

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_props.vectors[nameID] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => m_props.GetVector(nameID);

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_props.textures[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_props.GetTexture(nameID);
    }

    public class Renderer : Component
    {
        internal bool m_enabled = true;
        internal Material[] m_materials = Array.Empty<Material>();
        internal bool[] m_instanced = Array.Empty<bool>();
        internal PropertyStore m_block;                         // the whole renderer's block
        internal Dictionary<int, PropertyStore> m_slotBlocks = new();   // per material index
        internal ShadowCastingMode m_shadowCastingMode = ShadowCastingMode.On;
        internal bool m_receiveShadows = true;
        internal int m_sortingOrder;

        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isVisible => m_enabled && gameObject != null && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get => m_shadowCastingMode; set => m_shadowCastingMode = value; }
        public bool receiveShadows { get => m_receiveShadows; set => m_receiveShadows = value; }
        public int sortingOrder { get => m_sortingOrder; set => m_sortingOrder = value; }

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
            set
            {
                m_materials = value != null ? (Material[])value.Clone() : Array.Empty<Material>();
                m_instanced = new bool[m_materials.Length];
            }
        }

        // First access replaces the shared material with this renderer's own copy, as the engine does.
        public Material material
        {
            get => Instance(0);
            set
            {
                sharedMaterial = value;
                if (m_instanced.Length > 0) m_instanced[0] = true;
            }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_materials.Length; i++) Instance(i);
                return (Material[])m_materials.Clone();
            }
            set
            {
                sharedMaterials = value;
                for (int i = 0; i < m_instanced.Length; i++) m_instanced[i] = true;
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

        public bool HasPropertyBlock() => (m_block != null && !m_block.IsEmpty) || m_slotBlocks.Count > 0;

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty) { m_block = null; return; }
            m_block = new PropertyStore();
            m_block.CopyFrom(properties.m_props);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null || properties.isEmpty) { m_slotBlocks.Remove(materialIndex); return; }
            var store = new PropertyStore();
            store.CopyFrom(properties.m_props);
            m_slotBlocks[materialIndex] = store;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            dest.Clear();
            if (m_block != null) dest.m_props.CopyFrom(m_block);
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

        public Bounds localBounds
        {
            get
            {
                Mesh mesh = BoundsMesh;
                return mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        internal Mesh m_sharedMesh;
        internal Transform[] m_bones = Array.Empty<Transform>();
        internal Transform m_rootBone;
        internal bool m_updateWhenOffscreen;
        internal bool m_forceMatrixRecalculationPerRender;

        public Mesh sharedMesh { get => m_sharedMesh; set => m_sharedMesh = value; }
        public Transform[] bones { get => (Transform[])m_bones.Clone(); set => m_bones = value != null ? (Transform[])value.Clone() : Array.Empty<Transform>(); }
        public Transform rootBone { get => m_rootBone; set => m_rootBone = value; }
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
        internal Vector3[] m_normals = Array.Empty<Vector3>();
        internal Vector2[] m_uv = Array.Empty<Vector2>();
        internal int[] m_triangles = Array.Empty<int>();
        internal Bounds m_bounds;
        internal bool m_readable = true;

        public Mesh() { }

        public bool isReadable => m_readable;
        public int vertexCount => m_vertices.Length;
        public int subMeshCount => 1;

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set { m_vertices = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>(); RecalculateBounds(); }
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_normals.Clone();
            set => m_normals = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>();
        }

        public Vector2[] uv
        {
            get => (Vector2[])m_uv.Clone();
            set => m_uv = value != null ? (Vector2[])value.Clone() : Array.Empty<Vector2>();
        }

        public int[] triangles
        {
            get => (int[])m_triangles.Clone();
            set
            {
                int[] t = value ?? Array.Empty<int>();
                foreach (int i in t)
                    if (i < 0 || i >= m_vertices.Length)
                        throw new ArgumentException("Mesh.triangles: some indices are referencing out of bounds vertices.");
                m_triangles = (int[])t.Clone();
                RecalculateBounds();
            }
        }

        public Bounds bounds { get => m_bounds; set => m_bounds = value; }

        public int[] GetTriangles(int submesh) => triangles;
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetTriangles(int[] tris, int submesh) => triangles = tris;
        public void SetTriangles(List<int> tris, int submesh) => triangles = tris?.ToArray();

        public void Clear() => Clear(true);

        public void Clear(bool keepVertexLayout)
        {
            m_vertices = Array.Empty<Vector3>();
            m_normals = Array.Empty<Vector3>();
            m_uv = Array.Empty<Vector2>();
            m_triangles = Array.Empty<int>();
            m_bounds = default;
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            for (int i = 1; i < m_vertices.Length; i++) b.Encapsulate(m_vertices[i]);
            m_bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            for (int t = 0; t + 2 < m_triangles.Length; t += 3)
            {
                int a = m_triangles[t], b = m_triangles[t + 1], c = m_triangles[t + 2];
                Vector3 face = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }

        internal void CopyGeometryFrom(Mesh src)
        {
            m_vertices = (Vector3[])src.m_vertices.Clone();
            m_normals = (Vector3[])src.m_normals.Clone();
            m_uv = (Vector2[])src.m_uv.Clone();
            m_triangles = (int[])src.m_triangles.Clone();
            m_bounds = src.m_bounds;
        }
    }

    public sealed class MeshFilter : Component
    {
        internal Mesh m_sharedMesh;
        internal bool m_meshInstanced;

        internal override void AfterClone(Object source) => m_meshInstanced = false;

        public Mesh sharedMesh { get => m_sharedMesh; set { m_sharedMesh = value; m_meshInstanced = false; } }

        // First access gives this filter its own copy of the shared mesh, as the engine does.
        public Mesh mesh
        {
            get
            {
                if (m_sharedMesh == null)
                {
                    m_sharedMesh = new Mesh();
                    m_meshInstanced = true;
                }
                else if (!m_meshInstanced)
                {
                    var copy = new Mesh { name = m_sharedMesh.name + " Instance" };
                    copy.CopyGeometryFrom(m_sharedMesh);
                    m_sharedMesh = copy;
                    m_meshInstanced = true;
                }
                return m_sharedMesh;
            }
            set { m_sharedMesh = value; m_meshInstanced = true; }
        }
    }

    public sealed class LODGroup : Component
    {
        internal bool m_enabled = true;
        internal float m_size = 1f;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public float size { get => m_size; set => m_size = value; }
        public int lodCount => 0;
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
        internal float m_shadowStrength = 1f;
        internal LightRenderMode m_renderMode = LightRenderMode.Auto;
        internal int m_cullingMask = -1;
        internal float m_bounceIntensity = 1f;

        public LightType type { get => m_type; set => m_type = value; }
        public Color color { get => m_color; set => m_color = value; }
        public float intensity { get => m_intensity; set => m_intensity = value; }
        public float range { get => m_range; set => m_range = value; }
        public float spotAngle { get => m_spotAngle; set => m_spotAngle = value; }
        public float innerSpotAngle { get => m_innerSpotAngle; set => m_innerSpotAngle = value; }
        public LightShadows shadows { get => m_shadows; set => m_shadows = value; }
        public float shadowStrength { get => m_shadowStrength; set => m_shadowStrength = value; }
        public LightRenderMode renderMode { get => m_renderMode; set => m_renderMode = value; }
        public int cullingMask { get => m_cullingMask; set => m_cullingMask = value; }
        public float bounceIntensity { get => m_bounceIntensity; set => m_bounceIntensity = value; }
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
        internal float m_depth = -1f;
        internal bool m_orthographic;
        internal float m_orthographicSize = 5f;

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
        public float depth { get => m_depth; set => m_depth = value; }
        public bool orthographic { get => m_orthographic; set => m_orthographic = value; }
        public float orthographicSize { get => m_orthographicSize; set => m_orthographicSize = value; }

        public int pixelWidth => m_targetTexture != null ? m_targetTexture.width : Mathf.RoundToInt(Screen.width * m_rect.width);
        public int pixelHeight => m_targetTexture != null ? m_targetTexture.height : Mathf.RoundToInt(Screen.height * m_rect.height);
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        // The enabled camera tagged MainCamera, else the first enabled camera.
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera c in s_live)
                {
                    if (!c || !c.isActiveAndEnabled) continue;
                    if (c.CompareTag("MainCamera")) return c;
                    first ??= c;
                }
                return first;
            }
        }

        public static Camera current => null;
        public static Camera[] allCameras => s_live.FindAll(c => c && c.isActiveAndEnabled).ToArray();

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
            m_depth = other.m_depth;
            m_orthographic = other.m_orthographic;
            m_orthographicSize = other.m_orthographicSize;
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

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            float h = pixelHeight, w = pixelWidth;
            if (Mathf.Approximately(local.z, 0f)) return new Vector3(w * 0.5f, h * 0.5f, 0f);
            float f = 0.5f * h / Mathf.Tan(m_fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(w * 0.5f + local.x / local.z * f, h * 0.5f + local.y / local.z * f, local.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 s = WorldToScreenPoint(position);
            return new Vector3(pixelWidth > 0 ? s.x / pixelWidth : 0f, pixelHeight > 0 ? s.y / pixelHeight : 0f, s.z);
        }
    }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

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
        internal FilterMode m_filterMode = FilterMode.Bilinear;
        internal TextureWrapMode m_wrapMode = TextureWrapMode.Repeat;
        internal int m_anisoLevel = 1;

        public virtual int width { get => m_width; set => throw new NotSupportedException("Texture.width can't be set"); }
        public virtual int height { get => m_height; set => throw new NotSupportedException("Texture.height can't be set"); }
        public FilterMode filterMode { get => m_filterMode; set => m_filterMode = value; }
        public TextureWrapMode wrapMode { get => m_wrapMode; set => m_wrapMode = value; }
        public int anisoLevel { get => m_anisoLevel; set => m_anisoLevel = value; }
        public virtual bool isReadable => true;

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
        internal bool m_mipChain;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_format = textureFormat;
            m_mipChain = mipChain;
            Allocate(width, height, default);
            Fill(default);
        }

        public TextureFormat format => m_format;
        public int mipmapCount => m_mipChain ? 1 + (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(m_width, m_height)))) : 1;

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

        public Color GetPixel(int x, int y) => Sample(x, y);

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return;
            m_pixels[y * m_width + x] = StoreValue(color);
        }

        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        public Color[] GetPixels(int miplevel) => GetPixels();

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || x + blockWidth > m_width || y + blockHeight > m_height)
                throw new ArgumentException("Texture2D.GetPixels: the block is outside the texture");
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                Array.Copy(m_pixels, (y + j) * m_width + x, result, j * blockWidth, blockWidth);
            return result;
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_width, m_height, colors);
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);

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

        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        public bool Reinitialize(int width, int height)
        {
            Allocate(width, height, default);
            Fill(default);
            return true;
        }
    }

    public sealed class RenderTexture : Texture
    {
        private static RenderTexture s_active;
        internal int m_depth;
        internal RenderTextureFormat m_format;
        internal bool m_created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_depth = depth;
            m_format = format;
            Allocate(width, height, default);
        }

        public static RenderTexture active { get => s_active; set => s_active = value; }

        public int depth { get => m_depth; set => m_depth = value; }
        public RenderTextureFormat format { get => m_format; set => m_format = value; }

        public bool Create() { m_created = true; return true; }
        public bool IsCreated() => m_created;
        public void Release() { m_created = false; Fill(default); }

        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
            rt.m_created = true;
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

        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => Blit(source, dest);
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
        internal Vector2 m_pivot;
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
                m_pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                m_pixelsPerUnit = pixelsPerUnit,
            };
        }

        public Texture2D texture => m_texture;
        public Rect rect => m_rect;
        public Rect textureRect => m_rect;
        public Vector2 pivot => m_pivot;
        public float pixelsPerUnit => m_pixelsPerUnit;

        public Bounds bounds => new Bounds(
            new Vector3((m_rect.width * 0.5f - m_pivot.x) / m_pixelsPerUnit, (m_rect.height * 0.5f - m_pivot.y) / m_pixelsPerUnit, 0f),
            new Vector3(m_rect.width / m_pixelsPerUnit, m_rect.height / m_pixelsPerUnit, 0f));
    }

    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public sealed class RenderSettings : Object
    {
        private RenderSettings() { }

        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
    }
}
