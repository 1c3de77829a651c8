/*
 * Five boss attacks built on BossAbility: a parabolic throw of a debris slab or glob, a poison
 * cloud at the boss's feet, a ground slam with shockwave rings, a scream with summons and audio
 * distortion, and a chainable leap. Each follows the same staged lifecycle: OnWindup resets
 * per-cast state and places telegraph decals, TickWindup animates during the windup, OnActive
 * delivers the first strike, and TickActive repeats strikes on a schedule until it returns true.
 * Repeats are timed by comparing the stage clock T with strike index × repeatInterval. ArcThrow
 * and Leap pass each chosen target point to Decide and do their launching or marking in OnStep,
 * which receives an event carrying a point. OnCancel and OnFinish end decals and restore boss
 * state, and Pose bends the rest pose per stage.
 */
using HeadPoper.Audio;
using UnityEngine;

namespace HeadPoper.Bosses
{
    /// <summary>Overhead throw of street debris or a bile glob — parabolic arcs landing near the player.</summary>
    public sealed class ArcThrowAbility : BossAbility
    {
        /// <summary>
        /// Debris slab currently gripped, from the grab until launch or destruction; null
        /// otherwise. Globs never pass through this field.
        /// </summary>
        GameObject _held;
        /// <summary>
        /// The slab's boss part when the factory supplies one; may be null, so every use is
        /// null-checked.
        /// </summary>
        BossPart _heldPart;
        /// <summary>
        /// Start of the windup lift path, where the slab was torn up.
        /// </summary>
        Vector3 _ripFrom;
        /// <summary>
        /// Throws decided so far in this cast; counted in Throw, before OnStep launches anything.
        /// </summary>
        int _thrown;
        int _count;
        /// <summary>
        /// Set once the player breaks the held slab; Throw and TickActive both stop the cast on it.
        /// </summary>
        bool _shattered;

        public ArcThrowAbility(BossAbilityDef def, int index, Boss boss, BossBrain brain)
            : base(def, index, boss, brain) { }

        /// <summary>
        /// Chooses between the debris-slab and bile-glob variants in every method below.
        /// </summary>
        bool Debris => Def.look == ProjectileLook.Debris;

        protected override void OnWindup()
        {
            _thrown = 0;
            // Max keeps at least one throw even when RepeatsFor gives zero or less for this phase.
            _count = Mathf.Max(1, Def.RepeatsFor(Phase));
            _shattered = false;
            if (Debris)
            {
                Voice(BossSfxCue.WindUp, 0.9f);
                // The street gives up its rebar: a rip of dust and tearing metal from the road itself.
                Sfx(BossSfxCue.DebrisRip, 1f);
                // The first slab is ripped from the road 1.6 units ahead along the facing recorded
                // at cast start.
                GrabDebris(Feet + Started.Facing * 1.6f, fromGround: true);
            }
            else Sfx(BossSfxCue.Gurgle, 1f);
        }

        /// <summary>Tears a loose roadside slab up into the boss's hand. The slab is a real boss part — a
        /// live hitbox, registered on the boss, so for the rest of this cast it reads as one of its own
        /// limbs: the player can shoot it, and knocking it down is a stagger. Launching it unhooks the
        /// part again and turns its hitbox inert like every other launched part.</summary>
        void GrabDebris(Vector3 from, bool fromGround)
        {
            // The held slab gets the boss target only when shootableHeld is set; otherwise null is
            // passed.
            _held = Brain.Factory.CreateDebris(Rng.Next(), Def.shootableHeld ? Boss.Target : null,
                Def.heldHealth, out _heldPart);
            _held.transform.SetParent(World.HazardRoot, false);
            // A ground rip is snapped with OnGround; a hand grab starts at the hand socket and
            // ignores the from argument.
            _ripFrom = fromGround ? BossWorld.OnGround(from) : Boss.Rig.HandSocket.position;
            _held.transform.position = _ripFrom;
            if (_heldPart != null)
            {
                // Registering and subscribing here are undone in OnStep on launch and in DropHeld.
                Boss.RegisterPart(_heldPart);
                _heldPart.Broke += OnHeldBroke;
            }
            if (fromGround)
            {
                World.GroundBurst(BossFxKind.Dust, _ripFrom, 0.8f, 30, new Color(0.50f, 0.46f, 0.40f, 0.8f));
                World.Burst(BossFxKind.Chunks, _ripFrom, Vector3.up, 16, new Color(0.40f, 0.36f, 0.30f), 40f, 0.5f);
            }
        }

