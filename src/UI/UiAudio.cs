/*
 * Plays non-spatial UI sound effects through one hidden object that holds a fixed pool of
 * AudioSources, which are reused in rotation. Create builds the object once under a parent and
 * warms up the UiSfx clips. Until Create has run, the static Play call does nothing. Each sound's
 * volume is the UI volume setting times the caller's volume times a per-sound base level, and test
 * mode mutes everything.
 */
using HeadPoper.Audio;
using HeadPoper.Core;
using UnityEngine;

namespace HeadPoper.UI
{
    /// <summary>非空间化 UI 音效（避免只能 3D 打击音的问题）</summary>
    public sealed class UiAudio : MonoBehaviour
    {
        /// <summary>
        /// When more sounds than this overlap, the oldest voice is reused and cut off mid-play.
        /// </summary>
        private const int Voices = 6;
        private const float HoverMinInterval = 0.035f;

        private static UiAudio _instance;
        private AudioSource[] _voices;
        private int _next;
        private float _lastHover = -1f;

        public static void Create(Transform parent)
        {
            // A second Create keeps the existing instance and ignores the new parent.
            if (_instance != null) return;
            var go = new GameObject("UiAudio");
            go.transform.SetParent(parent, false);
            _instance = go.AddComponent<UiAudio>();
            _instance.Build();
        }

        private void Build()
        {
            _voices = new AudioSource[Voices];
            for (int i = 0; i < Voices; i++)
            {
                var s = gameObject.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.spatialBlend = 0f; // 2D
                // Ignoring listener volume and pause keeps menu sounds audible while AudioListener
                // is muted or paused.
                s.ignoreListenerVolume = true;
                s.ignoreListenerPause = true;
                s.bypassReverbZones = true;
                s.priority = 32;
                _voices[i] = s;
            }
            UiSfx.Warmup();
        }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        public static void Play(UiSound sound, float volume = 1f, float pitch = 1f)
        {
            if (_instance == null) return;
            _instance.PlayInternal(sound, volume, pitch);
        }

        private void PlayInternal(UiSound sound, float volume, float pitch)
        {
            if (sound == UiSound.Hover)
            {
                float now = Time.unscaledTime;
                // For example, hovers at 1.00s and 1.02s play only the first, since 0.02 < 0.035.
                // Unscaled time keeps this throttle working when timeScale is 0.
                if (now - _lastHover < HoverMinInterval) return;
                _lastHover = now;
            }

            // For example, a UI volume of 0.5 with caller volume 1 on Tab gives 0.5 × 1 × 0.6 =
            // 0.3.
            float v = RuntimeConfig.TestMode ? 0f : UiPrefs.UiVolumeScaled * volume * BaseVolume(sound);
            // A near-silent sound returns before a voice is taken, so the rotation does not
            // advance.
            if (v <= 0.001f) return;

            var src = _voices[_next];
            // Round-robin order, so voice 5 is followed by voice 0.
            _next = (_next + 1) % _voices.Length;
            src.clip = Clip(sound);
            src.volume = Mathf.Clamp01(v);
            src.pitch = pitch;
            src.Play();
        }

        private static float BaseVolume(UiSound sound)
        {
            // Click, Start and every other sound not listed here use 0.8.
            return sound switch
            {
                UiSound.Hover => 0.35f,
                UiSound.Tick => 0.3f,
                UiSound.Whoosh => 0.4f,
                UiSound.Tab => 0.6f,
                _ => 0.8f
            };
        }

        private static AudioClip Clip(UiSound sound)
        {
            // Any sound not listed here falls back to the Whoosh clip.
            return sound switch
            {
                UiSound.Hover => UiSfx.Hover,
                UiSound.Click => UiSfx.Click,
                UiSound.Back => UiSfx.Back,
                UiSound.Tab => UiSfx.Tab,
                UiSound.Start => UiSfx.Start,
                UiSound.Deny => UiSfx.Deny,
                UiSound.Tick => UiSfx.Tick,
                UiSound.Unlock => UiSfx.Unlock,
                UiSound.LevelUp => UiSfx.LevelUp,
                UiSound.Achievement => UiSfx.Achievement,
                UiSound.Success => UiSfx.Success,
                UiSound.Fail => UiSfx.Fail,
                UiSound.Death => UiSfx.DeathThud,
                _ => UiSfx.Whoosh
            };
        }

        /// <summary>
        /// Clears the static reference at the start of each play session, so a stale reference
        /// cannot block Create when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _instance = null;
        }
    }
}
