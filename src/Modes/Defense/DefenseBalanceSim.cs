/*
 * Runs a headless fixed-step simulation of the defense mode so that play strategies can be
 * compared in one text report. RunAll runs four fixed configurations on the same seed and joins
 * each Result's one-line summary. Run simulates one configuration wave by wave. Before each wave,
 * an AI spends scrap on towers when towers are enabled. The wave's enemies are then shuffled,
 * released and moved each tick, and frost slows, raiders, towers, mortar shells and a scripted
 * shooter act on them. Run's local functions share its captured scrap, time and combo state. All
 * income passes through Earn, and every kill passes through Kill.
 */
using System;
using System.Collections.Generic;
using HeadPoper.Core.Arena;
using UnityEngine;

namespace HeadPoper.Modes.Defense
{
    /// <summary>
    /// Scripted balance runs for the defense mode: the success gate is that shooting without towers is weak
    /// but not useless, while towers plus shooting reach 20 comfortably.
    ///
    /// In the sim, Kill is the one bounty path used by player shots, tower damage and boss
    /// death, so each kill pays its bounty exactly once.
    /// </summary>
    public static class DefenseBalanceSim
    {
        /// <summary>
        /// Fixed tick length in seconds. Movement, cooldowns, release timing and frost chill damage
        /// all advance by this step, so 20 ticks make one simulated second.
        /// </summary>
        const float Dt = 0.05f;

        /// <summary>The gate. Returns a readable report; cheap enough to call from a test.</summary>
        public static string RunAll(string arena, DefenseLayout layout, int seed = 7)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Defense balance simulation, arena {arena}, seed {seed}. Target: shooting only fails at wave 6-8; towers + shooting reach 20+.");
            // Every perk id, used only by the last run to show the ceiling with the full meta
            // unlocked.
            var allPerks = new[]
            {
                "unlock_mortar", "unlock_marksman", "scrap_1", "scrap_2",
                "dmg_1", "dmg_2", "upg_1", "base_1", "base_2", "pop_1", "sell_1", "boost_1"
            };
            // Each Run builds its own Random from the same seed, so differences between these four
            // lines come from the strategy flags and perks, not from different random draws.
            var results = new[]
            {
                Run("shooting only", layout, null, towers: false, shoot: true, seed),
                Run("towers only (no meta)", layout, null, towers: true, shoot: false, seed),
                Run("towers + shooting (no meta)", layout, null, towers: true, shoot: true, seed),
                Run("towers + shooting (all perks)", layout, allPerks, towers: true, shoot: true, seed)
            };
            foreach (var result in results)
                sb.AppendLine(result.Line);
            return sb.ToString();
        }

