using System.Collections.Generic;
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using static PortalPreload.PortalPreloadPlugin;

namespace PortalPreload;

/// <summary>
/// Renders the target scene into a RenderTexture and shows it on the portal.
/// Looking at the image is like looking through the portal; the vanilla swirl
/// is hidden while it plays.
/// </summary>
public class PortalPreview : MonoBehaviour
{
  internal static readonly List<PortalPreview> All = new();

  // Index by id instead of walking every portal.
  private static readonly Dictionary<ZDOID, PortalPreview> ById = new();

  /// <summary>Opening plane inside the known portal models.</summary>
  private static readonly Dictionary<string, (Vector3 position, Vector2 size)> Openings = new()
  {
    ["portal_wood"] = (new(0, 1.31f, 0.01f), new(2.85f, 2.85f)),
    ["portal_stone"] = (new(0, 2.33f, 0.01f), new(3.84f, 4f)),
  };

  /// <summary>Vanilla children for the swirl and the wisps around it.</summary>
  private static readonly HashSet<string> SwirlParts = new() { "Black_suck", "blue flames" };
  private ZDOID _id;

  internal TeleportWorld Portal;
  internal Transform Opening;
  internal float HalfWidth, HalfHeight;

  private MeshRenderer _rend;
  private Material _mat;

  /// <summary>Every renderer on the portal, the swirl included (_swirl only has the vanilla parts).</summary>
  private Renderer[] _renderers;
  private Light[] _lights;

  /// <summary>Cached linked preview.</summary>
  private PortalPreview _remote;

  internal RenderTexture Rt;
  internal bool HasFrame;

  /// <summary>Eye position the texture was rendered from.</summary>
  internal Vector3 EyeLocal;
  internal Vector3 LastRenderedEye;
  internal float LastRenderTime;

  internal float Distance;
  private float _hiddenSince = -1f;

  /// <summary>Opening mesh resolution and rim feather.</summary>
  private const int Segments = 64, Rings = 20;
  private const float Feather = 0.06f;

  /// <summary>The target's opening faces this way.</summary>
  internal Quaternion EntryRotation => Quaternion.LookRotation(-Portal.transform.forward, Portal.transform.up);

  internal Quaternion ExitRotation => Quaternion.LookRotation(Portal.transform.forward, Portal.transform.up);

  private float _fade;

  /// <summary>Vanilla swirl kept so it can show again when looking away.</summary>
  private Renderer[] _swirl;
  private bool _swirlHidden;

  /// <summary>Forcefield copy in front of the opening, built the first time the Shield style is shown.</summary>
  private MeshRenderer _lens;
  private bool _lensTried;
  private static Material _lensMaterial;
  private static bool _lensLookedUp;

  /// <summary>
  /// Image effects. Mesh vertices stay in place and only the UVs and colors are rebuilt, so
  /// effects cost nothing extra to draw.
  /// </summary>
  private Mesh _mesh;

  private Vector2[] _baseUv, _uv;
  private float[] _radius, _angle;

  /// <summary>Visible part of the image, from the center out, while a reveal animation plays.</summary>
  private float _reveal;

  private Color[] _baseColors, _colors;
  private bool _animated;
  private float _phase;
  private const float LensOffset = 0.03f, LensBulge = 0.18f;
  private const float RevealSeconds = 0.7f;
  private static readonly Color RimTint = new(0.72f, 0.88f, 1f, 1f);
  private static readonly Color GlassEdge = new(0.5f, 0.58f, 0.75f, 1f);
  private static readonly Color Mist = new(0.62f, 0.7f, 0.95f, 1f);

  /// <summary>Start values the forcefield material was created with, kept so strength changes restart from them.</summary>
  private static float _baseRefraction = -1f;

  private void Awake()
  {
    Portal = GetComponent<TeleportWorld>();
    // Per-portal offset so neighboring portals don't ripple in step.
    _phase = UnityEngine.Random.value * 100f;
  }

