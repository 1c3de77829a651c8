/*
 * Handles enemy audio in three parts: bot footsteps paced by distance walked, shared 3D
 * AudioSource setup with a custom distance rolloff, and a director that rations husk footsteps,
 * occlusion checks and vocal channels. BotStepAudio and the director both read the static
 * EnemyAudio.Settings and Listener. The director keeps a list of HuskAudio emitters through
 * Register and Unregister. Each tick it ranks them by distance to set FootstepAllowed, refreshes
 * occlusion for a rotating few, then calls DirectorTick on each. Rolloff curves are built on the
 * first configure and cached until the statics reset, so Settings changes after that do not reach
 * them.
 */
using HeadPoper.Targets;
using UnityEngine;

namespace HeadPoper.Audio
{
    /// <summary>
    /// The bot's footsteps, driven by actual travelled distance over a fixed
    /// stride — the step cadence is speed / stride, so the pace always matches
    /// the movement. Rests when the bot is stationary, and goes quiet if it dies.
    /// </summary>
    public sealed class BotStepAudio : MonoBehaviour
    {
        /// <summary>
        /// Update returns early until Initialize sets this, so a bot that is never initialized
        /// stays silent.
        /// </summary>
        Target _target;
        AudioSource _source;
        /// <summary>
        /// Position at the previous frame, horizontal distance walked is measured from it.
        /// </summary>
        Vector3 _last;
        /// <summary>
        /// Smoothed horizontal speed in metres per second, compared against botMinMoveSpeed.
        /// </summary>
        float _speed;
        /// <summary>
        /// Distance walked since the last step; a step fires each time it reaches botStride.
        /// </summary>
        float _accum;
        /// <summary>
        /// -1 means no step has played yet, so any first variation is accepted.
        /// </summary>
        int _lastVariation = -1;

        public int StepsPlayed { get; private set; }

        /// <summary>
        /// Adds and configures this bot's own AudioSource. Priority 160 sits on the
        /// lower-importance side of Unity's 0 to 256 scale. The spawn sound plays only when a
        /// listener exists and is strictly inside botMaxDistance; comparing squared lengths avoids
        /// a square root.
        /// </summary>
        public void Initialize(Target target)
        {
            _target = target;
            _source = gameObject.AddComponent<AudioSource>();
            EnemyAudio.ConfigureBotSource(_source);
            _source.priority = 160;

            var listener = EnemyAudio.Listener;
            var settings = EnemyAudio.Settings;
            if (listener == null) return;
            if ((listener.position - transform.position).sqrMagnitude <
                settings.botMaxDistance * settings.botMaxDistance)
            {
                _source.PlayOneShot(ProceduralSfx.BotSpawn, settings.botSpawnVolume);
            }
        }

        /// <summary>
        /// Resetting here stops the first frame after re-enabling from counting the jump from where
        /// the bot was disabled.
        /// </summary>
        void OnEnable() => _last = transform.position;

        void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f || _target == null) return;
            var settings = EnemyAudio.Settings;

            var delta = transform.position - _last;
            _last = transform.position;
            // Height is dropped so falls and slopes add no steps.
            delta.y = 0f;
            float travel = delta.magnitude;
            // A teleport (e.g. a respawn) is not movement; never let it fire
            // a burst of steps.
            float inst = travel / dt;
            // Example: moving 1 m in a 0.016 s frame gives 62.5 m/s, over 14, so both the speed
            // sample and the distance are discarded.
            if (inst > 14f) { inst = 0f; travel = 0f; }
            // Frame-rate independent smoothing: at 60 fps the blend factor is 1 − e^−0.2 ≈ 0.18
            // per frame.
            _speed = Mathf.Lerp(_speed, inst, 1f - Mathf.Exp(-12f * dt));

            // Only step when actually moving.
            if (!_target.IsAlive || _speed < settings.botMinMoveSpeed)
            {
                // Distance walked while stopped or dead is not added, and any leftover is capped
                // at 40% of a stride. With stride 1.4 the cap is 0.56, so at least 0.84 m must be
                // walked after resuming before the next step.
                _accum = Mathf.Min(_accum, settings.botStride * 0.4f);
                return;
            }

            _accum += travel;
            if (_accum < settings.botStride) return;
            // Example: stride 1.4 and accumulated 1.5 leaves 0.1 toward the next step.
            _accum -= settings.botStride; // carry, so cadence stays faithful

            // The stride is consumed before this range check, so out-of-range bots keep their
            // rhythm silently. With no listener, steps still play.
            var listener = EnemyAudio.Listener;
            if (listener != null &&
                (listener.position - transform.position).sqrMagnitude >
                settings.botMaxDistance * settings.botMaxDistance)
                return;

