// Stand-in for Unity's audio (AudioSource, AudioClip, AudioRolloffMode, UnityEngine.Audio's AudioMixer/AudioMixerGroup): holds settings and samples, keeps play time on the clock, plays no sound.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Linear = 1 }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            {
                Debug.LogError("AudioClip.Create: length, channels and frequency must be larger than 0");
                return null;
            }
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        // Data runs past the end of the clip wrap round to its start, as in Unity.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels, n = Math.Min(data.Length, this.data.Length);
            for (int i = 0; i < n; i++) this.data[(start + i) % this.data.Length] = data[i];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        float m_Pitch = 1f;
        [NonSerialized] float start, offset;
        [NonSerialized] bool playing, paused;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public bool loop { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        // Playback runs on the unscaled clock (Unity's audio ignores Time.timeScale), at |pitch| seconds of clip per second.
        static float Now => Time.unscaledTime;
        /// <summary>
        /// Unity plays a clip backwards at a negative pitch; Mathf.Abs here makes it run forward at
        /// the same rate.
        /// </summary>
        float Pos => offset + (playing && !paused ? (Now - start) * Mathf.Abs(m_Pitch) : 0f);
        public float pitch { get => m_Pitch; set { offset = Pos; start = Now; m_Pitch = value; } }
        public float time
        {
            get
            {
                float len = clip ? clip.length : 0f;
                return len <= 0f ? 0f : loop ? Pos % len : Mathf.Min(Pos, len);
            }
            set { offset = Mathf.Max(0f, value); start = Now; }
        }

        public void Play() { playing = true; paused = false; offset = 0f; start = Now; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> values = new Dictionary<string, float>();
        /// <summary>
        /// Any name is stored and reported as set, while Unity's SetFloat returns false for a name
        /// the mixer does not expose; GetFloat here finds only names set before.
        /// </summary>
        public bool SetFloat(string name, float value) { values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => values.TryGetValue(name, out value);
    }

    public class AudioMixerGroup : Object { }
}