        void OnHeldBroke(BossPart part)
        {
            // The slab may already have been launched or dropped, leaving nothing to shatter.
            if (_held == null) return;
            Vector3 at = _held.transform.position;
            World.Burst(BossFxKind.Chunks, at, Vector3.up, 40, new Color(0.45f, 0.40f, 0.35f), 80f, 0.5f);
            World.Burst(BossFxKind.Dust, at, Vector3.up, 30, new Color(0.6f, 0.55f, 0.5f, 0.8f),
                80f, 0.5f);
            World.Burst(BossFxKind.Sparks, at, Vector3.up, 24, Boss.Definition.Glow, 80f, 0.3f);
            BossWorld.PlayAt(ProceduralSfx.BossSfx(BossSfxCue.DebrisCrash, 2), at, 1f, 0.85f);
            Object.Destroy(_held);
            _held = null;
            _heldPart = null;
            // Clearing both fields and setting _shattered keeps Throw, OnStep and DropHeld off a
            // destroyed object.
            _shattered = true;
            // The stagger lasts stunSeconds but never less than one second.
            Brain.Stagger(Mathf.Max(1f, Def.stunSeconds), "STAGGERED");
        }

        protected override void TickWindup(float p, in BossSense s)
        {
            if (_held == null) return;
            // Dividing by 0.85 finishes the lift at 85% of the windup; p = 0.425 gives 0.5 before
            // easing.
            float t = Ease(Mathf.Clamp01(p / 0.85f));
            // The hand is read every frame so the slab follows the moving rig.
            Vector3 hand = Boss.Rig.HandSocket.position;
            Vector3 above = Vector3.Lerp(_ripFrom, hand, 0.5f) + Vector3.up * 0.6f;
            Vector3 rise = Vector3.Lerp(_ripFrom, above, t);
            Vector3 tilt = Vector3.Lerp(above, hand, t);
            // The slab tears free over the first part of the windup and hangs in the grip, straining.
            _held.transform.position = Vector3.Lerp(rise, tilt, t)
                + (p < 0.4f ? Random.insideUnitSphere * 0.03f : Vector3.zero);
        }

        protected override void OnActive(in BossSense s) { Throw(in s); }

        void Throw(in BossSense s)
        {
            // A shattered slab ends throwing for the rest of the cast.
            if (_shattered) return;
            Vector3 point = Predict(in s, Def.flightTime, Def.lead);
            Vector3 spot = point;
            // The first throw aims at the predicted point; later ones land at a random angle and
            // at 0.55–1.0 × spread from it, so a spread of 2 puts them 1.1 to 2 units away.
            if (_thrown > 0 && Def.spread > 0f)
            {
                float a = (float)Rng.NextDouble() * Mathf.PI * 2f;
                float r = Def.spread * (0.55f + 0.45f * (float)Rng.NextDouble());
                spot = point + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
            }
            // Decide gets a 1-based index: the first throw is 1.
            Decide(1 + _thrown, spot);
            _thrown++;
        }

