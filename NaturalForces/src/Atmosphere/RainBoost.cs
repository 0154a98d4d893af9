/*
 * Every quarter second, Update multiplies the emission rate and the particle limit of each
 * particle system under EnvMan's current weather objects by a factor. It records each system's
 * original values the first time that system is touched. Systems that drop out of the current
 * weather, or all of them once the factor falls to about 1, get their originals back and are
 * forgotten.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace NaturalForces.Atmosphere
{
    /// <summary>
    /// Verstärkt die Partikel-Systeme des Vanilla-Wetters (Regen, Schnee, Asche) mit einem Faktor.
    /// Die aktiven Systeme wechseln mit dem Wetter ->
    /// wir bestimmen regelmäßig neu, welche gerade aktiv sind, und speichern/stellen ihre Originalwerte wieder her.
    /// </summary>
    internal static class RainBoost
    {
        private class Original
        {
            public float RateMultiplier;
            public int MaxParticles;
        }

        private static readonly Dictionary<ParticleSystem, Original> _modified = new Dictionary<ParticleSystem, Original>();
        private static readonly HashSet<ParticleSystem> _active = new HashSet<ParticleSystem>();
        private static float _timer;

        public static float CurrentFactor { get; private set; } = 1f;

        public static void Update(float factor)
        {
            _timer += Time.unscaledDeltaTime;
            // Unscaled time keeps the quarter-second rhythm running even when the game's time
            // scale is zero.
            if (_timer < 0.25f)
            {
                return;
            }

            _timer = 0f;

            CurrentFactor = factor;
            _active.Clear();

            EnvMan env = EnvMan.instance;
            GameObject[]? applied = env != null ? env.m_currentPSystems : null;
            // A factor up to 1.01 counts as no boost: _active stays empty, so the loop below
            // restores every recorded system.
            if (factor > 1.01f && applied != null)
            {
                foreach (GameObject go in applied)
                {
                    if (go == null)
                    {
                        continue;
                    }

                    // Passing true includes inactive child systems, so their originals are
                    // recorded before they switch on.
                    foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        _active.Add(ps);
                        // Originals are read only once; later passes scale from the stored value
                        // rather than the boosted one, so changing factors never compound.
                        if (!_modified.TryGetValue(ps, out Original orig))
                        {
                            orig = new Original { RateMultiplier = ps.emission.rateOverTimeMultiplier, MaxParticles = ps.main.maxParticles };
                            _modified[ps] = orig;
                        }

                        ParticleSystem.EmissionModule em = ps.emission;
                        em.rateOverTimeMultiplier = orig.RateMultiplier * factor;
                        ParticleSystem.MainModule main = ps.main;
                        // Max keeps the limit from ever shrinking; an original of 1000 at factor
                        // 2.5 becomes 2500.
                        main.maxParticles = Mathf.Max(orig.MaxParticles, (int)(orig.MaxParticles * factor));
                    }
                }
            }

            // ToList copies the entries, so they can be removed while looping.
            foreach (KeyValuePair<ParticleSystem, Original> kv in _modified.ToList())
            {
                if (!_active.Contains(kv.Key))
                {
                    // A destroyed system compares equal to null in Unity; its entry is just
                    // dropped without writing values.
                    if (kv.Key != null)
                    {
                        ParticleSystem.EmissionModule em = kv.Key.emission;
                        em.rateOverTimeMultiplier = kv.Value.RateMultiplier;
                        ParticleSystem.MainModule main = kv.Key.main;
                        main.maxParticles = kv.Value.MaxParticles;
                    }

                    _modified.Remove(kv.Key);
                }
            }
        }
    }
}
