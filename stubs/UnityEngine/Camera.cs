// Stand-in for Unity's cameras as state holders: Camera (real projection, WorldToScreenPoint;
// Render draws nothing but counts in renderCount), RenderTexture, QualitySettings, Screen, frustum
// planes (GeometryUtility, Plane) and Graphics.DrawMeshInstanced (counted in Graphics.instancedDraws).
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }

    public static class Screen
    {
        /// <summary>
        /// Unity's Screen.width and height are read-only and follow the window; here they are
        /// settable fixed values.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public class Camera : Behaviour
    {
        private Matrix4x4? m_projection;

        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public float aspect { get; set; } = (float)Screen.width / Screen.height;
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        // Stand-in only: how many times Render ran.
        public int renderCount { get; private set; }

        public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;

        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));

        public Matrix4x4 projectionMatrix
        {
            get => m_projection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set => m_projection = value;
        }

        // Unity's view space looks down -z.
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector3 ndc = projectionMatrix.MultiplyPoint(view);
            return new Vector3((ndc.x + 1f) * 0.5f * pixelWidth, (ndc.y + 1f) * 0.5f * pixelHeight, -view.z);
        }

        /// <summary>
        /// Unity's CopyFrom copies all the camera's settings; this one leaves allowHDR, allowMSAA,
        /// useOcclusionCulling and a set projectionMatrix as they were.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            aspect = other.aspect;
            cullingMask = other.cullingMask;
            backgroundColor = other.backgroundColor;
            clearFlags = other.clearFlags;
            targetTexture = other.targetTexture;
        }

        public void Render() => renderCount++;
    }

    public class RenderTexture : Texture
    {
        private bool m_created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        /// <summary>
        /// Unity allocates the texture on the GPU here; this only sets the flag that IsCreated
        /// reports.
        /// </summary>
        public bool Create() => m_created = true;
        public void Release() => m_created = false;
        public bool IsCreated() => m_created;
    }

    public static class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
        public static int shadowCascades { get; set; } = 4;
    }

    public struct Plane
    {
        public Vector3 normal;
        public float distance;
        public Plane(Vector3 inNormal, float d) { normal = inNormal; distance = d; }
        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(normal, point) + distance;
    }

    public static class GeometryUtility
    {
        // Left, right, bottom, top, near, far, from the rows of projection * view.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Matrix4x4 m = camera.projectionMatrix * camera.worldToCameraMatrix;
            for (int i = 0; i < 6; i++)
            {
                int row = i / 2;
                float s = i % 2 == 0 ? 1f : -1f;
                var n = new Vector3(m[3, 0] + s * m[row, 0], m[3, 1] + s * m[row, 1], m[3, 2] + s * m[row, 2]);
                float d = m[3, 3] + s * m[row, 3], len = n.magnitude;
                planes[i] = new Plane(n / len, d / len);
            }
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (var p in planes)
            {
                Vector3 c = bounds.center, e = bounds.extents;
                float r = e.x * Mathf.Abs(p.normal.x) + e.y * Mathf.Abs(p.normal.y) + e.z * Mathf.Abs(p.normal.z);
                if (p.GetDistanceToPoint(c) + r < 0f) return false;
            }
            return true;
        }
    }

    public sealed class MaterialPropertyBlock { }

    public static class Graphics
    {
        // Stand-in only: how many instanced draws were issued.
        public static int instancedDraws;

        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer, Camera camera) => instancedDraws++;
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
}
