/*
 * Predicts which environment setup applies at a world position, caches that pick per zone and time
 * period, and can temporarily push that setup's lighting, fog, ambient, cloud and shader-global
 * values onto the scene. For seeds Unity's global random generator with the period so repeated
 * calls within one period draw the same sequence, then restores the generator. Apply snapshots
 * every value it is about to overwrite into static fields, and Restore writes that snapshot back.
 * Restore should therefore only follow an Apply that returned true, because a false return takes
 * no snapshot.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalPreload;

internal static class DestinationEnvironment
{
    /// <summary>
    /// Keyed by zone; each value holds the period the pick was made for and the pick itself. A null
    /// pick is stored too, so within the same period For returns null from the cache instead of
    /// picking again.
    /// </summary>
    private static readonly Dictionary<Vector2s, (long, EnvSetup)> _cache = new();

    /// <summary>
    /// Snapshot written by Apply and read back by Restore. The two cloud values are only refreshed
    /// when a cloud material exists at Apply time.
    /// </summary>
    private static Quaternion _lightRot;
    private static float _lightIntensity;
    private static Color _lightColor;
    private static Color _fogColor;
    private static float _fogDensity;
    private static AmbientMode _ambientMode;
    private static Color _ambientLight;
    private static Vector4 _skyboxSunDir;
    private static Vector4 _sunDir;
    private static Color _sunFogColor;
    private static Color _sunColor;
    private static Color _ambientColor;
    private static float _wet;
    private static float _aurora;
    private static float _cloudRain;
    private static float _cloudOpacity;

    internal static EnvSetup? For(Vector3 pos)
    {
        EnvMan? envMan = EnvMan.instance;
        if (envMan == null || WorldGenerator.instance is null || ZNet.instance == null) return null;

        // The game time is truncated to whole seconds and then integer-divided, so a time of
        // 1000.9 s with a duration of 300 gives period 3. That period stays the same until 1200 s.
        long period = (long)ZNet.instance.GetTimeSeconds() / envMan.m_environmentDuration;
        Vector2s zone = ZoneSystem.GetZone(pos);
        // A cache hit counts only when the stored period matches. An entry from an older period
        // falls through and is overwritten below.
        if (_cache.TryGetValue(zone, out (long period, EnvSetup env) entry) && entry.period == period)
            return entry.env;

        // Rather than evicting single entries, the whole cache is dropped once it holds more than
        // 32 zones, so it never grows past 33.
        if (_cache.Count > 32) _cache.Clear();
        EnvSetup? picked = Pick(envMan, pos, period);
        _cache[zone] = (period, picked!);
        return picked;
    }

    private static EnvSetup? Pick(EnvMan em, Vector3 pos, long period)
    {
        BiomeSector sector = WorldGenerator.instance!.GetBiomeSector(pos, false);

        // A forced environment on any alternate biome wins outright, with no random draw. The
        // first non-empty one found is returned.
        foreach (AltBiome alt in sector.AltBiomes)
            if (!string.IsNullOrEmpty(alt.m_forceEnvironment)) return em.GetEnv(alt.m_forceEnvironment);

        bool ashlands = WorldGenerator.IsAshlands(pos.x, pos.z);
        bool deepNorth = WorldGenerator.IsDeepnorth(pos.x, pos.z);

        // Saving and restoring Random.state in finally keeps the period seed from changing the
        // random sequence other code sees. This also holds on the early null return and if
        // selection throws.
        Random.State saved = Random.state;
        try
        {
            // The long period is truncated to int for the seed.
            Random.InitState((int)period);
            List<EnvEntry>? available = em.GetAvailableEnvironments(sector);
            if (available is not { Count: > 0 }) return null;

            EnvSetup chosen = em.SelectWeightedEnvironment(available);
            // Overrides are checked across every available entry after the weighted pick, so the
            // last matching override entry wins. On the same entry, a deep-north match replaces an
            // Ashlands match.
            foreach (EnvEntry e in available)
            {
                if (e.m_ashlandsOverride && ashlands) chosen = e.m_env;
                if (e.m_deepnorthOverride && deepNorth) chosen = e.m_env;
            }

            return chosen;
        }
        finally
        {
            Random.state = saved;
        }
    }

    internal static bool Apply(EnvSetup? env)
    {
        EnvMan? envMan = EnvMan.instance;
        // Returns false without changing anything or taking a snapshot when there is no setup, no
        // environment manager or no directional light.
        if (env == null || envMan == null || envMan.m_dirLight == null) return false;

        EnvSetup? current = envMan.GetCurrentEnvironment();
        // Setups are matched by name: if the current environment already has this name, nothing is
        // applied.
        if (current != null && current.m_name == env.m_name) return false;

        Light light = envMan.m_dirLight;
        Material cloudMat = envMan.m_clouds ? envMan.m_clouds.sharedMaterial : null!;

        _lightRot = light.transform.rotation;
        _lightIntensity = light.intensity;
        _lightColor = light.color;
        _fogColor = RenderSettings.fogColor;
        _fogDensity = RenderSettings.fogDensity;
        _ambientMode = RenderSettings.ambientMode;
        _ambientLight = RenderSettings.ambientLight;
        _skyboxSunDir = Shader.GetGlobalVector(EnvMan.s_skyboxSunDir);
        _sunDir = Shader.GetGlobalVector(EnvMan.s_sunDir);
        _sunFogColor = Shader.GetGlobalColor(EnvMan.s_sunFogColor);
        _sunColor = Shader.GetGlobalColor(EnvMan.s_sunColor);
        _ambientColor = Shader.GetGlobalColor(EnvMan.s_ambientColor);
        _wet = Shader.GetGlobalFloat(EnvMan.s_wet);
        _aurora = Shader.GetGlobalFloat(EnvMan.s_auroraIntensity);
        if (cloudMat != null)
        {
            _cloudRain = cloudMat.GetFloat(EnvMan.s_rain);
            _cloudOpacity = cloudMat.GetFloat(EnvMan.s_opacity);
        }

        // The four weights blend day, night, morning and evening values and are normalised below
        // so they sum to 1. At dayFrac 0.5, night is 0 and day is 1, while morning and evening
        // depend on the horizon transition widths. At 0.26 the morning weight peaks at 1.
        float dayFrac = envMan.GetDayFraction();
        float smoothNight = Mathf.Pow(Mathf.Max(1f - Mathf.Clamp01(dayFrac / 0.25f), Mathf.Clamp01((dayFrac - 0.75f) / 0.25f)), 0.5f);
        float smoothDay = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(dayFrac - 0.5f) / 0.25f), 0.5f);
        float smoothMorning = Mathf.Min(
            Mathf.Clamp01(1f - (dayFrac - 0.26f) / -envMan.m_sunHorizonTransitionL),
            Mathf.Clamp01(1f - (dayFrac - 0.26f) / envMan.m_sunHorizonTransitionH));
        float smoothEvening = Mathf.Min(
            Mathf.Clamp01(1f - (dayFrac - 0.74f) / -envMan.m_sunHorizonTransitionH),
            Mathf.Clamp01(1f - (dayFrac - 0.74f) / envMan.m_sunHorizonTransitionL));
        float sum = 1f / (smoothNight + smoothDay + smoothMorning + smoothEvening);
        smoothNight *= sum;
        smoothDay *= sum;
        smoothMorning *= sum;
        smoothEvening *= sum;

        // The last factor turns the light once per day: its pitch is -90 at dayFrac 0, 0 at 0.25
        // and 90 at 0.5. The first factor tilts that by the setup's sun angle.
        light.transform.rotation = Quaternion.Euler(env.m_sunAngle - 90f, 0f, 0f)
                                   * Quaternion.Euler(0f, -90f, 0f)
                                   * Quaternion.Euler(360f * dayFrac - 90f, 0f, 0f);
        // The skybox direction is taken before the night flip below. The skybox therefore keeps
        // the unflipped direction, while the sun direction set later uses the flipped one.
        Vector3 skyboxSunDir = -light.transform.forward;
        light.intensity = env.m_lightIntensityDay * smoothDay + env.m_lightIntensityNight * smoothNight;
        // Any non-zero night weight turns the light round by 180 degrees.
        if (smoothNight > 0f) light.transform.rotation *= Quaternion.Euler(180f, 0f, 0f);

        Color sunColor = env.m_sunColorNight * smoothNight;
        // Day, morning and evening sun colours are only added while the day weight is positive.
        if (smoothDay > 0f) sunColor += env.m_sunColorDay * smoothDay + env.m_sunColorMorning * smoothMorning + env.m_sunColorEvening * smoothEvening;
        light.color = sunColor;

        Color fogColor = env.m_fogColorNight * smoothNight + env.m_fogColorDay * smoothDay + env.m_fogColorMorning * smoothMorning + env.m_fogColorEvening * smoothEvening;
        RenderSettings.fogColor = fogColor;

        Color sunFogColor = env.m_fogColorSunNight * smoothNight;
        if (smoothDay > 0f) sunFogColor += env.m_fogColorSunDay * smoothDay + env.m_fogColorSunMorning * smoothMorning + env.m_fogColorSunEvening * smoothEvening;
        // With a blend factor of max(night, day) × 3, any weight of 1/3 or more uses the full sun
        // fog colour. A weight of 0.1 moves only 30% of the way from the plain fog colour.
        sunFogColor = Color.Lerp(fogColor, sunFogColor, Mathf.Clamp01(Mathf.Max(smoothNight, smoothDay) * 3f));

        RenderSettings.fogDensity = env.m_fogDensityNight * smoothNight + env.m_fogDensityDay * smoothDay + env.m_fogDensityMorning * smoothMorning + env.m_fogDensityEvening * smoothEvening;
        // Ambient is forced to Flat so the single ambient colour below takes effect. Restore puts
        // the saved mode back.
        RenderSettings.ambientMode = AmbientMode.Flat;
        RenderSettings.ambientLight = Color.Lerp(env.m_ambColorNight, env.m_ambColorDay, smoothDay);

        if (cloudMat != null)
        {
            cloudMat.SetFloat(EnvMan.s_rain, env.m_rainCloudAlpha);
            cloudMat.SetFloat(EnvMan.s_opacity, env.m_cloudOpacityDay * smoothDay + env.m_cloudOpacityEvening * smoothEvening + env.m_cloudOpacityMorning * smoothMorning + env.m_cloudOpacityNight * smoothNight);
        }

        Shader.SetGlobalVector(EnvMan.s_skyboxSunDir, skyboxSunDir);
        Shader.SetGlobalVector(EnvMan.s_sunDir, -light.transform.forward);
        Shader.SetGlobalColor(EnvMan.s_sunFogColor, sunFogColor);
        // The global sun colour is the light colour scaled by its final intensity.
        Shader.SetGlobalColor(EnvMan.s_sunColor, light.color * light.intensity);
        Shader.SetGlobalColor(EnvMan.s_ambientColor, RenderSettings.ambientLight);
        Shader.SetGlobalFloat(EnvMan.s_wet, env.m_isWet ? 1f : 0f);
        Shader.SetGlobalFloat(EnvMan.s_auroraIntensity, env.m_auroraIntensityDay * smoothDay + env.m_auroraIntensityEvening * smoothEvening + env.m_auroraIntensityMorning * smoothMorning + env.m_auroraIntensityNight * smoothNight);

        return true;
    }

    /// <summary>
    /// Writes the snapshot from the last successful Apply back onto the light, render settings,
    /// shader globals and, if present, the cloud material. Nothing is written when the manager or
    /// light is missing.
    /// </summary>
    internal static void Restore()
    {
        EnvMan? envMan = EnvMan.instance;
        if (envMan == null || envMan.m_dirLight == null) return;

        Light light = envMan.m_dirLight;
        light.transform.rotation = _lightRot;
        light.intensity = _lightIntensity;
        light.color = _lightColor;

        RenderSettings.fogColor = _fogColor;
        RenderSettings.fogDensity = _fogDensity;
        RenderSettings.ambientMode = _ambientMode;
        RenderSettings.ambientLight = _ambientLight;

        Shader.SetGlobalVector(EnvMan.s_skyboxSunDir, _skyboxSunDir);
        Shader.SetGlobalVector(EnvMan.s_sunDir, _sunDir);
        Shader.SetGlobalColor(EnvMan.s_sunFogColor, _sunFogColor);
        Shader.SetGlobalColor(EnvMan.s_sunColor, _sunColor);
        Shader.SetGlobalColor(EnvMan.s_ambientColor, _ambientColor);
        Shader.SetGlobalFloat(EnvMan.s_wet, _wet);
        Shader.SetGlobalFloat(EnvMan.s_auroraIntensity, _aurora);

        Material? cloudMat = envMan.m_clouds ? envMan.m_clouds.sharedMaterial : null!;
        if (cloudMat == null) return;
        cloudMat.SetFloat(EnvMan.s_rain, _cloudRain);
        cloudMat.SetFloat(EnvMan.s_opacity, _cloudOpacity);
    }

    /// <summary>
    /// Drops every cached pick so the next For call picks again.
    /// </summary>
    internal static void Clear() => _cache.Clear();
}
