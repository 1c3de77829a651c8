/*
 * Builds the host-setup screen: a match card with mode, arena, player count, kill and time limits,
 * and a connection card with a transport segment per registered provider plus a simulated-latency
 * stepper. Build lays the controls out once. Each control only changes an index field and calls
 * Refresh, which rewrites every label from those fields and gates the create button. OnShow must
 * run before Refresh, because it fills the arena and provider lists that Refresh indexes and
 * creates the transport segment it updates. Create locks the screen with _busy, builds
 * LobbySettings from the indices, awaits hosting, then shows the error or moves to the lobby.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using HeadPoper.Core.Arena;
using HeadPoper.Net;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// Hosting a game: pick the match, choose how people reach it, then make the lobby.
    /// </summary>
    /// <remarks>
    /// Limits live here rather than only in the lobby so the match you create is the match you
    /// get. The lobby remains the place to change things once friends are collected.
    ///
    /// Connection is a segmented choice over the registered transports, one segment for each.
    /// </remarks>
    public sealed class HostScreen : MenuScreen
    {
        int _mode;
        int _arena;
        /// <summary>
        /// Starts at the cap. Unlike the other steppers, the max-players stepper clamps to 2..cap
        /// instead of wrapping.
        /// </summary>
        int _max = NetSession.MaxPlayersCap;
        /// <summary>
        /// These are indices into the option arrays in MpUi, not the limit values themselves. The
        /// kill index starts on the entry equal to 25.
        /// </summary>
        int _kills = MpUi.IndexOf(MpUi.KillLimits, 25);
        int _time = 2;
        int _transport;
        int _lag;

        readonly List<ArenaDefinition> _arenas = new List<ArenaDefinition>(8);
        readonly List<INetTransportProvider> _providers = new List<INetTransportProvider>(4);

        /// <summary>
        /// The steppers' Value texts are written only by Refresh and CoopLimits, never at build
        /// time.
        /// </summary>
        UiStepper _modeStep, _arenaStep, _maxStep, _killStep, _timeStep, _lagStep;
        Text _modeDesc, _transportDesc;
        UiSegmented _transportSeg;
        RectTransform _connCard;
        Button _cta;
        Text _ctaLabel;
        /// <summary>
        /// Set for the duration of Create's await. While true, Refresh disables the button and
        /// shows "STARTING…".
        /// </summary>
        bool _busy;

        /// <summary>
        /// A co-op mode has no score limit and ends when the defense collapses, so the kill and
        /// time pickers must look exactly as inert as they behave. Showing "25" next to a mode
        /// that never reads it reads as a bug, and an enabled stepper next to a dead value does
        /// the same.
        /// </summary>
        internal static void CoopLimits(string modeId, UiStepper kills, UiStepper time, bool editable)
        {
            var coop = modeId == "mp_waves";
            foreach (var stepper in new[] { kills, time })
            {
                // Non-co-op text was already written by Refresh just before this call, so only the
                // co-op case overwrites it here.
                if (coop) stepper.Value.text = "—";
                // When editable is false both arrows are disabled whatever the mode. HostScreen
                // always passes true, so here only co-op disables them.
                stepper.Prev.interactable = stepper.Next.interactable = editable && !coop;
            }
        }

        public override Selectable DefaultSelection => _cta;

        protected override void Build()
        {
            BuildHeader("Host Game", "Set up the match. You can still change it in the lobby.");

            var x = 96f;
            var left = MpUi.Card(Root, "Match", x, 220f, 860f, 560f);

            const float ctl = 330f;
            const float ctlWidth = 470f;

            MpUi.RowLabel(left, "Mode", 70f, 260f);
            _modeStep = MpUi.Stepper(left, ctl, 70f, ctlWidth, d => Step(ref _mode, d, NetModeCatalog.All.Count), "Mode");
            _modeDesc = UiKit.Paragraph(left, string.Empty, 15, UiTheme.TextMute, TextAnchor.UpperLeft);
            UiKit.TopLeft(_modeDesc.rectTransform, ctl, 120f, ctlWidth, 40f);
            UiKit.FitBlock(_modeDesc, 10);

            MpUi.RowLabel(left, "Arena", 180f, 260f);
            // Mathf.Max(1, …) keeps the modulo in Step from dividing by zero when no arena is
            // unlocked.
            _arenaStep = MpUi.Stepper(left, ctl, 180f, ctlWidth, d => Step(ref _arena, d, Mathf.Max(1, _arenas.Count)), "Arena");

            MpUi.RowLabel(left, "Max players", 260f, 260f);
            // Clamped rather than wrapped, so stepping past 2 or the cap stays at the edge.
            _maxStep = MpUi.Stepper(left, ctl, 260f, ctlWidth, d => { _max = Mathf.Clamp(_max + d, 2, NetSession.MaxPlayersCap); Refresh(); }, "Max");

            MpUi.RowLabel(left, "Kill limit", 340f, 260f);
            _killStep = MpUi.Stepper(left, ctl, 340f, ctlWidth, d => Step(ref _kills, d, MpUi.KillLimits.Length), "Kills");

            MpUi.RowLabel(left, "Time limit", 420f, 260f);
            _timeStep = MpUi.Stepper(left, ctl, 420f, ctlWidth, d => Step(ref _time, d, MpUi.TimeLimits.Length), "Time");

            Stagger(left, new Vector2(-40f, 0f));

            // -- Connection.
            _connCard = MpUi.Card(Root, "Connection", x + 900f, 220f, 828f, 560f);
            // The card width is read back so inner rows keep a 32-unit margin on each side. For
            // example, 828 wide leaves 764 for content.
            var cw = _connCard.sizeDelta.x;

            _transportDesc = UiKit.Paragraph(_connCard, string.Empty, 17, UiTheme.TextDim, TextAnchor.UpperLeft);
            UiKit.TopLeft(_transportDesc.rectTransform, 32f, 130f, cw - 64f, 120f);
            UiKit.FitBlock(_transportDesc, 11);

            UiKit.TopLeft(UiKit.SectionLabel(_connCard, "Network debug", "Section").rectTransform, 32f, 330f, cw - 64f, 18f);

            MpUi.RowLabel(_connCard, "Simulated latency", 366f, 250f);
            // Right-aligns a 260-wide stepper with a 32 margin: 828 - 32 - 260 = 536.
            _lagStep = MpUi.Stepper(_connCard, cw - 32f - 260f, 366f, 260f, d => Step(ref _lag, d, MpUi.LagOptions.Length), "Lag");
            var note = UiKit.Paragraph(_connCard, "Adds round-trip delay on this computer only, to feel how hits register over the internet.", 14, UiTheme.TextMute, TextAnchor.UpperLeft);
            UiKit.TopLeft(note.rectTransform, 32f, 420f, cw - 64f, 50f);
            UiKit.FitBlock(note, 10);

            Stagger(_connCard, new Vector2(40f, 0f));

            // -- CTA, bottom right.
            _cta = BottomRightButton("CREATE LOBBY", ButtonStyle.Primary, () => Create(), 340f);
            // Refresh swaps this label between create, starting and coming-soon text.
            _ctaLabel = _cta.GetComponent<UiButtonFx>().label;
            Stagger((RectTransform)_cta.transform, new Vector2(0f, 20f));
        }

        void Step(ref int index, int delta, int count)
        {
            // The second modulo wraps negatives, since C# % keeps the sign. With index 0, delta -1
            // and count 4: (-1 % 4 + 4) % 4 = 3.
            index = ((index + delta) % count + count) % count;
            Refresh();
        }

        /// <summary>
        /// Transports are built from the registry, not spelled in code, so this screen grows a
        /// segment with every registered provider.
        /// </summary>
        void BuildTransports()
        {
            _providers.Clear();
            _providers.AddRange(NetTransports.All);

            // The old segment is destroyed first so a rebuild does not leave two controls stacked
            // on the card.
            if (_transportSeg != null) Destroy(_transportSeg.Root.gameObject);

            var labels = new string[_providers.Count];
            for (var i = 0; i < labels.Length; i++) labels[i] = _providers[i].Name;

            var cw = _connCard.sizeDelta.x - 64f;
            _transportSeg = new UiSegmented(_connCard, labels, cw, 48f, "Transport");
            UiKit.TopLeft(_transportSeg.Root, 32f, 66f, cw, 48f);
            // Picking a segment only sets the index. Refresh then calls SetIndex with that same
            // index.
            _transportSeg.Picked += i => { _transport = i; Refresh(); };
        }

        public override void OnShow()
        {
            _arenas.Clear();
            // Only unlocked arenas whose defense field is null are offered.
            foreach (var arena in Nav.App.Arenas.All)
                if (MenuData.IsArenaUnlocked(arena) && arena.defense == null) _arenas.Add(arena);

            // The last hosted arena is reselected if it is still listed. Otherwise the previous
            // index is kept, or reset to 0 if the list shrank: with 3 arenas an index of 4 becomes
            // 0.
            var last = _arenas.FindIndex(a => a.id == UiPrefs.LastArenaId);
            if (last >= 0) _arena = last;
            if (_arena >= _arenas.Count) _arena = 0;

            // The segment is built on first show and rebuilt whenever the registered provider
            // count differs from the cached list.
            if (_transportSeg == null || _providers.Count != NetTransports.All.Count) BuildTransports();
            _transport = Mathf.Clamp(_transport, 0, _providers.Count - 1);

            // Online is an account, not a connection. Landing here while signed in should
            // present the transport that will actually carry the game.
            if (NetCli.Online) SelectTransport("Online");

            // The lag index comes from the live session's SimLagMs, or from 0 when there is no
            // session.
            _lag = MpUi.IndexOf(MpUi.LagOptions, NetSession.Current != null ? NetSession.Current.SimLagMs : 0);
            // Clearing _busy means a returning screen starts with the button enabled.
            _busy = false;
            Refresh();
        }

        void Refresh()
        {
            var mode = NetModeCatalog.All[_mode];
            _modeStep.Value.text = (mode.DisplayName + (mode.Available ? string.Empty : "  ·  SOON")).ToUpperInvariant();
            _modeDesc.text = mode.Description;
            _arenaStep.Value.text = _arenas.Count > 0 ? _arenas[_arena].displayName.ToUpperInvariant() : "—";
            _maxStep.Value.text = _max + " PLAYERS";
            _killStep.Value.text = MpUi.KillText(MpUi.KillLimits[_kills]);
            _timeStep.Value.text = MpUi.TimeText(MpUi.TimeLimits[_time]);

            // This must follow the kill and time text lines so the co-op dash replaces the
            // numbers.
            CoopLimits(mode.Id, _killStep, _timeStep, true);

            _lagStep.Value.text = MpUi.LagText(MpUi.LagOptions[_lag]);

            _transportSeg.SetIndex(_transport);
            // Any provider that is not LAN is described as code-based, online play.
            var provider = _providers.Count > 0 ? _providers[_transport] : null;
            _transportDesc.text = provider is LanTransportProvider
                ? "Players on your network see this game in their Join list automatically. Anyone who can reach this computer can also join by IP on UDP port " + LanTransportProvider.DefaultPort + "."
                : provider != null ? "Friends join from anywhere with the 6-character code shown in the lobby. Each player connects peer to peer when possible, else through a TURN server or the HeadPopper relay; the lobby shows each path. Your IP address is never shown." : "No transport available.";
            // With exactly one provider registered, a note says online play is unavailable.
            if (_providers.Count == 1) _transportDesc.text += "\n\nOnline play is not available in this build.";

            // Creating needs an idle screen, an available mode, a provider and at least one arena.
            _cta.interactable = !_busy && mode.Available && provider != null && _arenas.Count > 0;
            _ctaLabel.text = _busy ? "STARTING…" : mode.Available ? "CREATE LOBBY" : "MODE COMING SOON";
        }

        /// <summary>Switches the transport choice, or no-ops when that transport is not registered.</summary>
        public void SelectTransport(string name)
        {
            var index = _providers.FindIndex(p => p.Name == name);
            if (index < 0) return;
            _transport = index;
            // Refresh is skipped until the segment exists, because Refresh calls SetIndex on it.
            // OnShow calls this before its own Refresh.
            if (_transportSeg != null) Refresh();
        }

        async Task Create()
        {
            var session = NetSession.Current;
            // Guards against a second press while hosting and against having no session to host
            // on.
            if (_busy || session == null) return;

            // The button is locked and relabelled before the await, so it cannot be pressed again
            // while hosting.
            _busy = true;
            Refresh();

            // The chosen latency index is handed to MpUi.ApplyLag before hosting starts.
            MpUi.ApplyLag(_lag);

            var settings = new LobbySettings
            {
                ModeId = NetModeCatalog.All[_mode].Id,
                ArenaId = _arenas.Count > 0 ? _arenas[_arena].id : null,
                MaxPlayers = _max,
                ScoreLimit = MpUi.KillLimits[_kills],
                TimeLimitSeconds = MpUi.TimeLimits[_time]
            };

            // A null result means success, and any other value is shown as the error text.
            var error = await session.HostAsync(_providers[_transport], settings);
            _busy = false;
            // Unity's overloaded equality reports a destroyed object as null. If the screen was
            // destroyed during the await, it stops here without touching its UI. _busy is still
            // cleared first.
            if (this == null) return;
            Refresh();

            if (error != null)
            {
                NetMessageDialog.Show("COULD NOT HOST", error);
                return;
            }

            // The arena is remembered only after a successful host.
            if (settings.ArenaId != null) UiPrefs.LastArenaId = settings.ArenaId;
            UiAudio.Play(UiSound.Start, 1f, 1f);
            // The lobby is pushed only if this screen is still on top. Otherwise the app routes to
            // the lobby unless the lobby is already showing.
            if (Nav.Top == this) Nav.Push(Nav.Lobby, true);
            else if (Nav.Top != Nav.Lobby) Nav.ShowRoute(MenuRoute.Lobby);
        }
    }
}
