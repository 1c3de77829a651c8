/*
 * A single MonoBehaviour drives every tower type and switches its behaviour on Def.id. Configure
 * must run before anything else: it sets the mode, the settings and level 1, adds a carving nav
 * obstacle, builds the tracer, range ring, health bar and body model, and then fills health. Each
 * Update expires the tracer, redraws the ring, moves mortar shells and updates the health bar.
 * Only while the mode is simulating and the tower is alive does Update go on to run the frost
 * aura, the shatter shockwave, or a pick-aim-fire cycle for the other types. Every hit goes
 * through Strike, which counts kills. Damage and Repair change Health, and Damage reports to the
 * mode.
 */
using HeadPoper.Bosses;
using HeadPoper.Core;
using HeadPoper.Targets;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace HeadPoper.Modes.Defense
{
    /// <summary>
    /// One built tower. A single component keyed by its definition's id handles
    /// every tower type. Levels start at 1.
    /// </summary>
    public sealed class DefenseTower : MonoBehaviour
    {
        public TowerDef Def { get; private set; }

        public int Level { get; private set; }

        public int Pad { get; private set; }

        public int Spent { get; set; }

        public int Kills { get; private set; }

        /// <summary>Helmets chipped by this tower's shockwave.</summary>
        public int Pops { get; private set; }

        /// <summary>
        /// Single damage path: counts kills and throws sparks at the target.
        /// </summary>
        private bool Strike(HeadPoper.Targets.Target target, float damage, Vector3 direction, string towerId, bool headshot = false)
        {
            // Kills grows only when DefenseDamage.Apply reports the hit as lethal. The spark burst
            // rises from 4 to 10 on a kill and is skipped when the target is null.
            var killed = DefenseDamage.Apply(target, damage, direction, towerId, headshot);
            if (killed)
            {
                Kills++;
            }

            if (target != null)
            {
                DefenseWorld.Sparks(target.transform.position + Vector3.up * 1.1f, killed ? 10 : 4);
            }

            return killed;
        }

        private DefenseMode _mode;
        private DefenseSettings _s;
        private GameObject _model;
        private Transform _pivot;
        private Transform _barrel;
        private Transform _muzzle;
        private LineRenderer _tracer;
        private LineRenderer _ring;
        private Transform _hpRoot;
        private Transform _hpFill;
        private Transform _wrench;
        private Material _hpBackMat;
        private Material _hpFillMat;
        private Material _wrenchMat;
        private MeshRenderer[] _hpRenderers;
        /// <summary>
        /// These next-time fields start at 0, so each timed effect can fire on the first frame that
        /// qualifies.
        /// </summary>
        private float _nextWarn;
        private float _nextLowFx;
        private float _tracerUntil;
        /// <summary>
        /// Counts down by dt, faster while boosted, and gates each shot. Because it starts at 0, a
        /// new tower fires on its first frame with a valid target.
        /// </summary>
        private float _cooldown;
        private float _chillTick;
        private float _nextAuraFx;
        private float _nextBoostFx;

        /// <summary>
        /// Beyond this distance from the main camera the health bar is hidden.
        /// </summary>
        private const float HpBarMaxDistance = 35f;
        private const float BarW = 1.8f;
        private const float BarH = 0.2f;

        public float Health { get; private set; }

        public float MaxHealth { get; private set; }

        /// <summary>Until when the hit button is charged on this tower.</summary>
        public float BoostUntil { get; set; }

        /// <summary>
        /// Compared with Time.time, so the default BoostUntil of 0 means the tower is not boosted.
        /// </summary>
        public bool Boosted => BoostUntil > Time.time;

        public bool Alive => Health > 0f;

        /// <summary>
        /// Level is 1-based, so level 1 reads levels[0].
        /// </summary>
        public TowerLevel Stats => Def.levels[Level - 1];

        public bool MaxLevel => Level >= Def.levels.Length;

        public Vector3 Position => transform.position;

        /// <summary>
        /// Builds the fixed parts; the body comes from the art set, and its
        /// pivot, barrel and muzzle are found by name.
        /// </summary>
        public void Configure(DefenseMode mode, TowerDef def, int pad, int spent)
        {
            _mode = mode;
            _s = mode.Settings;
            Def = def;
            Pad = pad;
            Spent = spent;
            Level = 1;

            // The obstacle carves the nav mesh so the lane goes round the tower.
            var obstacle = gameObject.AddComponent<NavMeshObstacle>();
            // A box 1.7 wide and 2 tall, centred 1 unit up so it stands on the ground under the
            // tower.
            obstacle.shape = NavMeshObstacleShape.Box;
            obstacle.size = new Vector3(1.7f, 2f, 1.7f);
            obstacle.center = new Vector3(0f, 1f, 0f);
            obstacle.carving = true;

            // Two points, a muzzle and a hit point. It stays hidden until ShowTracer enables it.
            _tracer = MakeLine("Tracer", 2, 0.05f, def.color * 3f);
            _tracer.enabled = false;
            // 65 points with loop on. DrawRing spreads them over n - 1 steps, so the last point
            // lands on the first.
            _ring = MakeLine("Range", 65, 0.07f, def.color * 1.4f);
            _ring.loop = true;
            BuildHpBar();
            _ring.enabled = false;

            // The model must exist before the first Update, which reads _pivot, _barrel and
            // _muzzle; each may be null if the art lacks that name.
            BuildModel();
            ResetHealth();
        }

        private LineRenderer MakeLine(string name, int points, float width, Color color)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var line = go.AddComponent<LineRenderer>();
            line.positionCount = points;
            line.widthMultiplier = width;
            line.useWorldSpace = true;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.sharedMaterial = DefenseWorld.Materials.GetUnlit(color);
            return line;
        }

        private void BuildModel()
        {
            // Upgrade calls this again, so the previous level's model is destroyed before the new
            // one is built.
            if (_model != null)
            {
                Destroy(_model);
            }

            // Art.BuildTower receives the current Level, so each upgrade swaps in that level's
            // body.
            _model = DefenseWorld.Art.BuildTower(Def.id, Level, transform, DefenseWorld.Materials);
            _model.transform.localPosition = Vector3.zero;
            _model.transform.localRotation = Quaternion.identity;
            // Missing parts stay null. Aim then skips them, and the muzzle position falls back to
            // 1.4 units above the tower.
            _pivot = Find(_model.transform, "Pivot");
            _barrel = Find(_model.transform, "Barrel");
            _muzzle = Find(_model.transform, "Muzzle");

            // Keep a tap surface on the body.
            if (_model.GetComponent<Collider>() == null)
            {
                var box = _model.AddComponent<BoxCollider>();
                box.center = new Vector3(0f, 1f, 0f);
                box.size = new Vector3(1.6f, 2f, 1.6f);
            }

            // Only the model root is put on the Selectable layer, together with the tap collider
            // added above.
            _model.layer = Layers.Selectable;
        }

        /// <summary>
        /// Depth-first search that returns the first transform in pre-order with a matching name,
        /// or null.
        /// </summary>
        private static Transform Find(Transform root, string name)
        {
            if (root.name == name)
            {
                return root;
            }

            for (var i = 0; i < root.childCount; i++)
            {
                var hit = Find(root.GetChild(i), name);
                if (hit != null)
                {
                    return hit;
                }
            }

            return null;
        }

        private void ResetHealth()
        {
            // Example: with a level-3 health of 200, MaxHealth is 200 + 100 × 2 = 400.
            MaxHealth = Stats.health + 100f * (Level - 1);
            Health = MaxHealth;
        }

        /// <summary>
        /// At max level nothing happens. Otherwise the level rises, the model is rebuilt and health
        /// is refilled to the new maximum.
        /// </summary>
        public void Upgrade()
        {
            if (MaxLevel)
            {
                return;
            }

            Level++;
            BuildModel();
            ResetHealth();
            DefenseWorld.Play("upgrade", Position, 0.9f);
            DefenseWorld.Burst(BossFxKind.Sparks, Position + Vector3.up * 1.2f, 24, Def.color, 0.6f);
        }

        /// <summary>True when this hit destroys the tower.</summary>
        public bool Damage(float amount)
        {
            // A wrecked tower ignores further hits. The method returns true only on the hit that
            // takes health to zero or below.
            if (!Alive)
            {
                return false;
            }

            Health -= amount;
            DefenseWorld.Sparks(Position + Vector3.up, 5);
            // The mode hears of every hit, the lethal one included, before OnTowerWrecked runs.
            _mode.TowerAttacked(this);

            if (Health > 0f)
            {
                return false;
            }

            // Clamped to 0 so Alive turns false and Missing equals MaxHealth.
            Health = 0f;
            DefenseWorld.Burst(BossFxKind.Chunks, Position + Vector3.up, 30, Def.color, 0.8f);
            DefenseWorld.Play("sell", Position, 1f);
            _mode.OnTowerWrecked(this);
            return true;
        }

        // ---- health bar ------------------------------------------------------
        //
        // A quad hovering over a damaged tower, with a wrench beside it as a
        // repair cue.

        private Transform Quad(string name, Material m, int queue, Transform parent)
        {
            var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            q.name = name;
            // Bar quads get no collider, so they never block taps on the tower.
            Destroy(q.GetComponent<Collider>());
            q.transform.SetParent(parent, false);
            var mr = q.GetComponent<MeshRenderer>();
            mr.sharedMaterial = m;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // The queue is set on the material, not the renderer. Back at 3000, fill at 3001 and
            // wrench at 3002 draw in that order.
            m.renderQueue = queue;
            return q.transform;
        }

        private void BuildHpBar()
        {
            _hpRoot = new GameObject("HpBar").transform;
            _hpRoot.SetParent(transform, false);

            // Own instances so one tower's bar never changes another's.
            _hpBackMat = new Material(DefenseWorld.Materials.GetUnlit(new Color(0.05f, 0.05f, 0.05f)));
            _hpFillMat = new Material(DefenseWorld.Materials.GetUnlit(new Color(1f, 0.45f, 0.15f)));
            _wrenchMat = new Material(DefenseWorld.Materials.GetUnlit(new Color(1f, 0.8f, 0.25f)));

            var back = Quad("Back", _hpBackMat, 3000, _hpRoot);
            // The back is 0.1 wider and 0.08 taller than the fill, so it frames it. Its z of -0.02
            // puts it behind the fill at -0.05.
            back.localScale = new Vector3(BarW + 0.1f, 0.28f, 1f);
            back.localPosition = new Vector3(0f, 0f, -0.02f);
            _hpFill = Quad("Fill", _hpFillMat, 3001, _hpRoot);
            _hpFill.localPosition = new Vector3(0f, 0f, -0.05f);

            _wrench = new GameObject("Wrench").transform;
            _wrench.SetParent(_hpRoot, false);
            // Half a bar width plus 0.32 to the left, so the wrench sits just outside the bar's
            // left end.
            _wrench.localPosition = new Vector3(-BarW * 0.5f - 0.32f, 0f, -0.05f);
            const float spin = 45f;
            var handle = Quad("Handle", _wrenchMat, 3002, _wrench);
            handle.localScale = new Vector3(0.09f, 0.34f, 1f);
            handle.localRotation = Quaternion.Euler(0f, 0f, spin);
            var head = Quad("Head", _wrenchMat, 3002, _wrench);
            head.localScale = new Vector3(0.2f, 0.12f, 1f);
            head.localPosition = new Vector3(0.1f, 0.1f, 0f);
            head.localRotation = Quaternion.Euler(0f, 0f, spin);

            // Starts hidden; TickHpBar shows it only while the tower is damaged and in view.
            _hpRoot.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            // Frees the three material instances made in BuildHpBar.
            if (_hpBackMat != null) Destroy(_hpBackMat);
            if (_hpFillMat != null) Destroy(_hpFillMat);
            if (_wrenchMat != null) Destroy(_wrenchMat);
        }

        /// <summary>
        /// The 0.5 margin keeps the bar hidden when health is only a fraction below full.
        /// </summary>
        public bool Damaged => Alive && Health < MaxHealth - 0.5f;

        public float Missing => Mathf.Max(0f, MaxHealth - Health);

        /// <summary>Mends the tower a little, up to its full health.</summary>
        public void Repair(float hp)
        {
            if (!Alive)
            {
                return;
            }

            Health = Mathf.Min(MaxHealth, Health + hp);
            DefenseWorld.Play("upgrade", Position, 0.5f);
            DefenseWorld.Burst(BossFxKind.Sparks, Position + Vector3.up * 1.2f, 12, new Color(1f, 0.8f, 0.3f), 0.5f);
        }

        private void TickHpBar(float now)
        {
            var cam = Camera.main;
            // The bar needs both damage and a main camera; without a camera it stays hidden.
            var show = Damaged && cam != null;
            var anchor = Position + Vector3.up * 3.4f;
            var dist = 0f;
            if (show)
            {
                dist = Vector3.Distance(cam.transform.position, anchor);
                var vp = cam.WorldToViewportPoint(anchor);
                // Shown only within 35 units, in front of the camera (z > 0), and inside the
                // viewport with a 10% margin on each side.
                show = dist <= HpBarMaxDistance
                    && vp.z > 0f && vp.x > -0.1f && vp.x < 1.1f && vp.y > -0.1f && vp.y < 1.1f;
            }

            // SetActive is called only when visibility changes.
            if (_hpRoot.gameObject.activeSelf != show)
            {
                _hpRoot.gameObject.SetActive(show);
            }

            if (!show)
            {
                return;
            }

            var f = Mathf.Clamp01(Health / MaxHealth);
            // Takes the camera's rotation, so the quad always faces the view.
            _hpRoot.SetPositionAndRotation(anchor, cam.transform.rotation);
            // Grows with distance so the bar stays readable: at 24 units the scale is 2, and it is
            // clamped between 1 and 2.6.
            _hpRoot.localScale = Vector3.one * Mathf.Clamp(dist / 12f, 1f, 2.6f);
            _hpFill.localScale = new Vector3(Mathf.Max(0.001f, BarW * f), BarH, 1f);
            // The fill stays pinned to the left edge. At f = 0.5 it is 0.9 wide and centred at
            // -0.45, so its left end stays at -0.9. The 0.001 minimum avoids a zero scale at f =
            // 0.
            _hpFill.localPosition = new Vector3(-BarW * 0.5f + BarW * f * 0.5f, 0f, -0.05f);
            _wrench.gameObject.SetActive(true);

            // Below 40% health the tower throws 3 sparks every 0.6 seconds while the bar is
            // visible.
            if (f < 0.4f && now >= _nextLowFx)
            {
                _nextLowFx = now + 0.6f;
                DefenseWorld.Sparks(Position + Vector3.up * 1.2f, 3);
            }
        }

        // ---- range indicator ------------------------------------------------

        public void ShowRange(bool on)
        {
            // Does nothing if the state is unchanged. Turning the ring on draws it at once, and
            // Update redraws it after that.
            if (_ring.enabled == on)
            {
                return;
            }

            _ring.enabled = on;
            if (on)
            {
                DrawRing(_ring, Position, Stats.range);
            }
        }

        public static void DrawRing(LineRenderer lr, Vector3 c, float r)
        {
            var n = lr.positionCount;
            for (var i = 0; i < n; i++)
            {
                // The angle steps by 2π/(n - 1), so with 65 points each step is 2π/64. The ring
                // sits 0.12 above c.
                var a = i * Mathf.PI * 2f / (n - 1);
                lr.SetPosition(i, c + new Vector3(Mathf.Cos(a) * r, 0.12f, Mathf.Sin(a) * r));
            }
        }

        private void Update()
        {
            var now = Time.time;

            if (_tracer.enabled && now >= _tracerUntil)
            {
                _tracer.enabled = false;
            }

            // Redrawn every frame to follow the position and the current level's range. Its width
            // pulses between 0.09 and 0.19.
            if (_ring.enabled)
            {
                DrawRing(_ring, Position, Stats.range);
                _ring.widthMultiplier = 0.14f + 0.05f * Mathf.Sin(now * 5f);
            }

            // These run before the simulation gate, so shells still fly and land and damaged bars
            // still show while the mode is not simulating.
            TickShells(now);
            TickHpBar(now);

            if (_mode == null || !_mode.Simulating || !Alive)
            {
                return;
            }

            var dt = Time.deltaTime;

            // A boosted tower gives off embers so the charge is visible.
            if (Boosted && now >= _nextBoostFx)
            {
                _nextBoostFx = now + 0.25f;
                DefenseWorld.Burst(
                    BossFxKind.Embers,
                    (_pivot != null ? _pivot.position : Position) + Vector3.up * 0.3f,
                    3,
                    Def.color,
                    0.4f);
            }

            var level = Stats;
            var dmgMul = _s.towerDamageMultiplier;

            // A chill field is an aura, not a target.
            if (Def.id == "frost")
            {
                TickFrost(level, dt, now, dmgMul);
                return;
            }

            // Example: with boostRate 2, a 1-second interval clears in 0.5 seconds while boosted.
            _cooldown -= dt * (Boosted ? _s.boostRate : 1f);

            // A shockwave hits everything in its field at once.
            if (Def.id == "shatter")
            {
                if (_cooldown > 0f)
                {
                    return;
                }

                var any = false;
                // Walks backward, and the bound check skips any index past the end if the husk
                // list shrinks during the loop.
                for (var i = _mode.Husks.Count - 1; i >= 0; i--)
                {
                    if (i >= _mode.Husks.Count) continue;
                    var h = _mode.Husks[i];
                    if (!h.IsAlive || LanePath.Flat(h.transform.position, Position) > level.range)
                    {
                        continue;
                    }

                    any = true;
                    // Special is truncated to a whole chip count. Pops counts only husks for which
                    // ChipHelmet returns true.
                    var chips = (int)level.special;
                    if (h.ChipHelmet(chips, false, 1))
                    {
                        Pops++;
                    }

                    // Every husk in range is struck in the same pass, with the direction pointing
                    // outward from the tower.
                    Strike(h.Husk.Bot.Target, level.damage * dmgMul, h.transform.position - Position, Def.id);
                }

                foreach (var boss in _mode.Bosses)
                {
                    if (boss == null || !boss.IsAlive ||
                        LanePath.Flat(boss.transform.position, Position) > level.range)
                    {
                        continue;
                    }

                    any = true;
                    Strike(boss.Target, level.damage * dmgMul, boss.transform.position - Position, Def.id);
                }

                // If nothing was in range, the cooldown stays at or below 0, so the wave fires the
                // moment something enters.
                if (!any)
                {
                    return;
                }

                _cooldown = level.interval;
                DefenseWorld.Play("fire_shatter", Position, 0.7f);
                if (DefenseWorld.Fx != null)
                {
                    DefenseWorld.Fx.Telegraphs.Ring(Position, level.range, Def.color, 0.35f);
                }

                DefenseWorld.Flash(Position + Vector3.up * 1.5f, Def.color, 3f, level.range, 0.25f);
                return;
            }

            // Mortars also skip anything inside the minimum range; aim and husk describe the
            // chosen target.
            var target = PickTarget(level, out var aim, out var husk);
            if (target == null)
            {
                return;
            }

            // Aiming runs every frame a target exists, including during cooldown, so the turret
            // keeps tracking between shots.
            Aim(aim, dt);
            if (_cooldown > 0f)
            {
                return;
            }

            _cooldown = level.interval;
            var muzzle = _muzzle != null ? _muzzle.position : Position + Vector3.up * 1.4f;

            if (Def.id == "mortar")
            {
                // Lead the shell by the husk's velocity over the flight time.
                var point = aim;
                // Example: a husk moving at 2 units per second with a mortarFlight of 1.5 gets a
                // shell aimed 3 units ahead.
                if (husk != null && husk.Husk.Agent != null && husk.Husk.Agent.enabled)
                {
                    point += husk.Husk.Agent.velocity * _s.mortarFlight;
                }

                // The height comes from the target's transform rather than the aim point, so the
                // shell lands on the ground at its feet.
                point.y = target.transform.position.y;
                FireShell(muzzle, point, now);
                DefenseWorld.Play("fire_mortar", Position, 0.8f);
                return;
            }

            // From level 3 the marksman takes a lethal head shot at a husk
            // without a helmet; brutes and bosses are exempt.
            var headShot = Def.id == "marksman" && Level >= 3 && husk != null
                && !husk.HasHelmet && husk.Kind != DefenseKind.Brute && husk.Kind != DefenseKind.Boss;
            // A head shot aims at the head if one exists and deals 1e6 damage. Otherwise the shot
            // uses the level's damage times the multiplier.
            var at = headShot && husk.Husk.Bot.Head != null ? husk.Husk.Bot.Head.position : aim;

            ShowTracer(muzzle, at, now);
            DefenseWorld.Play(Def.id == "marksman" ? "fire_marksman" : "fire_turret", Position, Def.id == "marksman" ? 0.7f : 0.35f);
            Strike(target,
                headShot ? 1e6f : level.damage * dmgMul,
                at - muzzle,
                Def.id,
                headShot);
        }

        private void TickFrost(TowerLevel l, float dt, float now, float dmgMul)
        {
            // The damage the field does ticks at its own rate, but each husk in it
            // is chilled every frame, and its chill stays shown a moment after.
            var damageTick = now >= _chillTick;
            // Damage ticks every 0.5 seconds. Slow is applied on every frame.
            if (damageTick)
            {
                _chillTick = now + 0.5f;
            }

            var inField = false;
            for (var i = _mode.Husks.Count - 1; i >= 0; i--)
            {
                if (i >= _mode.Husks.Count) continue;
                var h = _mode.Husks[i];
                if (!h.IsAlive || LanePath.Flat(h.transform.position, Position) > l.range)
                {
                    continue;
                }

                inField = true;
                // Slow keeps the larger of its current value and this tower's, so overlapping
                // fields never weaken it.
                h.Slow = Mathf.Max(h.Slow, l.special);
                h.SlowShownUntil = now + 0.2f;
                if (damageTick && l.damage > 0f)
                {
                    // Half damage every 0.5 seconds adds up to the level's damage per second.
                    Strike(h.Husk.Bot.Target, l.damage * 0.5f * dmgMul, Vector3.down, Def.id);
                }
            }

            foreach (var boss in _mode.Bosses)
            {
                if (boss == null || !boss.IsAlive || LanePath.Flat(boss.transform.position, Position) > l.range)
                {
                    continue;
                }

                inField = true;
                // Bosses get half the slow that husks get.
                _mode.SlowBoss(boss, l.special * 0.5f);
            }

            // The aura ring and sound play every 1.4 seconds, and only while something is inside
            // the field.
            if (inField && now >= _nextAuraFx && DefenseWorld.Fx != null)
            {
                _nextAuraFx = now + 1.4f;
                DefenseWorld.Fx.Telegraphs.Ring(Position, l.range,
                    new Color(0.5f, 0.9f, 1f, 0.6f), 0.6f);
                DefenseWorld.Play("fire_frost", Position, 0.4f);
            }
        }

        /// <summary>
        /// Picks the target furthest along the lane within range; a mortar skips
        /// anything inside its minimum range.
        /// </summary>
        private HeadPoper.Targets.Target PickTarget(TowerLevel l, out Vector3 aim, out DefenseHusk husk)
        {
            aim = default;
            husk = null;
            HeadPoper.Targets.Target best = null;
            // Starting at float.MinValue lets the first eligible husk win. Later candidates must
            // beat the best strictly, so on a tie a husk is kept over a boss.
            var bestProgress = float.MinValue;
            var mortar = Def.id == "mortar";

            foreach (var h in _mode.Husks)
            {
                if (!h.IsAlive)
                {
                    continue;
                }

                var d = LanePath.Flat(h.transform.position, Position);
                if (d > l.range || (mortar && d < _s.mortarMinRange))
                {
                    continue;
                }

                if (h.Progress <= bestProgress)
                {
                    continue;
                }

                bestProgress = h.Progress;
                best = h.Husk.Bot.Target;
                husk = h;
                // Aims at the bot's body when it has one, otherwise one unit above the husk's
                // position.
                aim = h.Husk.Bot.Body != null
                    ? h.Husk.Bot.Body.position
                    : h.transform.position + Vector3.up;
            }

            // Bosses compete on their own lane progress.
            foreach (var boss in _mode.Bosses)
            {
                if (boss == null || !boss.IsAlive)
                {
                    continue;
                }

                var d = LanePath.Flat(boss.transform.position, Position);
                if (d > l.range || (mortar && d < _s.mortarMinRange))
                {
                    continue;
                }

                var p = _mode.BossProgress(boss);
                if (p <= bestProgress)
                {
                    continue;
                }

                bestProgress = p;
                best = boss.Target;
                // Husk is cleared for a boss, so a chosen boss gets neither the mortar lead nor a
                // head shot.
                husk = null;
                aim = boss.transform.position + Vector3.up * 1.6f;
            }

            return best;
        }

        /// <summary>
        /// Turns the pivot toward the point and tilts the barrel; a mortar's
        /// barrel stays raised.
        /// </summary>
        private void Aim(Vector3 point, float dt)
        {
            if (_pivot != null)
            {
                var dir = point - _pivot.position;
                // Only the yaw is turned, and a point almost straight above or below the pivot
                // leaves it unchanged.
                dir.y = 0f;
                if (dir.sqrMagnitude > 0.0001f)
                {
                    // Turns at up to 540 degrees per second.
                    _pivot.rotation = Quaternion.RotateTowards(
                        _pivot.rotation, Quaternion.LookRotation(dir, Vector3.up), 540f * dt);
                }
            }

            if (_barrel != null && Def.id != "mortar")
            {
                var local = point - _barrel.position;
                var flat = new Vector2(local.x, local.z).magnitude;
                // Example: a point 1 unit up and 1 unit away gives atan2 = 45°, so the tilt is -45
                // and is clamped to -40.
                var tilt = -Mathf.Atan2(local.y, flat) * Mathf.Rad2Deg;
                _barrel.localRotation = Quaternion.Euler(Mathf.Clamp(tilt, -40f, 40f), 0f, 0f);
            }
            else if (_barrel != null)
            {
                // A mortar's barrel is held at a fixed -50 degrees and fires on an arc.
                _barrel.localRotation = Quaternion.Euler(-50f, 0f, 0f);
            }
        }

        // ---- fire ------------------------------------------------------------

        private void ShowTracer(Vector3 from, Vector3 to, float now)
        {
            _tracer.SetPosition(0, from);
            _tracer.SetPosition(1, to);
            _tracer.enabled = true;
            // The tracer and muzzle flash last 0.06 seconds; Update hides the tracer when that
            // time passes.
            _tracerUntil = now + 0.06f;
            DefenseWorld.Flash(from, Def.color, 2f, 3f, 0.06f);
        }

        private readonly System.Collections.Generic.List<Shell> _shells = new System.Collections.Generic.List<Shell>(4);

        /// <summary>Launches a shell on a visible arc.</summary>
        private void FireShell(Vector3 from, Vector3 to, float now)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Shells have no collider; damage comes only from Explode when the flight time ends.
            Destroy(go.GetComponent<Collider>());
            go.name = "Shell";
            go.transform.SetParent(transform, false);
            go.transform.localScale = Vector3.one * 0.3f;
            go.GetComponent<MeshRenderer>().sharedMaterial =
                DefenseWorld.Materials.GetEmissive(Def.color, 3f, 0.08f);
            go.transform.position = from;

            _shells.Add(new Shell { Body = go.transform, From = from, To = to, Start = now, Flight = _s.mortarFlight });

            // The landing zone is marked for the whole flight.
            if (DefenseWorld.Fx != null)
            {
                // The landing circle uses the same radius, special, that Explode uses for husks.
                DefenseWorld.Fx.Telegraphs.Circle(to, Stats.special,
                    new Color(1f, 0.4f, 0.2f, 0.6f), _s.mortarFlight);
            }
        }

        private void TickShells(float now)
        {
            for (var i = _shells.Count - 1; i >= 0; i--)
            {
                var s = _shells[i];
                // Example: 0.75 seconds into a 1.5-second flight gives t = 0.5.
                var t = (now - s.Start) / s.Flight;

                // A shell whose body is gone is dropped.
                if (s.Body == null)
                {
                    _shells.RemoveAt(i);
                    continue;
                }

                if (t < 1f)
                {
                    var p = Vector3.Lerp(s.From, s.To, t);
                    // Adds a sine arc on top of the straight line between the ends, peaking 6
                    // units high at t = 0.5.
                    p.y += Mathf.Sin(t * Mathf.PI) * 6f;
                    s.Body.position = p;
                    continue;
                }

                // The shell is removed before Explode runs, so it explodes only once.
                Destroy(s.Body.gameObject);
                var at = s.To;
                _shells.RemoveAt(i);
                Explode(at);
            }
        }

        private void Explode(Vector3 at)
        {
            var level = Stats;
            DefenseWorld.Play("mortar_impact", at, 0.9f);
            DefenseWorld.Burst(BossFxKind.Fire, at + Vector3.up * 0.3f, 18,
                new Color(1f, 0.55f, 0.2f), level.special * 0.5f);
            DefenseWorld.Burst(BossFxKind.Dust, at + Vector3.up * 0.2f, 14,
                new Color(0.5f, 0.45f, 0.4f), level.special * 0.6f);
            DefenseWorld.Flash(at + Vector3.up, new Color(1f, 0.6f, 0.3f), 5f, 8f, 0.2f);

            // Effects always play, but damage is dealt only while the mode is simulating.
            if (_mode == null || !_mode.Simulating)
            {
                return;
            }

            var dmg = level.damage * _s.towerDamageMultiplier;
            for (var i = _mode.Husks.Count - 1; i >= 0; i--)
            {
                var h = _mode.Husks[i];
                // Husks within special of the impact are hit. Bosses get one extra unit of reach.
                if (h.IsAlive && LanePath.Flat(h.transform.position, at) <= level.special)
                {
                    Strike(h.Husk.Bot.Target, dmg, h.transform.position - at, Def.id);
                }
            }

            foreach (var boss in _mode.Bosses)
            {
                if (boss != null && boss.IsAlive
                    && LanePath.Flat(boss.transform.position, at) <= level.special + 1f)
                {
                    Strike(boss.Target, dmg, boss.transform.position - at, Def.id);
                }
            }
        }

        /// <summary>
        /// Held by value in _shells; TickShells changes only the body's transform through Body, so
        /// no copy needs to be written back.
        /// </summary>
        private struct Shell
        {
            public Transform Body;
            public Vector3 From;
            public Vector3 To;
            public float Start;
            public float Flight;
        }
    }
}
