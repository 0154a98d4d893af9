using System.Collections.Generic;
using NaturalForces.Atmosphere;
using NaturalForces.BloodMoon;
using NaturalForces.Compat;
using NaturalForces.Hazards;

namespace NaturalForces.Core
{
    /// <summary>
    /// A natural event: its id and name, the shares of the phases A–E (Omens, Intensify, Peak,
    /// Fading, Recovery) of its length, and what it brings (atmosphere, lightning, hail, blood
    /// moon, music). The builders return the definition itself.
    /// </summary>
    public class EventDefinition
    {
        public readonly string Id;
        public readonly string Name;

        /// <summary>Shares of the phases A–E; they sum to 1.</summary>
        private readonly float[] _shares;

        /// <summary>A fixed length in days that overrides General/EventLengthDays.</summary>
        private float? _fixedDays;

        /// <summary>Empty means any season.</summary>
        public readonly List<NfSeason> PreferredSeasons = new List<NfSeason>();
        public float? StartTimeMin;
        public float? StartTimeMax;
        public AtmosphereProfile Atmosphere;
        public LightningProfile Lightning;
        public HailProfile Hail;
        public BloodMoonProfile BloodMoon;
        public string PeakVanillaMusic;
        public bool AutoSchedule;

        public EventDefinition(string id, string name, float wOmens, float wIntensify, float wPeak, float wFading, float wRecovery)
        {
            Id = id;
            Name = name;
            _shares = new[] { wOmens, wIntensify, wPeak, wFading, wRecovery };
        }

        public EventDefinition Fixed(float days) { _fixedDays = days; return this; }
        public EventDefinition Seasons(params NfSeason[] seasons) { PreferredSeasons.AddRange(seasons); return this; }
        public EventDefinition StartWindow(float min, float max) { StartTimeMin = min; StartTimeMax = max; return this; }
        public EventDefinition WithAtmosphere(AtmosphereProfile profile) { Atmosphere = profile; return this; }
        public EventDefinition WithLightning(LightningProfile profile) { Lightning = profile; return this; }
        public EventDefinition WithHail(HailProfile profile) { Hail = profile; return this; }
        public EventDefinition WithBloodMoon(BloodMoonProfile profile) { BloodMoon = profile; return this; }
        public EventDefinition PeakMusic(string vanillaMusic) { PeakVanillaMusic = vanillaMusic; return this; }
        public EventDefinition Auto() { AutoSchedule = true; return this; }

        /// <summary>
        /// The phase's share of the event's length. Example: share 0.2 of 0.25 days of 1200 s
        /// gives 60 s. None has no length.
        /// </summary>
        public double PhaseSeconds(EventPhase phase, double dayLengthSec, float lengthDays)
        {
            if (phase < EventPhase.Omens || phase > EventPhase.Recovery) return 0;
            return _shares[(int)phase - 1] * (_fixedDays ?? lengthDays) * dayLengthSec;
        }
    }
}
