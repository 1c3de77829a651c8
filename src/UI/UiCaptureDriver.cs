/*
 * Runs one scripted capture pass picked by command-line flags, saving frames as PNG files and a
 * text report to a directory, then quits the application. Begin stores the app services and output
 * directory and starts Run, which tests the flags in a fixed order and hands control to one Run
 * coroutine. The runs move the player rig by teleporting it and setting look angles, wait in real
 * or scaled time, and save frames through Snap, Shot, ShotNow or ShotGameNow; all but Snap also
 * scan the UI hierarchy into the shared _report builder. The spread run drives added keyboard and
 * mouse devices through the input system and keeps its tallies in the _s fields, which ResetAcc
 * clears before each scenario. Flow checks add to _flowFailures, and RunFlows prints that total at
 * the end.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Collections.Generic;
using HeadPoper.Achievements;
using HeadPoper.Bosses;
using HeadPoper.Core;
using HeadPoper.Core.Arena;
using HeadPoper.Core.Flow;
using HeadPoper.Modes;
using HeadPoper.Modes.Challenges;
using HeadPoper.Modes.Defense;
using HeadPoper.Modes.Waves;
using HeadPoper.Player;
using HeadPoper.Progression;
using HeadPoper.Stats;
using HeadPoper.Targets;
using HeadPoper.Targets.Behaviours;
using HeadPoper.Targets.Husks;
using HeadPoper.Weapons;
using HeadPoper.Weapons.Viewmodels;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// Started with a capture directory: walks the screens or a scripted scenario, saves each frame as a PNG,
    /// scans the UI for layout faults, writes a text report and quits.
    /// </summary>
    public sealed partial class UiCaptureDriver : MonoBehaviour
    {
        /// <summary>
        /// Counts failed flow steps across the flows run. Each CheckFlow whose screen check fails
        /// adds one, and so does each FlowShot whose top screen is not the expected one; RunFlows
        /// prints the total in its final line.
        /// </summary>
        int _flowFailures;

        // State for the spread capture: the rig, the HUD crosshair, a wall to shoot at, scripted input devices
        // and the running tallies of where the pellets landed against the drawn cone
        PlayerRig _sRig;
        CrosshairView _sCross;
        Transform _sWall;
        Keyboard _sKb;
        Mouse _sMouse;
        Vector3 _sStartPos;
        float _sStartYaw;
        /// <summary>
        /// Each pellet's distance from the screen centre divided by the target cone radius, for the
        /// current scenario only; Percentile reads its 95th value when the scenario ends, and
        /// ResetAcc empties it.
        /// </summary>
        readonly List<float> _sRatios = new();
        /// <summary>
        /// Pellet impacts projected in the current scenario; this is the denominator of both inside
        /// percentages in the spread table.
        /// </summary>
        int _sRays;
        /// <summary>
        /// Pellets that landed within the target cone radius, with 0.05 px of slack for rounding.
        /// </summary>
        int _sInsideTarget;
        /// <summary>
        /// Pellets that landed within the radius the crosshair actually draws, with the same 0.05
        /// px slack.
        /// </summary>
        int _sInsideShown;
        /// <summary>
        /// Shots fired in the scenario; divides the target radius sum and the move fraction sum
        /// into per-shot means.
        /// </summary>
        int _sShots;
        double _sSumTarget;
        /// <summary>
        /// Sum of drawn radius over target radius, added once per pellet whenever the target radius
        /// is above 0.5 px; divided by _sRatioCount it gives the shown/target column.
        /// </summary>
        double _sSumShownRatio;
        int _sRatioCount;
        float _sMaxTarget;
        float _sMaxRatio;
        float _sTargetSum;
        /// <summary>
        /// When true, Sample draws a dot for each pellet and first clears the earlier dots, unless
        /// _sKeep holds them.
        /// </summary>
        bool _sDotsOn;
        RectTransform _sDotRoot;
        readonly List<Image> _sDots = new();
        /// <summary>
        /// Horizontal speed over the motor's base speed, summed once per shot, so its mean shows
        /// how far into a move each scenario really was.
        /// </summary>
        float _sMoveFractionSum;
        /// <summary>
        /// Shots fired while the motor reported not grounded, which shows whether the airborne
        /// scenario really sampled in the air.
        /// </summary>
        int _sAirborne;
        /// <summary>
        /// True only for the length of one Sample call made through SampleKeepDots, so that the
        /// ClearDots call inside Sample leaves earlier dots in place.
        /// </summary>
        bool _sKeep;

        /// <summary>
        /// Shared report every run appends to; the UI scans and screen checks also write into it,
        /// and Run or the run itself writes it to a text file at the end.
        /// </summary>
        readonly StringBuilder _report = new();
        /// <summary>
        /// Set by Begin; its UiRoot is the hierarchy that Shot, ShotNow, ShotGameNow and Settle
        /// scan.
        /// </summary>
        AppServices _app;
        /// <summary>
        /// Output directory for every PNG and text file; Begin creates it before any run starts.
        /// </summary>
        string _dir;

        /// <summary>
        /// -hp-capture-bosses: runs a boss wave for the intro banner, then stages every boss with every move
        /// fired against a decoy, shot at the telegraph and in the action, and ends on the hp bar and the kill.
        /// </summary>
        IEnumerator RunBosses()
        {
            var sb = new StringBuilder();
            var rig = GameContext.Current != null ? GameContext.Current.Player : null;
            var director = BossDirector.Current;
            var waves = HeadPoper.Modes.ModeManager.Current != null ? HeadPoper.Modes.ModeManager.Current.CurrentMode as WavesMode : null;
            // All three are needed: the rig is moved for every shot, the director spawns and
            // clears the bosses, and the Waves settings steer the intro wave.
            if (rig == null || director == null || waves == null) { _report.AppendLine("bosses: no player, director or Waves mode"); yield break; }
            LogScreen(sb);

            // The player's own boss target; it is switched off while each boss is staged and on
            // again after its moves.
            var playerTarget = rig.GetComponent<PlayerBossTarget>();
            // A stand-in target the bosses aim at instead of the player
            var decoy = new CaptureDecoy();
            // "-hp-capture-boss <id>" runs one boss only
            var only = ArgValue("-hp-capture-boss");

            // The stage sits 17 m ahead of the player spawn along its facing; right is the spawn's
            // rightward direction on the ground plane, used to set the decoy and cameras off to
            // one side.
            var spawn = GameContext.Current.Arena.PlayerSpawnPosition;
            var fwd = GameContext.Current.Arena.PlayerSpawnRotation * Vector3.forward;
            var right = Vector3.Cross(Vector3.up, fwd);
            var stage = spawn + fwd * 17f;
            // The wave run is pointed at one boss: the one asked for, or the first on the roster
            var shown = string.IsNullOrEmpty(only) ? BossRoster.Order[0] : only;
            // The run starts at wave 5 after a 0.2 s delay, with no escorts, and the director is
            // told which boss to bring.
            waves.Settings.startWave = 5;
            waves.Settings.firstWaveDelay = 0.2f;
            waves.Settings.bossEscortShare = 0f;   // the run is only about the boss
            director.ForcedBossId = shown;
            // The camera is placed before the restart and again one frame after it, so the view
            // holds whatever the restart did to the rig.
            View(rig, spawn, stage + Vector3.up * 2f);
            HeadPoper.Modes.ModeManager.Current.Restart();
            yield return null;
            View(rig, spawn, stage + Vector3.up * 2f);
            waves.StartRun();
            rig.Health.Invulnerable = true;   // the run really ends otherwise
            var begin = Time.time;
            // Up to five seconds for the boss to arrive, then until its intro is about half way
            while (Time.time - begin < 5f && director.IntroBoss == null) yield return null;
            while (director.IntroProgress < 0.48f && director.IntroBoss != null) yield return null;
            // The first boss in the director's list is framed if one arrived; if none came within
            // the five seconds, the banner is shot from the earlier view.
            var boss = director.Bosses.Count > 0 ? director.Bosses[0] : null;
            if (boss != null) View(rig, spawn, boss.transform.position + Vector3.up * 2.2f);  // so the banner and the boss are in frame
            HideHands(rig);
            yield return Snap("boss-intro-banner");
            while (director.IntroActive) yield return null;

            sb.AppendLine($"wave {waves.Wave} boss wave={waves.IsBossWave} boss={boss?.Definition.Id}");
            LogScreen(sb);

            foreach (var def in BossRoster.All)
            {
                if (!string.IsNullOrEmpty(only) && def.Id != only) continue;
                // The previous boss and any husks are cleared, so each staging starts with only
                // the new boss in the arena.
                director.Clear();
                waves.Husks.DespawnAll();

                var boss2 = director.DebugSpawn(def.Id, stage, true);
                // A failed spawn is logged and the loop moves on to the next boss.
                if (boss2 == null) { sb.AppendLine($"{def.Id}: spawn failed"); continue; }
                // Held in place and unhurt while it is staged
                boss2.Brain.Frozen = true;
                boss2.Invulnerable = true;
                sb.AppendLine($"{def.Id}: spawned at {boss2.transform.position} agentType={boss2.Agent.agentTypeID} onNav={boss2.Agent.isOnNavMesh} hp={boss2.Target.MaxHealth}");
                // What the head renders with, so a missing or mis-scaled mesh shows in the log
                var renderer = boss2.Rig.Head.GetComponent<MeshRenderer>();
                var mf = boss2.Rig.Head.GetComponent<MeshFilter>();
                sb.AppendLine($"  head pos {boss2.Rig.Head.position} scale {boss2.Rig.Head.lossyScale} renderer {(renderer != null ? $"{renderer.enabled} {(renderer.sharedMaterial != null ? renderer.sharedMaterial.name : "no mat")}" : "none")} mesh {(mf != null && mf.sharedMesh != null ? $"{mf.sharedMesh.name} v{mf.sharedMesh.vertexCount}" : "none")} active {boss2.Rig.Head.gameObject.activeInHierarchy}");
                var bossPos = boss2.transform.position;
                // Unit direction from the boss toward the player spawn; the decoy and every camera
                // below are placed along it.
                var toCam = (spawn - bossPos).normalized;
                playerTarget.enabled = false;     // only the decoy is a target while the moves are staged
                decoy.Position = bossPos + toCam * 6.5f + right * 3.5f;
                BossTargets.Register(decoy);
                // The boss is turned toward a point 60% of the way from the decoy to the spawn, so
                // it stays aimed near the decoy while turning partly toward the camera.
                boss2.Brain.FaceInstant((Vector3.Lerp(decoy.Position, spawn, 0.6f)) - bossPos);
                yield return new WaitForSecondsRealtime(0.8f);

                // A close look at the boss before its moves are fired
                var closeFrom = bossPos + toCam * 7.5f + right * 1.4f;
                boss2.Brain.FaceInstant(closeFrom - bossPos);
                yield return new WaitForSecondsRealtime(0.3f);
                View(rig, closeFrom, bossPos + Vector3.up * 2.1f);
                HideHands(rig);
                yield return Snap($"boss-{def.Id}-closeup");
                sb.AppendLine($"  closeup cam {rig.transform.position} boss {boss2.transform.position}");
                // Default camera for each move: 15 m toward the spawn and 2.5 m to the side, far
                // enough out to fit the boss and the decoy.
                var viewFrom = bossPos + toCam * 15f + right * 2.5f;

                foreach (var ab in def.Abilities)
                {
                    // Each move starts from the staged spot. The agent is warped when it is
                    // enabled and on the NavMesh; otherwise the transform is moved directly.
                    if (boss2.Agent.enabled && boss2.Agent.isOnNavMesh) boss2.Agent.Warp(bossPos);
                    else boss2.transform.position = bossPos;
                    // A melee move only reaches what stands close, so its decoy stands just in front;
                    // every other move is aimed at one further out
                    decoy.Position = ab.kind != BossAbilityKind.Melee
                        ? bossPos + toCam * 6.5f + right * 3.5f
                        : bossPos + toCam * 2.2f + right * 0.6f;
                    boss2.Brain.FaceInstant(decoy.Position - bossPos);
                    // Camera aim point 40% of the way from the boss to the decoy and 1.4 m up, so
                    // both are in frame.
                    var want = Vector3.Lerp(bossPos, decoy.Position, 0.4f) + Vector3.up * 1.4f;
                    // A charge runs along its own path, so the camera stands side-on to it, a few steps off
                    // the line
                    var shotFrom = viewFrom;
                    if (ab.kind == BossAbilityKind.Charge)
                    {
                        // A point 7 m along the boss-to-decoy line; the camera stands 13 m to the
                        // left of that line, looking at the point 1.2 m up.
                        var stand = bossPos + (decoy.Position - bossPos).normalized * 7f;
                        shotFrom = stand + Vector3.Cross(Vector3.up, (decoy.Position - bossPos).normalized) * -13f;
                        want = stand + Vector3.up * 1.2f;
                    }
                    View(rig, shotFrom, want);
                    yield return new WaitForSecondsRealtime(0.2f);
                    // Whether ForceAbility accepted the move is only logged; the telegraph and
                    // action shots are taken either way.
                    bool forced = boss2.Brain.ForceAbility(ab.id);
                    // A recovery would walk a staged boss across the arena and take its spawn spot
                    // with it, which is not what the shot is supposed to look like
                    boss2.Brain.Frozen = true;
                    sb.AppendLine($"  {ab.id} forced={forced}");
                    // The telegraph is shot about two thirds into the windup
                    yield return WaitScaled(ab.windup * 0.65f);
                    // The rig is placed again before each snap, so anything that moved it during
                    // the wait is undone.
                    View(rig, shotFrom, want);
                    HideHands(rig);
                    yield return Snap($"boss-{def.Id}-{ab.id}-1-telegraph");
                    // The rest of the windup plus a per-kind delay. For example, a Shockwave with
                    // a 1.0 s windup is shot at 0.65 s for the telegraph and at 0.65 + 0.35 + 0.55
                    // = 1.55 s for the action.
                    yield return WaitScaled(ab.windup * 0.35f + ActionDelay(ab));
                    View(rig, shotFrom, want);
                    HideHands(rig);
                    yield return Snap($"boss-{def.Id}-{ab.id}-2-action");
                    sb.AppendLine($"    hud numbers {BossHud.Current?.ActiveNumbers} distortion {BossHud.Current?.DistortionAlpha:0.00} :: {BossHud.Current?.Describe()}");
                    sb.AppendLine($"    cam {rig.transform.position} boss {boss2.transform.position} decoy {decoy.Position}");

                    // Wait until the move has played out, so its recovery does not land inside the next
                    // shot; the cap is only a stop in case one never finishes
                    float recover = 0f;
                    // recover adds scaled frame time, so under a slowed clock the six-second cap
                    // stretches along with the move.
                    while (boss2.Brain.CurrentAbility != null && recover < 6f) { recover += Time.deltaTime; yield return null; }
                    sb.AppendLine($"  {ab.id} done in +{recover:0.0}s staggered={boss2.Brain.Staggered}");
                    yield return new WaitForSecondsRealtime(0.6f);
                    // Every hazard the move left under the hazard root is destroyed, so the next
                    // move's shots start without them.
                    ClearHazards(director);
                }
                // The decoy is removed and the player target is switched back on, so the next
                // boss, or the finale, can target the player again.
                BossTargets.Unregister(decoy);
                playerTarget.enabled = true;
            }
            // The staged bosses are cleared before the finale, so only the finale boss is in the
            // arena.
            director.Clear();
            {
                // The wave's boss once more, hurt for the hp bar and then killed for the death sequence
                var finale = director.DebugSpawn(shown, stage, true);
                if (finale != null)
                {
                    // Frozen so it stays in frame, but not made invulnerable, so the hits below
                    // take effect.
                    finale.Brain.Frozen = true;
                    View(rig, spawn, finale.transform.position + Vector3.up * 2.2f);
                    var headPart = finale.Rig.Head.GetComponent<Hitbox>();
                    var bodyPart = finale.Bot.Body.GetComponent<Hitbox>();
                    yield return new WaitForSecondsRealtime(0.8f);

                    // A body shot worth a good share of its health, then a headshot, so the bar shows a
                    // fight under way rather than a full or empty one
                    bodyPart.ReceiveHit(finale.Bot.Body.position, Vector3.back, Vector3.forward,
                        finale.Target.MaxHealth * 0.42f / Mathf.Max(0.05f, finale.Definition.BodyMultiplier),
                        new DamageSource("rifle", 1, 1));
                    yield return new WaitForSecondsRealtime(0.9f);
                    // Infinite damage on the head; whatever health the boss keeps after it is what
                    // the hp bar shows, and its fraction and phase are logged after the snap.
                    headPart.ReceiveHit(finale.Rig.Head.position, Vector3.back, Vector3.forward, float.PositiveInfinity,
                        new DamageSource("rifle", 2, 1));
                    yield return null;
                    HideHands(rig);
                    sb.AppendLine($"hp bar: hud numbers {BossHud.Current?.ActiveNumbers} :: {BossHud.Current?.Describe()}");
                    yield return Snap("boss-hp-bar");
                    sb.AppendLine($"hp bar: {finale.HealthFraction:0.00} phase={finale.Phase}");
                    yield return new WaitForSecondsRealtime(1.2f);

                    // Camera 11 m from the boss toward the spawn, looking 2 m up its body for the
                    // kill.
                    View(rig, finale.transform.position + ((spawn - finale.transform.position).normalized) * 11f,
                         finale.transform.position + Vector3.up * 2f);
                    yield return new WaitForSecondsRealtime(0.3f);
                    // The rest of its health off the body, then the head for the killing blow
                    bodyPart.ReceiveHit(finale.Bot.Body.position, Vector3.back, Vector3.forward,
                        finale.Target.Health / Mathf.Max(0.05f, finale.Definition.BodyMultiplier) * 0.98f,
                        new DamageSource("rifle", 3, 1));
                    headPart.ReceiveHit(finale.Rig.Head.position, Vector3.back, Vector3.forward, float.PositiveInfinity,
                        new DamageSource("rifle", 4, 1));
                    sb.AppendLine($"kill: alive={finale.IsAlive} timeScale={Time.timeScale:0.00}");
                    // These waits are in real time, so a slowed time scale does not stretch the
                    // gaps between the kill shots.
                    yield return new WaitForSecondsRealtime(0.2f); // into the slow-down
                    HideHands(rig);
                    yield return Snap("boss-kill-1-slowmo");
                    sb.AppendLine($"kill +0.2s timeScale={Time.timeScale:0.00}");
                    // A plague burst death takes longer to reach its burst and its banner
                    yield return new WaitForSecondsRealtime(finale.Definition.Death == BossDeathKind.PlagueBurst ? 0.935f : 0.35f);
                    yield return Snap("boss-kill-2-burst");
                    yield return new WaitForSecondsRealtime(finale.Definition.Death == BossDeathKind.PlagueBurst ? 1.4f : 0.5f);
                    yield return Snap("boss-kill-3-banner");
                }
            }
            LogScreen(sb);
            // The log goes both into the shared report and into bosses.txt on its own.
            _report.AppendLine(sb.ToString());
            File.WriteAllText(Path.Combine(_dir, "bosses.txt"), sb.ToString());
        }

        // A target for the bosses that stands where it is put and never takes damage or knockback
        sealed class CaptureDecoy : IBossTarget
        {
            public Vector3 Position;
            /// <summary>
            /// Fixed id the decoy registers with among the boss targets.
            /// </summary>
            public int Id => 99;
            public bool IsAlive => true;
            public Vector3 Feet => Position;
            /// <summary>
            /// Eye height 1.6 m above the feet, the same offset View uses for the camera eye.
            /// </summary>
            public Vector3 Eye => Position + Vector3.up * 1.6f;
            public Vector3 Velocity => Vector3.zero;
            public bool Grounded => true;
            /// <summary>
            /// Returning false reports that no damage was applied.
            /// </summary>
            public bool ApplyHazardDamage(float amount, Vector3 from) => false;  // never counted, never shoved
            public void Knockback(Vector3 v) { }
        }

        // The health fractions the damage capture poses husks at, full down to nearly dead
        static readonly float[] DamageLevels = { 1f, 0.75f, 0.5f, 0.25f, 0.1f };

        /// <summary>
        /// Hides the first-person viewmodel, when the rig has one, so it does not cover the subject
        /// of the shot.
        /// </summary>
        static void HideHands(PlayerRig rig) { if (rig.Viewmodel != null) rig.Viewmodel.Hidden = true; }

        /// <summary>
        /// Logs the screen size, the fullscreen mode and an fps estimate from the smoothed frame
        /// time; the 0.0001 floor keeps the division finite on a zero delta.
        /// </summary>
        static void LogScreen(StringBuilder log)
        {
            var line = $"[UiCapture] screen {Screen.width}x{Screen.height} mode={Screen.fullScreenMode} fps~{1f / Mathf.Max(0.0001f, Time.smoothDeltaTime):0}";
            Debug.Log(line);
            log.AppendLine(line);
        }

        /// <summary>
        /// Scaled-time delay after the windup ends before the action shot, by ability kind; any
        /// kind not listed waits 0.06 s.
        /// </summary>
        static float ActionDelay(BossAbilityDef a) => a.kind switch
        {
            // Capture while the projectile is still travelling, so the falling arc is on screen
            BossAbilityKind.ArcThrow => a.flightTime * 0.55f,
            // The cloud only appears later, so hold on it longer and show it doing what it does
            BossAbilityKind.Cloud => 1f,
            BossAbilityKind.Shockwave => 0.55f,
            BossAbilityKind.Scream => 0.5f,
            // Halfway through its time in the air
            BossAbilityKind.Leap => a.active * 0.5f,
            // Wound up on its spot a moment, then away along its path
            BossAbilityKind.Charge => 0.45f,
            _ => 0.06f,   // a hit is already landing as the windup ends
        };

        /// <summary>Waits in scaled game time, so a slowed clock stretches the wait along with the fight.</summary>
        static IEnumerator WaitScaled(float seconds)
        {
            // A zero or negative length ends without waiting a frame.
            float end = Time.time + seconds;
            while (Time.time < end) yield return null;
        }

        /// <summary>
        /// Teleports the rig's feet to a point and turns the look so the eye, 1.6 m above the feet,
        /// faces lookAt. Yaw comes from atan2(x, z) and pitch from the rise over the flat distance,
        /// with the sign flipped so a target above the eye gives a negative pitch; for example, a
        /// target 10 m ahead and 10 m above the eye gives yaw 0 and pitch -45.
        /// </summary>
        static void View(PlayerRig rig, Vector3 feet, Vector3 lookAt)
        {
            // Snapped onto the ground when it is close, so the camera does not hover above the floor
            var ground = BossWorld.GroundY(feet);
            // Only ground within 2 m of the requested height is used; farther than that, the given
            // height is kept, so an elevated viewpoint is not pulled down.
            if (Mathf.Abs(ground - feet.y) < 2f) feet.y = ground;
            rig.Motor.Teleport(feet);
            var eye = feet + Vector3.up * 1.6f;
            var d = lookAt - eye;
            float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            float pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
            rig.Look.SetAngles(yaw, pitch);
        }

        /// <summary>
        /// Walks the hazard root's children from last to first and destroys each; Destroy takes
        /// effect at the end of the frame, so the child count read at the start stays valid for the
        /// whole loop.
        /// </summary>
        static void ClearHazards(BossDirector director)
        {
            var root = director.World.HazardRoot;
            for (int i = root.childCount - 1; i >= 0; i--) Destroy(root.GetChild(i).gameObject);
        }

        /// <summary>
        /// -hp-capture-damage: lines up five walkers and five brutes at the DamageLevels health
        /// fractions and stages the warden at 40% health. It then makes the first walker flinch and
        /// shoots five views. It stops with a report line unless there is a player, a husk spawner
        /// that prepares, and a boss director.
        /// </summary>
        IEnumerator RunDamage()
        {
            var rig = GameContext.Current != null ? GameContext.Current.Player : null;
            var spawner = FindFirstObjectByType<HuskSpawner>();
            var director = BossDirector.Current;
            if (rig == null || spawner == null || director == null || !spawner.Prepare())
            {
                _report.AppendLine("damage: no player / spawner / director"); yield break;
            }
            rig.Health.Invulnerable = true;
            HideHands(rig);

            // A fresh WaveSettings only supplies the walker and brute variants to spawn.
            var waves = new WaveSettings();
            var spawn = GameContext.Current.Arena.PlayerSpawnPosition;
            var fwd = GameContext.Current.Arena.PlayerSpawnRotation * Vector3.forward;
            var right = Vector3.Cross(Vector3.up, fwd);

            var walkers = new Husk[DamageLevels.Length];
            var brutes = new Husk[DamageLevels.Length];
            for (int i = 0; i < DamageLevels.Length; i++)
            {
                // (i - 2) spreads the five husks either side of the centre line: offsets of -2 to
                // +2 times 2.2 m for the walkers at 14 m, and 3.4 m for the brutes at 21 m, so the
                // middle one, at half health, stands on the line.
                walkers[i] = PlaceHusk(spawner, waves.walker, spawn + fwd * 14f + right * ((i - 2) * 2.2f), fwd, DamageLevels[i]);
                brutes[i] = PlaceHusk(spawner, waves.brute, spawn + fwd * 21f + right * ((i - 2) * 3.4f), fwd, DamageLevels[i]);
            }

            // The warden stands 26 m ahead and 11 m to the left, with a yaw from the reversed
            // spawn facing, so it is turned back toward the spawn side.
            var boss = director.RemoteStage(BossRoster.Get("warden"), BossScaling.One,
                spawn + fwd * 26f - right * 11f, Mathf.Atan2(-fwd.x, -fwd.z) * Mathf.Rad2Deg, 0f);
            // The warden's entrance plays out before its health is set
            yield return new WaitForSeconds(4f);
            boss.Target.SetHealthSilently(boss.Target.MaxHealth * 0.4f);

            // A few hits on the first walker, so the flinch is on the screen
            var walker = walkers[0].Bot.Target;
            Hitbox body = null;
            // The last body hitbox in the list is used; without one, the flinch hits are skipped.
            for (int i = 0; i < walker.Hitboxes.Count; i++) if (walker.Hitboxes[i].Zone == HitZone.Body) body = walker.Hitboxes[i];
            if (body != null)
            {
                var hitAt = walkers[0].transform.position + Vector3.up;
                // Four hits of 0.1 damage, spread across the body at offsets of -0.18, -0.06, 0.06
                // and 0.18 m, rising 0.08 m each time, and 0.3 m toward the player.
                for (int b = 0; b < 4; b++)
                    walker.ApplyHit(body, hitAt + right * ((b - 1.5f) * 0.12f) - fwd * 0.3f + Vector3.up * (b * 0.08f), -fwd, fwd, 0.1f);
            }
            yield return new WaitForSeconds(0.7f);     // the flinch settles before the picture

            // Wide first, then close on the walkers, then the brutes, then the boss, then the arena
            View(rig, spawn, spawn + fwd * 14f + Vector3.up * 1.3f);
            yield return Snap("damage-wide");
            View(rig, spawn + fwd * 7f, spawn + fwd * 14f + Vector3.up * 1.2f);
            yield return Snap("damage-walkers");
            View(rig, spawn + fwd * 9f, spawn + fwd * 21f + Vector3.up * 1.4f);
            yield return Snap("damage-brutes");
            var bp = boss.transform.position;
            // Flattened, so the camera stands 13 m from the boss on level ground rather than along
            // a slope.
            var toward = (spawn - bp); toward.y = 0f;
            _report.AppendLine($"damage boss at {bp} hp {boss.HealthFraction}");
            View(rig, bp + toward.normalized * 13f, bp + Vector3.up * 2.4f);
            yield return Snap("damage-boss");
            // From behind the spawn, down the line of the arena
            View(rig, spawn - fwd * 6f, spawn + fwd * 14f + Vector3.up * 1f);
            yield return Snap("damage-far");
        }

        /// <summary>Freeze a husk where the capture wants it, at a given health fraction, facing the player.</summary>
        static Husk PlaceHusk(HuskSpawner spawner, HuskVariant variant, Vector3 at, Vector3 fwd, float fraction)
        {
            // Snapped to the NavMesh within 4 m when a point is found; otherwise the requested
            // point is kept.
            if (NavMesh.SamplePosition(at, out var nav, 4f, NavMesh.AllAreas)) at = nav.position;
            var husk = spawner.SpawnAt(variant, at, 1f);
            if (husk == null) return null;
            // Behaviour and agent are switched off first, so the position and facing set after
            // them stay put.
            husk.Bot.SetBehaviour(null);                 // nothing to move it out of the frame
            if (husk.Agent != null) husk.Agent.enabled = false;
            husk.transform.position = at;
            husk.transform.rotation = Quaternion.LookRotation(-fwd, Vector3.up);   // turned toward the player
            // Health is set without the usual hit effects, straight to the given fraction of the
            // maximum.
            husk.Bot.Target.SetHealthSilently(husk.Bot.Target.MaxHealth * fraction);
            return husk;
        }

        /// <summary>Capture a frame at a point in a timeline that was set before it ran.</summary>
        IEnumerator SnapAt(string name, float t0, float at)
        {
            while (Time.realtimeSinceStartup - t0 < at) yield return null;
            // t0 is taken just before the event. Each call waits until `at` real seconds have
            // passed since then, so several SnapAt calls on one t0 land at fixed offsets even
            // though each capture takes frames; if the time has already passed, it captures on the
            // next end of frame.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"), CaptureScale);
        }

        /// <summary>
        /// Unlike View, resets the rig to the point with no ground snap and aims from the camera's
        /// actual position. Pitch is the negated arcsine of the unit direction's height, so a
        /// target level with the camera gives 0.
        /// </summary>
        static void LookAt(PlayerRig rig, Vector3 from, Vector3 at)
        {
            rig.ResetTo(from, Quaternion.identity);
            var eye = rig.Camera.transform.position;
            var d = (at - eye).normalized;
            rig.Look.SetAngles(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, -Mathf.Asin(d.y) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// -hp-capture-defense: the build ghost, a row of towers built and upgraded, the towers firing on a wave,
        /// a helmet being knocked off, the tower panel, then the defense arena select and upgrades screens.
        /// </summary>
        IEnumerator RunDefense()
        {
            var log = new StringBuilder();
            // Real-time waits let the session settle before the cursor is locked and the run
            // checks the mode.
            yield return new WaitForSecondsRealtime(3f);
            CursorLock.Lock();
            yield return new WaitForSecondsRealtime(1.5f);
            var mode = ModeManager.Current.CurrentMode as DefenseMode;
            var rig = GameContext.Current.Player;
            // Outside a defense arena, the run writes only the reason to defense.txt and stops.
            if (mode == null || !mode.Available)
            {
                log.AppendLine("not in a defense arena");
                File.WriteAllText(Path.Combine(_dir, "defense.txt"), log.ToString());
                yield break;
            }
            var b = mode.Builder;
            var lay = mode.Layout;
            mode.DebugGrant(6000, true);
            rig.Health.Invulnerable = true;
            log.AppendLine($"phase={mode.Phase} wave={mode.Wave} scrap={mode.Scrap} pads={lay.pads.Count} lanes={lay.lanes.Count}");

            // Third waypoint of the first lane, or its last one when the lane has fewer than
            // three.
            var gate = lay.lanes[0].waypoints[Mathf.Min(2, lay.lanes[0].waypoints.Count - 1)];
            var order = new List<int>();
            for (int i = 0; i < lay.pads.Count; i++) order.Add(i);
            // Pad indices sorted by flat distance to that waypoint, nearest first; order[k] is the
            // index of the k-th nearest pad.
            order.Sort((x, y) => LanePath.Flat(lay.pads[x].position, gate).CompareTo(LanePath.Flat(lay.pads[y].position, gate)));

            // The build ghost over the pad nearest the lane, with the builder's ray aimed at it
            var p0 = lay.pads[order[0]].position;
            var away = lay.basePosition - p0; away.y = 0f;
            // Flat direction from the pad to the base; when the pad sits within 0.1 m of the base,
            // back is used instead.
            away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.back;
            LookAt(rig, p0 + away * 7f + Vector3.up * 0.2f, p0 + Vector3.up * 0.8f);
            b.SetBuildMode(true);
            b.Select(0);
            var camPos = rig.Camera.transform.position;
            // The builder's ray is set from the camera toward the pad centre, so the ghost appears
            // there without any mouse input.
            b.ScriptRay = new Ray(camPos, (p0 - camPos).normalized);
            yield return new WaitForSecondsRealtime(0.8f);
            log.AppendLine($"ghost pad={b.GhostPad} ok={b.GhostOk} camFwd={rig.Camera.transform.forward:F2}");
            yield return Snap("defense-1-build-ghost");

            // One of each tower on the nearest pads, the first upgraded twice and the second once
            var kinds = new[] { "turret", "shatter", "frost", "mortar", "marksman", "turret" };
            for (int i = 0; i < kinds.Length && i < order.Count; i++)
            {
                bool built = mode.TryBuild(order[i], mode.Settings.Tower(kinds[i]));
                log.AppendLine($"build {kinds[i]} on pad {order[i]}: {built}");
            }
            var first = mode.Towers[order[0]];
            mode.TryUpgrade(first);
            mode.TryUpgrade(first);
            if (mode.Towers[order[1]] != null) mode.TryUpgrade(mode.Towers[order[1]]);
            // Script ray cleared and build mode turned off, so the builder goes back to the
            // camera's own aim.
            b.ScriptRay = null;
            b.SetBuildMode(false);
            yield return new WaitForSecondsRealtime(0.3f);

            // Starts the wave, so husks walk the lanes toward the towers.
            mode.Ready();
            log.AppendLine($"wave {mode.Wave} started, remaining {mode.Remaining}");
            var mid = Vector3.zero;
            // Mean position of the four nearest pads, each weighted a quarter.
            for (int i = 0; i < 4 && i < order.Count; i++) mid += lay.pads[order[i]].position * 0.25f;

            // Up to forty seconds for a husk to walk into range of the towers
            float t0 = Time.realtimeSinceStartup;
            bool inRange = false;
            // Up to 40 s of real time; the loop ends on the first frame any living husk is within
            // 9 m of the pad centre on the flat.
            while (Time.realtimeSinceStartup - t0 < 40f)
            {
                foreach (var husk in mode.Husks)
                    if (husk.IsAlive && LanePath.Flat(husk.transform.position, mid) < 9f) { inRange = true; break; }
                if (inRange) break;
                yield return null;
            }
            yield return new WaitForSecondsRealtime(1.5f);
            DefenseHusk nearest = null;
            // The living husk flat-nearest the pad centre; the camera aims 1 m above it, or at the
            // pad centre when no husk is alive.
            foreach (var husk in mode.Husks)
                if (husk.IsAlive && (nearest == null || LanePath.Flat(husk.transform.position, mid) < LanePath.Flat(nearest.transform.position, mid)))
                    nearest = husk;
            var focus = nearest != null ? nearest.transform.position + Vector3.up : mid;
            // The camera stands 6 m from the pad centre on the side away from the focus, falling
            // back to the away-from-base direction when the two nearly coincide.
            var fromMid = mid - focus; fromMid.y = 0f;
            fromMid = fromMid.sqrMagnitude > 0.01f ? fromMid.normalized : away;
            LookAt(rig, mid + fromMid * 6f, focus);
            yield return new WaitForSecondsRealtime(0.4f);
            log.AppendLine($"husks near towers={inRange} alive={mode.Husks.Count} scrap={mode.Scrap} base={mode.BaseHealth}");
            yield return Snap("defense-2-towers-firing");
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Snap("defense-2b-towers-firing");

            // A helmeted husk held still, down to its last helmet hit, then the pop and the helmet in flight
            DefenseHusk target = null;
            foreach (var husk in mode.Husks)
                if (husk.IsAlive && husk.HasHelmet) { target = husk; break; }
            if (target != null)
            {
                var head = target.Husk.Bot.Head.position;
                var side = Vector3.Cross(Vector3.up, target.transform.forward).normalized;
                LookAt(rig, target.transform.position + side * 1.6f + target.transform.forward * 4.2f, head);
                // All helmet hits but one are taken off at once, and the husk is stunned for 3 s
                // of game time, so it holds still for the pop.
                if (target.HelmetHits > 1) target.ChipHelmet(target.HelmetHits - 1, true, 1);
                target.StunUntil = Time.time + 3f;
                yield return new WaitForSecondsRealtime(0.4f);
                // The head is read again after the wait and the camera aimed again, in case the
                // husk moved.
                head = target.Husk.Bot.Head.position;
                LookAt(rig, target.transform.position + side * 1.6f + target.transform.forward * 4.2f, head);
                yield return Snap("defense-3a-helmet-before");
                // The pop and the helmet in flight are captured 0.12 s and 0.35 s of real time
                // after the final chip.
                float tp = Time.realtimeSinceStartup;
                bool popped = target.ChipHelmet(1, true, 1);
                yield return SnapAt("defense-3b-helmet-pop", tp, 0.12f);
                yield return SnapAt("defense-3c-helmet-flying", tp, 0.35f);
                log.AppendLine($"helmet popped={popped}");
            }
            else log.AppendLine("no helmeted husk found");

            // The panel of the upgraded tower, opened the way a player holding E would
            if (first != null)
            {
                var at = first.Position;
                LookAt(rig, at + away * 5f + Vector3.up * 0.2f, at + Vector3.up * 1.2f);
                var cam = rig.Camera.transform.position;
                // The panel is opened the way aiming and holding E would: a scripted ray at the
                // tower 1.2 m up and a forced E hold.
                b.ScriptRay = new Ray(cam, (at + Vector3.up * 1.2f - cam).normalized);
                b.DebugHoldE = true;
                yield return new WaitForSecondsRealtime(0.8f);
                log.AppendLine($"panel open={b.PanelOpen} look={(b.LookTower != null ? b.LookTower.Def.id + " L" + b.LookTower.Level : "none")}");
                yield return Snap("defense-4-tower-panel");
                b.DebugHoldE = false;
                b.ScriptRay = null;
            }

            // Some cores and two perks owned, so the upgrades screen has something in every state
            var progression = ProgressionService.Current;
            if (progression != null)
            {
                // 24 cores and two perks are added to the loaded profile, each perk only if it is
                // not already owned.
                progression.Profile.defense.cores += 24;
                if (!progression.Profile.defense.perks.Contains("scrap_1")) progression.Profile.defense.perks.Add("scrap_1");
                if (!progression.Profile.defense.perks.Contains("dmg_1")) progression.Profile.defense.perks.Add("dmg_1");
            }
            GameFlow.ReturnToMenu();
            yield return new WaitForSecondsRealtime(3f);
            var fe = FrontEnd.Current;
            // The setup is switched to defense before the arena select is pushed, so that screen
            // shows the defense arenas.
            fe.Setup.ModeId = "defense";
            fe.Setup.EnsureDefaults();
            fe.Push(fe.Arenas, true);
            yield return Shot("defense-5-arena-select");
            fe.Push(fe.DefenseUpgrades, true);
            yield return Shot("defense-6-upgrades");
            _report.AppendLine(log.ToString());
            File.WriteAllText(Path.Combine(_dir, "defense.txt"), log.ToString());
        }

        // -hp-capture-defense-ui: the tower panel with enough scrap for the tower shown and without it, plus the
        // lane as the enemies walk it
        IEnumerator RunDefenseUi()
        {
            // Same settle, lock and arena check as the full defense run, but without a report
            // file; the run ends quietly outside a defense arena.
            yield return new WaitForSecondsRealtime(3f);
            CursorLock.Lock();
            yield return new WaitForSecondsRealtime(1.5f);
            var mode = ModeManager.Current.CurrentMode as DefenseMode;
            var rig = GameContext.Current.Player;
            if (mode == null || !mode.Available) yield break;
            var b = mode.Builder;
            var lay = mode.Layout;
            rig.Health.Invulnerable = true;
            mode.DebugGrant(2000, true);

            var gate = lay.lanes[0].waypoints[Mathf.Min(2, lay.lanes[0].waypoints.Count - 1)];
            var order = new List<int>();
            for (int i = 0; i < lay.pads.Count; i++) order.Add(i);
            order.Sort((x, y) => LanePath.Flat(lay.pads[x].position, gate).CompareTo(LanePath.Flat(lay.pads[y].position, gate)));

            // A tower on the pad nearest the lane, so the panel has something to show
            mode.TryBuild(order[0], mode.Settings.Tower("turret"));
            var p0 = lay.pads[order[0]].position;
            var away = lay.basePosition - p0; away.y = 0f; away = away.normalized;

            LookAt(rig, p0 + away * 7f + Vector3.up * 0.2f, p0 + Vector3.up * 1f);
            b.DebugHoldE = true;
            yield return new WaitForSecondsRealtime(1.0f);
            yield return Snap("defense-ui-1-panel-affordable");
            b.DebugHoldE = false;

            // Back along the lane, to a point part way down it
            var mid = LanePath.At(lay.lanes[0], LanePath.Length(lay.lanes[0]) * 0.4f);
            LookAt(rig, p0 + away * 9f + Vector3.up * 1.5f, mid);
            yield return new WaitForSecondsRealtime(1.2f);
            yield return Snap("defense-ui-3-lane-flow");

            // Scrap spent, then the same pad with nothing left to afford
            LookAt(rig, p0 + away * 7f + Vector3.up * 0.2f, p0 + Vector3.up * 1f);
            // Marksman towers go on the remaining pads, in nearness order, while more than 60
            // scrap is left, to drain the scrap before the unaffordable panel.
            for (int i = 1; i < order.Count && mode.Scrap > 60; i++) mode.TryBuild(order[i], mode.Settings.Tower("marksman"));
            b.DebugHoldE = true;
            yield return new WaitForSecondsRealtime(1.0f);
            yield return Snap("defense-ui-2-panel-unaffordable");
            // This run quits the application itself after its last shot.
            Application.Quit();
        }

        // -hp-capture-defense-repair: two damaged towers, the health bar seen from a distance and the panel up close
        IEnumerator RunDefenseRepair()
        {
            yield return new WaitForSecondsRealtime(3f);
            CursorLock.Lock();
            yield return new WaitForSecondsRealtime(1.5f);
            var mode = ModeManager.Current.CurrentMode as DefenseMode;
            var rig = GameContext.Current.Player;
            if (mode == null || !mode.Available) yield break;
            var b = mode.Builder;
            var lay = mode.Layout;
            rig.Health.Invulnerable = true;
            mode.DebugGrant(2000, true);

            var gate = lay.lanes[0].waypoints[Mathf.Min(2, lay.lanes[0].waypoints.Count - 1)];
            var order = new List<int>();
            for (int i = 0; i < lay.pads.Count; i++) order.Add(i);
            order.Sort((x, y) => LanePath.Flat(lay.pads[x].position, gate).CompareTo(LanePath.Flat(lay.pads[y].position, gate)));

            // Two towers, both knocked about, so the bars are legibly part way and not read as empty or full
            mode.TryBuild(order[0], mode.Settings.Tower("turret"));
            mode.TryBuild(order[1], mode.Settings.Tower("turret"));
            // Unequal damage, 150 and 90, so the two bars sit at different fill levels.
            mode.Towers[order[0]].Damage(150f);
            mode.Towers[order[1]].Damage(90f);
            var p0 = lay.pads[order[0]].position;
            var away = lay.basePosition - p0; away.y = 0f; away = away.normalized;

            // 1: the health bar from a distance
            LookAt(rig, p0 + away * 18f + Vector3.up * 1.5f, p0 + Vector3.up * 2.5f);
            yield return new WaitForSecondsRealtime(1.0f);
            yield return Snap("defense-repair-1-bar-distance");

            // 2: the panel of the damaged tower, with its repair option
            LookAt(rig, p0 + away * 7f + Vector3.up * 0.2f, p0 + Vector3.up * 1f);
            b.DebugHoldE = true;
            yield return new WaitForSecondsRealtime(1.0f);
            yield return Snap("defense-repair-2-panel");
            b.DebugHoldE = false;
            Application.Quit();
        }

        /// <summary>
        /// Runs FrontEnd.CheckScreens under the step name and logs the result; without a FrontEnd
        /// it returns false and logs nothing.
        /// </summary>
        bool CheckFlow(string step)
        {
            var fe = FrontEnd.Current;
            if (fe == null) return false;
            bool ok = fe.CheckScreens(step, _report, out var detail);
            if (!ok) _flowFailures++;
            var line = $"[UiCapture] flow {step} ok={ok} {detail}";
            Debug.Log(line);
            _report.AppendLine(line);
            return ok;
        }

        // Captures a screen, runs the invariants, and confirms which action actually put us there
        IEnumerator FlowShot(string name, string expectTop)
        {
            yield return Shot(name);
            var fe = FrontEnd.Current;
            // A null expectTop skips the top check; a missing top screen counts as a mismatch.
            bool topOk = expectTop == null || (fe.Top != null && fe.Top.name == expectTop);
            if (!topOk) _flowFailures++;
            _report.AppendLine($"[UiCapture] flow {name} expect-top={expectTop} top={(fe.Top != null ? fe.Top.name : "-")} ok={topOk}");
            CheckFlow(name);
        }

        /// <summary>
        /// Polls the condition each frame in unscaled time and returns as soon as it holds, at once
        /// if it already does. On timeout it simply ends, so callers cannot tell which happened and
        /// log the state they find instead.
        /// </summary>
        static IEnumerator WaitFor(System.Func<bool> condition, float timeout)
        {
            float end = Time.unscaledTime + timeout;
            while (!condition() && Time.unscaledTime < end) yield return null;
        }

        /// <summary>
        /// Searches only active buttons under the game systems root and invokes the first one with
        /// a matching name that is interactable; onClick is called directly, without the event
        /// system. Returns whether a click happened.
        /// </summary>
        static bool ClickWorldButton(string buttonName)
        {
            var ctx = GameContext.Current;
            if (ctx == null) return false;
            foreach (var b in ctx.SystemsRoot.GetComponentsInChildren<Button>(false))
                if (b.name == buttonName && b.IsInteractable()) { b.onClick.Invoke(); return true; }
            return false;
        }

        /// <summary>
        /// True only once the main menu is reached and no transition is still running.
        /// </summary>
        static bool InMenu => GameFlow.State == FlowState.MainMenu && !GameFlow.IsTransitioning;

        // Starts a session the same way the launcher panel would, ends it the way the HUD would, and waits for results
        IEnumerator StartAndEnd(SessionRequest request)
        {
            // Waits up to 30 s for a settled in-game state, then 1.5 s more.
            GameFlow.StartSession(request);
            yield return WaitFor(() => GameFlow.State == FlowState.InGame && !GameFlow.IsTransitioning, 30f);
            yield return new WaitForSecondsRealtime(1.5f);
            var mode = ModeManager.Current.CurrentMode;
            if (mode is ChallengeMode)
            {
                // Let it run a few seconds so the course timer and end banner are captured, then finish
                CursorLock.Lock();
                yield return new WaitForSecondsRealtime(6f);
            }
            // Finish is a non-public instance method found by reflection. It is called, with a
            // fail reason, only for challenge modes; every other mode ends through EndSession.
            var finish = mode.GetType().GetMethod("Finish", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (mode is ChallengeMode && finish != null) finish.Invoke(mode, new object[] { "Out of time" });
            else ModeManager.Current.EndSession();
            // Up to 10 s for the results state, then 2.5 s for the results screen to appear.
            yield return WaitFor(() => GameFlow.State == FlowState.Results, 10f);
            yield return new WaitForSecondsRealtime(2.5f);
        }

        /// <summary>
        /// Drives the real menus the same way a player does, top to bottom, and checks the state machine on
        /// every step so a button that leaves a dead screen behind cannot hide.
        /// </summary>
        IEnumerator RunFlows()
        {
            var fe = FrontEnd.Current;
            yield return WaitFor(() => InMenu, 30f);
            yield return FlowShot("flow-00-title", "Title");

            // Results surface -> Change loadout -> launcher
            fe.Setup.EnsureDefaults();
            yield return StartAndEnd(new SessionRequest("timed", "yard", null, null));
            yield return Shot("flow-01-sp-results");
            // The results buttons sit under the game systems root, so they are clicked through
            // ClickWorldButton rather than the front end.
            bool clicked = ClickWorldButton("Loadout");
            yield return WaitFor(() => InMenu, 15f);
            _report.AppendLine($"[UiCapture] flow change-loadout clicked={clicked}");
            yield return FlowShot("flow-02-sp-results-to-loadout", "Loadout");

            // Results surface -> Main menu -> title
            fe.StartPlay();
            yield return WaitFor(() => GameFlow.State == FlowState.InGame && !GameFlow.IsTransitioning, 30f);
            yield return new WaitForSecondsRealtime(1.5f);
            ModeManager.Current.EndSession();
            yield return WaitFor(() => GameFlow.State == FlowState.Results, 10f);
            yield return new WaitForSecondsRealtime(2.5f);
            clicked = ClickWorldButton("Menu");
            yield return WaitFor(() => InMenu, 15f);
            _report.AppendLine($"[UiCapture] flow main-menu clicked={clicked}");
            yield return FlowShot("flow-03-sp-results-to-title", "Title");

            // Challenge results -> Main menu
            yield return StartAndEnd(new SessionRequest("challenge", "yard", null, "c01_first_taps"));
            yield return Shot("flow-04-challenge-results");
            clicked = ClickWorldButton("Menu");
            yield return WaitFor(() => InMenu, 15f);
            _report.AppendLine($"[UiCapture] flow challenge-menu clicked={clicked}");
            yield return FlowShot("flow-05-challenge-to-menu", "Title");

            // Each page the title can open, pushed and popped again, with the screen checks after each step
            var pages = new MenuScreen[] { fe.Challenges, fe.Armory, fe.Settings, fe.Stats, fe.Achievements };
            foreach (var page in pages)
            {
                fe.Push(page, true);
                yield return new WaitForSecondsRealtime(0.7f);
                CheckFlow($"walk-push-{page.name}");
                fe.Back();
                yield return new WaitForSecondsRealtime(0.7f);
                CheckFlow($"walk-back-from-{page.name}");
            }

            // Multiplayer: host, back, then join
            fe.Push(fe.Modes, true);
            yield return new WaitForSecondsRealtime(0.6f);
            fe.Push(fe.Multiplayer, true);
            yield return new WaitForSecondsRealtime(0.7f);
            CheckFlow("walk-multiplayer");
            fe.Push(fe.Host, true);
            yield return new WaitForSecondsRealtime(0.7f);
            CheckFlow("walk-host");
            fe.Back();
            fe.Push(fe.Join, true);
            yield return new WaitForSecondsRealtime(0.8f);
            CheckFlow("walk-back-then-join");
            // Back to the title from several screens deep, then three pushes in one go
            fe.BackToTitle();
            yield return new WaitForSecondsRealtime(0.8f);
            CheckFlow("walk-back-to-title");
            // Three pushes with no wait between them; the expected top afterwards is the last one,
            // Loadout.
            fe.Push(fe.Modes, true);
            fe.Push(fe.Arenas, true);
            fe.Push(fe.Loadout, true);
            yield return new WaitForSecondsRealtime(0.9f);
            yield return FlowShot("flow-06-triple-push", "Loadout");
            fe.BackToTitle();
            yield return new WaitForSecondsRealtime(0.8f);
            CheckFlow("walk-back-to-title-2");

            // The settings overlay opened from the pause menu in a running session, then closed again
            GameFlow.StartSession(new SessionRequest("timed", "yard", null, null));
            yield return WaitFor(() => GameFlow.State == FlowState.InGame && !GameFlow.IsTransitioning, 30f);
            yield return new WaitForSecondsRealtime(1.5f);

            // The pause menu's settings opener is non-public and is reached by reflection; when it
            // or the pause menu is missing, the shot that follows shows whatever is on screen.
            GameEvents.RaisePauseRequested();
            yield return new WaitForSecondsRealtime(0.6f);
            var openSettings = typeof(PauseMenu).GetMethod("OpenSettings", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (PauseMenu.Current != null && openSettings != null) openSettings.Invoke(PauseMenu.Current, null);
            yield return FlowShot("flow-07-settings-overlay", "Settings");

            fe.Back();
            yield return new WaitForSecondsRealtime(0.8f);
            CheckFlow("overlay-closed");
            _report.AppendLine($"[UiCapture] flow overlay-closed open={FrontEnd.OverlayOpen}");
            yield return Shot("flow-08-overlay-closed-pause");

            // And a session ended from the pause menu back to the title
            GameEvents.RaisePauseRequested();
            yield return new WaitForSecondsRealtime(0.4f);
            GameFlow.ReturnToMenu();
            yield return WaitFor(() => InMenu, 15f);
            yield return FlowShot("flow-09-pause-to-menu", "Title");

            // Both failure counts are printed together: the flow steps counted here and the
            // invariant failures the front end tallies.
            string line = $"[UiCapture] flows done failures={_flowFailures} invariant-failures={FrontEnd.InvariantFailures}";
            Debug.Log(line);
            _report.AppendLine(line);
        }

        // Renders the FPS counter the way it actually sits on screen: in game at every position and both readout
        // levels, or on the title and the video settings tab when started from the menu
        IEnumerator RunFps()
        {
            yield return new WaitForSecondsRealtime(3f);
            // The counter is switched on with the short readout before either branch.
            GameSettings.ShowFps = true;
            GameSettings.FpsDetail = FpsDetail.FpsOnly;
            // A transition in progress counts as in game, so a session still loading goes down the
            // game branch.
            if (GameFlow.State == FlowState.InGame || GameFlow.IsTransitioning)
            {
                yield return new WaitForSecondsRealtime(3f);
                // One shot for every FpsPosition value, named by the lowercased value.
                foreach (FpsPosition pos in System.Enum.GetValues(typeof(FpsPosition)))
                {
                    GameSettings.FpsPosition = pos;
                    yield return Shot($"fps-game-{pos.ToString().ToLowerInvariant()}");
                }
                GameSettings.FpsPosition = FpsPosition.TopLeft;
                GameSettings.FpsDetail = FpsDetail.Full;
                yield return Shot("fps-game-topleft-full");
                GameSettings.FpsPosition = FpsPosition.BottomRight;
                yield return Shot("fps-game-bottomright-full");
            }
            else
            {
                var fe = FrontEnd.Current;
                yield return Shot("fps-menu-title");
                fe.Push(fe.Settings, true);
                // Tab index 1 of the settings screen, which the shot names as the video tab.
                fe.Settings.ShowTab(1);
                yield return Shot("fps-settings-video");
                GameSettings.FpsDetail = FpsDetail.Full;
                GameSettings.FpsPosition = FpsPosition.TopCentre;
                yield return Shot("fps-settings-video-full");
            }
        }

        /// <summary>
        /// The armory detail for one firearm under two of its owned finishes, then the loadout detail card.
        /// </summary>
        IEnumerator RunGunRender()
        {
            yield return new WaitForSecondsRealtime(7f);
            var fe = FrontEnd.Current;
            fe.Setup.EnsureDefaults();
            var ach = AchievementService.Current;
            string gun = "pistol";
            // a is the first owned finish and b the last; with none owned both are "factory", and
            // with exactly one owned, b falls back to "factory".
            var finishes = AchievementService.FinishesFor(gun);
            var owned = new List<string>();
            foreach (var finish in finishes)
                if (ach != null && ach.Owns(RewardKind.WeaponFinish, finish.Id)) owned.Add(finish.Id);
            string a = owned.Count > 0 ? owned[0] : "factory";
            string b = owned.Count > 1 ? owned[owned.Count - 1] : "factory";
            _report.AppendLine("[GunRender] finishes " + finishes.Count + " a=" + a + " b=" + b);
            for (int pass = 0; pass < 2; pass++)
            {
                // Each pass sets the finish before the armory opens, then clicks the pistol tile
                // so its detail shows under that finish.
                ach?.SetFinish(gun, pass == 0 ? a : b);
                fe.Push(fe.Armory, true);
                yield return new WaitForSecondsRealtime(0.4f);
                foreach (var tile in fe.Armory.GetComponentsInChildren<Button>(true))
                    if (tile.name == "Tile_" + gun) tile.onClick.Invoke();
                yield return Shot("armory-finish" + pass);
                fe.Back();
                yield return new WaitForSecondsRealtime(0.5f);
            }
            fe.Push(fe.Loadout, true);
            yield return Shot("loadout-detail");
            yield return new WaitForSecondsRealtime(1.5f);
            // This run writes the whole report to gunrender.txt and quits the application itself.
            File.WriteAllText(Path.Combine(_dir, "gunrender.txt"), _report.ToString());
            Application.Quit();
        }

        /// <summary>
        /// The loadout and armory before and after reaching level 8, then in game: the handgun, a rifle picked
        /// up, and the rifle emptied so the switch back to the handgun is seen.
        /// </summary>
        IEnumerator RunGuns()
        {
            var log = new StringBuilder();
            yield return new WaitForSecondsRealtime(3f);
            var fe = FrontEnd.Current;
            fe.Setup.EnsureDefaults();
            fe.Push(fe.Loadout, true);
            yield return Shot("guns-loadout-lvl1");
            var progression = ProgressionService.Current;
            // Awards the difference between the level-8 total and the XP already held, so the
            // profile reaches exactly that total.
            progression.AwardXp(progression.Settings.TotalXpForLevel(8) - progression.TotalXp, "session");
            log.AppendLine($"level={progression.Level} best={progression.BestHandgun()} loadout={progression.GetLoadoutWeapon(WeaponSlot.Secondary)}");
            // Defaults are filled in again after the level change, before the armory is shot.
            fe.Setup.EnsureDefaults();
            fe.Push(fe.Armory, true);
            yield return Shot("guns-armory-lvl8");
            fe.BackToTitle();
            yield return new WaitForSecondsRealtime(1f);

            // A free session, with 5 s of real time for it to load before the rig is read.
            GameFlow.StartSession(new SessionRequest("free", "yard", null, null));
            yield return new WaitForSecondsRealtime(5f);
            CursorLock.Lock();
            var rig = GameContext.Current.Player;
            var inv = rig.Inventory;
            log.AppendLine($"start: active={inv.Active} slot0={inv.GetSlot(WeaponSlot.Primary)} slot1={inv.GetSlot(WeaponSlot.Secondary)}");
            yield return Snap("guns-ingame-handgun");
            // Gives the player a rifle as a pickup, and the slots and reserve are logged a second
            // later.
            inv.Give(WeaponInstance.CreatePickup(WeaponRegistry.Get("rifle")));
            yield return new WaitForSecondsRealtime(1f);
            log.AppendLine($"picked rifle: active={inv.Active} reserve={rig.Weapon.Reserve}");
            yield return Snap("guns-ingame-lastmag");
            // Twenty shots 0.05 s apart, to empty the rifle so the inventory switches back.
            for (int i = 0; i < 20; i++)
            {
                rig.Weapon.Fire();
                yield return new WaitForSecondsRealtime(0.05f);
            }
            yield return new WaitForSecondsRealtime(1f);
            log.AppendLine($"after emptying: active={inv.Active} slot0={inv.GetSlot(WeaponSlot.Primary)}");
            yield return Snap("guns-ingame-back-to-handgun");
            File.WriteAllText(Path.Combine(_dir, "guns.txt"), log.ToString());
        }

        /// <summary>Hover states and pinned tooltips on the armory and the defense upgrades screen.</summary>
        IEnumerator RunHover()
        {
            var fe = FrontEnd.Current;
            yield return WaitFor(() => InMenu, 30f);
            yield return new WaitForSecondsRealtime(1.5f);
            fe.Setup.EnsureDefaults();
            fe.Push(fe.Armory, true);
            yield return new WaitForSecondsRealtime(1.5f);
            Button tile = null;
            foreach (var b in fe.Armory.GetComponentsInChildren<Button>(true))
                if (b.name.StartsWith("Tile_") && !b.name.Contains("nickel")) tile = b;
            if (tile != null)
            {
                // The selection is cleared before the hover is forced.
                EventSystem.current.SetSelectedGameObject(null);
                tile.GetComponent<UiButtonFx>().ForceHover(true);
            }
            RectTransform stat = null;
            foreach (var rt in fe.Armory.GetComponentsInChildren<RectTransform>(true))
                if (rt.name == "StatHit0") stat = rt;
            // The stat tooltip is pinned to the StatHit0 element with the text the weapon stat tip
            // builds for index 0.
            UiTooltip.Pin(stat, UiTips.WeaponStat(0, "ONE-TAP"));
            yield return Shot("hover-armory");

            fe.Push(fe.DefenseUpgrades, true);
            yield return new WaitForSecondsRealtime(1.5f);
            Button perk = null;
            foreach (var b in fe.DefenseUpgrades.GetComponentsInChildren<Button>(true))
                if (b.name.StartsWith("Perk_")) { perk = b; break; }
            if (perk != null)
            {
                EventSystem.current.SetSelectedGameObject(null);
                perk.GetComponent<UiButtonFx>().ForceHover(true);
                var tip = perk.GetComponent<UiTooltipTarget>();
                UiTooltip.Pin((RectTransform)perk.transform, tip != null ? tip.Source() : "perk");
            }
            yield return Shot("hover-defense");
            // This run writes audit.txt and quits the application itself.
            File.WriteAllText(Path.Combine(_dir, "audit.txt"), _report.ToString());
            Debug.Log("[UiCapture] done");
            Application.Quit();
        }

        /// <summary>
        /// -hp-reach-spots "name:x,y,z,cx,cy,cz[,kind];...": stands the player on each spot, lets a husk chase
        /// it from a reachable point nearby, and reports whether and from where the first blow lands, with a
        /// picture from the given camera point.
        /// </summary>
        IEnumerator RunReach()
        {
            var ctx = GameContext.Current;
            var rig = ctx != null ? ctx.Player : null;
            var spawner = FindFirstObjectByType<HuskSpawner>();
            var log = new StringBuilder();
            if (rig == null || spawner == null || !spawner.Prepare())
            {
                _report.AppendLine("reach: no player / husk spawner"); yield break;
            }
            // With the flag missing, the empty string splits into one blank entry, which is
            // skipped, so no spot runs.
            string spots = ArgValue("-hp-reach-spots") ?? "";
            var cam = rig.Camera;
            var camParent = cam.transform.parent;
            var waves = new WaveSettings();
            foreach (var spot in spots.Split(';'))
            {
                if (string.IsNullOrWhiteSpace(spot)) continue;
                // Each entry is "name:" followed by six numbers, the stand point and the camera
                // point, and an optional seventh field: runner or brute, any other value meaning
                // walker.
                int colon = spot.IndexOf(':');
                string name = spot.Substring(0, colon).Trim();
                var parts = spot.Substring(colon + 1).Split(',');
                var stand = new Vector3(F(parts[0]), F(parts[1]), F(parts[2]));
                var view = new Vector3(F(parts[3]), F(parts[4]), F(parts[5]));
                string kindName = parts.Length > 6 ? parts[6].Trim() : "walker";
                var variant = kindName == "runner" ? waves.runner : kindName == "brute" ? waves.brute : waves.walker;
                spawner.DespawnAll();
                var flatTo = view - stand; flatTo.y = 0f;
                // The player stands 0.05 m above the stand point, facing away from the camera
                // point.
                rig.ResetTo(stand + Vector3.up * 0.05f, Quaternion.LookRotation(-flatTo.normalized, Vector3.up));
                yield return new WaitForSeconds(0.5f);

                // The husk starts seven metres out, on the first point around the player that has a full path
                // to the arena's spawn
                var feet = rig.transform.position;
                var spawnAt = feet;
                var path = new NavMeshPath();
                var toward = flatTo.normalized;
                // 24 probes 15 degrees apart, a full circle starting toward the camera point, 7 m
                // out. Each probe is sampled at height 0 within 1.5 m, and the first with a
                // complete path to the player spawn is used; when none qualifies, the husk spawns
                // at the player's feet.
                for (int i = 0; i < 24; i++)
                {
                    var probe = feet + Quaternion.Euler(0f, i * 15f, 0f) * toward * 7f;
                    if (NavMesh.SamplePosition(new Vector3(probe.x, 0f, probe.z), out var hit, 1.5f, NavMesh.AllAreas)
                        && NavMesh.CalculatePath(hit.position, ctx.Arena.PlayerSpawnPosition, NavMesh.AllAreas, path)
                        && path.status == NavMeshPathStatus.PathComplete)
                    {
                        spawnAt = hit.position;
                        break;
                    }
                }
                var husk = spawner.SpawnAt(variant, spawnAt, 1f);
                // Without a chase behaviour nothing can report a blow, so the loop runs the full
                // 40 s.
                var chase = husk != null ? husk.Bot.Behaviour as ChaseBehaviour : null;

                // A marker where the player stands, seen from the fixed camera point
                var marker = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                // The collider is removed at once, so the marker takes no part in physics while
                // the husk chases.
                DestroyImmediate(marker.GetComponent<Collider>());
                marker.name = "ReachMarker";
                marker.transform.localScale = new Vector3(0.7f, 0.9f, 0.7f);
                marker.GetComponent<Renderer>().sharedMaterial = ctx.Materials.GetEmissive(new Color(1f, 0.45f, 0.1f), 1.5f, 0.3f);
                // The camera is detached, keeping its world pose, so it can be set each frame to
                // the fixed camera point.
                cam.transform.SetParent(null, true);
                if (rig.Viewmodel != null) rig.Viewmodel.Hidden = true;

                float start = Time.time;
                float firstBlow = -1f;
                string strike = "";
                while (Time.time - start < 40f)
                {
                    // Health is refilled every frame, so the player survives the whole chase.
                    rig.Health.ResetHealth();
                    var p = rig.transform.position;
                    marker.transform.position = p + Vector3.up * 0.9f;
                    cam.transform.position = view;
                    cam.transform.rotation = Quaternion.LookRotation(p + Vector3.up * 0.6f - view, Vector3.up);
                    // On the first landed hit, the time is recorded along with the flat distance
                    // and height between player and husk, and the wait ends.
                    if (chase != null && chase.HitsLanded > 0 && firstBlow < 0f)
                    {
                        firstBlow = Time.time - start;
                        var q = husk.transform.position;
                        float flat = new Vector2(p.x - q.x, p.z - q.z).magnitude;
                        strike = string.Format(CultureInfo.InvariantCulture, "flat {0:0.00} m, player feet {1:0.00} m above husk", flat, p.y - q.y);
                        break;
                    }
                    yield return null;
                }
                // Held a moment for the attack pose, so the picture shows the blow
                float hold = Time.time;
                // Up to 1.5 s of game time for the attack pose, only when a blow landed.
                while (chase != null && firstBlow >= 0f && !chase.IsAttacking && Time.time - hold < 1.5f)
                {
                    rig.Health.ResetHealth();
                    yield return null;
                }
                yield return new WaitForSeconds(0.15f);
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(_dir, "reach-" + name + ".png"), CaptureScale);
                yield return new WaitForSeconds(0.3f);
                var end = rig.transform.position;
                log.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "{0}: {1} spawned at ({2:0.0}, {3:0.0}, {4:0.0}), player at ({5:0.00}, {6:0.00}, {7:0.00}): {8}",
                    name, kindName, spawnAt.x, spawnAt.y, spawnAt.z, end.x, end.y, end.z,
                    firstBlow >= 0f
                        ? string.Format("FIRST BLOW after {0:0.0} s ({1}), path {2}", firstBlow, strike, chase?.PathStatus)
                        : string.Format("NO BLOW in 40 s (path {0})", chase?.PathStatus)));
                Destroy(marker);
                // The camera goes back under its parent at zero local offset and rotation, and the
                // viewmodel is shown again before the next spot.
                cam.transform.SetParent(camParent, false);
                cam.transform.localPosition = Vector3.zero;
                cam.transform.localRotation = Quaternion.identity;
                if (rig.Viewmodel != null) rig.Viewmodel.Hidden = false;
            }
            spawner.DespawnAll();
            File.WriteAllText(Path.Combine(_dir, "reach.txt"), log.ToString());
            _report.Append(log);
            Debug.Log("[UiCapture] reach\n" + log);
        }

        /// <summary>
        /// Parses with the invariant culture, so "1.5" reads the same on any locale; malformed text
        /// throws.
        /// </summary>
        static float F(string s) => float.Parse(s.Trim(), CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns the argument after the first case-insensitive match of the name. The last
        /// argument is never matched, since it has no value after it; without a match, the result
        /// is null.
        /// </summary>
        static string ArgValue(string name)
        {
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        /// <summary>The reset-progress path: a levelled-up title, the about tab, the confirm dialog and the title after.</summary>
        IEnumerator RunReset()
        {
            var fe = FrontEnd.Current;
            yield return WaitFor(() => InMenu, 30f);
            yield return new WaitForSecondsRealtime(1.5f);
            // A large XP award, so the title shows a levelled-up profile before the reset.
            ProgressionService.Current.AwardXp(60000, "capture");
            yield return new WaitForSecondsRealtime(1f);
            _report.AppendLine("[UiCapture] before reset level=" + ProgressionService.Current.Level);
            yield return ShotNow("reset-0-title-before");
            fe.Push(fe.Settings, true);
            yield return new WaitForSecondsRealtime(1f);
            // Tab index 4 of the settings screen, which the shot names as the about tab.
            fe.Settings.ShowTab(4);
            yield return Shot("reset-1-settings-about");
            ResetProgressDialog.Show();
            yield return new WaitForSecondsRealtime(0.6f);
            // The dialog is held part way through its confirm before the shot, and then confirmed
            // outright.
            ResetProgressDialog.PreviewHold(0.55f);
            yield return ShotNow("reset-2-confirm");
            ResetProgressDialog.ConfirmNow();
            yield return new WaitForSecondsRealtime(1.2f);
            yield return ShotNow("reset-3-title-after");
            _report.AppendLine("[UiCapture] after reset level=" + ProgressionService.Current.Level);
        }

        /// <summary>
        /// -hp-capture-spread: fires every weapon at a wall in several movement states and measures where the
        /// pellets land on screen against the cone the crosshair targets and the one it draws.
        /// </summary>
        IEnumerator RunSpread()
        {
            _sRig = GameContext.Current != null ? GameContext.Current.Player : null;
            if (_sRig == null) { _report.AppendLine("no player"); yield break; }
            // The crosshair kept is the last one whose root canvas is named HudCanvas.
            foreach (var view in FindObjectsByType<CrosshairView>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                var canvas = view.GetComponentInParent<Canvas>();
                if (canvas != null && canvas.rootCanvas.name == "HudCanvas") _sCross = view;
            }
            if (_sCross == null) { _report.AppendLine("no HUD crosshair"); yield break; }

            // Separate keyboard and mouse devices, whose states are set by queued events in Hold,
            // Release and the aiming steps.
            _sKb = InputSystem.AddDevice<Keyboard>("SpreadKeyboard");
            _sMouse = InputSystem.AddDevice<Mouse>("SpreadMouse");
            CursorLock.Lock();
            // No recoil kick and no targets in the way, only the wall
            _sRig.Kick.enabled = false;
            _sRig.Kick.transform.localRotation = Quaternion.identity;
            // Every active Target object is deactivated, so pellets only hit the wall.
            foreach (var target in FindObjectsByType<Target>(FindObjectsSortMode.None)) target.gameObject.SetActive(false);
            var crosshair = GameSettings.Crosshair;
            // A dynamic crosshair with zero gap, so the drawn inner radius is the spread cone
            // itself.
            crosshair.Dynamic = true;
            crosshair.Gap = 0f;
            crosshair.Size = 14f;
            crosshair.Thickness = 2f;
            crosshair.OutlineThickness = 1f;
            GameSettings.NotifyChanged();

            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = "SpreadWall";
            // A 120 by 120 m slab, 0.5 m deep, on the default layer; Sample moves it in front of
            // the aim before each shot.
            wall.transform.localScale = new Vector3(120f, 120f, 0.5f);
            wall.layer = 0;
            _sWall = wall.transform;
            var wallRenderer = wall.GetComponent<Renderer>();
            // The material accessor gives the wall its own material instance, so only it changes
            // colour.
            if (wallRenderer != null) wallRenderer.material.color = new Color(0.78f, 0.8f, 0.84f);

            // A layer over the crosshair for the impact dots
            _sDotRoot = (RectTransform)new GameObject("SpreadDots", typeof(RectTransform)).transform;
            _sDotRoot.SetParent(_sCross.transform.parent, false);
            _sDotRoot.anchorMin = _sDotRoot.anchorMax = new Vector2(0.5f, 0.5f);
            _sDotRoot.sizeDelta = Vector2.zero;
            _sDotRoot.SetSiblingIndex(_sCross.transform.GetSiblingIndex() + 1);
            // Every scenario and picture starts from this position and yaw.
            _sStartPos = _sRig.transform.position;
            _sStartYaw = _sRig.transform.eulerAngles.y;
            yield return new WaitForSecondsRealtime(1f);

            var table = new StringBuilder();
            table.AppendLine($"res={Screen.width}x{Screen.height} canvasToPx={_sCross.CanvasToPixels:0.000} baseFov={GameSettings.VerticalFieldOfView} gap=0");
            table.AppendLine("weapon      state        shots rays  coneMeanPx coneMaxPx  inTarget%  inShown%  p95(r/cone) max(r/cone) shown/target moveFrac airborne");
            var stats = new List<SpreadStat>();
            var defs = new List<WeaponDefinition>(WeaponRegistry.All);
            foreach (var def in defs)
            {
                _sRig.Weapon.Equip(WeaponInstance.CreateFull(def, false), true);
                _sRig.Ads.ForceRelease();
                Release();
                yield return new WaitForSecondsRealtime(0.4f);
                // About 25 s worth of shots at the weapon's fire interval, clamped to 20 to 200.
                // For example, 0.1 s gives 250, clamped to 200, and 2 s gives 12.5, rounded to 12
                // and raised to 20.
                int burstN = Mathf.Clamp(Mathf.RoundToInt(25f / Mathf.Max(0.05f, def.fireInterval)), 20, 200);
                yield return Scenario(def, "stand", stats, table, StandStep(def, 200));
                yield return Scenario(def, "walk", stats, table, WalkStep(def, 200, false));
                yield return Scenario(def, "sprint-stop", stats, table, SprintStopStep(def, 200));
                yield return Scenario(def, "airborne", stats, table, AirStep(def, 200));
                yield return Scenario(def, "burst", stats, table, BurstStep(def, burstN, false));
                // The two aimed scenarios run only for weapons that can aim down sights.
                if (def.HasAds)
                {
                    yield return Scenario(def, "ads-stand", stats, table, AdsStandStep(def, 100));
                    yield return Scenario(def, "ads-burst", stats, table, BurstStep(def, burstN, true));
                }
            }
            int rays = 0, inside = 0;
            // Overall inside percentage across every weapon and state, weighted by pellet count.
            foreach (var s in stats) { rays += s.Rays; inside += s.InsideTarget; }
            float overall = rays > 0 ? 100f * inside / rays : 0f;
            table.AppendLine($"OVERALL rays={rays} insideTarget={overall:0.000}%");
            File.WriteAllText(Path.Combine(_dir, "spread.txt"), table.ToString());
            Debug.Log("[Spread]\n" + table);

            // Pictures of the dots against the crosshair for one automatic weapon
            var hornet = WeaponRegistry.Get("smg");
            _sRig.Weapon.Equip(WeaponInstance.CreateFull(hornet, false), true);
            _sRig.Ads.ForceRelease();
            Release();
            yield return new WaitForSecondsRealtime(0.4f);
            yield return ShotPicture("spread-hornet-standing", hornet, 0, false);
            yield return ShotPicture("spread-hornet-walking", hornet, 0, true);
            yield return ShotPicture("spread-hornet-burst", hornet, 12, false);
            Release();
        }

        /// <summary>
        /// Resets the tallies, input, ADS, weapon state, position and look, waits 0.3 s, runs the
        /// given steps, then turns the tallies into one stat row and one table line.
        /// </summary>
        IEnumerator Scenario(WeaponDefinition def, string state, List<SpreadStat> stats, StringBuilder table, IEnumerator steps)
        {
            ResetAcc();
            Release();
            _sRig.Ads.ForceRelease();
            _sRig.Weapon.ResetState();
            _sRig.Motor.Teleport(_sStartPos);
            _sRig.Look.SetAngles(_sStartYaw, 0f);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return steps;
            Release();
            var stat = new SpreadStat
            {
                Weapon = def.displayName,
                State = state,
                Shots = _sShots,
                Rays = _sRays,
                InsideTarget = _sInsideTarget,
                InsideShown = _sInsideShown,
                MeanTargetPx = _sShots > 0 ? _sTargetSum / _sShots : 0f,
                MaxTargetPx = _sMaxTarget,
                P95Ratio = Percentile(_sRatios, 0.95f),
                MaxRatio = _sMaxRatio,
                MeanShownOverTarget = _sRatioCount > 0 ? (float)(_sSumShownRatio / _sRatioCount) : 0f,
            };
            stats.Add(stat);
            // Fixed-width columns in the same order as the header: shots, rays, the mean and max
            // cone in px, both inside percentages, p95 and max ratios, shown over target, mean
            // move fraction and airborne count.
            table.AppendLine(string.Format("{0,-11} {1,-12} {2,5} {3,5}  {4,9:0.00} {5,9:0.00}  {6,8:0.00}  {7,8:0.00}  {8,11:0.000} {9,11:0.000} {10,12:0.000} {11,8:0.00} {12,8}",
                stat.Weapon, stat.State, stat.Shots, stat.Rays, stat.MeanTargetPx, stat.MaxTargetPx,
                stat.Rays > 0 ? 100f * stat.InsideTarget / stat.Rays : 0f,
                stat.Rays > 0 ? 100f * stat.InsideShown / stat.Rays : 0f,
                stat.P95Ratio, stat.MaxRatio, stat.MeanShownOverTarget,
                _sShots > 0 ? _sMoveFractionSum / _sShots : 0f, _sAirborne));
        }

        /// <summary>
        /// Weapon state is reset before each shot, so spread never builds up; one frame passes
        /// before sampling.
        /// </summary>
        IEnumerator StandStep(WeaponDefinition def, int n)
        {
            for (int i = 0; i < n; i++)
            {
                _sRig.Weapon.ResetState();
                yield return null;
                Sample(def);
            }
        }

        /// <summary>
        /// W is held half a second first, so samples are taken at walking speed.
        /// </summary>
        IEnumerator WalkStep(WeaponDefinition def, int n, bool dots)
        {
            Hold(Key.W);
            yield return new WaitForSecondsRealtime(0.5f);
            for (int i = 0; i < n; i++)
            {
                // Back to the start now and then, before the walk reaches the wall
                if (i % 40 == 39)
                {
                    _sRig.Motor.Teleport(_sStartPos);
                    yield return new WaitForSecondsRealtime(0.4f);
                }
                _sRig.Weapon.ResetState();
                yield return null;
                Sample(def);
            }
            Release();
        }

        /// <summary>
        /// Repeats a 0.8 s sprint followed by up to 30 samples, one per frame, after the keys are
        /// let go, until n samples are taken.
        /// </summary>
        IEnumerator SprintStopStep(WeaponDefinition def, int n)
        {
            int taken = 0;
            while (taken < n)
            {
                _sRig.Motor.Teleport(_sStartPos);
                Hold(Key.W, Key.LeftShift);
                yield return new WaitForSecondsRealtime(0.8f);
                Release();
                // Sampled through the frames right after letting go of a sprint
                for (int f = 0; f < 30 && taken < n; f++)
                {
                    _sRig.Weapon.ResetState();
                    yield return null;
                    Sample(def);
                    taken++;
                }
                yield return new WaitForSecondsRealtime(0.3f);
            }
        }

        IEnumerator AirStep(WeaponDefinition def, int n)
        {
            int taken = 0;
            float giveUp = Time.realtimeSinceStartup + 60f;
            while (taken < n && Time.realtimeSinceStartup < giveUp)
            {
                _sRig.Motor.Teleport(_sStartPos);
                yield return new WaitForSecondsRealtime(0.4f);
                // Space is held for one frame to jump, then released.
                Hold(Key.Space);
                yield return null;
                Release();
                // Sampled only while off the ground, until the jump lands
                float t0 = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - t0 < 1.5f && taken < n)
                {
                    yield return null;
                    // Grounded frames in the first 0.2 s are skipped, while the jump is still
                    // leaving the ground; a grounded frame after that ends the jump.
                    if (_sRig.Motor.IsGrounded)
                    {
                        if (Time.realtimeSinceStartup - t0 > 0.2f) break;
                        continue;
                    }
                    _sRig.Weapon.ResetState();
                    Sample(def);
                    taken++;
                }
            }
        }

        /// <summary>
        /// Shots are sampled without resetting weapon state between them, so spread accumulates
        /// within a burst. A burst is the magazine size clamped to 3..30 shots, and 1.2 s pass
        /// between bursts.
        /// </summary>
        IEnumerator BurstStep(WeaponDefinition def, int n, bool ads)
        {
            int taken = 0;
            int perBurst = Mathf.Clamp(def.magSize, 3, 30);
            while (taken < n)
            {
                _sRig.Weapon.ResetState();
                if (ads)
                {
                    // Button value 2 sets the right mouse button, held half a second so aiming
                    // settles before the burst.
                    InputSystem.QueueStateEvent(_sMouse, new MouseState { buttons = 2 });
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                // Shots at the weapon's own fire rate, so the spread builds up as it would
                float next = Time.time;
                for (int k = 0; k < perBurst && taken < n; k++)
                {
                    while (Time.time < next) yield return null;
                    Sample(def);
                    taken++;
                    next += def.fireInterval;
                    yield return null;
                }
                Release();
                _sRig.Ads.ForceRelease();
                yield return new WaitForSecondsRealtime(1.2f);
            }
        }

        IEnumerator AdsStandStep(WeaponDefinition def, int n)
        {
            // The right button is held for all n samples, and ADS is force-released afterwards.
            InputSystem.QueueStateEvent(_sMouse, new MouseState { buttons = 2 });
            yield return new WaitForSecondsRealtime(0.5f);
            for (int i = 0; i < n; i++)
            {
                _sRig.Weapon.ResetState();
                yield return null;
                Sample(def);
            }
            Release();
            _sRig.Ads.ForceRelease();
        }

        // Fires one shot at a wall at a random distance and projects each pellet's impact to screen pixels
        void Sample(WeaponDefinition def)
        {
            var weapon = _sRig.Weapon;
            var cam = _sRig.Camera;
            // The magazine is refilled on every sample, so no shot is lost to an empty magazine or
            // a reload.
            if (weapon.Instance != null) weapon.Instance.Mag = def.magSize;
            float toPx = _sCross.CanvasToPixels;
            float targetPx = _sCross.TargetInnerRadius * toPx;
            float shownPx = _sCross.InnerRadius * toPx;
            var pivot = _sRig.AimPivot;
            // A random wall distance from 8 to 40 m; the wall faces the aim and is moved 0.25 m
            // further, half its 0.5 m depth, so its near face sits at the chosen distance.
            float dist = UnityEngine.Random.Range(8f, 40f);
            _sWall.SetPositionAndRotation(pivot.position + pivot.forward * dist, Quaternion.LookRotation(pivot.forward, pivot.up));
            _sWall.position += pivot.forward * 0.25f;
            // The wall's new transform is pushed to physics at once, so queries made by the shot
            // this frame see it.
            Physics.SyncTransforms();
            // The view-projection matrix is taken before firing, so impacts are projected with the
            // camera as it was when the shot left.
            var viewProj = cam.projectionMatrix * cam.worldToCameraMatrix;
            float w = Screen.width;
            float h = Screen.height;
            weapon.Fire();
            _sShots++;
            _sTargetSum += targetPx;
            _sMaxTarget = Mathf.Max(_sMaxTarget, targetPx);
            var v = _sRig.Motor.Velocity;
            // Horizontal speed over base speed, with the base speed floored at 0.01.
            _sMoveFractionSum += Mathf.Sqrt(v.x * v.x + v.z * v.z) / Mathf.Max(0.01f, _sRig.Motor.BaseSpeed);
            if (!_sRig.Motor.IsGrounded) _sAirborne++;
            if (_sDotsOn) ClearDots();
            for (int i = 0; i < weapon.LastImpactCount; i++)
            {
                var impact = weapon.GetImpact(i);
                var clip = viewProj * new Vector4(impact.Point.x, impact.Point.y, impact.Point.z, 1f);
                // Clip space divided by w gives -1..1; times half the screen size, it gives a
                // pixel offset from the centre. For example, x 0.1 on a 1920 px wide screen is 96
                // px.
                float x = clip.x / clip.w * 0.5f * w;
                float y = clip.y / clip.w * 0.5f * h;
                float r = Mathf.Sqrt(x * x + y * y);
                _sRays++;
                if (r <= targetPx + 0.05f) _sInsideTarget++;
                if (r <= shownPx + 0.05f) _sInsideShown++;
                // Ratios are only kept when the target cone is above 0.5 px, so a near-zero cone
                // does not give huge ratios.
                if (targetPx > 0.5f)
                {
                    float ratio = r / targetPx;
                    _sRatios.Add(ratio);
                    _sMaxRatio = Mathf.Max(_sMaxRatio, ratio);
                    _sSumShownRatio += shownPx / targetPx;
                    _sRatioCount++;
                }
                // Pixels are divided by the canvas-to-pixel factor, so dots are placed in canvas
                // units, like the crosshair.
                if (_sDotsOn) AddDot(x / toPx, y / toPx);
            }
        }

        /// <summary>
        /// Draws up to 120 samples' worth of dots for one state and captures them over the
        /// crosshair. priorShots shots are fired before each sample to build spread, and walking
        /// holds W and returns the player to the start every 40 samples.
        /// </summary>
        IEnumerator ShotPicture(string name, WeaponDefinition def, int priorShots, bool walking)
        {
            ResetAcc();
            _sDotsOn = false;
            _sWall.gameObject.SetActive(true);
            Release();
            _sRig.Ads.ForceRelease();
            _sRig.Motor.Teleport(_sStartPos);
            _sRig.Look.SetAngles(_sStartYaw, 0f);
            if (walking) Hold(Key.W);
            yield return new WaitForSecondsRealtime(0.6f);
            for (int i = 0; i < 120; i++)
            {
                if (walking && i % 40 == 39)
                {
                    _sRig.Motor.Teleport(_sStartPos);
                    yield return new WaitForSecondsRealtime(0.4f);
                }
                _sRig.Weapon.ResetState();
                for (int s = 0; s < priorShots; s++) _sRig.Weapon.Fire();
                yield return null;
                _sDotsOn = false;
                SampleKeepDots(def);
            }
            if (!walking && priorShots == 0) yield return null;
            yield return new WaitForEndOfFrame();
            // The report line pairs the picture with its target and drawn cone in pixels, the
            // field of view and the inside count.
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"), CaptureScale);
            _report.AppendLine($"{name}: cone target {_sCross.TargetInnerRadius * _sCross.CanvasToPixels:0.00}px drawn {_sCross.InnerRadius * _sCross.CanvasToPixels:0.00}px, fov {_sRig.Camera.fieldOfView:0.00}, inside {_sInsideTarget}/{_sRays}");
            yield return new WaitForSecondsRealtime(0.3f);
            Release();
            // _sKeep is false by now, so this clears every dot before the next picture.
            ClearDots();
            yield return new WaitForSecondsRealtime(0.3f);
        }

        // Samples with dots drawn, keeping the dots of earlier samples on screen
        void SampleKeepDots(WeaponDefinition def)
        {
            // _sKeep holds the dots only during this sample; the flag is cleared again right
            // after.
            _sDotsOn = true;
            _sKeep = true;
            Sample(def);
            _sKeep = false;
        }

        void ClearDots()
        {
            // While a kept sample is running, the dots stay and the list is left intact.
            if (_sKeep) return;
            foreach (var dot in _sDots)
                if (dot != null) Destroy(dot.gameObject);
            _sDots.Clear();
        }

        /// <summary>
        /// A 3 by 3 canvas-unit red dot at the impact offset from the centre; raycastTarget is off,
        /// so it never catches pointer events.
        /// </summary>
        void AddDot(float x, float y)
        {
            var go = new GameObject("Dot", typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(_sDotRoot, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(3f, 3f);
            rt.anchoredPosition = new Vector2(x, y);
            var image = go.GetComponent<Image>();
            image.color = new Color(1f, 0.1f, 0.1f, 0.9f);
            image.raycastTarget = false;
            _sDots.Add(image);
        }

        /// <summary>
        /// Zeros every tally before a scenario or a picture; _sDotsOn and _sKeep are left as they
        /// are.
        /// </summary>
        void ResetAcc()
        {
            _sRatios.Clear();
            _sRays = _sInsideTarget = _sInsideShown = _sShots = _sRatioCount = _sAirborne = 0;
            _sSumTarget = _sSumShownRatio = 0d;
            _sMaxTarget = _sMaxRatio = _sTargetSum = _sMoveFractionSum = 0f;
        }

        void Hold(params Key[] keys)
        {
            // Queues a full keyboard state with only these keys down, so any key not listed is
            // released in the same event.
            InputSystem.QueueStateEvent(_sKb, new KeyboardState(keys));
        }

        void Release()
        {
            InputSystem.QueueStateEvent(_sKb, default(KeyboardState));
            InputSystem.QueueStateEvent(_sMouse, default(MouseState));
        }

        static float Percentile(List<float> values, float p)
        {
            if (values.Count == 0) return 0f;
            var sorted = new List<float>(values);
            sorted.Sort();
            // Nearest rank on a sorted copy. For example, 200 values at 0.95 take index ceil(190)
            // - 1 = 189, the 190th smallest; an empty list gives 0.
            return sorted[Mathf.Clamp(Mathf.CeilToInt(p * sorted.Count) - 1, 0, sorted.Count - 1)];
        }

        /// <summary>
        /// The stats and achievements screens, a weapon finish in the armory and in game, an achievement toast
        /// earned by scripted headshots, and the results screen with its new records.
        /// </summary>
        IEnumerator RunStats()
        {
            string earnedId = null;
            yield return new WaitForSecondsRealtime(1.4f);
            // Shot at once, without the settle wait, to catch a toast on the title.
            yield return ShotNow("stats-title-toast");
            var fe = FrontEnd.Current;
            yield return new WaitForSecondsRealtime(3.5f);
            yield return Shot("stats-title");
            fe.Push(fe.Stats, true);
            for (int i = 0; i < 5; i++)
            {
                // Five stats tabs, one shot each.
                fe.Stats.ShowTab(i);
                yield return Shot("stats-tab-" + i);
            }
            fe.Back();
            yield return new WaitForSecondsRealtime(0.5f);
            fe.Push(fe.Achievements, true);
            yield return Shot("achievements-all");
            // Category indices 1, 6 and 9, which the shots name as precision, weapons and secret.
            fe.Achievements.ShowCategory(1);
            yield return Shot("achievements-precision");
            fe.Achievements.ShowCategory(6);
            yield return Shot("achievements-weapons");
            fe.Achievements.ShowCategory(9);
            yield return Shot("achievements-secret");
            fe.Back();
            yield return new WaitForSecondsRealtime(0.5f);
            fe.Push(fe.Armory, true);
            yield return new WaitForSecondsRealtime(0.4f);
            foreach (var tile in fe.Armory.GetComponentsInChildren<Button>(true))
                if (tile.name == "Tile_rifle") tile.onClick.Invoke();
            yield return Shot("armory-finish");
            fe.Back();
            yield return new WaitForSecondsRealtime(0.5f);
            fe.Push(fe.Settings, true);
            fe.Settings.ShowTab(0);
            yield return Shot("settings-crosshair-colours");
            fe.BackToTitle();
            yield return new WaitForSecondsRealtime(1f);

            // A timed session with a rifle and a pistol loadout; the first in-game shot shows the
            // viewmodel finish.
            GameFlow.StartSession(new SessionRequest("timed", "yard", new[] { "rifle", "pistol" }, null));
            yield return new WaitForSecondsRealtime(5f);
            CursorLock.Lock();
            yield return new WaitForSecondsRealtime(1f);
            yield return ShotGame("game-viewmodel-finish");

            // Headshots until an achievement is earned, its toast caught once
            earnedId = null;
            // Only the first earned achievement is kept; later ones leave earnedId as it is.
            Action<string> onEarned = id => { if (earnedId == null) earnedId = id; };
            GameEvents.AchievementEarned += onEarned;
            bool toastShot = false;
            for (int i = 0; i < 22; i++)
            {
                yield return ScriptedHeadshot(i);
                // Scaled waits of 0.3 s after every eighth headshot and 1.4 s otherwise; the toast
                // is shot once, 0.45 s after the first earned achievement is seen.
                yield return new WaitForSeconds(i % 8 == 7 ? 0.3f : 1.4f);
                if (earnedId != null && !toastShot)
                {
                    toastShot = true;
                    yield return new WaitForSecondsRealtime(0.45f);
                    yield return ShotGameNow("game-achievement-toast");
                }
            }
            // The handler is removed before the session ends, so it does not outlive the run.
            GameEvents.AchievementEarned -= onEarned;
            _report.AppendLine("[Stats] achievement earned in game: " + (earnedId ?? "none"));
            var stats = StatsService.Current;
            if (stats != null && stats.Live != null)
                _report.AppendLine("[Stats] live records beaten: " + stats.Live.records.Count);
            yield return new WaitForSecondsRealtime(1.2f);
            // Ending the session leads to the results shot; the records the last session beat are
            // listed afterwards.
            ModeManager.Current.EndSession();
            yield return ShotGame("game-results-record");
            if (stats != null && stats.LastSession != null)
                foreach (var beat in stats.LastSession.records)
                    _report.AppendLine("[Stats] NEW RECORD " + beat.id + " " + beat.previous + " -> " + beat.value);
            ProgressionServiceSave();
        }

        static void ProgressionServiceSave()
        {
            ProgressionService.Current?.SaveIfDirty();
        }

        // Fires a scripted headshot at a live dummy, raising the same shot event and damage a real one would
        IEnumerator ScriptedHeadshot(int index)
        {
            // Find a live dummy that has been up for a moment
            var ctx = GameContext.Current;
            // Up to 30 tries, 0.1 s apart, for a live dummy spawned more than 0.3 s earlier; the
            // last one in the list that qualifies is used, and the shot is dropped when none or no
            // head hitbox is found.
            if (ctx == null || ctx.Spawner == null) yield break;
            Bot lastDummy = null;
            for (int tries = 0; tries < 30 && lastDummy == null; tries++)
            {
                var dummies = ctx.Spawner.ActiveBots;
                for (int i = 0; i < dummies.Count; i++)
                    if (dummies[i] != null && dummies[i].Target.IsAlive && Time.time - dummies[i].Target.SpawnTime > 0.3f)
                        lastDummy = dummies[i];
                if (lastDummy == null) yield return new WaitForSecondsRealtime(0.1f);
            }
            if (lastDummy == null) yield break;
            Hitbox head = null;
            foreach (var h in lastDummy.Target.Hitboxes) if (h.Zone == HitZone.Head) head = h;
            if (head == null) yield break;

            var rig = ctx.Player;
            var from = rig.Camera.transform.position;
            var to = head.transform.position;
            var dir = (to - from).normalized;
            var weaponId = rig.Weapon != null && rig.Weapon.Definition != null ? rig.Weapon.Definition.id : "rifle";
            // The shot id is 900000 plus the index, so each scripted headshot gets a different id.
            var shotId = 900000 + index;
            var shot = new ShotInfo(from, dir, 0f, true, to, -dir, head.Collider, head, weaponId, shotId, 1, 1);
            // The shot event is raised before the damage is applied, with the same shot id on
            // both, as a real shot's would be.
            GameEvents.RaiseShotFired(in shot);
            var src = new DamageSource(weaponId, shotId, 1);
            lastDummy.Target.ApplyHit(head, to, -dir, dir, 10000f, in src);
        }

        /// <summary>Captures and scans the current frame without waiting for the UI to settle</summary>
        IEnumerator ShotNow(string name)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"), CaptureScale);
            UiAudit.Scan(_app.UiRoot, name, _report);
            yield return new WaitForSecondsRealtime(0.3f);
        }

        /// <summary>Waits for the in-game HUD to settle before taking the shot</summary>
        IEnumerator ShotGame(string name)
        {
            yield return new WaitForSecondsRealtime(1.6f);
            yield return ShotGameNow(name);
        }

        /// <summary>The in-game frame as it is now, with both the UI and the HUD canvas scanned</summary>
        IEnumerator ShotGameNow(string name)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"), CaptureScale);
            UiAudit.Scan(_app.UiRoot, name, _report);
            // The HUD lives under the game systems rather than the UI root, so it is scanned on its own
            var ctx = GameContext.Current;
            var hud = ctx != null && ctx.SystemsRoot != null ? ctx.SystemsRoot.Find("HudCanvas") : null;
            if (hud != null) UiAudit.Scan(hud, name + " (hud)", _report);
            yield return new WaitForSecondsRealtime(0.3f);
        }

        /// <summary>
        /// Supersampling factor, so the saved image is at least 1080 rows tall where it can be. For
        /// example, 720 rows gives ceil(1.5) = 2, or 1440 rows, and 400 gives 3; the result is
        /// clamped to 1..4, and a zero height is treated as 1.
        /// </summary>
        static int CaptureScale => Mathf.Clamp(Mathf.CeilToInt(1080f / Mathf.Max(1, Screen.height)), 1, 4);

        /// <summary>
        /// Entry point: stores the services and directory, creates the directory, and starts Run on
        /// this component.
        /// </summary>
        public void Begin(AppServices app, string dir)
        {
            _app = app; _dir = dir;
            Directory.CreateDirectory(dir);
            StartCoroutine(Run());
        }

        IEnumerator Run()
        {
            // The first matching flag wins. These runs are checked before the 3 s wait and before
            // the in-game test, and each branch writes its own file and quits; the hover and gun
            // render runs quit on their own.
            if (HasArg("-hp-capture-hover")) { yield return RunHover(); yield break; }
            if (HasArg("-hp-capture-gunrender")) { yield return RunGunRender(); yield break; }
            if (HasArg("-hp-capture-stats")) { yield return RunStats(); File.WriteAllText(Path.Combine(_dir, "audit.txt"), _report.ToString()); Debug.Log("[UiCapture] done"); Application.Quit(); yield break; }
            if (HasArg("-hp-capture-endbeat")) { yield return RunEndBeat(); File.WriteAllText(Path.Combine(_dir, "endbeat.txt"), _report.ToString()); Debug.Log("[UiCapture] done"); Application.Quit(); yield break; }
            if (HasArg("-hp-capture-guns")) { yield return RunGuns(); File.WriteAllText(Path.Combine(_dir, "audit.txt"), _report.ToString()); Debug.Log("[UiCapture] done"); Application.Quit(); yield break; }
            if (HasArg("-hp-capture-death"))
            {
                yield return RunDeath();
                File.WriteAllText(Path.Combine(_dir, "audit.txt"), _report.ToString()); Debug.Log("[UiCapture] done"); Application.Quit(); yield break;
            }
            if (HasArg("-hp-capture-flows"))
            {
                yield return RunFlows();
                File.WriteAllText(Path.Combine(_dir, "flows.txt"), _report.ToString()); Debug.Log("[UiCapture] done"); Application.Quit(); yield break;
            }
            if (HasArg("-hp-capture-reset"))
            {
                yield return RunReset();
                File.WriteAllText(Path.Combine(_dir, "audit.txt"), _report.ToString()); Debug.Log("[UiCapture] done"); Application.Quit(); yield break;
            }
            if (HasArg("-hp-capture-fps")) { yield return RunFps(); File.WriteAllText(Path.Combine(_dir, "audit.txt"), _report.ToString()); Debug.Log("[UiCapture] done"); Application.Quit(); yield break; }
            // Let the launcher's Play path finish its handshake before deciding where to go
            yield return new WaitForSecondsRealtime(3f);
            // A transition in progress counts as in game, so a session still loading takes the
            // in-game branches.
            bool inGame = GameFlow.State == FlowState.InGame || GameFlow.IsTransitioning;
            // Scenario flags only apply in game. Without any of them, an in-game start runs the
            // HUD pass, and anything else runs the menu pass.
            if (inGame && HasArg("-hp-capture-damage")) { yield return RunDamage(); }
            else if (inGame && HasArg("-hp-capture-defense-repair")) { yield return RunDefenseRepair(); }
            else if (inGame && HasArg("-hp-capture-defense-ui")) { yield return RunDefenseUi(); }
            else if (inGame && HasArg("-hp-capture-defense")) { yield return RunDefense(); }
            else if (inGame && HasArg("-hp-capture-bosses")) { yield return RunBosses(); }
            else if (inGame && HasArg("-hp-capture-reach")) { yield return RunReach(); }
            else if (inGame && HasArg("-hp-capture-spread")) { yield return RunSpread(); }
            else if (inGame && HasArg("-hp-capture-sprint")) { yield return RunSprint(); }
            else if (inGame) yield return RunGame();
            else yield return RunMenu();
            // Written after whichever branch ran, then the application quits.
            File.WriteAllText(Path.Combine(_dir, "audit.txt"), _report.ToString());
            Debug.Log("[UiCapture] done");
            Application.Quit();
        }

        IEnumerator Shot(string name)
        {
            // Waits 1.6 s for the UI to settle, captures at the end of the frame, and scans the UI
            // root into the report.
            yield return new WaitForSecondsRealtime(1.6f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"), CaptureScale);
            UiAudit.Scan(_app.UiRoot, name, _report);
            // The same frame feeds the screen checks, so a leaked title or a failed transition shows up here too
            if (FrontEnd.Current != null && GameFlow.State == FlowState.MainMenu) FrontEnd.Current.CheckScreens(name, _report, out _);
            yield return new WaitForSecondsRealtime(0.4f);
        }

        /// <summary>
        /// Two frames for the layout to update, then a scan without a capture, for details not
        /// worth a picture.
        /// </summary>
        IEnumerator Settle(string name)
        {
            yield return null; yield return null;
            UiAudit.Scan(_app.UiRoot, name, _report);
        }

        IEnumerator RunMenu()
        {
            var fe = FrontEnd.Current;
            yield return Shot("menu-title");
            fe.Setup.EnsureDefaults();

            fe.Push(fe.Modes, true);
            yield return Shot("menu-modes");

            var args = Environment.GetCommandLineArgs();
            // A value after -hp-capture-mode replaces the mode before the arena list is pushed.
            int mIdx = Array.IndexOf(args, "-hp-capture-mode");
            if (mIdx >= 0 && mIdx + 1 < args.Length) fe.Setup.ModeId = args[mIdx + 1];
            fe.Push(fe.Arenas, true);
            yield return Shot("menu-arenas");

            fe.Push(fe.Loadout, true);
            yield return Shot("menu-loadout");

            fe.Push(fe.Challenges, true);
            yield return Shot("menu-challenges");
            var rows = fe.Challenges.GetComponentsInChildren<Button>(true);
            string longest = null; int longestLen = 0;
            foreach (var b in rows)
            {
                if (!b.name.StartsWith("Challenge_")) continue;
                b.onClick.Invoke();
                yield return Settle("challenge-detail-" + b.name);
                var texts = b.GetComponentsInChildren<Text>(true);
                // The row with the most text across its labels becomes the longest, and only that
                // row is clicked again and shot.
                int len = 0; foreach (var t in texts) len += t.text.Length;
                if (len > longestLen) { longestLen = len; longest = b.name; }
            }
            foreach (var b in rows)
            {
                if (b.name != longest) continue;
                b.onClick.Invoke();
                yield return Shot("menu-challenges-longest");
            }

            fe.Push(fe.Armory, true);
            yield return Shot("menu-armory");
            foreach (var b in fe.Armory.GetComponentsInChildren<Button>(true))
            {
                // Each armory tile is clicked in turn and its detail scanned without a picture.
                if (!b.name.StartsWith("Tile_")) continue;
                b.onClick.Invoke();
                yield return Settle("armory-detail-" + b.name);
            }

            fe.Push(fe.Settings, true);
            // A non-public static list on the display service is replaced by reflection, so the
            // display picker shows two entries, the first with a long label.
            var labelsField = typeof(DisplayService).GetField("Labels", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            if (labelsField != null && labelsField.GetValue(null) is List<string> labels)
            {
                labels.Clear();
                labels.Add("2: Dell Technologies UltraSharp U3224KB Curved Ultrawide (3840x2160) @ 165 Hz");
                labels.Add("1: Primary");
            }
            for (int i = 0; i < 5; i++) { fe.Settings.ShowTab(i); yield return Shot($"menu-settings-{i}"); }

            // And a challenge run played through to its results
            if (HasArg("-hp-capture-challenge"))
            {
                // Only with -hp-capture-challenge: a challenge is started from the title and the
                // HUD pass is run over it.
                fe.BackToTitle();
                yield return new WaitForSecondsRealtime(1.0f);
                GameFlow.StartSession(new SessionRequest("challenge", "yard", null, "c01_first_taps"));
                yield return new WaitForSecondsRealtime(4f);
                yield return RunGame();
            }
        }

        /// <summary>
        /// Exact, case-sensitive match of the whole argument, unlike ArgValue, which ignores case.
        /// </summary>
        static bool HasArg(string a) =>
            Array.IndexOf(Environment.GetCommandLineArgs(), a) >= 0;

        /// <summary>
        /// -hp-capture-sprint: walks, sprints, fires and aims out of a sprint and tries sprinting sideways and
        /// backwards through scripted input, logging speed, field of view and the sprint events as they fire.
        /// </summary>
        IEnumerator RunSprint()
        {
            var rig = GameContext.Current != null ? GameContext.Current.Player : null;
            if (rig == null) { _report.AppendLine("no player"); yield break; }
            var kb = InputSystem.AddDevice<Keyboard>("ScriptedKeyboard");
            var mouse = InputSystem.AddDevice<Mouse>("ScriptedMouse");
            var log = new StringBuilder();
            bool sprintEvt = false;
            // Records the last sprint event state and logs each change with its game time.
            Action<bool> onSprint = s =>
            {
                sprintEvt = s;
                log.AppendLine($"t={Time.time:0.000} SprintChanged({s})");
            };
            Action<ShotInfo> onShot = shot => log.AppendLine($"t={Time.time:0.000} ShotFired sprinting={rig.Motor.IsSprinting}");
            Action<bool> onAds = a => log.AppendLine($"t={Time.time:0.000} AdsChanged({a})");
            GameEvents.SprintChanged += onSprint;
            GameEvents.ShotFired += onShot;
            GameEvents.AdsChanged += onAds;
            CursorLock.Lock();
            yield return new WaitForSecondsRealtime(1f);
            log.AppendLine($"locked={CursorLock.IsLocked} controls={rig.Input.ControlsActive} weapon={rig.Weapon.Definition?.displayName} baseFov={GameSettings.VerticalFieldOfView}");
            var startPos = rig.transform.position;
            var startRot = rig.transform.rotation;

            // Walk
            InputSystem.QueueStateEvent(kb, new KeyboardState(Key.W));
            yield return new WaitForSecondsRealtime(0.7f);
            log.AppendLine($"WALK speed={HSpeed(rig):0.00} fov={rig.Camera.fieldOfView:0.00} sprinting={rig.Motor.IsSprinting} blend={rig.Motor.SprintBlend:0.00}");
            yield return Snap("sprint-1-walk");
            log.AppendLine($"WALK(after) fov={rig.Camera.fieldOfView:0.00}");
            InputSystem.QueueStateEvent(kb, default(KeyboardState));
            rig.ResetTo(startPos, startRot);
            yield return new WaitForSecondsRealtime(0.3f);

            // Sprint
            InputSystem.QueueStateEvent(kb, new KeyboardState(Key.W, Key.LeftShift));
            yield return new WaitForSecondsRealtime(0.6f);
            log.AppendLine($"SPRINT speed={HSpeed(rig):0.00} fov={rig.Camera.fieldOfView:0.00} sprinting={rig.Motor.IsSprinting} blend={rig.Motor.SprintBlend:0.00} spread={rig.Weapon.CurrentSpreadDegrees:0.00}");
            yield return Snap("sprint-2-sprint");
            log.AppendLine($"SPRINT(after) fov={rig.Camera.fieldOfView:0.00} speed={HSpeed(rig):0.00}");
            InputSystem.QueueStateEvent(kb, default(KeyboardState));
            rig.ResetTo(startPos, startRot);
            yield return new WaitForSecondsRealtime(0.3f);

            // Fire out of a sprint
            InputSystem.QueueStateEvent(kb, new KeyboardState(Key.W, Key.LeftShift));
            yield return new WaitForSecondsRealtime(0.5f);
            log.AppendLine($"t={Time.time:0.000} PRESS FIRE (sprint-out delay {rig.Weapon.Definition.sprintOutTime:0.00})");
            // Button value 1 is the left button, held 0.05 s, fired while sprinting to see whether
            // the sprint ends.
            InputSystem.QueueStateEvent(mouse, new MouseState { buttons = 1 });
            yield return new WaitForSecondsRealtime(0.05f);
            InputSystem.QueueStateEvent(mouse, default(MouseState));
            yield return new WaitForSecondsRealtime(0.6f);
            log.AppendLine($"AFTER FIRE sprinting={rig.Motor.IsSprinting}");

            // Aim out of a sprint
            rig.ResetTo(startPos, startRot);
            InputSystem.QueueStateEvent(kb, new KeyboardState(Key.W, Key.LeftShift));
            yield return new WaitForSecondsRealtime(0.8f);
            log.AppendLine($"t={Time.time:0.000} PRESS ADS sprinting={rig.Motor.IsSprinting}");
            // Right button held while sprinting, to see the ADS blend and whether the sprint
            // stops.
            InputSystem.QueueStateEvent(mouse, new MouseState { buttons = 2 });
            yield return new WaitForSecondsRealtime(0.6f);
            log.AppendLine($"ADS blend={rig.Ads.Blend:0.00} sprinting={rig.Motor.IsSprinting}");
            InputSystem.QueueStateEvent(mouse, default(MouseState));
            InputSystem.QueueStateEvent(kb, default(KeyboardState));
            yield return new WaitForSecondsRealtime(0.5f);

            // Sprint held while strafing and while backing off
            InputSystem.QueueStateEvent(kb, new KeyboardState(Key.D, Key.LeftShift));
            yield return new WaitForSecondsRealtime(0.4f);
            log.AppendLine($"STRAFE+SHIFT sprinting={rig.Motor.IsSprinting}");
            InputSystem.QueueStateEvent(kb, new KeyboardState(Key.S, Key.LeftShift));
            yield return new WaitForSecondsRealtime(0.4f);
            log.AppendLine($"BACK+SHIFT sprinting={rig.Motor.IsSprinting}");
            InputSystem.QueueStateEvent(kb, default(KeyboardState));
            log.AppendLine($"distance total={rig.Motor.DistanceTravelled:0.0} sprint={rig.Motor.SprintDistance:0.0}");

            // The handlers are removed before the log is written, so later events do not reach it.
            GameEvents.SprintChanged -= onSprint;
            GameEvents.ShotFired -= onShot;
            GameEvents.AdsChanged -= onAds;
            _report.AppendLine(log.ToString());
            File.WriteAllText(Path.Combine(_dir, "sprint.txt"), log.ToString());
            if (!sprintEvt) yield return null;
        }

        IEnumerator Snap(string name)
        {
            // Captures at the end of the frame with no settle wait and no UI scan, then pauses
            // 0.15 s.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"), CaptureScale);
            yield return new WaitForSecondsRealtime(0.15f);
        }

        /// <summary>
        /// Speed on the horizontal plane only, ignoring vertical movement.
        /// </summary>
        static float HSpeed(PlayerRig rig)
        {
            var v = rig.Motor.Velocity;
            return Mathf.Sqrt(v.x * v.x + v.z * v.z);
        }

        /// <summary>
        /// -hp-capture-death: a Waves run ended by a killing blow, shot through the tip-over of the death cam and
        /// on to the results it leads to.
        /// </summary>
        IEnumerator RunDeath()
        {
            yield return new WaitForSecondsRealtime(3f);
            GameFlow.StartSession(new SessionRequest("waves", "yard", null, null));
            // Up to 30 s for the Waves session to be in game and settled before the player is
            // read.
            yield return WaitFor(() => GameFlow.State == FlowState.InGame && !GameFlow.IsTransitioning, 30f);
            var rig = GameContext.Current.Player;
            CursorLock.Lock();
            yield return ShotGame("death-0-alive");
            // The blow comes from 4 m ahead and 2 m to the left, so the camera falls away to the right.
            rig.Health.Invulnerable = false;
            float t0 = Time.realtimeSinceStartup;
            // Ten times max health, from a point 4 m ahead and 2 m to the left of the player.
            rig.Health.ApplyDamage(rig.Health.Max * 10f, rig.transform.position + rig.transform.forward * 4f - rig.transform.right * 2f);
            _report.AppendLine($"[Death] dead={rig.Health.IsDead} deathCam={rig.DeathCam.IsPlaying} inBeat={ModeManager.Current.InEndBeat} controls={rig.Input.ControlsActive}");
            yield return SnapAt("death-1-hit", t0, 0.1f);
            // Snaps at 0.1 s, half the death cam duration and the duration plus 0.2 s, all
            // measured from the blow.
            yield return SnapAt("death-2-falling", t0, DeathCam.Duration * 0.5f);
            yield return SnapAt("death-3-landed", t0, DeathCam.Duration + 0.2f);
            _report.AppendLine($"[Death] landed progress={rig.DeathCam.Progress:0.00} state={GameFlow.State}");
            yield return WaitFor(() => GameFlow.State == FlowState.Results, 10f);
            yield return ShotGame("death-4-results");
            _report.AppendLine($"[Death] results state={GameFlow.State} deathCam={rig.DeathCam.IsPlaying}");
        }

        /// <summary>
        /// -hp-capture-endbeat: the short beat after a challenge ends, for a failed run, a finished run and one
        /// restarted from the beat, with movement and menu keys held to check they are ignored until it is over.
        /// </summary>
        IEnumerator RunEndBeat()
        {
            yield return new WaitForSecondsRealtime(3f);
            var kb = InputSystem.AddDevice<Keyboard>("ScriptedKeyboard");
            GameFlow.StartSession(new SessionRequest("challenge", "yard", null, "c01_first_taps"));
            yield return new WaitForSecondsRealtime(4f);
            var modes = ModeManager.Current;
            var rig = GameContext.Current.Player;
            var mode = modes.CurrentMode as ChallengeMode;
            // Finish is a non-public method on ChallengeMode, reached by reflection; a reason ends
            // the run as failed, and null is passed for the finished run.
            var finish = typeof(ChallengeMode).GetMethod("Finish", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var log = new StringBuilder();
            CursorLock.Lock();
            yield return new WaitForSecondsRealtime(6f);
            log.AppendLine($"phase={mode.Phase} state={GameFlow.State}");
            for (int round = 0; round < 3; round++)
            {
                // Round 0 ends with a fail reason, round 1 without one, and round 2 ends the same
                // way but is restarted with Backspace during the beat.
                string tag = round == 0 ? "fail" : round == 1 ? "success" : "restart";
                if (round > 0)
                {
                    GameFlow.Retry();
                    CursorLock.Lock();
                    yield return new WaitForSecondsRealtime(6f);
                }
                var p0 = rig.transform.position;
                float t0 = Time.realtimeSinceStartup;
                finish.Invoke(mode, new object[] { round == 0 ? "Out of time" : null });
                // W and shift are held right after the end, so the distance moved shows whether
                // movement was blocked during the beat.
                InputSystem.QueueStateEvent(kb, new KeyboardState(Key.W, Key.LeftShift));
                log.AppendLine($"[{tag}] ended: inBeat={modes.InEndBeat} state={GameFlow.State} locked={CursorLock.IsLocked} canFire={rig.Weapon.CanFire}");
                yield return new WaitForSecondsRealtime(0.8f);
                float mid = Time.realtimeSinceStartup - t0;
                if (round < 2) yield return Snap("endbeat-" + tag + "-banner");
                log.AppendLine($"[{tag}] t={mid:0.00}: inBeat={modes.InEndBeat} state={GameFlow.State} locked={CursorLock.IsLocked} moved={Vector3.Distance(p0, rig.transform.position):0.00}m controls={rig.Input.ControlsActive}");
                if (round == 2)
                {
                    InputSystem.QueueStateEvent(kb, new KeyboardState(Key.Backspace));
                    yield return new WaitForSecondsRealtime(0.1f);
                    InputSystem.QueueStateEvent(kb, default(KeyboardState));
                    yield return new WaitForSecondsRealtime(2.6f);
                    log.AppendLine($"[{tag}] after Backspace + 2.7s: inBeat={modes.InEndBeat} state={GameFlow.State} phase={mode.Phase} locked={CursorLock.IsLocked}");
                    break;
                }
                // Escape and Enter are pressed during the beat to see whether they are ignored
                // until it ends.
                InputSystem.QueueStateEvent(kb, new KeyboardState(Key.Escape, Key.Enter));
                yield return new WaitForSecondsRealtime(0.1f);
                InputSystem.QueueStateEvent(kb, default(KeyboardState));
                yield return new WaitForSecondsRealtime(0.5f);
                log.AppendLine($"[{tag}] t={Time.realtimeSinceStartup - t0:0.00} after Esc/Enter: inBeat={modes.InEndBeat} state={GameFlow.State} locked={CursorLock.IsLocked}");
                // Waits until 2 s after the end plus 0.1 s. For example, with 1.5 s gone it waits
                // 0.6 s, and with more than 2 s gone only 0.1 s.
                yield return new WaitForSecondsRealtime(Mathf.Max(0f, 2f - (Time.realtimeSinceStartup - t0)) + 0.1f);
                log.AppendLine($"[{tag}] t={Time.realtimeSinceStartup - t0:0.00} beat over: inBeat={modes.InEndBeat} state={GameFlow.State} locked={CursorLock.IsLocked}");
                yield return new WaitForSecondsRealtime(1.2f);
                yield return Snap("endbeat-" + tag + "-results");
            }
            _report.AppendLine(log.ToString());
        }

        /// <summary>The in-game HUD at the start and running, the toasts, the pause menu and the results.</summary>
        IEnumerator RunGame()
        {
            yield return Shot("game-hud-start");
            yield return new WaitForSecondsRealtime(5f);
            yield return Shot("game-hud-running");
            // Several events are raised at once, so the toasts stack on one shot.
            GameEvents.RaiseXpAwarded(250, "streak");
            GameEvents.RaiseWaveCleared(3);
            GameEvents.RaiseLevelUp(7);
            GameEvents.RaiseItemUnlocked(UnlockKind.Weapon, "smg");
            GameEvents.RaiseItemUnlocked(UnlockKind.Weapon, "sniper");
            GameEvents.RaiseItemUnlocked(UnlockKind.Arena, "depot");
            yield return new WaitForSecondsRealtime(0.9f);
            yield return Shot("game-toasts");
            // Pause is raised twice, opening the pause menu for its shot and then closing it.
            GameEvents.RaisePauseRequested();
            yield return Shot("game-pause");
            GameEvents.RaisePauseRequested();
            yield return new WaitForSecondsRealtime(0.6f);
            var mode = ModeManager.Current.CurrentMode;
            var finish = mode.GetType().GetMethod("Finish", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // A challenge ends through its non-public Finish with a fail reason; any other mode
            // ends through EndSession.
            if (mode is ChallengeMode && finish != null) finish.Invoke(mode, new object[] { "Out of time" });
            else ModeManager.Current.EndSession();
            yield return Shot("game-results");
        }

        /// <summary>
        /// One row of the spread table, for one weapon in one movement state.
        /// </summary>
        struct SpreadStat
        {
            public string Weapon;
            public string State;
            public int Shots;
            public int Rays;
            public int InsideTarget;
            public int InsideShown;
            public float MeanTargetPx;
            public float MaxTargetPx;
            public float P95Ratio;
            public float MaxRatio;
            public float MeanShownOverTarget;
        }
    }
}
