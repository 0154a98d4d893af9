using NaturalForces.Core;
using UnityEngine;

namespace NaturalForces.Hazards
{
    /// <summary>
    /// Data holder for the lightning profile of an event. The code evaluates the curve for
    /// each phase (For()). Only the scalar parameters are stored here.
    /// </summary>
    public class LightningProfile
    {
        public float HorizonPerMinute = 10f;      // strikes/minute during intensify (visible, but in the distance)
        public float PeakPerMinute = 60f;         // strikes/minute at peak, close up
        public float FadingPerMinute = 20f;       // strikes/minute while the storm is passing
        public float TargetedShareMax = 0.5f;     // share of targeted strikes (player_hit) at the end of peak
        public float GustsPerMinute = 5f;         // wind gusts during peak/fading
        public float ApproachStartDistance = 1100f;
        public float ArrivalDistance = 350f;
        public float LeaveDistance = 900f;

        public struct Rates
        {
            public float StrikesPerMinute;
            public float FrontDistance;   // >0: strike "in the storm direction, after X m", <0: behind it
            public float Spread;          // lateral spread
            public float TargetedShare;   // share of strikes targeted at a player
            public float GustsPerMinute;
        }

        /// <param name="progress">0..1 within the phase (EventState.PhaseProgress).</param>
        /// <param name="amount">Global multiplier from the config (Hazards/LightningAmount).</param>
        public Rates For(EventPhase phase, float progress, float amount)
        {
            Rates r = new Rates();
            // Phases not listed give all-zero rates, and the director then sends nothing.
            switch (phase)
            {
                case EventPhase.Intensify:
                    // Gusts begin at ~40 % of the intensify phase. Strikes begin at ~80 %, in
                    // the storm direction and coming closer, so the peak does not come without
                    // warning.
                    float strikeRamp = Mathf.InverseLerp(0.8f, 1f, progress);
                    // Gusts stay at zero until 40 % of the phase, then rise to 20 % of
                    // GustsPerMinute at its end.
                    r.GustsPerMinute = GustsPerMinute * 0.2f * Mathf.InverseLerp(0.4f, 1f, progress);
                    if (strikeRamp > 0f)
                    {
                        // Strikes start at 3/min at 80 % progress and reach HorizonPerMinute at
                        // the end. With the defaults the front moves from 660 m in to 350 m.
                        r.StrikesPerMinute = Mathf.Lerp(3f, HorizonPerMinute, strikeRamp);
                        r.FrontDistance = Mathf.Lerp(ApproachStartDistance * 0.6f, ArrivalDistance, strikeRamp);
                        r.Spread = 260f;
                    }
                    break;

                case EventPhase.Peak:
                    // arrive goes from 0 to 1 over the first 30 % of the peak. At progress 0.15,
                    // arrive is 0.5: front 175 m, spread 155 m, 37.5 strikes/min.
                    float arrive = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(progress / 0.3f));
                    r.FrontDistance = Mathf.Lerp(ArrivalDistance, 0f, arrive);
                    r.Spread = Mathf.Lerp(200f, 110f, arrive);
                    r.StrikesPerMinute = Mathf.Lerp(HorizonPerMinute * 1.5f, PeakPerMinute, arrive);
                    // 30 % into the peak: from now on, targeted strikes rain down
                    r.TargetedShare = progress < 0.3f
                        ? 0f
                        : Mathf.Lerp(0.08f, TargetedShareMax, Mathf.InverseLerp(0.3f, 1f, progress));
                    r.GustsPerMinute = GustsPerMinute * Mathf.Lerp(0.3f, 1f, arrive);
                    break;

                case EventPhase.Fading:
                    // Negative values place strikes behind the player, against the storm
                    // direction.
                    r.FrontDistance = Mathf.Lerp(0f, -LeaveDistance, progress);
                    r.Spread = Mathf.Lerp(120f, 300f, progress);
                    r.StrikesPerMinute = Mathf.Lerp(FadingPerMinute, 2f, progress);
                    r.GustsPerMinute = GustsPerMinute * 0.3f * (1f - progress);
                    break;
            }

            // Only strikes scale with amount; gusts do not. Amount 0 disables strikes but leaves
            // gusts.
            r.StrikesPerMinute *= amount;
            return r;
        }
    }
}
