/*
 * Plays the client-side visuals and sounds for strikes and gusts. PlayStrike measures the camera's
 * distance to the impact, spawns a self-destroying LightningBolt object, schedules the crack and
 * thunder with a delay that grows with distance, and shakes the camera when the strike is close.
 * Every bolt shares one material, created on first use. LightningBolt builds its lines and light
 * in Init; each Update then merges three flicker flashes into one intensity that drives line
 * alpha, the point light and the sky flash, until the lifetime ends.
 */
using NaturalForces.Atmosphere;
using NaturalForces.Audio;
using UnityEngine;

namespace NaturalForces.Hazards
{
    /// <summary>
    /// Client-side lightning visuals. A strike shows a jagged bolt made of LineRenderers, with
    /// no textures and no mesh assets. It also gives a brief sky flash and a point light. The
    /// sound comes separately from the SoundBank: a crack when the strike is close, then the
    /// delayed thunder. Headless instances skip all of this.
    /// </summary>
    public static class LightningFx
    {
        /// <summary>
        /// Example: a strike 686 m from the camera is heard 2 s after it is seen.
        /// </summary>
        private const float SpeedOfSound = 343f;     // m/s – thunder delay ≈ distance / 343
        private static Material _boltMaterial;

        /// <summary>
        /// True when there is no graphics device or on a dedicated server; both public entry points
        /// return before creating any object or sound.
        /// </summary>
        private static bool Headless => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
            || (ZNet.instance != null && ZNet.instance.IsDedicated());

        /// <param name="pos">Impact point on the ground (or water/structure).</param>
        public static void PlayStrike(Vector3 pos)
        {
            if (Headless) return;

            Camera cam = Utils.GetMainCamera();
            // Without a camera the distance is 0, so the strike counts as close: no sound delay,
            // normal width, full sky flash, crack played and camera shake allowed.
            float dist = cam != null ? Vector3.Distance(cam.transform.position, pos) : 0f;
            float thunderDelay = dist / SpeedOfSound;

            GameObject root = new GameObject("NF_Lightning");
            root.transform.position = pos;
            // Example: at 600 m the width scale is 4; anything closer than 150 m keeps scale 1.
            float boltWidthScale = Mathf.Max(1f, dist / 150f); // keeps distant bolts visible
            // Example: at 600 m the lerp factor is 0.5, giving 0.6; at 1200 m or more it stays at
            // 0.2.
            float skyFlash = Mathf.Lerp(1f, 0.2f, Mathf.Clamp01(dist / 1200f)); // far away: weaker sky flash
            LightningBolt bolt = root.AddComponent<LightningBolt>();
            // GetMaterial can return null; the bolt then draws no lines but still lights up and
            // flashes the sky.
            bolt.Init(pos, GetMaterial(), boltWidthScale, skyFlash);

            if (dist < 350f)
            {
                // Close: a sharp crack as well, delayed by distance like the thunder.
                SoundBank.PlayAt("lightning_crack", pos, 1.0f, thunderDelay, 15f, 450f, 0.10f);
            }
            // The thunder starts 0.15 s after the crack's delay, so near strikes crack first and
            // rumble after.
            SoundBank.PlayAt("thunder", pos, 0.9f, thunderDelay + 0.15f, 60f, 1500f, 0.15f);

            if (GameCamera.instance != null && dist < 120f)
            {
                // Shake strength runs from 3 at the impact point down to 0.5 at 120 m; at 60 m it
                // is 1.75.
                GameCamera.instance.AddShake(pos, 120f, Mathf.Lerp(3.0f, 0.5f, dist / 120f), false);
            }
        }

        public static void PlayGust(Vector3 pos)
        {
            if (Headless) return;
            SoundBank.PlayAt("gust", pos, 1.0f, 0f, 10f, 160f, 0.15f);
        }

        private static Material GetMaterial()
        {
            // A missing shader is not cached, so the search runs again on every strike.
            if (_boltMaterial != null) return _boltMaterial;
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Legacy Shaders/Particles/Additive");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            if (shader == null)
            {
                Plugin.Log.LogWarning("Kein Shader für den Blitzstrahl gefunden – es gibt nur Lichtblitz und Donner.");
                return null;
            }
            _boltMaterial = new Material(shader);
            _boltMaterial.color = new Color(0.85f, 0.9f, 1f, 1f);
            // Keeps the shared material alive across scene loads so the cached reference stays
            // valid.
            Object.DontDestroyOnLoad(_boltMaterial);
            return _boltMaterial;
        }
    }