        public override void OnStep(in BossAbilityEvent e)
        {
            // The impact point is snapped to the ground before it is marked.
            Vector3 spot = BossWorld.OnGround(e.Point);
            Vector3 from;
            GameObject projectile;
            if (Debris)
            {
                // The slab launches from the boss's hand, not from the ground below it.
                if (_held == null) GrabDebris(Boss.Rig.HandSocket.position, fromGround: false);
                projectile = _held;
                from = _held.transform.position;
                if (_heldPart != null)
                {
                    _heldPart.Broke -= OnHeldBroke;
                    // Unsubscribing and disabling the hitbox stops a slab in flight from being
                    // shot down or staggering the boss.
                    _heldPart.Hitbox.SetActive(false);
                }
                // The projectile now belongs to ArcProjectile, so this ability must not destroy it
                // in DropHeld.
                _held = null;
                _heldPart = null;
                Sfx(BossSfxCue.Whoosh, 1f);
                Voice(BossSfxCue.Roar, 0.5f);
            }
            else
            {
                // Gather the glob from its distended throat.
                from = Boss.Rig.Head.position + Boss.transform.forward * 0.4f;
                projectile = Brain.Factory.CreateGlob(Boss.Definition, 0.55f);
                Sfx(BossSfxCue.Spew, 0.8f);
            }
            Color mark = Debris ? Danger
                : Color.Lerp(Danger, Boss.Definition.Accent, 0.55f);
            // The landing circle lasts flightTime, covering the whole flight.
            TelegraphDecal marker = World.Telegraphs.Circle(spot, Def.radius, mark, Def.flightTime);
            BossDefinition def = Boss.Definition;
            float radius = Def.hazardRadius;
            float duration = Def.hazardDuration;
            float dps = Def.hazardDps * Boss.Scaling.Damage;
            // Locals are captured so the hazard callback uses values fixed at launch.
            BossWorld world = World;
            int seed = e.Seed;
            // A positive hazardRadius leaves a damaging zone at impact; otherwise impact only
            // shakes, and is skipped when Brain.Host is null.
            System.Action<Vector3> impact = radius > 0f
                ? (Vector3 p) => HazardZone.Spawn(world, p, radius, duration, dps, 0.7f,
                    def.Glow, false, seed)
                : (System.Action<Vector3>)(p => Brain.Host?.Shake(0.5f, p));
            ArcProjectile.Launch(World, projectile, from, spot, Def.flightTime, Def.apex,
                Def.radius, Damage, Def.knockback, Def.look, def.Glow, marker, impact, e.Seed);
        }

        protected override bool TickActive(float dt, in BossSense s)
        {
            // The stagger has taken over the boss, so the move reports itself finished.
            if (_shattered) return true;   // the stagger is owning the boss; close the move out
            // The debris cast tears up a fresh slab before each throw after the first.
            if (_thrown < _count && T >= _thrown * Def.repeatInterval)
            {
                if (Debris && _held == null) GrabDebris(Boss.Rig.HandSocket.position, fromGround: false);
                if (!Debris || T >= _thrown * Def.repeatInterval + 0.25f) Throw(in s);
            }
            // The move ends once every throw is out and the last slot plus active has passed;
            // three throws at 1.2 s intervals with active 0.5 end at T = 2.9.
            return _thrown >= _count && T >= (_count - 1) * Def.repeatInterval + Def.active;
        }

        protected override void OnCancel() { DropHeld(); }
        protected override void OnFinish() { DropHeld(); }

        /// <summary>
        /// Destroys a slab still in hand when the cast is cancelled or finishes, after
        /// unsubscribing so it no longer reaches OnHeldBroke.
        /// </summary>
        void DropHeld()
        {
            if (_held == null) return;
            if (_heldPart != null) _heldPart.Broke -= OnHeldBroke;
            World.Burst(BossFxKind.Dust, _held.transform.position, Vector3.up, 20,
                new Color(0.55f, 0.5f, 0.45f, 0.8f), 80f, 0.5f);
            Object.Destroy(_held);
            _held = null;
            _heldPart = null;
        }

