/*
 * Describes how an event looks: fog, light and sun tints, optional sky and moon colours, wind and
 * rain strength. It also holds a schedule of vanilla weather names keyed by event phase and by
 * progress within that phase. Env appends schedule steps and returns the profile so calls can be
 * chained, and EnvFor reads the schedule.
 */
using System.Collections.Generic;
using NaturalForces.Core;
using UnityEngine;

namespace NaturalForces.Atmosphere
{
    public class AtmosphereProfile
    {
        public struct EnvStep
        {
            public EventPhase Phase;
            public float From;
            public string Env;
        }

        public Color FogColor = new Color(0.30f, 0.32f, 0.33f);
        public float FogDensity = 0.012f;
        public Color AmbientTint = Color.white;
        public float AmbientBrightness = 0.6f;
        public Color SunTint = Color.white;
        public float SunBrightness = 0.5f;
        public float CloudCover = 1f;

        public Color? AmbientTarget;
        public Color? SkyColor;
        public Color? MoonColor;
        public float AmbientTargetStrength = 0.7f;
        public bool UseBloodMoonBrightness;
        public bool SuperMoon;
        public float SuperMoonDegrees = 8f;
        public Color SuperMoonColor = new Color(1f, 0.22f, 0.15f);
        public float RainBoost = 1f;
        public float Wind = 0.9f;
        public float WindDirectionTakeover = 0.4f;
        public readonly List<EnvStep> Weather = new List<EnvStep>();

        public AtmosphereProfile Env(EventPhase phase, float fromProgress, string? env = null)
        {
            // Steps are stored in the order added, and EnvFor takes the last reached step in that
            // order, so the order of adding decides the result.
            Weather.Add(new EnvStep { Phase = phase, From = fromProgress, Env = env });
            return this;
        }

        public string? EnvFor(EventPhase phase, float progress)
        {
            string? result = null;
            foreach (EnvStep step in Weather)
            {
                // A step is reached when its phase is earlier, or the same phase with progress at
                // or past From. With steps (Intensify, 0, "Rain") and (Peak, 0.5, "ThunderStorm"),
                // Peak at progress 0.3 gives "Rain". A step with a null Env switches back to
                // vanilla weather, and before the first step the result is null.
                if (phase > step.Phase || (phase == step.Phase && progress >= step.From))
                {
                    result = step.Env;
                }
            }

            return result;
        }
    }
}
