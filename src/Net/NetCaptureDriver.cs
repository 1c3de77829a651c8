/*
 * Drives a scripted multiplayer capture run. It walks the front-end screens, hosts or joins a
 * session, and plays matches by teleporting and aiming the local rig, saving screenshots into one
 * directory. Configure starts Run, which either follows a single-pass path or hands the whole run
 * to RunRounds when NetCli.CaptureRounds is positive. The class is also the rig's scripted input
 * source: the shooting coroutines set the shared _fire field for a frame, and FirePressed and
 * FireHeld report it. Every Shot adds UI audit findings to _report and _offenders, and Finish
 * writes that report and logs the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using HeadPoper.Core;
using HeadPoper.Core.Flow;
using HeadPoper.Player;
using HeadPoper.UI;
using UnityEngine;

namespace HeadPoper.Net
{
    /// <summary>
    /// Boots into the menu, opens the multiplayer screens, captures each one,
    /// then performs a live join so the matchmaking really runs before the
    /// lobby is captured.
    /// </summary>
    public sealed class NetCaptureDriver : MonoBehaviour, IScriptedInput
    {
        /// <summary>
        /// Collects text from UiAudit.Scan and CheckScreens across every shot of the run; it
        /// reaches disk only when Finish writes it.
        /// </summary>
        private readonly StringBuilder _report = new StringBuilder();
        private string _dir;
        /// <summary>
        /// Sum of the counts returned by each UiAudit.Scan plus one per failed screen-stack check;
        /// Finish writes it at the top of the report.
        /// </summary>
        private int _offenders;
        /// <summary>
        /// Counts only failed screen-stack checks, which CheckStack also adds to _offenders;
        /// RunRounds logs it before finishing.
        /// </summary>
        private int _stackFailures;

        /// <summary>
        /// Set true for a single frame by the shooting loops and cleared on the next frame; both
        /// FirePressed and FireHeld return it.
        /// </summary>
        private bool _fire;

        /// <summary>
        /// Every other input stays fixed: no movement, aim, jump, sprint or reload, and SlotPressed
        /// is -1. Position and view change only through Motor.Teleport and Look.SetAngles.
        /// </summary>
        public Vector2 Move => Vector2.zero;

        public bool FirePressed => _fire;

        public bool FireHeld => _fire;

        public bool AimHeld => false;

        public bool JumpPressed => false;

        public bool SprintHeld => false;

        public bool ReloadPressed => false;

        public int SlotPressed => -1;

        /// <summary>
        /// Entry point, and it must run before anything else: every capture path is built from
        /// _dir. Directory.CreateDirectory does nothing if the folder already exists.
        /// </summary>
        public void Configure(string dir)
        {
            _dir = dir;
            Directory.CreateDirectory(dir);
            StartCoroutine(Run());
        }

        /// <summary>
        /// Supersampling factor that brings screenshots to about 1080 rows, limited to 1..4. Height
        /// 540 gives 2; 720 gives ceil(1.5)=2, or 1440 rows; 1440 gives 1; 200 gives ceil(5.4)=6,
        /// clamped to 4. Max(1, height) keeps a zero height from dividing by zero.
        /// </summary>
        private static int Scale => Mathf.Clamp(Mathf.CeilToInt(1080f / Mathf.Max(1, Screen.height)), 1, 4);

        /// <summary>
        /// Standard capture: wait settle seconds of real time, so a paused or scaled timeScale does
        /// not stretch it. Then wait for the end of the frame so the image is fully rendered, save
        /// it at Scale, audit the UI, and add a short trailing gap.
        /// </summary>
        private IEnumerator Shot(string name, float settle = 1.2f)
        {
            yield return new WaitForSecondsRealtime(settle);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"), Scale);
            // The UI root audit is filed under the shot name; the HUD audit below is filed under
            // the name with "-hud", so the report tells the two apart.
            _offenders += UiAudit.Scan(Core.AppServices.Current.UiRoot, name, _report);
            CheckStack(name);
            
            // The HUD exists only while a game context is up, so menu shots audit the UI root
            // alone.
            if (Core.GameContext.Current != null)
            {
                Transform hud = Core.GameContext.Current.SystemsRoot.Find("HudCanvas");
                if (hud != null) _offenders += UiAudit.Scan(hud, name + "-hud", _report);
            }
            NetLog.Test("capture " + name);
            yield return new WaitForSecondsRealtime(0.3f);
        }

        /// <summary>
        /// Stack sanity while a menu is showing.
        /// </summary>
        private void CheckStack(string name)
        {
            // Checks only apply in the main menu state. In a match this returns early, so in-match
            // shots never count as stack failures.
            FrontEnd fe = FrontEnd.Current;
            if (fe == null || GameFlow.State != FlowState.MainMenu) return;
            bool ok = fe.CheckScreens(name, _report, out string detail);
            // A failed check counts twice: once as an offender and once as a stack failure.
            if (!ok) { _offenders++; _stackFailures++; }
            NetLog.Test("screens shot=" + name + " ok=" + ok.ToString() + " " + detail);
        }

        private static bool Arg(string a)
        {
            // Exact, case-sensitive match against whole arguments only; a flag with an attached
            // value would not match.
            foreach (string s in Environment.GetCommandLineArgs()) { if (s == a) return true; }
            return false;
        }

        private static string Ready()
        {
            // Builds "Name:X," for each player: H for the host, otherwise 1 if ready and 0 if not.
            // The trailing comma is kept, and an empty list gives "". Example: host "Host" and
            // ready "B" give "Host:H,B:1,".
            StringBuilder sb = new StringBuilder();
            foreach (NetPlayer p in NetPlayer.All)
                sb.Append(p.Name).Append(':').Append(p.IsHostPlayer ? "H" : p.Ready.Value ? "1" : "0").Append(',');
            return sb.ToString();
        }

        private static bool OthersUnready()
        {
            // True when no non-host player is ready, including when the host is alone or the list
            // is empty; the host's own ready flag is ignored.
            foreach (NetPlayer p in NetPlayer.All)
            {
                if (!p.IsHostPlayer && p.Ready.Value) return false;
            }
            return true;
        }

        private static IEnumerator Until(Func<bool> condition, float timeout)
        {
            // Polls once per frame until the condition holds or timeout real seconds pass. It does
            // not report which one happened, so callers check the state again afterwards.
            float end = Time.unscaledTime + timeout;
            while (!condition() && Time.unscaledTime < end) yield return null;
        }

        private IEnumerator Run()
        {
            // Wait up to 30s for the menu to be idle with a FrontEnd present, then give it a
            // second to settle before pushing screens.
            yield return Until(() => GameFlow.State == FlowState.MainMenu && !GameFlow.IsTransitioning
                                     && FrontEnd.Current != null, 30f);
            yield return new WaitForSecondsRealtime(1.0f);
            // Rounds mode replaces the whole single-pass flow below.
            if (NetCli.CaptureRounds > 0) { yield return RunRounds(); yield break; }

            FrontEnd fe = FrontEnd.Current;
            // Screens go on as Modes, Multiplayer, Host. Back leaves Host before Join is pushed,
            // so Join sits on top of Multiplayer.
            fe.Push(fe.Modes, false);
            yield return Shot("mp-00-modes");
            fe.Push(fe.Multiplayer, true);
            yield return Shot("mp-00-multiplayer");
            fe.Push(fe.Host, true);
            yield return Shot(NetCli.Online ? "mp-01-host-online" : "mp-01-host");
            fe.Back();
            fe.Push(fe.Join, true);
            // Read once here; the lambdas below close over this reference.
            NetSession session = NetSession.Current;
            if (NetCli.Online)
            {
                // Internet path real clients use: the host's join code.
                string code = null;
                // The code file is written by the hosting instance, through a .tmp file and a
                // copy, in RunRounds. The existence check is repeated because Until returns the
                // same way on timeout.
                yield return Until(() => !string.IsNullOrEmpty(NetCli.CodeFile) && File.Exists(NetCli.CodeFile), 60f);
                if (!string.IsNullOrEmpty(NetCli.CodeFile) && File.Exists(NetCli.CodeFile))
                    code = File.ReadAllText(NetCli.CodeFile).Trim();
                if (string.IsNullOrEmpty(code)) { Finish("no join code"); yield break; }
                fe.Join.TypeCode(code.ToLowerInvariant());
                yield return Shot("mp-02-join-code");
                fe.Join.PressJoinCode();
                // Waits up to 5s for the status to leave Offline so the next shot, with only 0.4s
                // settle, lands during the handshake.
                yield return Until(() => session.Status != NetStatus.Offline, 5f);
                yield return Shot("mp-02b-joining", 0.4f);   // the spinner, mid-handshake
            }
            else
            {
                // The results shot is taken even when nothing was found, so the empty search
                // screen is still captured before the failure exit.
                yield return Until(() => LanDiscovery.Found.Count > 0, 30f);
                yield return Shot("mp-02-join-lan", 1.5f);     // search results
                if (LanDiscovery.Found.Count == 0) { Finish("no LAN game found"); yield break; }
                // Joins the first discovered entry through the session directly, not through the
                // Join screen. The task is polled by IsCompleted for up to 10s and its string
                // result is not read.
                Task<string> join = session.JoinAsync(NetTransports.Lan, LanDiscovery.Found[0].JoinAddress);
                yield return Until(() => join.IsCompleted, 10f);
            }

            // Lobby counts as reached when online, with match state, a local player and the Lobby
            // screen on top. The next wait wants at least three players but continues with fewer
            // after 30s.
            yield return Until(() => session.IsOnline && NetMatchState.Current != null
                                     && NetPlayer.Local != null && fe.Top == fe.Lobby, 30f);
            yield return Until(() => NetPlayer.All.Count >= 3, 30f);
            if (NetCli.Online) yield return new WaitForSecondsRealtime(2.5f); // let relayed avatars settle
            yield return Shot("mp-03-lobby", 1.5f);                         // lobby

            // Ready the local player, then wait up to 40s for a world in which the local player is
            // alive.
            NetPlayer.Local.SendReady(true);
            yield return Shot("mp-03b-lobby-ready", 1f);
            yield return Until(() => NetWorld.Current != null && NetWorld.Current.LocalAlive, 40f);
            NetWorld world = NetWorld.Current;
            if (world == null) { Finish("match never started"); yield break; }
            PlayerRig rig = world.LocalRig;
            // From here the rig reads its input from this driver's properties.
            rig.Input.Scripted = this;
            yield return new WaitForSecondsRealtime(1.5f);

            // These flags swap in one of two death scenarios; each ends the run right after,
            // skipping the rest of the single-pass captures.
            if (Arg("-hp-mp-capture-death-victim")) { yield return RunDeathVictim(world); Finish("ok"); yield break; }
            if (Arg("-hp-mp-capture-death-observer")) { yield return RunDeathObserver(world, rig); Finish("ok"); yield break; }

            NetAvatar idle = FindAvatar(world, NetCli.CaptureSubject);
            // idle is reassigned on every poll, so after the wait it holds the latest nearest
            // match, or null on timeout.
            yield return Until(() => (idle = FindAvatar(world, NetCli.CaptureSubject)) != null && idle.gameObject.activeInHierarchy, 10f);
            if (idle != null)
            {
                Vector3 at = idle.transform.position;
                Vector3 back = idle.transform.forward;
                back.y = 0f;
                // Stand 3.6 units along the avatar's horizontal facing and 0.6 to its right, so it
                // is seen from the front, slightly off-axis. Zeroing y before normalizing keeps
                // the offset level even if the avatar is pitched.
                Vector3 spot = at + back.normalized * 3.6f + idle.transform.right * 0.6f;
                rig.Motor.Teleport(spot);
                // Vector from an assumed eye 1.65 above the spot to a point 1.45 above the
                // avatar's origin.
                Vector3 to = at + Vector3.up * 1.45f - (spot + Vector3.up * 1.65f);
                // Yaw is atan2(x, z), so 0 faces +z; pitch is the negated elevation. Example:
                // to=(0, -0.2, 3.6) gives yaw 0 and pitch -atan2(-0.2, 3.6) ≈ +3.2 degrees, so
                // looking down is a positive value.
                rig.Look.SetAngles(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, -Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg);
                yield return Shot("mp-04-remote-avatar", 2.2f);
            }

            // Shoot the nearest living, unprotected remote avatar a few times.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Each of three attempts waits up to 12s for the nearest avatar to be shootable.
                // The target is fetched again afterwards, so it can differ from the avatar that
                // satisfied the wait.
                yield return Until(() =>
                {
                    NetAvatar a = FindAvatar(world, null);
                    return a != null && !a.IsDead && !a.PredictedDead && a.Target.IsAlive
                           && !a.Player.IsProtected && a.gameObject.activeInHierarchy;
                }, 12f);
                NetAvatar target = FindAvatar(world, null);
                // No target, no world or a dead local player skips the attempt rather than ending
                // the loop.
                if (target == null || world == null || !world.LocalAlive) continue;
                // Up to 30 passes of about two frames plus 0.15s each, re-aiming every pass so the
                // aim follows a moving target. The pass stops early once the target is dead or
                // predicted dead.
                for (int i = 0; i < 30 && !target.IsDead && !target.PredictedDead; i++)
                {
                    AimAt(rig, target);
                    yield return null;
                    // Fire is true only on the fourth pass, so each attempt fires at most once;
                    // the other passes only re-aim.
                    _fire = i == 3;   // one shot
                    yield return null;
                    _fire = false;
                    yield return new WaitForSecondsRealtime(0.15f);
                }
                yield return new WaitForSecondsRealtime(0.6f);
            }
            yield return Shot("mp-04b-in-match", 0.2f);

            // Kill feed and scoreboard in one shot.
            HeadPoper.UI.NetHud.ForceScoreboard = true;
            yield return Shot("mp-05-killfeed-scoreboard", 1.0f);
            HeadPoper.UI.NetHud.ForceScoreboard = false;

            // Any living avatar with spawn protection left on it counts.
            NetAvatar shielded = null;
            // FindProtected needs more than 1.2s of protection left. shielded is assigned inside
            // the lambda, so it keeps the last result, or null on timeout.
            yield return Until(() => { shielded = FindProtected(world); return shielded != null; }, 25f);
            if (shielded != null && world.LocalAlive)
            {
                Vector3 at = shielded.transform.position;
                Vector3 back = shielded.transform.forward;
                back.y = 0f;
                // Same framing idea as the remote-avatar shot, but farther back (4 units) and
                // wider (0.8 right).
                Vector3 spot = at + back.normalized * 4f + shielded.transform.right * 0.8f;
                rig.Motor.Teleport(spot);
                // One frame between teleport and aim, because AimAt measures from the rig's
                // AimPivot position.
                yield return null;
                AimAt(rig, shielded);
                yield return Shot("mp-05b-spawn-shimmer", 0.15f);
                // Re-aim because the 0.15s shimmer settle has passed, then fire for a single
                // frame.
                AimAt(rig, shielded);
                _fire = true;
                yield return null;
                _fire = false;
                // Captured directly instead of through Shot, with no settle and no audit, so the
                // frame lands about 0.06s after the shot while the hit effect is still showing.
                yield return new WaitForSecondsRealtime(0.06f);
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(_dir, "mp-05c-shield-hit.png"), Scale);
                NetLog.Test("capture mp-05c-shield-hit");
            }

            // Wait up to 150s for the match to reach its results phase, then capture it and
            // finish.
            yield return Until(() => NetMatchState.Current != null
                && NetMatchState.Current.CurrentPhase == NetPhase.Results, 150f);
            yield return Shot("mp-06-results", 2.5f);
            Finish("ok");
        }

        private bool ClickResults(string buttonName)
        {
            // Returns false with no game context, no HUD canvas or no matching button.
            if (GameContext.Current == null) return false;
            Transform hud = GameContext.Current.SystemsRoot.Find("HudCanvas");
            if (hud == null) return false;
            // Passing false skips inactive objects. A button qualifies only if its name matches
            // exactly, it sits under a NetResultsView and it is interactable; only the first such
            // button is clicked.
            foreach (UnityEngine.UI.Button b in hud.GetComponentsInChildren<UnityEngine.UI.Button>(false))
            {
                if (b.name != buttonName) continue;
                if (b.GetComponentInParent<NetResultsView>() == null) continue;
                if (!b.IsInteractable()) continue;
                b.onClick.Invoke();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps killing targets until the timeout runs out or the match leaves its Match phase.
        /// Each kill is a teleport 4 units in front of the target, then up to 12 single-frame shots
        /// 0.25s apart.
        /// </summary>
        private IEnumerator Fight(NetWorld world, float timeout)
        {
            float end = Time.unscaledTime + timeout;
            while (Time.unscaledTime < end && world != null && NetMatchState.Current != null
                                           && NetMatchState.Current.CurrentPhase == NetPhase.Match)
            {
                // While the local player is dead it only polls every 0.2s and never fires.
                if (!world.LocalAlive) { yield return new WaitForSecondsRealtime(0.2f); continue; }
                NetAvatar target = null;
                // The last eligible avatar in the dictionary's enumeration order wins, not the
                // nearest one.
                foreach (KeyValuePair<NetPlayer, NetAvatar> pair in world.Avatars)
                {
                    NetAvatar a = pair.Value;
                    if (a != null && a.gameObject.activeInHierarchy && !a.IsDead && !a.PredictedDead
                        && a.Target.IsAlive && !a.Player.IsProtected) target = a;
                }
                if (target == null) { yield return new WaitForSecondsRealtime(0.25f); continue; }

                PlayerRig rig = world.LocalRig;
                Vector3 back = target.transform.forward;
                back.y = 0f;
                rig.Motor.Teleport(target.transform.position + back.normalized * 4f);
                yield return null;
                // The loop checks the local player and target again each pass, so a death on
                // either side ends the volley early.
                for (int i = 0; i < 12 && world != null && world.LocalAlive && !target.IsDead && !target.PredictedDead; i++)
                {
                    AimAt(rig, target);
                    yield return null;
                    _fire = true;
                    yield return null;
                    _fire = false;
                    yield return new WaitForSecondsRealtime(0.25f);
                }
                // Let the kill settle before the next target is picked.
                yield return new WaitForSecondsRealtime(0.3f);
                target = null;
            }
            // Fire is released on exit however the loop ended.
            _fire = false;
        }

        /// <summary>
        /// Victim scenario: stand in front of the avatar named "Host", wait to be shot, then
        /// capture the death at fixed offsets and the respawn.
        /// </summary>
        private IEnumerator RunDeathVictim(NetWorld world)
        {
            NetAvatar shooter = null;
            yield return Until(() => { shooter = FindAvatar(world, "Host"); return shooter != null && shooter.gameObject.activeInHierarchy; }, 15f);
            PlayerRig rig = world.LocalRig;
            if (shooter != null)
            {
                Vector3 back = shooter.transform.forward;
                back.y = 0f;
                // Five units along the shooter's level facing puts the local player in its line of
                // sight.
                rig.Motor.Teleport(shooter.transform.position + back.normalized * 5f);
                Vector3 to = shooter.transform.position - rig.transform.position;
                // Yaw only, with pitch 0, so the local player faces the shooter level.
                rig.Look.SetAngles(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 0f);
            }
            // Let one shot land, then stand still and let the corpse play out.
            yield return Until(() => !world.LocalAlive, 60f);
            float death = Time.realtimeSinceStartup;
            NetLog.Test("victim died controls=" + rig.Input.ControlsActive + " cam=" + rig.DeathCam.IsPlaying);
            yield return SnapAfter("mp-death-1-0.2s", death, 0.2f);
            yield return SnapAfter("mp-death-2-0.6s", death, 0.6f);
            yield return SnapAfter("mp-death-3-1.2s", death, 1.2f);
            // At 1.2s this logs the camera height above the rig origin, the camera roll, and
            // whether controls and firing are active, for the death camera's pose.
            NetLog.Test("victim 1.2s camHeight=" + (rig.Camera.transform.position.y - rig.transform.position.y).ToString("0.00")
                + " roll=" + rig.Camera.transform.localEulerAngles.z.ToString("0")
                + " controls=" + rig.Input.ControlsActive + " canFire=" + rig.Weapon.CanFire);
            yield return SnapAfter("mp-death-4-2.4s", death, 2.4f);
            // Up to 10s for the respawn, then a short settle before logging whether the
            // death-camera state has been reset.
            yield return Until(() => world.LocalAlive, 10f);
            yield return new WaitForSecondsRealtime(0.15f);
            NetLog.Test("victim respawned deathCam=" + rig.DeathCam.IsPlaying + " suppressed=" + rig.Input.Suppressed
                + " vmHidden=" + (rig.Viewmodel != null && rig.Viewmodel.Hidden) + " camLocal=" + rig.Camera.transform.localPosition.ToString("F2")
                + " canFire=" + rig.Weapon.CanFire);
            yield return Shot("mp-death-5-respawned", 0.3f);
        }

        /// <summary>
        /// Waits until at least at seconds of real time have passed since t0, not since the call.
        /// Sequential calls therefore keep their absolute offsets, and one whose offset has already
        /// passed captures at the next end of frame. There is no audit.
        /// </summary>
        private IEnumerator SnapAfter(string name, float t0, float at)
        {
            while (Time.realtimeSinceStartup - t0 < at) yield return null;
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_dir, name + ".png"), Scale);
            NetLog.Test("capture " + name);
        }

        /// <summary>
        /// Observer scenario: kill the nearest living, unprotected avatar and capture its fall at
        /// fixed offsets, then its return.
        /// </summary>
        private IEnumerator RunDeathObserver(NetWorld world, PlayerRig rig)
        {
            NetAvatar target = null;
            // Returns quietly if nothing qualified within 30s; the caller still finishes with
            // "ok".
            yield return Until(() => { target = FindAvatar(world, null); return target != null && !target.IsDead && !target.Player.IsProtected; }, 30f);
            if (target == null) yield break;
            Vector3 back = target.transform.forward;
            back.y = 0f;
            // Stands 3.2 units in front of the target and 1.6 to its right, so the fall is seen at
            // an angle.
            Vector3 spot = target.transform.position + back.normalized * 3.2f + target.transform.right * 1.6f;
            rig.Motor.Teleport(spot);
            yield return new WaitForSecondsRealtime(0.3f);
            for (int i = 0; i < 40 && !target.IsDead && !target.PredictedDead; i++)
            {
                // Aims 1.0 above the avatar's origin rather than at the head center that AimAt
                // uses.
                Vector3 to = target.transform.position + Vector3.up * 1.0f - rig.AimPivot.position;
                rig.Look.SetAngles(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg,
                                   -Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg);
                yield return null;
                _fire = true;
                yield return null;
                _fire = false;
                yield return new WaitForSecondsRealtime(0.2f);
            }
            // Taken when the volley ends, whether the target died or all 40 passes ran out.
            float kill = Time.realtimeSinceStartup;
            yield return SnapAfter("mp-avatar-fall-1-0.1s", kill, 0.1f);
            yield return SnapAfter("mp-avatar-fall-2-0.3s", kill, 0.3f);
            yield return SnapAfter("mp-avatar-fall-3-0.8s", kill, 0.8f);
            yield return SnapAfter("mp-avatar-fall-4-2.0s", kill, 2.0f);
            // ...and then it clears.
            yield return Until(() => !target.IsDead && target.gameObject.activeInHierarchy && !target.PredictedDead, 8f);
            NetLog.Test("avatar respawned dead=" + target.IsDead);
            yield return Shot("mp-avatar-fall-5-respawned", 0.4f);
        }

        /// <summary>
        /// Nearest active avatar to the local rig, optionally filtered by exact player name; null
        /// or empty means any name. With no local rig every distance is 0, and the strict &lt;
        /// keeps the first in enumeration order.
        /// </summary>
        private static NetAvatar FindAvatar(NetWorld world, string name)
        {
            if (world == null) return null;
            NetAvatar best = null;
            float bestDist = float.MaxValue;
            foreach (KeyValuePair<NetPlayer, NetAvatar> pair in world.Avatars)
            {
                NetAvatar a = pair.Value;
                if (a == null || !a.gameObject.activeInHierarchy) continue;
                if (!string.IsNullOrEmpty(name) && a.Player.Name != name) continue;
                float d = world.LocalRig != null ? Vector3.Distance(a.transform.position, world.LocalRig.transform.position) : 0f;
                if (d < bestDist) { bestDist = d; best = a; }
            }
            return best;
        }

        /// <summary>
        /// First active, living avatar in enumeration order with more than 1.2s of protection left
        /// by the host clock. Example: ProtectedUntil 10.0 and HostNow 8.5 leave 1.5 and qualify;
        /// HostNow 9.0 leaves 1.0 and does not. The margin leaves room for the teleport and the
        /// shimmer shot.
        /// </summary>
        private static NetAvatar FindProtected(NetWorld world)
        {
            if (world == null) return null;
            foreach (KeyValuePair<NetPlayer, NetAvatar> pair in world.Avatars)
            {
                NetAvatar a = pair.Value;
                if (a == null || !a.gameObject.activeInHierarchy || a.IsDead) continue;
                if (a.Player.IsProtected && a.Player.ProtectedUntil.Value - NetClock.HostNow > 1.2f) return a;
            }
            return null;
        }

        private static void AimAt(PlayerRig rig, NetAvatar a)
        {
            // Vector from the rig's aim pivot to the avatar's head center. Yaw and pitch follow
            // the same convention as the other aim code: yaw from +z, and positive pitch looks
            // down.
            Vector3 to = a.transform.position + Vector3.up * AvatarShape.HeadCenterY - rig.AimPivot.position;
            rig.Look.SetAngles(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg,
                               -Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// Overwrites the audit file with the offender count and the full report, then logs the
        /// result. It does not stop the coroutine, so every caller yields break or ends right
        /// after.
        /// </summary>
        private void Finish(string result)
        {
            File.WriteAllText(Path.Combine(_dir, "mp-ui-audit.txt"),
                "offenders=" + _offenders + "\n" + _report);
            NetLog.Test("capture-done result=" + result + " offenders=" + _offenders);
        }

        /// <summary>
        /// Several rounds in one lobby: capture each match, its results and the
        /// lobby return, and edit the settings between rounds.
        /// </summary>
        private IEnumerator RunRounds()
        {
            FrontEnd fe = FrontEnd.Current;
            NetSession session = NetSession.Current;
            // The role comes from NetCli.CaptureJoin: joining instances act as clients, all others
            // host.
            bool host = !NetCli.CaptureJoin;

            fe.Push(fe.Modes, false);
            fe.Push(fe.Multiplayer, true);
            yield return Shot("rounds-00-hub-" + (host ? "host" : "client"), 1.2f);

            if (host)
            {
                fe.Push(fe.Host, true);
                yield return new WaitForSecondsRealtime(0.8f);
                // Five kills: short enough that the rounds turn over fast.
                for (int i = 0; i < 12 && fe.Host.StepperValue("Kills") != "5 KILLS"; i++)
                    fe.Host.ClickStepper("Kills", -1);
                yield return Shot("rounds-01-host-setup", 0.8f);
                fe.Host.ClickButton("Cta");
                // The lobby needs a join code as well, because an online host publishes it to the
                // code file next.
                yield return Until(() => session.IsOnline && NetMatchState.Current != null
                                      && fe.Top == fe.Lobby && !string.IsNullOrEmpty(session.JoinCode), 30f);
                if (fe.Top != fe.Lobby) { Finish("lobby never opened"); yield break; }
                if (NetCli.Online && !string.IsNullOrEmpty(NetCli.CodeFile))
                {
                    // Written to a .tmp file first and then copied over the real file, so readers
                    // polling File.Exists look at the final path only after the content is in
                    // place.
                    File.WriteAllText(NetCli.CodeFile + ".tmp", session.JoinCode);
                    File.Copy(NetCli.CodeFile + ".tmp", NetCli.CodeFile, true);
                }
                // Up to 90s for NetCli.CapturePlayers players, then a pause for relayed avatars
                // when online.
                yield return Until(() => NetPlayer.All.Count >= NetCli.CapturePlayers, 90f);
                if (NetCli.Online) yield return new WaitForSecondsRealtime(2.5f);
                yield return Shot("rounds-02-lobby-created", 1.5f);
            }
            else
            {
                fe.Push(fe.Join, true);
                if (NetCli.Online)
                {
                    yield return Until(() => !string.IsNullOrEmpty(NetCli.CodeFile) && File.Exists(NetCli.CodeFile), 90f);
                    // Unlike the single-pass path, the code is typed as read, without lowercasing.
                    string code = File.Exists(NetCli.CodeFile) ? File.ReadAllText(NetCli.CodeFile).Trim() : null;
                    if (string.IsNullOrEmpty(code)) { Finish("no join code"); yield break; }
                    fe.Join.TypeCode(code);
                    yield return new WaitForSecondsRealtime(0.5f);
                    fe.Join.PressJoinCode();
                }
                else
                {
                    yield return Until(() => LanDiscovery.Found.Count > 0, 40f);
                    if (LanDiscovery.Found.Count == 0) { Finish("no LAN game found"); yield break; }
                    Task<string> join = session.JoinAsync(NetTransports.Lan, LanDiscovery.Found[0].JoinAddress);
                    yield return Until(() => join.IsCompleted, 10f);
                }
                // Same lobby condition as the single-pass path; a timeout ends the run with a
                // failure result.
                yield return Until(() => session.IsOnline && NetMatchState.Current != null
                                      && NetPlayer.Local != null && fe.Top == fe.Lobby, 30f);
                if (fe.Top != fe.Lobby) { Finish("lobby never opened"); yield break; }
                yield return Until(() => NetPlayer.All.Count >= NetCli.CapturePlayers, 60f);
                yield return Shot("rounds-02-lobby-joined", 1.5f);
            }

            // Kept so each lobby return can report whether the session kept the same join code.
            string firstCode = session.JoinCode;
            NetLog.Test("rounds lobby code=" + firstCode + " players=" + NetPlayer.All.Count);

            // editedArena and editedKills stay null and -1 until the first edit, so round 1 logs
            // no expectation. matchKills records each match's score limit for the client's edit
            // check.
            string editedArena = null;
            int editedKills = -1;
            int matchKills = -1;

            for (int round = 1; round <= NetCli.CaptureRounds; round++)
            {
                NetMatchState match = NetMatchState.Current;
                if (host)
                {
                    // Non-host capture clients ready up from their lobby view;
                    // the host just waits for that, then starts.
                    yield return Until(() => session.Host != null && session.Host.CanStart(out string _), 60f);
                    yield return new WaitForSecondsRealtime(0.5f);
                    NetLog.Test("rounds start round=" + round + " ready=" + Ready());
                    fe.Lobby.ClickButton("Cta");
                }
                else
                {
                    // Non-host clients arm Ready from their lobby view until the match starts.
                    float until = Time.unscaledTime + 90f;
                    // Clicks the lobby's Cta once a second whenever the local player is not ready,
                    // until the phase leaves Lobby or 90s pass. A null match skips the loop.
                    while (match != null && match.CurrentPhase == NetPhase.Lobby && Time.unscaledTime < until)
                    {
                        if (NetPlayer.Local != null && !NetPlayer.Local.Ready.Value && fe.Top == fe.Lobby)
                            fe.Lobby.ClickButton("Cta");
                        yield return new WaitForSecondsRealtime(1f);
                    }
                }

                // Both roles wait up to 60s for a world with a live local player; a missing world
                // ends the run naming the round.
                yield return Until(() => NetWorld.Current != null && NetWorld.Current.LocalAlive, 60f);
                NetWorld world = NetWorld.Current;
                if (world == null) { Finish("match " + round + " never started"); yield break; }
                match = NetMatchState.Current;
                // "-" stands in when no game session is current. matchArena is what this client
                // saw and is later compared against the edited value.
                string worldArena = GameFlow.CurrentSession != null ? GameFlow.CurrentSession.ArenaId : "-";
                string matchArena = match.Arena;
                matchKills = match.ScoreLimit.Value;
                // From round 2 on, uses-new is true only if both the world's arena and the score
                // limit equal the values read after the last edit.
                NetLog.Test("rounds match round=" + round + " id=" + match.MatchId.Value
                    + " world-arena=" + worldArena + " kills=" + match.ScoreLimit.Value
                    + (editedArena != null ? " expect-arena=" + editedArena + " expect-kills=" + editedKills + " uses-new="
                          + (worldArena == editedArena && match.ScoreLimit.Value == editedKills) : string.Empty));
                // The match builds a new world, so scripted input must be attached again each
                // round.
                world.LocalRig.Input.Scripted = this;
                yield return new WaitForSecondsRealtime(1f);
                yield return Shot("rounds-r" + round + "-match-" + (host ? "host" : "client"), 0.2f);

                // Fights for up to 200s, then waits up to 30s for results in case the fight ended
                // for another reason.
                yield return Fight(world, 200f);
                yield return Until(() => NetMatchState.Current != null
                    && NetMatchState.Current.CurrentPhase == NetPhase.Results, 30f);
                yield return Shot("rounds-r" + round + "-results-" + (host ? "host" : "client"), 2.0f);

                if (host)
                {
                    // Round 1 clicks Back-to-lobby twice in a row; later rounds click once near
                    // the results deadline.
                    if (round == 1)
                    {
                        // The second click must be harmless.
                        ClickResults("Lobby");
                        ClickResults("Lobby");
                        NetLog.Test("rounds back-to-lobby clicked x2 round=" + round);
                    }
                    else
                    {
                        // Click as the results window runs out, falling back to
                        // the phase transition itself if that is reached first.
                        yield return Until(() => NetMatchState.Current == null
                            || NetMatchState.Current.CurrentPhase != NetPhase.Results
                            || NetMatchState.Current.ResultsUntil.Value - NetClock.HostNow < 0.05f, 40f);
                        bool clicked = ClickResults("Lobby");
                        NetLog.Test("rounds back-to-lobby clicked-at-auto round=" + round + " clicked=" + clicked);
                    }
                }

                // Both roles wait up to 60s for the menu state, with no transition running and
                // Lobby on top, before logging the return.
                yield return Until(() => GameFlow.State == FlowState.MainMenu
                                      && !GameFlow.IsTransitioning && fe.Top == fe.Lobby, 60f);
                bool sameCode = session.JoinCode == firstCode;
                NetLog.Test("rounds lobby-return round=" + round + " top="
                            + (fe.Top != null ? fe.Top.name : "-") + " phase="
                            + (NetMatchState.Current != null ? NetMatchState.Current.CurrentPhase.ToString() : "-")
                            + " code=" + session.JoinCode + " same-code=" + sameCode
                            + " players=" + NetPlayer.All.Count + " ready=" + Ready());
                yield return Shot("rounds-r" + round + "-lobby-return-" + (host ? "host" : "client"), 1.4f);

                // Between matches the host is the only one allowed to edit settings,
                // and editing unreadies every joined player.
                if (round >= NetCli.CaptureRounds) break;
                match = NetMatchState.Current;
                if (host)
                {
                    // Waits up to 10s for at least one non-host player to be ready, so the
                    // measurement after the arena click can show whether the edit cleared it.
                    yield return Until(() => !OthersUnready(), 10f);
                    string oldArena = match.Arena;
                    int oldKills = match.ScoreLimit.Value;
                    bool arenaClicked = fe.Lobby.ClickStepper("Arena", +1);
                    bool unreadied = OthersUnready();   // measured before the next click readies the local player
                    fe.Lobby.ClickStepper("Kills", +1);
                    // Push the capacity down to its floor.
                    for (int i = 0; i < 10; i++) fe.Lobby.ClickStepper("Max", -1);
                    int maxPlayers = match.MaxPlayers.Value;
                    string oldMode = match.Mode;
                    fe.Lobby.ClickStepper("Mode", +1);
                    string newMode = match.Mode;
                    // The expected values are read after all four stepper clicks, so they reflect
                    // every edit made here.
                    editedArena = match.Arena;
                    editedKills = match.ScoreLimit.Value;
                    NetLog.Test("rounds lobby-edit arena " + oldArena + "->" + editedArena + " (clicked=" + arenaClicked + ") kills "
                                + oldKills + "->" + editedKills + " ready-reset=" + unreadied + " max-floor=" + maxPlayers
                                + " players=" + NetPlayer.All.Count + " mode " + oldMode + "->" + newMode);
                    yield return Shot("rounds-r" + round + "-lobby-edited", 1.0f);
                }
                else
                {
                    // Edits should echo against the arena this client saw in the
                    // match just played.
                    string preArena = matchArena;
                    int preKills = matchKills;
                    // Waits up to 40s for the arena or the score limit to differ from the match
                    // just played, then gives the UI 0.5s to catch up.
                    yield return Until(() => NetMatchState.Current != null
                                          && (NetMatchState.Current.Arena != preArena
                                              || NetMatchState.Current.ScoreLimit.Value != preKills), 40f);
                    yield return new WaitForSecondsRealtime(0.5f);
                    match = NetMatchState.Current;
                    editedArena = match.Arena;
                    editedKills = match.ScoreLimit.Value;
                    // Read-only only if both clicks return false. Because && short-circuits, a
                    // successful Arena click means the Kills click is never tried.
                    bool readOnly = !fe.Lobby.ClickStepper("Arena", +1) && !fe.Lobby.ClickStepper("Kills", +1);
                    NetLog.Test("rounds client-sees-edit arena " + preArena + "->" + editedArena + " kills "
                                + preKills + "->" + editedKills + " read-only=" + readOnly
                                + " ui-arena=" + fe.Lobby.StepperValue("Arena") + " ui-kills=" + fe.Lobby.StepperValue("Kills")
                                + " ready=" + Ready());
                    yield return Shot("rounds-r" + round + "-lobby-updated-client", 1.0f);
                }
            }

            // Capture-only path: one client leaves while the host's countdown
            // is actively transitioning, then normal hub/session checks still pass.
            if (!host && Arg("-hp-mp-capture-leave-on-start"))
            {
                NetMatchState match = NetMatchState.Current;
                float until = Time.unscaledTime + 60f;
                // Readies up every frame rather than every second, so the leave lands as soon as
                // the phase leaves Lobby.
                while (match != null && match.CurrentPhase == NetPhase.Lobby && Time.unscaledTime < until)
                {
                    if (NetPlayer.Local != null && !NetPlayer.Local.Ready.Value && fe.Top == fe.Lobby)
                        fe.Lobby.ClickButton("Cta");
                    yield return null;
                }
                // Up to 3s for the transition to begin; the log records whether it did before
                // Leave is called.
                yield return Until(() => GameFlow.IsTransitioning, 3f);
                NetLog.Test("rounds leave-during-start transitioning=" + GameFlow.IsTransitioning
                    + " state=" + GameFlow.State);
                session.Leave();
                // The session is expected to end up back on the Multiplayer hub; up to 30s, then a
                // second to settle before logging and capturing.
                yield return Until(() => GameFlow.State == FlowState.MainMenu
                                      && !GameFlow.IsTransitioning && fe.Top == fe.Multiplayer, 30f);
                yield return new WaitForSecondsRealtime(1f);
                NetLog.Test("rounds after-leave state=" + GameFlow.State + " world=" + (GameFlow.World != null)
                    + " top=" + (fe.Top != null ? fe.Top.name : "-")
                    + " status=" + session.Status);
                yield return Shot("rounds-hub-after-leave-during-start", 1.2f);
            }
            // Leave from the lobby and catch the hub, so the next pass starts
            // from a clean slate the same way a real player would.
            else
            {
                // Leaves through the lobby's Leave button; the result of the click is logged.
                bool left = fe.Lobby.ClickButton("Leave");
                yield return Until(() => session.Status == NetStatus.Offline
                                      && fe.Top == fe.Multiplayer, 15f);
                NetLog.Test("rounds leave clicked=" + left + " top=" + (fe.Top != null ? fe.Top.name : "-")
                            + " status=" + session.Status);
                yield return Shot("rounds-hub-after-leave-" + (host ? "host" : "client"), 1.4f);
            }

            // Logs the front end's invariant-failure count next to this driver's stack failures,
            // then writes the report.
            NetLog.Test("rounds invariant-failures=" + FrontEnd.InvariantFailures + " shot-failures=" + _stackFailures);
            Finish("ok");
            // GameFlow.Quit ends this run, so the rounds path never returns to the caller.
            yield return new WaitForSecondsRealtime(1.5f);   // let the log drain
            GameFlow.Quit();
        }
    }
}
