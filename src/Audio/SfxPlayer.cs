/*
 * Plays one-shot clips through a fixed ring of child AudioSources that Configure creates, so
 * Configure must run first; until then Play returns without playing anything. Play asks PickVoice
 * for a voice, which prefers an idle one and otherwise takes the next voice in round-robin order,
 * cutting off its sound. The static Shared points to the first configured instance. It is cleared
 * when that instance is destroyed or at subsystem registration.
 */
using UnityEngine;

namespace HeadPoper.Audio
{
    /// <summary>
    /// Small pool player for instantaneous SFX. Static API for call sites.
    /// </summary>
    public sealed class SfxPlayer : MonoBehaviour
    {
        public static SfxPlayer Shared { get; private set; }

        AudioSource[] _voices;
        Transform[] _voiceTransforms;
        int _next;
        float _pitchJitter;

        public void Configure(int voiceCount, float pitchJitter)
        {
            // The first configured instance becomes Shared, and later ones do not replace it.
            if (Shared == null) Shared = this;
            _pitchJitter = Mathf.Max(0f, pitchJitter);
            // A voiceCount of zero or less still yields one voice.
            int n = Mathf.Max(1, voiceCount);
            _voices = new AudioSource[n];
            _voiceTransforms = new Transform[n];
            for (int i = 0; i < n; i++)
            {
                var go = new GameObject($"Voice_{i}");
                go.transform.SetParent(transform, false);
                var src = go.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.loop = false;
                src.dopplerLevel = 0f;
                src.spatialBlend = 0f;
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                // These distances only matter when Play is given a spatialBlend above zero.
                src.minDistance = 6f;
                src.maxDistance = 80f;
                _voices[i] = src;
                _voiceTransforms[i] = go.transform;
            }
        }

        public void Play2D(AudioClip clip, float volume)
        {
            Play(clip, volume, 0f, Vector3.zero);
        }

        public void Play(AudioClip clip, float volume, float spatialBlend, Vector3 position)
        {
            if (clip == null || _voices == null || volume <= 0f) return;
            var voice = PickVoice();
            // PickVoice has just set _next to the chosen voice's index, so this moves that voice's
            // own transform. For 2D playback the position is left unchanged because it has no
            // effect.
            if (spatialBlend > 0f) _voiceTransforms[_next].position = position;
            voice.spatialBlend = spatialBlend;
            // With a jitter of 0.05, pitch lands anywhere in 0.95 to 1.05.
            voice.pitch = 1f + Random.Range(-_pitchJitter, _pitchJitter);
            voice.volume = volume;
            voice.clip = clip;
            voice.Play();
        }

        void OnDestroy()
        {
            if (Shared == this) Shared = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Shared = null;

        AudioSource PickVoice()
        {
            // Prefer an idle voice so rapid SFX don't cut each other off.
            for (int i = 0; i < _voices.Length; i++)
            {
                // The scan starts after the last used voice. With 4 voices and _next = 1, it
                // checks 2, 3, 0 and then 1.
                int idx = (_next + 1 + i) % _voices.Length;
                if (!_voices[idx].isPlaying)
                {
                    _next = idx;
                    return _voices[idx];
                }
            }
            // Every voice is busy, so the next one in order is stolen and restarted.
            _next = (_next + 1) % _voices.Length;
            return _voices[_next];
        }
    }
}
