/*
 * Synthesises eight-second mono loops at 44.1 kHz and wraps them as placeholder music layers tied
 * to event phases. The five clips are generated on the first CreateLayers call and reused
 * afterwards, and the dark drone and wind clips are shared by the Intensify and Peak layers. Each
 * generator fills a float buffer; Make soft-clips it with tanh and uploads it into an AudioClip
 * that survives scene loads.
 */
using System;
using System.Collections.Generic;
using NaturalForces.Core;
using UnityEngine;

namespace NaturalForces.Audio
{
    /// <summary>
    /// Platzhalter-Layer, bis echte Musik in music/ liegt (siehe ASSETS.md): kurze,
    /// prozedural erzeugte, nahtlos loopende Tracks, damit das Footing-System
    /// vollständig hörbar ist.
    /// </summary>
    internal static class PlaceholderMusic
    {
        private const int Rate = 44100;
        private const float LoopSeconds = 8f;
        /// <summary>
        /// 44100 × 8 = 352800 samples per loop.
        /// </summary>
        private const int Samples = (int)(Rate * LoopSeconds);

        private static AudioClip? _drone;
        private static AudioClip? _droneDark;
        private static AudioClip? _wind;
        private static AudioClip? _pulse;
        private static AudioClip? _tension;

        public static List<MusicLayerClip> CreateLayers()
        {
            EnsureClips();
            return new List<MusicLayerClip>
            {
                Layer("A_drone",       EventPhase.Omens,     _drone!),
                Layer("B_1_drone_dark", EventPhase.Intensify, _droneDark!),
                Layer("B_2_wind",      EventPhase.Intensify, _wind!),
                Layer("C_1_drone_dark", EventPhase.Peak,     _droneDark!),
                Layer("C_2_wind",      EventPhase.Peak,      _wind!),
                Layer("C_3_pulse",     EventPhase.Peak,      _pulse!),
                Layer("C_4_tension",   EventPhase.Peak,      _tension!)
            };
        }

        private static MusicLayerClip Layer(string name, EventPhase phase, AudioClip clip) =>
            new MusicLayerClip { Name = name, Phase = phase, Clip = clip, IsPlaceholder = true };

        private static void EnsureClips()
        {
            // _drone acts as the flag for all five clips, since they are created together.
            if (_drone != null)
            {
                return;
            }

            _drone = Make("nf_ph_drone", Drone(new[] { 55f, 82.5f, 110f }, 0.125f, 0.22f));
            _droneDark = Make("nf_ph_drone_dark", Drone(new[] { 41.25f, 49f, 61.875f, 82.5f }, 0.25f, 0.24f));
            _wind = Make("nf_ph_wind", Wind());
            _pulse = Make("nf_ph_pulse", Pulse());
            _tension = Make("nf_ph_tension", Tension());
        }

        private static AudioClip Make(string name, float[] data)
        {
            // sanfte Sättigung, damit überlagerte Layer nie übersteuern
            for (int i = 0; i < data.Length; i++)
            {
                // tanh(1.2x) × 0.8 keeps every sample below 0.8 in size; 0.5 becomes about 0.43.
                data[i] = (float)Math.Tanh(data[i] * 1.2f) * 0.8f;
            }

            AudioClip clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            // Keeps the clip from being unloaded when the scene changes.
            UnityEngine.Object.DontDestroyOnLoad(clip);
            return clip;
        }

        /// <summary>Summme aus obertonreichen Sinustönen, langsam atmend moduliert.</summary>
        private static float[] Drone(float[] freqs, float lfoHz, float amp)
        {
            float[] data = new float[Samples];
            for (int i = 0; i < Samples; i++)
            {
                float t = i / (float)Rate;
                // The LFO swings the level between 0.4 and 1.0; at 0.125 Hz it runs one full cycle
                // per 8 s loop, at 0.25 Hz two, so it meets itself at the seam.
                float lfo = 0.7f + 0.3f * Mathf.Sin(2f * Mathf.PI * lfoHz * t);
                float v = 0f;
                for (int f = 0; f < freqs.Length; f++)
                {
                    // Each tone is shifted in phase by its index in radians and weighted by
                    // 1/(index+1). All listed frequencies complete whole cycles in 8 s (55 Hz
                    // gives 440, 61.875 Hz gives 495), so the loop closes without a jump.
                    v += Mathf.Sin(2f * Mathf.PI * freqs[f] * t + f) / (f + 1);
                }

                data[i] = v * amp * lfo;
            }

            return data;
        }

