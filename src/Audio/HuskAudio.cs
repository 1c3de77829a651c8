using HeadPoper.Core;
using HeadPoper.Targets;
using HeadPoper.Targets.Behaviours;
using HeadPoper.Targets.Husks;
using UnityEngine;

namespace HeadPoper.Audio
{
    /// <summary>
    /// One living husk's 3D voice: a footstep source and a vocal source on a child object at
    /// source height, with a low-pass filter driven by distance and occlusion. Vocal cues go
    /// through the shared <see cref="EnemyAudioDirector"/> voice budget.
    ///
    /// Footsteps only retrigger on distance travelled, idle vocal intervals are randomised, and
    /// nothing here allocates in Update.
    /// </summary>
    public sealed class HuskAudio : MonoBehaviour
    {
        /// <summary>
        /// -1 matches no variation, so the first step may pick any of them.
        /// </summary>
        private int _lastStepVariation = -1;
        private float _voiceEnd = -1f;
        /// <summary>
        /// -1 means no pending cut. Update only acts on values above zero.
        /// </summary>
        private float _voiceCutAt = -1f;

        /// <summary>
        /// The score is base minus distance, and voices are culled from 45 m. That keeps every
        /// 100-point gap decisive: a wind-up at 40 m (960) still beats a death at 2 m (798).
        /// </summary>
        private const float WindUpPriority = 1000f;
        private const float SpawnPriority = 700f;
        private const float DeathPriority = 800f;
        private const float AlertPriority = 600f;
        private const float StrikePriority = 500f;
        private const float IdlePriority = 100f;

        private EnemyAudioDirector _director;
        private HuskKind _kind;
        private float _baseSpeed;
        private Target _target;
        private AudioSource _foot;
        private AudioSource _voice;
        private AudioLowPassFilter _filter;
        private Transform _sourceTransform;

        private Vector3 _lastPosition;
        private float _speed;
        private float _stepAccum;
        private float _nextStride;
        private float _idleTimer;
        private float _attackUntil;
        private bool _alerted;
        private float _voiceBase;
        private float _occTarget;
        private float _occ;
        /// <summary>
        /// Indexed by (int)EnemyCue, so it needs a slot for every cue value.
        /// </summary>
        private readonly int[] _cueCounts = new int[8];

        /// <summary>Distance to the audio listener at the last update.</summary>
        public float Distance { get; private set; } = 1000f;
        public float Occlusion => _occ;
        /// <summary>Current low-pass cutoff on this husk's 3D sources (22 kHz-clear when in the open).</summary>
        public float Cutoff => _filter != null ? _filter.cutoffFrequency : 22000f;
        public float FootGain => _foot != null ? _foot.volume : 0f;
        public bool FootstepAllowed { get; internal set; }

        public bool IsAlive => _target != null && _target.IsAlive;
        public float MeasuredSpeed => _speed;
        public HuskKind Kind => _kind;
        public int StepsPlayed { get; private set; }
        /// <summary>Total cues of this kind this husk has played.</summary>
        public int CueCount(EnemyCue cue) => _cueCounts[(int)cue];
        public EnemyCue LastCue { get; private set; }
        public float LastStepTime { get; private set; } = -1f;
        public float LastCueTime { get; private set; } = -1f;
        public float VoicePriority { get; private set; }
        public AudioSource FootSource => _foot;
        public AudioSource VoiceSource => _voice;

        internal void Initialize(EnemyAudioDirector director, HuskVariant variant, Target target)
        {
            _director = director;
            _kind = variant.kind;
            // Used as a divisor for the step speed factor, hence the 0.1 floor.
            _baseSpeed = Mathf.Max(0.1f, variant.speed);
            _target = target;
            // Unsubscribed in OnDestroy.
            _target.Died += OnDied;

            // Both sources and the low-pass filter sit on one child, so the filter shapes
            // footsteps and vocals alike.
            var go = new GameObject("EnemyAudio");
            _sourceTransform = go.transform;
            _sourceTransform.SetParent(transform, false);
            _sourceTransform.localPosition = new Vector3(0f, EnemyAudio.Settings.sourceHeight, 0f);
            _foot = go.AddComponent<AudioSource>();
            _voice = go.AddComponent<AudioSource>();
            EnemyAudio.ConfigureHuskSource(_foot);
            EnemyAudio.ConfigureHuskSource(_voice);
            // Unity ranks lower numbers higher, so vocals (90) keep a real voice over footsteps
            // (140) when voices run short.
            _foot.priority = 140;
            _voice.priority = 90;
            _filter = go.AddComponent<AudioLowPassFilter>();
            _filter.cutoffFrequency = 22000f; // low-pass at 22 kHz: clear when unobstructed
        }

