// Stand-in for Unity's meshes and rendering objects as state holders: Mesh (vertices, normals,
// triangles, submeshes, bounds, isReadable), MeshFilter, Renderer/MeshRenderer, Material, Shader,
// Texture/Texture2D and Sprite. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector4[] m_tangents = new Vector4[0];
        private Vector2[] m_uv = new Vector2[0], m_uv2 = new Vector2[0];
        private Color[] m_colors = new Color[0];
        private List<int[]> m_submeshes = new List<int[]> { new int[0] };
        private Bounds m_bounds;
        private bool m_readable = true;

        public Mesh() { }

        public bool isReadable => m_readable;
        // Unity: after UploadMeshData(true) the data lives on the GPU only and reads give nothing.
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) m_readable = false; }

        private T[] Read<T>(T[] data)
        {
            if (m_readable) return (T[])data.Clone();
            Debug.LogError("Not allowed to access vertices on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)");
            return new T[0];
        }

        public Vector3[] vertices { get => Read(m_vertices); set => m_vertices = value ?? new Vector3[0]; }
        public Vector3[] normals { get => Read(m_normals); set => m_normals = value ?? new Vector3[0]; }
        public Vector4[] tangents { get => Read(m_tangents); set => m_tangents = value ?? new Vector4[0]; }
        public Vector2[] uv { get => Read(m_uv); set => m_uv = value ?? new Vector2[0]; }
        public Vector2[] uv2 { get => Read(m_uv2); set => m_uv2 = value ?? new Vector2[0]; }
        public Color[] colors { get => Read(m_colors); set => m_colors = value ?? new Color[0]; }
        public int vertexCount => m_vertices.Length;
        public Bounds bounds { get => m_bounds; set => m_bounds = value; }

        public int subMeshCount
        {
            get => m_submeshes.Count;
            set
            {
                while (m_submeshes.Count < value) m_submeshes.Add(new int[0]);
                if (m_submeshes.Count > value) m_submeshes.RemoveRange(value, m_submeshes.Count - value);
            }
        }

        public int[] triangles
        {
            get => Read(m_submeshes.SelectMany(t => t).ToArray());
            // Unlike Unity, which rejects triangle indices that point past the vertex array, this
            // stub stores any indices, so a bad index shows up only later, as an index error in
            // RecalculateNormals.
            set { m_submeshes = new List<int[]> { (int[])value.Clone() }; RecalculateBounds(); }
        }
        public int[] GetTriangles(int submesh) => Read(m_submeshes[submesh]);
        public void SetTriangles(int[] tris, int submesh) => SetTriangles(tris, submesh, true);
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds)
        {
            m_submeshes[submesh] = (int[])tris.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); else if (channel == 1) uv2 = uvs.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs) => SetUVs(channel, uvs.ToList());
        public void SetColors(Color[] c) => colors = (Color[])c.Clone();
        public void MarkDynamic() { }
        /// <summary>
        /// Unity computes tangents from the normals and UVs, but this stub only sizes the array to
        /// the vertex count and leaves every tangent zero.
        /// </summary>
        public void RecalculateTangents() => m_tangents = new Vector4[m_vertices.Length];
        /// <summary>
        /// Unity's Clear removes all vertex data, but this stub leaves tangents, uv2 and colors in
        /// place, so they can outlive the vertices they belonged to.
        /// </summary>
        public void Clear() { m_vertices = new Vector3[0]; m_normals = new Vector3[0]; m_uv = new Vector2[0]; m_submeshes = new List<int[]> { new int[0] }; m_bounds = default; }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = default; return; }
            Vector3 mn = m_vertices[0], mx = m_vertices[0];
            foreach (var v in m_vertices) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            m_bounds = new Bounds((mn + mx) * 0.5f, mx - mn);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (var t in m_submeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(m_vertices[t[i + 1]] - m_vertices[t[i]], m_vertices[t[i + 2]] - m_vertices[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            m_normals = n.Select(v => v.normalized).ToArray();
        }

        internal override void OnCloned(Object original)
        {
            var o = (Mesh)original;
            m_vertices = o.m_vertices; m_normals = o.m_normals; m_tangents = o.m_tangents; m_uv = o.m_uv; m_uv2 = o.m_uv2; m_colors = o.m_colors;
            m_submeshes = o.m_submeshes.ToList(); m_bounds = o.m_bounds; m_readable = o.m_readable;
        }

        // A unit cube (or its stand-in for the other primitives), centred on the origin.
        internal static Mesh Primitive(PrimitiveType type)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var t = new List<int>();
            foreach (var axis in new[] { Vector3.right, Vector3.up, Vector3.forward, Vector3.left, Vector3.down, Vector3.back })
            {
                Vector3 a = new Vector3(axis.y, axis.z, axis.x), b = Vector3.Cross(axis, a);
                int s = v.Count;
                foreach (var c in new[] { -a - b, -a + b, a + b, a - b })
                {
                    v.Add((axis + c) * 0.5f);
                    n.Add(axis);
                }
                t.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
            }
            var mesh = new Mesh { name = type.ToString(), vertices = v.ToArray(), normals = n.ToArray() };
            mesh.triangles = t.ToArray();
            return mesh;
        }
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] internal Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public Mesh mesh
        {
            get
            {
                if (m_Mesh && !m_Mesh.name.EndsWith(" Instance")) { m_Mesh = Instantiate(m_Mesh); m_Mesh.name = m_Mesh.name.Replace("(Clone)", " Instance"); }
                return m_Mesh;
            }
            set => m_Mesh = value;
        }
    }

    public class Renderer : Component
    {
        [SerializeField] internal bool m_Enabled = true;
        [SerializeField] internal Material[] m_Materials = new Material[0];
        private bool m_instanced;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        /// <summary>
        /// Unity reports whether any camera sees the renderer, but this stub knows no cameras and
        /// only combines enabled with the object's active state.
        /// </summary>
        public bool isVisible => m_Enabled && gameObject.activeInHierarchy;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        // Unity gives each renderer its own copies on the first access of material(s).
        public Material[] materials
        {
            get
            {
                if (!m_instanced)
                {
                    m_Materials = m_Materials.Select(m => m ? new Material(m) { name = m.name + " (Instance)" } : m).ToArray();
                    m_instanced = true;
                }
                return (Material[])m_Materials.Clone();
            }
            set { m_Materials = (Material[])value.Clone(); m_instanced = true; }
        }
        public Material material
        {
            get { var m = materials; return m.Length > 0 ? m[0] : null; }
            set { sharedMaterial = value; m_instanced = true; }
        }

        public virtual Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                Bounds local = mf && mf.sharedMesh ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                var b = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                foreach (var sx in new[] { -1f, 1f }) foreach (var sy in new[] { -1f, 1f }) foreach (var sz in new[] { -1f, 1f })
                            b.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3(sx, sy, sz))));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        internal static readonly Dictionary<int, object> s_globals = new Dictionary<int, object>();

        public int renderQueue { get; set; } = 2000;
        public bool isSupported => true;

        public static Shader Find(string name)
        {
            // Unity returns null for a shader name it cannot find, but this stub makes and caches
            // a shader for any name, so a lookup never fails.
            if (!s_shaders.TryGetValue(name, out var s)) s_shaders[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }

        public static void SetGlobalColor(string name, Color value) => SetGlobalColor(PropertyToID(name), value);
        public static void SetGlobalColor(int id, Color value) => s_globals[id] = value;
        public static Color GetGlobalColor(string name) => GetGlobalColor(PropertyToID(name));
        public static Color GetGlobalColor(int id) => s_globals.TryGetValue(id, out var v) && v is Color c ? c : (v is Vector4 w ? (Color)w : default);
        public static void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(PropertyToID(name), value);
        public static void SetGlobalVector(int id, Vector4 value) => s_globals[id] = value;
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
        public static Vector4 GetGlobalVector(int id) => s_globals.TryGetValue(id, out var v) && v is Vector4 w ? w : (v is Color c ? (Vector4)c : default);
        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static void SetGlobalFloat(int id, float value) => s_globals[id] = value;
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static float GetGlobalFloat(int id) => s_globals.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public static void SetGlobalTexture(string name, Texture value) => s_globals[PropertyToID(name)] = value;
        public static void EnableKeyword(string keyword) => s_globals[PropertyToID("keyword:" + keyword)] = true;
        public static void DisableKeyword(string keyword) => s_globals.Remove(PropertyToID("keyword:" + keyword));
    }

    public class Material : Object
    {
        private Dictionary<int, object> m_props = new Dictionary<int, object>();
        private HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
            renderQueue = source.renderQueue;
        }

        public Shader shader { get; set; }
        /// <summary>
        /// Unity's getter falls back to the shader's queue when none is set, but here an unset
        /// queue stays -1 and the shader's renderQueue is never read.
        /// </summary>
        public int renderQueue { get; set; } = -1;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public string[] shaderKeywords { get => m_keywords.ToArray(); set => m_keywords = new HashSet<string>(value); }

        /// <summary>
        /// Unity answers from the properties the shader declares, but this stub only knows
        /// properties set on or copied into this material, so a property never set gives false.
        /// </summary>
        public bool HasProperty(string n) => m_props.ContainsKey(Shader.PropertyToID(n));
        public bool HasProperty(int id) => m_props.ContainsKey(id);
        public void SetColor(string n, Color v) => m_props[Shader.PropertyToID(n)] = v;
        public void SetColor(int id, Color v) => m_props[id] = v;
        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
        public Color GetColor(int id) => m_props.TryGetValue(id, out var v) ? (v is Color c ? c : v is Vector4 w ? (Color)w : default) : (id == Shader.PropertyToID("_Color") ? Color.white : default);
        public void SetVector(string n, Vector4 v) => m_props[Shader.PropertyToID(n)] = v;
        public void SetVector(int id, Vector4 v) => m_props[id] = v;
        public Vector4 GetVector(string n) => GetVector(Shader.PropertyToID(n));
        public Vector4 GetVector(int id) => m_props.TryGetValue(id, out var v) ? (v is Vector4 w ? w : v is Color c ? (Vector4)c : default) : default;
        public void SetFloat(string n, float v) => m_props[Shader.PropertyToID(n)] = v;
        public void SetFloat(int id, float v) => m_props[id] = v;
        public float GetFloat(string n) => GetFloat(Shader.PropertyToID(n));
        public float GetFloat(int id) => m_props.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public void SetInt(string n, int v) => SetFloat(n, v);
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetTexture(string n, Texture t) => m_props[Shader.PropertyToID(n)] = t;
        public void SetTexture(int id, Texture t) => m_props[id] = t;
        public Texture GetTexture(string n) => GetTexture(Shader.PropertyToID(n));
        public Texture GetTexture(int id) => m_props.TryGetValue(id, out var v) ? v as Texture : null;
        public void EnableKeyword(string k) => m_keywords.Add(k);
        public void DisableKeyword(string k) => m_keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => m_keywords.Contains(k);
        public void CopyPropertiesFromMaterial(Material m)
        {
            m_props = new Dictionary<int, object>(m.m_props);
            m_keywords = new HashSet<string>(m.m_keywords);
        }

        internal override void OnCloned(Object original)
        {
            var o = (Material)original;
            shader = o.shader;
            CopyPropertiesFromMaterial(o);
        }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] m_pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            m_pixels = new Color[width * height];
        }
        public TextureFormat format { get; }
        /// <summary>
        /// Unity hands back one shared texture whose pixels are white, but this stub builds a new
        /// 4x4 texture on each access and sets none of its pixels, so it differs from blackTexture
        /// only by name.
        /// </summary>
        public static Texture2D whiteTexture => new Texture2D(4, 4) { name = "UnityWhite" };
        public static Texture2D blackTexture => new Texture2D(4, 4) { name = "UnityBlack" };
        /// <summary>
        /// Unity clamps or repeats out-of-range coordinates by wrapMode, but this stub always
        /// clamps.
        /// </summary>
        public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) => m_pixels[y * width + x] = c;
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        public void SetPixels(Color[] colors) => m_pixels = (Color[])colors.Clone();
        public void Apply() { }
        /// <summary>
        /// Both overloads do nothing, so pixels stay readable here, whereas Unity turns readability
        /// off when makeNoLongerReadable is true.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot };
        /// <summary>
        /// pixelsPerUnit is dropped, whereas Unity keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

// Imported by a plugin without a member of it being called.
namespace UnityEngine.Experimental.Rendering
{
    internal static class Namespace { }
}