            // Four variations; a repeat moves on to the next one, wrapping 3 to 0, so the same
            // clip never plays twice in a row.
            int variation = Random.Range(0, 4);
            if (variation == _lastVariation) variation = (variation + 1) % 4;
            _lastVariation = variation;

            // Slight random pitch per step.
            _source.pitch = Random.Range(0.92f, 1.08f);
            _source.PlayOneShot(ProceduralSfx.BotStep(variation),
                settings.botStepVolume * Random.Range(0.8f, 1f));
            // Counts only steps that actually played, not strides skipped for range.
            StepsPlayed++;
        }
    }

    /// <summary>
    /// Shared enemy audio source setup. Triage, scheduling and voice-stealing
    /// live in EnemyAudioDirector.
    /// </summary>
    public static class EnemyAudio
    {
        // ----------------------------------------------------------- curves

        static AnimationCurve _huskCurve, _botCurve;

        /// <summary>The scene's AudioListener, looked up again whenever the
        /// cached one is gone.</summary>
        static AudioListener _listener;
        /// <summary>
        /// Unity's null check also catches a destroyed listener. While none exists, each access
        /// searches the scene again and returns null.
        /// </summary>
        public static Transform Listener
        {
            get
            {
                if (_listener == null) _listener = Object.FindFirstObjectByType<AudioListener>();
                return _listener != null ? _listener.transform : null;
            }
        }

        /// <summary>
        /// The husk gain at a distance, using the same rolloff as the husk
        /// source curve.
        /// </summary>
        public static float HuskGain(float distance) => Rolloff(distance,
            Settings.nearDistance, Settings.maxDistance);

        /// <summary>The husk source curve as plain math, for callers that only
        /// need the gain at a distance.</summary>
        static float Rolloff(float d, float near, float max)
        {
            // Piecewise linear through the same points as BuildCurve: gain 1 at 0, 0.8 at near,
            // 0.42 at 2.4×near, 0.14 at 5×near, 0 at max. Example with near 10, max 100: d = 17
            // gives (17−10)/14 = 0.5, so a gain of about 0.61. The 0.01 floors avoid dividing by
            // zero.
            if (d >= max) return 0f;
            if (d <= near) return Mathf.Lerp(1f, 0.8f, d / Mathf.Max(0.01f, near));
            if (d <= near * 2.4f) return Mathf.Lerp(0.8f, 0.42f, (d - near) / (near * 1.4f));
            if (d <= near * 5f) return Mathf.Lerp(0.42f, 0.14f, (d - near * 2.4f) / (near * 2.6f));
            return Mathf.Lerp(0.14f, 0f, (d - near * 5f) / Mathf.Max(0.01f, max - near * 5f));
        }

        /// <summary>
        /// Key times are distance divided by max, matching Unity's custom rolloff, whose x axis
        /// runs 0 to 1 across maxDistance. The keys stay in ascending order only while 5×near is
        /// less than max.
        /// </summary>
        static AnimationCurve BuildCurve(float near, float max)
        {
            var keys = new[]
            {
                new Keyframe(0f, 1f),
                new Keyframe(near / max, 0.8f),
                new Keyframe(near * 2.4f / max, 0.42f),
                new Keyframe(near * 5f / max, 0.14f),
                new Keyframe(1f, 0f),
            };
            var c = new AnimationCurve(keys);
            for (int i = 0; i < keys.Length; i++) c.SmoothTangents(i, 0f);
            return c;
        }

        /// <summary>
        /// Husk source 3D setup: long-range curve, the configured spread, and
        /// reverb zones bypassed.
        /// </summary>
        public static void ConfigureHuskSource(AudioSource source)
        {
            var s = Settings;
            // Built once from the Settings current at the first call; later edits take effect only
            // after ResetStatics clears the cache.
            _huskCurve ??= BuildCurve(s.nearDistance, s.maxDistance);
            Configure(source, s.maxDistance, _huskCurve, s.spread);
        }

        /// <summary>
        /// Bot source 3D setup: a curve over the bot's own audible range.
        /// </summary>
        public static void ConfigureBotSource(AudioSource source)
        {
            var s = Settings;
            // Near is 15% of the bot range. For botMaxDistance 30 the keys fall at 4.5, 10.8 and
            // 22.5 m.
            _botCurve ??= BuildCurve(s.botMaxDistance * 0.15f, s.botMaxDistance);
            Configure(source, s.botMaxDistance, _botCurve, s.spread);
        }

        /// <summary>
        /// Fully 3D with doppler off. The custom curve replaces Unity's built-in rolloff between
        /// the 1 m minimum and max.
        /// </summary>
        static void Configure(AudioSource source, float max, AnimationCurve curve, float spread)
        {
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.spread = spread;
            source.minDistance = 1f;
            source.maxDistance = max;
            source.rolloffMode = AudioRolloffMode.Custom;
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, curve);
            source.bypassReverbZones = true;
        }

        // ---------------------------------------------------------- settings

        public static EnemyAudioSettings Settings { get; set; } = new EnemyAudioSettings();

        /// <summary>
        /// Runs before the first scene loads, so cached curves, listener and settings start fresh
        /// even when play mode skips a domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Settings = new EnemyAudioSettings();
            _botCurve = null;
            _huskCurve = null;
            _listener = null;
        }
    }

    /// <summary>
    /// Schedules husk audio: a footstep budget by distance to the listener,
    /// staggered occlusion refreshes, and claims on the shared vocal channels.
    /// </summary>
    public sealed class EnemyAudioDirector : MonoBehaviour
    {
        /// <summary>
        /// Null until Configure; the Settings property then falls back to the global
        /// EnemyAudio.Settings.
        /// </summary>
        EnemyAudioSettings _settings;
        float _timer;
        bool _forceTick;
        /// <summary>
        /// Fractional occlusion samples carried between ticks.
        /// </summary>
        float _occlusionDebt;
        int _occlusionCursor;
        readonly System.Collections.Generic.List<HuskAudio> _emitters = new(16);
        /// <summary>
        /// One time per HuskKind, indexed by the enum's integer value, so that value must be 0, 1
        /// or 2.
        /// </summary>
        readonly float[] _lastSpawnCue = new float[3];
        /// <summary>
        /// Starting at −100 lets the first shriek pass any cooldown under 100 s.
        /// </summary>
        float _lastShriek = -100f;

        public EnemyAudioSettings Settings => _settings ?? EnemyAudio.Settings;
        public int EmitterCount => _emitters.Count;
        public int FootstepEnabledCount
        {
            get
            {
                int n = 0;
                for (int i = 0; i < _emitters.Count; i++)
                    if (_emitters[i].IsAlive && _emitters[i].FootstepAllowed) n++;
                return n;
            }
        }
        public int ActiveVocalCount
        {
            get
            {
                float now = Time.time;
                int n = 0;
                for (int i = 0; i < _emitters.Count; i++)
                    if (_emitters[i].VoiceActive(now)) n++;
                return n;
            }
        }

        public void Configure(EnemyAudioSettings settings)
        {
            _settings = settings;
            for (int i = 0; i < _lastSpawnCue.Length; i++) _lastSpawnCue[i] = -100f;
        }

        internal void Register(HuskAudio emitter)
        {
            // Duplicates are ignored. The forced tick makes the next Update rank the newcomer
            // without waiting for directorInterval.
            if (_emitters.Contains(emitter)) return;
            _emitters.Add(emitter);
            _forceTick = true;
            // Budget-gate from the first frame, not a director tick later.
            emitter.FootstepAllowed = false;
        }

        internal void Unregister(HuskAudio emitter) => _emitters.Remove(emitter);

        /// <summary>
        /// Rate limit per kind. Example with spawnCueInterval 2: last cue at 5.0 and now 6.5 is
        /// refused, and the stored time stays 5.0.
        /// </summary>
        internal bool TryClaimSpawnCue(Targets.Husks.HuskKind kind)
        {
            int index = (int)kind;
            float now = Time.time;
            if (now - _lastSpawnCue[index] < Settings.spawnCueInterval) return false;
            _lastSpawnCue[index] = now;
            return true;
        }

        internal bool TryClaimShriek()
        {
            float now = Time.time;
            if (now - _lastShriek < Settings.shriekCooldown) return false;
            _lastShriek = now;
            return true;
        }

        /// <summary>
        /// Claim one of the shared vocal channels. Below the cap the claim
        /// always succeeds; at the cap the weakest active voice is cut if the
        /// requester outranks it. Returns false otherwise.
        /// </summary>
        internal bool TryAcquireVoice(HuskAudio requester, float priority)
        {
            float now = Time.time;
            int active = 0;
            HuskAudio weakest = null;
            float weakestPriority = float.MaxValue;
            for (int i = 0; i < _emitters.Count; i++)
            {
                var other = _emitters[i];
                if (other == requester) continue;
                if (!other.VoiceActive(now)) continue;
                active++;
                if (other.VoicePriority < weakestPriority)
                {
                    weakestPriority = other.VoicePriority;
                    weakest = other;
                }
            }

            if (active < Settings.maxVocalVoices) return true;
            // Severity only counts when it OUTRANKS: a tie means the newcomer
            // is the weaker claim.
            if (weakest != null && weakestPriority < priority)
            {
                weakest.CutVoice();
                return true;
            }
            return false;
        }

        void Update()
        {
            _timer += Time.deltaTime;
            if (_timer < Settings.directorInterval && !_forceTick) return;
            // Capping at 0.5 s keeps a long hitch from piling up a large occlusion debt in one
            // tick.
            float step = Mathf.Min(_timer, 0.5f);
            _timer = 0f;
            _forceTick = false;
            Tick(step);
        }

        void Tick(float step)
        {
            int count = _emitters.Count;
            if (count == 0) return;

            var listener = EnemyAudio.Listener;
            if (listener == null)
            {
                // With no listener, every emitter may step, and occlusion and DirectorTick are
                // skipped for this tick.
                for (int i = 0; i < count; i++) _emitters[i].FootstepAllowed = true;
                return;
            }

            Vector3 lp = listener.position;
            var settings = Settings;

            // Rank is the number of live emitters strictly closer, with ties broken by list order.
            // Example with maxFootstepSources 3 and distances 5, 2, 2, 9: the ranks are 2, 0, 1,
            // 3, so only the farthest is muted. Dead emitters keep whatever flag they had.
            for (int i = 0; i < count; i++)
            {
                var emitter = _emitters[i];
                if (!emitter.IsAlive) continue;
                float d = emitter.Distance;
                int rank = 0;
                for (int j = 0; j < count; j++)
                {
                    var other = _emitters[j];
                    if (j == i || !other.IsAlive) continue;
                    if (other.Distance < d || (other.Distance == d && j < i)) rank++;
                }
                emitter.FootstepAllowed = rank < settings.maxFootstepSources;
            }

            // Example with 4 emitters, occlusionRate 1 and step 0.1: debt grows 0.4 per tick,
            // giving one sample on the third tick with 0.2 carried over. Because the cursor wraps
            // by count, it stays in range after removals.
            _occlusionDebt += count * settings.occlusionRate * step;
            int samples = Mathf.Min(count, (int)_occlusionDebt);
            _occlusionDebt -= samples;
            for (int i = 0; i < samples; i++)
            {
                _occlusionCursor = (_occlusionCursor + 1) % count;
                _emitters[_occlusionCursor].RefreshOcclusion(lp, settings);
            }

            // Runs after footsteps and occlusion are updated, so each emitter sees this tick's
            // values.
            for (int i = 0; i < count; i++)
                _emitters[i].DirectorTick(this, lp, settings);
        }
    }

    /// <summary>
    /// Per-kind tuning edited in the Inspector; Range attributes clamp the sliders only, not values
    /// set from code.
    /// </summary>
    [System.Serializable]
    public sealed class EnemyKindAudio
    {
        [Tooltip("Chance a step is followed by a long dragged one.")]
        [Range(0f, 1f)] public float dragChance;

        [Header("Volume (before the global master / SFX volume)")]
        [Range(0f, 1f)] public float stepVolume = 0.6f;
        [Range(0f, 1f)] public float idleVolume = 0.7f;
        [Range(0f, 1f)] public float idle2Volume = 0.6f;
        [Range(0f, 1f)] public float alertVolume = 0.95f;
        [Range(0f, 1f)] public float windUpVolume = 0.95f;
        [Range(0f, 1f)] public float strikeVolume = 0.85f;
        [Range(0f, 1f)] public float deathVolume = 0.8f;
        [Range(0f, 1f)] public float spawnVolume = 0.85f;

        [Header("Gait")]
        [Tooltip("Metres travelled per footstep (cadence = speed / stride).")]
        public float stride = 1.4f;
        [Tooltip("Random stride variation (fraction); big values give an irregular drag.")]
        [Range(0f, 0.8f)] public float strideJitter = 0.3f;
        [Tooltip("Random pitch variation per cue.")]
        [Range(0f, 0.3f)] public float pitchJitter = 0.07f;

        [Header("Idle vocal")]
        public float idleMinInterval = 3f;
        public float idleMaxInterval = 7f;
        [Tooltip("Chance an idle vocal is the secondary one (grunt, chain clank, pant).")]
        [Range(0f, 1f)] public float idle2Chance = 0.3f;
    }
}
