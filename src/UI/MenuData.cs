/*
 * Turns mode, weapon, arena and progression data into the labels, numbers and stat bars the menus
 * show. Every member is a static helper that reads from catalogs, registries, BestScores and the
 * current ProgressionService. When there is no progression service, weapons and arenas count as
 * unlocked and the unlock lookups return their "none" values. Stats and Precision reduce each
 * weapon definition to 0-to-1 bars plus text for the comparison view.
 */
using System.Collections.Generic;
using HeadPoper.Core;
using HeadPoper.Core.Arena;
using HeadPoper.Modes;
using HeadPoper.Modes.Challenges;
using HeadPoper.Modes.Waves;
using HeadPoper.Progression;
using HeadPoper.Weapons;
using UnityEngine;

namespace HeadPoper.UI
{
    public static class MenuData
    {
        /// <summary>
        /// May be null, and every caller below checks for that before using it.
        /// </summary>
        public static ProgressionService Progression => ProgressionService.Current;

        public static void PlayableModes(List<ModeInfo> into)
        {
            // Clears the caller's list first, so the list can be reused between refreshes; catalog
            // order is kept.
            into.Clear();
            var all = ModeCatalog.All;
            for (int i = 0; i < all.Count; i++)
            {
                if (!all[i].Hidden && all[i].Id != "challenge") into.Add(all[i]);
            }
        }

        public static string ModeName(string modeId)
        {
            // Falls back to the raw id when the catalog has no entry for it.
            return ModeCatalog.TryGet(modeId, out var info) ? info.DisplayName : modeId;
        }

        public static string ModeTag(string modeId)
        {
            switch (modeId)
            {
                case "free": return "ENDLESS";
                case "timed": return "60 SECONDS";
                case "oneshot": return "NO MISSES";
                case "waves": return "SURVIVAL";
                case "defense": return "TOWER DEFENSE";
                case "multiplayer": return "WITH FRIENDS";
                default: return "MODE";
            }
        }

        /// <summary>
        /// Every id except "free" counts as scored, including unknown ids and null.
        /// </summary>
        public static bool IsScored(string modeId) => modeId != "free";

        public static string BestText(string modeId, out string unit)
        {
            unit = null;
            if (!IsScored(modeId)) return null;
            int best = BestScores.Get(modeId);
            // A best of zero or less counts as no record and shows nothing.
            if (best <= 0) return null;
            switch (modeId)
            {
                case "waves":
                    // Waves stores score, so dividing by the default scorePerWave gives waves
                    // reached; Max(1, ...) guards against dividing by zero. With 500 per wave, a
                    // best of 1250 shows "2 WAVES".
                    int perWave = Mathf.Max(1, new WaveSettings().scorePerWave);
                    unit = best / perWave == 1 ? "WAVE" : "WAVES";
                    return (best / perWave).ToString();
                case "defense":
                    // Defense divides by 1000 with integer division: 1999 shows "1 WAVE" and 300
                    // shows "0 WAVES".
                    unit = best / 1000 == 1 ? "WAVE" : "WAVES";
                    return (best / 1000).ToString();
                case "oneshot":
                    unit = "STREAK";
                    return best.ToString();
                default:
                    unit = "PTS";
                    return best.ToString();
            }
        }

        public static bool ArenaFitsMode(ArenaDefinition arena, string modeId)
        {
            if (arena == null) return false;
            // Arenas with defense data fit only the defense mode, and arenas without it fit every
            // other mode.
            return modeId == "defense" ? arena.defense != null : arena.defense == null;
        }

        public static bool IsArenaUnlocked(ArenaDefinition arena)
        {
            return Progression == null || Progression.IsArenaUnlocked(arena.id);
        }

        public static List<WeaponDefinition> Handguns()
        {
            var list = new List<WeaponDefinition>(WeaponRoster.HandgunOrder.Length);
            var order = WeaponRoster.HandgunOrder;
            for (int i = 0; i < order.Length; i++)
            {
                // Ids in HandgunOrder that are missing from the registry are skipped, so the list
                // can be shorter than the order.
                if (WeaponRegistry.TryGet(order[i], out var def)) list.Add(def);
            }
            return list;
        }

        public static bool IsWeaponUnlocked(string id)
        {
            return Progression == null || Progression.IsWeaponUnlocked(id);
        }

