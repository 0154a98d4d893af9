/*
 * Tints the current skybox material toward a profile's sky and moon colours by blending selected
 * colour properties away from recorded baseline values. When Apply meets a different skybox
 * material, it first restores the old one, then records baselines for those listed properties the
 * new shader has. Restore writes the baselines back and forgets the material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NaturalForces.Atmosphere
{
    /// <summary>
    /// Färbt die Skybox (und den Mond) um, ohne sie auszutauschen.
    /// Vorhandene Farb-Properties der Skybox werden anteilig zur Zielfarbe überblendet;
    /// wechselt die Skybox, werden die Basiswerte der alten wiederhergestellt und neu eingelesen.
    /// </summary>
    internal static class SkyboxTint
    {
        /// <summary>
        /// Multiply scales the weight for each property, so some colours move less than others;
        /// IsMoon selects MoonColor instead of SkyColor.
        /// </summary>
        private static readonly (string Property, float Multiply, bool IsMoon)[] Props =
        {
            ("_SkyTint", 0.75f, false),
            ("_HorizonColor", 0.85f, false),
            ("_AtmosphereColor", 0.75f, false),
            ("_CloudColor", 0.8f, false),
            ("_CloudTint", 0.8f, false),
            ("_Tint", 0.55f, false),
            ("_Color", 0.45f, false),
            ("_MoonColor", 1f, true)
        };

        private static Material? _material;
        private static readonly Dictionary<string, Color> _baseline = new Dictionary<string, Color>();
        /// <summary>
        /// Only the first skybox examined in the session is logged.
        /// </summary>
        private static bool _logged;

        public static void Apply(AtmosphereProfile profile, float weight)
        {
            // Returning here leaves any tint from an earlier profile as it is.
            if (profile.SkyColor == null && profile.MoonColor == null)
            {
                return;
            }

            Material? skybox = RenderSettings.skybox;
            if (skybox == null)
            {
                return;
            }

            if (_material != skybox)
            {
                // Skybox gewechselt: frische Basiswerte einlesen
                Restore();
                _material = skybox;
                foreach ((string prop, _, _) in Props)
                {
                    if (skybox.HasProperty(prop))
                    {
                        _baseline[prop] = skybox.GetColor(prop);
                    }
                }

                if (!_logged)
                {
                    _logged = true;
                    Plugin.Log.LogInfo($"Skybox '{skybox.shader?.name}': einfärbbar = {string.Join(", ", _baseline.Keys)}");
                }
            }

            foreach ((string prop, float mult, bool moon) in Props)
            {
                // Properties the shader lacks have no baseline and are skipped.
                if (!_baseline.TryGetValue(prop, out Color baseline))
                {
                    continue;
                }

                Color? target = moon ? profile.MoonColor : profile.SkyColor;
                if (target != null)
                {
                    // Blending always starts from the baseline, not the current colour, so
                    // repeated calls do not drift; weight 0.8 on _Tint (0.55) moves 44% toward the
                    // target.
                    skybox.SetColor(prop, Color.Lerp(baseline, target.Value, Mathf.Clamp01(weight * mult)));
                }
            }
        }

        public static void Restore()
        {
            if (_material != null)
            {
                foreach (KeyValuePair<string, Color> kv in _baseline)
                {
                    _material.SetColor(kv.Key, kv.Value);
                }
            }

            // Cleared even without a material, so the next Apply records fresh baselines.
            _material = null;
            _baseline.Clear();
        }
    }
}
