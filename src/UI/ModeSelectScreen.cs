/*
 * Shows the mode-select step as a row of cards: one per playable mode plus a pinned Multiplayer
 * card at the right end. Build lays out the header, step row and card container once; each OnShow
 * reloads the mode list and rebuilds the cards only when the list's signature changes. OnShow then
 * refreshes each card's highlight and best-score text. A click goes through Pick, which either
 * stores the mode and moves to arena choice or opens the Multiplayer screen. StepIndicator draws
 * the numbered progress row that sits above the cards.
 */
using System.Collections.Generic;
using HeadPoper.Modes;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    public sealed class ModeSelectScreen : MenuScreen
    {
        /// <summary>
        /// Keeps the parts of one card that OnShow rewrites on every show, so refreshing scores
        /// never needs a rebuild.
        /// </summary>
        sealed class Card
        {
            public string Id;
            public Button Button;
            public UiButtonFx Fx;
            public Text Best, BestUnit, BestCaption;
        }

        readonly List<ModeInfo> _modes = new List<ModeInfo>(8);
        readonly List<Card> _cards = new List<Card>(8);
        RectTransform _row;
        StepIndicator _steps;
        /// <summary>
        /// Null until the first Rebuild, so the first OnShow always builds the cards.
        /// </summary>
        string _builtSignature;

        /// <summary>The pinned Multiplayer card's mode id.</summary>
        public const string MultiplayerCardId = "multiplayer";

        public override Selectable DefaultSelection
        {
            get
            {
                // Prefers the card for the mode already in the setup. Otherwise it falls back to
                // the first card, and it is null only before any cards exist.
                for (int i = 0; i < _cards.Count; i++)
                    if (_cards[i].Id == Nav.Setup.ModeId) return _cards[i].Button;
                return _cards.Count > 0 ? _cards[0].Button : null;
            }
        }

        protected override void Build()
        {
            // Cards are not made here because the mode list is read at show time, in OnShow.
            BuildHeader("Select Mode", "How do you want to train today?");
            // Passing 0 marks MODE as the current step and leaves no step done.
            _steps = StepIndicator.Create(Root, 0);
            _row = UiKit.Rect("Cards", Root);
            UiFactory.Place(_row, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -290f), new Vector2(1728f, 500f));
        }

        public override void OnShow()
        {
            // First launch lands here with nothing chosen.
            Nav.Setup.EnsureDefaults();
            MenuData.PlayableModes(_modes);
            // Rebuild only when the set or order of modes actually changes.
            var sig = Signature();
            // Rebuild destroys and recreates every card. Skipping it when the signature matches
            // keeps the existing objects.
            if (sig != _builtSignature) Rebuild(sig);

            for (int i = 0; i < _cards.Count; i++)
            {
                var c = _cards[i];
                // Only the card whose Id equals the setup's ModeId is shown active.
                c.Fx.Active = c.Id == Nav.Setup.ModeId;
                // The multiplayer card has no personal best; reuse the best-score row for a plain tagline.
                if (c.Id == MultiplayerCardId)
                {
                    c.BestCaption.text = "UP TO 8 PLAYERS";
                    c.Best.text = "LAN · ONLINE";
                    c.Best.color = UiTheme.Text;
                    c.BestUnit.text = string.Empty;
                    continue;
                }
                // v is null when there is no best to show. Here the number stays muted, the unit
                // stays empty and a scored mode shows a dash.
                string v = MenuData.BestText(c.Id, out var unit);
                bool scored = MenuData.IsScored(c.Id);
                c.BestCaption.text = scored ? "PERSONAL BEST" : "NO SCORE · JUST REPS";
                c.Best.text = scored ? (v ?? "—") : string.Empty;
                c.BestUnit.text = v != null ? unit : string.Empty;
                c.Best.color = v != null ? UiTheme.Text : UiTheme.TextMute;
                // Re-anchor to wherever the number ends, since its width is runtime.
                var up = c.BestUnit.rectTransform.anchoredPosition;
                // The unit follows the number's drawn width. For example, a Best width of 90 puts
                // it at 34 + 90 + 8 = 132, where 34 is the number's left edge plus a small lead
                // and 8 is the gap.
                c.BestUnit.rectTransform.anchoredPosition = new Vector2(34f + c.Best.preferredWidth + 8f, up.y);
            }
        }

        string Signature()
        {
            // The Multiplayer entry is constant, so only the mode ids decide a rebuild. Modes "a"
            // and "b" give "multiplayer;a;b;", and reordering them changes it.
            string s = "multiplayer;";
            for (int i = 0; i < _modes.Count; i++) s += _modes[i].Id + ";";
            return s;
        }

        void Rebuild(string signature)
        {
            _builtSignature = signature;
            // The old card objects are destroyed first, then their stagger registrations are
            // cleared so PlayStagger does not replay dead objects. The step row is re-registered
            // because ClearStagger dropped it too.
            for (int i = 0; i < _cards.Count; i++) Object.Destroy(_cards[i].Button.gameObject);
            _cards.Clear();
            ClearStagger();
            Stagger(_steps.Root, new Vector2(0f, 12f));

            int count = Mathf.Max(1, _modes.Count + 1);   // +1 for the pinned Multiplayer card
            float w = 1728f;
            // Width is shared across all cards with 24-unit gaps and is capped at 420. With 3
            // modes, count is 4, the shared width is (1728 − 72) / 4 = 414 and xStart is −657. The
            // centres land at −657, −219, 219 and 657. With 1 mode the width caps at 420 and the
            // centres sit at ±222.
            float cardW = Mathf.Min(420f, (w - (count - 1) * 24f) / count);
            // xStart is the first card's centre. It is half the total row width to the left of the
            // container centre, plus half a card.
            float xStart = -(cardW * count + 24f * (count - 1)) * 0.5f + cardW * 0.5f;
            for (int i = 0; i < _modes.Count; i++)
            {
                var cardBtn = BuildCard(_modes[i], cardW);
                UiFactory.Place((RectTransform)cardBtn.Button.transform,
                    new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(xStart + i * (cardW + 24f), 0f), new Vector2(cardW, 500f));
                // Registration order sets the reveal order. The step row comes first, then the
                // cards left to right, each delayed after the two header items.
                Stagger((RectTransform)cardBtn.Button.transform, new Vector2(0f, -40f));
                _cards.Add(cardBtn);
            }
            // The Multiplayer card reuses ModeInfo only to feed BuildCard, and it is never added
            // to _modes.
            var mpInfo = new ModeInfo(MultiplayerCardId, "Multiplayer",
                "Free-for-all deathmatch with friends over LAN or online. Up to 8 players.", 999, false);
            var mpCard = BuildCard(mpInfo, cardW);
            // Uses slot index _modes.Count, one step past the last mode card, so it is always
            // rightmost.
            UiFactory.Place((RectTransform)mpCard.Button.transform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(xStart + _modes.Count * (cardW + 24f), 0f), new Vector2(cardW, 500f));
            Stagger((RectTransform)mpCard.Button.transform, new Vector2(0f, -40f));
            _cards.Add(mpCard);
        }

        Card BuildCard(ModeInfo mode, float w)
        {
            var c = new Card { Id = mode.Id };
            var id = mode.Id;
            // The lambda passes this card's id to Pick. The object name "Mode_" + id is what
            // ClickButton looks up.
            c.Button = UiKit.Card(_row, new Vector2(w, 500f), () => Pick(id), out c.Fx, "Mode_" + id);

            // Icon plate
            var plateHost = (RectTransform)c.Button.transform;
            var plate = UiKit.Panel(plateHost, UiTheme.WithAlpha(UiTheme.Accent, 0.12f), 18f, "IconPlate");
            UiKit.TopLeft(plate.rectTransform, 32f, 36f, 112f, 112f);
            UiFactory.Stretch(UiKit.Sprite(plate.rectTransform, UiTheme.Glow,
                UiTheme.WithAlpha(UiTheme.Accent, 0.25f), "Glow").rectTransform, -30f, -30f, -30f, -30f);
            var icon = UiIcons.Mode(plate.rectTransform, id, 64f, UiTheme.Accent);
            icon.anchoredPosition = Vector2.zero;

            var tag = UiKit.Text(plateHost, MenuData.ModeTag(id), 13, UiFont.Black, UiTheme.Accent,
                TextAnchor.UpperLeft, 26f, "Tag");
            UiKit.TopLeft(tag.rectTransform, 34f, 186f, w - 60f, 18f);
            UiKit.FitLine(tag, 9);

            var name = UiKit.Text(plateHost, mode.DisplayName.ToUpperInvariant(), 38, UiFont.Black,
                UiTheme.Text, TextAnchor.UpperLeft, 2f, "Name");
            UiKit.TopLeft(name.rectTransform, 32f, 208f, w - 60f, 48f);
            UiKit.FitLine(name, 22);

            var desc = UiKit.Paragraph(plateHost, mode.Description, 18, UiTheme.TextDim, TextAnchor.UpperLeft);
            UiKit.TopLeft(desc.rectTransform, 34f, 266f, w - 68f, 100f);
            UiKit.FitBlock(desc, 13);

            var divider = UiKit.Divider(plateHost, w - 64f, UiTheme.Stroke);
            UiKit.TopLeft(divider.rectTransform, 32f, 392f, w - 64f, 1f);

            c.BestCaption = UiKit.Text(plateHost, "PERSONAL BEST", 12, UiFont.Black, UiTheme.TextMute,
                TextAnchor.UpperLeft, 22f, "BestCaption");
            UiKit.TopLeft(c.BestCaption.rectTransform, 34f, 410f, w - 60f, 16f);
            c.Best = UiKit.Text(plateHost, string.Empty, 40, UiFont.Black, UiTheme.Text,
                TextAnchor.UpperLeft, 0f, "Best");
            UiKit.TopLeft(c.Best.rectTransform, 32f, 430f, 200f, 48f);
            UiKit.FitLine(c.Best, 24);
            c.BestUnit = UiKit.Text(plateHost, string.Empty, 14, UiFont.Black, UiTheme.TextDim,
                TextAnchor.LowerLeft, 18f, "Unit");
            // Left-anchored at the card's left; OnShow moves it to sit after the number.
            UiFactory.Place(c.BestUnit.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(34f, -470f), new Vector2(w - 60f, 20f));
            UiKit.FitLine(c.BestUnit, 9);

            var arrow = UiKit.Text(plateHost, "›", 44, UiFont.Black,
                UiTheme.WithAlpha(UiTheme.Accent, 0.9f), TextAnchor.MiddleRight, 0f, "Arrow");
            UiFactory.Place(arrow.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-28f, 30f), new Vector2(40f, 50f));

            return c;
        }

        /// <summary>
        /// Multiplayer is not a PlaySetup mode so it routes to the Multiplayer screen instead of
        /// appending to the arena setup chain.
        /// </summary>
        void Pick(string modeId)
        {
            // Multiplayer leaves Setup.ModeId unchanged.
            if (modeId == MultiplayerCardId) { Nav.Push(Nav.Multiplayer, true); return; }
            // Stored before the push, so the arena screen sees the chosen mode. The next OnShow
            // also highlights this card.
            Nav.Setup.ModeId = modeId;
            Nav.Push(Nav.Arenas, true);
        }
    }

    // --------------------------------------------------------------- steps

    /// <summary>
    /// Small filled/current/empty row showing progress through the setup steps.
    /// </summary>
    public sealed class StepIndicator
    {
        /// <summary>
        /// The number of names sets the number of dots and labels. Connecting lines number one
        /// fewer.
        /// </summary>
        static readonly string[] Names = { "MODE", "ARENA", "LOADOUT" };

        public RectTransform Root { get; private set; }

        public static StepIndicator Create(RectTransform parent, int current)
        {
            var s = new StepIndicator();
            s.Root = UiKit.Rect("Steps", parent);
            UiFactory.Place(s.Root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -92f), new Vector2(560f, 40f));

            // Label follows its dot rather than both being centred on fixed cells.
            float x = -190f;
            for (int i = 0; i < Names.Length; i++)
            {
                // Steps before current are done and drawn in faded accent. The current one is full
                // accent, and later ones use the track colour.
                bool done = i < current, now = i == current;
                var dotColor = now ? UiTheme.Accent
                    : done ? UiTheme.WithAlpha(UiTheme.Accent, 0.35f) : UiTheme.Track;

                var dot = UiKit.Sprite(s.Root, UiTheme.Disc, dotColor, "Dot" + i);
                UiFactory.Place(dot.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    new Vector2(x - 34f, 0f), new Vector2(26f, 26f));
                var n = UiKit.Text(dot.rectTransform, (i + 1).ToString(), 13, UiFont.Black,
                    now ? UiTheme.OnAccent : UiTheme.Text, TextAnchor.MiddleCenter, 0f, "Text");
                UiFactory.Stretch(n.rectTransform);

                var label = UiKit.Text(s.Root, Names[i], 13, UiFont.Black,
                    now ? UiTheme.Text : UiTheme.TextDim, TextAnchor.MiddleLeft, 22f, "Label" + i);
                UiFactory.Place(label.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 0.5f),
                    new Vector2(x - 14f, 0f), new Vector2(110f, 26f));

                // Lines go only between dots. Each one is tinted by whether the step to its left
                // is done.
                if (i < Names.Length - 1)
                {
                    var line = UiKit.Fill(s.Root,
                        done ? UiTheme.WithAlpha(UiTheme.Accent, 0.4f) : UiTheme.Track, "Line" + i);
                    UiFactory.Place(line.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 0.5f),
                        new Vector2(x + 86f, 0f), new Vector2(50f, 2f));
                }

                x += 190f;
            }
            return s;
        }
    }
}
