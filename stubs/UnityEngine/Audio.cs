// Stand-in for the Unity engine's audio (see README.md): AudioClip holds samples, AudioSource keeps its settings and a
// play position that advances with the player loop; AudioMixer/AudioMixerGroup are named groups. Nothing is heard.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        internal string m_path;

        internal AudioMixerGroup(string path)
        {
            m_path = path ?? "";
            int slash = m_path.LastIndexOf('/');
            m_name = slash >= 0 ? m_path.Substring(slash + 1) : m_path;
        }
    }

    public class AudioMixer : Object
    {
        internal readonly List<AudioMixerGroup> m_groups = new();

        // Stand-in only: a mixer holding groups by name. A name may be a path ("Master/SFX"); the group's name is its last part.
        public AudioMixer(string name, params string[] groupNames)
        {
            m_name = name ?? "";
            if (groupNames != null)
                foreach (string g in groupNames)
                    if (!string.IsNullOrEmpty(g)) m_groups.Add(new AudioMixerGroup(g));
        }

        // Groups whose path, or the part of it from some level down, begins with subPath (case-insensitive).
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            subPath ??= "";
            var result = new List<AudioMixerGroup>();
            foreach (AudioMixerGroup g in m_groups)
            {
                string path = g.m_path;
                for (int start = 0; start >= 0 && start <= path.Length;)
                {
                    if (string.Compare(path, start, subPath, 0, subPath.Length, StringComparison.OrdinalIgnoreCase) == 0
                        && path.Length - start >= subPath.Length)
                    {
                        result.Add(g);
                        break;
                    }
                    int slash = path.IndexOf('/', start);
                    start = slash < 0 ? -1 : slash + 1;
                }
            }
            return result.ToArray();
        }
    }
}

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21,
        XMA = 22, VAG = 23, AUDIOQUEUE = 24,
    }

    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }

    public sealed class AudioClip : Object
    {
        internal float[] m_data = Array.Empty<float>();   // interleaved
        internal int m_samples;                            // per channel
        internal int m_channels = 1;
        internal int m_frequency = 44100;
        internal AudioClipLoadType m_loadType = AudioClipLoadType.DecompressOnLoad;

        private AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels must be greater than zero");
            if (frequency <= 0) throw new ArgumentException("Frequency must be greater than zero");
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            var clip = new AudioClip
            {
                m_name = name ?? "",
                m_samples = lengthSamples,
                m_channels = channels,
                m_frequency = frequency,
                m_data = new float[(long)lengthSamples * channels],
                m_loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad,
            };
            return clip;
        }

        // Stand-in only: a clip around decoded interleaved samples.
        internal static AudioClip FromSamples(string name, float[] interleaved, int channels, int frequency)
        {
            return new AudioClip
            {
                m_name = name ?? "",
                m_data = interleaved,
                m_channels = Math.Max(1, channels),
                m_frequency = Math.Max(1, frequency),
                m_samples = interleaved.Length / Math.Max(1, channels),
            };
        }

        public float length => m_frequency > 0 ? (float)m_samples / m_frequency : 0f;
        public int samples => m_samples;
        public int channels => m_channels;
        public int frequency => m_frequency;
        // Reads interleaved samples from offsetSamples (per channel) on, wrapping around at the end.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (m_loadType == AudioClipLoadType.Streaming)
            {
                Debug.LogError("AudioClip.GetData failed; AudioClip " + name + " contains no data");
                return false;
            }
            if (m_loadType == AudioClipLoadType.CompressedInMemory)
            {
                // Compressed clips give zeros, as the engine does unless decompressed on load.
                Array.Clear(data);
                return true;
            }
            if (m_data.Length == 0 || offsetSamples < 0) return false;
            long at = (long)offsetSamples * m_channels % m_data.Length;
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = m_data[at];
                if (++at >= m_data.Length) at = 0;
            }
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (m_loadType != AudioClipLoadType.DecompressOnLoad || m_data.Length == 0 || offsetSamples < 0) return false;
            long at = (long)offsetSamples * m_channels % m_data.Length;
            for (int i = 0; i < data.Length; i++)
            {
                m_data[at] = data[i];
                if (++at >= m_data.Length) at = 0;
            }
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private static readonly List<AudioSource> s_playing = new();
        private static bool s_hooked;

        internal AudioClip m_clip;
        internal float m_volume = 1f;
        internal float m_pitch = 1f;
        internal bool m_loop;
        internal bool m_playOnAwake = true;
        internal float m_spatialBlend;
        internal float m_minDistance = 1f;
        internal float m_maxDistance = 500f;
        internal AudioRolloffMode m_rolloffMode = AudioRolloffMode.Logarithmic;
        internal int m_priority = 128;
        internal float m_dopplerLevel = 1f;
        internal bool m_bypassReverbZones;
        internal AudioMixerGroup m_outputAudioMixerGroup;

        // play state
        internal bool m_playing;
        internal bool m_paused;
        internal double m_time;
        internal double m_delay;

        public AudioClip clip { get => m_clip; set { if (!ReferenceEquals(m_clip, value)) { m_clip = value; m_time = 0d; } } }
        public float volume { get => m_volume; set => m_volume = Math.Clamp(value, 0f, 1f); }
        public float pitch { get => m_pitch; set => m_pitch = Math.Clamp(value, -3f, 3f); }
        public bool loop { get => m_loop; set => m_loop = value; }
        public bool playOnAwake { get => m_playOnAwake; set => m_playOnAwake = value; }
        public float spatialBlend { get => m_spatialBlend; set => m_spatialBlend = Math.Clamp(value, 0f, 1f); }
        public float minDistance { get => m_minDistance; set => m_minDistance = Math.Max(0f, value); }
        public float maxDistance { get => m_maxDistance; set => m_maxDistance = Math.Max(m_minDistance, value); }
        public AudioRolloffMode rolloffMode { get => m_rolloffMode; set => m_rolloffMode = value; }
        public int priority { get => m_priority; set => m_priority = Math.Clamp(value, 0, 256); }
        public float dopplerLevel { get => m_dopplerLevel; set => m_dopplerLevel = Math.Clamp(value, 0f, 5f); }
        public bool bypassReverbZones { get => m_bypassReverbZones; set => m_bypassReverbZones = value; }
        public AudioMixerGroup outputAudioMixerGroup { get => m_outputAudioMixerGroup; set => m_outputAudioMixerGroup = value; }

        public bool isPlaying => !m_paused && m_playing && m_clip != null;

        // Seconds into the clip; setting it seeks (kept within the clip).
        public float time
        {
            get => m_clip != null ? (float)m_time : 0f;
            set => m_time = m_clip != null ? Math.Clamp(value, 0d, Math.Max(0d, m_clip.length)) : 0d;
        }

        internal override void AfterClone(Object source)
        {
            m_playing = m_paused = false;
            m_time = m_delay = 0d;
        }

        private void OnEnable()
        {
            if (m_playOnAwake && m_clip != null && !m_playing) Play();
        }

        private void OnDisable()
        {
            m_playing = m_paused = false;
            m_time = m_delay = 0d;
            s_playing.Remove(this);
        }

        internal override void OnEngineDestroyed() => s_playing.Remove(this);

        private bool CanPlay()
        {
            if (isActiveAndEnabled) return true;
            Debug.LogWarning("Can not play a disabled audio source");
            return false;
        }

        public void Play() => Play(0d);

        private void Play(double delay)
        {
            if (!CanPlay()) return;
            if (m_paused)
            {
                m_paused = false;
                Track();
                return;
            }
            if (m_playing || (m_clip != null && m_time >= m_clip.length)) m_time = 0d;
            m_playing = true;
            m_delay = delay;
            Track();
        }

        public void Stop()
        {
            m_playing = m_paused = false;
            m_time = m_delay = 0d;
            s_playing.Remove(this);
        }

        public void Pause()
        {
            if (m_playing) m_paused = true;
        }

        public void UnPause()
        {
            m_paused = false;
            if (m_playing) Track();
        }

        private void Track()
        {
            if (!s_hooked)
            {
                s_hooked = true;
                EngineLoop.FrameStep += _ => AdvanceAll(Time.unscaledDeltaTime);
            }
            if (!s_playing.Contains(this)) s_playing.Add(this);
        }

        // Audio runs on real (unscaled) time.
        private static void AdvanceAll(float dt)
        {
            foreach (AudioSource s in s_playing.ToArray())
            {
                if (!s || !s.isActiveAndEnabled) { s_playing.Remove(s); continue; }
                if (s.m_paused) continue;
                s.Advance(dt);
                if (!s.m_playing) s_playing.Remove(s);
            }
        }

        internal void Advance(double dt)
        {
            // The play position always moves forward at the absolute pitch here, so a negative
            // pitch plays forward at that rate, while Unity plays the clip backwards.
            double rate = Math.Abs(m_pitch);
            if (!m_playing) return;
            if (m_clip == null) { m_playing = false; m_time = 0d; return; }
            if (m_delay > 0d)
            {
                double used = Math.Min(m_delay, dt);
                m_delay -= used;
                dt -= used;
                if (dt <= 0d) return;
            }
            double length = m_clip.length;
            m_time += dt * rate;
            if (m_time < length) return;
            if (m_loop && length > 0d) m_time %= length;
            else
            {
                m_playing = false;
                m_time = 0d;
            }
        }
    }

    public sealed class AudioListener : Behaviour
    {
        private static float s_volume = 1f;

        public static float volume { get => s_volume; set => s_volume = Math.Clamp(value, 0f, 1f); }
    }
}