        private void OnEnable()
        {
            // Resetting here stops the first frame after re-enable from measuring all movement
            // made while disabled.
            _lastPosition = transform.position;
            var s = EnemyAudio.Settings.For(_kind);
            _nextStride = s.stride;
            // The 1.5 floor keeps the range non-empty. A walker first chatters after 1–7 s.
            _idleTimer = Random.Range(1f, Mathf.Max(1.5f, s.idleMaxInterval));
            if (_director != null) _director.Register(this);
        }

        private void OnDisable()
        {
            if (_director != null) _director.Unregister(this);
        }

        private void OnDestroy()
        {
            if (_target != null) _target.Died -= OnDied;
        }

        // -- cue triggers --

        public void PlaySpawn()
        {
            if (_director == null || !_director.TryClaimSpawnCue(_kind)) return; // a pack doesn't yell in chorus
            RefreshNow(); // a brand-new husk has no measured distance yet
            var cfg = EnemyAudio.Settings.For(_kind);
            PlayVoice(EnemyCue.Spawn, Random.Range(0, 2), cfg.spawnVolume, SpawnPriority);
        }

        public void PlayWindUp()
        {
            // Idle chatter is suppressed for 1.2 s after a wind-up.
            _attackUntil = Time.time + 1.2f;
            var cfg = EnemyAudio.Settings.For(_kind);
            PlayVoice(EnemyCue.WindUp, Random.Range(0, 3), cfg.windUpVolume, WindUpPriority);
        }

        public void PlayStrike(bool connected)
        {
            var cfg = EnemyAudio.Settings.For(_kind);
            PlayVoice(EnemyCue.Strike, Random.Range(0, 3),
                cfg.strikeVolume * (connected ? 1f : 0.6f), StrikePriority);
        }

        private void OnDied(Target target)
        {
            var cfg = EnemyAudio.Settings.For(_kind);
            // The current vocal is dropped first, so a dying husk never keeps talking over its
            // death.
            _voice.Stop();
            _voiceEnd = -1f;

            bool head = target.KilledByHeadshot;
            float volume = cfg.deathVolume * (head ? EnemyAudio.Settings.headshotDeathVolume : 1f);
            bool started = PlayVoice(EnemyCue.Death, Random.Range(0, 3), volume, DeathPriority);
            // This is set after PlayVoice because PlayVoice clears any pending cut.
            if (started && head)
            {
                // The head pop already covers the death: the body cue is quiet and cut short.
                _voiceCutAt = Time.time + EnemyAudio.Settings.deathCutSeconds;
            }
        }

        // -- voice management --

        /// <summary>Claims a voice-budget slot and plays `cue`. Returns false when culled or out-prioritised.</summary>
        private bool PlayVoice(EnemyCue cue, int variation, float volume, float priorityBase)
        {
            var s = EnemyAudio.Settings;
            if (_director == null || Distance >= s.maxDistance) return false;
            var clip = ProceduralSfx.EnemyClip(_kind, cue, variation);
            if (clip == null) return false;

            // For example, a death at 10 m scores 790.
            float priority = priorityBase - Distance; // nearer + louder cue wins the same slot
            if (!_director.TryAcquireVoice(this, priority)) return false;

            // For a runner the pitch falls between 0.91 and 1.09.
            float pitch = 1f + Random.Range(-1f, 1f) * s.For(_kind).pitchJitter;
            _voice.Stop();
            _voice.pitch = pitch;
            _voice.clip = clip;
            // The unscaled volume is kept so Update can reapply occlusion and master gain every
            // frame.
            _voiceBase = volume;
            _voice.volume = volume * VolumeMultiplier(s);
            _voice.Play();
            // Playback ends sooner at higher pitch. A 1 s clip at pitch 1.09 ends after about 0.92
            // s.
            _voiceEnd = Time.time + clip.length / pitch;
            _voiceCutAt = -1f;
            VoicePriority = priority;
            Record(cue);
            return true;
        }

