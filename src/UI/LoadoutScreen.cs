/*
 * Shows the handgun loadout: a grid of weapon cards, a detail panel for the gun under focus, and a
 * summary of the session the Start button will launch. Build creates the fixed panels once, while
 * the cards come from Rebuild, which OnShow runs only when the number of handguns has changed;
 * OnShow then calls Refresh to sync every card, the detail panel and the summary with the play
 * setup. A click on an unlocked card goes through Pick, which writes the play setup and
 * progression and then refreshes. Focus on a card and the finish stepper both lead to ShowDetail.
 * ShowDetail refills _ownedFinishes, and StepFinish cycles through that list.
 */
using System.Collections.Generic;
using HeadPoper.Achievements;
using HeadPoper.Core.Arena;
using HeadPoper.Progression;
using HeadPoper.Weapons;
using HeadPoper.Weapons.Viewmodels;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// The weapon loadout.
    ///
    /// Lists the handguns as cards. A picked handgun is stored in the play
    /// setup and the player's progression, and the gun under focus is shown
    /// in first person with its stats and equipped finish.
    /// </summary>
    public sealed class LoadoutScreen : MenuScreen
    {
        /// <summary>
        /// Finishes of the detail gun that the player owns, in the order FinishesFor returns them;
        /// RefreshFinish rebuilds the list on every ShowDetail and StepFinish cycles through it.
        /// </summary>
        private readonly List<WeaponFinish> _ownedFinishes = new List<WeaponFinish>();
        /// <summary>
        /// Gun shown in the detail panel; ShowDetail and Pick set it, and OnShow clears it so
        /// Refresh falls back to the equipped handgun.
        /// </summary>
        private WeaponDefinition _detailDef;
        private GunPreviewView _detailPreview;
        private UiStepper _finishStep;
        /// <summary>
        /// The three meter arrays follow StatNames order; index 5 is accuracy, whose track also
        /// holds the ADS fill.
        /// </summary>
        private readonly RectTransform[] _barFill = new RectTransform[StatNames.Length];
        private readonly Text[] _barValue = new Text[StatNames.Length];
        private readonly Text[] _barLabel = new Text[StatNames.Length];
        private Text _dName, _dType, _dFinish, _dState;
        /// <summary>
        /// Translucent fill inside the accuracy track that shows ADS accuracy behind the hip value.
        /// </summary>
        private RectTransform _adsGhost;
        private readonly List<Card> _cards = new List<Card>(8);
        private RectTransform _grid;
        private StepIndicator _steps;
        private Button _start;

        // Read-only session summary.
        private Text _summaryMode, _summaryArena, _summaryPrimary, _summarySecondary;
        private Text _primaryNote, _secondaryNote, _summaryBest;
        /// <summary>
        /// Indexed by (int)slot in RefreshSlot; Rebuild only stores index 1, and RefreshSlot skips
        /// a null entry.
        /// </summary>
        private readonly Text[] _slotLabels = new Text[2];
        private RectTransform _primaryIconSlot, _secondaryIconSlot;
        private RectTransform _primaryIcon, _secondaryIcon;
        /// <summary>
        /// Ids the current summary icons were built for, so RefreshSlot can keep an icon whose gun
        /// has not changed.
        /// </summary>
        private string _iconPrimaryId, _iconSecondaryId;
        /// <summary>
        /// Starts at -1 so the first OnShow always builds the cards, since a list count is never
        /// negative.
        /// </summary>
        private int _builtCount = -1;

        /// <summary>
        /// The order here must match the values and texts arrays in ShowDetail, and its length
        /// sizes the three meter arrays.
        /// </summary>
        private static readonly string[] StatNames = { "HEAD DAMAGE", "BODY DAMAGE", "FIRE RATE", "MAGAZINE", "MOBILITY", "ACCURACY" };

        public override Selectable DefaultSelection => _start;

        /// <summary>
        /// The summary panel is built before the detail panel, which creates _start. The cards are
        /// not made here; OnShow builds them through Rebuild.
        /// </summary>
        protected override void Build()
        {
            BuildHeader("Loadout", "Pick your handgun. It is always yours; any gun you pick up in a match is one magazine.");
            _steps = StepIndicator.Create(Root, 2);
            _grid = UiKit.Rect("Grid", Root);
            // The grid's top edge is at 262; one section (34 for the label plus a 212 card) ends
            // 246 below it, above the detail panel at 532.
            UiKit.TopLeft(_grid, 96f, 262f, 1240f, 700f);

            BuildSummary();
            BuildDetail();
        }

        /// <summary>First-person look at the selected gun, under the grid.</summary>
        private void BuildDetail()
        {
            Image panel = UiKit.Panel(Root, UiTheme.Panel, 16f, "GunDetail");
            RectTransform p = panel.rectTransform;
            UiKit.TopLeft(p, 96f, 532f, 1240f, 390f);
            UiKit.Stroke(p, UiTheme.Stroke, 16f, "Stroke");

            // A dark well behind the render area, so the gun reads as a
            // presented object instead of floating in the panel.
            Image stage = UiKit.Panel(p, new Color(1f, 1f, 1f, 0.03f), 12f, "Stage");
            UiKit.TopLeft(stage.rectTransform, 16f, 16f, 520f, 358f);

            // A soft accent glow pools behind the gun.
            Image glow = UiKit.Sprite(stage.rectTransform, UiTheme.Glow, UiTheme.WithAlpha(UiTheme.Accent, 0.16f), "Glow");
            UiFactory.Place(glow.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(520f, 300f));

            // Inset 20 from the 520-wide stage and nudged 6 up inside it.
            _detailPreview = GunPreviewView.Create(stage.rectTransform, new Vector2(480f, 250f), true, "DetailPreview");
            UiFactory.Place(_detailPreview.Rect, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 6f), new Vector2(480f, 250f));

            // The right column carries the identity and state.
            _dName = UiKit.Text(p, string.Empty, 36, UiFont.Black, UiTheme.Text, TextAnchor.UpperLeft, 3f, "Name");
            UiKit.TopLeft(_dName.rectTransform, 570f, 26f, 380f, 44f);
            UiKit.FitLine(_dName, 20);

            _dType = UiKit.Text(p, string.Empty, 13, UiFont.Black, UiTheme.Accent, TextAnchor.UpperLeft, 22f, "Type");
            UiKit.TopLeft(_dType.rectTransform, 572f, 72f, 380f, 18f);
            UiKit.FitLine(_dType, 9);
            // The stepper's arrows call StepFinish with a direction.
            _finishStep = new UiStepper(p, 250f, StepFinish, "Finish");
            UiKit.TopLeft(_finishStep.Root, 960f, 22f, 250f, 36f);
            _dFinish = UiKit.Text(p, string.Empty, 11, UiFont.Black, UiTheme.TextMute, TextAnchor.UpperRight, 18f, "FinishInfo");
            UiKit.TopLeft(_dFinish.rectTransform, 960f, 62f, 250f, 14f);
            UiKit.FitLine(_dFinish, 8);
            _dState = UiKit.Text(p, string.Empty, 12, UiFont.Black, UiTheme.TextMute, TextAnchor.UpperRight, 18f, "State");
            UiKit.TopLeft(_dState.rectTransform, 960f, 80f, 250f, 16f);
            UiKit.FitLine(_dState, 9);

            // Stat meters: two columns of three.
            for (int i = 0; i < StatNames.Length; i++)
            {
                // Two columns, three rows: for i = 3, x = 572 + 330 = 902 and y = 116 + 84 = 200.
                float x = 572f + (i % 2) * 330f;
                float y = 116f + (i / 2) * 84f;
                _barLabel[i] = UiKit.Text(p, StatNames[i], 12, UiFont.Black, UiTheme.TextDim, TextAnchor.MiddleLeft,
                    18f, "Stat" + i.ToString());
                UiKit.TopLeft(_barLabel[i].rectTransform, x, y, 190f, 20f);
                UiKit.FitLine(_barLabel[i], 9);
                _barValue[i] = UiKit.Text(p, string.Empty, 15, UiFont.Black, UiTheme.Text, TextAnchor.MiddleRight,
                    4f, "StatValue" + i.ToString());
                UiKit.TopLeft(_barValue[i].rectTransform, x + 190f, y, 120f, 20f);
                UiKit.FitLine(_barValue[i], 10);
                _barFill[i] = UiKit.Bar(p, new Vector2(310f, 8f), UiTheme.Accent, UiTheme.Track, "Bar" + i.ToString());
                // UiKit.Bar returns the fill; its parent is the track, so the track is what gets
                // positioned.
                UiKit.TopLeft(_barFill[i].parent as RectTransform, x, y + 28f, 310f, 8f);
                // A for loop shares one i across iterations, so each tooltip lambda needs its own
                // copy of the index.
                int statIndex = i;
                // An invisible area covering the label, the value and the bar, so the tooltip
                // answers anywhere on the stat row.
                RectTransform statHit = UiKit.Rect("StatHit" + i, p);
                UiKit.TopLeft(statHit, x, y - 2f, 310f, 42f);
                // The value text is read when the tooltip opens, so it matches whichever gun is
                // shown at that moment.
                UiTooltip.Attach(statHit, () => UiTips.WeaponStat(statIndex, _barValue[statIndex].text));
            }
            // Parented to the accuracy track, anchored to its left edge and sized by SetFill in
            // ShowDetail; being first sibling draws it behind the main fill.
            Image adsMark = UiKit.Panel(_barFill[5].parent as RectTransform, UiTheme.WithAlpha(UiTheme.Accent, 0.32f), 4f, "AdsFill");
            _adsGhost = adsMark.rectTransform;
            _adsGhost.anchorMin = Vector2.zero;
            _adsGhost.anchorMax = new Vector2(0f, 1f);
            _adsGhost.offsetMin = _adsGhost.offsetMax = Vector2.zero;
            _adsGhost.SetAsFirstSibling();
        }

        /// <summary>
        /// Counts and labels the finishes of the detail gun and enables the stepper only when it
        /// can actually change anything.
        /// </summary>
        private void RefreshFinish(WeaponDefinition def, bool unlocked, WeaponFinish current)
        {
            _ownedFinishes.Clear();
            AchievementService achievements = AchievementService.Current;
            // Without an achievement service, no finish counts as owned, so the stepper stays
            // disabled.
            List<WeaponFinish> finishes = AchievementService.FinishesFor(def.id);
            if (achievements != null)
            {
                for (int i = 0; i < finishes.Count; i++)
                {
                    if (achievements.Owns(RewardKind.WeaponFinish, finishes[i].Id))
                    {
                        _ownedFinishes.Add(finishes[i]);
                    }
                }
            }

            _finishStep.Value.text = current != null ? current.Name.ToUpperInvariant() : "FACTORY FINISH";
            // Stepping needs an unlocked gun and at least one owned finish; the factory finish
            // alone gives nothing to cycle.
            bool hasFinish = unlocked && _ownedFinishes.Count > 0;
            // One hover target for the whole finish line: the finishes are
            // achievement rewards, and the row says so.
            UiTooltip.Attach(_dFinish.rectTransform,
                "Finishes are rewards for achievements: open ACHIEVEMENTS and look for the swatch on each card to see which finish it unlocks.");
            _finishStep.Prev.interactable = hasFinish;
            _finishStep.Next.interactable = hasFinish;
            // With 2 of 5 owned this reads "2 / 5 FINISHES OWNED"; with none owned it adds the
            // earn hint.
            _dFinish.text = _ownedFinishes.Count + " / " + finishes.Count + " FINISHES OWNED" +
                            (_ownedFinishes.Count == 0 ? "  ·  EARN ACHIEVEMENTS" : string.Empty);
        }

        /// <summary>
        /// Moves the equipped finish one step through the cycle factory, owned[0], …, owned[n-1],
        /// wrapping at both ends.
        /// </summary>
        private void StepFinish(int dir)
        {
            WeaponDefinition def = _detailDef;
            AchievementService achievements = AchievementService.Current;
            // The same conditions that disable the stepper arrows in RefreshFinish, checked again
            // because the call can still arrive.
            if (def == null || achievements == null || _ownedFinishes.Count == 0 || !MenuData.IsWeaponUnlocked(def.id))
            {
                return;
            }

            string equipped = achievements.EquippedFinishId(def.id);
            // Stays -1 when the factory finish is equipped or the equipped finish is not in the
            // owned list; with no break, the last match wins.
            int index = -1;
            for (int i = 0; i < _ownedFinishes.Count; i++)
            {
                if (_ownedFinishes[i].Id == equipped)
                {
                    index = i;
                }
            }
            // Position 0 of the cycle is factory and owned[k] is k + 1. With two owned (cycle 3):
            // from factory, +1 gives next 0 and -1 gives next 1; from index 1, +1 gives -1, which
            // is factory. The second % keeps a negative C# remainder in range.
            int cycle = _ownedFinishes.Count + 1;
            int next = (((index + 1 + dir) % cycle) + cycle) % cycle - 1;
            achievements.SetFinish(def.id, next < 0 ? "factory" : _ownedFinishes[next].Id);

            // Every card shows the equipped finish, so re-skin the matching ones.
            for (int i = 0; i < _cards.Count; i++)
            {
                // Cards are matched by reference to the same definition object, not by id.
                if (ReferenceEquals(_cards[i].Def, def))
                {
                    _cards[i].Preview.Set(def.id, WeaponFinishes.EquippedFor(def.id)?.Id, false);
                }
            }
            // Redraws the detail preview and reruns RefreshFinish, so the finish label and counts
            // reflect the new choice.
            ShowDetail(def);
        }

        /// <summary>Populates the spec column and the live first-person look.</summary>
        private void ShowDetail(WeaponDefinition def)
        {
            if (def == null)
            {
                return;
            }
            _detailDef = def;
            bool unlocked = MenuData.IsWeaponUnlocked(def.id);
            WeaponFinish finish = WeaponFinishes.EquippedFor(def.id);
            // Locked guns get the same flag the cards get in Refresh.
            _detailPreview.Set(def.id, finish != null ? finish.Id : null, !unlocked);

            _dName.text = def.displayName.ToUpperInvariant();
            _dType.text = MenuData.WeaponType(def);
            RefreshFinish(def, unlocked, finish);
            // A locked gun shows its requirement; an unlocked one is EQUIPPED only if the play
            // setup holds its id in its slot.
            _dState.text = !unlocked ? ShortRequirement(def)
                : Nav.Setup.Get(def.slot) == def.id ? "EQUIPPED" : "CLICK TO EQUIP";

            WeaponStats stats = MenuData.Stats(def);
            float[] values = { stats.Head, stats.Body, stats.FireRate, stats.Mag, stats.Mobility, stats.Accuracy };
            string[] texts = { stats.HeadText, stats.BodyText, stats.FireRateText, stats.MagText, stats.MobilityText, stats.AccuracyText };
            for (int i = 0; i < StatNames.Length; i++)
            {
                UiKit.SetFill(_barFill[i], values[i]);
                _barValue[i].text = texts[i];
            }
            // When the gun has ADS, the last meter shows both values; without ADS the ghost fill
            // is emptied with 0.
            _barLabel[5].text = stats.HasAds ? "ACCURACY HIP/ADS" : "ACCURACY";
            UiKit.SetFill(_adsGhost, stats.HasAds ? stats.AdsAccuracy : 0f);
        }

        /// <summary>Pinned top-right: what the match will run with.</summary>
        private void BuildSummary()
        {
            Image panel = UiKit.Panel(Root, UiTheme.Panel, 16f, "Summary");
            RectTransform p = panel.rectTransform;
            // Anchored to the screen's top-right corner, 96 in and 262 down, which is the same top
            // as the grid.
            UiFactory.Place(p, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-96f, -262f), new Vector2(452f, 660f));
            UiKit.Stroke(p, UiTheme.Stroke, 16f, "Stroke");

            // Left margin and content width: 32 + 388 + 32 fills the 452-wide panel.
            const float X = 32f;
            const float W = 388f;

            UiKit.TopLeft(UiKit.SectionLabel(p, "Session", "Section").rectTransform, X, 30f, 300f, 18f);

            _summaryMode = UiKit.Text(p, string.Empty, 38, UiFont.Black, UiTheme.Text, TextAnchor.UpperLeft, 2f, "Mode");
            UiKit.TopLeft(_summaryMode.rectTransform, X - 2f, 56f, 400f, 46f);
            UiKit.FitLine(_summaryMode, 22);
            _summaryArena = UiKit.Text(p, string.Empty, 18, UiFont.Bold, UiTheme.TextDim, TextAnchor.UpperLeft, 8f, "Arena");
            UiKit.TopLeft(_summaryArena.rectTransform, X, 106f, 400f, 24f);
            UiKit.FitLine(_summaryArena, 11);
            _summaryBest = UiKit.Text(p, string.Empty, 14, UiFont.Black, UiTheme.Accent, TextAnchor.UpperLeft, 18f, "Best");
            UiKit.TopLeft(_summaryBest.rectTransform, X, 138f, 400f, 20f);
            UiKit.FitLine(_summaryBest, 10);

            UiKit.TopLeft(UiKit.Divider(p, W, UiTheme.Stroke).rectTransform, X, 180f, W, 1f);

            // Loadout block. Each slot has room for its gun's enlarged icon.
            UiKit.TopLeft(UiKit.Text(p, "PICKUPS", 12, UiFont.Black, UiTheme.TextMute, TextAnchor.UpperLeft, 22f, "PrimaryCaption").rectTransform, X, 204f, 200f, 16f);
            _summaryPrimary = UiKit.Text(p, string.Empty, 24, UiFont.Black, UiTheme.Text, TextAnchor.UpperLeft, 3f, "Primary");
            UiKit.TopLeft(_summaryPrimary.rectTransform, X, 224f, 220f, 30f);
            UiKit.FitLine(_summaryPrimary, 14);
            _primaryNote = UiKit.Text(p, string.Empty, 12, UiFont.Black, UiTheme.Accent, TextAnchor.UpperLeft, 10f, "PrimaryNote");
            UiKit.TopLeft(_primaryNote.rectTransform, X, 258f, W, 16f);
            UiKit.FitLine(_primaryNote, 9);
            _primaryIconSlot = UiKit.Rect("PrimaryIcon", p);
            // Icon slots are anchored to the panel's top-right corner, beside the name rows at 224
            // and 320.
            UiFactory.Place(_primaryIconSlot, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-30f, -196f), new Vector2(170f, 68f));

            UiKit.TopLeft(UiKit.Text(p, "HANDGUN", 12, UiFont.Black, UiTheme.TextMute, TextAnchor.UpperLeft, 22f, "SecondaryCaption").rectTransform, X, 300f, 200f, 16f);
            _summarySecondary = UiKit.Text(p, string.Empty, 24, UiFont.Black, UiTheme.Text, TextAnchor.UpperLeft, 3f, "Secondary");
            UiKit.TopLeft(_summarySecondary.rectTransform, X, 320f, 220f, 30f);
            UiKit.FitLine(_summarySecondary, 14);
            _secondaryNote = UiKit.Text(p, string.Empty, 12, UiFont.Black, UiTheme.Accent, TextAnchor.UpperLeft, 10f, "SecondaryNote");
            UiKit.TopLeft(_secondaryNote.rectTransform, X, 354f, W, 16f);
            UiKit.FitLine(_secondaryNote, 9);
            _secondaryIconSlot = UiKit.Rect("SecondaryIcon", p);
            UiFactory.Place(_secondaryIconSlot, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-30f, -292f), new Vector2(170f, 68f));

            UiKit.TopLeft(UiKit.Divider(p, W, UiTheme.Stroke).rectTransform, X, 392f, W, 1f);
            Text hints = UiKit.Paragraph(p, "1 / 2  pickup / handgun     Q  swap\nR  reload     RMB  aim / scope\nShift  sprint     E  pick up\nBackspace  instant restart", 16, UiTheme.TextMute, TextAnchor.UpperLeft);
            UiKit.TopLeft(hints.rectTransform, X, 414f, W, 100f);
            UiKit.FitBlock(hints, 12);

            _start = UiKit.Button(p, "START", ButtonStyle.Primary, new Vector2(W, 72f),
                () => Nav.StartPlay(), 26, "Start");
            UiFactory.Place(_start.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 32f), new Vector2(W, 72f));
            _start.GetComponent<UiButtonFx>().playClickSound = false;
            // Rebuild clears the staggers and then registers this same panel again through
            // _start's parent.
            Stagger(p, new Vector2(40f, 0f), 1f);
        }

        /// <summary>
        /// EnsureDefaults runs first so every later read of the setup sees filled values.
        /// </summary>
        public override void OnShow()
        {
            Nav.Setup.EnsureDefaults();
            _detailDef = null;
            List<WeaponDefinition> all = MenuData.Handguns();
            // The grid is rebuilt only when the number of handguns differs from the last build;
            // otherwise the existing cards are reused and just refreshed.
            if (all.Count != _builtCount)
            {
                Rebuild(all);
            }
            Refresh();
        }

        /// <summary>
        /// Destroys the old cards and any other grid children (such as section labels), then lays
        /// out one labelled handgun section and resets the entrance staggers.
        /// </summary>
        private void Rebuild(List<WeaponDefinition> all)
        {
            _builtCount = all.Count;
            for (int i = 0; i < _cards.Count; i++)
            {
                Object.Destroy(_cards[i].Button.gameObject);
            }
            _cards.Clear();
            // Walks backwards so each index still points at a child while the loop runs.
            for (int i = _grid.childCount - 1; i >= 0; i--)
            {
                Object.Destroy(_grid.GetChild(i).gameObject);
            }

            ClearStagger();
            Stagger(_steps.Root, new Vector2(0f, 12f), 1f);

            const float CardW = 232f;
            const float CardH = 212f;
            const float Gap = 20f;

            float y = 0f;
            // Runs once, with slot = 1; that index is where the section label is stored in
            // _slotLabels.
            for (int slot = 1; slot < 2; slot++)
            {
                WeaponSlot weaponSlot = WeaponSlot.Secondary;
                Text label = UiKit.SectionLabel(_grid, "Handgun", "Label" + slot);
                UiKit.TopLeft(label.rectTransform, 2f, y, 900f, 18f);
                _slotLabels[slot] = label;
                Stagger(label.rectTransform, new Vector2(-20f, 0f), 1f);
                y += 34f;

                int col = 0;
                for (int i = 0; i < all.Count; i++)
                {
                    if (all[i].slot != weaponSlot)
                    {
                        continue;
                    }
                    // Five cards per row: column 4 sits at 4 × (232 + 20) = 1008 and ends at 1240,
                    // the grid's width; a sixth card wraps to a new row.
                    if (col == 5)
                    {
                        col = 0;
                        y += CardH + Gap;
                    }
                    Card card = BuildCard(all[i], CardW, CardH);
                    UiKit.TopLeft(card.Button.transform as RectTransform, col * (CardW + Gap), y, CardW, CardH);
                    // Cards rise while they fade in.
                    Stagger(card.Button.transform as RectTransform, new Vector2(0f, -30f), 1f);
                    _cards.Add(card);
                    col++;
                }
                // Advances past the last row plus a gap before any further section.
                y += CardH + 44f;
            }

            // The summary card comes in after the grid.
            Stagger((RectTransform)_start.transform.parent, new Vector2(40f, 0f), 1f);
        }

        /// <summary>
        /// Each card picks on click and feeds the detail panel on focus; its tooltip text is
        /// computed when it opens.
        /// </summary>
        private Card BuildCard(WeaponDefinition def, float w, float h)
        {
            Card c = new Card { Def = def };
            c.Button = UiKit.Card(_grid, new Vector2(w, h), () => Pick(def), out c.Fx, "Weapon_" + def.id);
            RectTransform root = (RectTransform)c.Button.transform;

            // The detail column mirrors hover/focus; clicking keeps it too.
            c.Fx.onFocus = () => ShowDetail(def);
            UiTooltip.Attach(root, () => MenuData.WeaponRequirement(def));

            // Card previews are 192 by 90 for the 232-wide card.
            c.Preview = GunPreviewView.Create(root, new Vector2(w - 40f, 90f), false, "Render");
            UiKit.TopCenter(c.Preview.Rect, 0f, 18f, w - 40f, 90f);

            Text name = UiKit.Text(root, def.displayName.ToUpperInvariant(), 24, UiFont.Black, UiTheme.Text, TextAnchor.UpperLeft, 3f, "Name");
            UiKit.TopLeft(name.rectTransform, 22f, 124f, w - 40f, 30f);
            UiKit.FitLine(name, 14);

            Text type = UiKit.Text(root, MenuData.WeaponType(def), 12, UiFont.Black, UiTheme.Accent, TextAnchor.UpperLeft, 18f, "Type");
            UiKit.TopLeft(type.rectTransform, 23f, 156f, w - 40f, 16f);
            UiKit.FitLine(type, 9);

            WeaponStats s = MenuData.Stats(def);
            // A compact two-stat line; Refresh hides it on locked cards, where the requirement
            // text takes the same spot.
            Text stats = UiKit.Text(root, "HEAD " + s.HeadText + "   ·   MAG " + s.MagText,
                12, UiFont.Bold, UiTheme.TextMute, TextAnchor.UpperLeft, 6f, "Stats");
            UiKit.TopLeft(stats.rectTransform, 23f, 180f, w - 40f, 16f);
            UiKit.FitLine(stats, 9);

            // Equipped badge, top right.
            RectTransform badge = UiKit.Rect("Equipped", root);
            UiFactory.Place(badge, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-14f, -14f), new Vector2(30f, 30f));
            Image badgeBg = UiKit.Sprite(badge, UiTheme.Disc, UiTheme.Accent, "Bg");
            UiFactory.Stretch(badgeBg.rectTransform, 0f, 0f, 0f, 0f);
            RectTransform check = UiIcons.Check(badge, 18f, UiTheme.OnAccent);
            check.anchoredPosition = Vector2.zero;
            // Refresh shows the badge only on the equipped card.
            c.Check = badge.gameObject;

            // Locked veil.
            RectTransform locked = UiKit.Rect("Locked", root);
            UiFactory.Stretch(locked, 0f, 0f, 0f, 0f);
            Image shade = UiKit.Panel(locked, new Color(0.02f, 0.02f, 0.03f, 0.55f), 14f, "Shade");
            UiFactory.Stretch(shade.rectTransform, 0f, 0f, 0f, 0f);
            RectTransform lockIcon = UiIcons.Lock(locked, 26f, UiTheme.TextDim);
            UiFactory.Place(lockIcon, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-16f, -14f), new Vector2(26f, 26f));
            c.Requirement = UiKit.Text(locked, string.Empty, 11, UiFont.Black, UiTheme.Text, TextAnchor.UpperLeft, 8f, "Requirement");
            UiKit.TopLeft(c.Requirement.rectTransform, 23f, 180f, w - 40f, 16f);
            UiKit.FitLine(c.Requirement, 8);
            c.LockedRoot = locked.gameObject;

            // Refresh dims these to 45% alpha when the gun is locked.
            c.Tintables = new Graphic[] { name, type };
            c.Stats = stats;
            return c;
        }

        /// <summary>
        /// A locked gun only plays the deny sound. An unlocked one is written to the play setup
        /// and, when a progression service exists, to the saved loadout, and then the screen
        /// redraws.
        /// </summary>
        private void Pick(WeaponDefinition def)
        {
            if (!MenuData.IsWeaponUnlocked(def.id))
            {
                UiAudio.Play(UiSound.Deny);
                return;
            }
            Nav.Setup.Set(def);
            ProgressionService.Current?.TrySetLoadout(def.slot, def.id);
            UiAudio.Play(UiSound.Tab);
            // Set before Refresh so the detail fallback keeps this gun in view.
            _detailDef = def;
            Refresh();
            ShowDetail(def);
        }

        /// <summary>
        /// Brings every card, the detail panel and the summary in line with the current play setup
        /// and unlock state.
        /// </summary>
        private void Refresh()
        {
            PlaySetup s = Nav.Setup;

            for (int i = 0; i < _cards.Count; i++)
            {
                Card c = _cards[i];
                bool unlocked = MenuData.IsWeaponUnlocked(c.Def.id);
                // A gun counts as equipped only if it is also unlocked, so a locked id in the
                // setup shows no check.
                bool equipped = unlocked && s.Get(c.Def.slot) == c.Def.id;
                c.LockedRoot.SetActive(!unlocked);
                c.Requirement.text = unlocked ? string.Empty : ShortRequirement(c.Def);
                c.Stats.gameObject.SetActive(unlocked);
                c.Preview.Set(c.Def.id, WeaponFinishes.EquippedFor(c.Def.id)?.Id, !unlocked);
                c.Check.SetActive(equipped);
                c.Fx.Active = equipped;
                // Pick plays the confirmation on a real click.
                c.Fx.playClickSound = false;
                for (int j = 0; j < c.Tintables.Length; j++)
                {
                    Color col = c.Tintables[j].color;
                    col.a = unlocked ? 1f : 0.45f;
                    c.Tintables[j].color = col;
                }
            }

            // The meters follow the gun the player is looking at; otherwise
            // the equipped handgun, then the first card.
            string equippedId = s.Get(WeaponSlot.Secondary);
            WeaponDefinition shown = _detailDef;
            // Falls back to the equipped handgun when there is no detail gun or it is no longer
            // among the cards, and to the first card after that; the result can still be null.
            if (shown == null || !_cards.Exists(x => ReferenceEquals(x.Def, shown)))
            {
                WeaponRegistry.TryGet(equippedId, out shown);
            }
            if (shown == null && _cards.Count > 0)
            {
                shown = _cards[0].Def;
            }
            ShowDetail(shown);

            _summaryMode.text = MenuData.ModeName(s.ModeId).ToUpperInvariant();
            _summaryArena.text = Nav.App.Arenas.TryGet(s.ArenaId, out ArenaDefinition arena)
                ? arena.displayName.ToUpperInvariant() : string.Empty;

            string bestText = MenuData.BestText(s.ModeId, out string bestDetail);
            // When a best exists, the bonus text follows it, for example "PERSONAL BEST " +
            // bestText + " " + bestDetail; otherwise the text depends on whether the mode is
            // scored.
            _summaryBest.text = bestText != null
                ? "PERSONAL BEST  " + bestText + " " + bestDetail
                : MenuData.IsScored(s.ModeId) ? "NO BEST YET — SET ONE" : "ENDLESS PRACTICE";

            _summaryPrimary.text = "ONE MAG EACH";
            _summaryPrimary.color = UiTheme.Text;
            _primaryNote.text = "Pickups vanish when empty";
            // Nothing occupies the primary slot on this screen, so clear any
            // icon left there.
            if (_primaryIcon != null)
            {
                Object.Destroy(_primaryIcon.gameObject);
            }
            _primaryIcon = null;
            // The icon and its id go by ref so RefreshSlot can replace them and remember what it
            // built.
            RefreshSlot(WeaponSlot.Secondary, s.Secondary, _summarySecondary, _secondaryNote, _secondaryIconSlot, ref _secondaryIcon, ref _iconSecondaryId);
        }

        /// <summary>
        /// Fills one summary row and the matching section label, and rebuilds the slot icon only
        /// when the gun id has changed.
        /// </summary>
        private void RefreshSlot(WeaponSlot slot, string id, Text name, Text note, RectTransform iconSlot, ref RectTransform icon, ref string iconId)
        {
            bool empty = string.IsNullOrEmpty(id);
            string emptyText = empty ? MenuData.EmptySlotText(slot) : null;
            name.text = empty ? "EMPTY" : Name(id);
            name.color = empty ? UiTheme.TextMute : UiTheme.Text;
            // The unlock hint appears only for an empty slot; the ?? guards against a null hint.
            note.text = empty ? MenuData.SlotUnlockText(slot) ?? string.Empty : string.Empty;
            // The caption names the slot and its state together so a glance
            // reads the whole loadout.
            string caption = "Handgun";
            Text header = _slotLabels[(int)slot];
            if (header != null)
            {
                header.text = (empty ? caption + "  ·  " + emptyText : caption).ToUpperInvariant();
            }

            // Skips the rebuild when the id matches and either an icon exists or the slot is
            // empty. An empty slot with no previous id therefore returns here without creating
            // anything.
            if (iconId == id && (icon != null || empty))
            {
                return;
            }
            if (icon != null)
            {
                Object.Destroy(icon.gameObject);
            }
            icon = empty ? null : UiIcons.Weapon(iconSlot, id, new Vector2(170f, 68f), UiTheme.TextDim);
            iconId = id;
        }

        /// <summary>
        /// With no progression service, or a level of zero or less, this gives "LOCKED"; level 7
        /// gives "UNLOCKS AT LEVEL 7".
        /// </summary>
        private static string ShortRequirement(WeaponDefinition def)
        {
            ProgressionService progression = ProgressionService.Current;
            int level = progression != null ? progression.WeaponUnlockLevel(def.id) : -1;
            return level <= 0 ? "LOCKED" : "UNLOCKS AT LEVEL " + level;
        }

        private static string Name(string id)
        {
            // An id missing from the registry shows as a dash.
            return !WeaponRegistry.TryGet(id, out WeaponDefinition def) ? "—" : def.displayName.ToUpperInvariant();
        }

        /// <summary>
        /// Handles for one grid card, kept so Refresh and StepFinish can update it without
        /// searching the hierarchy.
        /// </summary>
        private sealed class Card
        {
            public WeaponDefinition Def;
            public Button Button;
            public UiButtonFx Fx;
            public Text Requirement;
            public GameObject LockedRoot;
            public GameObject Check;
            public Graphic[] Tintables;
            public Text Stats;
            public GunPreviewView Preview;
        }
    }
}
