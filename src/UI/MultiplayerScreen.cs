using HeadPoper.Net;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// HOST / JOIN ROUTER.
    /// </summary>
    /// <remarks>
    /// The player name sits on top, below it the two decisions: host a lobby or join one.
    /// The panel on the right says in plain words how a match plays.
    /// </remarks>
    public sealed class MultiplayerScreen : MenuScreen
    {
        Button _host;
        InputField _name;
        Text _status;

        public override Selectable DefaultSelection => _host;

        protected override void Build()
        {
            BuildHeader("Multiplayer", "Play with friends on your network or online. Up to 8 players.");

            var card = MpUi.Card(Root, "Player name", 96f, 220f, 560f, 150f);
            _name = UiKit.Input(card, new Vector2(496f, 52f), InputField.ContentType.Standard, "F_Name");
            // Caps the name at 20 characters while typing. The commit handler below only ever sees
            // text within that cap.
            _name.characterLimit = 20;
            UiKit.TopLeft((RectTransform)_name.transform, 32f, 64f, 496f, 52f);
            UiFactory.OnCommit(_name, text =>
            {
                NetSession.PlayerName = text;
                _name.SetTextWithoutNotify(NetSession.PlayerName);
            });

            Stagger(card, new Vector2(-40f, 0f));

            // -- The two decisions.
            _host = BigCard("HOST GAME", "Create a lobby: choose the mode, arena and player count, then share the code or let LAN friends find it.", "multiplayer",
                x: 96f, y: 400f, click:() => Nav.Push(Nav.Host, true));
            BigCard("JOIN GAME", "Pick a game found on your network, enter a join code, or connect straight to an IP address.", "free",
                x: 696f, y: 400f, click:() => Nav.Push(Nav.Join, true));

            // -- How it plays. Plain words on what the mode does, so nobody has to guess
            //    what the buttons lead to.
            var info = UiKit.Panel(Root, UiTheme.Panel, 16f, "Info");
            UiKit.TopLeft(info.rectTransform, 1296f, 220f, 528f, 600f);
            UiKit.Stroke(info.rectTransform, UiTheme.Stroke, 16f, "Stroke");

            var panel = info.rectTransform;
            // Width is read after TopLeft has set it, so content gets 528 - 64 = 464 with 32 on
            // each side. Reading it before that call would give a different width.
            var infoWidth = panel.sizeDelta.x;
            UiKit.TopLeft(UiKit.SectionLabel(panel, "How it plays", "Section").rectTransform, 32f, 28f, infoWidth - 64f, 18f);

            var text = UiKit.Paragraph(panel, "Free For All: first to the kill limit wins, or most kills when time runs out.\n\nHeadshots still one-tap. Everyone brings their own loadout and weapon finishes.\n\nHits are confirmed by the host with lag compensation, so aim where you see them.\n\nHold TAB for the scoreboard. ESC opens the menu, the match keeps running.", 18, UiTheme.TextDim, TextAnchor.UpperLeft);
            UiKit.TopLeft(text.rectTransform, 32f, 66f, infoWidth - 64f, 420f);
            UiKit.FitBlock(text, 12);

            _status = UiKit.Text(panel, string.Empty, 14, UiFont.Bold, UiTheme.TextMute, TextAnchor.LowerLeft, 10f, "Version");
            // Anchored to the bottom-left corner, so the line sits 28 above the panel's bottom
            // edge however tall the paragraph grows.
            UiFactory.Place(_status.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(32f, 28f), new Vector2(infoWidth - 64f, 40f));
            UiKit.FitLine(_status, 9);
            Stagger(panel, new Vector2(40f, 0f));
        }

        // A wide card: icon, name, what it does. "What it does" is the whole point of this
        // screen, so it gets the room rather than being squeezed into a narrow column.
        Button BigCard(string title, string body, string icon, float x, float y, UnityAction click)
        {
            var button = UiKit.Card(Root, new Vector2(560f, 420f), click, out _, "Card_" + title);
            var rect = (RectTransform)button.transform;
            UiKit.TopLeft(rect, x, y, 560f, 420f);

            var plate = UiKit.Panel(rect, UiTheme.WithAlpha(UiTheme.Accent, 0.12f), 18f, "IconPlate");
            UiKit.TopLeft(plate.rectTransform, 32f, 36f, 112f, 112f);
            // A zero anchoredPosition puts the icon at the plate's anchor point.
            UiIcons.Mode(plate.rectTransform, icon, 64f, UiTheme.Accent).anchoredPosition = Vector2.zero;

            var name = UiKit.Text(rect, title, 40, UiFont.Black, UiTheme.Text, TextAnchor.UpperLeft, 2f, "Title");
            UiKit.TopLeft(name.rectTransform, 32f, 186f, 496f, 50f);
            UiKit.FitLine(name, 22);

            var blurb = UiKit.Paragraph(rect, body, 18, UiTheme.TextDim, TextAnchor.UpperLeft);
            UiKit.TopLeft(blurb.rectTransform, 34f, 246f, 492f, 110f);
            UiKit.FitBlock(blurb, 12);

            // Anchored bottom-right, so the arrow keeps 28 from the right edge and 26 from the
            // bottom for any card size.
            UiFactory.Place(UiKit.Text(rect, "›", 44, UiFont.Black, UiTheme.WithAlpha(UiTheme.Accent, 0.9f), TextAnchor.MiddleRight, 0f, "Arrow").rectTransform,
                new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-28f, 26f), new Vector2(40f, 50f));

            Stagger(rect, new Vector2(0f, -40f));
            return button;
        }

        public override void OnShow()
        {
            _name.SetTextWithoutNotify(NetSession.PlayerName);
            _status.text = "HEADPOPPER v" + Application.version + "  ·  EVERYONE NEEDS THE SAME VERSION";

            // Re-entry while a session is alive belongs in the lobby, not on this picker.
            var session = NetSession.Current;
            // Pushes only while this screen is on top, so a show that happens under another screen
            // never stacks the lobby over it.
            if (session != null && session.Status == NetStatus.Online && Nav.Top == this) Nav.Push(Nav.Lobby, false);
        }
    }
}