        private void Record(EnemyCue cue)
        {
            _cueCounts[(int)cue]++;
            LastCue = cue;
            LastCueTime = Time.time;
        }

        internal bool VoiceActive(float now) => now < _voiceEnd;

        /// <summary>
        /// Clears the end and cut markers too, so VoiceActive reports silence at once.
        /// </summary>
        internal void CutVoice()
        {
            _voice.Stop();
            _voiceEnd = -1f;
            _voiceCutAt = -1f;
        }

        private float VolumeMultiplier(EnemyAudioSettings s)
        {
            return s.masterVolume * Mathf.Lerp(1f, s.occludedVolume, _occ);
        }

        private void RefreshNow()
        {
            var listener = EnemyAudio.Listener;
            if (listener == null) return;
            Distance = Vector3.Distance(transform.position, listener.position);
            RefreshOcclusion(listener.position, EnemyAudio.Settings);
            // Snaps the blend, so a first cue doesn't start with stale occlusion.
            _occ = _occTarget;
        }

        internal void RefreshOcclusion(Vector3 ear, EnemyAudioSettings s)
        {
            // A dead husk keeps its last occlusion target.
            if (!IsAlive) return;
            if (Distance < s.occlusionMinDistance) // first few metres: never muffled
            {
                _occTarget = 0f;
                return;
            }
            Vector3 origin = transform.position + Vector3.up * 1.3f;
            // Any world hit counts as fully occluded. The result is only 0 or 1, and the per-frame
            // blend smooths it.
            _occTarget = Physics.Linecast(origin, ear, BotMotionProbe.WorldMask, QueryTriggerInteraction.Ignore) ? 1f : 0f;
        }

        internal void DirectorTick(EnemyAudioDirector director, Vector3 ear, EnemyAudioSettings s)
        {
            // Initial spotting: a runner who clears line of sight close enough shrieks once.
            if (_kind != HuskKind.Runner || _alerted || !IsAlive) return;
            if (Distance > s.alertDistance) return;
            if (_occTarget > 0.5f && Distance > s.alertDistance * 0.4f) return; // closer still works through cover
            // If the voice is refused, _alerted stays false and a later tick tries again.
            if (!director.TryClaimShriek()) return;
            if (PlayVoice(EnemyCue.Alert, Random.Range(0, 2), s.runner.alertVolume, AlertPriority))
                _alerted = true;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // Zero dt while paused would divide by zero below.
            if (dt <= 0f) return;
            var s = EnemyAudio.Settings;
            var cfg = s.For(_kind);
            float now = Time.time;

            Vector3 pos = transform.position;
            Vector3 delta = pos - _lastPosition;
            // Only horizontal travel counts, so falling or climbing adds no steps.
            delta.y = 0f;
            _lastPosition = pos;
            float stepDist = delta.magnitude;
            float rawSpeed = stepDist / dt;
            if (rawSpeed > 25f) { rawSpeed = 0f; stepDist = 0f; } // teleport/respawn, not a sprint
            // Frame-rate-independent smoothing. At 60 fps each frame moves about 15% toward the
            // raw speed.
            _speed = Mathf.Lerp(_speed, rawSpeed, 1f - Mathf.Exp(-10f * dt));

            var listener = EnemyAudio.Listener;
            if (listener != null) Distance = Vector3.Distance(pos, listener.position);

            if (IsAlive)
            {
                // Footsteps are timed by distance travelled (husk speed x elapsed): one query-free
                // retrigger per step, independent of frame rate, and they stop the instant it stops.
                if (_speed > s.minMoveSpeed)
                {
                    _stepAccum += stepDist;
                    // At most one step per frame. Any surplus distance carries into the next
                    // frame.
                    if (_stepAccum >= _nextStride) Step(s, cfg);
                }
                else
                {
                    // Keeping up to 40% of a stride makes the first step after stopping come
                    // early. For a walker that is 0.57 m of 1.43 m.
                    _stepAccum = Mathf.Min(_stepAccum, _nextStride * 0.4f);
                }

                _idleTimer -= dt;
                if (_idleTimer <= 0f) Idle(s, cfg, now);
            }

            // Checked outside the alive block, because the headshot death cut happens after death.
            if (_voiceCutAt > 0f && now >= _voiceCutAt)
            {
                _voice.Stop();
                _voiceEnd = -1f;
                _voiceCutAt = -1f;
            }

            // Occlusion blend + distance cutoff + volume, staged per frame.
            _occ = Mathf.MoveTowards(_occ, _occTarget, s.occlusionBlend * dt);
            // For example, at 9 m of 45 m, t is 0.2 and the cutoff is 18600 Hz in the open.
            float t = Mathf.Clamp01(Distance / s.maxDistance);
            float distCutoff = Mathf.Lerp(s.nearCutoff, s.farCutoff, t);
            _filter.cutoffFrequency = Mathf.Lerp(distCutoff, s.occludedCutoff, _occ);
            float volume = VolumeMultiplier(s);
            // The footstep source takes only the shared multiplier. Per-step loudness is passed to
            // PlayOneShot.
            _foot.volume = volume;
            _voice.volume = _voiceBase * volume;
        }