        /// <param name="perks">DefenseMeta.All perks taken in game-order; null = no perks.</param>
        /// <param name="towers">true = the AI builds on free pads and upgrades while it can afford.</param>
        /// <param name="shoot">true = the modelled player shoots.</param>
        public static Result Run(string name, DefenseLayout layout, ICollection<string> perks, bool towers, bool shoot, int seed, int maxWave = 40)
        {
            // Each run gets its own settings from the perk list and its own seeded Random, so a
            // given name, layout, perk set, flags and seed repeat the same result.
            var s = DefenseSettings.WithPerks(perks);
            var rand = new System.Random(seed);
            var result = new Result { name = name };
            var husks = new List<Husk>();
            var built = new List<Tower>();
            var shells = new List<Shell>();
            var plan = new List<DefenseKind>();
            var model = new PlayerModel();

            var lanes = layout.lanes;
            // Lane lengths are cached once per run; a husk leaks when its distance along its lane
            // reaches this value.
            var pathLength = new float[lanes.Count];
            for (var i = 0; i < lanes.Count; i++)
                pathLength[i] = LanePath.Length(lanes[i]);
            // A pad is marked taken when a tower is built on it and free again when raiders
            // destroy that tower.
            var padFree = new bool[layout.pads.Count];
            for (var i = 0; i < padFree.Length; i++)
                padFree[i] = true;
            // Pad indexes best-first by road score; the AI always builds on the first free pad in
            // this order.
            var padOrder = PadOrder(layout, s);

            // The AI's build order, cycled so scrap goes wide before it goes deep.
            var buildPlan = new[] { "turret", "shatter", "frost", "turret", "mortar", "turret", "marksman", "shatter", "frost", "mortar" };
            // Index into buildPlan that advances only when a tower is built, so upgrades never
            // skip a plan entry.
            var planIndex = 0;

            int scrap = s.startScrap;
            float health = s.baseHealth;
            float cooldown = 0f;
            // Rounds left before the scripted player reloads; cooldown is the time until the next
            // shot.
            int magazine = model.mag;
            int combo = 0;
            // Starts far in the past so that the player's first kill normally begins a streak at
            // combo 0.
            float lastKill = -10f;
            float time = 0f;

            // All scrap income goes through here, so result.scrapEarned counts total income while
            // scrap is what is left to spend.
            void Earn(int amount)
            {
                scrap += amount;
                result.scrapEarned += amount;
            }

            // A husk's world position is derived from its lane and its distance s along that lane.
            Vector3 Pos(Husk husk) => LanePath.At(lanes[husk.lane], husk.s);

            // Marks the husk dead and pays its bounty; the head flag and the combo only apply when
            // byPlayer is set, so tower kills pay the plain bounty.
            void Kill(Husk husk, bool byPlayer, bool head)
            {
                husk.alive = false;
                var bounty = s.enemies[husk.kind].bounty;
                if (byPlayer)
                {
                    if (head) bounty = Mathf.RoundToInt(bounty * s.headshotBountyMultiplier);
                    // Example: with comboWindow 1, kills at 4.0 s and 4.6 s give the second kill
                    // combo 1, while a gap longer than the window resets combo to 0, so the first
                    // kill of a streak earns no combo bonus.
                    combo = time - lastKill <= s.comboWindow ? combo + 1 : 0;
                    lastKill = time;
                    // Combo bonus is combo times comboStep, clamped to comboCap; for example,
                    // combo 3 with step 2 and cap 5 adds 5, not 6.
                    bounty += Mathf.Min(s.comboCap, combo * s.comboStep);

                    // Player kills boost the towers near the kill.
                    var killedAt = Pos(husk);
                    // Each live tower within boostRadius of the kill gets its boost window
                    // extended to boostSeconds from now.
                    foreach (var tower in built)
                        if (tower.alive && LanePath.Flat(tower.pos, killedAt) <= s.boostRadius)
                            tower.boostUntil = time + s.boostSeconds;
                }
                Earn(bounty);
            }

            // Player hits use the enemy's body multiplier, tower hits the tower damage multiplier.
            void Body(Husk husk, float dmg, bool byPlayer)
            {
                // Dead husks take no further damage, so overlapping splash or chill can't trigger
                // a second Kill.
                if (!husk.alive) return;
                dmg *= byPlayer ? s.enemies[husk.kind].playerBodyMultiplier : s.towerDamageMultiplier;
                husk.hp -= dmg;
                // A husk dies when hp reaches exactly 0 or below.
                if (husk.hp <= 0f) Kill(husk, byPlayer, head: false);
            }

            void Helmet(Husk husk, int hits, bool byPlayer)
            {
                // Returns early once the helmet is gone, so the pop bounty is paid only on the hit
                // that takes the helmet from positive to 0.
                if (!husk.alive || husk.helmet <= 0) return;
                husk.helmet = Math.Max(0, husk.helmet - hits);
                if (husk.helmet == 0)
                    Earn(byPlayer ? s.helmetPopBounty : s.towerHelmetPopBounty);
            }

            // The AI manager. It builds the next unlocked tower of the plan on the best-ranked
            // open pad when it can afford it, otherwise upgrades its weakest tower:
            //   - from wave 6, with 6 towers up, it holds new builds while a level 1 tower remains
            //     and upgrades weakest-first instead;
            //   - when it can neither upgrade nor hold, it still builds if a pad and scrap allow.
            void SpendTowers(int wave)
            {
                // At most 40 build or upgrade actions per call, which bounds the loop even when
                // scrap is plentiful.
                for (var guard = 0; guard < 40; guard++)
                {
                    TowerDef candidate = null;
                    // Walks the plan cyclically from planIndex and takes the first unlocked tower;
                    // candidate stays null when none of them are unlocked.
                    for (var k = 0; k < buildPlan.Length && candidate == null; k++)
                    {
                        var def = s.Tower(buildPlan[(planIndex + k) % buildPlan.Length]);
                        if (s.IsTowerUnlocked(def)) candidate = def;
                    }
                    var open = -1;
                    for (var k = 0; k < padOrder.Length; k++)
                        if (padFree[padOrder[k]]) { open = padOrder[k]; break; }
                    // With no candidate the cost is int.MaxValue, so both build paths fail their
                    // scrap check and candidate is never dereferenced while null.
                    var buildCost = candidate != null ? s.BuildCost(candidate, false) : int.MaxValue;
                    Tower weakest = null;
                    var weakestCost = int.MaxValue;
                    foreach (var tower in built)
                        if (tower.alive)
                        {
                            // A negative upgrade cost means the tower has no further level, so it
                            // is left out of the weakest search.
                            var cost = s.UpgradeCost(tower.def, tower.level);
                            if (cost < 0) continue;
                            // Weakest means lowest level, and among equal levels the cheaper
                            // upgrade.
                            if (weakest == null || tower.level < weakest.level || (tower.level == weakest.level && cost < weakestCost))
                            { weakest = tower; weakestCost = cost; }
                        }
                    // Example: in wave 6 with 6 towers built and a level 1 tower still upgradable,
                    // holding is true and the first branch is skipped.
                    var holding = built.Count >= 6 && weakest != null && weakest.level == 1 && wave >= 6;
                    // Preferred path: build the candidate on the best open pad when not holding
                    // and affordable.
                    if (open >= 0 && !holding && scrap >= buildCost)
                    {
                        scrap -= buildCost;
                        padFree[open] = false;
                        var first = candidate.levels[0];
                        built.Add(new Tower
                        {
                            def = candidate, level = 1, pad = open,
                            pos = layout.pads[open].position, health = first.health, spent = buildCost
                        });
                        planIndex = (planIndex + 1) % buildPlan.Length;
                        result.towersBuilt++;
                        continue;
                    }
                    // Otherwise upgrade the weakest tower if its next level is affordable.
                    if (weakest != null && scrap >= weakestCost)
                    {
                        scrap -= weakestCost;
                        weakest.level++;
                        weakest.spent += weakestCost;
                        // Health resets to the new level's base plus 100 per level above 1; for
                        // example, reaching level 3 gives levels[2].health + 200.
                        weakest.health = weakest.def.levels[weakest.level - 1].health + 100f * (weakest.level - 1);
                        result.upgrades++;
                        continue;
                    }
                    // Reached only when neither of the branches above ran; if a pad is open and
                    // the build is affordable, holding must have blocked the build while the
                    // weakest upgrade was unaffordable, so the AI builds anyway rather than bank
                    // the scrap.
                    if (open < 0 || scrap < buildCost) break;
                    scrap -= buildCost;
                    padFree[open] = false;
                    built.Add(new Tower
                    {
                        def = candidate, level = 1, pad = open,
                        pos = layout.pads[open].position, health = candidate.levels[0].health, spent = buildCost
                    });
                    planIndex = (planIndex + 1) % buildPlan.Length;
                    result.towersBuilt++;
                }
            }

            for (var wave = 1; wave <= maxWave; wave++)
            {
                // Set before the wave plays, so a run that falls in wave 9 reports reached 9 and
                // cleared 8.
                result.waveReached = wave;
                if (towers) SpendTowers(wave);
                Earn(s.readyBonusPerSecond * 8); // standing in build for a breather, like a player

                // Seeded shuffle of the release order, so runs reproduce.
                s.Composition(wave, plan);
                // Fisher–Yates shuffle driven by the run's seeded Random, so the order is random
                // but repeatable.
                for (var i = plan.Count - 1; i > 0; i--)
                {
                    var k = rand.Next(i + 1);
                    (plan[i], plan[k]) = (plan[k], plan[i]);
                }
                if (s.IsBossWave(wave))
                    plan.Insert(Math.Min(3, plan.Count), DefenseKind.Boss);
                var lanesOpen = 0;
                for (var lane = 0; lane < lanes.Count; lane++)
                    if (s.LaneOpen(lane, wave)) lanesOpen++;
                // Counts the open lanes and clamps to at least 1, so the lane modulo below never
                // divides by zero; husks use lane indexes 0 to lanesOpen − 1.
                lanesOpen = Math.Max(1, lanesOpen);

                husks.Clear();
                var releaseAt = 0;
                var nextRelease = 0f;
                // releaseClock restarts every wave for release timing and the wedge limit, while
                // time runs across the whole run for combos, boosts and shells.
                var releaseClock = 0f;
                while (true)
                {
                    time += Dt;
                    releaseClock += Dt;
                    // At most one husk is released per tick, and the first is released on the
                    // first tick of the wave.
                    if (releaseAt < plan.Count && releaseClock >= nextRelease)
                    {
                        var kind = plan[releaseAt];
                        var def = s.enemies[kind];
                        // Integer division makes the boss scaling stepwise; for example, with
                        // bossEvery 5, wave 5 gives depth 0 (×1 health) and wave 10 gives depth 1
                        // (×1.45).
                        var bossDepth = wave / Math.Max(1, s.bossEvery) - 1;
                        var hp = kind == DefenseKind.Boss
                            ? def.health * (1f + 0.45f * Math.Max(0, bossDepth))
                            : def.health * s.HealthScale(wave);
                        husks.Add(new Husk
                        {
                            kind = kind,
                            lane = releaseAt % lanesOpen,
                            hp = hp,
                            speed = def.speed * (kind == DefenseKind.Boss ? 1f : s.SpeedScale(wave)),
                            helmet = kind == DefenseKind.Boss ? 0 : s.HelmetFor(kind, wave)
                        });
                        releaseAt++;
                        // The next release is timed from the current release clock plus this
                        // wave's interval.
                        nextRelease = releaseClock + s.ReleaseInterval(wave);
                    }

                    foreach (var husk in husks)
                    {
                        if (!husk.alive) continue;
                        var at = Pos(husk);
                        // Slow and chill are recomputed from scratch each tick, so leaving frost
                        // range removes them at once.
                        husk.slow = 0f;
                        husk.chill = 0f;
                        foreach (var tower in built)
                        {
                            if (!tower.alive || tower.def.id != "frost") continue;
                            var level = tower.def.levels[tower.level - 1];
                            if (LanePath.Flat(tower.pos, at) > level.range) continue;
                            // The strongest frost in range wins; effects don't stack, and bosses
                            // take half the slow.
                            husk.slow = Mathf.Max(husk.slow, husk.kind == DefenseKind.Boss ? level.special * 0.5f : level.special);
                            husk.chill = Mathf.Max(husk.chill, level.damage);
                        }
                        // Chill is damage per second, applied per tick through the tower damage
                        // multiplier.
                        if (husk.chill > 0f) Body(husk, husk.chill * Dt, byPlayer: false);
                        if (!husk.alive) continue;

                        if (husk.kind == DefenseKind.Raider)
                        {
                            // A raider locks onto the first live tower within aggro range, in
                            // build order, and looks again if that tower dies.
                            if (husk.raid == null || !husk.raid.alive)
                            {
                                husk.raid = null;
                                foreach (var tower in built)
                                {
                                    if (!tower.alive) continue;
                                    if (LanePath.Flat(tower.pos, at) > s.raiderAggroRange) continue;
                                    husk.raid = tower;
                                    // The first hit waits for the time it would take to walk to
                                    // the tower at full speed.
                                    husk.raidCooldown = LanePath.Flat(tower.pos, at) / husk.speed;
                                    break;
                                }
                            }
                            if (husk.raid != null)
                            {
                                husk.raidCooldown -= Dt;
                                // While raiding, the husk doesn't move along its path, so it can't
                                // leak until its target is gone.
                                if (husk.raidCooldown > 0f) continue;
                                husk.raidCooldown = s.raiderInterval;
                                husk.raid.health -= s.raiderDamage;
                                if (husk.raid.health <= 0f)
                                {
                                    husk.raid.alive = false;
                                    // A destroyed tower frees its pad so the AI can build there
                                    // again.
                                    padFree[husk.raid.pad] = true;
                                }
                                continue;
                            }
                        }

                        // Distance advances at speed reduced by the slow fraction; for example,
                        // slow 0.4 moves at 60% speed.
                        husk.s += husk.speed * (1f - husk.slow) * Dt;
                        // Reaching the lane end removes the husk without bounty and takes its leak
                        // value off base health.
                        if (husk.s >= pathLength[husk.lane])
                        {
                            husk.alive = false;
                            health -= s.enemies[husk.kind].leak;
                            result.leaks++;
                        }
                    }
                    // Destroyed towers are dropped after the husk pass; raiders still pointing at
                    // them see alive false on the next tick and retarget.
                    built.RemoveAll(tower => !tower.alive);

                    // Base loss ends the run mid-wave, so wavesCleared keeps the previous wave.
                    if (health <= 0f) return result;

                    // Towers.
                    foreach (var tower in built)
                    {
                        // A boosted tower's cooldown runs boostRate times faster.
                        tower.cooldown -= Dt * (tower.boostUntil > time ? s.boostRate : 1f);
                        if (tower.cooldown > 0f) continue;
                        // Frost has no shot of its own; its effect is applied in the husk pass
                        // above.
                        if (tower.def.id == "frost") continue;
                        var level = tower.def.levels[tower.level - 1];

                        if (tower.def.id == "shatter")
                        {
                            // Shatter hits every live husk in range at once, cracking helmets by
                            // its special value and dealing body damage.
                            var hit = false;
                            foreach (var husk in husks)
                            {
                                if (!husk.alive) continue;
                                if (LanePath.Flat(tower.pos, Pos(husk)) > level.range) continue;
                                hit = true;
                                Helmet(husk, (int)level.special, byPlayer: false);
                                Body(husk, level.damage, byPlayer: false);
                            }
                            // The cooldown only starts when something was hit, so an idle shatter
                            // fires as soon as a husk enters range.
                            if (hit) tower.cooldown = level.interval;
                            continue;
                        }

                        // Turret, mortar and marksman all target the leader (furthest along).
                        Husk target = null;
                        foreach (var husk in husks)
                        {
                            if (!husk.alive) continue;
                            var d = LanePath.Flat(tower.pos, Pos(husk));
                            if (d > level.range) continue;
                            if (tower.def.id == "mortar" && d < s.mortarMinRange) continue;
                            // The leader is the husk with the greatest distance along its lane,
                            // compared across all lanes.
                            if (target == null || husk.s > target.s) target = husk;
                        }
                        if (target == null) continue;
                        // The cooldown starts only when a target was found.
                        tower.cooldown = level.interval;

                        if (tower.def.id == "mortar")
                        {
                            shells.Add(new Shell
                            {
                                at = time + s.mortarFlight,
                                point = LanePath.At(lanes[target.lane], target.s + target.speed * (1f - target.slow) * s.mortarFlight),
                                from = tower
                            });
                        }
                        else if (tower.def.id == "marksman" && tower.level >= 3 && target.helmet == 0
                                 && target.kind != DefenseKind.Brute && target.kind != DefenseKind.Boss)
                        {
                            // A marksman at level 3 or above executes any unhelmeted husk that
                            // isn't a brute or a boss; since byPlayer is false, head: true adds no
                            // headshot bounty.
                            Kill(target, byPlayer: false, head: true);
                        }
                        else
                        {
                            Body(target, level.damage, byPlayer: false);
                        }
                    }

                    // Shells land once their flight time is up.
                    for (var i = shells.Count - 1; i >= 0; i--)
                    {
                        // The list is walked backwards so RemoveAt doesn't shift shells not yet
                        // visited.
                        if (shells[i].at > time) continue;
                        var shell = shells[i];
                        shells.RemoveAt(i);
                        // Damage and radius come from the firing tower's level when the shell
                        // lands, so an upgrade during flight counts.
                        var level = shell.from.def.levels[shell.from.level - 1];
                        foreach (var husk in husks)
                        {
                            if (!husk.alive) continue;
                            // The level's special value is the splash radius around the landing
                            // point.
                            if (LanePath.Flat(shell.point, Pos(husk)) > level.special) continue;
                            Body(husk, level.damage, byPlayer: false);
                        }
                    }

                    // The scripted player fires once per shot cycle.
                    if (shoot)
                    {
                        cooldown -= Dt;
                        if (cooldown <= 0f)
                        {
                            // The player shoots the leader, skipping husks busy raiding a tower.
                            Husk target = null;
                            foreach (var husk in husks)
                            {
                                if (!husk.alive) continue;
                                // Husks busy raiding are skipped, so the player's fire goes to
                                // husks still walking.
                                if (husk.raid != null) continue;
                                if (target == null || husk.s > target.s) target = husk;
                            }
                            if (target != null)
                            {
                                // The shot cycle only restarts when there is a target, so the
                                // player fires on the first tick a target appears.
                                cooldown = model.shotTime;
                                var roll = rand.NextDouble();
                                var def = s.enemies[target.kind];
                                // One roll picks the outcome; with the default model, rolls below
                                // 0.55 are head hits, rolls below 0.88 are body hits, and the
                                // remaining 12% miss.
                                if (roll < model.head)
                                {
                                    if (target.helmet > 0) Helmet(target, 1, byPlayer: true);
                                    else if (target.kind == DefenseKind.Boss)
                                    {
                                        // Boss head hits deal a flat 115, and the headshot bounty
                                        // is paid only on the killing hit.
                                        target.hp -= 115f; // bounty on death
                                        if (target.hp <= 0f) Kill(target, byPlayer: true, head: true);
                                    }
                                    else if (def.headDamage > 0f)
                                    {
                                        target.hp -= def.headDamage;
                                        if (target.hp <= 0f) Kill(target, byPlayer: true, head: true);
                                    }
                                    else
                                        Kill(target, byPlayer: true, head: true);
                                }
                                else if (roll < model.head + model.body)
                                {
                                    Body(target, model.bodyDamage, byPlayer: true);
                                }
                                // miss: nothing
                                magazine--;
                                // Every shot uses a round, misses included; with defaults, twelve
                                // shots at 0.45 s are followed by a 1.3 s reload added to the
                                // cooldown.
                                if (magazine <= 0)
                                {
                                    magazine = model.mag;
                                    cooldown += model.reload;
                                }
                            }
                        }
                    }

                    // A wave clears only once every release has happened and no husk is still
                    // alive.
                    var cleared = releaseAt >= plan.Count;
                    if (cleared)
                    {
                        foreach (var husk in husks) if (husk.alive) { cleared = false; break; }
                    }
                    if (cleared) break;
                    // After 900 s of wave time the run is abandoned as stuck and returned without
                    // clearing the wave.
                    if (releaseClock > 900f) return result; // wedged
                }

                result.wavesCleared = wave;
                // The wave bonus is earned after clearing, so it is available to the next
                // SpendTowers call.
                Earn(s.WaveBonus(wave));
            }
            return result;
        }