        public override BossPose Pose(BossPose rest)
        {
            BossPose p = rest;
            if (Debris)
            {
                if (Current == Stage.Windup)
                {
                    float g = WindupProgress;
                    // The crouch and twist load over the first 35% of the windup; the overhead
                    // lift runs from 30% to 90%, and at g = 0.6, s = 1 and t = Ease(0.5).
                    float s = Mathf.Clamp01(g / 0.35f);             // crouch and twist to load
                    float t = Ease(Mathf.Clamp01((g - 0.3f) / 0.6f));
                    p.Crouch = 0.5f * s * (1f - t);
                    p.Lean = Mathf.Lerp(28f * s, -12f, t);
                    p.ArmL = p.ArmR = Mathf.Lerp(Mathf.Lerp(rest.ArmL, 40f, s), 172f, t);
                    p.Spread = -12f * t;
                }
                else if (Current == Stage.Active)
                {
                    // Measures time since the latest throw's slot, so the arms uncoil over 0.22 s
                    // on every throw; Max covers zero throws.
                    float a = Mathf.Clamp01((T - Mathf.Max(0, _thrown - 1) * Def.repeatInterval) / 0.22f);
                    p.ArmL = p.ArmR = Mathf.Lerp(172f, 70f, a);     // the throw uncoils forward-down
                    p.Lean = Mathf.Lerp(-12f, 16f, a);
                }
                else if (Current == Stage.Recover)
                {
                    // k falls from 1 to 0 across recover, easing the throw pose back to rest.
                    float k = 1f - Mathf.Clamp01(T / Def.recover);
                    p.ArmL = p.ArmR = Mathf.Lerp(rest.ArmL, 70f, k);
                    p.Lean = 16f * k;
                }
                return p;
            }
            // Glob poses: a backward lean and a throat inflate during the windup, then a fixed
            // forward spew.
            if (Current == Stage.Windup)
            {
                float t = Ease(WindupProgress);
                p.Lean = -14f * t;
                p.Inflate = 1f + 0.10f * t;
                p.ArmL = p.ArmR = Mathf.Lerp(rest.ArmL, 75f, t);
                p.Spread = 22f * t;
            }
            else if (Current == Stage.Active)
            {
                p.Lean = 18f;
                p.Inflate = 0.96f;
                p.ArmL = p.ArmR = 50f;
            }
            return p;
        }
    }

    /// <summary>Telegraphed release of a noxious cloud at the boss's feet: a poison pool that grows with the boss's phase.</summary>
    public sealed class CloudAbility : BossAbility
    {
        /// <summary>
        /// Windup warning circle, ended early when the cloud releases or the cast is cancelled.
        /// </summary>
        TelegraphDecal _ring;
        /// <summary>
        /// Time.time at which the next windup dribble may spawn, limiting drips to one burst per
        /// 0.08 s.
        /// </summary>
        float _nextDribble;

        public CloudAbility(BossAbilityDef def, int index, Boss boss, BossBrain brain)
            : base(def, index, boss, brain) { }

        public override bool TracksTarget => false;

        protected override void OnWindup()
        {
            // The circle's radius uses the current phase and lasts exactly the windup.
            _ring = World.Telegraphs.Circle(Feet, Def.RadiusFor(Phase), Color.Lerp(Danger, Boss.Definition.Accent, 0.6f), Def.windup);
            Sfx(BossSfxCue.Gurgle, 1f);
            Voice(BossSfxCue.WindUp, 0.7f);
        }

        protected override void TickWindup(float p, in BossSense s)
        {
            if (Time.time < _nextDribble) return;
            _nextDribble = Time.time + 0.08f;
            Color c = Boss.Definition.Glow;
            c.a = 0.6f;
            World.Burst(BossFxKind.Poison, Boss.Rig.Head.position, Vector3.down + Boss.transform.forward, 3, c, 40f, 0.3f);
        }

        protected override void OnActive(in BossSense s)
        {
            // The ring is ended with a short fade as the real pool appears.
            if (_ring != null) _ring.End(0.1f);
            float radius = Def.RadiusFor(Phase);
            // The pool sits at the boss's feet with the phase radius, damage scaled by
            // Boss.Scaling, and the cast's seed.
            HazardZone.Spawn(World, Feet, radius, Def.hazardDuration,
                Def.hazardDps * Boss.Scaling.Damage, 3f, Boss.Definition.Glow, cloud: true, Started.Seed);
            Color c = Boss.Definition.Glow;
            c.a = 0.7f;
            World.GroundBurst(BossFxKind.Poison, Feet, radius * 0.6f, 80, c);
            World.Burst(BossFxKind.Poison, Boss.Rig.Head.position, Boss.transform.forward, 40, c, 70f, 0.4f);
            Sfx(BossSfxCue.Spew, 1f);
        }

        protected override void OnCancel() { if (_ring != null) _ring.End(0.1f); }

        public override BossPose Pose(BossPose rest)
        {
            BossPose p = rest;
            if (Current == Stage.Windup)
            {
                float t = Ease(WindupProgress);
                // The inflate swells by 20%, with a small 30 rad/s wobble that grows with t.
                p.Inflate = 1f + 0.20f * t + 0.02f * Mathf.Sin(Time.time * 30f) * t;
                p.Lean = -10f * t;
                p.ArmL = p.ArmR = Mathf.Lerp(rest.ArmL, 60f, t);
                p.Spread = 30f * t;
            }
            else if (Current == Stage.Active)
            {
                p.Inflate = 0.92f;
                p.Lean = 12f;
            }
            return p;
        }
    }