        private void Step(EnemyAudioSettings s, EnemyKindAudio p)
        {
            // Subtracting, rather than zeroing, keeps overshoot, so cadence tracks total distance.
            _stepAccum -= _nextStride;
            float jitter = 1f + Random.Range(-p.strideJitter, p.strideJitter);
            // For a walker, 22% of strides stretch by 1.5x.
            if (p.dragChance > 0f && Random.value < p.dragChance) jitter *= 1.5f; // dragged leg: slow next stride
            _nextStride = Mathf.Max(0.3f, p.stride * jitter);

            // The stride is rerolled before this check, so cadence continues while a husk is
            // outside the nearest-N set.
            if (!FootstepAllowed || Distance >= s.maxDistance) return; // nearest-N streaming

            int variationCount = ProceduralSfx.EnemyVariations(_kind, EnemyCue.Step);
            int pick = Random.Range(0, variationCount);
            // Avoids the same variation twice in a row.
            if (pick == _lastStepVariation) pick = (pick + 1) % variationCount;
            _lastStepVariation = pick;

            // Pitch scales from 0.96 at a factor of ≤0.5 to 1.05 at ≥1.5. Volume scales 0.85 +
            // 0.15 * factor, which is 1.0 at base speed.
            float speedFactor = Mathf.Clamp(_speed / _baseSpeed, 0.5f, 1.6f);
            _foot.pitch = (1f + Random.Range(-1f, 1f) * p.pitchJitter) * Mathf.Lerp(0.96f, 1.05f, Mathf.Clamp01(speedFactor - 0.5f));
            _foot.PlayOneShot(ProceduralSfx.EnemyClip(_kind, EnemyCue.Step, pick),
                p.stepVolume * Random.Range(0.85f, 1f) * Mathf.Clamp(0.85f + 0.15f * speedFactor, 0.85f, 1.1f));
            StepsPlayed++;
            LastStepTime = Time.time;
        }

        private void Idle(EnemyAudioSettings s, EnemyKindAudio p, float now)
        {
            // The full interval is set first. The branches below shorten it only for a busy voice
            // or a refused cue.
            _idleTimer = Random.Range(p.idleMinInterval, p.idleMaxInterval);

            // Chatter cadence is governed by the idle interval and the shared voice budget; culled
            // (far) chatter is just skipped work.
            if (VoiceActive(now))
            {
                _idleTimer = 0.5f;
                return;
            }
            // An attack window or being too far leaves the full interval untouched.
            if (now < _attackUntil || Distance > s.idleVocalDistance) return;

            bool alt = Random.value < p.idle2Chance;
            var cue = alt ? EnemyCue.Idle2 : EnemyCue.Idle;
            if (!PlayVoice(cue, Random.Range(0, 3), alt ? p.idle2Volume : p.idleVolume, IdlePriority))
                _idleTimer = 0.6f; // blocked (slot busy or culled): try again soon
        }
    }
}
