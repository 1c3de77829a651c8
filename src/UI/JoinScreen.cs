/*
 * Runs the Join Game menu, which has three ways in: a card of up to six fixed LAN rows filled from
 * LanDiscovery, a join-code card for online transports, and a direct-IP card with a simulated
 * latency stepper. Build creates every widget once, including the hidden rows and the connecting
 * overlay. OnShow starts browsing, subscribes once to discovery and session status events, then
 * refreshes; OnHide reverses this. All three join paths go through Join, which proceeds only while
 * the session is Offline. NetSession status then shows or hides the overlay and pushes the lobby
 * once Online.
 */
using HeadPoper.Net;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>Join a game. Games on the local network appear by themselves.</summary>
    public sealed class JoinScreen : MenuScreen
    {
        /// <summary>
        /// Size of the row pool; discovered games past this count get no row.
        /// </summary>
        const int MaxRows = 6;
        readonly List<Row> _rows = new List<Row>(MaxRows);
        RectTransform _lanCard;
        Text _searching;
        InputField _code;
        Button _codeJoin;
        Text _codeNote;
        InputField _ip;
        Button _ipJoin;
        UiStepper _lagStep;
        /// <summary>
        /// Index into MpUi.LagOptions, not milliseconds; it is read from the session in OnShow and
        /// applied in Join.
        /// </summary>
        int _lag;
        RectTransform _connecting;
        Text _connectingText;
        UiSpin _spin;
        /// <summary>
        /// Keeps repeated OnShow calls from adding handlers twice, and lets OnHide and OnDestroy
        /// unsubscribe only once.
        /// </summary>
        bool _subscribed;

        /// <summary>Top of the first game row, or the IP connect button, so pad/keyboard always lands on a working button.</summary>
        public override Selectable DefaultSelection => _rows.Count > 0 && _rows[0].Rt.gameObject.activeSelf
            ? _rows[0].JoinButton
            : _ipJoin;

        protected override void Build()
        {
            BuildHeader("Join Game", "Games on your network show up here automatically.");

            const float left = 96f;

            _lanCard = MpUi.Card(Root, "LAN games", left, 220, 1000f, 600);
            for (int i = 0; i < MaxRows; i++)
                _rows.Add(BuildRow(i));

            _searching = UiKit.Text(_lanCard, "SEARCHING YOUR NETWORK…", 20, UiFont.Black, UiTheme.TextMute,
                TextAnchor.MiddleCenter, 14f, "Searching");
            UiKit.TopLeft(_searching.rectTransform, 32, 250, 936, 40);
            UiKit.FitLine(_searching, 12);

            Stagger(_lanCard, new Vector2(-40f, 0f), 1f);

            const float rx = left + 1040f;
            const float cardW = 688f;

            var code = MpUi.Card(Root, "Enter code", rx, 220, cardW, 200);

            // 688 - 64 - 180 = 444 wide, so 32 + 444 + 16 gap + 164 button + 32 fills the 688-wide
            // card exactly.
            const float codeW = cardW - 64f - 180f;
            _code = UiKit.Input(code, new Vector2(codeW, 52), InputField.ContentType.Alphanumeric, "F_Code");
            _code.characterLimit = 6;
            _code.onValidateInput = MpUi.FilterCodeChar;
            if (_code.placeholder is Text codeHint) codeHint.text = "K7Q2XM";
            // Return anywhere in the field also joins, same as any form.
            _code.onEndEdit.AddListener(text =>
            {
                // onEndEdit also fires when focus is lost, so the Enter-key check keeps clicking
                // away from joining; a normalized code must also be exactly 6 characters.
                var kb = UnityEngine.InputSystem.Keyboard.current;
                if (kb != null && (kb.enterKey.isPressed || kb.numpadEnterKey.isPressed) && MpUi.NormalizeCode(text).Length == 6)
                    JoinCode();
            });
            UiKit.TopLeft((RectTransform)_code.transform, 32, 64, codeW, 52);

            _codeJoin = UiKit.Button(code, "JOIN", ButtonStyle.Secondary, new Vector2(164, 52), () => JoinCode(), 17, "JoinCode");
            // x = 688 - 32 - 164 = 492, which right-aligns the button with a 32px margin.
            UiKit.TopLeft((RectTransform)_codeJoin.transform, cardW - 32 - 164, 64, 164, 52);

            _codeNote = UiKit.Text(code, string.Empty, 14, UiFont.Bold, UiTheme.TextMute, TextAnchor.UpperLeft, 6f, "CodeNote");
            UiKit.TopLeft(_codeNote.rectTransform, 34, 132, cardW - 68, 40);
            UiKit.FitLine(_codeNote, 10);

            Stagger(code, new Vector2(40f, 0f), 1f);

            var ipCard = MpUi.Card(Root, "Direct IP", rx, 440, cardW, 380);

            const float ipW = cardW - 64f - 180f;
            _ip = UiKit.Input(ipCard, new Vector2(ipW, 52), InputField.ContentType.Standard, "F_Ip");
            _ip.characterLimit = 64;
            _ip.placeholder.GetComponent<Text>().text = "192.168.1.20:7777";
            UiKit.TopLeft((RectTransform)_ip.transform, 32, 64, ipW, 52);

            _ipJoin = UiKit.Button(ipCard, "CONNECT", ButtonStyle.Secondary, new Vector2(164, 52), () => JoinIp(), 17, "JoinIp");
            UiKit.TopLeft((RectTransform)_ipJoin.transform, cardW - 32 - 164, 64, 164, 52);

            var ipNote = UiKit.Paragraph(ipCard, "Port defaults to 7777. Use 127.0.0.1 for a game on this computer.", 14, UiTheme.TextMute);
            UiKit.TopLeft(ipNote.rectTransform, 34, 130, cardW - 68, 44);
            UiKit.FitBlock(ipNote, 10);

            UiKit.TopLeft(UiKit.SectionLabel(ipCard, "Network debug").rectTransform, 32, 214, cardW - 64, 18);

            MpUi.RowLabel(ipCard, "Simulated latency", 250, 250);
            _lagStep = MpUi.Stepper(ipCard, cardW - 32 - 240, 250, 240, d =>
            {
                // Wraps in both directions; C# % keeps the sign, so the extra + Length is needed.
                // For example, with 4 options, index 0 and d = -1 gives ((-1 % 4) + 4) % 4 = 3.
                _lag = ((_lag + d) % MpUi.LagOptions.Length + MpUi.LagOptions.Length) % MpUi.LagOptions.Length;
                _lagStep.Value.text = MpUi.LagText(MpUi.LagOptions[_lag]);
            }, "Lag");

            Stagger(ipCard, new Vector2(40f, 0f), 1f);

            BuildConnecting();
        }

        Row BuildRow(int i)
        {
            var row = new Row();
            var card = UiKit.Panel(_lanCard, UiTheme.PanelRaised, 12f, "Row" + i);
            row.Rt = card.rectTransform;
            // Rows are 74 tall on an 86 step, so the sixth row (i = 5) spans 496 to 570 inside the
            // 600-tall card.
            UiKit.TopLeft(row.Rt, 32, 66 + i * 86, 936, 74);

            row.Name = UiKit.Text(row.Rt, string.Empty, 22, UiFont.Black, UiTheme.Text, TextAnchor.UpperLeft, 2f, "Name");
            UiKit.TopLeft(row.Name.rectTransform, 24, 10, 520, 30);
            UiKit.FitLine(row.Name, 13);

            row.Detail = UiKit.Text(row.Rt, string.Empty, 13, UiFont.Bold, UiTheme.TextDim, TextAnchor.UpperLeft, 10f, "Detail");
            UiKit.TopLeft(row.Detail.rectTransform, 25, 44, 520, 20);
            UiKit.FitLine(row.Detail, 9);

            row.Players = UiKit.Text(row.Rt, string.Empty, 20, UiFont.Black, UiTheme.Text, TextAnchor.MiddleRight, 2f, "Players");
            UiKit.TopLeft(row.Players.rectTransform, 560, 0, 160, 74);
            UiKit.FitLine(row.Players, 11);

            row.JoinButton = UiKit.Button(row.Rt, "JOIN", ButtonStyle.Primary, new Vector2(170, 50), () => JoinLan(row), 17, "Join");
            UiKit.TopLeft((RectTransform)row.JoinButton.transform, 742, 12, 170, 50);

            // Stays hidden until RefreshList assigns it a discovered game.
            row.Rt.gameObject.SetActive(false);
            return row;
        }

        void BuildConnecting()
        {
            _connecting = UiKit.Rect("Connecting", Root);
            UiFactory.Stretch(_connecting, 0, 0, 0, 0);

            var dim = UiKit.Fill(_connecting, new Color(0.01f, 0.012f, 0.02f, 0.8f), "Dim");
            UiFactory.Stretch(dim.rectTransform, 0, 0, 0, 0);
            // Makes the dim layer catch clicks, so widgets behind the overlay can't be pressed
            // while connecting.
            dim.raycastTarget = true;

            const float w = 700, h = 250;
            var card = UiKit.Panel(_connecting, UiTheme.PanelSolid, 18f, "Card");
            UiFactory.Place(card.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(w, h));
            UiKit.Stroke(card.rectTransform, UiTheme.StrokeStrong, 18f, "Stroke");

            var ring = UiKit.Shape(card.rectTransform, ShapeKind.Ring, UiTheme.Accent, 56, "Spinner");
            ring.ArcDegrees = 260;
            ring.Thickness = 6;
            UiKit.TopLeft(ring.rectTransform, 46, 46, 56, 56);
            _spin = ring.gameObject.AddComponent<UiSpin>();

            _connectingText = UiKit.Text(card.rectTransform, string.Empty, 26, UiFont.Black, UiTheme.Text, TextAnchor.MiddleLeft, 4f, "Text");
            UiKit.TopLeft(_connectingText.rectTransform, 128, 46, 530, 56);
            UiKit.FitLine(_connectingText, 14);

            var cancel = UiKit.Button(card.rectTransform, "CANCEL", ButtonStyle.Secondary, new Vector2(200, 54), Cancel, 17, "Cancel");
            UiFactory.Place((RectTransform)cancel.transform, new Vector2(1, 0), new Vector2(1, 0), new Vector2(-40, 36), new Vector2(200, 54));

            // Hidden until OnStatus sees the Connecting status.
            _connecting.gameObject.SetActive(false);
        }

        public override void OnShow()
        {
            // Browsing restarts on every show, but the subscription block below runs only once per
            // show/hide pair.
            LanDiscovery.StartBrowsing();
            if (!_subscribed)
            {
                _subscribed = true;
                LanDiscovery.Changed += RefreshList;
                // Attaches to whichever session is current at this moment.
                if (NetSession.Current != null)
                    NetSession.Current.StatusChanged += OnStatus;
            }

            // Maps the session's lag in milliseconds back to an option index; with no session, 0
            // ms is looked up.
            _lag = MpUi.IndexOf(MpUi.LagOptions, NetSession.Current != null ? NetSession.Current.SimLagMs : 0);
            _lagStep.Value.text = MpUi.LagText(MpUi.LagOptions[_lag]);

            // The code card works only when at least one online transport exists.
            bool online = NetTransports.Online().Count > 0;
            _code.interactable = _codeJoin.interactable = online;
            _codeNote.text = online
                ? "6 CHARACTERS FROM THE HOST'S LOBBY  ·  CASE DOESN'T MATTER  ·  NO 0, O, 1, I OR L"
                : "ONLINE PLAY IS NOT AVAILABLE IN THIS BUILD";

            // Syncs the list and overlay with the current state now, instead of waiting for the
            // next event.
            RefreshList();
            OnStatus();
        }

        public override void OnHide()
        {
            LanDiscovery.StopBrowsing();
            if (_subscribed)
            {
                _subscribed = false;
                LanDiscovery.Changed -= RefreshList;
                if (NetSession.Current != null)
                    NetSession.Current.StatusChanged -= OnStatus;
            }
            // Hides the overlay on leave; OnShow calls OnStatus and shows it again if the session
            // is still connecting.
            _connecting.gameObject.SetActive(false);
        }

        /// <summary>
        /// Reuses OnHide so a destroyed screen stops browsing and detaches its handlers.
        /// </summary>
        void OnDestroy() => OnHide();

        /// <summary>
        /// Back while connecting cancels the attempt and consumes the press; returning false lets
        /// the caller handle Back.
        /// </summary>
        public override bool HandleBack()
        {
            if (!_connecting.gameObject.activeSelf)
                return false;

            Cancel();
            return true;
        }

        void RefreshList()
        {
            var found = LanDiscovery.Found;
            // Rows map to LanDiscovery.Found by index, so the first MaxRows games fill rows in
            // order and the rest are hidden.
            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                bool shown = i < found.Count;
                row.Rt.gameObject.SetActive(shown);
                if (!shown)
                    continue;

                LanGameInfo g = found[i];
                row.Game = g;

                // Versions must match as exact strings; a mismatch tints the detail line and
                // appends the host's version.
                bool sameVersion = g.version == Application.version;
                row.Name.text = (g.hostName ?? "Host").ToUpperInvariant() + "'S GAME";
                string mode = NetModeCatalog.Get(g.modeId).DisplayName;
                row.Detail.text = (mode + "  ·  " + MpUi.ArenaName(g.arenaId) + "  ·  " + (g.phase == "match" ? "IN MATCH" : "IN LOBBY") + "  ·  " + g.Address
                    + (sameVersion ? string.Empty : "  ·  v" + g.version)).ToUpperInvariant();
                row.Detail.color = sameVersion ? UiTheme.TextDim : UiTheme.Headshot;

                row.Players.text = $"{g.players} / {g.maxPlayers}";

                bool full = g.players >= g.maxPlayers;
                // Disables joining for another version or a full game; the label gives the reason,
                // and VERSION takes precedence over FULL.
                row.JoinButton.interactable = sameVersion && !full;
                row.JoinButton.GetComponent<UiButtonFx>().label.text = !sameVersion ? "VERSION" : full ? "FULL" : "JOIN";
            }

            // Shows the searching text only while no games are found.
            _searching.gameObject.SetActive(found.Count == 0);
        }

        void OnStatus()
        {
            var net = NetSession.Current;
            if (net == null)
                return;

            // Overlay visibility follows the Connecting status exactly, appearing and disappearing
            // as the status changes.
            bool busy = net.Status == NetStatus.Connecting;
            _connecting.gameObject.SetActive(busy);
            if (busy)
            {
                // Moves the overlay to the end of the sibling list so it draws above the cards.
                _connecting.SetAsLastSibling();
                // LAN joins show the address being reached; other providers show the target, such
                // as a join code.
                _connectingText.text = (net.Provider is LanTransportProvider ? "CONNECTING TO " : "JOINING GAME ") + (net.Target ?? "HOST").ToUpperInvariant() + "…";
            }

            // Pushes the lobby only while this screen is on top, so status events that arrive
            // after navigating away push nothing.
            if (net.Status == NetStatus.Online && Nav.Top == this)
                Nav.Push(Nav.Lobby, true);
        }

        /// <summary>
        /// Fills the field as if typed, passing each character through the same filter and current
        /// position the field uses, and stopping at the 6-character limit; null counts as empty.
        /// </summary>
        public void TypeCode(string code)
        {
            _code.text = string.Empty;
            string raw = code ?? string.Empty;
            for (int i = 0; i < raw.Length; i++)
            {
                char accepted = MpUi.FilterCodeChar(_code.text, _code.text.Length, raw[i]);
                if (accepted != 0 && _code.text.Length < _code.characterLimit)
                    _code.text += accepted;
            }
        }

        public void PressJoinCode() => JoinCode();

        void Cancel()
        {
            // Leaving the session ends the pending attempt; the overlay is hidden here as well,
            // not only through OnStatus.
            NetSession.Current?.Leave();
            _connecting.gameObject.SetActive(false);
        }

        Task JoinLan(Row row)
        {
            // A row that never received a game does nothing.
            if (row.Game == null)
                return Task.CompletedTask;

            return Join(NetTransports.Lan, row.Game.JoinAddress);
        }

        Task JoinIp()
        {
            // A blank field falls back to loopback; direct IPs go through the LAN transport, the
            // same as discovered games.
            string target = string.IsNullOrWhiteSpace(_ip.text) ? "127.0.0.1" : _ip.text.Trim();
            return Join(NetTransports.Lan, target);
        }

        Task JoinCode()
        {
            var online = NetTransports.Online();
            string code = MpUi.NormalizeCode(_code.text);
            // An empty code, or no online transport, is ignored silently.
            if (online.Count == 0 || code.Length == 0)
                return Task.CompletedTask;

            // A non-empty code of the wrong length shows a hint dialog instead of trying to join.
            if (code.Length != 6)
            {
                NetMessageDialog.Show("CHECK THE CODE", "Join codes are 6 characters, like K7Q2XM.");
                return Task.CompletedTask;
            }

            // Uses the first online transport.
            return Join(online[0], code);
        }

        async Task Join(INetTransportProvider provider, string target)
        {
            var net = NetSession.Current;
            // Ignores the request unless Offline, so repeated clicks during a connection attempt
            // can't start a second join.
            if (net == null || net.Status != NetStatus.Offline)
                return;

            // The chosen latency is applied before connecting.
            MpUi.ApplyLag(_lag);

            string failure = await net.JoinAsync(provider, target);
            // A non-null result is treated as the error message, shown under the session's error
            // title or a default one.
            if (failure != null)
                NetMessageDialog.Show(net.LastErrorTitle ?? "CONNECTION FAILED", failure);
        }

        /// <summary>
        /// One pooled LAN row; Game holds the game last shown in it, which JoinLan uses for its
        /// address.
        /// </summary>
        sealed class Row
        {
            public RectTransform Rt;
            public Text Name;
            public Text Detail;
            public Text Players;
            public Button JoinButton;
            public LanGameInfo Game;
        }
    }
}