    /// <summary>Ground slam: a blast around the boss's feet followed by expanding shockwave rings.</summary>
    public sealed class ShockwaveAbility : BossAbility
    {
        /// <summary>
        /// Inner blast telegraph, ended by the first slam.
        /// </summary>
        TelegraphDecal _blast;
        /// <summary>
        /// Faint outer ring showing how far the shockwaves reach; lasts 0.3 s past the windup and
        /// is not ended by Slam.
        /// </summary>
        TelegraphDecal _reach;
        /// <summary>
        /// Slams delivered this cast; the first one also does the central blast.
        /// </summary>
        int _rings;
        int _count;

        public ShockwaveAbility(BossAbilityDef def, int index, Boss boss, BossBrain brain)
            : base(def, index, boss, brain) { }

        /// <summary>
        /// The boss stays planted for the whole slam.
        /// </summary>
        public override bool LocksMovement => true;
        public override bool TracksTarget => false;

        protected override void OnWindup()
        {
            _rings = 0;
            _count = Mathf.Max(1, Def.RepeatsFor(Phase));
            _blast = World.Telegraphs.Circle(Feet, Def.radius, Danger, Def.windup);
            Color r = Danger;
            r.a = 0.35f;
            _reach = World.Telegraphs.Ring(Feet, Def.ringMaxRadius, r, Def.windup + 0.3f);
            Voice(BossSfxCue.WindUp, 1f);
        }

        protected override void OnActive(in BossSense s) { Slam(); }

        void Slam()
        {
            // Only the first slam hits the inner radius directly; every slam, the first included,
            // spawns an expanding ring.
            if (_rings == 0)
            {
                if (_blast != null) _blast.End(0.08f);
                BossWorld.Blast(Feet, Def.radius, Damage, Def.knockback, 2.5f, 2.5f);
            }
            Color c = Color.Lerp(new Color(1f, 0.45f, 0.1f), Boss.Definition.Glow, 0.4f);
            // Rings deal 90% of the ability damage with 60% of its knockback.
            ShockwaveRing.Spawn(World, Feet, Def.ringSpeed, Def.ringMaxRadius, Def.ringBand,
                Def.ringClearHeight, Damage * 0.9f, Def.knockback * 0.6f, c);
            World.GroundBurst(BossFxKind.Dust, Feet, 1.8f, 60, new Color(0.55f, 0.5f, 0.45f, 0.85f));
            World.Burst(BossFxKind.Chunks, Feet + Vector3.up * 0.2f, Vector3.up, 24,
                new Color(0.40f, 0.36f, 0.32f), 70f, 1.2f);
            World.Flash(Feet + Vector3.up * 0.5f, c, 4f, 10f, 0.3f);
            Sfx(BossSfxCue.Slam, 1f);
            Shake(1f);
            _rings++;
        }

        protected override bool TickActive(float dt, in BossSense s)
        {
            // At most one slam per frame, each due at T ≥ index × repeatInterval; with count 3 and
            // interval 0.8, slams land at 0, 0.8 and 1.6.
            if (_rings < _count && T >= _rings * Def.repeatInterval) Slam();
            // Finishes after the last slam's slot plus active.
            return _rings >= _count && T >= (_count - 1) * Def.repeatInterval + Def.active;
        }

        protected override void OnCancel()
        {
            if (_blast != null) _blast.End(0.1f);
            if (_reach != null) _reach.End(0.1f);
        }

