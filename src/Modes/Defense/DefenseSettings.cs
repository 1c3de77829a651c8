/*
 * Holds the tuning for the defense mode: enemy stats per kind, tower level tables, economy values
 * and per-wave formulas, plus the perk tree. A DefenseSettings is made either with defaults or
 * through WithPerks, which adjusts economy and damage fields and stores the owned perk ids so that
 * locked towers can be checked. Wave setup asks it for the enemy mix through Composition and for
 * helmet hits through HelmetFor; prices come from BuildCost and UpgradeCost. DefensePerks lists
 * the perks, each of which may name a prerequisite, and turns the results of a run into cores.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HeadPoper.Modes.Defense
{
    public sealed class DefenseEnemyDef
    {
        public DefenseKind kind;
        public float health, speed;
        public int bounty, leak;
        public float headDamage;
        public int helmetBonus = -1;          // extra helmet hits on top of the wave's base; -1 = no helmet
        public float playerBodyMultiplier = 1f;

        public DefenseEnemyDef() { }
    }

    /// <summary>
    /// One row of a tower's level table. The special field holds a tower-specific value and is 0
    /// unless L is given one.
    /// </summary>
    public sealed class TowerLevel
    {
        public int cost;
        public float range, interval, damage, special;
        public float health = 300f;

        public TowerLevel() { }
    }

    public sealed class TowerDef
    {
        public string id, name, blurb;
        public int key;
        public TowerLevel[] levels;
        public Color color;
        /// <summary>
        /// A null unlockPerk means the tower can be built without any perk; otherwise that perk id
        /// must be in Unlocked.
        /// </summary>
        public string unlockPerk;

        public TowerDef() { }
    }

    public sealed class DefenseSettings
    {
        public float buildSeconds = 20f;
        public float firstBuildSeconds = 30f;
        public int startScrap = 350;
        public int readyBonusPerSecond = 3;
        public float combatBuildSurcharge = 0.25f;
        public float sellRefund = 0.6f, repairFraction = 0.4f;
        public float headshotBountyMultiplier = 1.5f;
        public int helmetPopBounty = 6, towerHelmetPopBounty = 2;
        public float comboWindow = 2f;
        public int comboStep = 2, comboCap = 12;
        public int baseHealth = 100;

        public float boostRadius = 6f, boostSeconds = 4f, boostRate = 1.5f;
        public float playerRegenPerWave = 35f;
        public int bossEvery = 10;

        /// <summary>
        /// readonly only fixes the reference, so entries can still be changed. Each DefenseSettings
        /// instance gets its own dictionary.
        /// </summary>
        public readonly Dictionary<DefenseKind, DefenseEnemyDef> enemies = new Dictionary<DefenseKind, DefenseEnemyDef>
        {
            { DefenseKind.Walker, new DefenseEnemyDef { kind = DefenseKind.Walker, health = 100, speed = 1.9f, bounty = 8, leak = 6 } },
            { DefenseKind.Runner, new DefenseEnemyDef { kind = DefenseKind.Runner, health = 70, speed = 3.8f, bounty = 9, leak = 5 } },
            { DefenseKind.Capped, new DefenseEnemyDef { kind = DefenseKind.Capped, health = 100, speed = 1.8f, bounty = 11, leak = 7, helmetBonus = 0 } },
            { DefenseKind.Brute, new DefenseEnemyDef { kind = DefenseKind.Brute, health = 450, speed = 1.4f, bounty = 30, leak = 20, helmetBonus = 2, playerBodyMultiplier = 0.25f, headDamage = 70f } },
            { DefenseKind.Raider, new DefenseEnemyDef { kind = DefenseKind.Raider, health = 140, speed = 3.0f, bounty = 16, leak = 7 } },
            { DefenseKind.Boss, new DefenseEnemyDef { kind = DefenseKind.Boss, health = 3000, speed = 1.5f, bounty = 250, leak = 60 } },
        };
        public float raiderAggroRange = 9f, raiderDamage = 12f, raiderInterval = 1f;

        public const string Turret = "turret";
        public const string Shatter = "shatter";
        public const string Frost = "frost";
        public const string Mortar = "mortar";
        public const string Marksman = "marksman";

        /// <summary>
        /// Wave 1 pays 48 and wave 10 pays 120.
        /// </summary>
        public int WaveBonus(int wave) => 40 + 8 * wave;
        /// <summary>
        /// Health rises by 7% for each wave after the first, so wave 11 is 1.7 times the base.
        /// </summary>
        public float HealthScale(int wave) => 1f + 0.07f * (wave - 1);
        /// <summary>
        /// Speed rises by 1.2% per wave and reaches the 1.25 cap from wave 22 on.
        /// </summary>
        public float SpeedScale(int wave) => Mathf.Min(1.25f, 1f + 0.012f * (wave - 1));
        /// <summary>
        /// This uses integer division: waves 1 to 3 give 2 hits, waves 4 to 6 give 3, and wave 7
        /// gives 4.
        /// </summary>
        public int HelmetHits(int wave) => 2 + Mathf.Max(0, wave - 1) / 3;
        /// <summary>
        /// A bossEvery of 0 or less turns boss waves off. With the default of 10, waves 10, 20 and
        /// so on are boss waves.
        /// </summary>
        public bool IsBossWave(int wave) => bossEvery > 0 && wave % bossEvery == 0;
        /// <summary>
        /// Mathf.RoundToInt rounds halves to the even number, so wave 1 (8.5) gives 8, wave 3
        /// (13.5) gives 14, and wave 2 gives 11.
        /// </summary>
        public int CountForWave(int wave) => Mathf.RoundToInt(6f + 2.5f * wave);
        /// <summary>
        /// The interval shrinks from 1.42 s at wave 1 and stays at the 0.4 floor from wave 14 on.
        /// </summary>
        public float ReleaseInterval(int wave) => Mathf.Max(0.4f, 1.5f - 0.08f * wave);
        /// <summary>
        /// Lane n opens at wave 1 + 4n: lane 0 at wave 1, lane 1 at wave 5, lane 2 at wave 9.
        /// </summary>
        public bool LaneOpen(int lane, int wave) => wave >= 1 + 4 * lane;

        /// <summary>
        /// Clears the list and refills it grouped by kind: walkers, then runners, capped, brutes
        /// and raiders. This method never adds a Boss entry. Once its start wave is reached, each
        /// special kind gets at least one, with a share of count that grows each wave up to a cap.
        /// </summary>
        public void Composition(int wave, List<DefenseKind> into)
        {
            into.Clear();
            int count = CountForWave(wave);
            // On a boss wave the count is halved: wave 10 gives 31, halved to 15.5, which rounds
            // to 16.
            if (IsBossWave(wave)) count = Mathf.RoundToInt(count * 0.5f);
            int runners = wave >= 3 ? Mathf.Max(1, Mathf.RoundToInt(count * Mathf.Min(0.25f, 0.15f + 0.01f * (wave - 3)))) : 0;
            int capped = wave >= 3 ? Mathf.Max(1, Mathf.RoundToInt(count * Mathf.Min(0.55f, 0.15f + 0.035f * (wave - 3)))) : 0;
            int brutes = wave >= 4 && !IsBossWave(wave) ? Mathf.Max(1, Mathf.RoundToInt(count * Mathf.Min(0.15f, 0.06f + 0.008f * (wave - 4)))) : 0;
            int raiders = wave >= 7 ? Mathf.Max(1, Mathf.RoundToInt(count * Mathf.Min(0.12f, 0.06f + 0.005f * (wave - 7)))) : 0;
            // For wave 10 with a count of 16: 4 runners, 6 capped, no brutes because it is a boss
            // wave, and 1 raider, leaving 5 walkers. The clamp at zero means the list can be
            // longer than count when the minimums of one each add up to more than count.
            int walkers = Mathf.Max(0, count - runners - capped - brutes - raiders);
            for (int i = 0; i < walkers; i++) into.Add(DefenseKind.Walker);
            for (int i = 0; i < runners; i++) into.Add(DefenseKind.Runner);
            for (int i = 0; i < capped; i++) into.Add(DefenseKind.Capped);
            for (int i = 0; i < brutes; i++) into.Add(DefenseKind.Brute);
            for (int i = 0; i < raiders; i++) into.Add(DefenseKind.Raider);
        }

        /// <summary>
        /// From wave 10, raiders get the base helmet hits even though their helmetBonus is -1.
        /// Otherwise -1 means no helmet, and any other bonus is added to the base. At wave 4 a
        /// brute gets 3 + 2 = 5 hits and a capped husk gets 3. A kind missing from enemies throws
        /// KeyNotFoundException.
        /// </summary>
        public int HelmetFor(DefenseKind kind, int wave)
        {
            var def = enemies[kind];
            if (kind == DefenseKind.Raider && wave >= 10) return HelmetHits(wave);
            return def.helmetBonus < 0 ? 0 : HelmetHits(wave) + def.helmetBonus;
        }

        static TowerLevel L(int cost, float range, float interval, float damage, float special = 0) =>
            new TowerLevel { cost = cost, range = range, interval = interval, damage = damage, special = special };

        /// <summary>
        /// Every tower has three levels. BuildCost reads levels[0], and UpgradeCost reads
        /// levels[level].
        /// </summary>
        public readonly TowerDef[] towers =
        {
            new TowerDef { id = Turret, name = "TURRET", key = 1, blurb = "Cheap rapid body shots", color = new Color(1f, 0.62f, 0.2f),
                levels = new[] { L(100, 12f, 0.5f, 14f), L(120, 13f, 0.4f, 16f), L(200, 14f, 0.32f, 22f) } },
            new TowerDef { id = Shatter, name = "SHATTER", key = 2, blurb = "Pulse cracks helmets", color = new Color(0.75f, 0.45f, 1f),
                levels = new[] { L(140, 7f, 2.4f, 8f, 1f), L(150, 8f, 2.0f, 12f, 1f), L(220, 9f, 1.6f, 16f, 2f) } },
            new TowerDef { id = Frost, name = "FROST", key = 3, blurb = "Slows and bunches husks", color = new Color(0.4f, 0.85f, 1f),
                levels = new[] { L(120, 7f, 0.5f, 0, 0.35f), L(130, 8f, 0.5f, 4f, 0.45f), L(200, 9f, 0.5f, 8f, 0.55f) } },
            new TowerDef { id = Mortar, name = "MORTAR", key = 4, blurb = "Slow splash shells", color = new Color(1f, 0.35f, 0.25f), unlockPerk = "unlock_mortar",
                levels = new[] { L(180, 20f, 3.0f, 45f, 2.6f), L(170, 22f, 2.6f, 70f, 3f), L(260, 24f, 2.2f, 100f, 3.4f) } },
            new TowerDef { id = Marksman, name = "MARKSMAN", key = 5, blurb = "Long range; L3 headshots bare heads", color = new Color(0.5f, 1f, 0.55f), unlockPerk = "unlock_marksman",
                levels = new[] { L(200, 28f, 2.2f, 70f), L(180, 32f, 1.9f, 105f), L(280, 36f, 1.6f, 150f) } },
        };
        public float mortarMinRange = 4f, mortarFlight = 1.1f;

        // ---- encounter perk stats ----
        public float towerDamageMultiplier = 1f, upgradeCostMultiplier = 1f;
        public bool PopStun;
        /// <summary>
        /// Holds every owned perk id, not only unlock perks; IsTowerUnlocked only looks for a
        /// tower's unlockPerk in it.
        /// </summary>
        public HashSet<string> Unlocked = new HashSet<string>();

        /// <summary>
        /// Does a linear search on the exact id and returns null when no tower matches.
        /// </summary>
        public TowerDef Tower(string id)
        {
            for (int i = 0; i < towers.Length; i++) if (towers[i].id == id) return towers[i];
            return null;
        }

        /// <summary>
        /// Returns the defaults for null. Two-rank perks add up: scrap_1 and scrap_2 give a start
        /// of 500 scrap, and dmg_1 and dmg_2 give 1.2 times damage. upg_1, sell_1 and boost_1 set
        /// fixed values instead. Prerequisites are not checked here, so scrap_2 on its own still
        /// adds 75.
        /// </summary>
        public static DefenseSettings WithPerks(ICollection<string> perks)
        {
            var settings = new DefenseSettings();
            if (perks == null) return settings;
            if (perks.Contains("scrap_1")) settings.startScrap += 75;
            if (perks.Contains("scrap_2")) settings.startScrap += 75;
            if (perks.Contains("dmg_1")) settings.towerDamageMultiplier += 0.1f;
            if (perks.Contains("dmg_2")) settings.towerDamageMultiplier += 0.1f;
            if (perks.Contains("upg_1")) settings.upgradeCostMultiplier = 0.85f;
            if (perks.Contains("base_1")) settings.baseHealth += 25;
            if (perks.Contains("base_2")) settings.baseHealth += 25;
            if (perks.Contains("pop_1")) settings.helmetPopBounty += 4;
            if (perks.Contains("sell_1")) settings.sellRefund = 0.8f;
            if (perks.Contains("boost_1")) settings.boostSeconds = 6f;
            settings.PopStun = perks.Contains("pop_2");
            // The HashSet constructor copies perks, so later changes to the caller's collection do
            // not reach Unlocked.
            settings.Unlocked = new HashSet<string>(perks);
            return settings;
        }

        /// <summary>
        /// A null def counts as locked.
        /// </summary>
        public bool IsTowerUnlocked(TowerDef def) => def != null && (def.unlockPerk == null || Unlocked.Contains(def.unlockPerk));

        /// <summary>Base cost for L1, or mid-battle with the combat build surcharge.</summary>
        public int BuildCost(TowerDef def, bool combat)
            => Mathf.RoundToInt(def.levels[0].cost * (combat ? 1f + combatBuildSurcharge : 1f));

        /// <summary>
        /// Returns -1 when level is past the end of the table, so a tower at its last level has no
        /// price. With upg_1, the turret's levels[2] costs 200 * 0.85 = 170.
        /// </summary>
        public int UpgradeCost(TowerDef def, int level)
            => level < def.levels.Length ? Mathf.RoundToInt(def.levels[level].cost * upgradeCostMultiplier) : -1;
    }

    /// <summary>
    /// requires is the id of another perk, or null for a perk with no prerequisite.
    /// </summary>
    public sealed class DefensePerk
    {
        public string id, name, description, requires;
        public int cost, column, row;

        public DefensePerk() { }
    }

    public static class DefensePerks
    {
        static DefensePerk P(string id, string name, string desc, int cost, string requires, int col, int row)
            => new DefensePerk { id = id, name = name, description = desc, cost = cost, requires = requires, column = col, row = row };

        /// <summary>
        /// Within a column, later rows require a perk from that same column: scrap_2 and upg_1 both
        /// need scrap_1.
        /// </summary>
        public static readonly DefensePerk[] All =
        {
            P("scrap_1", "Stockpile", "Start each run with +75 scrap", 5, null, 0, 0),
            P("scrap_2", "Deep Stockpile", "Another +75 starting scrap", 10, "scrap_1", 0, 1),
            P("upg_1", "Field Engineer", "Tower upgrades cost 15% less", 10, "scrap_1", 0, 2),
            P("dmg_1", "Hot Loads", "Towers deal +10% damage", 8, null, 1, 0),
            P("dmg_2", "Hotter Loads", "Towers deal another +10% damage", 16, "dmg_1", 1, 1),
            P("boost_1", "Overclock", "Tower boost lasts 6 s instead of 4 s", 8, "dmg_1", 1, 2),
            P("base_1", "Reinforced Core", "Base HP +25", 6, null, 2, 0),
            P("base_2", "Hardened Core", "Base HP +25 more", 12, "base_1", 2, 1),
            P("sell_1", "Salvage", "Selling refunds 80% instead of 60%", 6, "base_1", 2, 2),
            P("unlock_mortar", "Mortar", "Unlock the Mortar tower (key 4)", 8, null, 3, 0),
            P("unlock_marksman", "Marksman", "Unlock the Marksman tower (key 5)", 12, "unlock_mortar", 3, 1),
            P("pop_1", "Bounty Hunter", "Helmet pops pay +4 scrap", 6, null, 4, 0),
            P("pop_2", "Concussion", "Your helmet pops stagger the husk (1 s)", 10, "pop_1", 4, 1),
        };

        /// <summary>
        /// Does a linear search on the exact id and returns null when no perk matches.
        /// </summary>
        public static DefensePerk Get(string id)
        {
            for (int i = 0; i < All.Length; i++) if (All[i].id == id) return All[i];
            return null;
        }

        /// <summary>Cores earned: clears + perfect clears + base health / 25 + 5 per boss.</summary>
        public static int CoresFor(int wavesCleared, int perfectWaves, int baseHealthLeft, int bosses)
            => System.Math.Max(0, wavesCleared + perfectWaves + System.Math.Max(0, baseHealthLeft) / 25 + 5 * bosses);
    }
}