        /// <summary>
        /// The scripted shooter: seconds per shot, head and body hit chances, with the rest
        /// missing, reload seconds, body damage and magazine size.
        /// </summary>
        public sealed class PlayerModel
        {
            public float shotTime = 0.45f;
            public float head = 0.55f;
            public float body = 0.33f;
            public float reload = 1.3f;
            public float bodyDamage = 25f;
            public int mag = 12;
        }

        public sealed class Result
        {
            public string name;
            public int waveReached;
            public int wavesCleared;
            public int towersBuilt;
            public int upgrades;
            public int leaks;
            public int scrapEarned;
            /// <summary>
            /// Fixed-width columns so the lines of the four runs align in the report.
            /// </summary>
            public string Line => $"{name,-26} reached wave {waveReached,2} (cleared {wavesCleared,2})  towers {towersBuilt,2}  upgrades {upgrades,2}  leaks {leaks,3}  scrap {scrapEarned}";
        }

        /// <summary>Road-score order: pads near the most lane length lead.</summary>
        static int[] PadOrder(DefenseLayout layout, DefenseSettings s)
        {
            // A pad scores one point per unit-spaced sample on any lane within 12 flat units, so
            // pads next to long stretches of road rank first.
            var score = new float[layout.pads.Count];
            var order = new int[layout.pads.Count];
            for (var i = 0; i < layout.pads.Count; i++)
            {
                order[i] = i;
                foreach (var lane in layout.lanes)
                {
                    var len = LanePath.Length(lane);
                    for (var t = 0f; t < len; t++)
                        if (LanePath.Flat(LanePath.At(lane, t), layout.pads[i].position) <= 12f)
                            score[i]++;
                }
            }
            // Sorts pad indexes by descending score; Array.Sort is not stable, so the order of
            // tied pads is not guaranteed.
            Array.Sort(order, (a, b) => score[b].CompareTo(score[a]));
            return order;
        }