        public override BossPose Pose(BossPose rest)
        {
            BossPose p = rest;
            if (Current == Stage.Windup)
            {
                float g = WindupProgress;
                // The arms rise over the first 80% of the windup, and a quarter-sine lift from 55%
                // onward peaks at the end.
                float t = Ease(Mathf.Clamp01(g / 0.80f));
                p.ArmL = p.ArmR = Mathf.Lerp(rest.ArmL, 168f, t);      // slow vast rise overhead
                p.Lean = -10f * t;
                p.Lift = 0.45f * Mathf.Sin(Mathf.Clamp01((g - 0.55f) / 0.45f) * Mathf.PI * 0.5f);
                p.Spread = -8f * t;
            }
            else if (Current == Stage.Active)
            {
                // Time since the latest slam: the arms crash down within 0.12 s and, only while
                // slams remain, rise again from 0.20 to 0.50 s after.
                float since = T - Mathf.Max(0, _rings - 1) * Def.repeatInterval;
                float slam = Mathf.Clamp01(since / 0.12f);
                float rise = _rings < _count
                    ? Mathf.Clamp01((since - 0.20f) / 0.30f) : 0f;
                // After the final slam rise stays 0, so the arms stay down and crouched into
                // recover.
                p.ArmL = p.ArmR = Mathf.Lerp(Mathf.Lerp(168f, 25f, slam), 168f, rise);
                p.Lean = Mathf.Lerp(20f, -6f, rise);
                p.Crouch = 0.35f * slam * (1f - rise);
            }
            else if (Current == Stage.Recover)
            {
                float k = 1f - Mathf.Clamp01(T / Def.recover);
                p.ArmL = p.ArmR = Mathf.Lerp(rest.ArmL, 25f, k);
                p.Lean = 20f * k;
                p.Crouch = 0.35f * k;
            }
            return p;
        }
    }

    /// <summary>Head-shaking scream: ground blast, optional minion summon, and a wide audio distortion.</summary>
    public sealed class ScreamAbility : BossAbility
    {
        /// <summary>
        /// Warning circle for the scream blast.
        /// </summary>
        TelegraphDecal _ring;
        /// <summary>
        /// Minions summoned so far this cast, against the phase total in _summons.
        /// </summary>
        int _summoned;
        int _summons;

        public ScreamAbility(BossAbilityDef def, int index, Boss boss, BossBrain brain)
            : base(def, index, boss, brain) { }

        public override bool LocksMovement => true;
        /// <summary>
        /// The boss keeps turning toward the target through windup and active.
        /// </summary>
        public override bool TracksTarget => Current != Stage.Recover;

        protected override void OnWindup()
        {
            // The head stays exposed from windup on, and is reset only in OnFinish or OnCancel.
            Boss.HeadExposed = true;
            _summoned = 0;
            _summons = Def.SummonsFor(Phase);
            _ring = World.Telegraphs.Circle(Feet, Def.radius, Color.Lerp(Danger, Boss.Definition.Accent, 0.5f), Def.windup);
            Voice(BossSfxCue.WindUp, 1f);
        }

        protected override void OnActive(in BossSense s)
        {
            if (_ring != null) _ring.End(0.1f);
            Sfx(BossSfxCue.Scream, 1f);
            // The blast uses a fixed knockback of 5 rather than the ability's knockback.
            BossWorld.Blast(Feet, Def.radius, Damage, 5f, 2.5f, 2.5f);
            Shake(0.8f);
            World.Burst(BossFxKind.Embers, Boss.Rig.Head.position, Boss.transform.forward, 40, Boss.Definition.Glow, 70f, 0.3f);
            if (s.Valid)
            {
                // near runs from 1 at the boss to 0 at distortionRange; Max(1) guards a zero
                // range.
                float near = 1f - Mathf.Clamp01(s.Distance / Mathf.Max(1f, Def.distortionRange));
                // Sight raises the base strength; at distance 5, range 20 and with sight, near is
                // 0.75 and d is 0.45 + 0.45 = 0.9.
                float d = Mathf.Clamp01((s.HasSight ? 0.45f : 0.25f) + 0.6f * near);
                // Targets beyond the range get no distortion.
                if (s.Distance <= Def.distortionRange)
                    BossEvents.RaiseDistortion(d, Def.distortionSeconds);
            }
        }

        protected override bool TickActive(float dt, in BossSense s)
        {
            // One summon is due every 0.3 s; the loop catches up when a long frame passes several
            // slots.
            while (_summoned < _summons && T >= _summoned * 0.3f)
            {
                Brain.Host?.Summon(Boss, 1);
                _summoned++;
            }
            // Embers keep spilling from the head every third frame.
            if (Time.frameCount % 3 == 0)
                World.Burst(BossFxKind.Embers, Boss.Rig.Head.position, Boss.transform.forward, 2, Boss.Definition.Glow, 45f, 0.2f);
            // Unlike the repeating attacks, the scream ends purely on active time.
            return T >= Def.active;
        }

