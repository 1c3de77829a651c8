/*
 * Builds and drives a weapon selection screen: a grid of handgun tiles on the left and a detail
 * panel on the right with stat bars, a finish stepper and an equip button. OnShow makes sure the
 * loadout has defaults, rebuilds the tiles if the handgun count changed, then refreshes tile
 * badges and the detail panel for the current selection. Clicking or focusing a tile calls
 * ShowDetail, which sets the bar targets that Update eases toward every frame. Equipping and
 * stepping finishes write to the loadout or achievement service, then refresh the same views so
 * badges, labels and preview stay in step.
 */
using System.Collections.Generic;
using HeadPoper.Achievements;
using HeadPoper.Progression;
using HeadPoper.Weapons;
using HeadPoper.Weapons.Viewmodels;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    // The armory. Weapons come from MenuData.Handguns(), rendered via
    // GunPreviewView. The stats panel lerps between loadouts, a lock overlay
    // marks locked guns, and the finishes stepper cycles the owned finishes.
    public sealed class ArmoryScreen : MenuScreen
    {
        /// <summary>
        /// Row labels, indexed 0 to 5 in the same order that ShowDetail passes stats to SetBar, so
        /// label, bar and value stay paired by index.
        /// </summary>
        private static readonly string[] StatNames =
        {
            "HEAD DAMAGE", "BODY DAMAGE", "FIRE RATE",
            "MAGAZINE", "MOBILITY", "ACCURACY"
        };

        /// <summary>
        /// One grid card, keeping the widgets RefreshTiles updates: the lock icon and EQUIPPED chip
        /// are toggled, the name is recolored and the preview is redrawn.
        /// </summary>
        private sealed class Tile
        {
            public WeaponDefinition Def;
            public Button Button;
            public UiButtonFx Fx;
            public GameObject Lock;
            public GameObject Equipped;
            public Text Name;
            public GunPreviewView Preview;
        }

        private RectTransform _grid;
        private RectTransform _detail;
        private RectTransform _iconSlot;
        private GunPreviewView _preview;
        private Text _dName;
        private Text _dType;
        private Text _dBlurb;
        private Text _dSlot;
        private RectTransform _adsGhost;
        private Text _dStatus;
        private Button _equip;
        private Text _equipLabel;
        /// <summary>
        /// Weapon shown in the detail panel; EquipSelected, StepFinish and the tile highlight all
        /// act on it, and ShowDetail is the only place it changes apart from OnShow's first-tile
        /// fallback.
        /// </summary>
        private WeaponDefinition _selected;
        private UiStepper _finish;
        private Text _finishInfo;
        private Image _finishSwatch;
        private readonly List<Tile> _tiles = new List<Tile>(8);
        private readonly RectTransform[] _barFill = new RectTransform[6];
        private readonly Text[] _barValue = new Text[6];
        private readonly Text[] _barLabel = new Text[6];
        /// <summary>
        /// Target fill per bar, clamped to 0..1 by SetBar; _barValueNow holds the displayed fill
        /// that Update moves toward it.
        /// </summary>
        private readonly float[] _barTarget = new float[6];
        private readonly float[] _barValueNow = new float[6];
        /// <summary>
        /// Starts at -1 so the first OnShow always builds, even when the handgun list is empty (0
        /// differs from -1).
        /// </summary>
        private int _builtCount = -1;
        /// <summary>
        /// Finishes the achievement service reports as owned for the selected weapon; RefreshFinish
        /// rebuilds it, and StepFinish and FinishTip read it.
        /// </summary>
        private readonly List<WeaponFinish> _ownedFinishes = new List<WeaponFinish>();

        public override Selectable DefaultSelection
        {
            get
            {
                // Prefers the tile of the selected weapon so reopening the screen puts focus back
                // where it was; otherwise the first tile, or null when the grid is empty.
                for (int i = 0; i < _tiles.Count; i++)
                    if (_tiles[i].Def == _selected) return _tiles[i].Button;
                return _tiles.Count > 0 ? _tiles[0].Button : null;
            }
        }

        protected override void Build()
        {
            BuildHeader("Armory", "Five handguns, one rule: hit the head. Level up to unlock them, then set your loadout.");
            _grid = UiKit.Rect("Grid", Root);
            UiKit.TopLeft(_grid, 96f, 262f, 1000f, 660f);
            BuildDetail();
        }

        private void BuildDetail()
        {
            Image panel = UiKit.Panel(Root, UiTheme.Panel, 16f, "Detail");
            UiFactory.Place(panel.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-96f, -262f), new Vector2(704f, 660f));
            UiKit.Stroke(panel.rectTransform, UiTheme.Stroke, 16f, "Stroke");
            _detail = panel.rectTransform;
            RectTransform d = _detail;

            Image stage = UiKit.Panel(d, new Color(1f, 1f, 1f, 0.03f), 12f, "Stage");
            UiKit.TopLeft(stage.rectTransform, 16f, 16f, 672f, 220f);
            Image glow = UiKit.Sprite(stage.rectTransform, UiTheme.Glow,
                UiTheme.WithAlpha(UiTheme.Accent, 0.16f), "Glow");
            UiFactory.Place(glow.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(620f, 300f));
            _iconSlot = UiKit.Rect("Icon", stage.rectTransform);
            UiFactory.Place(_iconSlot, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -10f), new Vector2(520f, 190f));
            _preview = GunPreviewView.Create(_iconSlot, new Vector2(520f, 190f), true, "GunPreview");
            UiFactory.Stretch(_preview.Rect, 0f, 0f, 0f, 0f);

            // The stepper calls StepFinish with the direction of the arrow pressed.
            _finish = new UiStepper(stage.rectTransform, 270f, StepFinish, "Finish");
            UiFactory.Place(_finish.Root, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-14f, -12f), new Vector2(270f, 40f));
            _finishSwatch = UiKit.Panel(stage.rectTransform, Color.white, 4f, "FinishSwatch");
            UiFactory.Place(_finishSwatch.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-292f, -24f), new Vector2(16f, 16f));
            UiTooltip.Attach(_finishSwatch.rectTransform, FinishTip);
            _finishInfo = UiKit.Text(stage.rectTransform, string.Empty, 11, UiFont.Black, UiTheme.TextMute,
                TextAnchor.UpperRight, 18f, "FinishInfo");
            UiFactory.Place(_finishInfo.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-16f, -56f), new Vector2(300f, 16f));
            UiKit.FitLine(_finishInfo, 8);

            _dSlot = UiKit.Text(stage.rectTransform, string.Empty, 12, UiFont.Black, UiTheme.TextMute,
                TextAnchor.UpperLeft, 22f, "Slot");
            UiKit.TopLeft(_dSlot.rectTransform, 20f, 18f, 300f, 16f);
            UiKit.FitLine(_dSlot, 9);

            _dName = UiKit.Text(d, string.Empty, 44, UiFont.Black, UiTheme.Text, TextAnchor.UpperLeft, 3f, "Name");
            UiKit.TopLeft(_dName.rectTransform, 36f, 252f, 640f, 52f);
            UiKit.FitLine(_dName, 24);
            _dType = UiKit.Text(d, string.Empty, 14, UiFont.Black, UiTheme.Accent, TextAnchor.UpperLeft, 24f, "Type");
            UiKit.TopLeft(_dType.rectTransform, 38f, 304f, 640f, 18f);
            UiKit.FitLine(_dType, 10);
            _dBlurb = UiKit.Text(d, string.Empty, 17, UiFont.Regular, UiTheme.TextDim, TextAnchor.UpperLeft,
                0f, "Blurb");
            UiKit.TopLeft(_dBlurb.rectTransform, 38f, 330f, 640f, 40f);
            UiKit.FitBlock(_dBlurb, 12);

            // Rows sit 30 units apart from y = 376, so row 5 lands at y = 526; the value text uses
            // the same y from the top-right corner.
            for (int i = 0; i < 6; i++)
            {
                float y = 376f + i * 30f;
                Text label = UiKit.Text(d, StatNames[i], 12, UiFont.Black, UiTheme.TextDim,
                    TextAnchor.MiddleLeft, 18f, "Stat" + i);
                UiKit.TopLeft(label.rectTransform, 38f, y, 170f, 20f);
                _barFill[i] = UiKit.Bar(d, new Vector2(330f, 8f), UiTheme.Accent, UiTheme.Track, "Bar" + i);
                // UiKit.Bar returns the fill, so its parent (the track) is the rect that gets
                // positioned.
                UiKit.TopLeft(_barFill[i].parent.GetComponent<RectTransform>(), 210f, y + 6f, 330f, 8f);
                _barValue[i] = UiKit.Text(d, string.Empty, 15, UiFont.Black, UiTheme.Text,
                    TextAnchor.MiddleRight, 4f, "StatValue" + i);
                UiFactory.Place(_barValue[i].rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                    new Vector2(-36f, -y), new Vector2(120f, 20f));
                UiKit.FitLine(_barValue[i], 10);
                _barLabel[i] = label;
                // Copy of the loop index for the closure below: a lambda capturing i directly
                // would see the shared loop variable's final value of 6 for every row.
                int stat = i;
                RectTransform row = UiKit.Rect("StatHit" + i, d);
                UiKit.TopLeft(row, 30f, y - 2f, 520f, 30f);
                UiTooltip.Attach(row, () => UiTips.WeaponStat(stat, _barValue[stat].text));
                // Moved to the end of the sibling list so this invisible hit area is drawn last
                // and catches the pointer for the tooltip over the label, bar and value.
                row.SetAsLastSibling();
            }
            // Second fill inside the accuracy bar's track showing aim-down-sights accuracy; it is
            // anchored to the left edge with zero offsets and made the first sibling so it renders
            // behind the main fill.
            Image adsFill = UiKit.Panel(_barFill[5].parent, UiTheme.WithAlpha(UiTheme.Accent, 0.32f), 4f,
                "AdsFill");
            _adsGhost = adsFill.rectTransform;
            _adsGhost.anchorMin = Vector2.zero;
            _adsGhost.anchorMax = new Vector2(0f, 1f);
            _adsGhost.offsetMin = _adsGhost.offsetMax = Vector2.zero;
            _adsGhost.SetAsFirstSibling();

            _dStatus = UiKit.Text(d, string.Empty, 14, UiFont.Black, UiTheme.TextDim, TextAnchor.MiddleLeft,
                16f, "Status");
            _dStatus.horizontalOverflow = HorizontalWrapMode.Wrap;
            UiFactory.Place(_dStatus.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(38f, 44f), new Vector2(330f, 52f));
            UiKit.FitBlock(_dStatus, 10);

            _equip = UiKit.Button(d, "EQUIP", ButtonStyle.Primary, new Vector2(290f, 60f), EquipSelected, 19,
                "Equip");
            UiFactory.Place(_equip.transform as RectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-32f, 40f), new Vector2(290f, 60f));
            _equipLabel = _equip.GetComponent<UiButtonFx>().label;

            Stagger(d, new Vector2(40f, 0f), 1f);
        }

        public override void OnShow()
        {
            // Defaults must exist before the tiles and detail read slots through Nav.Setup.Get.
            Nav.Setup.EnsureDefaults();
            List<WeaponDefinition> all = MenuData.Handguns();
            // Rebuilding is triggered only by a change in how many handguns there are; otherwise
            // the existing tiles are kept and just refreshed.
            if (all.Count != _builtCount) Rebuild(all);
            if (_selected == null && _tiles.Count > 0) _selected = _tiles[0].Def;
            RefreshTiles();
            // Instant so the bars snap to the selected weapon's values instead of animating from
            // whatever was shown before.
            ShowDetail(_selected, true);
        }

        private void Rebuild(List<WeaponDefinition> all)
        {
            _builtCount = all.Count;
            // Each tile's hierarchy hangs under its button, so destroying the button removes the
            // whole card.
            for (int i = 0; i < _tiles.Count; i++)
                Object.Destroy(_tiles[i].Button.gameObject);
            _tiles.Clear();
            // Stagger registrations for the old tiles are cleared, so the detail panel is
            // registered again at the end of this method.
            ClearStagger();
            for (int i = 0; i < all.Count; i++)
            {
                const float w = 320f, h = 196f;
                Tile tile = BuildTile(all[i], w, h);
                // Three columns with 20-unit gaps: tile 4 goes to column 1 (x = 340) and row 1 (y
                // = 216).
                UiKit.TopLeft(tile.Button.transform as RectTransform,
                    (i % 3) * (w + 20f), (i / 3) * (h + 20f), w, h);
                Stagger(tile.Button.transform as RectTransform, new Vector2(0f, -30f), 1f);
                _tiles.Add(tile);
            }
            Stagger(_detail, new Vector2(40f, 0f), 1f);
        }

        private Tile BuildTile(WeaponDefinition def, float w, float h)
        {
            Tile tile = new Tile { Def = def };
            tile.Button = UiKit.Card(_grid, new Vector2(w, h), () => ShowDetail(def, false), out tile.Fx,
                "Tile_" + def.id);
            // Focus from keyboard or controller navigation updates the detail panel the same way a
            // click does.
            tile.Fx.onFocus = () => ShowDetail(def, false);
            UiTooltip.Attach(tile.Button.transform as RectTransform, () => MenuData.WeaponRequirement(def));
            tile.Fx.clickSound = UiSound.Tab;
            RectTransform root = tile.Button.transform as RectTransform;
            tile.Preview = GunPreviewView.Create(root, new Vector2(w - 60f, 100f), false, "Render");
            UiKit.TopCenter(tile.Preview.Rect, 0f, 18f, w - 60f, 100f);
            tile.Name = UiKit.Text(root, def.displayName.ToUpperInvariant(), 24, UiFont.Black, UiTheme.Text,
                TextAnchor.UpperLeft, 3f, "Name");
            UiKit.TopLeft(tile.Name.rectTransform, 22f, 132f, w - 44f, 30f);
            UiKit.FitLine(tile.Name, 14);
            Text type = UiKit.Text(root, MenuData.WeaponType(def), 12, UiFont.Black, UiTheme.Accent,
                TextAnchor.UpperLeft, 18f, "Type");
            UiKit.TopLeft(type.rectTransform, 23f, 164f, w - 44f, 16f);
            UiKit.FitLine(type, 9);
            RectTransform lk = UiIcons.Lock(root, 24f, UiTheme.TextDim);
            UiFactory.Place(lk, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-16f, -16f), new Vector2(24f, 24f));
            tile.Lock = lk.gameObject;
            Image chip = UiKit.Chip(root, "EQUIPPED", UiTheme.Accent, UiTheme.OnAccent, out _, 11);
            UiFactory.Place(chip.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-14f, -14f), chip.rectTransform.sizeDelta);
            tile.Equipped = chip.gameObject;
            return tile;
        }

        private void RefreshTiles()
        {
            for (int i = 0; i < _tiles.Count; i++)
            {
                Tile tile = _tiles[i];
                bool unlocked = MenuData.IsWeaponUnlocked(tile.Def.id);
                // A weapon only counts as equipped when it is unlocked and its id is what the
                // loadout holds for its slot.
                bool equipped = unlocked && Nav.Setup.Get(tile.Def.slot) == tile.Def.id;
                tile.Lock.SetActive(!unlocked);
                tile.Equipped.SetActive(equipped);
                tile.Name.color = unlocked ? UiTheme.Text : UiTheme.TextMute;
                // The preview gets the weapon's equipped finish id, or null when none is set, plus
                // a flag to draw it as locked.
                tile.Preview.Set(tile.Def.id,
                    WeaponFinishes.EquippedFor(tile.Def.id)?.Id, !unlocked);
                tile.Fx.Active = tile.Def == _selected;
            }
        }

        private void ShowDetail(WeaponDefinition def, bool instant)
        {
            if (def == null) return;
            _selected = def;
            // Highlight follows the selection on every call, whether it came from a click, focus
            // or OnShow.
            for (int i = 0; i < _tiles.Count; i++) _tiles[i].Fx.Active = _tiles[i].Def == def;

            bool unlocked = MenuData.IsWeaponUnlocked(def.id);
            RefreshFinish(def, unlocked);
            // Falls back to level 1 when no progression service is present.
            _dSlot.text = "HANDGUN  ·  LEVEL " + (ProgressionService.Current != null
                ? ProgressionService.Current.WeaponUnlockLevel(def.id) : 1);
            _dName.text = def.displayName.ToUpperInvariant();
            _dType.text = MenuData.WeaponType(def);
            _dBlurb.text = MenuData.WeaponBlurb(def);

            WeaponStats s = MenuData.Stats(def);
            SetBar(0, s.Head, s.HeadText);
            SetBar(1, s.Body, s.BodyText);
            SetBar(2, s.FireRate, s.FireRateText);
            SetBar(3, s.Mag, s.MagText);
            SetBar(4, s.Mobility, s.MobilityText);
            SetBar(5, s.Accuracy, s.AccuracyText);
            _barLabel[5].text = s.HasAds ? "ACCURACY HIP/ADS" : "ACCURACY";
            UiKit.SetFill(_adsGhost, s.HasAds ? s.AdsAccuracy : 0f);
            // Without the snap, Update eases _barValueNow toward the new targets over the next
            // frames.
            if (instant)
            {
                for (int i = 0; i < 6; i++) _barValueNow[i] = _barTarget[i];
                ApplyBars();
            }

            bool equipped = unlocked && Nav.Setup.Get(def.slot) == def.id;
            string slotWord = "HANDGUN";
            if (!unlocked)
            {
                _dStatus.text = MenuData.WeaponRequirement(def);
                // For a locked weapon, an empty slot for its type is also reported under the
                // requirement text.
                if (string.IsNullOrEmpty(Nav.Setup.Get(def.slot))) _dStatus.text += "\n" + slotWord + " SLOT " + MenuData.EmptySlotText(def.slot);
                _dStatus.color = UiTheme.TextDim;
                _equipLabel.text = "LOCKED";
            }
            else
            {
                _dStatus.text = equipped ? "EQUIPPED AS " + slotWord : "UNLOCKED";
                _dStatus.color = equipped ? UiTheme.Accent : UiTheme.Good;
                _equipLabel.text = equipped ? "EQUIPPED" : "EQUIP AS " + slotWord;
            }
            // Disabled both for locked weapons and for the weapon already in its slot, so
            // equipping twice cannot happen from this button.
            _equip.interactable = unlocked && !equipped;
        }

        // ------------------------------------------------------------ Finishes

        // Finishes are earned by completing the matching achievement. The
        // armory only selects among owned ones.
        private string FinishTip()
        {
            return _ownedFinishes.Count + " finishes owned. Finishes are rewards for achievements: open "
                + "ACHIEVEMENTS and look for the swatch on each card to see which finish it unlocks. "
                + "Locked finishes cannot be equipped.";
        }

        private void RefreshFinish(WeaponDefinition def, bool unlocked)
        {
            // Rebuilt on each call because ShowDetail can switch weapons; with no achievement
            // service the list stays empty and the stepper is disabled.
            _ownedFinishes.Clear();
            AchievementService a = AchievementService.Current;
            List<WeaponFinish> all = AchievementService.FinishesFor(def.id);
            if (a != null)
                for (int i = 0; i < all.Count; i++)
                    if (a.Owns(RewardKind.WeaponFinish, all[i].Id))
                        _ownedFinishes.Add(all[i]);
            WeaponFinish f = WeaponFinishes.EquippedFor(def.id);
            // The label and swatch show the equipped finish even while the weapon is locked; only
            // the arrows depend on the unlock state and on owning at least one finish.
            _finish.Value.text = f != null ? f.Name.ToUpperInvariant() : "FACTORY FINISH";
            _finishSwatch.color = f != null ? f.Swatch : UiTheme.TextMute;
            bool enabled = unlocked && _ownedFinishes.Count > 0;
            _finish.Prev.interactable = enabled;
            _finish.Next.interactable = enabled;
            // For example, no owned finishes out of 3 reads "0 / 3 FINISHES OWNED  ·  EARN
            // ACHIEVEMENTS".
            _finishInfo.text = _ownedFinishes.Count + " / " + all.Count + " FINISHES OWNED"
                + (_ownedFinishes.Count == 0 ? "  ·  EARN ACHIEVEMENTS" : string.Empty);
            _preview.Set(def.id, f != null ? f.Id : null, !unlocked);
        }

        private void StepFinish(int dir)
        {
            WeaponDefinition def = _selected;
            AchievementService a = AchievementService.Current;
            if (def == null || a == null || _ownedFinishes.Count == 0 || !MenuData.IsWeaponUnlocked(def.id))
                return;
            // Positions cycle as factory at 0, then owned finishes at 1..n, so the current finish
            // maps to position from + 1; a current id not in the owned list (factory or otherwise)
            // gives from = -1, which is position 0.
            string cur = a.EquippedFinishId(def.id);
            int from = -1;
            for (int i = 0; i < _ownedFinishes.Count; i++)
                if (_ownedFinishes[i].Id == cur) from = i;
            // One extra slot for the factory finish.
            int count = _ownedFinishes.Count + 1;
            int next = (from + 1 + dir) % count;
            // The second modulo folds negative results back into range: with 2 owned and the
            // factory current, dir = -1 gives (0 - 1) % 3 = -1, normalized to 2, so idx = 1 picks
            // the last owned finish; from that finish dir = +1 gives (2 + 1) % 3 = 0, back to
            // factory.
            next = ((next % count) + count) % count;
            int idx = next - 1;
            a.SetFinish(def.id, idx < 0 ? "factory" : _ownedFinishes[idx].Id);
            // Updates the stepper label, swatch, count text and the large preview; the grid tiles
            // keep their old finish until the next RefreshTiles.
            RefreshFinish(def, true);
        }

        private void SetBar(int i, float value, string text)
        {
            // Only the target changes here; the displayed fill moves in Update or snaps in
            // ShowDetail when instant.
            _barTarget[i] = Mathf.Clamp01(value);
            _barValue[i].text = text;
        }

        private void Update()
        {
            bool dirty = false;
            for (int i = 0; i < 6; i++)
            {
                // Exponential smoothing that does not depend on frame rate, with a 0.08 s time
                // constant: at 60 fps the step is about 1 - e^-0.21 ≈ 19% of the remaining gap.
                // Unscaled time keeps bars moving while the game is paused.
                float next = Mathf.Lerp(_barValueNow[i], _barTarget[i],
                    1f - Mathf.Exp(-Time.unscaledDeltaTime / 0.08f));
                // Snapping once within 0.001 lets the bars settle exactly, and after that frame
                // dirty stays false so ApplyBars is skipped.
                if (Mathf.Abs(next - _barTarget[i]) < 0.001f) next = _barTarget[i];
                else dirty = true;
                _barValueNow[i] = next;
            }
            if (dirty) ApplyBars();
        }

        private void ApplyBars()
        {
            for (int i = 0; i < 6; i++)
                UiKit.SetFill(_barFill[i], _barValueNow[i]);
        }

        private void EquipSelected()
        {
            WeaponDefinition def = _selected;
            if (def == null || !MenuData.IsWeaponUnlocked(def.id)) return;
            // Updates the menu's loadout first, then mirrors it to the progression service when
            // one exists; TrySetLoadout's result is ignored.
            Nav.Setup.Set(def);
            ProgressionService.Current?.TrySetLoadout(def.slot, def.id);
            UiAudio.Play(UiSound.Unlock, 0.5f, 1.4f);
            RefreshTiles();
            // Tiles refresh before the detail so the EQUIPPED chip, status text and disabled equip
            // button all reflect the new loadout in the same frame.
            ShowDetail(def, false);
        }
    }
}
