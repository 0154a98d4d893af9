/*
 * Draws a huge tinted moon opposite the sky's sun direction as two quads, a noise-textured disc
 * and a soft halo. Tick lazily creates one persistent instance, which builds its materials and
 * textures, and then calls UpdateMoon on every call. UpdateMoon eases visibility toward a target
 * set by moon height, sun depth and weight, then places, sizes and tints both quads. A moon no
 * longer requested that has faded out destroys itself, and a later Tick rebuilds it.
 */
using UnityEngine;
using NaturalForces.Hazards;

namespace NaturalForces.Atmosphere;

/// <summary>
/// S.M.I.T.E.: an enormous, high crimson moon. Sits opposite the sun, rising as the sun
/// sets and paling at dawn.
///
/// The disc is sized by angle, not by distance: the ~8 degree default makes it roughly
/// 16 times the sun's apparent diameter.
/// </summary>
internal class SuperMoon : MonoBehaviour
{
    private static readonly int SunDirId = Shader.PropertyToID("_SkyboxSunDir");
    private static SuperMoon _instance;
    private Transform _disc;
    private Transform _halo;
    private Material _discMat;
    private Material _haloMat;
    private float _visible;            // eased 0..1

    public static void Tick(AtmosphereProfile profile, float weight)
    {
        // A weight at or below 0.001 counts as no moon, so a nearly blended-out profile never
        // creates the object.
        bool wantMoon = profile != null && profile.SuperMoon && weight > 0.001f
                        && !FxUtil.Headless;

        if (wantMoon && _instance == null)
        {
            GameObject go = new GameObject("NF_SuperMoon");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<SuperMoon>();
            _instance.Build();
        }

        if (_instance != null)
            _instance.UpdateMoon(wantMoon ? profile : null, weight);
    }

    private void Build()
    {
        Shader sh = Shader.Find("Sprites/Default");
        // Without the shader the quads are never made, so UpdateMoon returns early on the null
        // disc.
        if (sh == null) { enabled = false; return; }

        _discMat = new Material(sh)
        {
            mainTexture = MakeDiscTexture(),
            renderQueue = 2990    // drawn after the halo
        };
        _haloMat = new Material(sh)
        {
            mainTexture = MakeHaloTexture(),
            renderQueue = 2989
        };

        _halo = MakeQuad("halo", _haloMat);
        _disc = MakeQuad("disc", _discMat);
    }

    private void OnDestroy()
    {
        // The materials and their textures were made at runtime, so they go with the moon.
        if (_discMat != null) { Destroy(_discMat.mainTexture); Destroy(_discMat); }
        if (_haloMat != null) { Destroy(_haloMat.mainTexture); Destroy(_haloMat); }
    }

    private Transform MakeQuad(string name, Material mat)
    {
        GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad);
        q.name = name;
        Destroy(q.GetComponent<Collider>());
        q.transform.SetParent(transform, false);