        /// <summary>Gefiltertes Rauschen mit langsam kreisender Filterung.</summary>
        private static float[] Wind()
        {
            // The fixed seed makes the noise the same on every run.
            System.Random rng = new System.Random(1234);
            float[] data = new float[Samples + Rate]; // etwas länger, damit der Loop sauber schließt
            float lp = 0f, hp = 0f;
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)Rate;
                // The filter coefficient sweeps between 0.02 and 0.05 once per 8 s.
                float cutoff = 0.02f + 0.03f * (0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * 0.125f * t));
                float n = (float)(rng.NextDouble() * 2 - 1);
                lp += (n - lp) * cutoff;      // Tiefpass
                // Two one-pole stages in series smooth the noise more steeply than one.
                hp += (lp - hp) * cutoff;     // zusätzlicher Tiefpass -> Bandbreite begrenzt
                data[i] = hp * 3.5f;
            }

            // auf Loop-Länge zuschneiden, Übergang per Überblendung glätten
            float[] head = new float[Samples];
            Array.Copy(data, head, Samples);
            // At i = 0 the sample is data[Samples], which follows straight on from the loop's last
            // sample, so the wrap is continuous; by the end of the first second it has faded fully
            // back to the loop's own audio.
            for (int i = 0; i < Rate; i++)
            {
                float x = i / (float)Rate;
                head[i] = head[i] * x + data[Samples + i] * (1 - x);
            }

            return head;
        }

        /// <summary>Puls mit Abklingkurve, einmal pro Sekunde, jeder vierte betont.</summary>
        private static float[] Pulse()
        {
            float[] data = new float[Samples];
            int barLen = Rate; // 1 s
            // Eight one-second hits fill the loop exactly; bars 0 and 4 play at full level, the
            // rest at 0.6.
            for (int bar = 0; bar < 8; bar++)
            {
                float amp = bar % 4 == 0 ? 1f : 0.6f;
                int start = bar * barLen;
                // Each hit lasts 0.6 s; Min keeps the write inside the buffer.
                int len = Mathf.Min((int)(Rate * 0.6f), Samples - start);
                for (int i = 0; i < len; i++)
                {
                    float t = i / (float)Rate;
                    // The pitch drops from 120 Hz toward 45 Hz within a few hundredths of a
                    // second.
                    float freq = 45f + 75f * Mathf.Exp(-t * 18f); // fallende Tonhöhe
                    float env = Mathf.Exp(-t * 7f);
                    data[start + i] += Mathf.Sin(2f * Mathf.PI * freq * t) * env * 0.7f * amp;
                }
            }

            return data;
        }

        /// <summary>Langsame, dissonante Schwebung.</summary>
        private static float[] Tension()
        {
            float[] data = new float[Samples];
            for (int i = 0; i < Samples; i++)
            {
                float t = i / (float)Rate;
                float am = 0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * 4f * t);
                float trem = 0.6f + 0.4f * Mathf.Sin(2f * Mathf.PI * 0.125f * t);
                // 220 Hz and 233 Hz beat at 13 Hz under a 4 Hz pulse and a 0.125 Hz swell; both
                // tones complete whole cycles in 8 s, so the loop is seamless.
                data[i] = (Mathf.Sin(2f * Mathf.PI * 220f * t) + 0.8f * Mathf.Sin(2f * Mathf.PI * 233f * t)) *
                          0.06f * am * trem;
            }

            return data;
        }
    }
}