        public static string WeaponType(WeaponDefinition def)
        {
            switch (def.id)
            {
                case "pistol": return "SEMI PISTOL";
                case "rifle": return "SEMI RIFLE";
                case "smg": return "AUTO SMG";
                case "burst": return "BURST RIFLE";
                case "sniper": return "BOLT SNIPER";
                case "shotgun": return "PUMP SHOTGUN";
                case "revolver": return "HEAVY REVOLVER";
                case "nickel": return "POCKET REVOLVER";
                case "volley": return "20-RD PISTOL";
                case "stinger": return "MACHINE PISTOL";
            }
            // For ids without a fixed label, the label is built from fire mode and slot: Auto on a
            // Secondary slot gives "AUTO SIDEARM". Any fire mode other than Auto, Burst or Bolt
            // reads as SEMI, and any slot other than Secondary reads as PRIMARY.
            string fire = def.fireMode == FireMode.Auto ? "AUTO" : def.fireMode == FireMode.Burst ? "BURST"
                : def.fireMode == FireMode.Bolt ? "BOLT" : "SEMI";
            return fire + (def.slot == WeaponSlot.Secondary ? " SIDEARM" : " PRIMARY");
        }

        public static string WeaponBlurb(WeaponDefinition def)
        {
            switch (def.id)
            {
                case "pistol": return "Fast-handling 12-round sidearm. Pixel-perfect from the hip.";
                case "nickel": return "Five light rounds. A headshot still drops a husk; body shots barely tickle.";
                case "volley": return "Twenty rounds, quick cycle. Pixel-perfect from the hip.";
                case "stinger": return "Thirty-round automatic. Wide from the hip, tight on the sights.";
                case "rifle": return "The trainer classic. Loose from the hip, pin-point on the red dot.";
                case "smg": return "Fast and mobile. Needs two headshots; aim to tame the spray.";
                case "burst": return "Three-round burst. The first aimed round always counts.";
                case "sniper": return "Scoped one-tap at any range. Wild when unscoped.";
                case "shotgun": return "Eight pellets of close-range certainty. Owns Waves.";
                case "revolver": return "Slow, heavy and deadly precise on the first shot.";
                // Unknown ids get an empty blurb rather than null.
                default: return string.Empty;
            }
        }

        public static string WeaponRequirement(WeaponDefinition def)
        {
            if (IsWeaponUnlocked(def.id)) return null;
            var progression = Progression;
            int level = progression != null ? progression.WeaponUnlockLevel(def.id) : -1;
            // An unlock level of zero or below shows the generic "LOCKED".
            return level > 0 ? "UNLOCKS AT LEVEL " + level : "LOCKED";
        }

        public static string SlotUnlockText(WeaponSlot slot)
        {
            int level = Progression != null ? Progression.FirstUnlockLevelFor(slot) : -1;
            return level > 0 ? "UNLOCKS AT LEVEL " + level : null;
        }

        public static string EmptySlotText(WeaponSlot slot)
        {
            string unlock = SlotUnlockText(slot);
            return unlock != null ? "EMPTY — " + unlock : "EMPTY";
        }