        protected override void OnRecover()
        {
        }

        protected override void OnFinish() { Boss.HeadExposed = false; }

        protected override void OnCancel()
        {
            if (_ring != null) _ring.End(0.1f);
            Boss.HeadExposed = false;
        }

        public override BossPose Pose(BossPose rest)
        {
            BossPose p = rest;
            if (Current == Stage.Windup)
            {
                float t = Ease(WindupProgress);
                // Head stretches and the mask drops — the boss's most vulnerable beat by design.
                p.Mask = Mathf.Clamp01(WindupProgress * 3f);
                p.Lean = -18f * t;
                p.ArmL = p.ArmR = Mathf.Lerp(rest.ArmL, 95f, t);
                p.Spread = 55f * t;
                p.Crouch = 0.2f * t;
            }
            else if (Current == Stage.Active)
            {
                p.Mask = 1f;
                p.Lean = -4f + 3f * Mathf.Sin(Time.time * 40f);     // the head jiggle
                p.ArmL = p.ArmR = 100f;
                p.Spread = 70f;
            }
            else if (Current == Stage.Recover)
            {
                float k = 1f - Mathf.Clamp01(T / Def.recover);
                p.Mask = k;
                p.ArmL = p.ArmR = Mathf.Lerp(rest.ArmL, 100f, k);
                p.Spread = 70f * k;
            }
            return p;
        }
    }

    /// <summary>Telegraphed leap onto a predicted point; lands with a knockdown-grade boom. Can chain.</summary>
    public sealed class LeapAbility : BossAbility
    {
        /// <summary>
        /// Landing circle for the current leap, replaced for each chained leap.
        /// </summary>
        TelegraphDecal _marker;
        Vector3 _from;
        Vector3 _to;
        /// <summary>
        /// Leaps landed this cast; _count may be cut short when the target is lost.
        /// </summary>
        int _leaps;
        int _count;
        /// <summary>
        /// Stage time at which the next chained leap takes off, set in OnStep.
        /// </summary>
        float _nextCrouchAt;
        /// <summary>
        /// True while the boss is driven along the arc with its nav agent disabled.
        /// </summary>
        bool _airborne;
        /// <summary>
        /// Stage time of the current take-off, -1 before any leap.
        /// </summary>
        float _leapStart = -1f;

        public LeapAbility(BossAbilityDef def, int index, Boss boss, BossBrain brain)
            : base(def, index, boss, brain) { }

        public override bool LocksMovement => true;
        /// <summary>
        /// The landing point is re-aimed only during the windup.
        /// </summary>
        public override bool TracksTarget => Current == Stage.Windup;

        public override Vector3 ChoosePoint(in BossSense s)
        {
            // Aims where the target will be once windup and flight are over.
            return Predict(in s, Def.windup + Def.active, Def.lead);
        }

        protected override void OnWindup()
        {
            _leaps = 0;
            _count = Mathf.Max(1, Def.RepeatsFor(Phase));
            _airborne = false;
            _leapStart = -1f;
            Mark(Started.Point, Def.windup + Def.active);
            Voice(BossSfxCue.WindUp, 0.9f);
        }

        void Mark(Vector3 point, float duration)
        {
            // _to is the point after OnBossNav and is used for the flight, the landing and the
            // blast.
            _to = OnBossNav(point, 3f);
            // A previous marker is ended quickly so only one landing circle shows.
            if (_marker != null) _marker.End(0.05f);
            _marker = World.Telegraphs.Circle(_to, Def.radius, Danger, duration);
        }

        /// <summary>Marks the landing spot of the next leap in a chain and schedules its crouch.</summary>
        public override void OnStep(in BossAbilityEvent e)
        {
            // The chained marker covers the crouch wait plus the flight.
            Mark(e.Point, Def.repeatInterval + Def.active);
            _nextCrouchAt = T + Def.repeatInterval;
        }

        protected override void OnActive(in BossSense s) { Launch(); }

