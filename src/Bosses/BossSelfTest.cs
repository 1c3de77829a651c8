/*
 * Runs a scripted check of every boss against the live game and writes a text report. Begin
 * subscribes to log, boss-decision, player-damage and boss-defeat events, then starts Run. Run
 * opens a waves session in each arena in turn and fights each roster boss there; the yard also
 * gets shots-to-kill tables and the yard and rooftop also get a boss-wave check. A boss-rush
 * challenge session follows. Each Check that fails adds a failure line, and the handlers feed
 * counters that Run reads; at the end the report is written to the given path and the application
 * quits with code 0 or 1.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using HeadPoper.Achievements;
using HeadPoper.Core;
using HeadPoper.Core.Flow;
using HeadPoper.Modes;
using HeadPoper.Modes.Challenges;
using HeadPoper.Modes.Waves;
using HeadPoper.Stats;
using HeadPoper.Targets;
using HeadPoper.Targets.Husks;
using HeadPoper.Weapons;
using UnityEngine;
using UnityEngine.AI;

namespace HeadPoper.Bosses
{
    /// <summary>
    /// Boss fights run against the live game, time-scaled ×3.
    /// Fights each boss in every arena, fires its kit, checks NavMesh pathing, escort-wave flow,
    /// boss-rush sequencing, and how many shots each base weapon/zone needs to kill it.
    /// Writes the report to the given path; exit code 1 on failures or console errors.
    /// </summary>
    public sealed class BossSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Report text, built up through the whole run and written to disk only once, at the end of
        /// Run.
        /// </summary>
        readonly StringBuilder _log = new StringBuilder();
        string _path;
        /// <summary>
        /// Counts error and exception log messages that get past the filters in OnLog. Only the
        /// first 30 are copied into the report, but all of them make the result FAIL.
        /// </summary>
        int _errors;
        /// <summary>
        /// Decision and defeat counts run across the whole session and are never reset, so the
        /// summary line shows totals.
        /// </summary>
        int _decisions;
        /// <summary>
        /// Reset at the start of each FightTest, so it holds only the damage dealt by the current
        /// boss.
        /// </summary>
        float _damageTaken;
        int _defeated;
        int _failures;
        /// <summary>
        /// Maps an ability id to how many times it started. FightTest clears it for each boss.
        /// </summary>
        readonly Dictionary<string, int> _abilityUses = new Dictionary<string, int>();

        /// <summary>
        /// Call once with a writable file path. OnDestroy removes the four handlers added here.
        /// </summary>
        public void Begin(string path)
        {
            _path = path;
            // At this target, the 240-frame wander interval in FightTest is about 4 s of real
            // time.
            Application.targetFrameRate = 60;
            Application.logMessageReceived += OnLog;
            BossEvents.Decision += OnDecision;
            GameEvents.PlayerDamaged += OnDamaged;
            GameEvents.BossDefeated += OnDefeated;
            StartCoroutine(Run());
        }

        void OnLog(string message, string stack, LogType type)
        {
            // Warnings and plain logs are ignored; only errors and exceptions count against the
            // run.
            if (type != LogType.Exception && type != LogType.Error) return;
            // Messages tagged with this component's own prefix, and resource-load messages with
            // this wording, are not counted.
            if (message.Contains("[BossSelfTest]")) return;
            if (message.Contains("could not be loaded from the resource file")) return;
            _errors++;
            // The stack trace is appended only for exceptions.
            if (_errors <= 30) _log.AppendLine("  !! " + type + ": " + message + (type == LogType.Exception ? "\n" + stack : string.Empty));
        }

        void OnDecision(BossAbilityEvent e)
        {
            _decisions++;
            // Every step counts as a decision. Only step 0, which begins an ability, counts as a use.
            if (e.Step != 0) return;
            _abilityUses.TryGetValue(e.AbilityId, out int n);
            _abilityUses[e.AbilityId] = n + 1;
        }

        void OnDamaged(float amount, Vector3 from) => _damageTaken += amount;
        void OnDefeated(BossKillInfo info) => _defeated++;

        /// <summary>
        /// A failed check records the failure and returns. The caller decides whether to stop with
        /// yield break.
        /// </summary>
        void Check(bool ok, string what)
        {
            if (ok) return;
            _failures++;
            _log.AppendLine("  FAIL " + what);
        }

        IEnumerator Run()
        {
            // Waits in real time, which timeScale does not affect.
            yield return new WaitForSecondsRealtime(1f);
            string[] arenas = { "yard", "rooftop", "alley", "courtyard", "depot" };
            foreach (var arena in arenas)
            {
                GameFlow.StartSession(new SessionRequest("waves", arena, null, null));
                float t0 = Time.realtimeSinceStartup;
                while ((GameFlow.State != FlowState.InGame || GameFlow.IsTransitioning) && Time.realtimeSinceStartup - t0 < 30f) yield return null;
                yield return new WaitForSecondsRealtime(0.5f);
                _log.AppendLine("== " + arena);
                // Yielding a nested IEnumerator makes Unity finish that coroutine before the loop
                // goes on.
                foreach (var def in BossRoster.All) yield return FightTest(def);
                if (arena == "yard") yield return KillMath();
                if (arena == "yard" || arena == "rooftop") yield return WaveTest();
            }
            yield return BossRushTest();

            // Summary of the run-wide totals gathered by the event handlers.
            _log.AppendLine($"decisions {_decisions}, defeated events {_defeated}, errors/exceptions {_errors}, failures {_failures}");
            var s = StatsService.Current;
            if (s != null)
            {
                foreach (var r in s.Data.bosses) _log.AppendLine($"stats {r.id}: met {r.encounters} kills {r.kills} flawless {r.flawless} precision {r.precisionOnly} fastest {r.fastest:0.0}s");
                var fastest = s.GetRecord("fastest_boss");
                _log.AppendLine("record fastest_boss: " + (fastest != null && fastest.set ? fastest.value.ToString("0.0") : "unset"));
            }
            var a = AchievementService.Current;
            if (a != null)
                foreach (var d in AchievementCatalog.All)
                    if (d.Category == AchievementCategory.Bosses || d.Id == "boss_pair")
                        _log.AppendLine($"achievement {d.Id}: {(a.IsEarned(d.Id) ? "EARNED" : "locked")} progress {a.ProgressOf(d):0.##}");
            // PASS needs zero check failures and zero counted errors. The same test sets the exit
            // code below.
            _log.AppendLine(_failures == 0 && _errors == 0 ? "RESULT: PASS" : "RESULT: FAIL");
            System.IO.File.WriteAllText(_path, _log.ToString());
            Debug.Log("[BossSelfTest] done");
            Application.Quit(_failures == 0 && _errors == 0 ? 0 : 1);
        }

        /// <summary>
        /// Null when no game context exists, which FightTest catches with its presence check.
        /// </summary>
        static Player.PlayerRig Rig => GameContext.Current == null ? null : GameContext.Current.Player;

        /// <summary>Spawn the boss, move the player around to test pathing, then force each ability once.</summary>
        IEnumerator FightTest(BossDefinition def)
        {
            var director = BossDirector.Current;
            var rig = Rig;
            Check(director != null && rig != null, "director/player present");
            if (director == null || rig == null) yield break;
            // Removes any boss left from the previous test so that this one starts alone.
            director.Clear();
            // The player must take damage here for the "landed damage" check to pass.
            rig.Health.Invulnerable = false;
            rig.Health.ResetHealth();
            _abilityUses.Clear();
            _damageTaken = 0f;
            Vector3 spawn = GameContext.Current.Arena.PlayerSpawnPosition;
            rig.Motor.Teleport(spawn);

            var boss = director.DebugSpawn(def.Id, null, true);
            Check(boss != null, def.Id + " spawned");
            if (boss == null) yield break;
            // Waits one frame so the new boss's agent is placed before the NavMesh check.
            yield return null;
            Check(boss.Agent.enabled && boss.Agent.isOnNavMesh, def.Id + " on NavMesh");

            // --- pathing: chase and count how often the route is partial -------------
            var bossStart = boss.transform.position;
            // Flat ignores height, so ramps and floors do not inflate these distances.
            float startDist = Flat(bossStart - spawn), closest = startDist;
            int partial = 0, samples = 0;
            // At 3× speed, the 30 s game-time window below lasts about 10 s of real time.
            Time.timeScale = 3f;
            float end = Time.time + 30f;
            int lap = 0;
            while (Time.time < end && boss != null && boss.IsAlive)
            {
                // Healing below half health keeps the player alive, and the damage taken is still
                // counted.
                if (rig.Health.Fraction < 0.5f) rig.Health.Heal(100f);
                // wander the player across the arena so the boss has to re-path
                if (Time.frameCount % 240 == 0)
                {
                    lap++;
                    // Each lap gives an offset within 3 m of spawn. For example, lap 1 gives about
                    // (2.97, 0, 0.80).
                    var off = new Vector3(Mathf.Sin(lap * 1.7f), 0f, Mathf.Cos(lap * 1.3f)) * 3f;
                    // The point is snapped to the NavMesh within 2 m. If no NavMesh point lies
                    // that close, the player is not moved.
                    if (boss.Agent.isOnNavMesh && NavMesh.SamplePosition(spawn + off, out var hit, 2f, NavMesh.AllAreas)) rig.Motor.Teleport(hit.position);
                }
                closest = Mathf.Min(closest, Flat(boss.transform.position - rig.transform.position));
                // Only frames where the agent has a path are sampled. Any status other than
                // PathComplete counts as partial.
                if (boss.Agent.enabled && boss.Agent.hasPath) { samples++; if (boss.Agent.pathStatus != NavMeshPathStatus.PathComplete) partial++; }
                yield return null;
            }
            // Restored before the forced abilities, so those run and time out at normal speed.
            Time.timeScale = 1f;
            var usesLine = new StringBuilder();
            foreach (var kv in _abilityUses) usesLine.Append(kv.Key).Append('x').Append(kv.Value).Append(' ');
            _log.AppendLine($"  {def.Id}: start {startDist:0.0} m, closest {closest:0.0} m, partial paths {partial}/{samples}, abilities [{usesLine}], player damage {_damageTaken:0}");
            // The dictionary is keyed by ability id, so this needs two distinct abilities, not two
            // uses of one.
            Check(_abilityUses.Count >= 2, def.Id + " used 2+ abilities in 30 s");
            Check(_damageTaken > 0f, def.Id + " landed damage");

            // --- force each ability (by id), let it run to completion ----------
            rig.Motor.Teleport(spawn);
            // The boss != null test also uses Unity's destroyed-object check, which stops the loop
            // if the boss is gone.
            for (int i = 0; i < def.Abilities.Count && boss != null; i++)
            {
                if (rig.Health.Fraction < 0.5f) rig.Health.Heal(100f);
                bool ok = boss.Brain.ForceAbility(def.Abilities[i].id);
                float t = 0f;
                // Waits until the brain reports no current ability, up to 10 s of scaled time. A
                // wait of 10 s or more is treated as a timeout.
                while (boss.Brain.CurrentAbility != null && t < 10f) { t += Time.deltaTime; yield return null; }
                // Fails when ForceAbility refused the id or when the ability timed out.
                Check(ok && t < 10f, $"{def.Id}.{def.Abilities[i].id} ran to completion ({t:0.0}s)");
            }
            director.Clear();
            yield return null;
        }

        /// <summary>Shots to kill each boss with every base weapon (headshots and body hits), using the real damage & pellet math.</summary>
        IEnumerator KillMath()
        {
            var director = BossDirector.Current;
            string[] weapons = { "pistol", "rifle", "smg", "burst", "sniper", "shotgun", "revolver" };
            // Keeps the player alive while the shots are counted. Vulnerability is restored after
            // the loop.
            Rig.Health.Invulnerable = true;
            foreach (var def in BossRoster.All)
            {
                var line = new StringBuilder("  shots to kill " + def.Id + " (" + def.MaxHealth + " HP):");
                foreach (var w in weapons)
                {
                    if (!WeaponRegistry.TryGet(w, out var wd)) continue;
                    // Each Count spawns a fresh boss, so the headshot and body counts start from
                    // full health.
                    int head = Count(director, def, wd, true), body = Count(director, def, wd, false);
                    line.Append($" {w} {head}H/{body}B");
                    yield return null;
                }
                _log.AppendLine(line.ToString());
            }
            Rig.Health.Invulnerable = false;
        }

        /// <summary>
        /// Returns the number of hits needed to kill a new spawn. Returns -1 if spawning fails, and
        /// the count stops at 2000.
        /// </summary>
        int Count(BossDirector director, BossDefinition def, WeaponDefinition wd, bool head)
        {
            director.Clear();
            var boss = director.DebugSpawn(def.Id, null, true);
            if (boss == null) return -1;
            // Frozen so that the boss does not act during the count.
            boss.Brain.Frozen = true;
            var hb = head ? boss.Rig.Head.GetComponent<Hitbox>() : boss.Bot.Body.GetComponent<Hitbox>();
            // Weapons with more than one pellet are counted as 5 hits per shot. For example, 12
            // damage per pellet gives 60 per shot.
            int pellets = wd.PelletCount > 1 ? 5 : 1; // ~5 pellets connecting in-cone at this range
            int shots = 0;
            // The 2000 cap ends the loop if a hit deals no damage.
            while (boss.IsAlive && shots < 2000)
            {
                shots++;
                float dmg = wd.DamageFor(hb.Zone, hb.DamageMultiplier);
                hb.ReceiveHit(hb.transform.position, Vector3.back, Vector3.forward, float.IsInfinity(dmg) ? dmg : dmg * pellets, new DamageSource(wd.id, shots, 1));
            }
            // Clears the boss so the next Count starts with an empty director.
            director.Clear();
            return shots;
        }

        /// <summary>A boss wave: boss-first intro, escort held back, boss released after the intro, calm when both are gone.</summary>
        IEnumerator WaveTest()
        {
            var mode = ModeManager.Current;
            var waves = mode != null ? mode.CurrentMode as WavesMode : null;
            Check(waves != null, "waves mode active");
            if (waves == null) yield break;
            var rig = Rig;
            // Resets the mode before the start settings are changed, so they apply to the new run.
            mode.Restart();
            yield return null;
            // Starting at wave 5 makes the first wave fought the one expected to be a boss wave.
            // The short delay makes fighting start sooner.
            waves.Settings.startWave = 5;
            waves.Settings.firstWaveDelay = 0.5f;
            int cleared = 0;
            // The local handler records the last cleared wave number and is unsubscribed after the
            // loop.
            void OnCleared(int w) => cleared = w;
            GameEvents.WaveCleared += OnCleared;
            waves.StartRun();
            rig.Health.Invulnerable = true;                      // keep the test player (and so the run) alive
            float t0 = Time.time;
            while (waves.Phase != WavePhase.Fighting && Time.time - t0 < 5f) yield return null;
            Check(waves.IsBossWave && waves.Wave == 5, $"wave 5 is a boss wave (wave {waves.Wave}, boss {waves.IsBossWave})");
            var director = BossDirector.Current;
            Check(director.IntroActive, "intro playing");
            // Samples the escort release count when fighting begins; the intro check below
            // compares this sample against zero.
            int escortAtIntro = waves.Released;
            while (director.IntroActive && Time.time - t0 < 10f) yield return null;
            Check(escortAtIntro == 0, "escort held during the intro");
            var boss = director.Bosses.Count > 0 ? director.Bosses[0] : null;
            Check(boss != null && !boss.Invulnerable, "boss active after intro");
            _log.AppendLine($"  wave test: boss {boss?.Definition.Id}, escort {waves.WaveTotal}");
            yield return new WaitForSeconds(3f);

            // --- each tick: headshot the boss and kill the escort --------------------
            int husksKilled = 0;
            float end = Time.time + 90f;
            // Ends when the wave leaves Fighting or after 90 s of game time, whichever comes
            // first.
            while (waves.Phase == WavePhase.Fighting && Time.time < end)
            {
                // Infinite damage to the head hitbox kills the boss on the first hit that lands.
                if (boss != null && boss.IsAlive) boss.Rig.Head.GetComponent<Hitbox>().ReceiveHit(boss.Rig.Head.GetComponent<Hitbox>().transform.position, Vector3.back, Vector3.forward, float.PositiveInfinity, new DamageSource("rifle", 9000 + husksKilled, 1));
                foreach (var husk in waves.Husks.ActiveHusks)
                    if (husk != null && husk.Bot.Target.IsAlive) { husk.Bot.Target.Die(true); husksKilled++; }
                yield return new WaitForSeconds(0.2f);
            }
            GameEvents.WaveCleared -= OnCleared;
            // The cleared wave must be 5, the wave this run started on.
            Check(cleared == 5, $"boss wave cleared (cleared {cleared}, phase {waves.Phase}, husks killed {husksKilled})");
            // Passes if timeScale is back to 1 or the mode is paused.
            Check(Time.timeScale == 1f || mode.IsPaused, "time scale restored");
            rig.Health.Invulnerable = false;
            // Restarts the mode so later tests do not begin inside the boss-wave run.
            mode.Restart();                                      // back to a clean wave 1
            yield return null;
        }

        IEnumerator BossRushTest()
        {
            // Opens a challenge session on the yard arena with this challenge id.
            GameFlow.StartSession(new SessionRequest("challenge", "yard", null, "c24_boss_rush"));
            float t0 = Time.realtimeSinceStartup;
            while ((GameFlow.State != FlowState.InGame || GameFlow.IsTransitioning) && Time.realtimeSinceStartup - t0 < 30f) yield return null;
            yield return new WaitForSecondsRealtime(0.5f);
            var ch = ModeManager.Current != null ? ModeManager.Current.CurrentMode as ChallengeMode : null;
            Check(ch != null && ch.Definition != null && ch.Definition.id == "c24_boss_rush", "boss rush challenge entered");
            var w = ch != null ? ch.Waves : null;
            Check(w != null && w.Bosses != null, "boss rush has a boss director");
            // A null Waves also covers a missing challenge mode, since w is set to null when ch is
            // null.
            if (w == null) yield break;
            w.StartRun();
            float s = Time.time;
            while (w.Phase != WavePhase.Fighting && Time.time - s < 8f) yield return null;
            Check(w.IsBossWave && w.Wave == 1, $"boss rush wave 1 is a boss wave (wave {w.Wave}, boss {w.IsBossWave})");
            var director = BossDirector.Current;
            string first = director != null && director.Bosses.Count > 0 ? director.Bosses[0].Definition.Id : "none";
            Check(first == "bloater", "boss rush opens with the Bloater (" + first + ")");
            // The escort count is only logged; no check depends on it.
            _log.AppendLine("== boss rush: wave " + w.Wave + " boss " + first + " escort " + w.WaveTotal);
        }

        /// <summary>
        /// Horizontal distance. For example, (3, 10, 4) gives 5.
        /// </summary>
        static float Flat(Vector3 d)
        {
            d.y = 0f;
            return d.magnitude;
        }

        /// <summary>
        /// Unsubscribes the handlers added in Begin so that events raised after destruction do not
        /// reach this component.
        /// </summary>
        void OnDestroy()
        {
            Application.logMessageReceived -= OnLog;
            BossEvents.Decision -= OnDecision;
            GameEvents.PlayerDamaged -= OnDamaged;
            GameEvents.BossDefeated -= OnDefeated;
        }
    }
}