  private void Start()
  {
    var parent = Portal.m_model ? Portal.m_model.transform : transform;

    // The opening plane takes rotation and position from the model.
    var go = new GameObject("PortalPreviewPlane");
    go.transform.SetParent(parent, false);
    // Unknown portal prefabs use the wood opening.
    if (!Openings.TryGetValue(Utils.GetPrefabName(gameObject), out var opening))
      opening = Openings["portal_wood"];

    go.transform.localPosition = opening.position;
    go.transform.localRotation = Quaternion.identity;
    go.transform.localScale = new(opening.size.x, opening.size.y, 1f);
    Opening = go.transform;

    go.AddComponent<MeshFilter>().sharedMesh = BuildOpeningMesh();
    _rend = go.AddComponent<MeshRenderer>();
    _mat = new(Shader.Find("Sprites/Default"));
    _mat.color = new(1, 1, 1, 0);

    _rend.sharedMaterial = _mat;
    _rend.shadowCastingMode = ShadowCastingMode.Off;
    _rend.receiveShadows = false;
    _rend.enabled = false;
    All.Add(this);
    // Portals without a ZDO stay out of the id index.
    if ((_id = Id) != ZDOID.None)
      ById[_id] = this;
  }

  /// <summary>
  /// Textured circle with a feathered rim.
  /// The falloff lives in vertex alpha instead of the texture's alpha.
  /// </summary>
  private Mesh BuildOpeningMesh()
  {
    var n = Segments;
    var vertices = 1 + Rings * n;
    var points = new Vector3[vertices];
    var colors = new Color[vertices];
    _radius = new float[vertices];
    _angle = new float[vertices];
    // Indices are a center fan of n triangles plus two per quad between rings: (64 + 19·64·2)·3 =
    // 7488 for 1281 vertices.
    var tris = new int[(n + (Rings - 1) * n * 2) * 3];

    points[0] = Vector3.zero;
    colors[0] = Color.white;
    for (var ring = 1; ring <= Rings; ring++)
    {
      // The outer ring sits on the opening's full size and is transparent, the
      // inner rings end partway in so the rim fades out.
      var k = ring == Rings ? 1f : (ring / (Rings - 1f)) * (1 - Feather);
      for (var i = 0; i < n; i++)
      {
        var a = i * Mathf.PI * 2 / n;
        var v = 1 + (ring - 1) * n + i;
        points[v] = new(Mathf.Cos(a) * 0.5f * k, Mathf.Sin(a) * 0.5f * k, 0f);
        colors[v] = ring == Rings ? new(1f, 1f, 1f, 0f) : Color.white;
        _radius[v] = k;
        _angle[v] = a;
      }
    }

    var t = 0;
    for (var i = 0; i < n; i++)
    {
      tris[t++] = 0;
      tris[t++] = 1 + i;
      tris[t++] = 1 + (i + 1) % n;
    }
    for (var ring = 1; ring < Rings; ring++)
    {
      var a = 1 + (ring - 1) * n;
      var b = 1 + ring * n;
      for (var i = 0; i < n; i++)
      {
        var j = (i + 1) % n;
        tris[t++] = a + i; tris[t++] = b + i; tris[t++] = b + j;
        tris[t++] = a + i; tris[t++] = b + j; tris[t++] = a + j;
      }
    }

    // The UVs are built in the entry rotation's space, scaled so the opening's extent
    // fills the texture.
    var toModel = Quaternion.Inverse(EntryRotation);
    var model = new Vector3[vertices];
    for (var i = 0; i < vertices; i++)
    {
      // Requires Opening to be assigned and Portal set, since both the transform and EntryRotation
      // are read here. Start assigns Opening before building the mesh.
      model[i] = toModel * (Opening.TransformPoint(points[i]) - Opening.position);
      // Extents grow from their previous values and never shrink. The outer ring at radius 0.5 of
      // the scaled plane sets them, so a wood opening at unit scale gives 1.425.
      HalfWidth = Mathf.Max(HalfWidth, Mathf.Abs(model[i].x));
      HalfHeight = Mathf.Max(HalfHeight, Mathf.Abs(model[i].y));
    }
    _baseUv = new Vector2[vertices];
    for (var i = 0; i < vertices; i++)
      _baseUv[i] = new(0.5f + model[i].x / (2 * HalfWidth), 0.5f + model[i].y / (2 * HalfHeight));
    // Working copies keep the base UVs and colors intact for restoring and for each frame's
    // rebuild.
    _uv = (Vector2[])_baseUv.Clone();
    _baseColors = colors;
    _colors = (Color[])colors.Clone();

    _mesh = new()
    {
      name = "PortalPreviewOpening",
      vertices = points,
      uv = _baseUv,
      colors = colors,
      triangles = tris,
    };
    // UVs and colors are replaced every animated frame.
    _mesh.MarkDynamic();
    _mesh.RecalculateBounds();
    return _mesh;
  }

