// Stand-in for Unity's audio: clips from WAV files (through UnityWebRequestMultimedia) and from
// Create/SetData, AudioSource keeping its settings and its playing state on the frame loop's clock,
// the DSP clock and mixer groups. Nothing is heard.
using System;
using System.IO;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        private float[] m_data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, m_data, offsetSamples * channels, Math.Min(data.Length, m_data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(m_data, offsetSamples * channels, data, 0, Math.Min(data.Length, m_data.Length - offsetSamples * channels));
            return true;
        }

        // A RIFF/WAVE file with 8, 16 or 32 bit PCM samples; null when it is not one.
        internal static AudioClip FromWav(string name, byte[] bytes)
        {
            using var r = new BinaryReader(new MemoryStream(bytes));
            if (bytes.Length < 12 || new string(r.ReadChars(4)) != "RIFF") return null;
            r.ReadInt32();
            if (new string(r.ReadChars(4)) != "WAVE") return null;
            int ch = 0, rate = 0, bits = 0;
            while (r.BaseStream.Position + 8 <= bytes.Length)
            {
                string id = new string(r.ReadChars(4));
                int size = r.ReadInt32();
                long next = r.BaseStream.Position + size + (size & 1);
                if (id == "fmt ")
                {
                    r.ReadInt16();
                    ch = r.ReadInt16();
                    rate = r.ReadInt32();
                    r.ReadInt32();
                    r.ReadInt16();
                    bits = r.ReadInt16();
                }
                else if (id == "data" && ch > 0 && bits > 0)
                {
                    int count = size / (bits / 8);
                    var data = new float[count];
                    for (int i = 0; i < count; i++)
                        data[i] = bits == 8 ? (r.ReadByte() - 128) / 128f : bits == 16 ? r.ReadInt16() / 32768f : r.ReadInt32() / 2147483648f;
                    var clip = Create(name, count / ch, ch, rate, false);
                    clip.SetData(data, 0);
                    return clip;
                }
                r.BaseStream.Position = next;
            }
            return null;
        }
    }

    public class AudioSource : Behaviour
    {
        private bool m_playing;
        private float m_startTime;
        private float m_volume = 1f;

        public AudioClip clip;
        public bool loop;
        public bool playOnAwake = true;
        public float pitch = 1f;
        public float spatialBlend;
        public int priority = 128;
        public bool bypassReverbZones;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public float dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;

        public float volume { get => m_volume; set => m_volume = Mathf.Clamp01(value); }

        // Playing from the call on, delays and schedules included, until a clip that does not loop ends.
        public bool isPlaying => m_playing && (loop || clip == null || Time.unscaledTime < m_startTime + clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));

        // Seconds into the clip; 0 until a delayed start is reached.
        public float time
        {
            get
            {
                if (!isPlaying || clip == null || clip.length <= 0f) return 0f;
                float t = Mathf.Max(0f, Time.unscaledTime - m_startTime) * Mathf.Abs(pitch);
                return loop ? t % clip.length : t;
            }
        }

        public int timeSamples { get => clip ? (int)(time * clip.frequency) : 0; set => m_startTime = Time.unscaledTime - (clip ? (float)value / clip.frequency : 0f); }

        public void Play() => PlayDelayed(0f);
        public void PlayDelayed(float delay)
        {
            m_playing = true;
            m_startTime = Time.unscaledTime + delay;
        }
        public void PlayScheduled(double time) => PlayDelayed((float)(time - AudioSettings.dspTime));
        public void Stop() => m_playing = false;
    }

    public static class AudioSettings
    {
        /// <summary>
        /// Unity's DSP clock runs with the audio output; here it is the frame loop's unscaled time,
        /// so it moves only when a frame is stepped.
        /// </summary>
        public static double dspTime => Time.realtimeSinceStartupAsDouble;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal readonly AudioType m_type;
        internal AudioClip m_clip;
        public bool streamAudio;
        public bool compressed;
        public DownloadHandlerAudioClip(string uri, AudioType audioType) { m_type = audioType; }
        public AudioClip audioClip => m_clip;
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.m_clip;
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    // Reads file:// addresses from the disk; other addresses fail as unreachable.
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url { get; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => result != Result.InProgress;

        public UnityWebRequest(string url) { this.url = url; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            var uri = new Uri(url);
            if (!uri.IsFile || !File.Exists(uri.LocalPath)) Fail(Result.ConnectionError, "Cannot connect to destination host");
            else if (downloadHandler is DownloadHandlerAudioClip h)
            {
                // Only WAV is decoded here; MPEG and OGG Vorbis, which Unity decodes, end as a
                // data processing error.
                h.m_clip = h.m_type == AudioType.WAV ? AudioClip.FromWav(Path.GetFileNameWithoutExtension(uri.LocalPath), File.ReadAllBytes(uri.LocalPath)) : null;
                if (h.m_clip == null) Fail(Result.DataProcessingError, "Error: Cannot create FMOD::Sound instance for clip \"" + url + "\" (FMOD error: Unsupported file or audio format. )");
                else result = Result.Success;
            }
            else result = Result.Success;
            // The request is finished before SendWebRequest returns, while in Unity it completes
            // on a later frame, so isDone is already true for the caller.
            op.Complete();
            return op;
        }

        private void Fail(Result r, string message)
        {
            result = r;
            error = message;
        }

        public void Dispose() => downloadHandler?.Dispose();
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
