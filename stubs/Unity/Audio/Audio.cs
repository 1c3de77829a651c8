// Stand-in for Unity's audio (UnityEngine): AudioClip keeps its samples; AudioSource, AudioListener and
// the filters keep their values and play nothing. A source counts as playing for its clip's length over
// its pitch, in unscaled time, as the game's voice pools read isPlaying.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }

    public sealed class AudioClip : Object
    {
        private float[] _data;

        private AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[lengthSamples * channels],
            };
        }

        /// <summary>Copies the interleaved samples in from offsetSamples, as far as the clip reaches.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels;
            Array.Copy(data, 0, _data, start, Math.Min(data.Length, _data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private AnimationCurve _rolloffCurve;
        private bool _playing;
        private float _startedAt, _oneShotsUntil = float.NegativeInfinity;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool ignoreListenerPause { get; set; }

        public bool isPlaying
        {
            get
            {
                if (!isActiveAndEnabled) return false;
                float now = Time.unscaledTime;
                if (now < _oneShotsUntil) return true;
                if (!_playing || clip == null) return false;
                if (loop || pitch == 0f) return true;
                if (now - _startedAt < clip.length / Mathf.Abs(pitch)) return true;
                _playing = false;
                return false;
            }
        }

        public void Play()
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            _playing = clip != null;
            _startedAt = Time.unscaledTime;
        }

        public void Stop()
        {
            _playing = false;
            _oneShotsUntil = float.NegativeInfinity;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null || !isActiveAndEnabled) return;
            // volumeScale is ignored in this stub, unlike Unity, which scales the one-shot's
            // loudness by it.
            float end = pitch == 0f ? float.PositiveInfinity : Time.unscaledTime + clip.length / Mathf.Abs(pitch);
            _oneShotsUntil = Mathf.Max(_oneShotsUntil, end);
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            // Only the custom rolloff curve is kept here; curves of the other types are dropped,
            // whereas Unity applies each type to the source.
            if (type == AudioSourceCurveType.CustomRolloff) _rolloffCurve = curve;
        }

        /// <summary>A temporary object named "One shot audio" plays the clip and is destroyed after its length.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Play();
            Destroy(go, clip.length * (Time.timeScale < 0.01f ? 0.01f : Time.timeScale));
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }

    public sealed class AudioDistortionFilter : Behaviour
    {
        public float distortionLevel { get; set; } = 0.5f;
    }
}
