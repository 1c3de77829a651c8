/*
 * Holds the saved player-statistics model and the fixed catalogue of personal records.
 * RecordCatalog keeps the record definitions in code, finds them by id and turns their values into
 * display text, while RecordDefinition.IsBetter compares a new value with a stored RecordEntry.
 * PlayerStats owns the lifetime StatBlock, the keyed StatBlock lists, the boss records, the record
 * entries and a capped session history. Normalize should run on a loaded instance before the
 * lookup helpers, because Find and GetOrAdd assume non-null lists and FindBoss does not skip null
 * entries. FoldArenaMode folds a finished SessionSummary into the arena-and-mode block that
 * ArenaBestText later reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace HeadPoper.Stats
{
    /// <summary>
    /// How a record's value is shown.
    /// </summary>
    public enum RecordFormat
    {
        /// <summary>
        /// Rounded to the nearest whole number with thousands separators. It is also the fallback
        /// for any format the switch in RecordCatalog.FormatValue does not name.
        /// </summary>
        Count,
        /// <summary>
        /// Expects a value already on a 0 to 100 scale, as StatBlock.Pct returns. It is shown as
        /// given, so 0.5 prints as "0.5%".
        /// </summary>
        Percent,
        Metres,
        Seconds,
        PerMinute,
        /// <summary>
        /// Shown as m:ss under an hour and h:mm:ss from an hour up, through
        /// RecordCatalog.FormatDuration.
        /// </summary>
        Duration
    }

    /// <summary>
    /// A personal record the game watches for. Lives in code rather than on disk; the
    /// stored record is the value and where and when it was set (<see cref="RecordEntry"/>).
    /// </summary>
    public sealed class RecordDefinition
    {
        /// <summary>
        /// Both flags default to true, so only records that name them differ: FastestKill and
        /// FastestBossKill for higherIsBetter, and MissStreak for celebrate.
        /// </summary>
        public RecordDefinition(string id, string name, string detail, RecordFormat format,
            bool higherIsBetter = true, bool celebrate = true)
        {
            Id = id;
            Name = name;
            Detail = detail;
            Format = format;
            HigherIsBetter = higherIsBetter;
            Celebrate = celebrate;
        }

        /// <summary>Stable key. Renaming it orphans every save's copy of this record.</summary>
        public string Id { get; }
        public string Name { get; }
        public string Detail { get; }
        public RecordFormat Format { get; }
        public bool HigherIsBetter { get; }

        /// <summary>
        /// False for records that are tracked but never earn a fanfare of their own.
        /// </summary>
        public bool Celebrate { get; }

        /// <summary>
        /// True when the value beats the standing record. With no record set yet, any
        /// positive value counts.
        /// </summary>
        public bool IsBetter(float value, RecordEntry current)
        {
            // A null entry and an entry whose set flag is false are treated the same. The value
            // only has to be above zero, even for lower-is-better records, so a reaction time of
            // 0.4 counts and 0 does not.
            if (current == null || !current.set)
            {
                return value > 0f;
            }

            // The 0.0001 margin keeps equal values and float noise from counting as a new record.
            // With a standing 12, a value of 12.00005 is not better. With a lower-is-better 2.5,
            // the value must fall below 2.4999.
            return HigherIsBetter ? value > current.value + 0.0001f : value < current.value - 0.0001f;
        }

        public string FormatValue(float v)
        {
            // Delegates to the catalogue, so a definition and a bare format value always render
            // the same way.
            return RecordCatalog.FormatValue(Format, v);
        }
    }

    /// <summary>
    /// The fixed list of records.
    /// </summary>
    public static class RecordCatalog
    {
        // Ids are saved inside every save file's record list.
        public const string KillStreak = "kill_streak";
        public const string HeadshotStreak = "hs_streak";
        public const string NoMissStreak = "no_miss";
        public const string SessionKills = "session_kills";
        public const string SessionHeadshotKills = "session_hs_kills";
        public const string SessionAccuracy = "session_accuracy";
        public const string SessionHeadshotPercent = "session_hs_pct";
        public const string SessionKpm = "session_kpm";
        public const string SessionOneTaps = "session_one_taps";
        public const string LongestHeadshot = "longest_hs";
        public const string FastestKill = "fastest_kill";
        public const string HighestWave = "highest_wave";
        public const string FlawlessWave = "flawless_wave";
        public const string MultiKill = "multi_kill";
        public const string LongestSession = "longest_session";
        public const string MissStreak = "miss_streak";
        public const string FastestBossKill = "fastest_boss";

        // A percentage out of one shot or kill is not a record, it is luck.
        public const int AccuracyMinShots = 30;
        /// <summary>
        /// This threshold and AccuracyMinShots are written into the Detail text of their
        /// definitions below, so changing either one changes the text the player sees.
        /// </summary>
        public const int HeadshotPercentMinKills = 15;
        public const float KpmMinSeconds = 60f;

        /// <summary>The fastest kill time a run counts at all.</summary>
        public const float FastestKillFloor = 0.12f;

        /// <summary>
        /// The order of this list is the order exposed by All and the index returned by IndexOf.
        /// FastestKill and FastestBossKill are the only lower-is-better entries, and MissStreak is
        /// the only one with celebrate off.
        /// </summary>
        static readonly List<RecordDefinition> Definitions = new List<RecordDefinition>
        {
            new RecordDefinition(
                HeadshotStreak, "Longest headshot streak",
                "Headshot kills in a row (a miss or body hit ends it)", RecordFormat.Count),
            new RecordDefinition(
                KillStreak, "Longest kill streak", "Kills in a row without a miss or dying", RecordFormat.Count),
            new RecordDefinition(
                NoMissStreak, "Longest no-miss streak", "Shots in a row that hit a target", RecordFormat.Count),
            new RecordDefinition(
                LongestHeadshot, "Longest headshot kill", "Distance of a headshot kill", RecordFormat.Metres),
            new RecordDefinition(
                FastestKill, "Fastest reaction kill", "Kill after a target appeared", RecordFormat.Seconds,
                higherIsBetter: false),
            new RecordDefinition(
                MultiKill, "Biggest multi-kill", "Kills chained less than a second apart", RecordFormat.Count),

            new RecordDefinition(
                SessionKills, "Most kills in a session", "Any mode", RecordFormat.Count),
            new RecordDefinition(
                SessionHeadshotKills, "Most headshot kills in a session", "Any mode", RecordFormat.Count),
            new RecordDefinition(
                SessionOneTaps, "Most one-taps in a session", "First-shot headshot kills", RecordFormat.Count),
            new RecordDefinition(
                SessionAccuracy, "Best session accuracy", $"Sessions with {AccuracyMinShots}+ shots",
                RecordFormat.Percent),
            new RecordDefinition(
                SessionHeadshotPercent, "Best session headshot %",
                $"Headshot kills, sessions with {HeadshotPercentMinKills}+ kills", RecordFormat.Percent),
            new RecordDefinition(
                SessionKpm, "Best kills per minute", "Sessions of a minute or longer", RecordFormat.PerMinute),

            new RecordDefinition(
                HighestWave, "Highest wave reached", "Waves mode, any arena", RecordFormat.Count),
            new RecordDefinition(
                FlawlessWave, "Highest flawless wave", "Wave cleared without taking damage all run",
                RecordFormat.Count),
            new RecordDefinition(
                FastestBossKill, "Fastest boss kill", "From the end of its intro to its death, any boss",
                RecordFormat.Seconds, higherIsBetter: false),

            new RecordDefinition(
                LongestSession, "Longest session", "One sitting in one mode", RecordFormat.Duration),
            new RecordDefinition(
                MissStreak, "Longest dry spell", "Misses in a row (not a goal)", RecordFormat.Count,
                celebrate: false)
        };

        /// <summary>
        /// Exposes the same list instance as a read-only interface, in catalogue order.
        /// </summary>
        public static IReadOnlyList<RecordDefinition> All => Definitions;

        /// <summary>
        /// A linear scan with ordinal string equality that returns the first match. An unknown or
        /// null id yields false with def set to null.
        /// </summary>
        public static bool TryGet(string id, out RecordDefinition def)
        {
            for (int i = 0; i < Definitions.Count; i++)
            {
                if (Definitions[i].Id == id)
                {
                    def = Definitions[i];
                    return true;
                }
            }

            def = null;
            return false;
        }

        /// <summary>
        /// Returns the record's position in All, or -1 when the id is not in the catalogue.
        /// </summary>
        public static int IndexOf(string id)
        {
            for (int i = 0; i < Definitions.Count; i++)
            {
                if (Definitions[i].Id == id)
                {
                    return i;
                }
            }

            return -1;
        }

        public static string FormatValue(RecordFormat format, float v)
        {
            // The invariant culture makes the decimal point '.' and the group separator ','
            // whatever the device locale is.
            CultureInfo c = CultureInfo.InvariantCulture;
            switch (format)
            {
                case RecordFormat.Percent:
                    return v.ToString("0.0", c) + "%";
                case RecordFormat.Metres:
                    return v.ToString("0.0", c) + " m";
                case RecordFormat.Seconds:
                    // Two decimals, so 0.123 shows as "0.12 s". Other fractional formats keep one
                    // decimal.
                    return v.ToString("0.00", c) + " s";
                case RecordFormat.PerMinute:
                    return v.ToString("0.0", c) + " / min";
                case RecordFormat.Duration:
                    return FormatDuration(v);
                default:
                    // Adding 0.5 before the int cast rounds positive values half up, so 1234.6
                    // becomes 1235 and prints "1,235". The cast truncates toward zero, so -1.2
                    // becomes 0.
                    return ((int)(v + 0.5f)).ToString("#,0", c);
            }
        }

        /// <summary>0:42 under an hour, then 1:42:58.</summary>
        public static string FormatDuration(double seconds)
        {
            // Negative input clamps to zero and fractions are dropped. For example, 6178.9 becomes
            // 6178 s, which gives h = 1, m = 102 % 60 = 42 and ss = 58, shown as "1:42:58". An
            // input of 42 shows as "0:42".
            long s = (long)Math.Max(0d, seconds);
            long h = s / 3600L;
            long m = (s / 60L) % 60L;
            long ss = s % 60L;
            // Minutes are only zero-padded once hours show, so the short form runs from "0:00" up
            // to "59:59".
            return h > 0 ? $"{h}:{m:00}:{ss:00}" : $"{m}:{ss:00}";
        }

        /// <summary>Hours and minutes from an hour up, else whole minutes, else seconds.</summary>
        public static string FormatHours(double seconds)
        {
            // Same clamping and truncation as FormatDuration.
            long s = (long)Math.Max(0d, seconds);
            if (s >= 3600L)
            {
                // Seconds are dropped from an hour up, so 5400 shows as "1h 30m".
                return $"{s / 3600L}h {s / 60L % 60L}m";
            }

            // Under an hour only whole minutes remain, so 125 shows as "2m" and 59 shows as "59s".
            return s >= 60L ? $"{s / 60L}m" : $"{s}s";
        }
    }

    /// <summary>
    /// Totals kept under one key: the lifetime, a weapon, a mode, an arena, an
    /// arena and mode pair, or an enemy.
    /// </summary>
    [Serializable]
    public sealed class StatBlock
    {
        /// <summary>
        /// Matched by ordinal equality in PlayerStats.Find. For arena-and-mode blocks it is the
        /// composite string from ArenaModeKey.
        /// </summary>
        public string key;

        /// <summary>
        /// Shots are split into hit-or-not through shotsOnTarget, which Misses and Accuracy use.
        /// Headshots and body shots are counted against hits.
        /// </summary>
        public int shots;
        public int shotsOnTarget;
        public int hits;
        public int headshots;
        public int bodyShots;
        public int kills;
        public int headshotKills;
        public int oneTaps;

        /// <summary>Shots fired from the hip.</summary>
        public int hipShots;
        public int hipOnTarget;
        public int adsShots;
        public int adsOnTarget;

        public double damageDealt;
        public double damageTaken;

        public int deaths;
        public int sessions;
        public double seconds;

        public int bestWave;
        public int bestStreak;
        public int mostKills;
        public int bestScore;

        /// <summary>
        /// Zero means no placement yet, and lower numbers are better. FoldArenaMode treats 0 as
        /// unset rather than as a place.
        /// </summary>
        public int bestPlacement;

        /// <summary>
        /// The shots that did not land on a target, derived rather than stored.
        /// </summary>
        public int Misses => shots - shotsOnTarget;
        public float Accuracy => Pct(shotsOnTarget, shots);
        /// <summary>
        /// The divisor is hits, not shots, so this is the share of landed hits that were headshots.
        /// </summary>
        public float HeadshotPercent => Pct(headshots, hits);
        public float HeadshotKillPercent => Pct(headshotKills, kills);
        public float HipAccuracy => Pct(hipOnTarget, hipShots);
        public float AdsAccuracy => Pct(adsOnTarget, adsShots);

        public StatBlock() { }
        public StatBlock(string key) { this.key = key; }

        /// <summary>
        /// Returns 0 when whole is zero or negative instead of dividing. The 100f factor makes the
        /// arithmetic float, so 45 of 60 gives 75, not 0.
        /// </summary>
        public static float Pct(int part, int whole)
        {
            return whole > 0 ? 100f * part / whole : 0f;
        }
    }

    /// <summary>
    /// What the player has done against one boss.
    /// </summary>
    [Serializable]
    public sealed class BossRecord
    {
        public string id;
        public int encounters;
        public int kills;
        public int flawless;
        public int precisionOnly;
        public float fastest;
        public int pairs;

        public BossRecord() { }
    }

    /// <summary>
    /// A stored personal record: its value and where and when it was set.
    /// </summary>
    [Serializable]
    public sealed class RecordEntry
    {
        public string id;
        /// <summary>
        /// When false, the stored value is ignored and IsBetter treats the entry as having no
        /// record.
        /// </summary>
        public bool set;
        public float value;
        public long date;
        public string mode;
        public string arena;
        public string weapon;

        public RecordEntry() { }
    }

    /// <summary>A record a session beat, with the value it replaced.</summary>
    [Serializable]
    public sealed class RecordBeat
    {
        public string id;
        public float value;
        /// <summary>
        /// The value that stood before this session replaced it.
        /// </summary>
        public float previous;

        public RecordBeat() { }
    }

    /// <summary>One finished session, as kept in the history.</summary>
    [Serializable]
    public sealed class SessionSummary
    {
        public long date;
        public string mode;
        public string arena;
        public string challenge;
        public string loadout;
        public float duration;

        public int shots;
        public int shotsOnTarget;
        public int hits;
        public int headshots;
        public int bodyShots;
        public int kills;
        public int headshotKills;
        public int oneTaps;
        public int bestStreak;
        public int bestKillStreak;
        public int bestNoMiss;
        public int multiKills;
        public int biggestMultiKill;
        public int reloads;
        public int deaths;

        public float damageDealt;
        public float damageTaken;
        public float longestHeadshot;
        public float fastestKill;

        public bool scored;
        public int score;
        public bool newBest;
        public int wave;
        public int stars;
        /// <summary>
        /// Free text that FoldArenaMode reads: a leading number followed by " OF " is a placement,
        /// and "WAVE n" in mp_waves is a wave.
        /// </summary>
        public string result;
        public int xp;
        public int bossKills;
        public string topWeapon;

        /// <summary>
        /// Initialised here, and Normalize also replaces it when a loaded entry has it null.
        /// </summary>
        public List<RecordBeat> records = new List<RecordBeat>();

        public float Accuracy => StatBlock.Pct(shotsOnTarget, shots);
        public float HeadshotKillPercent => StatBlock.Pct(headshotKills, kills);
        /// <summary>
        /// Sessions shorter than one second report 0 rather than a spiked rate. For example, 30
        /// kills over 240 s gives 30 × 60 / 240 = 7.5.
        /// </summary>
        public float KillsPerMinute => duration >= 1f ? kills * 60f / duration : 0f;

        public SessionSummary() { }
    }

    /// <summary>
    /// Everything the game keeps about the player's play: lifetime totals, per-key blocks,
    /// records, bosses and the recent session history.
    /// </summary>
    [Serializable]
    public sealed class PlayerStats
    {
        /// <summary>
        /// Normalize trims the history down to this many entries.
        /// </summary>
        public const int HistoryLimit = 50;

        /// <summary>
        /// The shared text ArenaBestText returns when a shown mode has nothing to report.
        /// </summary>
        const string NoBest = "NO BEST YET";

        public long firstSession;
        public double timePlayed;
        public int reloads;
        public int pickups;
        public int weaponPickups;
        public int ammoPickups;
        public int dryFires;
        public int wavesCleared;
        public double distance;
        public double sprintDistance;
        public int sprints;
        public int multiKills;
        public int doubleKills;
        public int tripleKills;
        public int quadKills;
        public int collaterals;
        public int nightSessions;
        public bool legacyImported;

        /// <summary>
        /// The lifetime totals live in their own block under this fixed key, not in one of the
        /// keyed lists.
        /// </summary>
        public StatBlock lifetime = new StatBlock("lifetime");
        public List<RecordEntry> records = new List<RecordEntry>();
        public List<StatBlock> weapons = new List<StatBlock>();
        public List<StatBlock> modes = new List<StatBlock>();
        public List<StatBlock> arenas = new List<StatBlock>();
        public List<StatBlock> arenaModes = new List<StatBlock>();
        public List<StatBlock> enemies = new List<StatBlock>();
        public List<BossRecord> bosses = new List<BossRecord>();
        public List<SessionSummary> history = new List<SessionSummary>();

        public PlayerStats() { }

        /// <summary>
        /// Clamped at zero, so a sprint distance larger than the total never shows a negative walk.
        /// </summary>
        public double WalkDistance => Math.Max(0d, distance - sprintDistance);

        /// <summary>Fills in missing lists, drops broken entries and trims the history.</summary>
        public void Normalize()
        {
            // Any of these fields can be null on a loaded instance. Replacing each one lets the
            // helpers below iterate without their own null checks.
            if (lifetime == null)
            {
                lifetime = new StatBlock("lifetime");
            }

            if (records == null)
            {
                records = new List<RecordEntry>();
            }

            if (weapons == null)
            {
                weapons = new List<StatBlock>();
            }

            if (modes == null)
            {
                modes = new List<StatBlock>();
            }

            if (arenas == null)
            {
                arenas = new List<StatBlock>();
            }

            if (arenaModes == null)
            {
                arenaModes = new List<StatBlock>();
            }

            if (enemies == null)
            {
                enemies = new List<StatBlock>();
            }

            if (bosses == null)
            {
                bosses = new List<BossRecord>();
            }

            // Bosses with a null entry or an empty id are dropped, since FindBoss and GetOrAddBoss
            // match on id. The record list and the StatBlock lists are not swept for nulls; Find
            // and FindRecord skip null entries themselves.
            for (int i = 0; i < bosses.Count; i++)
            {
                if (bosses[i] == null || string.IsNullOrEmpty(bosses[i].id))
                {
                    // The i-- steps back so that the element shifted into slot i is checked next,
                    // which lets two consecutive bad entries both be removed.
                    bosses.RemoveAt(i--);
                }
            }

            if (history == null)
            {
                history = new List<SessionSummary>();
            }

            // A null history entry is removed, and a surviving entry gets an empty records list in
            // place of a null one.
            for (int i = 0; i < history.Count; i++)
            {
                if (history[i] == null)
                {
                    history.RemoveAt(i--);
                }
                else if (history[i].records == null)
                {
                    history[i].records = new List<RecordBeat>();
                }
            }

            // Entries are removed from the front, so a history loaded with 53 entries loses its
            // first three.
            while (history.Count > HistoryLimit)
            {
                history.RemoveAt(0);
            }
        }

        /// <summary>
        /// A null key returns null at once. Null entries are skipped, but the list itself must not
        /// be null.
        /// </summary>
        public static StatBlock Find(List<StatBlock> list, string key)
        {
            if (key == null)
            {
                return null;
            }

            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] != null && list[i].key == key)
                {
                    return list[i];
                }
            }

            return null;
        }

        /// <summary>Folds a session's bests into its arena and mode block.</summary>
        public void FoldArenaMode(SessionSummary s)
        {
            // A session missing an arena or a mode updates no arena-and-mode block at all.
            if (string.IsNullOrEmpty(s.arena) || string.IsNullOrEmpty(s.mode))
            {
                return;
            }

            // The first session for a pair creates its block, so sessions counts from 1.
            StatBlock block = GetOrAdd(arenaModes, ArenaModeKey(s.arena, s.mode));
            block.sessions++;
            // Each best only ever rises, so a worse session leaves the stored values unchanged.
            block.mostKills = Mathf.Max(block.mostKills, s.kills);
            block.bestStreak = Mathf.Max(block.bestStreak, s.bestStreak);
            block.bestWave = Mathf.Max(block.bestWave, s.wave);
            // Only scored sessions can raise bestScore.
            if (s.scored)
            {
                block.bestScore = Mathf.Max(block.bestScore, s.score);
            }

            // A placement result reads like "3 OF 8".
            string result = s.result ?? string.Empty;
            // Counts the leading digits of the result text, for example one digit in "3 OF 8" and
            // none in "WAVE 7".
            int digits = 0;
            while (digits < result.Length && char.IsDigit(result[digits]))
            {
                digits++;
            }

            // For "3 OF 8" the place is 3. If bestPlacement is 0 it becomes 3, a later "1 OF 8"
            // lowers it to 1, and "5 OF 8" leaves it at 1. A place of 0 is ignored.
            if (digits > 0 && result.Contains(" OF ")
                && int.TryParse(result.Substring(0, digits), out int place) && place > 0)
            {
                block.bestPlacement = block.bestPlacement == 0 ? place : Mathf.Min(block.bestPlacement, place);
            }

            // Only mp_waves reads the wave from the text, on top of s.wave. "WAVE 12" parses "12"
            // from index 5. If any extra text follows the number, the parse fails and nothing
            // changes.
            if (s.mode == "mp_waves" && result.StartsWith("WAVE ")
                && int.TryParse(result.Substring(5), out int wave))
            {
                block.bestWave = Mathf.Max(block.bestWave, wave);
            }
        }

        /// <summary>The best line for an arena in a mode, or null for modes that show none.</summary>
        public string ArenaBestText(string arena, string mode)
        {
            // Modes missing from this list show no best line at all, which is distinct from the
            // NoBest text.
            if (mode != "waves" && mode != "mp_waves" && mode != "defense" && mode != "timed"
                && mode != "oneshot" && mode != "mp_ffa")
            {
                return null;
            }

            // A shown mode with no block for the pair yet reports NoBest.
            StatBlock block = Find(arenaModes, ArenaModeKey(arena, mode));
            if (block == null)
            {
                return NoBest;
            }

            switch (mode)
            {
                case "waves":
                case "mp_waves":
                case "defense":
                    // The three wave modes share bestWave, which FoldArenaMode fills from s.wave
                    // and, for mp_waves, from the result text.
                    return block.bestWave > 0 ? "BEST  WAVE " + block.bestWave : NoBest;
                case "timed":
                    return block.bestScore > 0 ? "BEST  SCORE " + block.bestScore : NoBest;
                case "oneshot":
                    // For oneshot the stored bestScore is labelled as a streak.
                    return block.bestScore > 0 ? "BEST  STREAK " + block.bestScore : NoBest;
                default:
                    // By the filter above, only mp_ffa reaches this branch.
                    if (block.mostKills <= 0 && block.bestPlacement <= 0)
                    {
                        return NoBest;
                    }

                    // With 14 kills and second place this reads "MOST KILLS 14  ·  BEST PLACE #2".
                    // The separator appears only when both parts are present.
                    return (block.mostKills > 0 ? "MOST KILLS " + block.mostKills : "")
                        + (block.mostKills > 0 && block.bestPlacement > 0 ? "  ·  " : "")
                        + (block.bestPlacement > 0 ? "BEST PLACE #" + block.bestPlacement : "");
            }
        }

        /// <summary>
        /// The key joins arena and mode with '|'. A null arena gives "|mode", because string
        /// concatenation treats null as empty.
        /// </summary>
        public static string ArenaModeKey(string arena, string mode)
        {
            return arena + "|" + mode;
        }

        /// <summary>
        /// Appends a new block under the key when none matches, so repeated calls with the same key
        /// return the same block.
        /// </summary>
        public static StatBlock GetOrAdd(List<StatBlock> list, string key)
        {
            StatBlock block = Find(list, key);
            if (block != null)
            {
                return block;
            }

            block = new StatBlock(key);
            list.Add(block);
            return block;
        }

        /// <summary>
        /// Unlike Find, this does not skip null entries, so it relies on Normalize having removed
        /// them first.
        /// </summary>
        public BossRecord FindBoss(string id)
        {
            for (int i = 0; i < bosses.Count; i++)
            {
                if (bosses[i].id == id)
                {
                    return bosses[i];
                }
            }

            return null;
        }

        /// <summary>
        /// A new boss starts with only its id set and is appended to bosses.
        /// </summary>
        public BossRecord GetOrAddBoss(string id)
        {
            BossRecord boss = FindBoss(id);
            if (boss != null)
            {
                return boss;
            }

            boss = new BossRecord { id = id };
            bosses.Add(boss);
            return boss;
        }

        /// <summary>
        /// Skips null entries and returns null for a record never stored, which IsBetter treats as
        /// no standing record.
        /// </summary>
        public RecordEntry FindRecord(string id)
        {
            for (int i = 0; i < records.Count; i++)
            {
                if (records[i] != null && records[i].id == id)
                {
                    return records[i];
                }
            }

            return null;
        }

        /// <summary>Unix time in seconds.</summary>
        public static long Now()
        {
            // Whole seconds since the Unix epoch in UTC, so the value does not depend on the
            // device's time zone.
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }
}
