using UnityEngine;

namespace NaturalForces.Core
{
    /// <summary>
    /// Running event state shared between server and players. Time is stored as a phase start plus
    /// a speed factor, and elapsed time and progress are derived from them on demand.
    /// </summary>
    public class EventState
    {
        /// <summary>
        /// Format version of <see cref="Write"/>/<see cref="Read"/>. Differently-versioned
        /// data is rejected outright (treated as "no event") instead of silently reading
        /// garbage; bump this when the layout changes.
        /// </summary>
        private const int FormatVersion = 5;

        public string EventId = "";

        public EventPhase Phase;
        /// <summary>Server time at which the current phase begins.</summary>
        public double PhaseStartTime;
        /// <summary>
        /// Divisor when re-anchoring the phase start in SetPaused and SetSpeedKeepingProgress; the
        /// latter keeps it within 0.01..1000.
        /// </summary>
        public float Speed = 1f;
        public float LengthDays = 1f;
        public int Seed;
        public float StormAngle;

        public bool Paused;
        public bool ChampionArrived;
        /// <summary>Elapsed value at the moment of pausing.</summary>
        public double PausedElapsed;
        /// <summary>Counter for resends.</summary>
        public int Revision;

        public bool IsActive => Phase != EventPhase.None && !string.IsNullOrEmpty(EventId);
        /// <summary>
        /// Looked up on every access; null when the id is not registered, for example an id
        /// received from a peer that lacks it.
        /// </summary>
        public EventDefinition Definition => EventRegistry.TryGet(EventId, out var def) ? def : null;

        /// <summary>
        /// A shallow copy is a full copy here: every field is a value type or an immutable string.
        /// </summary>
        public EventState Clone() => (EventState)MemberwiseClone();

        /// <summary>Scaled elapsed time of the current phase.</summary>
        public double ScaledElapsed(double now) =>
            Paused ? PausedElapsed : System.Math.Max(0.0, (now - PhaseStartTime) * Speed);

        /// <summary>
        /// Example: Speed 2, paused at PausedElapsed 30, resumed at now = 100 gives PhaseStartTime
        /// = 100 - 30 / 2 = 85, and (100 - 85) * 2 = 30, so the phase continues where it stopped.
        /// </summary>
        public void SetPaused(bool paused, double now)
        {
            // Repeated calls are no-ops, so a second pause cannot overwrite the captured elapsed
            // value and a second resume cannot re-anchor.
            if (paused == Paused) return;
            if (paused)
            {
                // Must run before Paused is set, because once Paused is true ScaledElapsed returns
                // PausedElapsed itself.
                PausedElapsed = ScaledElapsed(now);
                Paused = true;
            }
            else
            {
                PhaseStartTime = now - PausedElapsed / Speed;
                Paused = false;
            }
        }

        /// <summary>Restarts the current phase at the given time.</summary>
        public void RestartPhase(double now)
        {
            // Paused is left as it is. A paused state stays at elapsed 0 and is re-anchored from
            // there on resume.
            PhaseStartTime = now;
            PausedElapsed = 0;
        }

        /// <summary>Effective duration of a phase in seconds.</summary>
        public double PhaseSeconds(EventPhase phase, double dayLengthSec) =>
            Definition?.PhaseSeconds(phase, dayLengthSec, LengthDays) ?? 1;

        /// <summary>Progress within the current phase (0..1).</summary>
        public float PhaseProgress(double now, double dayLengthSec)
        {
            if (!IsActive || Definition == null) return 0f;
            double len = PhaseSeconds(Phase, dayLengthSec);
            // Past the phase end this stays at 1 until the phase is advanced.
            return Mathf.Clamp01((float)(ScaledElapsed(now) / len));
        }

        /// <summary>
        /// Derived intensity 0..1 from the phase and the progress.
        /// </summary>
        public float Intensity(double now, double dayLengthSec)
        {
            // Curves join up across phases: 0 to 0.25, 0.25 to 0.6, 0.6 to 1, 1 to 0.2, 0.2 to 0.
            float p = PhaseProgress(now, dayLengthSec);
            switch (Phase)
            {
                case EventPhase.Omens:    return Mathf.Lerp(0f, 0.25f, p);
                case EventPhase.Intensify: return Mathf.Lerp(0.25f, 0.6f, p);
                // Peak reaches full intensity in its first third. p = 0.2 gives 0.6 + 0.4 * 0.6 =
                // 0.84, and p >= 1/3 holds at 1.
                case EventPhase.Peak:     return Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(p * 3f));
                case EventPhase.Fading:   return Mathf.Lerp(1f, 0.2f, p);
                case EventPhase.Recovery: return Mathf.Lerp(0.2f, 0f, p);
                default:                  return 0f;
            }
        }

        /// <summary>
        /// Changes the speed without stepping: the progress is kept and the phase is
        /// re-time-anchored (so e.g. doubling speed mid-Peak does not pop to the end).
        /// </summary>
        public void SetSpeedKeepingProgress(float newSpeed, double now)
        {
            // The lower bound keeps the divisor below non-zero.
            newSpeed = Mathf.Clamp(newSpeed, 0.01f, 1000f);
            // Must be read with the old speed, before Speed changes. Example: elapsed 60 at speed
            // 1, now = 100, new speed 2 gives start 100 - 30 = 70, and (100 - 70) * 2 = 60 again.
            double elapsedScaled = ScaledElapsed(now); // progress within the current phase
            Speed = newSpeed;
            // While paused, PausedElapsed already holds the progress, and resuming re-anchors with
            // the new Speed.
            if (!Paused) PhaseStartTime = now - elapsedScaled / newSpeed;
        }

        // ---------- network format ----------

        public void Write(ZPackage pkg)
        {
            // Field order must match Read exactly. The version goes first so a reader can reject
            // the rest.
            pkg.Write(FormatVersion);
            // A null id goes out as empty, which the receiver sees as no active event.
            pkg.Write(EventId ?? "");
            pkg.Write((int)Phase);
            pkg.Write(PhaseStartTime);
            pkg.Write(Speed);
            pkg.Write(LengthDays);
            pkg.Write(Seed);
            pkg.Write(StormAngle);
            pkg.Write(Paused);
            pkg.Write(ChampionArrived);
            pkg.Write(PausedElapsed);
            pkg.Write(Revision);
        }

        public static EventState Read(ZPackage pkg)
        {
            int version = pkg.ReadInt();
            if (version != FormatVersion)
            {
                Plugin.Log.LogWarning($"Event-Zustand mit unbekannter Version {version} empfangen – Server und Client haben unterschiedliche Mod-Versionen?");
                // The remaining fields are left unread in pkg.
                return null;
            }
            // Object initializer assignments run in textual order, so these reads follow the order
            // of Write.
            return new EventState
            {
                EventId           = pkg.ReadString(),
                Phase             = (EventPhase)pkg.ReadInt(),
                PhaseStartTime    = pkg.ReadDouble(),
                Speed             = pkg.ReadSingle(),
                LengthDays        = pkg.ReadSingle(),
                Seed              = pkg.ReadInt(),
                StormAngle        = pkg.ReadSingle(),
                Paused            = pkg.ReadBool(),
                ChampionArrived   = pkg.ReadBool(),
                PausedElapsed     = pkg.ReadDouble(),
                Revision          = pkg.ReadInt()
            };
        }
    }
}
