/*
 * Tests weapons in two ways: full game runs in Free Practice or Waves on the yard, driven by input
 * scripts, and direct calls into WeaponInventory, WeaponSettings and WeaponDefinition. In the game
 * runs, results are read back from the screen prints in the output and from the stats in the
 * profile.json that each run leaves in its data folder. Screens splits the output into prints in
 * order, so a test indexes them by the number of the print step.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using HeadPoper.Targets;
using HeadPoper.Weapons;
using UnityEngine;
using Xunit;

namespace HeadPoper.Tests
{
    /// <summary>The weapon jobs in a Free Practice run on the yard, played with the game's own input.</summary>
    public class WeaponTests
    {
        static GameRun Play(string mode, string script) =>
            GameRun.Play(null, "wait 1s\n" + script + "\nquit\n", "-noupdate", "-hp-start", mode + "@yard");

        /// <summary>The screen prints of the run, in order.</summary>
        static string[] Screens(GameRun run) =>
            run.Output.Split("[Screen]").Skip(1).Select(s => s.Substring(0, s.IndexOf("[/Screen]", StringComparison.Ordinal))).ToArray();

        /// <summary>
        /// Stats can be read only after the run ends, from the profile.json in the run's own data
        /// folder.
        /// </summary>
        static JsonElement Stats(GameRun run) =>
            JsonDocument.Parse(File.ReadAllText(Path.Combine(run.DataDir, "profile.json"))).RootElement.GetProperty("stats");

        static int Lifetime(GameRun run, string key) => Stats(run).GetProperty("lifetime").GetProperty(key).GetInt32();

        [Fact]
        public void AMissHitsTheWallAndAShotAtABotKillsIt()
        {
            var run = Play("free", "aim Wall_E\nwait 1\nmouseclick 0\nwait 0.5s\nprint\naim Head\nwait 1\nmouseclick 0\nwait 0.5s\nprint");
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Contains("[Input] aim at Wall_E", run.Output);
            var screens = Screens(run);
            Assert.Contains("KILLS 0", screens[0]);
            Assert.Contains("KILLS 1", screens[1]);
            Assert.Contains("HEADSHOT", screens[1]);
            // The wall shot counts as a shot but not as a hit, so there are two shots, one hit and
            // one kill.
            Assert.Equal(2, Lifetime(run, "shots"));
            Assert.Equal(1, Lifetime(run, "hits"));
            Assert.Equal(1, Lifetime(run, "kills"));
        }

        [Fact]
        public void RReloadsTheMagazine()
        {
            // The three prints come after one shot, 0.1 s after R and 2.3 s after R, so they show
            // the magazine down one, mid-reload, and full again.
            var run = Play("free", "mouseclick 0\nwait 0.5s\nprint\npress R\nwait 0.1s\nprint\nwait 2.2s\nprint");
            var screens = Screens(run);
            Assert.Contains("POCKET REVOLVER\n  4\n", screens[0]);
            Assert.Contains("RELOADING", screens[1]);
            Assert.Contains("POCKET REVOLVER\n  5\n", screens[2]);
            Assert.DoesNotContain("RELOADING", screens[2]);
            Assert.Equal(1, Stats(run).GetProperty("reloads").GetInt32());
        }

        [Fact]
        public void RightMouseAimsDownSights()
        {
            // The first shot is fired from the hip and the second while button 1 is held, so each
            // counter gets exactly one.
            var run = Play("free", "mouseclick 0\nwait 0.6s\nmousebutton 1 down\nwait 0.5s\nmouseclick 0\nwait 0.2s\nmousebutton 1 up\nwait 0.2s");
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Equal(1, Lifetime(run, "hipShots"));
            Assert.Equal(1, Lifetime(run, "adsShots"));
        }

        [Fact]
        public void OneTwoAndQSwapBetweenThePickupGunAndTheHandgun()
        {
            var run = Play("free", "press F10\nwait 0.2s\naim WeaponPickup\nwait 0.2s\npress E\nwait 0.5s\nprint\n" +
                "press Digit2\nwait 0.5s\nprint\npress Digit1\nwait 0.5s\nprint\npress Q\nwait 0.5s\nprint");
            // Each print is mapped to the held gun by its HUD text: POCKET REVOLVER marks the
            // handgun and LAST MAG the pickup gun.
            var held = Screens(run).Select(s => s.Contains("POCKET REVOLVER") ? "NICKEL" : s.Contains("LAST MAG") ? "PICKUP" : "?").ToArray();
            Assert.Equal(new[] { "PICKUP", "NICKEL", "PICKUP", "NICKEL" }, held);
        }

        [Fact]
        public void ETakesAWeaponPickupAndTheSwappedOutGunDrops()
        {
            // F10 drops the next gun of the registry in front of the player: TAP-9, then MARKSMAN.
            var run = Play("free", "press F10\nwait 0.2s\naim WeaponPickup\nwait 0.2s\nprint\npress E\nwait 0.5s\nprint\n" +
                "press F10\nwait 0.2s\naim WeaponPickup\nwait 0.2s\npress E\nwait 0.5s\naim WeaponPickup\nwait 0.2s\nprint\npress E\nwait 0.5s\nprint");
            var screens = Screens(run);
            Assert.Contains("TRY TAP-9 (LOCKED - THIS RUN ONLY)", screens[0]);
            Assert.Contains("TAP-9\n  LAST MAG", screens[1]);
            Assert.Contains("MARKSMAN\n  LAST MAG", screens[2]);
            // While MARKSMAN is held, the dropped TAP-9 is offered again, and its prompt names the
            // gun it would replace.
            Assert.Contains("TRY TAP-9 (LOCKED - THIS RUN ONLY) (REPLACES MARKSMAN)", screens[2]);
            Assert.Contains("TAP-9\n  LAST MAG", screens[3]);
            // Three takes: TAP-9, MARKSMAN, then TAP-9 again.
            Assert.Equal(3, Stats(run).GetProperty("weaponPickups").GetInt32());
        }

        [Fact]
        public void ETakesAnAmmoPickupWhereAmmoRunsOut()
        {
            // The handgun starts with 20 of its 40 reserve rounds; an ammo crate adds half the cap.
            var run = Play("waves", "press F11\nwait 0.2s\naim AmmoPickup\nwait 0.2s\nprint\npress E\nwait 0.5s\nprint");
            var screens = Screens(run);
            // The crate adds half of the 40-round cap, so the reserve goes from 20 to 20 + 20 =
            // 40.
            Assert.Contains("POCKET REVOLVER\n  5\n  20\n", screens[0]);
            Assert.Contains("TAKE AMMO", screens[0]);
            Assert.Contains("POCKET REVOLVER\n  5\n  40\n", screens[1]);
            Assert.Equal(1, Stats(run).GetProperty("ammoPickups").GetInt32());
        }

        /// <summary>
        /// Stub unlocks: only "nickel" is unlocked, and Trials switches pickup trials on for locked
        /// guns.
        /// </summary>
        sealed class Unlocks : IWeaponUnlocks
        {
            public bool Trials;
            public bool IsWeaponUnlocked(string weaponId) => weaponId == "nickel";
            public bool AllowsPickupTrial(string weaponId) => Trials;
        }

        [Fact]
        public void PickupsTakeUnlockedGunsAndLendLockedOnesOnlyAsTrials()
        {
            var inventory = new GameObject("Inventory").AddComponent<WeaponInventory>();
            var unlocks = new Unlocks();
            inventory.SetUnlocks(unlocks);
            // An unlocked gun is taken for keeps, so trial comes back false.
            Assert.True(inventory.CanTake(WeaponRoster.CreateNickel(), out bool trial) && !trial);
            Assert.False(inventory.CanTake(WeaponRoster.CreatePistol(), out trial));
            unlocks.Trials = true;
            // Once trials are allowed, the locked pistol is taken, but only as a trial.
            Assert.True(inventory.CanTake(WeaponRoster.CreatePistol(), out trial) && trial);
            Assert.False(inventory.CanTake(null, out trial));
            inventory.ForcedWeaponId = "nickel";
            // With ForcedWeaponId set, even the unlocked nickel is refused.
            Assert.False(inventory.CanTake(WeaponRoster.CreateNickel(), out trial));
        }

        [Fact]
        public void AmmoIsFiniteOnlyInWavesAndMultiplayer()
        {
            var settings = new WeaponSettings();
            Assert.False(settings.IsReserveFinite("free"));
            // A null mode counts like Free Practice: the reserve is infinite.
            Assert.False(settings.IsReserveFinite(null));
            Assert.True(settings.IsReserveFinite("waves"));
            Assert.True(settings.IsReserveFinite("mp_ffa"));
        }

        [Fact]
        public void DamageAndReloadTimesFollowTheWeapon()
        {
            var nickel = WeaponRoster.CreateNickel();
            // At 0.5 the nickel does 100 to the head and 10 to the body.
            Assert.Equal(100f, nickel.DamageFor(HitZone.Head, 0.5f));
            Assert.Equal(10f, nickel.DamageFor(HitZone.Body, 0.5f));
            // headInstantKill makes head damage infinite regardless of other fields.
            Assert.Equal(float.PositiveInfinity, new WeaponDefinition { headInstantKill = true }.DamageFor(HitZone.Head));
            Assert.Equal(1.9f, nickel.ReloadDurationFor(3));
            var shells = new WeaponDefinition { reloadStyle = ReloadStyle.PerRound, reloadStartTime = 0.35f, reloadRoundTime = 0.45f };
            // The precision of 3 decimals tolerates float rounding in the summed per-round times.
            Assert.Equal(1.7f, shells.ReloadDurationFor(3), 3);
            Assert.Equal(0.8f, shells.ReloadDurationFor(0), 3);
        }
    }
}
