/*
 * Loads audio files from each subfolder of the plugin's sfx folder into buckets named after the
 * folder, and plays a random clip from a bucket as a one-shot 3D sound. Loading runs as a
 * coroutine on the plugin and starts with the first EnsureLoaded or Random call. _loading prevents
 * a second concurrent load, and a generation counter lets Reload abandon a load already in
 * progress. Results go into _banks only after the whole folder has been read, so Random returns
 * null until then.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace NaturalForces.Audio
{
    /// <summary>
    /// Kurze Soundeffekte aus den Unterordnern von sfx/. Jede Datei landet in einem
    /// "Bucket", benannt nach dem Unterordner - beim Aufruf wird zufällig einer davon
    /// gespielt. Weitere Events/Phasen = einfach neuen Ordner anlegen.
    /// </summary>
    public static class SoundBank
    {
        private static readonly Dictionary<string, List<AudioClip>> _banks =
            new Dictionary<string, List<AudioClip>>(System.StringComparer.OrdinalIgnoreCase);

        private static bool _loading;
        private static int _generation;

        /// <summary>
        /// The sfx folder sits next to the plugin assembly; with no directory name it falls back to
        /// a relative "sfx".
        /// </summary>
        public static string SfxRoot => Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location) ?? "", "sfx");

        public static void EnsureLoaded()
        {
            // A load starts only when none is running and no bucket exists yet.
            if (_loading || _banks.Count > 0)
            {
                return;
            }

            _loading = true;
            Plugin.Instance.StartCoroutine(LoadAll(_generation));
        }

        public static void Reload()
        {
            // Bumping the generation makes a running LoadAll stop after its current file and
            // destroy what it has loaded.
            _generation++;
            foreach (List<AudioClip> bucket in _banks.Values)
            {
                foreach (AudioClip clip in bucket)
                {
                    if (clip != null)
                    {
                        Object.Destroy(clip);
                    }
                }
            }

            _banks.Clear();
            // Clearing the flag lets EnsureLoaded start the new load at once, while the old
            // coroutine runs until its next generation check.
            _loading = false;
            EnsureLoaded();
        }

        public static AudioClip? Random(string bank)
        {
            EnsureLoaded();
            // An unknown or empty bucket yields null.
            return _banks.TryGetValue(bank, out List<AudioClip> bucket) && bucket.Count > 0
                ? bucket[UnityEngine.Random.Range(0, bucket.Count)]
                : null;
        }

        private static IEnumerator LoadAll(int generation)
        {
            if (!Directory.Exists(SfxRoot))
            {
                _loading = false;
                yield break;
            }

            Dictionary<string, List<AudioClip>> loaded = new Dictionary<string, List<AudioClip>>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string dir in Directory.GetDirectories(SfxRoot))
            {
                List<AudioClip> bucket = new List<AudioClip>();
                // Only .ogg and .wav files are taken, sorted case-insensitively so the load order
                // is stable.
                IOrderedEnumerable<string> files = Directory.GetFiles(dir)
                    .Where(f => f.EndsWith(".ogg", System.StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".wav", System.StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f, System.StringComparer.OrdinalIgnoreCase);
                foreach (string file in files)
                {
                    AudioClip? clip = null;
                    // Waits for MusicLibrary's loader, which hands over the clip through the
                    // callback; the clip may stay null if loading fails.
                    yield return MusicLibrary.LoadClip(file, c => clip = c);
                    // Reload may have run while the clip was loading. The clips this run loaded are
                    // then freed, since nothing else holds them.
                    if (generation != _generation)
                    {
                        foreach (AudioClip? done in loaded.Values.SelectMany(b => b).Concat(bucket).Append(clip))
                        {
                            if (done != null)
                            {
                                Object.Destroy(done);
                            }
                        }

                        yield break;
                    }

                    if (clip != null)
                    {
                        clip.name = Path.GetFileNameWithoutExtension(file);
                        bucket.Add(clip);
                    }
                }

                // The key is the folder name; folders without playable files still get an empty
                // bucket.
                loaded[Path.GetFileName(dir)] = bucket;
            }

            if (generation != _generation)
            {
                yield break;
            }

            foreach (KeyValuePair<string, List<AudioClip>> kv in loaded)
            {
                // Buckets are copied in one pass after all loading is done, so Random never sees a
                // half-filled bucket.
                _banks[kv.Key] = kv.Value;
            }

            _loading = false;
            Plugin.Log.LogInfo("Soundeffekte geladen: " +
                string.Join(", ", _banks.Select(b => b.Key + " (" + b.Value.Count + ")")));
        }

        /// <summary>Spielt einen zufälligen Clip einer Bank an einer Position (räumlich, verschwindet nach dem Abspielen).</summary>
        public static void PlayAt(string bank, Vector3 pos, float volume, float delay, float minDistance, float maxDistance,
            float pitchJitter = 0.1f)
        {
            AudioClip? clip = Random(bank);
            if (clip == null)
            {
                return;
            }

            GameObject go = new GameObject("NF_Sfx_" + bank) { transform = { position = pos } };
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = minDistance;
            src.maxDistance = maxDistance;
            src.dopplerLevel = 0f;
            src.volume = volume * Plugin.SfxVolume.Value;
            src.pitch = 1f + UnityEngine.Random.Range(-pitchJitter, pitchJitter);
            if (AudioMan.instance != null)
            {
                // Routing through the ambient mixer makes the game's ambient volume apply to these
                // sounds.
                src.outputAudioMixerGroup = AudioMan.instance.m_ambientMixer;
            }

            src.PlayDelayed(Mathf.Max(0f, delay));
            // The object lives for delay + clip length ÷ pitch + 0.5 s; a 2 s clip at pitch 0.9
            // with delay 0.3 lasts about 3.02 s, and the 0.5 floor keeps a low pitch from
            // stretching it without limit.
            Object.Destroy(go, delay + clip.length / Mathf.Max(0.5f, src.pitch) + 0.5f);
        }
    }
}
