using System.Collections.Generic;
using HeadPoper.Core;
using HeadPoper.Core.Arena;
using HeadPoper.Core.Flow;
using HeadPoper.Modes;
using HeadPoper.Progression;
using HeadPoper.Weapons;

namespace HeadPoper.UI
{
    /// <summary>
    /// The choices Play accumulates before going live — mode, arena and one weapon per slot — and the
    /// only thing it produces is a <see cref="SessionRequest"/>.
    /// Defaults resolve against live data each time they're asked rather than being captured once.
    /// </summary>
    public sealed class PlaySetup
    {
        /// <summary>
        /// Reused buffer, refilled by PlayableModes on every EnsureDefaults call.
        /// </summary>
        readonly List<ModeInfo> _modes = new List<ModeInfo>(8);

        public string ModeId { get; set; }
        public string ArenaId { get; set; }
        public string Primary { get; set; }
        public string Secondary { get; set; }

        public void EnsureDefaults()
        {
            MenuData.PlayableModes(_modes);
            // Keep the chosen mode while it is still playable. With no playable modes at all,
            // ModeId ends up null.
            if (ModeId == null || !Contains(ModeId))
            {
                // The last mode played is the sensible default — and on first launch there isn't one,
                // so this falls through to the first of the local modes.
                ModeId = UiPrefs.LastModeId != null && Contains(UiPrefs.LastModeId)
                    ? UiPrefs.LastModeId
                    : _modes.Count > 0 ? _modes[0].Id : null;
            }
            // With no AppServices, arena checks are skipped and ArenaId keeps whatever it had,
            // possibly null.
            var arenas = AppServices.Current;
            if (arenas != null)
            {
                if (ArenaId == null || !arenas.Arenas.TryGet(ArenaId, out _))
                {
                    var last = UiPrefs.LastArenaId != null && arenas.Arenas.TryGet(UiPrefs.LastArenaId, out var l)
                        ? l : null;
                    // The last arena is reused only if it still exists and is unlocked; otherwise
                    // the fixed id "yard".
                    ArenaId = last != null && MenuData.IsArenaUnlocked(last) ? last.id
                        : "yard";
                }
            }
            // The arena must also fit the mode. Otherwise take the first arena that fits and is
            // unlocked; if none qualifies, ArenaId keeps the value that failed the check.
            if (arenas != null && (!arenas.Arenas.TryGet(ArenaId, out ArenaDefinition arena) || !MenuData.ArenaFitsMode(arena, ModeId)))
                foreach (var candidate in arenas.Arenas.All)
                    if (MenuData.ArenaFitsMode(candidate, ModeId) && MenuData.IsArenaUnlocked(candidate))
                    {
                        ArenaId = candidate.id;
                        break;
                    }

            // Starter weapons, and only if the active loadout is unset or no longer valid.
            var fresh = new Loadout();
            // A fresh Loadout supplies the starter ids used as the preferred fallback. A weapon
            // that is already valid is left alone.
            if (!Valid(Primary, WeaponSlot.Primary))
                Primary = Resolve(WeaponSlot.Primary, fresh.primary);
            if (!Valid(Secondary, WeaponSlot.Secondary))
                Secondary = Resolve(WeaponSlot.Secondary, fresh.secondary);
        }

        /// <summary>
        /// With progression present it picks the weapon. Without it, the preferred id is used only
        /// if valid, else null.
        /// </summary>
        static string Resolve(WeaponSlot slot, string preferred)
        {
            var progression = HeadPoper.Progression.ProgressionService.Current;
            if (progression != null)
                return progression.ResolveLoadoutWeapon(slot, preferred);
            return Valid(preferred, slot) ? preferred : null;
        }

        /// <summary>
        /// Pulls Play's fields back from the last resolved request so reopening the menu shows what
        /// was played rather than a fresh default. Returns false if there's nothing to restore.
        /// </summary>
        public bool RestoreFromLastSession()
        {
            SessionRequest last = GameFlow.LastSession;
            if (last == null)
                return false;

            ModeId = last.ModeId;
            ArenaId = last.ArenaId;
            if (last.Loadout != null)
            {
                // Slot is the source of truth for where each weapon goes.
                for (int i = 0; i < last.Loadout.Count; i++)
                    if (WeaponRegistry.TryGet(last.Loadout[i], out WeaponDefinition def))
                    {
                        // Any slot other than Primary goes to Secondary. Unknown ids are skipped,
                        // and two weapons for one slot leave the later one.
                        if (def.slot == WeaponSlot.Primary)
                            Primary = def.id;
                        else
                            Secondary = def.id;
                    }
            }
            // Re-validates what was restored, so a mode, arena or weapon that is no longer
            // available is replaced.
            EnsureDefaults();
            return true;
        }

        public void Set(WeaponDefinition def)
        {
            // Any slot other than Primary is stored as Secondary.
            if (def.slot == WeaponSlot.Primary)
                Primary = def.id;
            else
                Secondary = def.id;
        }

        public string Get(WeaponSlot slot) => slot == WeaponSlot.Primary ? Primary : Secondary;

        /// <summary>
        /// Null while mode or arena is missing; otherwise a request carrying the resolved weapons.
        /// </summary>
        public SessionRequest ToRequest()
        {
            // Resolves defaults first, so calling this can change the setup's own fields.
            EnsureDefaults();
            if (ModeId == null || ArenaId == null)
                return null;

            // Primary first, then Secondary. Null slots are left out, so the list holds 0–2 ids.
            var loadout = new List<string>(2);
            if (Primary != null)
                loadout.Add(Primary);
            if (Secondary != null)
                loadout.Add(Secondary);
            return new SessionRequest(ModeId, ArenaId, loadout, null);
        }

        bool Contains(string modeId)
        {
            for (int i = 0; i < _modes.Count; i++)
                if (_modes[i].Id == modeId)
                    return true;
            return false;
        }

        static bool Valid(string id, WeaponSlot slot)
        {
            // Null or empty is invalid. The id must exist, belong to this slot and be unlocked.
            return !string.IsNullOrEmpty(id) && WeaponRegistry.TryGet(id, out WeaponDefinition def)
                   && def.slot == slot && MenuData.IsWeaponUnlocked(id);
        }
    }
}
