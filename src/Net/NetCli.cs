/*
 * Reads the process command line into static options and uses them to script networked sessions
 * without a person at the menu. NetCliModule reads NetCli's properties, so they reflect whatever
 * Parse has stored by the time it runs. If any hosting, joining, capture or quit switch is set, it
 * installs NetCliDriver. Once the main menu is idle, the driver starts hosting or joining, then
 * polls each frame to ready bots, apply lobby settings, auto-start rounds and fire timed leave,
 * kick and quit actions. CoopBotDriver separately feeds scripted move, aim, fire and revive input
 * to the local player rig.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using HeadPoper.Core;
using HeadPoper.Core.Flow;
using HeadPoper.Player;
using HeadPoper.UI;
using Unity.Profiling;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace HeadPoper.Net
{
    /// <summary>Command-line options for networking + lag simulation.</summary>
    public static class NetCli
    {
        public static bool Host { get; private set; }
        public static string JoinAddress { get; private set; }
        public static string NameOverride { get; private set; }
        public static string Bot { get; private set; }
        public static int AutoStart { get; private set; }
        public static string WeaponOverride { get; private set; }
        public static int LagMs { get; private set; }
        public static int JitterMs { get; private set; }
        public static float LossPercent { get; private set; }
        public static bool NoLagComp { get; private set; }
        public static string VersionOverride { get; private set; }
        /// <summary>
        /// -1 means off: the driver acts on LeaveAfter, QuitAfter and KickAfter only when they are
        /// above zero.
        /// </summary>
        public static float LeaveAfter { get; private set; } = -1f;
        public static float QuitAfter { get; private set; } = -1f;
        public static float KickAfter { get; private set; } = -1f;
        public static string Arena { get; private set; }
        public static string Mode { get; private set; }
        /// <summary>
        /// -1 means unset: Begin uses 25 kills, 600 seconds and 8 players unless these hold a
        /// usable value.
        /// </summary>
        public static int Kills { get; private set; } = -1;
        public static int TimeLimit { get; private set; } = -1;
        public static int MaxPlayers { get; private set; } = -1;
        public static string CaptureDir { get; private set; }
        public static string CaptureSubject { get; private set; }
        public static float BotDelay { get; private set; }
        public static bool NoSpeedCheck { get; private set; }

        /// <summary>
        /// NetCliModule installs the driver only when this is true or a quit timer is set.
        /// </summary>
        public static bool Any => Host || JoinAddress != null || CaptureDir != null;

        public static bool Online { get; private set; }
        public static string CodeFile { get; private set; }
        public static bool JoinFromFile { get; private set; }
        /// <summary>
        /// With -hp-mp-online the transport is looked up by the name "Online"; otherwise the LAN
        /// provider is used.
        /// </summary>
        public static INetTransportProvider Provider => Online ? NetTransports.Find("Online") : NetTransports.Lan;

        /// <summary>Number of rounds the host auto-starts.</summary>
        public static int Matches { get; private set; } = 1;
        /// <summary>Minimum lobby time (sec) before the host auto-starts a later round.</summary>
        public static float LobbyDelay { get; private set; } = 8f;
        /// <summary>Comma sets applied by the host in the lobby after the first round, e.g. mode=coop,arena=yard,max=12,kills=30,time=300.</summary>
        public static string LobbySet { get; private set; }
        public static float ResultsSeconds { get; private set; } = -1f;
        public static int CaptureRounds { get; private set; }
        public static bool CaptureJoin { get; private set; }
        public static int CapturePlayers { get; private set; } = 3;

        /// <summary>
        /// Switch names match case-insensitively, unknown arguments are ignored, and a repeated
        /// switch keeps its last value. A flag given without a number takes the fallback written
        /// beside it, not the property's declared default.
        /// </summary>
        public static void Parse()
        {
            string[] a = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < a.Length; i++)
            {
                string k = a[i].ToLowerInvariant();
                // A value is the next argument only if it does not start with '-'. "-hp-net-lag
                // 250" gives 250, while "-hp-net-lag -hp-mp-host" gives 100. A negative number
                // such as "-5" is therefore never taken as a value.
                string v = i + 1 < a.Length && !a[i + 1].StartsWith("-", System.StringComparison.Ordinal) ? a[i + 1] : null;
                switch (k)
                {
                    case "-hp-mp-host": Host = true; break;
                    case "-hp-mp-join": JoinAddress = v ?? "127.0.0.1"; JoinFromFile = v == null; break;
                    case "-hp-mp-name": NameOverride = v; break;
                    case "-hp-mp-bot": Bot = v ?? "shoot"; break;
                    case "-hp-mp-autostart": AutoStart = Int(v, 2); break;
                    case "-hp-mp-weapon": WeaponOverride = v; break;
                    case "-hp-net-lag": LagMs = Int(v, 100); break;
                    case "-hp-net-jitter": JitterMs = Int(v, 0); break;
                    case "-hp-net-loss": LossPercent = Float(v, 0); break;
                    case "-hp-mp-nolagcomp": NoLagComp = true; break;
                    case "-hp-mp-version": VersionOverride = v; break;
                    case "-hp-mp-leave-after": LeaveAfter = Float(v, 30); break;
                    case "-hp-mp-quit-after": QuitAfter = Float(v, 120); break;
                    case "-hp-mp-kick-after": KickAfter = Float(v, 20); break;
                    case "-hp-mp-arena": Arena = v; break;
                    case "-hp-mp-mode": Mode = v; break;
                    case "-hp-mp-kills": Kills = Int(v, 25); break;
                    case "-hp-mp-time": TimeLimit = Int(v, 600); break;
                    case "-hp-mp-max": MaxPlayers = Int(v, 8); break;
                    case "-hp-mp-capture": CaptureDir = v; break;
                    case "-hp-mp-capture-subject": CaptureSubject = v; break;
                    case "-hp-mp-bot-delay": BotDelay = Float(v, 10); break;
                    case "-hp-mp-nospeedcheck": NoSpeedCheck = true; break;
                    case "-hp-mp-online": Online = true; break;
                    case "-hp-mp-code-file": CodeFile = v; break;
                    // Without the switch one round is started; a bare -hp-mp-matches gives two.
                    case "-hp-mp-matches": Matches = Int(v, 2); break;
                    case "-hp-mp-lobby-delay": LobbyDelay = Float(v, 8); break;
                    case "-hp-mp-lobby-set": LobbySet = v; break;
                    case "-hp-mp-results": ResultsSeconds = Float(v, 20); break;
                    case "-hp-mp-capture-rounds": CaptureRounds = Int(v, 2); break;
                    case "-hp-mp-capture-join": CaptureJoin = true; break;
                    case "-hp-mp-capture-players": CapturePlayers = Int(v, 3); break;
                }
            }
        }
        /// <summary>
        /// Null or unparsable text returns the fallback. Invariant culture keeps the parsing
        /// independent of the machine's locale.
        /// </summary>
        static int Int(string s, int fallback)
        { return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : fallback; }
        static float Float(string s, float fallback)
        { return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback; }
    }

    /// <summary>Drives host/join + bots on a timer after the main menu has loaded.</summary>
    public sealed class NetCliDriver : MonoBehaviour
    {
        /// <summary>
        /// _started is the unscaled time Begin was launched; every "after" timer is measured from
        /// it.
        /// </summary>
        float _started;
        bool _began, _autoStarted, _left, _kicked;
        bool _sentReady, _wasOnline;
        float _nextReady;
        int _matchesStarted;
        /// <summary>
        /// Set the first frame the session is seen offline after having been online; -1 until then.
        /// </summary>
        float _offlineAt = -1f;
        /// <summary>
        /// Unscaled time the current lobby phase began, or -1 outside the lobby; it gates lobby
        /// settings and later auto-starts.
        /// </summary>
        float _lobbySince = -1f;
        bool _lobbySetApplied;
        string _lastLobbyLine;

        /// <summary>
        /// Does nothing until a session exists and the main menu is settled, then launches Begin
        /// exactly once. From then on it evaluates every timer and lobby rule each frame.
        /// </summary>
        void Update()
        {
            NetSession session = NetSession.Current;
            if (session == null) return;
            if (!_began)
            {
                if (GameFlow.State != FlowState.MainMenu || GameFlow.IsTransitioning) return;
                _began = true;
                _started = Time.unscaledTime;
                // Begin is not awaited, so hosting or joining completes over later frames while
                // Update keeps polling.
                Begin(session);
                return;
            }
            float age = Time.unscaledTime - _started;
            if (session.Status == NetStatus.Online) _wasOnline = true;
            // This switch is checked in the raw arguments, not through Parse. The quit waits for a
            // 2-second grace after the first offline frame, and only once the session has been
            // online.
            if (_wasOnline && session.Status == NetStatus.Offline
                && System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-hp-mp-quit-on-leave") >= 0)
            {
                if (_offlineAt < 0f) _offlineAt = Time.unscaledTime;
                if (Time.unscaledTime - _offlineAt > 2f) { NetLog.Test("cli-quit (session ended)"); GameFlow.Quit(); enabled = false; return; }
            }
            if (NetCli.QuitAfter > 0f && age > NetCli.QuitAfter) { NetLog.Test("cli-quit"); GameFlow.Quit(); enabled = false; return; }
            // _left makes this a single Leave call even though the condition stays true on later
            // frames.
            if (!_left && NetCli.LeaveAfter > 0f && age > NetCli.LeaveAfter && session.Status != NetStatus.Offline)
            { _left = true; NetLog.Test("cli-leave"); session.Leave(); }
            if (session.IsHost && !_kicked && NetCli.KickAfter > 0f && age > NetCli.KickAfter)
            {
                ulong who = 0;
                // Picks the non-host player with the highest client id. If none has joined yet,
                // who stays 0 and the kick is retried on a later frame.
                foreach (NetPlayer p in NetPlayer.All) if (!p.IsHostPlayer && p.OwnerClientId > who) who = p.OwnerClientId;
                if (who != 0) { _kicked = true; session.Host.Kick(who); }
            }
            NetMatchState m = session.Match;
            // Everything below needs live match state, so it is skipped until the session is
            // online with a match object.
            if (m == null || !session.IsOnline) return;
            LogLobby(m);
            // Resetting on any other phase makes each visit to the lobby timed afresh.
            if (m.CurrentPhase != NetPhase.Lobby) _lobbySince = -1f;
            else if (_lobbySince < 0f) _lobbySince = Time.unscaledTime;

            // Bots ready themselves in the lobby (resending until it sticks); the host starts the match.
            if (!session.IsHost && NetCli.Bot != null && m.CurrentPhase == NetPhase.Lobby && NetPlayer.Local != null && !NetPlayer.Local.Ready.Value)
            { if (!_sentReady || Time.unscaledTime >= _nextReady) { _sentReady = true; _nextReady = Time.unscaledTime + 1.5f; NetPlayer.Local.SendReady(true); } }
            else if (m.CurrentPhase != NetPhase.Lobby) _sentReady = false;

            // Applied once, only in a lobby after the first round has started. It waits min(4,
            // LobbyDelay/2) seconds there: 4 s with the default 8, 2.5 s with a delay of 5.
            if (session.IsHost && m.CurrentPhase == NetPhase.Lobby && _matchesStarted > 0
                && !_lobbySetApplied && !string.IsNullOrEmpty(NetCli.LobbySet)
                && Time.unscaledTime - _lobbySince >= Mathf.Min(4f, NetCli.LobbyDelay * 0.5f))
            { _lobbySetApplied = true; ApplyLobbySet(session.Host, NetCli.LobbySet); }

            // Needs at least AutoStart players and the host's CanStart approval. With Matches=2
            // the first start makes the count 1 (not yet done), the second makes it 2 and sets
            // _autoStarted, so no further rounds start.
            if (session.IsHost && NetCli.AutoStart > 0 && !_autoStarted && m.CurrentPhase == NetPhase.Lobby && NetPlayer.All.Count >= NetCli.AutoStart
                && session.Host.CanStart(out string why))
                // Round one starts at once; later rounds wait out the lobby delay.
                if (_matchesStarted == 0 || Time.unscaledTime - _lobbySince >= NetCli.LobbyDelay)
                {
                    _matchesStarted++;
                    _autoStarted = _matchesStarted >= Mathf.Max(1, NetCli.Matches);
                    NetLog.Test("cli-autostart players=" + NetPlayer.All.Count + " match#=" + _matchesStarted);
                    session.Host.StartMatch();
                }
        }

        /// <summary>
        /// Builds the lobby summary every frame but logs it only when it differs from the last one.
        /// Each player is marked H for host, or 1 or 0 for ready.
        /// </summary>
        void LogLobby(NetMatchState s)
        {
            StringBuilder b = new StringBuilder(96);
            b.Append("lobby-state phase=").Append(s.CurrentPhase)
                .Append(" mode=").Append(s.Mode).Append(" arena=").Append(s.Arena)
                .Append(" max=").Append(s.MaxPlayers.Value).Append(" kills=").Append(s.ScoreLimit.Value)
                .Append(" time=").Append(s.TimeLimit.Value).Append(" code=")
                .Append(NetSession.Current != null ? NetSession.Current.JoinCode : "-").Append(" ready=");
            foreach (NetPlayer p in NetPlayer.All) b.Append(p.Name).Append(':').Append(p.IsHostPlayer ? 'H' : p.Ready.Value ? '1' : '0').Append(',');
            string line = b.ToString();
            if (line == _lastLobbyLine) return;
            _lastLobbyLine = line;
            NetLog.Test(line);
        }

        /// <summary>
        /// Parses "key=value" pairs separated by commas. A pair without exactly one '=' is skipped,
        /// and unknown keys are ignored. A missing or unparsable key passes null, 0 or -1 as shown,
        /// so ApplySettings receives those values.
        /// </summary>
        static void ApplyLobbySet(NetHost host, string spec)
        {
            string mode = null, area = null; int max = 0, kills = -1, time = -1;
            foreach (string part in spec.Split(','))
            {
                string[] kv = part.Split('=');
                if (kv.Length != 2) continue;
                string v = kv[1].Trim();
                switch (kv[0].Trim().ToLowerInvariant())
                {
                    case "mode": mode = v; break;
                    case "arena": area = v; break;
                    case "max": max = Int(v, 0); break;
                    case "kills": kills = Int(v, -1); break;
                    case "time": time = Int(v, -1); break;
                }
            }
            NetLog.Test("cli-lobby-set " + spec);
            host.ApplySettings(mode, area, max, kills, time);
        }

        static int Int(string s, int fallback)
        { return int.TryParse(s, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int v) ? v : fallback; }

        /// <summary>
        /// Hosting takes precedence when both host and join switches are present.
        /// </summary>
        static async Task Begin(NetSession session)
        {
            if (NetCli.Host)
            {
                // Without switches the lobby is "yard", 8 players, 25 kills, 600 seconds; ModeId
                // stays null unless -hp-mp-mode is given.
                LobbySettings settings = new LobbySettings
                {
                    ArenaId = NetCli.Arena ?? "yard",
                    ModeId = NetCli.Mode,
                    MaxPlayers = NetCli.MaxPlayers > 0 ? NetCli.MaxPlayers : 8,
                    ScoreLimit = NetCli.Kills >= 0 ? NetCli.Kills : 25,
                    TimeLimitSeconds = NetCli.TimeLimit >= 0 ? NetCli.TimeLimit : 600
                };
                string err = await session.HostAsync(NetCli.Provider, settings);
                NetLog.Test(err == null ? "cli-host ok" : "cli-host error=" + err);
                // Publish the Online join code to a file for a scripted joiner/bots.
                if (err == null && NetCli.Online && !string.IsNullOrEmpty(NetCli.CodeFile))
                {
                    // The code is written to a temporary file first and then copied over the
                    // target. This way the path a joiner polls for receives the finished text in
                    // one step.
                    System.IO.File.WriteAllText(NetCli.CodeFile + ".tmp", session.JoinCode);
                    System.IO.File.Copy(NetCli.CodeFile + ".tmp", NetCli.CodeFile, true);
                }
                if (err == null) FrontEnd.Current?.ShowRoute(MenuRoute.Lobby);
            }
            else if (NetCli.JoinAddress != null)
            {
                string code = NetCli.JoinAddress;
                // The code file is used only when Online and the join had no address. If the join
                // has no address but the session is not Online, the joiner uses 127.0.0.1.
                if (NetCli.Online && !string.IsNullOrEmpty(NetCli.CodeFile) && NetCli.JoinFromFile)
                {
                    // Polls every 200 ms for up to 90 s; if the file never appears, the literal
                    // "NOCODE" is passed to JoinAsync.
                    float start = Time.realtimeSinceStartup;
                    while (!System.IO.File.Exists(NetCli.CodeFile) && Time.realtimeSinceStartup < start + 90f) await Task.Delay(200);
                    code = System.IO.File.Exists(NetCli.CodeFile) ? System.IO.File.ReadAllText(NetCli.CodeFile).Trim() : "NOCODE";
                }
                string err = await session.JoinAsync(NetCli.Provider, code);
                NetLog.Test(err == null ? "cli-join started" : "cli-join error title=" + session.LastErrorTitle + " msg=" + err);
            }
        }
    }

    /// <summary>Installs the driver from the persistent shell once (survives scene loads).</summary>
    [GameModule(Order = 960)]
    public sealed class NetCliModule : IPersistentModule
    {
        public void Install(AppServices app)
        {
            // A quit timer alone still installs the driver, whose Update idles until a session
            // exists.
            bool quitOnly = NetCli.QuitAfter > 0f && !NetCli.Any;
            if (!NetCli.Any && !quitOnly) return;
            GameObject go = app.CreateSystemObject("NetCli");
            go.AddComponent<NetCliDriver>();
            // The capture driver is added only when a capture directory was given.
            if (!string.IsNullOrEmpty(NetCli.CaptureDir)) go.AddComponent<NetCaptureDriver>().Configure(NetCli.CaptureDir);
        }
    }

    /// <summary>Drives the real rig through the normal scripted-input path.</summary>
    public sealed class CoopBotDriver : MonoBehaviour, IScriptedInput
    {
        /// <summary>
        /// Reports input through IScriptedInput properties that Update recomputes every frame.
        /// </summary>
        GameContext _ctx;
        PlayerRig _rig;
        bool _idle;
        float _nextShot, _nextStrafe;
        bool _fire, _body;
        /// <summary>
        /// Seeded from the tick count, so the strafe and shot timings vary with start time.
        /// </summary>
        readonly System.Random _random = new System.Random(System.Environment.TickCount);
        /// <summary>
        /// Sign of the sideways movement; flipped at each strafe interval.
        /// </summary>
        float _strafe = 1f;

        public Vector2 Move { get; private set; }
        /// <summary>
        /// Pressed and held both report _fire, which is true only in a frame where a shot was
        /// chosen.
        /// </summary>
        public bool FirePressed => _fire;
        public bool FireHeld => _fire;
        public bool AimHeld => false;
        public bool JumpPressed => false;
        public bool SprintHeld => false;
        public bool ReloadPressed => false;
        public int SlotPressed => -1;

        /// <param name="idle">Occupy the seat without moving or shooting.</param>
        public void Configure(GameContext ctx, bool idle = false)
        {
            // Update dereferences _rig, so Configure must run before this component's first
            // Update.
            _ctx = ctx; _rig = ctx.Player; _idle = idle; _rig.Input.Scripted = this;
            NetLog.Test("bot mode=coop idle=" + _idle);
        }
        void OnDestroy()
        {
            // Clears the shared revive flag, and unregisters only if the rig still points at this
            // driver, so a replacement input is left in place.
            CoopWorld.ScriptedReviveHeld = false;
            if (_rig != null && _rig.Input != null && ReferenceEquals(_rig.Input.Scripted, this)) _rig.Input.Scripted = null;
        }

        void Update()
        {
            // Outputs are reset first, so a bot that is idle, dead or without a world sends no
            // movement or fire.
            _fire = false; Move = Vector2.zero;
            CoopWorld.ScriptedReviveHeld = false;
            NetWorld world = NetWorld.Current;
            CoopWorld coop = CoopWorld.Current;
            if (world == null || coop == null || !world.LocalAlive || _idle) return;

            // Walk to a downed teammate and hold revive once close enough.
            NetPlayer downed = coop.NearestDowned(30f);
            if (downed != null && downed.Avatar != null)
            {
                Vector3 to = downed.Avatar.transform.position - _rig.transform.position; to.y = 0;
                if (to.magnitude <= 1.9f) CoopWorld.ScriptedReviveHeld = true;
                else
                {
                    Vector3 local = _rig.transform.InverseTransformDirection(to.normalized);
                    Move = new Vector2(local.x, local.z);
                }
            }

            Vector3 origin = _rig.AimPivot.position, target, surface; float distance;
            // With no enemy the frame ends here, and any walk toward a downed teammate still
            // applies.
            if (!coop.TryNearestEnemy(origin, out target, out surface, out distance)) return;
            // Every 0.8–1.8 s the strafe direction flips, and with a 25% chance the bot aims at
            // the surface point instead of the target.
            if (Time.time >= _nextStrafe) { _strafe = -_strafe; _nextStrafe = Time.time + .8f + (float)_random.NextDouble(); _body = _random.NextDouble() < .25; }
            Vector3 to2 = (_body ? surface : target) - origin;
            // For to2 = (1,0,1) the yaw is 45° and the pitch 0. For (0,1,1) the pitch is -45°,
            // since upward is negative.
            float yaw = Mathf.Atan2(to2.x, to2.z) * Mathf.Rad2Deg, pitch = -Mathf.Atan2(to2.y, new Vector2(to2.x, to2.z).magnitude) * Mathf.Rad2Deg;
            // Caps turning at 720 degrees per second for both yaw and pitch.
            float rate = 720f * Time.deltaTime;
            _rig.Look.SetAngles(Mathf.MoveTowardsAngle(_rig.Look.Yaw, yaw, rate), Mathf.MoveTowards(_rig.Look.Pitch, pitch, rate));
            // When not reviving, the bot strafes at 0.4 speed and backs off if the enemy is closer
            // than 7.
            if (downed == null) Move = new Vector2(_strafe * .4f, distance < 7 ? -1 : 0);
            // Fires only when aim is within 1.2° of the target, the random 0.35–0.65 s cooldown
            // has passed, and the magazine has ammo.
            if (Vector3.Angle(_rig.AimPivot.forward, to2) < 1.2f && Time.time >= _nextShot && _rig.Weapon.Mag > 0 && !_rig.Weapon.IsReloading)
            { _fire = true; _nextShot = Time.time + .35f + (float)_random.NextDouble() * .3f; }
            if (_rig.Weapon.Mag == 0 && !_rig.Weapon.IsReloading)
            {
                // When both magazine and reserve are empty, AddReserveAmmo(1f) is called so the
                // reload that follows has something to draw from.
                if (_rig.Weapon.Reserve == 0 && _rig.Inventory != null) _rig.Inventory.AddReserveAmmo(1f);
                _rig.Weapon.TryReload();
            }
        }
    }
}
