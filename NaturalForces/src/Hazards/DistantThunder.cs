using NaturalForces.Atmosphere;
using NaturalForces.Audio;
using NaturalForces.Core;
using NaturalForces.Net;
using UnityEngine;

namespace NaturalForces.Hazards
{
    /// <summary>
    /// Thunder does not exist in this world. The storms come from a
    /// distant event, so the player only hears it — rare muffled rolls during
    /// the omens with a flash-delay of kilometres, rising over the hours to a
    /// Peak where lightning is close and constant, then dying out down-wind.
    /// The camera-space flashes come from AtmosphereController; the distance
    /// model mirrors real lightning: delay = km × 2.9 s.
    /// </summary>
    public static class DistantThunder
    {
        private static bool Headless =>
            SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ||
            (ZNet.instance != null && ZNet.instance.IsDedicated());

        public static void Tick()
        {
            // Dedicated servers and graphics-less instances neither draw flashes nor play audio.
            if (Headless) return;
            EventState state = EventDirector.Current;
            if (!state.IsActive || state.Definition?.Lightning == null) return;

            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;

            float progress = state.PhaseProgress(EventDirector.Now, EventDirector.DayLengthSec);
            float ratePerSec, farKm;
            float muffle = 1f;
            bool sourceAside = false;    // source behind, not overhead

            // Thunder is heard only from 35% of Omens through Recovery at 40%. Every other phase
            // and progress value returns without a strike.
            switch (state.Phase)
            {
                case EventPhase.Omens when progress >= 0.35f:
                    float w = Mathf.InverseLerp(0.35f, 1f, progress);
                    ratePerSec = Mathf.Lerp(0.6f, 3f, w);
                    farKm = Mathf.Lerp(4.5f, 3.0f, w);
                    muffle = 0.35f;
                    break;
                case EventPhase.Intensify:
                    ratePerSec = Mathf.Lerp(3f, 7f, progress);
                    farKm = Mathf.Lerp(2.8f, 1.2f, progress);
                    muffle = Mathf.Lerp(0.6f, 1f, progress);
                    break;
                case EventPhase.Peak:
                    ratePerSec = 5f;
                    farKm = UnityEngine.Random.Range(0.6f, 1.5f);
                    break;
                case EventPhase.Fading:
                    ratePerSec = Mathf.Lerp(6f, 2f, progress);
                    farKm = Mathf.Lerp(0.9f, 2.5f, progress);
                    sourceAside = true;
                    break;
                case EventPhase.Recovery when progress <= 0.4f:
                    ratePerSec = Mathf.Lerp(2f, 0.3f, progress / 0.4f);
                    farKm = 3.5f;
                    muffle = 0.5f;
                    sourceAside = true;
                    break;
                default:
                    return;
            }

            // per-frame Bernoulli at the phase's rate
            if (UnityEngine.Random.value >= ratePerSec / 60f * Time.deltaTime) return;

            // source aside: toward where the storm is going
            Vector3 upwind = AtmosphereController.StormFrom * (sourceAside ? -1f : 1f);
            // At Peak the strikes come from all around. In the other phases they stay within ±35°
            // of the storm axis.
            float spread = state.Phase == EventPhase.Peak ? 180f : 35f;
            Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-spread, spread), 0f) * upwind;

            Vector3 at = cam.transform.position + dir * 250f + Vector3.up * 80f;
            // Loudness falls with distance: 1 km gives 0.5, and 4.5 km gives about 0.11, which a
            // muffle of 0.35 brings to about 0.04.
            float volume = Mathf.Clamp(500f / (farKm * 1000f), 0.08f, 0.9f) * muffle;
            // Uses the speed of sound, 0.343 km/s, capped at 8 s and then shortened to 60–100%. At
            // 3 km this gives 8.7 s, capped to 8, so 4.8–8 s.
            float delay = Mathf.Min(farKm / 0.343f, 8f) * UnityEngine.Random.Range(0.6f, 1f);

            AtmosphereController.AddFlash(Mathf.Clamp(250f / (farKm * 1000f), 0.04f, 0.3f) * muffle);
            SoundBank.PlayAt("thunder", at, volume, delay, 50f, 2000f, 0.2f);
        }
    }
}