  private static float Smooth(float a, float b, float x)
  {
    return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a, b, x));
  }

  /// <summary>
  /// Rebuilds the UVs and colors from the selected image effect, every frame the portal is in
  /// view. See here <see cref="_mesh"/>.
  /// </summary>
  private void Animate(ViewStyle style, RevealStyle reveal)
  {
    if (_mesh == null) return;

    var grow = reveal != RevealStyle.Fade && _reveal < 1;
    if (style == ViewStyle.Clear && !grow)
    {
      // Clear with no Iris or Spiral reveal still growing restores the base arrays once, then skips
      // the upload on later frames.
      if (!_animated) return;
      _animated = false;
      _mesh.SetUVs(0, _baseUv);
      _mesh.SetColors(_baseColors);
      return;
    }

    _animated = true;
    var t = Time.time + _phase;
    var strength = ViewEffectStrength.Value;
    var center = new Vector2(0.5f, 0.5f);

    for (var i = 0; i < _baseUv.Length; i++)
    {
      var uv = _baseUv[i];
      var off = uv - center;
      // The center vertex is never written in BuildOpeningMesh, so its radius stays 0 and gets no
      // radial push.
      var k = _radius[i]; // 0 at the middle, 1 at the rim.

      var wuv = uv;
      var tint = Color.white;

      switch (style)
      {
        case ViewStyle.Wavy:
        case ViewStyle.Shield:
          // Glassy refraction: ripples that die out toward the middle, kept inside the opening.
          var amount = (style == ViewStyle.Shield ? 0.004f : 0.011f) * strength;
          var dir = k > 0.001f ? off.normalized : Vector2.zero;
          wuv += dir * (amount * Mathf.Sin(k * 22f - t * 3.2f) * (0.35f + 0.65f * k));
          wuv.x += amount * 0.5f * Mathf.Sin(uv.y * 17f + t * 1.7f);
          wuv.y += amount * 0.5f * Mathf.Cos(uv.x * 15f - t * 1.3f);
          if (style == ViewStyle.Shield)
          {
            // Cold energy shell that flickers around the rim.
            var rim = Mathf.Pow(k, 6f) * (0.75f + 0.25f * Mathf.Sin(t * 2.1f + k * 9f));
            tint = Color.Lerp(tint, RimTint, rim);
          }
          break;

        case ViewStyle.CrystalBall:
          // Spherical magnification: the picture is bulged toward the middle and an edge of
          // glass and shadow grows the further out you look.
          var bulge = 1f - strength * (0.26f * (1 - k * k) + 0.012f * Mathf.Sin(t * 0.8f) * (1 - k));
          // At the middle the bulge is about 1 - 0.26 × strength, which magnifies the center. At
          // the rim it is 1, so the edge UVs stay where the base mesh put them.
          wuv = center + off * bulge;
          tint = Color.Lerp(tint, GlassEdge, Mathf.Pow(k, 5f));
          break;

        case ViewStyle.Ethereal:
          // Slow bleeding drift inward, the rim turns into mist.
          wuv.x += 0.006f * strength * Mathf.Sin(uv.y * 6f + t * 0.6f);
          wuv.y += 0.006f * strength * Mathf.Sin(uv.x * 5f - t * 0.5f);
          tint = Color.Lerp(tint, Mist, Smooth(0.45f, 1f, k) * (0.8f + 0.2f * Mathf.Sin(t * 0.9f)));
          break;
      }

      var alpha = _baseColors[i].a;
      if (grow)
      {
        // The edge runs to 1.2 so the whole disc, rim included, is visible by the end. With
        // _reveal 0.5 the edge is 0.6: radii below 0.48 are fully shown and radii above 0.6 are
        // hidden. Spiral shifts the edge by up to ±0.12 in three arms around the circle.
        var edge = _reveal * 1.2f;
        if (reveal == RevealStyle.Spiral) edge += 0.12f * Mathf.Sin(_angle[i] * 3 + k * 8 - _reveal * 10);
        alpha *= 1 - Smooth(edge - 0.12f, edge, k);
      }
      // The base alpha is carried over, so the outer ring stays transparent in every style.
      tint.a = alpha;

      _uv[i] = wuv;
      _colors[i] = tint;
    }

    _mesh.SetUVs(0, _uv);
    _mesh.SetColors(_colors);
  }

  /// <summary>
  /// Bulged lens in front of the opening, drawn with a copy of the game's forcefield material.
  /// </summary>
  private void BuildLens()
  {
    var material = LensMaterial();
    if (material == null) return;

    // The lens sits in front of the opening, on the entry side.
    var sign = Mathf.Sign(Opening.InverseTransformDirection(Portal.transform.forward).z);
    var n = Segments;
    var vertices = new Vector3[1 + 8 * n];
    var uv = new Vector2[vertices.Length];
    var tris = new int[(n + 7 * n * 2) * 3];
    // The center bulges to 0.21 in front of the plane and the rim ring sits at 0.03. The lens
    // inherits the opening's scale, so its unit disc matches the picture.
    vertices[0] = new(0, 0, sign * (LensOffset + LensBulge));
    uv[0] = new(0.5f, 0.5f);

    for (var ring = 1; ring <= 8; ring++)
    {
      var k = ring / 8f;
      for (var i = 0; i < n; i++)
      {
        var a = i * Mathf.PI * 2 / n;
        var p = new Vector2(Mathf.Cos(a) * 0.5f * k, Mathf.Sin(a) * 0.5f * k);
        vertices[(ring - 1) * n + i + 1] = new(p.x, p.y, sign * (LensOffset + LensBulge * (1 - k * k)));
        uv[(ring - 1) * n + i + 1] = p + new Vector2(0.5f, 0.5f);
      }
    }

    var t = 0;
    for (var i = 0; i < n; i++)
    {
      tris[t++] = 0;
      tris[t++] = 1 + i;
      tris[t++] = 1 + (i + 1) % n;
    }
    for (var ring = 1; ring < 8; ring++)
    {
      var a = (ring - 1) * n + 1;
      var b = ring * n + 1;
      for (var i = 0; i < n; i++)
      {
        var j = (i + 1) % n;
        tris[t++] = a + i; tris[t++] = b + i; tris[t++] = b + j;
        tris[t++] = a + i; tris[t++] = b + j; tris[t++] = a + j;
      }
    }

    // The refraction shader works off surface normals, without them it renders flat.
    var mesh = new Mesh { name = "PortalPreviewLens", vertices = vertices, uv = uv, triangles = tris };
    mesh.RecalculateNormals();
    mesh.RecalculateTangents();
    mesh.RecalculateBounds();

    var go = new GameObject("PortalPreviewLens");
    go.transform.SetParent(Opening, false);
    go.AddComponent<MeshFilter>().sharedMesh = mesh;
    _lens = go.AddComponent<MeshRenderer>();
    _lens.sharedMaterial = material;
    _lens.shadowCastingMode = ShadowCastingMode.Off;
    _lens.receiveShadows = false;
    _lens.enabled = false;
    // Clearing the cache makes Renderers include the new lens.
    _renderers = null; // collected again with the lens on next use
  }

  /// <summary>Clone the game's ForceField material that uses the Custom/Distortion shader.</summary>
  private static Material LensMaterial()
  {
    if (_lensLookedUp) return _lensMaterial;
    // Set before searching, so a failed lookup is not repeated and null is returned from then on.
    _lensLookedUp = true;

    foreach (var mat in Resources.FindObjectsOfTypeAll<Material>())
    {
      if (mat == null || mat.name != "ForceField" || mat.shader == null || mat.shader.name != "Custom/Distortion")
        continue;
      _lensMaterial = new(mat)
      {
        name = "PortalPreviewLens",
        // Drawn after transparents so it refracts the picture inside it.
        renderQueue = 3100,
      };
      ApplyLensStrength();
      break;
    }
    if (_lensMaterial == null)
      PortalPreloadLogger.LogDebug("ForceField material not found, portal views get no shield lens");
    return _lensMaterial;
  }

  internal static void ApplyLensStrength()
  {
    if (_lensMaterial == null || !_lensMaterial.HasProperty("_RefractionIntensity")) return;
    // The first value read is kept, so repeated strength changes scale from it and don't compound.
    // Base 0.5 at strength 2 gives 1.0, and back at strength 1 gives 0.5.
    if (_baseRefraction < 0f) _baseRefraction = _lensMaterial.GetFloat("_RefractionIntensity");
    _lensMaterial.SetFloat("_RefractionIntensity", _baseRefraction * ViewEffectStrength.Value);
  }

  internal ZDOID Id => Portal && Portal.m_nview ? Portal.m_nview.GetZDO()?.m_uid ?? ZDOID.None : ZDOID.None;

  /// <summary>Linked portal's id, resolved through the target portal compatibility when it is active.</summary>
  internal ZDOID RemoteId
  {
    get
    {
      var zdo = Portal && Portal.m_nview ? Portal.m_nview.GetZDO() : null;
      if (zdo == null) return ZDOID.None;
      var id = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
      return TargetPortalCompat.Active ? TargetPortalCompat.TargetFor(this, zdo.m_uid, id) : id;
    }
  }

  /// <summary>Whether the portal has a target.</summary>
  internal bool Linked => TargetPortalCompat.Active
    ? RemoteId != ZDOID.None
    : Portal.HaveTarget() && Portal.TargetFound();

  internal PortalPreview FindRemote()
  {
    var id = RemoteId;
    if (id == ZDOID.None) return null;
    // The cache is valid only while the linked id matches and the remote still has its opening.
    if (_remote != null && _remote.Opening != null && _remote._id == id) return _remote;
    // A portal never previews itself.
    _remote = ById.TryGetValue(id, out var found) && found != null && found != this && found.Opening != null ? found : null;
    return _remote;
  }

  /// <summary>Every renderer on the portal.</summary>
  internal Renderer[] Renderers => _renderers ??= Portal.GetComponentsInChildren<Renderer>(true);

  /// <summary>Lights inside the portal.</summary>
  internal Light[] Lights => _lights ??= Portal.GetComponentsInChildren<Light>(true);

  /// <summary>
  /// A cube whose side is the larger opening extent doubled.
  /// </summary>
  internal Bounds Bounds => new(Opening.position, Vector3.one * (2 * Mathf.Max(HalfWidth, HalfHeight)));

  internal bool Showing => _rend && _rend.enabled;

  internal void Show(float dt)
  {
    _hiddenSince = -1f;
    // Until a frame has been rendered into the texture, the plane stays hidden.
    if (!HasFrame)
    {
      _rend.enabled = false;
      return;
    }
    _rend.enabled = true;
    SetSwirlHidden(HideVanillaSwirl.Value.IsOn());
    var reveal = Reveal.Value;

    if (reveal == RevealStyle.Fade)
    {
      _reveal = 1f;
      if (_fade < 1)
      {
        // Fades in over 0.25 s. With a reveal style it is fully opaque at once and the reveal
        // takes 0.7 s instead.
        _fade = Mathf.Min(1f, _fade + dt * 4);
        _mat.color = new(1, 1, 1, _fade);
      }
    }
    else
    {
      // The image pops in opaque and grows from the middle.
      _fade = 1f;
      _mat.color = Color.white;
      _reveal = Mathf.Min(1f, _reveal + dt / RevealSeconds);
    }
    var style = PreviewStyle.Value;
    Animate(style, reveal);

    // Built at most once, even when no material was found.
    if (style == ViewStyle.Shield && !_lensTried) { _lensTried = true; BuildLens(); }
    // The lens appears only once the picture is mostly faded in and revealed.
    if (_lens) _lens.enabled = style == ViewStyle.Shield && _fade > 0.5f && _reveal > 0.6f;
  }

  internal void Hide()
  {
    if (!_rend)
      return;

    SetSwirlHidden(false);
    if (_lens) _lens.enabled = false;
    // Fade and reveal reset only on the shown-to-hidden change, so repeated Hide calls don't
    // restart the timer.
    if (_rend.enabled)
    {
      _rend.enabled = false;
      _fade = 0f;
      _reveal = 0f; // fresh reveal each time someone looks at it
      _mat.color = new(1, 1, 1, 0);
    }

    // The texture of a portal out of view for a while is freed, the next render recreates it.
    if (_hiddenSince < 0)
      _hiddenSince = Time.time;
    else if (Rt && Time.time - _hiddenSince > 5f)
      ReleaseTexture();
  }

  private void SetSwirlHidden(bool hidden)
  {
    // Skipping unchanged states avoids touching the renderers every frame.
    if (hidden == _swirlHidden)
      return;
    _swirlHidden = hidden;

    // The swirl renderers are collected on the first change and reused afterward, including
    // inactive ones.
    if (_swirl == null)
    {
      var list = new List<Renderer>();
      if (Portal.m_target_found)
        foreach (var r in Portal.m_target_found.GetComponentsInChildren<Renderer>(true))
          if (SwirlParts.Contains(r.gameObject.name)) list.Add(r);
      _swirl = list.ToArray();
    }
    for (var i = 0; i < _swirl.Length; i++)
      if (_swirl[i]) _swirl[i].enabled = !hidden;
  }

  internal void EnsureTexture(int size, bool smooth)
  {
    // The current texture is kept while the requested size stays within 70% of it.
    if (Rt && Rt.useMipMap == smooth && size <= Rt.width && size > Rt.width * 0.7f)
      return;

    ReleaseTexture();
    Rt = new(size, size, 24, RenderTextureFormat.ARGB32)
    {
      name = "PortalPreviewRT",
      antiAliasing = 1,
      wrapMode = TextureWrapMode.Clamp,
      useMipMap = smooth,
      autoGenerateMips = smooth,
      filterMode = smooth ? FilterMode.Trilinear : FilterMode.Bilinear,
      anisoLevel = smooth ? 4 : 0,
    };
    Rt.Create();
    _mat.mainTexture = Rt;
  }

  private void ReleaseTexture()
  {
    // Cleared even without a texture so Show never displays a stale frame.
    HasFrame = false;
    if (!Rt)
      return;
    // The material is unhooked before the texture is destroyed.
    if (_mat != null)
      _mat.mainTexture = null;
    Rt.Release();
    Destroy(Rt);
    Rt = null;
  }

  private void OnDestroy()
  {
    All.Remove(this);
    // Removed only if the entry still points to this preview, since another instance may hold the
    // same id.
    if (_id != ZDOID.None && ById.TryGetValue(_id, out var found) && found == this)
      ById.Remove(_id);
    ReleaseTexture();
    if (_mat != null)
      Destroy(_mat);
    // The opening and lens meshes were built at runtime, so they go with the preview.
    if (_mesh != null)
      Destroy(_mesh);
    if (_lens)
      Destroy(_lens.GetComponent<MeshFilter>().sharedMesh);
  }
}