    /// <summary>A bolt that fades over ~0.7 s: a jagged main line plus a few branches.</summary>
    internal class LightningBolt : MonoBehaviour
    {
        /// <summary>
        /// Also used in Update as the divisor of the final linear fade.
        /// </summary>
        private const float Lifetime = 0.7f;
        private readonly System.Collections.Generic.List<LineRenderer> _lines = new System.Collections.Generic.List<LineRenderer>();
        private Light _light;
        private float _age;
        private float[] _flashes;
        private float _skyFlash;

        public void Init(Vector3 ground, Material mat, float widthScale, float skyFlash)
        {
            _skyFlash = skyFlash;
            // The bolt starts 220 to 320 m above the ground point, offset up to 40 m sideways, so
            // it slants slightly.
            Vector3 top = ground + new Vector3(Random.Range(-40f, 40f), Random.Range(220f, 320f), Random.Range(-40f, 40f));

            var main = BuildPath(top, ground, 22, 9f);
            if (mat != null) AddLine(main, 1.6f * widthScale, 0.4f, mat);

            // The integer Random.Range excludes its maximum, giving 2 to 4 branches.
            int branches = mat != null ? Random.Range(2, 5) : 0;
            for (int b = 0; b < branches; b++)
            {
                // The main path has 23 points, so idx falls between 3 and 16 and branches stay
                // clear of both ends.
                int idx = Random.Range(3, main.Count - 6);
                Vector3 from = main[idx];
                Vector3 to = from + new Vector3(Random.Range(-45f, 45f), -Random.Range(30f, 90f), Random.Range(-45f, 45f));
                AddLine(BuildPath(from, to, 8, 5f), 0.7f * widthScale, 0.15f, mat);
            }

            _light = gameObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(0.8f, 0.85f, 1f);
            _light.range = 180f;
            // Starts dark; Update sets the real intensity from the first frame on.
            _light.intensity = 0f;
            _light.shadows = LightShadows.None;
            _light.transform.position = ground + Vector3.up * 25f;

            // Real bolts flicker: two more flashes follow within a third of a second.
            _flashes = new[] { 0f, Random.Range(0.08f, 0.14f), Random.Range(0.22f, 0.32f) };
        }

        /// <summary>
        /// Returns segments + 1 points; jitter is weighted by a sine, so the endpoints stay exact
        /// and the middle bends most, with vertical jitter at 30 %.
        /// </summary>
        private static System.Collections.Generic.List<Vector3> BuildPath(Vector3 a, Vector3 b, int segments, float jitter)
        {
            var pts = new System.Collections.Generic.List<Vector3>(segments + 1);
            for (int i = 0; i <= segments; i++)
            {
                float f = (float)i / segments;
                Vector3 p = Vector3.Lerp(a, b, f);
                if (i > 0 && i < segments)
                {
                    p += new Vector3(
                        Random.Range(-jitter, jitter),
                        Random.Range(-jitter * 0.3f, jitter * 0.3f),
                        Random.Range(-jitter, jitter)) * Mathf.Sin(f * Mathf.PI); // suppressed at the endpoints
                }
                pts.Add(p);
            }
            return pts;
        }

        private void AddLine(System.Collections.Generic.List<Vector3> pts, float width, float endWidth, Material mat)
        {
            GameObject go = new GameObject("bolt");
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = pts.Count;
            lr.SetPositions(pts.ToArray());
            // Example: the main line at width scale 1 starts at 0.96 and tapers to 0.4.
            lr.startWidth = width * 0.6f;
            lr.endWidth = endWidth;
            lr.widthMultiplier = 1f;
            lr.material = mat;
            lr.startColor = lr.endColor = new Color(0.85f, 0.9f, 1f, 1f);
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.numCapVertices = 2;
            _lines.Add(lr);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            if (_age >= Lifetime)
            {
                // Destroying the root also removes the child lines and the light.
                Destroy(gameObject);
                return;
            }

            float intensity = 0f;
            foreach (float t in _flashes)
            {
                float since = _age - t;
                if (since < 0f) continue;
                // Each flash jumps to 1 and decays with exp(-18 s), about 0.17 after 0.1 s; taking
                // the maximum keeps overlapping flashes at or below 1.
                intensity = Mathf.Max(intensity, Mathf.Exp(-since * 18f));
            }
            // Example: at 0.35 s the flicker value is halved.
            intensity *= 1f - _age / Lifetime; // the whole thing fades for good

            foreach (LineRenderer lr in _lines)
            {
                // Alpha is already fully opaque once intensity reaches about 0.71.
                Color c = new Color(0.85f, 0.9f, 1f, Mathf.Clamp01(intensity * 1.4f));
                lr.startColor = lr.endColor = c;
            }
            if (_light != null) _light.intensity = intensity * 9f;
            // Called every frame with the current value, scaled down for distant strikes.
            AtmosphereController.AddFlash(intensity * _skyFlash);
        }
    }
}
