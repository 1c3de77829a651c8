/*
 * Shows the post-match standings for networked sessions and reports the local player's result.
 * NetResultsView builds its full-screen card once, hides it, and subscribes to the ModeManager:
 * SessionFinished fills up to eight rows from the ranked players, sends a NetMatchSummary through
 * NetEvents and reveals the card, while Restarted hides it. While the card is open, Update counts
 * down to the room's ResultsUntil time on the host clock. NetHudModule creates the room HUD and
 * this view under the HUD canvas, but only for a networked match request.
 */
using System;
using System.Collections.Generic;
using HeadPoper.Core;
using HeadPoper.Modes;
using HeadPoper.Net;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// The post-match report card: every player's running tally, your placement, and a
    /// countdown until the room goes back to the lobby.
    /// </summary>
    public sealed class NetResultsView : MonoBehaviour
    {
        ModeManager _modes;
        RectTransform _root;
        UiReveal _reveal;
        Text _tag, _title, _subtitle, _mine, _countdown;
        Button _lobby, _leave;
        Image _table;
        /// <summary>
        /// Eight rows are built ahead of time and reused, so at most eight players are listed. The
        /// tuple's row and band refer to the same panel.
        /// </summary>
        readonly List<(RectTransform row, Image band, Image swatch, Text rank, Text name, Text kills, Text deaths, Text hs)> _rows
            = new List<(RectTransform, Image, Image, Text, Text, Text, Text, Text)>(8);
        /// <summary>
        /// Gates Update, so the countdown runs only while the card is shown.
        /// </summary>
        bool _open;

        public static NetResultsView Create(RectTransform parent, ModeManager modes)
        {
            var go = UiFactory.Rect("NetResults", parent);
            UiFactory.Stretch(go, 0, 0, 0, 0);
            var view = go.gameObject.AddComponent<NetResultsView>();
            view.Build(modes);
            return view;
        }

        void Build(ModeManager modes)
        {
            _modes = modes;
            _root = UiKit.Rect("Root", transform);
            UiFactory.Stretch(_root, 0, 0, 0, 0);

            var dim = UiKit.Fill(_root, new Color(0.010f, 0.012f, 0.020f, 0.82f), "Dim");
            UiFactory.Stretch(dim.rectTransform, 0, 0, 0, 0);
            dim.raycastTarget = true;
            UiFactory.Place(UiKit.Sprite(_root, UiTheme.Glow, UiTheme.WithAlpha(UiTheme.Accent, 0.12f), "Glow")
                .rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f), new Vector2(0, -200), new Vector2(1600, 700));
            _reveal = UiReveal.On(_root, Vector2.zero, 1f);

            _tag = UiKit.Text(_root, string.Empty, 16, UiFont.Black, UiTheme.Accent, TextAnchor.MiddleCenter,
                36f, "Tag");
            UiFactory.Place(_tag.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -90), new Vector2(900, 24));
            UiKit.FitLine(_tag, 10);

            _title = UiKit.Text(_root, string.Empty, 92, UiFont.BlackItalic, Color.white, TextAnchor.MiddleCenter,
                2f, "Title");
            UiFactory.Place(_title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -122), new Vector2(1400, 110));
            UiKit.FitLine(_title, 40);
            _title.gameObject.AddComponent<UiGradient>().Set(UiTheme.AccentBright, Color.white, false);

            _subtitle = UiKit.Text(_root, string.Empty, 18, UiFont.Bold, UiTheme.TextDim, TextAnchor.MiddleCenter,
                12f, "Subtitle");
            UiFactory.Place(_subtitle.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -236), new Vector2(1200, 28));
            UiKit.FitLine(_subtitle, 11);

            _table = UiKit.Panel(_root, UiTheme.Panel, 16f, "Standings");
            UiFactory.Place(_table.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -290), new Vector2(980, 520));
            UiKit.Stroke(_table.rectTransform, UiTheme.Stroke, 16f, "Stroke");

            var head = _table.rectTransform;
            // Headers are chosen once, when the view is built. In co-op the third and fourth data
            // columns hold headshot kills and "revives · boss damage" instead of deaths and
            // headshot percentage.
            var columns = NetMatchGameMode.IsCoop
                ? new[] { "#", "PLAYER", "KILLS", "HEADSHOTS", "REV · BOSS DMG" }
                : new[] { "#", "PLAYER", "KILLS", "DEATHS", "HS %" };
            // Header x positions and widths inside the table. The first two headers are
            // left-aligned and the rest are right-aligned, to match the row cells.
            float[] cx = { 36f, 86f, 600f, 720f, 840f };
            float[] cw = { 40f, 480f, 100f, 100f, 100f };
            for (int i = 0; i < columns.Length; i++)
            {
                var label = UiKit.Text(head, columns[i], 12, UiFont.Black, UiTheme.TextMute,
                    i < 2 ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight, 16f, "H" + i);
                UiKit.TopLeft(label.rectTransform, cx[i], 24, cw[i], 24);
            }
            for (int i = 0; i < 8; i++)
            {
                var band = UiKit.Panel(head, UiTheme.PanelRaised, 10f, "Row" + i);
                // Each row sits 56 units below the one before it. Row 0 is at y 60 and row 7 at y
                // 452, ending at 500 inside the 520-high table.
                UiKit.TopLeft(band.rectTransform, 20, 60 + i * 56, 940, 48);
                var swatch = UiKit.Sprite(band.rectTransform, UiTheme.Disc, Color.white, "Pip");
                UiKit.TopLeft(swatch.rectTransform, 48, 15, 18, 18);
                var rank = RowText(band.rectTransform, 16, 30, TextAnchor.MiddleLeft);
                var name = RowText(band.rectTransform, 76, 480, TextAnchor.MiddleLeft);
                var kills = RowText(band.rectTransform, 580, 100, TextAnchor.MiddleRight);
                var deaths = RowText(band.rectTransform, 700, 100, TextAnchor.MiddleRight);
                var hs = RowText(band.rectTransform, 820, 100, TextAnchor.MiddleRight);
                // Rows stay hidden until OnFinished has a player to put in them.
                band.gameObject.SetActive(false);
                _rows.Add((band.rectTransform, band, swatch, rank, name, kills, deaths, hs));
            }

            _mine = UiKit.Text(_root, string.Empty, 18, UiFont.Black, UiTheme.Text, TextAnchor.MiddleCenter,
                10f, "Mine");
            UiFactory.Place(_mine.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0, 150), new Vector2(1400, 30));
            UiKit.FitLine(_mine, 11);

            _countdown = UiKit.Text(_root, string.Empty, 14, UiFont.Bold, UiTheme.TextMute,
                TextAnchor.MiddleCenter, 10f, "Countdown");
            UiFactory.Place(_countdown.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0, 118), new Vector2(1000, 24));
            UiKit.FitLine(_countdown, 9);

            _lobby = UiKit.Button(_root, "BACK TO LOBBY", ButtonStyle.Primary, new Vector2(320f, 64f),
                BackToLobby, 20, "Lobby");
            UiFactory.Place(_lobby.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(170, 40), new Vector2(320, 64));
            _leave = UiKit.Button(_root, "LEAVE", ButtonStyle.Secondary, new Vector2(320f, 64f),
                Leave, 20, "Leave");
            UiFactory.Place(_leave.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-170, 40), new Vector2(320, 64));
            _root.gameObject.SetActive(false);

            // These two handlers are removed again in OnDestroy.
            _modes.SessionFinished += OnFinished;
            _modes.Restarted += Hide;
        }

        static Text RowText(RectTransform row, float x, float w, TextAnchor anchor)
        {
            // The cell is 48 high, the same as the band, so the middle anchors centre the text
            // vertically.
            var t = UiKit.Text(row, string.Empty, 20, UiFont.Black, UiTheme.Text, anchor, 0f, "Cell");
            UiKit.TopLeft(t.rectTransform, x, 0, w, 48);
            UiKit.FitLine(t, 11);
            return t;
        }

        void OnDestroy()
        {
            // Guards against a component that was destroyed before Build ran.
            if (_modes == null) return;
            _modes.SessionFinished -= OnFinished;
            _modes.Restarted -= Hide;
        }

        void Hide()
        {
            _open = false;
            _root.gameObject.SetActive(false);
        }

        void OnFinished(SessionResult r)
        {
            // Results from other modes, or a null result, are ignored.
            if (!(r?.Mode is NetMatchGameMode)) return;

            var state = NetMatchState.Current;
            var ranked = NetMatchGameMode.Ranked();
            // The table's height follows the row count, clamped to 1 through 8. For 3 players that
            // is 68 + 3 × 56 = 236. With no players it still reserves one row (124).
            _table.rectTransform.sizeDelta = new Vector2(980f, 68f + Mathf.Clamp(ranked.Count, 1, 8) * 56f);

            var me = NetPlayer.Local;
            // IndexOf gives -1 when the local player is missing or not ranked, so place becomes 0.
            // In that case the subtitle is left empty and the summary records placement 0.
            int place = ranked.IndexOf(me) + 1;
            var winner = ranked.Count > 0 ? ranked[0] : null;
            bool iWon = winner != null && winner == me;

            _tag.text = ((r.Mode.DisplayName + "  ·  " + (state != null ? MpUi.ArenaName(state.Arena) : string.Empty))).ToUpperInvariant();
            bool coop = NetMatchGameMode.IsCoop;
            // Co-op always shows an overrun title with a wave of at least 1. Otherwise the title
            // is VICTORY for the local winner, "<NAME> WINS" for another leader, or MATCH OVER
            // when nobody is ranked.
            _title.text = coop ? "OVERRUN AT WAVE " + Mathf.Max(1, CoopWorld.OverrunWave)
                : iWon ? "VICTORY" : winner != null ? winner.Name.ToUpperInvariant() + " WINS" : "MATCH OVER";
            _subtitle.text = coop
                ? "WAVES CLEARED " + (state != null && state.ModeValues.Count > 5 ? state.ModeValues[5] : 0)
                : place > 0 ? "YOU PLACED " + NetMatchGameMode.Ordinal(place) + " OF " + ranked.Count : string.Empty;

            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                bool used = i < ranked.Count;
                // Rows past the ranked count are hidden, so a shorter match does not show leftover
                // entries from a previous one.
                row.row.gameObject.SetActive(used);
                if (!used) continue;
                var p = ranked[i];
                // The local player's row is tinted with the accent colour, and the first place
                // rank is drawn in gold.
                row.band.color = p.IsLocal ? UiTheme.WithAlpha(UiTheme.Accent, 0.22f) : UiTheme.PanelRaised;
                row.swatch.color = NetWorld.ColorFor(p.ColorIndex.Value);
                row.rank.text = (i + 1).ToString();
                row.rank.color = i == 0 ? UiTheme.Gold : UiTheme.Text;
                row.name.text = p.Name;
                row.kills.text = p.Kills.Value.ToString();
                row.deaths.text = coop ? p.HeadshotKills.Value.ToString() : p.Deaths.Value.ToString();
                row.hs.text = coop ? (p.Revives.Value + " · " + p.BossDamage.Value)
                    : p.Hits.Value > 0 ? Mathf.RoundToInt(p.HeadshotPercent) + "%" : "—";
            }

            if (me != null && coop)
                _mine.text = "YOUR RUN   KILLS " + me.Kills.Value + "   HEADSHOTS " + me.HeadshotKills.Value +
                    "   REVIVES " + me.Revives.Value + "   BOSS DAMAGE " + me.BossDamage.Value + "   DOWNS " + me.Deaths.Value;
            else if (me != null)
                _mine.text = "YOUR MATCH   KILLS " + me.Kills.Value + "   DEATHS " + me.Deaths.Value + "   K/D " +
                    me.KdText + "   HEADSHOT KILLS " + me.HeadshotKills.Value;

            // The host sees BACK TO LOBBY with the second button at x -170 labelled CLOSE LOBBY.
            // Other players see only a centred LEAVE button.
            bool host = NetSession.Current != null && NetSession.Current.IsHost;
            _lobby.gameObject.SetActive(host);
            (_leave.transform as RectTransform).anchoredPosition = new Vector2(host ? -170f : 0f, 40f);
            var fx = _leave.GetComponent<UiButtonFx>();
            fx.label.text = host ? "CLOSE LOBBY" : "LEAVE";

            // The local player's counts are used, and each is 0 when there is no local player.
            // Seconds comes from the session's elapsed time.
            var summary = new NetMatchSummary
            {
                ModeId = r.Mode.Id, ArenaId = state != null ? state.Arena : null,
                Placement = place, Players = ranked.Count,
                Kills = me != null ? me.Kills.Value : 0,
                Deaths = me != null ? me.Deaths.Value : 0,
                HeadshotKills = me != null ? me.HeadshotKills.Value : 0,
                Hits = me != null ? me.Hits.Value : 0,
                HeadHits = me != null ? me.HeadHits.Value : 0,
                Won = iWon, Seconds = r.Elapsed,
            };
            // Standings lists owner client ids in ranked order, first place first.
            foreach (var p in ranked) summary.Standings.Add(p.OwnerClientId);
            NetLog.Test("results place=" + place + "/" + ranked.Count + " kills=" + summary.Kills +
                " deaths=" + summary.Deaths + " won=" + iWon);
            // Raised each time a networked session finishes, before the card is revealed.
            NetEvents.RaiseMatchFinished(summary);

            _open = true;
            // Drawn above sibling HUD elements. The reveal is reset and then shown, the cursor is
            // freed, and focus goes to the host's lobby button or to LEAVE.
            transform.SetAsLastSibling();
            _root.gameObject.SetActive(true);
            _reveal.SetInstant(false);
            _reveal.Show(0f, 0.3f);
            CursorLock.Unlock();
            FrontEnd.Focus(host ? _lobby : _leave);
        }

        void Update()
        {
            if (!_open) return;
            var state = NetMatchState.Current;
            if (state == null) return;
            // Seconds left until ResultsUntil on the host clock, floored at 0 and rounded up. For
            // example, 4.2 seconds shows "5S" and an elapsed deadline shows "0S".
            float left = Mathf.Max(0f, (float)(state.ResultsUntil.Value - NetClock.HostNow));
            _countdown.text = "BACK TO THE LOBBY IN " + Mathf.CeilToInt(left) + "S";
            // Unlocks the cursor again every frame while the card is open, in case something else
            // locks it.
            if (CursorLock.IsLocked) CursorLock.Unlock();
        }

        void BackToLobby()
        {
            // Host is null on clients or when there is no session, so this does nothing for them.
            var host = NetSession.Current?.Host;
            host?.ReturnToLobby();
        }

        void Leave()
        {
            NetSession.Current?.Leave();
        }
    }

    /// <summary>Attaches the room HUD and the results card.</summary>
    [GameModule(Order = 520)]
    public sealed class NetHudModule : IGameModule
    {
        /// <summary>
        /// Runs only for requests whose payload is a NetMatchPayload. It needs both a HudCanvas
        /// under SystemsRoot and a current ModeManager. After creating both views, it moves the
        /// pause menu to the last sibling so it still draws above them.
        /// </summary>
        public void Install(GameContext context)
        {
            if (!(context.Request?.Payload is NetMatchPayload)) return;
            var hud = context.SystemsRoot.Find("HudCanvas");
            if (hud == null || ModeManager.Current == null) return;
            NetHud.Create((RectTransform)hud, context);
            NetResultsView.Create((RectTransform)hud, ModeManager.Current);
            if (PauseMenu.Current != null) PauseMenu.Current.transform.SetAsLastSibling();
        }
    }
}
