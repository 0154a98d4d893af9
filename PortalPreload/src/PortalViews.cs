/*
 * Renders what lies beyond each linked portal preview into its texture, using a hidden camera,
 * after the game camera updates. RenderAll culls previews by link state, distance, facing and
 * frustum, then sorts them with a bias toward those already showing and keeps up to
 * MaxVisiblePreviews. It renders the nearest one when it needs it, plus a few of the stalest when
 * adaptive quality allows. Render places the camera at the exit with the viewer's offset and
 * shapes an off-axis frustum to the opening. It changes exit renderers, lights, shadow settings
 * and environment only for the render and restores them in a finally block. GrassCenter ties
 * RenderAll to grass: the ClutterSystem postfix generates patches there, and DrawGrass draws them
 * into the preview.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PortalPreload;

[HarmonyPatch]
internal static class PortalViews
{
    /// <summary>
    /// Distance of the eye behind the opening for a centered view, in multiples of HalfHeight: a
    /// half-height of 2.5 puts the eye 3.5 back.
    /// </summary>
    private const float CenteredEyeBack = 1.4f;
    private const int CenteredSize = 512;
    private static readonly Plane[] _frustum = new Plane[6];
    private static readonly List<PortalPreview> _visible = new();
    /// <summary>
    /// Saved state of the exit's renderers and lights for one render, indexed like the exit arrays
    /// so the finally block can put each one back.
    /// </summary>
    private static readonly List<bool> _savedEnabled = new();
    private static readonly List<LightShadows> _savedShadows = new();
    private static Camera _cam;
    /// <summary>
    /// Adaptive resolution factor from 0.4 to 1, lowered while frames run over the FPS target.
    /// </summary>
    private static float _quality = 1f;
    /// <summary>
    /// Smoothed frame time in milliseconds.
    /// </summary>
    private static float _frameMs = 16f;

    // Destination opening of the nearest preview, set each frame by RenderAll for the ClutterSystem patch.
    internal static Vector3? GrassCenter;

    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.LateUpdate))]
    [HarmonyPostfix]
    private static void GameCameraLateUpdate() => RenderAll();

    private static void RenderAll()
    {
        GrassCenter = null;
        var previews = PortalPreview.All;
        if (previews.Count == 0) return;
        var main = Utils.GetMainCamera();
        var local = Player.m_localPlayer;
        // With previews off, no camera or player, or while the player is teleporting, every
        // preview is hidden and nothing renders.
        if (PortalPreloadPlugin.EnablePreview.Value.IsOff() || !main || !local || local.IsTeleporting())
        {
            for (int i = 0; i < previews.Count; i++) previews[i].Hide();
            return;
        }
        GeometryUtility.CalculateFrustumPlanes(main, _frustum);
        var cameraPosition = main.transform.position;
        var sortPoint = local.m_eye ? local.m_eye.position : local.transform.position;
        float distance = PortalPreloadPlugin.PreviewDistance.Value;
        _visible.Clear();
        for (int i = 0; i < previews.Count; i++)
        {
            var p = previews[i];
            if (!p || !p.Opening) continue;
            if (!p.Linked) { p.Hide(); continue; }
            // Clearing HasFrame makes NeedsRender ask for a fresh render once the far portal is
            // found again.
            if (!p.FindRemote()) { p.Hide(); p.HasFrame = false; continue; }
            p.Distance = Vector3.Distance(sortPoint, p.Opening.position);
            if (TargetPortalCompat.WantsCenteredView(p))
            {
                // A centered view ignores the camera position and skips the distance, facing and
                // frustum checks.
                p.EyeLocal = new Vector3(0f, 0f, -p.HalfHeight * CenteredEyeBack);
                _visible.Add(p);
                continue;
            }
            // The camera position in the entry opening's local frame; the check below keeps only
            // cameras at least 0.05 on its negative-z side.
            p.EyeLocal = Quaternion.Inverse(p.EntryRotation) * (cameraPosition - p.Opening.position);
            if (p.Distance > distance || p.EyeLocal.z > -0.05f || !GeometryUtility.TestPlanesAABB(_frustum, p.Bounds))
            {
                p.Hide();
                continue;
            }
            _visible.Add(p);
        }
        _visible.Sort(ByDistance);
        UpdateQuality(_visible.Count > 0);
        int previewing = Mathf.Min(_visible.Count, PortalPreloadPlugin.MaxVisiblePreviews.Value);
        // Previews past the MaxVisiblePreviews limit are hidden.
        for (int i = previewing; i < _visible.Count; i++) _visible[i].Hide();
        if (previewing > 0) GrassCenter = _visible[0].FindRemote()?.Opening.position;

        float now = Time.time;
        float idleInterval = PortalPreloadPlugin.IdleRefreshRate.Value > 0 ? 1f / PortalPreloadPlugin.IdleRefreshRate.Value : float.MaxValue;
        // The nearest preview renders whenever it needs to, apart from the extra budget.
        if (previewing > 0 && NeedsRender(_visible[0], now, idleInterval)) Render(main, _visible[0]);
        // Below 0.7 quality there are no extra renders; otherwise each of up to
        // ExtraRendersPerFrame renders goes to the visible preview, after the nearest, with the
        // oldest LastRenderTime that still needs one.
        int extra = _quality < 0.7f ? 0 : PortalPreloadPlugin.ExtraRendersPerFrame.Value;
        for (int budget = extra; budget > 0; budget--)
        {
            PortalPreview stalest = null;
            for (int i = 1; i < previewing; i++)
            {
                var p = _visible[i];
                // A preview whose LastRenderTime equals now was rendered this frame, so the budget
                // loop never picks the same preview twice.
                if (p.LastRenderTime >= now || !NeedsRender(p, now, idleInterval)) continue;
                if (!stalest || p.LastRenderTime < stalest.LastRenderTime) stalest = p;
            }
            if (stalest == null) break;
            Render(main, stalest);
        }
        float delta = Time.deltaTime;
        for (int i = 0; i < previewing; i++) _visible[i].Show(delta);
    }

    // Also generate the grass patches around the destination opening of the nearest preview.
    [HarmonyPatch(typeof(ClutterSystem), nameof(ClutterSystem.UpdateGrass))]
    [HarmonyPostfix]
    private static void UpdateGrass(ClutterSystem __instance, Vector3 center)
    {
        if (GrassCenter is not { } portalCenter || PortalPreloadPlugin.PreviewGrass.Value.IsOff()) return;
        // Nothing more is generated when clutter quality is zero or when the portal center already
        // lies within the normal grass distance of the center being updated.
        if (__instance.m_quality == 0 || Utils.DistanceXZ(portalCenter, center) < __instance.m_distance) return;
        // Waits until the zone is loaded and no heightmap rebuild is queued there.
        if (!ZoneSystem.instance.IsZoneLoaded(portalCenter) || Heightmap.HaveQueuedRebuild(portalCenter, __instance.m_distance)) return;
        __instance.GeneratePatches(false, portalCenter);
    }

    private static readonly Vector3[] _corners = new Vector3[4];
    private static readonly Plane[] _grassFrustum = new Plane[6];

    private static void DrawGrass(Camera cam, Vector3 dest)
    {
        var cs = ClutterSystem.instance;
        if (!cs || PortalPreloadPlugin.PreviewGrass.Value.IsOff() || InstanceRenderer.s_layer < 0) return;

        GeometryUtility.CalculateFrustumPlanes(cam, _grassFrustum);
        var camPos = cam.transform.position;
        // Patches within the grass distance plus one patch size of the destination are considered,
        // each culled as a patch-sized box 4000 tall so that height never culls it.
        float range = cs.m_distance + cs.m_grassPatchSize;
        var size = new Vector3(cs.m_grassPatchSize, 4000f, cs.m_grassPatchSize);
        foreach (var patch in cs.m_patches.Values)
        {
            if (Utils.DistanceXZ(patch.center, dest) > range) continue;
            if (!GeometryUtility.TestPlanesAABB(_grassFrustum, new Bounds(patch.center, size))) continue;
            for (int i = 0; i < patch.m_objects.Count; i++)
            {
                var go = patch.m_objects[i];
                if (go == null || !go.TryGetComponent(out InstanceRenderer r) || r.m_instanceCount == 0) continue;
                int count = r.m_instanceCount;
                if (r.m_useLod)
                {
                    float d = r.m_useXZLodDistance
                        ? Utils.DistanceXZ(camPos, r.transform.position)
                        : Vector3.Distance(camPos, r.transform.position);
                    // With LOD on, the count is scaled by one minus LerpStep of the camera
                    // distance, and a result of zero or less skips the draw.
                    count = (int)((1f - Utils.LerpStep(r.m_lodMinDistance, r.m_lodMaxDistance, d)) * r.m_instanceCount);
                    if (count <= 0) continue;
                }
                Graphics.DrawMeshInstanced(r.m_mesh, 0, r.m_material, r.m_instances, count, null,
                    r.m_shadowCasting, true, InstanceRenderer.s_layer, cam);
            }
        }
    }

    /// <summary>
    /// Showing previews sort as if 15% closer, so one showing at 10 sorts at 8.5, ahead of one not
    /// showing at 9.
    /// </summary>
    private static float SortKey(PortalPreview p) => p.Distance * (p.Showing ? 0.85f : 1f);

    private static void UpdateQuality(bool previewing)
    {
        int target = PortalPreloadPlugin.AdaptiveTargetFps.Value;
        if (target <= 0) { _quality = 1f; return; }
        // Frame time is averaged with weight 0.1 even when nothing is visible, but quality only
        // changes while previews are showing.
        _frameMs = Mathf.Lerp(_frameMs, Time.unscaledDeltaTime * 1000f, 0.1f);
        if (!previewing) return;
        float budget = 1000f / target;
        // Over budget, quality falls 0.02 a frame down to 0.4; below 85% of budget it rises 0.004
        // a frame up to 1. A 60 FPS target gives a 16.7 ms budget and recovery below about 14.2
        // ms.
        if (_frameMs > budget) _quality = Mathf.Max(0.4f, _quality - 0.02f);
        else if (_frameMs < budget * 0.85f) _quality = Mathf.Min(1f, _quality + 0.004f);
    }

    private static int ByDistance(PortalPreview a, PortalPreview b) => SortKey(a).CompareTo(SortKey(b));

    /// <summary>
    /// A render is needed when there is no frame yet, when the eye has moved more than 0.01 since
    /// the last render, or when the idle interval has passed; with IdleRefreshRate 0 the interval
    /// is infinite, so a still view is not refreshed.
    /// </summary>
    private static bool NeedsRender(PortalPreview p, float now, float idleInterval)
    {
        if (!p.HasFrame) return true;
        if ((p.EyeLocal - p.LastRenderedEye).sqrMagnitude > 0.0001f) return true;
        return now - p.LastRenderTime >= idleInterval;
    }

    private static void Render(Camera main, PortalPreview p)
    {
        var exit = p.FindRemote();
        if (!exit) return;
        int size = ScreenSize(main, p);
        if (TargetPortalCompat.WantsCenteredView(p)) size = Mathf.Max(size, CenteredSize);
        p.EnsureTexture(size, PortalPreloadPlugin.SmoothFiltering.Value.IsOn());
        var cam = GetCamera(main);
        var eye = p.EyeLocal;
        // The near plane sits at the opening's depth from the eye, so nothing between the camera
        // and the exit opening is drawn: eye.z of -3 gives near 3.
        float near = -eye.z;
        // Far is capped by DrawDistance and the main camera's far plane, but stays at least one
        // unit past near.
        float far = Mathf.Max(near + 1f, Mathf.Min(PortalPreloadPlugin.DrawDistance.Value, main.farClipPlane));

        var exitRot = exit.ExitRotation;
        cam.targetTexture = p.Rt;
        // The camera takes the same local offset from the exit opening that the viewer has from
        // the entry opening.
        cam.transform.SetPositionAndRotation(exit.Opening.position + exitRot * eye, exitRot);
        cam.cullingMask = main.cullingMask;
        cam.backgroundColor = main.backgroundColor;
        // A square camera keeps the same image on a circular portal as on a rectangular one.
        cam.aspect = 1f;
        cam.nearClipPlane = near;
        cam.farClipPlane = far;
        // Shift the frustum by the eye's lateral offset so looking past the edge of the portal still works.
        cam.projectionMatrix = Matrix4x4.Frustum(-p.HalfWidth - eye.x, p.HalfWidth - eye.x,
            -p.HalfHeight - eye.y, p.HalfHeight - eye.y, near, far);

        var renderers = exit.Renderers;
        _savedEnabled.Clear();
        // The exit portal's own renderers are hidden and its lights lose shadows during the
        // render, with their prior state saved first.
        for (int i = 0; i < renderers.Length; i++)
        {
            _savedEnabled.Add(renderers[i] != null && renderers[i].enabled);
            if (renderers[i] != null) renderers[i].enabled = false;
        }
        var lights = exit.Lights;
        _savedShadows.Clear();
        for (int i = 0; i < lights.Length; i++)
        {
            _savedShadows.Add(lights[i] != null ? lights[i].shadows : LightShadows.None);
            if (lights[i] != null) lights[i].shadows = LightShadows.None;
        }
        float savedShadowDistance = QualitySettings.shadowDistance;
        int savedCascades = QualitySettings.shadowCascades;
        bool destinationEnvironment = false;
        try
        {
            destinationEnvironment = PortalPreloadPlugin.PreviewDestinationWeather.Value.IsOn() &&
                DestinationEnvironment.Apply(DestinationEnvironment.For(exit.Opening.position));
            // Draw the destination's grass when the grass center is this exit.
            if (GrassCenter is { } grassCenter && (grassCenter - exit.Opening.position).sqrMagnitude < 1f)
                DrawGrass(cam, grassCenter);
            // A setting of 0 or less turns preview shadows off; otherwise they reach that far past
            // the near plane but never beyond the game's own distance: near 3 with setting 20
            // against 50 gives 23.
            QualitySettings.shadowDistance = PortalPreloadPlugin.PreviewShadowDistance.Value <= 0f
                ? 0f
                : Mathf.Min(savedShadowDistance, near + PortalPreloadPlugin.PreviewShadowDistance.Value);
            QualitySettings.shadowCascades = Mathf.Min(savedCascades, 2);
            cam.Render();
            // The frame bookkeeping is updated only when the render completes without throwing.
            p.HasFrame = true;
            p.LastRenderedEye = eye;
            p.LastRenderTime = Time.time;
        }
        finally
        {
            // Every temporary change is undone here, even if the render threw.
            QualitySettings.shadowDistance = savedShadowDistance;
            QualitySettings.shadowCascades = savedCascades;
            if (destinationEnvironment) DestinationEnvironment.Restore();
            for (int i = 0; i < renderers.Length; i++)
                if (renderers[i] != null) renderers[i].enabled = _savedEnabled[i];
            for (int i = 0; i < lights.Length; i++)
                if (lights[i] != null) lights[i].shadows = _savedShadows[i];
        }
    }

    // The portal occupies this much of the screen, so this is the resolution at which the opening still looks sharp.
    private static int ScreenSize(Camera main, PortalPreview p)
    {
        var rot = p.EntryRotation;
        var center = p.Opening.position;
        var width = rot * Vector3.right * p.HalfWidth;
        var height = rot * Vector3.up * p.HalfHeight;
        _corners[0] = center - width - height;
        _corners[1] = center + width - height;
        _corners[2] = center - width + height;
        _corners[3] = center + width + height;
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        bool behind = false;
        for (int i = 0; i < 4; i++)
        {
            var s = main.WorldToScreenPoint(_corners[i]);
            // If any corner is behind the camera, the size falls back to the full screen height.
            if (s.z <= 0f) behind = true;
            minX = Mathf.Min(minX, s.x);
            maxX = Mathf.Max(maxX, s.x);
            minY = Mathf.Min(minY, s.y);
            maxY = Mathf.Max(maxY, s.y);
        }
        float visibleWidth = Mathf.Min(maxX, main.pixelWidth) - Mathf.Max(minX, 0f);
        float visibleHeight = Mathf.Min(maxY, main.pixelHeight) - Mathf.Max(minY, 0f);
        // The visible span is clipped to the screen and capped at its height: 300 by 500 visible
        // pixels on a 1080-pixel-high screen gives 500.
        float screen = behind ? main.pixelHeight : Mathf.Min(Mathf.Max(visibleWidth, visibleHeight), main.pixelHeight);
        float requested = screen * PortalPreloadPlugin.PreviewResolutionScale.Value * _quality;
        // Round up to steps of 128 so small changes in size don't reallocate the texture.
        int rounded = Mathf.CeilToInt(requested / 128f) * 128;
        return Mathf.Clamp(rounded, 128, Mathf.Max(128, PortalPreloadPlugin.PreviewMaxResolution.Value));
    }

    /// <summary>
    /// Created once, copied from the main camera, kept across scene loads, and left disabled so it
    /// renders only when Render calls it.
    /// </summary>
    private static Camera GetCamera(Camera main)
    {
        if (_cam) return _cam;
        var go = new GameObject("PortalPreviewCamera");
        Object.DontDestroyOnLoad(go);
        _cam = go.AddComponent<Camera>();
        _cam.CopyFrom(main);
        _cam.enabled = false;
        _cam.useOcclusionCulling = false;
        _cam.allowMSAA = false;
        _cam.allowHDR = false;
        _cam.clearFlags = CameraClearFlags.Skybox;
        return _cam;
    }

    internal static void Clear()
    {
        _visible.Clear();
        GrassCenter = null;
        DestinationEnvironment.Clear();
        // Destroying the camera means the next Render builds a new one.
        if (_cam) Object.Destroy(_cam.gameObject);
        _cam = null;
    }
}