        void Launch()
        {
            _from = Feet;
            _leapStart = T;
            _airborne = true;
            Brain.FaceInstant(_to - _from);
            // The agent is off for the flight so the arc can set the transform directly; Land and
            // OnCancel turn it back on.
            Brain.SetAgentEnabled(false);
            Sfx(BossSfxCue.Whoosh, 0.9f);
            Voice(BossSfxCue.Roar, 0.6f);
            World.GroundBurst(BossFxKind.Dust, _from, 1f, 24, new Color(0.5f, 0.48f, 0.45f, 0.7f));
        }

        protected override bool TickActive(float dt, in BossSense s)
        {
            if (_airborne)
            {
                // u is flight progress over active, with a 0.1 s floor against a zero active time.
                float u = Mathf.Clamp01((T - _leapStart) / Mathf.Max(0.1f, Def.active));
                Boss.transform.position = ArcProjectile.Evaluate(_from, _to, Def.apex, u);
                if (u >= 1f) Land();
                return false;
            }
            // Chained leaps only: the first leap launches from OnActive, later ones when the
            // crouch time set in OnStep arrives.
            if (_leaps < _count && _leaps > 0 && T >= _nextCrouchAt)
            {
                Launch();
                return false;
            }
            // Ends 0.1 s after the final leap's flight time has elapsed.
            return _leaps >= _count && T >= _leapStart + Def.active + 0.1f;
        }

        void Land()
        {
            _airborne = false;
            // The position is snapped to _to so the landing is exact whatever the last frame's u
            // was.
            Boss.transform.position = _to;
            Brain.SetAgentEnabled(true);
            if (_marker != null) _marker.End(0.08f);
            _marker = null;
            BossWorld.Blast(_to, Def.radius, Damage, Def.knockback, 2.5f, 2.5f);
            World.GroundBurst(BossFxKind.Dust, _to, 1.6f, 50, new Color(0.55f, 0.5f, 0.45f, 0.85f));
            World.Burst(BossFxKind.Chunks, _to + Vector3.up * 0.2f, Vector3.up, 18,
                new Color(0.40f, 0.36f, 0.32f), 70f, 1.0f);
            Sfx(BossSfxCue.Slam, 0.8f);
            Shake(0.6f);
            _leaps++;
            if (_leaps < _count)
            {
                // Chain leaps re-home on the player rather than sliding to stale coordinates.
                var t = BossTargets.Find(Started.TargetId);
                if (t != null && t.IsAlive)
                {
                    // A minimal sense carrying only the target's feet and velocity is enough for
                    // Predict.
                    var sense = new BossSense
                    {
                        Valid = true, Feet = t.Feet, Velocity = t.Velocity,
                    };
                    Decide(_leaps, Predict(in sense, Def.repeatInterval + Def.active, Def.lead));
                }
                else _count = _leaps;
            }
        }

        protected override void OnCancel()
        {
            if (_marker != null) _marker.End(0.1f);
            // Never strand the boss mid-air with the agent off.
            if (_airborne)
            {
                // An airborne cancel drops the boss straight onto the landing point.
                Boss.transform.position = _to;
                Brain.SetAgentEnabled(true);
            }
            _airborne = false;
        }

        public override BossPose Pose(BossPose rest)
        {
            BossPose p = rest;
            // The crouch pose covers the windup and the grounded pause between chained leaps, held
            // fully crouched between leaps.
            if (Current == Stage.Windup || (Current == Stage.Active && !_airborne && _leaps < _count))
            {
                float t = Current == Stage.Windup ? Ease(WindupProgress) : 1f;
                p.Crouch = 0.6f * t;
                p.Lean = 26f * t;
                p.ArmL = p.ArmR = Mathf.Lerp(rest.ArmL, -10f, t);
                p.Spread = 25f * t;
            }
            else if (_airborne)
            {
                p.Lean = 30f;
                p.ArmL = p.ArmR = 130f;
                p.Spread = 40f;
            }
            else if (Current == Stage.Recover)
            {
                // k falls from 1 to 0 across recover, releasing the landing crouch and lean.
                float k = 1f - Mathf.Clamp01(T / Def.recover);
                p.Crouch = 0.4f * k;
                p.Lean = 14f * k;
            }
            return p;
        }
    }
}