        public static string ChallengeFor(string weaponId)
        {
            var progression = Progression;
            if (progression == null || progression.Settings.challengeUnlocks == null) return null;
            var list = progression.Settings.challengeUnlocks;
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i].kind != UnlockKind.Weapon || list[i].id != weaponId) continue;
                // The first weapon entry whose id matches decides the result; if its challenge id
                // is not in the catalog, the result is null and later entries are not checked.
                return ChallengeCatalog.TryGet(list[i].challengeId, out var def) ? def.title : null;
            }
            return null;
        }

        public static WeaponStats Stats(WeaponDefinition d)
        {
            var s = new WeaponStats();
            int pellets = d.PelletCount;
            // Pellet damage is summed and measured against 100 health: 20 head damage with 8
            // pellets makes 160, which clamps to a full bar and reads "20 x8".
            float head = d.headInstantKill ? 100f : d.headDamage * pellets;
            s.Head = d.headInstantKill ? 1f : Mathf.Clamp01(head / 100f);
            s.HeadText = d.headInstantKill ? "ONE-TAP"
                : pellets > 1 ? Mathf.RoundToInt(d.headDamage) + " x" + pellets
                : Mathf.RoundToInt(d.headDamage).ToString();
            float body = d.bodyDamage * pellets;
            s.Body = Mathf.Clamp01(body / 100f);
            s.BodyText = pellets > 1 ? Mathf.RoundToInt(d.bodyDamage) + " x" + pellets
                : Mathf.RoundToInt(d.bodyDamage).ToString();
            // Burst weapons multiply by shots per burst: a 0.5 s cycle with 3-round bursts gives
            // 360 RPM. The 0.01 floor caps the base rate at 6000.
            float rpm = 60f / Mathf.Max(0.01f, d.CycleTime) * (d.fireMode == FireMode.Burst ? Mathf.Max(1, d.burstCount) : 1);
            // 800 RPM fills the bar, so 600 RPM shows 0.75.
            s.FireRate = Mathf.Clamp01(rpm / 800f);
            s.FireRateText = Mathf.RoundToInt(rpm) + " RPM";
            // A magazine of 30 or more fills the bar.
            s.Mag = Mathf.Clamp01(d.magSize / 30f);
            s.MagText = d.magSize.ToString();
            // A move multiplier of 0.82 or less is empty, 1.15 or more is full, and 1.0 gives
            // about 0.55.
            s.Mobility = Mathf.Clamp01(Mathf.InverseLerp(0.82f, 1.15f, d.moveSpeedMultiplier));
            s.MobilityText = Mathf.RoundToInt(d.moveSpeedMultiplier * 100f) + "%";
            s.Accuracy = Precision(d, 0f);
            s.HasAds = d.HasAds;
            s.AdsAccuracy = d.HasAds ? Precision(d, 1f) : s.Accuracy;
            // Weapons that can aim show "hip / aimed" percentages; others show one number.
            s.AccuracyText = d.HasAds ? Mathf.RoundToInt(s.Accuracy * 100f) + " / " + Mathf.RoundToInt(s.AdsAccuracy * 100f)
                : Mathf.RoundToInt(s.Accuracy * 100f).ToString();
            return s;
        }

        static float Precision(WeaponDefinition d, float ads)
        {
            // The ads argument goes from 0 (hip fire) to 1 (fully aimed); weapons without aiming
            // always use hip values.
            float adsFactor = d.HasAds ? Mathf.Lerp(1f, d.adsSpreadMultiplier, ads) : 1f;
            // When aiming is possible, hip spread fades out as ads reaches 1, and the whole cone
            // is scaled by the aim spread multiplier.
            float cone = (d.firstShotSpread + d.hipSpread * (d.HasAds ? 1f - ads : 1f)) * adsFactor;
            // Scoped weapons add their unscoped penalty only at hip.
            if (d.IsScoped) cone += d.unscopedSpread * (1f - ads);
            // Bloom counts double for automatic fire, because sustained fire stacks it.
            float bloom = d.AdsFactor(d.spreadPerShot, d.adsBloomMultiplier, ads) * adsFactor * (d.fireMode == FireMode.Auto ? 2f : 1f);
            float error = cone * 0.35f + bloom * 0.18f + d.pelletSpread * 0.12f;
            // An error of 0.8 gives 0.5, and an error of 1.6 or more gives 0.
            return Mathf.Clamp01(1f - error / 1.6f);
        }

        public static bool NextUnlock(out int level, out string text)
        {
            level = int.MaxValue;
            text = null;
            var progression = Progression;
            if (progression == null) return false;
            var weapons = progression.Settings.weaponUnlockLevels;
            for (int i = 0; weapons != null && i < weapons.Length; i++)
            {
                // Finds the lowest level above the current one; the strict comparison keeps the
                // first entry found at a level, so weapons win ties with arenas.
                if (weapons[i].level <= progression.Level || weapons[i].level >= level) continue;
                // Unlock entries naming unregistered weapons are ignored.
                if (!WeaponRegistry.TryGet(weapons[i].id, out var def)) continue;
                level = weapons[i].level;
                text = def.displayName.ToUpperInvariant() + "  ·  " + WeaponType(def);
            }
            var services = AppServices.Current;
            if (services != null && services.Arenas != null)
            {
                var arenas = services.Arenas.All;
                for (int i = 0; i < arenas.Count; i++)
                {
                    int required = arenas[i].unlockLevel;
                    if (required <= progression.Level || required >= level) continue;
                    level = required;
                    text = arenas[i].displayName.ToUpperInvariant() + "  ·  ARENA";
                }
            }
            // If nothing is left to unlock, returns false with level still at int.MaxValue.
            return text != null;
        }

        public static string UnlockName(UnlockKind kind, string id)
        {
            if (kind == UnlockKind.Weapon && WeaponRegistry.TryGet(id, out var def)) return def.displayName;
            var services = AppServices.Current;
            if (kind == UnlockKind.Arena && services != null && services.Arenas.TryGet(id, out var arena)) return arena.displayName;
            // Falls back to the raw id when no weapon or arena matches.
            return id;
        }

        /// <summary>
        /// Any kind other than Weapon is labelled as an arena.
        /// </summary>
        public static string UnlockKindLabel(UnlockKind kind) => kind == UnlockKind.Weapon ? "NEW WEAPON" : "NEW ARENA";
    }
}