        MeshRenderer r = q.GetComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        return q.transform;
    }

    private void UpdateMoon(AtmosphereProfile p, float weight)
    {
        if (_disc == null) return;

        Camera cam = Utils.GetMainCamera();
        Vector3 sun = Shader.GetGlobalVector(SunDirId);    // toward the sun
        // An unset sun vector normalizes to zero, which the magnitude check below rejects.
        Vector3 moonDir = -sun.normalized;

        // Fades in as it clears the horizon and the sun goes down
        float target = 0f;
        if (p != null && cam != null && moonDir.sqrMagnitude > 0.5f
            && (Player.m_localPlayer == null || !Player.m_localPlayer.InInterior()))
        {
            // Rise goes from 0 at moonDir.y = -0.03 to 1 at 0.09.
            float rise = Mathf.Clamp01((moonDir.y + 0.03f) / 0.12f);
            // 0 while the sun is at or above the horizon, full at sun.y = -0.2.
            float sunDown = Mathf.Clamp01(-sun.y * 5f);
            target = weight * rise * sunDown;
        }
        // Visibility changes by at most one third per second, so a full fade takes three seconds.
        _visible = Mathf.MoveTowards(_visible, target, Time.deltaTime / 3f);  // slow rise, slow set

        bool show = _visible > 0.002f && cam != null;
        _disc.gameObject.SetActive(show);
        _halo.gameObject.SetActive(show);
        if (!show)
        {
            // Only a fully faded moon that is no longer requested is destroyed; a merely hidden
            // one is kept.
            if (p == null && _visible <= 0f) { Destroy(gameObject); _instance = null; }
            return;
        }

        // Kept inside the far clip plane: a far clip of 1000 gives 850, and the distance is capped
        // at 3000.
        float dist = Mathf.Min(cam.farClipPlane * 0.85f, 3000f);
        float degrees = p != null ? p.SuperMoonDegrees : 8f;
        // Width that spans the angular diameter: at 3000 units and 8 degrees, 2 × 3000 × tan(4°) ≈
        // 420 units.
        float size = 2f * dist * Mathf.Tan(degrees * 0.5f * Mathf.Deg2Rad);

        transform.position = cam.transform.position + moonDir * dist;
        transform.rotation = Quaternion.LookRotation(moonDir, Vector3.up);
        _disc.localScale = Vector3.one * size;
        _halo.localScale = Vector3.one * size * 3.2f;
        _halo.localPosition = Vector3.forward * 1f;       // a hair behind the disc

        Color c = p != null ? p.SuperMoonColor : new Color(1f, 0.2f, 0.15f);
        _discMat.color = new Color(c.r, c.g, c.b, _visible);
        // The halo cuts green and blue more than red, so it reads redder than the disc, at 55% of
        // its alpha.
        _haloMat.color = new Color(c.r * 0.9f, c.g * 0.4f, c.b * 0.4f, _visible * 0.55f);
    }

    // White gradient textures, tinted per profile. Cheap radial falloffs.
    private static Texture2D MakeDiscTexture()
    {
        const int N = 256;
        Texture2D t = new Texture2D(N, N, TextureFormat.ARGB32, true);
        t.wrapMode = TextureWrapMode.Clamp;
        for (int y = 0; y < N; y++)
        {
            for (int x = 0; x < N; x++)
            {
                float u = (x + 0.5f) / N * 2f - 1f;
                float v = (y + 0.5f) / N * 2f - 1f;
                float rd = Mathf.Sqrt(u * u + v * v);
                // Soft edge
                float edge = Mathf.Clamp01((0.96f - rd) / 0.04f);
                float n = Mathf.PerlinNoise(x * 0.018f + 3.1f, y * 0.018f + 7.7f);
                float n2 = Mathf.PerlinNoise(x * 0.08f + 11f, y * 0.08f + 5f);
                // Two noise scales set brightness between 0.62 and 1, and the rim darkens to 75%
                // at radius 1.
                float lum = Mathf.Lerp(0.62f, 1f, n * 0.7f + n2 * 0.3f) * Mathf.Lerp(1f, 0.75f, rd * rd);
                t.SetPixel(x, y, new Color(lum, lum, lum, edge));
            }
        }
        t.Apply(true);
        DontDestroyOnLoad(t);
        return t;
    }

    private static Texture2D MakeHaloTexture()
    {
        const int N = 128;
        Texture2D t = new Texture2D(N, N, TextureFormat.ARGB32, true);
        t.wrapMode = TextureWrapMode.Clamp;
        for (int y = 0; y < N; y++)
        {
            for (int x = 0; x < N; x++)
            {
                float u = (x + 0.5f) / N * 2f - 1f;
                float v = (y + 0.5f) / N * 2f - 1f;
                float rd = Mathf.Sqrt(u * u + v * v);
                float fall = Mathf.Clamp01(1f - rd);
                // Cubic falloff: alpha is 1 at the centre, 0.125 at half radius and 0 from the
                // edge outward.
                t.SetPixel(x, y, new Color(1f, 1f, 1f, fall * fall * fall));
            }
        }
        t.Apply(true);
        DontDestroyOnLoad(t);
        return t;
    }
}
