/*
 * Two boss attacks that run on the BossAbility stages. ChargeAbility plans a lane across the
 * NavMesh in OnWindup and shows a telegraph for it. OnActive starts the first sprint, and
 * TickActive moves the boss down the lane until Stop, which chains further charges through Decide
 * and OnStep up to _count. The ability finishes once _charges reaches _count. SelfBlastAbility
 * shows a ring during windup and deals one radial blast on activation. In both classes Pose
 * animates the stages, and SelfBlast's Pose also advances its spin angle every frame.
 */
using System.Collections.Generic;
using HeadPoper.Audio;
using HeadPoper.Targets;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace HeadPoper.Bosses
{
	/// <summary>BRUTE "Breaker": telegraph the run, then sprint down it. Anything in the path is hit.</summary>
	public sealed class ChargeAbility : BossAbility
	{
		TelegraphDecal _lane;
		Vector3 _from;
		Vector3 _to;
		Vector3 _dir;
		/// <summary>
		/// True when the NavMesh raycast hit an edge, so the lane ends at a wall and Stop plays the
		/// crash and may stun.
		/// </summary>
		bool _hitsWall;
		bool _charging;
		float _travelled;
		float _length;
		int _charges;
		/// <summary>
		/// Charges planned for this use. Stop lowers it to _charges to end the sequence early.
		/// </summary>
		int _count;
		float _nextAt;
		float _nextDust;
		/// <summary>
		/// Ids already hit on the current lane. It is cleared in PlanLane, so a target is hit at
		/// most once per charge.
		/// </summary>
		readonly List<int> _hit = new(4);

		public ChargeAbility(BossAbilityDef def, int index, Boss boss, BossBrain brain)
			: base(def, index, boss, brain) { }

		public override bool LocksMovement => true;
		public override bool TracksTarget => false;

		protected override void OnWindup()
		{
			_charges = 0;
			_count = Mathf.Max(1, Def.RepeatsFor(Phase));
			PlanLane(Started.Origin, Started.Point, Def.windup);
			Voice(BossSfxCue.WindUp, 1f);
			Sfx(BossSfxCue.ChargeScrape, 0.8f);
		}

		void PlanLane(Vector3 origin, Vector3 toward, float telegraph)
		{
			_from = origin;
			_dir = toward - origin;
			_dir.y = 0f;
			// If the target point sits almost on the origin, the boss charges along its current
			// facing instead.
			_dir = _dir.sqrMagnitude > 0.001f ? _dir.normalized : Boss.transform.forward;

			var far = origin + _dir * Def.maxDistance;
			var filter = new NavMeshQueryFilter { agentTypeID = Boss.Agent.agentTypeID, areaMask = ~0 };
			_hitsWall = NavMesh.Raycast(origin, far, out var hit, filter);
			// Stops 0.3 short of the wall hit. Otherwise the end is snapped to the NavMesh within
			// 1 unit of the full range.
			_to = _hitsWall ? hit.position - _dir * 0.3f : far;
			if (!_hitsWall && NavMesh.SamplePosition(far, out var end, 1f, filter))
			{
				_to = end.position;
			}

			var d = _to - _from;
			d.y = 0f;
			_length = d.magnitude;

			Brain.FaceInstant(_dir);
			if (_lane != null)
			{
				_lane.End(0.05f);
			}
			// The decal reaches 1 unit past _to, so the telegraph covers the boss's front at the
			// end of the run.
			_lane = World.Telegraphs.Lane(_from, _to + _dir * 1f, Def.width, Danger, telegraph);
			_travelled = 0f;
			_hit.Clear();
		}

		public override void OnStep(in BossAbilityEvent e)
		{
			PlanLane(e.Origin, e.Point, Def.repeatInterval);
			_nextAt = T + Def.repeatInterval;
			Voice(BossSfxCue.WindUp, 0.8f);
			Sfx(BossSfxCue.ChargeScrape, 0.7f);
		}

		protected override void OnActive(in BossSense s)
		{
			Go();
		}

		void Go()
		{
			_charging = true;
			Voice(BossSfxCue.Roar, 0.9f);
		}

		protected override bool TickActive(float dt, in BossSense s)
		{
			if (_charging)
			{
				// Example: speed 20, multiplier 1, dt 0.02 gives 0.4 per frame, so a 10-unit lane
				// takes 25 frames. The Min keeps the last step from overshooting.
				var step = Def.speed * Boss.SpeedMultiplier * dt;
				step = Mathf.Min(step, _length - _travelled);
				_travelled += step;
				// The position is taken from the lane start plus the distance travelled, not from
				// the current position.
				var next = _from + _dir * _travelled;
				if (Boss.Agent.enabled && Boss.Agent.isOnNavMesh)
				{
					Boss.Agent.Move(next - Feet);
				}
				else
				{
					Boss.transform.position = next;
				}

				Trample();

				if (Time.time >= _nextDust)
				{
					_nextDust = Time.time + 0.05f;
					World.Burst(BossFxKind.Dust, Feet + Vector3.up * 0.15f, -_dir + Vector3.up,
						4, new(0.55f, 0.5f, 0.45f, 0.7f), 35f, 0.6f);
					// Only the opening moments of the first charge shake the camera.
					if (_charges == 0 && _travelled < 1f)
					{
						Shake(0.2f);
					}
				}

				if (_travelled >= _length - 0.01f)
				{
					Stop();
				}

				return false;
			}

			// OnActive starts the first charge. Later charges wait here until OnStep's _nextAt
			// passes.
			if (_charges < _count && _charges > 0 && T >= _nextAt)
			{
				Go();
				return false;
			}

			// Returns true only after every planned charge has stopped.
			return _charges >= _count;
		}

		void Trample()
		{
			// Damage is dealt only where BossEvents.IsAuthority holds.
			if (!BossEvents.IsAuthority)
			{
				return;
			}

			var targets = BossTargets.All;
			for (var i = 0; i < targets.Count; i++)
			{
				var t = targets[i];
				if (!t.IsAlive || _hit.Contains(t.Id))
				{
					continue;
				}

				var d = t.Feet - Feet;
				// Only targets from 1 below to 1.6 above the boss's feet count.
				if (d.y > 1.6f || d.y < -1f)
				{
					continue;
				}

				d.y = 0f;
				// Just ahead of the boss and within the lane's width.
				var along = Vector3.Dot(d, _dir);
				// The hit box runs from 0.8 behind to 1.8 ahead of the feet. Example: a width of 2
				// allows 1.15 sideways.
				if (along < -0.8f || along > 1.8f)
				{
					continue;
				}
				var across = d - _dir * along;
				if (across.magnitude > Def.width * 0.5f + 0.15f)
				{
					continue;
				}

				_hit.Add(t.Id);
				// Pushes forward with a sideways lean away from the lane centre. A target dead on
				// the centre line gets the perpendicular from Cross instead.
				var throwAside = (_dir + (across.sqrMagnitude > 0.001f ? across.normalized : Vector3.Cross(Vector3.up, _dir)) * 0.8f).normalized;
				if (t.ApplyHazardDamage(Damage, Feet))
				{
					// Knockback only follows when the damage call reports true, but the impact
					// sound plays either way.
					t.Knockback(throwAside * Def.knockback + Vector3.up * 4f);
				}
				Sfx(BossSfxCue.ChargeImpact, 0.8f);
			}
		}

		void Stop()
		{
			_charging = false;
			_charges++;
			if (_lane != null)
			{
				_lane.End(0.1f);
			}
			_lane = null;

			if (_hitsWall)
			{
				Sfx(BossSfxCue.ChargeImpact, 1f);
				World.Burst(BossFxKind.Chunks, Feet + _dir * 1.2f + Vector3.up * 1.5f, -_dir + Vector3.up,
					26, new(0.45f, 0.42f, 0.4f), 60f, 0.8f);
				World.Burst(BossFxKind.Sparks, Feet + _dir * 1.2f + Vector3.up * 1.5f, -_dir,
					30, new(1f, 0.8f, 0.5f), 60f, 0.5f);
				World.Flash(Feet + _dir + Vector3.up * 1.5f, new(1f, 0.85f, 0.6f), 3f, 8f, 0.25f);
				Shake(1f);

				if (Def.stunSeconds > 0f)
				{
					// A wall stun ends the sequence, even if charges remain.
					_count = _charges;
					Brain.Stagger(Def.stunSeconds, "STUNNED");
					return;
				}
			}

			if (_charges < _count)
			{
				var target = BossTargets.Find(Started.TargetId);
				if (target != null && target.IsAlive)
				{
					Decide(_charges, target.Feet);
				}
				else
				{
					// If the original target is gone or dead, no further charges are made.
					_count = _charges;
				}
			}
		}

		protected override void OnCancel()
		{
			if (_lane != null)
			{
				_lane.End(0.1f);
			}
			_charging = false;
		}

		public override BossPose Pose(BossPose rest)
		{
			var p = rest;
			// The crouched lean is held through windup and through the pause between charges.
			if (Current == Stage.Windup || (Current == Stage.Active && !_charging && _charges < _count))
			{
				var ramp = Current == Stage.Windup ? Ease(WindupProgress) : 1f;
				p.Lean = 26f * ramp;
				p.Crouch = 0.3f * ramp;
				p.ArmL = Mathf.Lerp(rest.ArmL, 70f, ramp);
				p.ArmR = Mathf.Lerp(rest.ArmR, -15f, ramp);
				p.Twist = -14f * ramp + Mathf.Sin(Time.time * 18f) * ramp * 3f;
			}
			else if (_charging)
			{
				p.Lean = 30f;
				p.Crouch = 0.25f;
				p.ArmL = 80f;
				p.ArmR = -10f;
				p.Twist = -18f;
			}
			return p;
		}
	}

	/// <summary>WARDEN: chain-sword spin. Slow first, then a hard spin that opens out; anything inside gets carved.</summary>
	public sealed class SelfBlastAbility : BossAbility
	{
		TelegraphDecal _ring;
		float _spin;

		public SelfBlastAbility(BossAbilityDef def, int index, Boss boss, BossBrain brain)
			: base(def, index, boss, brain) { }

		public override bool LocksMovement => true;
		public override bool TracksTarget => false;

		protected override void OnWindup()
		{
			_spin = 0f;
			_ring = World.Telegraphs.Circle(Feet, Def.radius, Danger, Def.windup);
			Voice(BossSfxCue.WindUp, 0.9f);
			Sfx(BossSfxCue.ChainSpin, 1f);
		}

		protected override void OnActive(in BossSense s)
		{
			if (_ring != null)
			{
				_ring.End(0.08f);
			}
			BossWorld.Blast(Feet, Def.radius, Damage, Def.knockback, 2.5f, 2.5f);
			World.GroundBurst(BossFxKind.Sparks, Feet, Def.radius * 0.8f, 40, new(1f, 0.8f, 0.5f));
			World.GroundBurst(BossFxKind.Dust, Feet, Def.radius * 0.7f, 40, new(0.55f, 0.5f, 0.45f, 0.7f));
			Sfx(BossSfxCue.Whoosh, 1f);
			Shake(0.5f);
		}

		protected override void OnCancel()
		{
			if (_ring != null)
			{
				_ring.End(0.1f);
			}
		}

		public override BossPose Pose(BossPose rest)
		{
			var p = rest;
			if (Current == Stage.Windup)
			{
				var k = WindupProgress;
				// The k*k factor keeps the spin slow early in windup, then speeds it toward 520
				// degrees per second. _spin is state, so it advances once per Pose call.
				_spin += Time.deltaTime * Mathf.Lerp(90f, 520f, k * k);
				p.Twist = _spin;
				p.ArmR = Mathf.Lerp(rest.ArmR, 80f, Ease(k));
				p.Spread = 70f * Ease(k);
				p.Crouch = 0.15f * k;
			}
			else if (Current == Stage.Active)
			{
				_spin += Time.deltaTime * 900f;
				p.Twist = _spin;
				p.ArmR = 85f;
				p.Spread = 80f;
			}
			else if (Current == Stage.Recover)
			{
				var k = 1f - Mathf.Clamp01(T / Def.recover);
				// Eases the twist to the nearest whole turn at 600 degrees per second, so it ends
				// on a pose that matches rest, while the arm and spread fade over Def.recover.
				_spin = Mathf.MoveTowards(_spin, Mathf.Round(_spin / 360f) * 360f, Time.deltaTime * 600f);
				p.Twist = _spin;
				p.ArmR = Mathf.Lerp(rest.ArmR, 85f, k);
				p.Spread = 80f * k;
			}
			return p;
		}
	}
}
