/*
 * Lets the player choose an arena for the current mode and then moves on to the loadout screen. On
 * each show it filters all arenas down to those that fit the mode. It rebuilds the row of cards
 * only when a cached key (filtered count and defense flag) has changed, then refreshes every
 * card's lock overlay, selected chip and best-result line. Each card has a sky-gradient preview
 * with a minimap of block layout and spawn, palette swatches, text and a lock layer. Picking an
 * unlocked card writes its id into the shared setup, previews it in the menu background and pushes
 * the loadout screen.
 */
using System.Collections.Generic;
using HeadPoper.Core.Arena;
using HeadPoper.Core.Rendering;
using HeadPoper.Stats;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    public sealed class ArenaSelectScreen : MenuScreen
    {
        /// <summary>
        /// Holds the per-arena widgets so that OnShow can update lock, selection and best text
        /// without rebuilding the card.
        /// </summary>
        private sealed class Card
        {
            public ArenaDefinition Arena;
            public Button Button;
            public UiButtonFx Fx;
            public GameObject LockOverlay;
            public Text Requirement;
            public Text Best;
            public GameObject SelectedChip;
        }

        /// <summary>
        /// Kept in the same order as the filtered arena list passed to Rebuild.
        /// </summary>
        private readonly List<Card> _cards = new List<Card>(8);
        private RectTransform _row;
        private StepIndicator _steps;
        /// <summary>
        /// Cache key for the built row; -1 can never equal a computed key (count * 31 plus 0 or 1),
        /// so it forces the next OnShow to rebuild.
        /// </summary>
        private int _builtCount = -1;

        private Button _upgrades;

        public override Selectable DefaultSelection
        {
            // Prefers the card of the arena already chosen in setup if it is clickable, then the
            // first clickable card; returns null when there are no cards or all are locked.
            get
            {
                for (var i = 0; i < _cards.Count; i++)
                {
                    if (_cards[i].Arena.id == Nav.Setup.ArenaId && _cards[i].Button.interactable) return _cards[i].Button;
                }
                for (var i = 0; i < _cards.Count; i++) if (_cards[i].Button.interactable) return _cards[i].Button;
                return null;
            }
        }

        protected override void Build()
        {
            BuildHeader("Select Arena", string.Empty);
            _steps = StepIndicator.Create(Root, 1);
            _row = UiKit.Rect("Cards", Root);
            UiFactory.Place(_row, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -290f), new Vector2(1728f, 540f));
            // A change to the arena catalog invalidates the cache, so the cards are rebuilt even
            // if the filtered count stays the same.
            Nav.App.Arenas.Changed += () => _builtCount = -1;

            _upgrades = UiKit.Button(Root, "DEFENSE UPGRADES", ButtonStyle.Secondary, new Vector2(340f, 64f),
                () => Nav.Push(Nav.DefenseUpgrades), 20, "DefenseUpgrades");
            UiFactory.Place(_upgrades.transform as RectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(96f, 64f), new Vector2(340f, 64f));
            // Stays hidden until OnShow finds the mode is "defense".
            _upgrades.gameObject.SetActive(false);
        }

        public override void OnShow()
        {
            // Defaults are applied first because ModeId and ArenaId are read right after.
            Nav.Setup.EnsureDefaults();
            SetTitle(null, MenuData.ModeName(Nav.Setup.ModeId) + "  ·  pick where to play");
            // _fit is a reused list, cleared here so arenas from an earlier show do not pile up.
            _fit.Clear();
            foreach (var a in Nav.App.Arenas.All) if (MenuData.ArenaFitsMode(a, Nav.Setup.ModeId)) _fit.Add(a);
            var arenas = _fit;
            // Example key: three arenas in defense gives 3 * 31 + 1 = 94, and the same three in
            // another mode gives 93, so switching to or from defense also rebuilds.
            if (arenas.Count * 31 + (Nav.Setup.ModeId == "defense" ? 1 : 0) != _builtCount) Rebuild(arenas);
            if (_upgrades != null) _upgrades.gameObject.SetActive(Nav.Setup.ModeId == "defense");

            // Card state is refreshed on every show, because unlocks, the chosen arena and stats
            // can change between visits.
            for (var i = 0; i < _cards.Count; i++)
            {
                var c = _cards[i];
                var unlocked = MenuData.IsArenaUnlocked(c.Arena);
                c.Button.interactable = unlocked;
                c.LockOverlay.SetActive(!unlocked);
                c.Requirement.text = "UNLOCKS AT LEVEL " + c.Arena.unlockLevel;
                // A locked arena never shows as selected, even if its id is stored in setup.
                var selected = unlocked && c.Arena.id == Nav.Setup.ArenaId;
                c.Fx.Active = selected;
                c.SelectedChip.SetActive(selected);
                c.Fx.Snap();
                // With no stats service, best stays null and the label is hidden; the "NO BEST
                // YET" text is shown in the muted color instead of the accent.
                var best = StatsService.Current != null ? StatsService.Current.Data.ArenaBestText(c.Arena.id, Nav.Setup.ModeId) : null;
                c.Best.gameObject.SetActive(best != null);
                if (best != null)
                {
                    c.Best.text = best;
                    c.Best.color = best == "NO BEST YET" ? UiTheme.TextMute : UiTheme.Accent;
                }
            }
        }

        private void Rebuild(IReadOnlyList<ArenaDefinition> arenas)
        {
            // Same formula as the check in OnShow, so an unchanged count and mode skips the next
            // rebuild.
            _builtCount = arenas.Count * 31 + (Nav.Setup.ModeId == "defense" ? 1 : 0);
            // Old card objects are destroyed before the list is cleared, otherwise they would stay
            // in the row.
            for (var i = 0; i < _cards.Count; i++) Destroy(_cards[i].Button.gameObject);
            _cards.Clear();
            // The stagger sequence is restarted so the step indicator animates first and each card
            // follows in order.
            ClearStagger();
            Stagger(_steps.Root, new Vector2(0f, 12f));
            // Clamped to at least 1 so the width formula never divides by zero; with no arenas the
            // loop below builds nothing.
            var count = Mathf.Max(1, arenas.Count);
            const float gap = 24f;
            var total = 1728f;
            // Card width shares 1728 across cards with 24 gaps, capped at 560: two cards give 852
            // and are capped to 560, three give exactly 560, four give 414.
            var w = Mathf.Min(560f, (total - (count - 1) * gap) / count);
            // Centre of the first card, chosen so the row is centred on x = 0; for three cards of
            // 560 the row spans 1728, so start = -864 + 280 = -584 and the centres are -584, 0 and
            // 584.
            var start = -(w * count + gap * (count - 1)) * 0.5f + w * 0.5f;

            for (var i = 0; i < arenas.Count; i++)
            {
                var card = BuildCard(arenas[i], w);
                UiFactory.Place(card.Button.transform as RectTransform,
                    new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(start + i * (w + gap), 0f), new Vector2(w, 480f));
                Stagger(card.Button.transform as RectTransform, new Vector2(0f, -40f));
                _cards.Add(card);
            }
        }

        private Card BuildCard(ArenaDefinition arena, float w)
        {
            var c = new Card { Arena = arena };
            // Every card gets a click handler, but Pick ignores locked arenas.
            c.Button = UiKit.Card(_row, new Vector2(w, 480f), () => Pick(arena), out c.Fx, "Arena_" + arena.id);
            // Focus previews the arena in the background even when it is locked.
            c.Fx.onFocus = () => MenuBackground.Preview(Nav.App, arena);
            // The tooltip text is null for unlocked arenas and a level hint otherwise, and it is
            // evaluated when shown, so it follows unlocks.
            UiTooltip.Attach(c.Button.transform as RectTransform, () => MenuData.IsArenaUnlocked(arena)
                ? null
                : "Locked arena. Reach player level " + arena.unlockLevel + " (earn XP in any mode) to unlock it.");

            var card = c.Button.transform as RectTransform;
            var theme = arena.theme;

            var pv = UiKit.Rect("Preview", card);
            UiKit.TopLeft(pv, 10f, 10f, w - 20f, 224f);
            // The masked panel clips the ground, sun, minimap and swatches to the rounded preview.
            var mask = UiKit.Panel(pv, Color.white, 10f, "Mask");
            UiFactory.Stretch(mask.rectTransform, 0f, 0f, 0f, 0f);
            var m = mask.gameObject.AddComponent<Mask>();
            m.showMaskGraphic = true;
            mask.gameObject.AddComponent<UiGradient>().Set(theme.sky.horizon, theme.sky.zenith, false);
            var ground = UiKit.Fill(mask.rectTransform, theme.sky.ground, "Ground");
            var gRt = ground.rectTransform;
            // Ground covers the bottom 28% of the preview; the accent line below sits at the same
            // 0.28 anchor, on its top edge.
            gRt.anchorMin = Vector2.zero; gRt.anchorMax = new Vector2(1f, 0.28f);
            gRt.offsetMin = gRt.offsetMax = Vector2.zero;
            ground.gameObject.AddComponent<UiGradient>().Set(
                Color.Lerp(theme.sky.ground, Color.black, 0.4f), Color.Lerp(theme.sky.ground, theme.sky.horizon, 0.35f), false);
            var sun = UiKit.Sprite(mask.rectTransform, UiTheme.Glow, UiTheme.WithAlpha(theme.sky.sunColor, 0.85f), "Sun");
            UiFactory.Place(sun.rectTransform, new Vector2(0.28f, 0.42f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(220f, 220f));
            var sunC = UiKit.Sprite(mask.rectTransform, UiTheme.Disc, Color.Lerp(theme.sky.sunColor, Color.white, 0.5f), "SunCore");
            UiFactory.Place(sunC.rectTransform, new Vector2(0.28f, 0.42f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(26f, 26f));
            var line = UiKit.Fill(mask.rectTransform, UiTheme.WithAlpha(theme.palette.accent, 0.9f), "AccentLine");
            var lr = line.rectTransform;
            lr.anchorMin = new Vector2(0f, 0.28f); lr.anchorMax = new Vector2(1f, 0.28f);
            lr.sizeDelta = new Vector2(0f, 3f);
            BuildMinimap(mask.rectTransform, arena);

            // Five swatches along the bottom-left, 30 apart: x = 16, 46, 76, 106 and 136.
            var colors = new[] { theme.palette.floor, theme.palette.cover, theme.palette.accent, theme.palette.botBody, theme.palette.botHead };
            for (var i = 0; i < colors.Length; i++)
            {
                var sw = UiKit.Panel(mask.rectTransform, colors[i], 5f, "Swatch" + i);
                UiFactory.Place(sw.rectTransform, Vector2.zero, Vector2.zero, new Vector2(16f + i * 30f, 14f), new Vector2(22f, 22f));
                UiKit.Stroke(sw.rectTransform, new Color(1f, 1f, 1f, 0.25f), 5f, "Stroke");
            }

            // The chip keeps the size the factory gave it and is only repositioned to the top-left
            // corner.
            c.SelectedChip = UiKit.Chip(card, "SELECTED", UiTheme.Accent, UiTheme.OnAccent, out _, 13).gameObject;
            var chip = c.SelectedChip.transform as RectTransform;
            UiFactory.Place(chip, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(24f, -24f), chip.sizeDelta);

            var name = UiKit.Text(card, arena.displayName.ToUpperInvariant(), 34, UiFont.Black, UiTheme.Text, TextAnchor.UpperLeft, 3f, "Name");
            UiKit.TopLeft(name.rectTransform, 30f, 254f, w - 60f, 42f);
            UiKit.FitLine(name, 20);
            var desc = UiKit.Paragraph(card, arena.description ?? string.Empty, 18, UiTheme.TextDim, TextAnchor.UpperLeft);
            UiKit.TopLeft(desc.rectTransform, 31f, 302f, w - 62f, 104f);
            UiKit.FitBlock(desc, 14);
            var size = arena.Size;
            var meta = UiKit.Text(card, Mathf.RoundToInt(size.x) + " × " + Mathf.RoundToInt(size.y) + " M   ·   " + arena.layout.blocks.Count + " STRUCTURES",
                13, UiFont.Black, UiTheme.TextMute, TextAnchor.UpperLeft, 20f, "Meta");
            UiKit.TopLeft(meta.rectTransform, 31f, 422f, w - 60f, 18f);
            UiKit.FitLine(meta, 10);
            c.Best = UiKit.Text(card, string.Empty, 15, UiFont.Black, UiTheme.Accent, TextAnchor.UpperLeft, 2f, "Best");
            UiKit.TopLeft(c.Best.rectTransform, 31f, 450f, w - 60f, 24f);
            UiKit.FitLine(c.Best, 10);

            // The lock layer is created last so it draws over all other card content; OnShow
            // toggles it.
            var lockLayer = UiKit.Rect("Locked", card);
            UiFactory.Stretch(lockLayer, 0f, 0f, 0f, 0f);
            var shade = UiKit.Panel(lockLayer, new Color(0.02f, 0.02f, 0.03f, 0.72f), 14f, "Shade");
            UiFactory.Stretch(shade.rectTransform, 0f, 0f, 0f, 0f);
            var lockIcon = UiIcons.Lock(lockLayer, 56f, UiTheme.TextDim);
            UiFactory.Place(lockIcon, new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f), new Vector2(0f, -84f), new Vector2(56f, 56f));
            c.Requirement = UiKit.Text(lockLayer, string.Empty, 15, UiFont.Black, UiTheme.Text, TextAnchor.MiddleCenter, 22f, "Requirement");
            UiFactory.Place(c.Requirement.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f), new Vector2(0f, -140f), new Vector2(w - 40f, 24f));
            UiKit.FitLine(c.Requirement, 11);
            c.LockOverlay = lockLayer.gameObject;

            return c;
        }

        /// <summary>
        /// Draws the layout top-down with x/z scaled so that the longer side is 154; for a 40 × 20
        /// arena, scale = 3.85 and the frame is 170 × 93. It draws nothing without a layout or with
        /// a non-positive size.
        /// </summary>
        private static void BuildMinimap(RectTransform parent, ArenaDefinition arena)
        {
            var layout = arena.layout;
            var size = arena.Size;
            if (layout == null || size.x <= 0f || size.y <= 0f) return;

            var box = 154f;
            var scale = box / Mathf.Max(size.x, size.y);
            var frame = UiKit.Panel(parent, new Color(0.02f, 0.03f, 0.05f, 0.62f), 10f, "Minimap");
            UiFactory.Place(frame.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-MinimapPad, 14f), new Vector2(size.x * scale + 16f, size.y * scale + 16f));
            UiKit.Stroke(frame.rectTransform, new Color(1f, 1f, 1f, 0.18f), 10f, "Stroke");

            var root = frame.rectTransform;
            var p = arena.theme.palette;
            for (var i = 0; i < layout.blocks.Count; i++)
            {
                var b = layout.blocks[i];
                // Accent blocks use the accent color, platforms a lightened platform color, and
                // all other styles a lightened cover color.
                var color = b.style == BlockStyle.Accent ? p.accent
                    : b.style == BlockStyle.Platform ? Color.Lerp(p.platform, Color.white, 0.25f)
                    : Color.Lerp(p.cover, Color.white, 0.15f);
                var img = UiKit.Fill(root, color, "Block" + i);
                var r = img.rectTransform;
                // Each block is placed from the frame's centre at its center x/z times scale, and
                // is at least 2 units on each side so small blocks stay visible.
                r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
                r.sizeDelta = new Vector2(Mathf.Max(2f, b.size.x * scale), Mathf.Max(2f, b.size.z * scale));
                r.anchoredPosition = new Vector2(b.center.x * scale, b.center.z * scale);
            }
            // A small disc marks the player spawn, using the same scale and centre as the blocks.
            var spawn = UiKit.Sprite(root, UiTheme.Disc, UiTheme.Good, "Player");
            var sr = spawn.rectTransform;
            sr.anchorMin = sr.anchorMax = new Vector2(0.5f, 0.5f);
            sr.sizeDelta = new Vector2(8f, 8f);
            sr.anchoredPosition = new Vector2(layout.playerSpawn.x * scale, layout.playerSpawn.z * scale);
        }

        private const float MinimapPad = 14f;
        /// <summary>
        /// Scratch list of arenas that fit the current mode, refilled in every OnShow.
        /// </summary>
        private readonly List<ArenaDefinition> _fit = new List<ArenaDefinition>(8);

        public override void OnHide()
        {
            // Defaults are applied again on hide so that the setup stays complete when another
            // screen reads it.
            Nav.Setup.EnsureDefaults();
        }

        private void Pick(ArenaDefinition arena)
        {
            // Guards against picking a locked arena even though its button is made
            // non-interactable.
            if (!MenuData.IsArenaUnlocked(arena)) return;
            // The id is stored before the preview and the push, so the loadout screen sees the new
            // arena.
            Nav.Setup.ArenaId = arena.id;
            MenuBackground.Preview(Nav.App, arena);
            Nav.Push(Nav.Loadout);
        }
    }
}
