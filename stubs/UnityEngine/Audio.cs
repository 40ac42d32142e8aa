// Stand-in for UnityEngine's audio types (the real engine cannot be had here): clips keep their sample
// data, and sources keep their settings and a playback clock on Time.unscaledTime. Nothing is heard;
// the host asks a source what is sounding.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        internal float[] data;

        AudioClip()
        {
        }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0.");
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0.");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0.");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[lengthSamples * channels],
            };
        }

        // Writes past the end of the clip wrap around to its start, as Unity documents.
        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples >= samples) return false;
            float[] src = data.Items;
            int start = offsetSamples * channels;
            for (int i = 0; i < src.Length; i++) this.data[(start + i) % this.data.Length] = src[i];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        bool _playing;
        float _start;
        List<(AudioClip clip, float volume, float end)> _oneShots = new List<(AudioClip, float, float)>();

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        /// <summary>
        /// spatialBlend, minDistance and maxDistance are only stored, and Sounding leaves distance
        /// out of its volumes, while Unity attenuates 3D sound by the distance to the listener.
        /// </summary>
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        /// <summary>
        /// A negative pitch runs this clock forward at the same speed, while Unity plays the clip
        /// backwards.
        /// </summary>
        float Rate => Math.Max(Math.Abs(pitch), 1e-6f);

        // Seconds into the clip; negative while a PlayDelayed start is pending.
        float Elapsed => (Time.unscaledTime - _start) * Rate;

        public bool isPlaying => _playing && clip != null && isActiveAndEnabled && (loop || Elapsed < clip.length);

        public float time
        {
            get
            {
                if (!isPlaying) return 0f;
                float t = Math.Max(0f, Elapsed);
                return loop ? t % clip.length : Math.Min(t, clip.length);
            }
            set => _start = Time.unscaledTime - value / Rate;
        }

        public void Play()
        {
            _playing = true;
            _start = Time.unscaledTime;
        }

        public void PlayDelayed(float delay)
        {
            _playing = true;
            _start = Time.unscaledTime + Math.Max(0f, delay);
        }

        public void Stop()
        {
            _playing = false;
            _oneShots.Clear();
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Console.Error.WriteLine("[UnityEngine] PlayOneShot was called with a null AudioClip."); return; }
            float now = Time.unscaledTime;
            _oneShots.RemoveAll(s => s.end <= now);
            _oneShots.Add((clip, volumeScale, now + clip.length / Rate));
        }

        // Host hook: what this source is sounding now, with the effective volume of each sound.
        internal IEnumerable<(AudioClip clip, float volume, bool loop)> Sounding()
        {
            if (!isActiveAndEnabled) yield break;
            if (isPlaying && Elapsed >= 0f) yield return (clip, volume, loop);
            float now = Time.unscaledTime;
            foreach (var s in _oneShots)
                if (s.end > now && s.clip != null) yield return (s.clip, volume * s.volume, false);
        }

        protected internal override void OnCloned()
        {
            base.OnCloned();
            _playing = false;
            _oneShots = new List<(AudioClip, float, float)>();
        }
    }
}