        sealed class Husk
        {
            public DefenseKind kind;
            public int lane;
            /// <summary>
            /// Distance travelled along its lane, which is also how leaders are ranked.
            /// </summary>
            public float s;
            public float hp;
            public float speed;
            /// <summary>
            /// Fraction of speed removed by frost this tick, from 0 upward.
            /// </summary>
            public float slow;
            /// <summary>
            /// Frost damage per second taken this tick.
            /// </summary>
            public float chill;
            public int helmet;
            public bool alive = true;
            /// <summary>
            /// The tower this raider is attacking; null while it is walking.
            /// </summary>
            public Tower raid;
            public float raidCooldown;
        }

        sealed class Tower
        {
            public TowerDef def;
            public int level;
            public int pad;
            public Vector3 pos;
            public float cooldown;
            public float health;
            /// <summary>
            /// Simulation time until which this tower's cooldown runs at the boost rate.
            /// </summary>
            public float boostUntil;
            /// <summary>
            /// Total scrap put into the tower through its build and upgrades.
            /// </summary>
            public int spent;
            public bool alive = true;
        }

        struct Shell
        {
            /// <summary>
            /// Simulation time at which the shell lands.
            /// </summary>
            public float at;
            public Vector3 point;
            public Tower from;
        }
    }
}
