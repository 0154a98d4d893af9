/*
 * Two shared helpers for the effect code: a check for processes without rendering, and a lazily
 * built particle material. The material uses a 32×32 texture with a radial alpha falloff generated
 * in code. It is cached in a static field and, along with its texture, kept across scene loads, so
 * every emitter reuses one instance.
 */
using UnityEngine;

namespace NaturalForces.Hazards
{
    /// <summary>Shared particle plumbing for the weather effects.</summary>
    internal static class FxUtil
    {
        /// <summary>Soft white dot; created once, survives scene loads.</summary>
        private static Material _softDot;

        /// <summary>
        /// True when the graphics device is null (no rendering) or on a dedicated server. Callers
        /// skip all visual and audio work in that case.
        /// </summary>
        public static bool Headless =>
            SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ||
            (ZNet.instance != null && ZNet.instance.IsDedicated());

        public static Material SoftDot()
        {
            // Unity's null check also treats a destroyed material as missing, which leads to a
            // rebuild.
            if (_softDot != null) return _softDot;

            Shader shader = Shader.Find("Sprites/Default");
            // Returns null if the shader is not found, and callers skip their particles then.
            // Since nothing is cached in that case, the next call tries again.
            if (shader == null) return null;

            int size = 32;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres are mapped to -1..1, and alpha is (1 − distance)² clamped at
                    // zero. For example, the pixel at x=31, y=16 gives a distance of about 0.97
                    // and an alpha of about 0.001; the corners are fully transparent.
                    float dx = (x + 0.5f) / size * 2f - 1f;
                    float dy = (y + 0.5f) / size * 2f - 1f;
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
                }
            }
            tex.Apply();
            Object.DontDestroyOnLoad(tex);
            _softDot = new Material(shader) { mainTexture = tex };
            Object.DontDestroyOnLoad(_softDot);
            return _softDot;
        }
    }
}
