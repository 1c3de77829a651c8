using HeadPoper.Audio;
using HeadPoper.Targets;
using UnityEngine;

namespace HeadPoper.Bosses
{
	/// <summary>
	/// A boss's voice and weight: voice lines and impacts on a head-height source that rides the boss around,
	/// a lower footfall source, distance-softened high end, and pain/death lines - one per boss, in the boss's
	/// own voice. Cues beyond the voice are generic enemy sounds.
	/// </summary>
	public sealed class BossAudio : MonoBehaviour
	{
		const float MaxDistance = 90f;

		static AnimationCurve _curve;

		Boss _boss;
		BossVoice _voiceKind;
		AudioSource _voice;
		AudioSource _body;
		AudioLowPassFilter _filter;
		int _variation;
		float _lastPain = -10f;
		float _lastHitSound = -10f;

		public BossVoice VoiceKind => _voiceKind;

		public void Initialize(Boss boss)
		{
			_boss = boss;
			_voiceKind = VoiceFor(boss.Definition.Model);

			var go = new GameObject("BossAudio");
			go.transform.SetParent(transform, false);
			go.transform.localPosition = Vector3.up * 2.2f;
			_voice = go.AddComponent<AudioSource>();
			// Two sources on one object: voice lines cut each other off, while body cues use
			// PlayOneShot and can overlap.
			_body = go.AddComponent<AudioSource>();
			Setup(_voice, 60);
			Setup(_body, 80);
			_filter = go.AddComponent<AudioLowPassFilter>();
			_filter.cutoffFrequency = 22000f;

			boss.Target.Died += OnDied;
			BossEvents.Hit += OnHit;
		}

		public static BossVoice VoiceFor(BossModelKind model)
		{
			return model switch
			{
				BossModelKind.Bloater => BossVoice.Bloater,
				BossModelKind.Hurler => BossVoice.Hurler,
				BossModelKind.Shrieker => BossVoice.Shrieker,
				_ => BossVoice.Warden
			};
		}

		static void Setup(AudioSource s, int priority)
		{
			// The rolloff curve is static and shared by every boss source, so it is built once.
			if (_curve == null)
			{
				// Louder than a small enemy out to the boss's reach, without dominating it.
				_curve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.08f, 0.85f),
					new Keyframe(0.3f, 0.45f), new Keyframe(0.6f, 0.18f), new Keyframe(1f, 0f));
			}
			s.playOnAwake = false;
			// 0.9 keeps a little non-positional level, so the boss is never fully silent when at
			// an awkward angle.
			s.spatialBlend = 0.9f;
			s.dopplerLevel = 0f;
			s.spread = 25f;
			s.minDistance = 2f;
			s.maxDistance = MaxDistance;
			s.rolloffMode = AudioRolloffMode.Custom;
			s.SetCustomCurve(AudioSourceCurveType.CustomRolloff, _curve);
			s.priority = priority;
			s.bypassReverbZones = true;
		}

		void OnDestroy()
		{
			if (_boss != null && _boss.Target != null)
			{
				_boss.Target.Died -= OnDied;
			}
			// BossEvents.Hit is static, so a handler left subscribed would keep a destroyed
			// component referenced.
			BossEvents.Hit -= OnHit;
		}

		public void Voice(BossSfxCue cue, float volume = 1f)
		{
			var clip = ProceduralSfx.BossVoiceClip(_voiceKind, cue, _variation++);
			if (clip == null)
			{
				return;
			}
			// Stopping first means a new line always replaces the one playing.
			_voice.Stop();
			_voice.pitch = 1f + Random.Range(-0.04f, 0.04f);
			_voice.clip = clip;
			_voice.volume = volume;
			_voice.Play();
		}

		/// <summary>An impact or cue from the boss's body (slam, stomp, volley, pit).</summary>
		public void Sfx(BossSfxCue cue, float volume)
		{
			var clip = ProceduralSfx.BossSfx(cue, _variation++);
			if (clip != null)
			{
				_body.PlayOneShot(clip, volume);
			}
		}

		/// <summary>A footfall, in the current gait's weight.</summary>
		public void Step()
		{
			var clip = ProceduralSfx.BossVoiceClip(_voiceKind, BossSfxCue.Step, _variation++);
			if (clip != null)
			{
				_body.PlayOneShot(clip, _voiceKind == BossVoice.Shrieker ? 0.55f : 0.95f);
			}
		}

		void OnHit(Boss boss, float damage, BossHitKind kind, Vector3 point)
		{
			// Every boss's audio hears every hit, so only hits on this boss are handled.
			if (boss != _boss)
			{
				return;
			}
			var t = Time.time;
			switch (kind)
			{
				case BossHitKind.Armored:
				case BossHitKind.Immune:
					if (t - _lastHitSound > 0.06f)
					{
						_lastHitSound = t;
						// Blocked damage lands on armour/steel, never the body itself.
						BossWorld.Play2D(ProceduralSfx.BossSfx(BossSfxCue.ArmorPing, _variation++), 0.55f);
					}
					break;
				case BossHitKind.HeadExposed:
				case BossHitKind.WeakSpot:
					if (t - _lastHitSound > 0.05f)
					{
						_lastHitSound = t;
						BossWorld.Play2D(ProceduralSfx.BossSfx(BossSfxCue.CritHit, _variation++),
							kind == BossHitKind.HeadExposed ? 0.95f : 0.75f);
					}
					// At most one pain line per 1.6 s, and none once the boss is dead.
					if (t - _lastPain > 1.6f && _boss.IsAlive)
					{
						_lastPain = t;
						Voice(BossSfxCue.Pain, 0.8f);
					}
					break;
			}
		}

		void OnDied(Target target)
		{
			Voice(BossSfxCue.Death, 1f);
		}

		void Update()
		{
			var listener = EnemyAudio.Listener;
			if (listener == null)
			{
				return;
			}
			var d = Vector3.Distance(transform.position, listener.position);
			// At 45 units the cutoff is halfway, 12750 Hz. From 90 units on it stays at 3500 Hz.
			_filter.cutoffFrequency = Mathf.Lerp(22000f, 3500f, Mathf.Clamp01(d / MaxDistance));
		}
	}
}
