/*
 * Runs the bottom-right weapon HUD: weapon name and type, magazine count with a pip row, reserve,
 * a reload bar and two inventory slot tabs. Build creates the hierarchy, subscribes to GameEvents
 * and the inventory's Changed event, and seeds the display from the weapon when it has a
 * definition. OnEquipped sets the magazine size and pip layout, which OnAmmo then uses to colour
 * the count and pips. Reload events swap the pip row for a bar that LateUpdate fills from
 * ReloadProgress. OnDestroy removes every subscription made in Build.
 */
using HeadPoper.Core;
using HeadPoper.Weapons;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    public sealed class AmmoHud : MonoBehaviour
    {
        /// <summary>
        /// Shown when the reserve is negative.
        /// </summary>
        private const string Infinite = "∞";
        /// <summary>
        /// Magazines larger than this show no pips at all.
        /// </summary>
        private const int MaxPips = 40;

        private HudSettings _s;
        private HitscanWeapon _weapon;
        private WeaponInventory _inventory;
        private Text _name;
        private Text _type;
        private Text _mag;
        private Text _reserve;
        private RectTransform _pipRow;
        private readonly Image[] _pips = new Image[MaxPips];
        private int _pipCount;
        private RectTransform _reloadFill;
        private GameObject _reloadRoot;
        private readonly Text[] _slotNames = new Text[2];
        private readonly Text[] _slotKeys = new Text[2];
        private readonly Image[] _slotBg = new Image[2];
        /// <summary>
        /// _magSize stays at least 1. The -1 for _lastMag makes sure the first OnAmmo call
        /// recolours the pips.
        /// </summary>
        private int _magSize = 1;
        private int _lastMag = -1;

        /// <summary>
        /// Without an inventory, both slot tabs end up hidden.
        /// </summary>
        public static AmmoHud Create(RectTransform parent, HitscanWeapon weapon, HudSettings settings)
        {
            return Create(parent, weapon, null, settings);
        }

        public static AmmoHud Create(RectTransform parent, HitscanWeapon weapon, WeaponInventory inventory, HudSettings settings)
        {
            RectTransform rect = UiFactory.Rect("AmmoHud", parent);
            // Anchored 28 px in from the bottom-right corner. The 172 px height holds the 126 px
            // panel plus the 36 px tab row above it.
            UiFactory.Place(rect, new Vector2(1, 0), new Vector2(1, 0), new Vector2(-28, 28), new Vector2(360, 172));
            AmmoHud hud = rect.gameObject.AddComponent<AmmoHud>();
            hud.Build(weapon, inventory, settings);
            return hud;
        }

        private void Build(HitscanWeapon weapon, WeaponInventory inventory, HudSettings s)
        {
            _weapon = weapon;
            _inventory = inventory;
            _s = s;
            RectTransform root = (RectTransform)transform;

            for (int i = 0; i < 2; i++)
            {
                Image b = UiKit.Panel(root, UiTheme.WithAlpha(UiTheme.Panel, .6f), 8, "Slot" + i);
                // Tabs sit along the top edge. Slot 0 is 184 px left of slot 1: a 176 px tab plus
                // an 8 px gap.
                UiFactory.Place(b.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(i == 0 ? -184 : 0, 0), new Vector2(176, 36));
                _slotBg[i] = b;

                _slotKeys[i] = UiKit.Text(b.rectTransform, (i + 1).ToString(), 13, UiFont.Black, UiTheme.TextDim, TextAnchor.MiddleCenter, 0, "Key");
                UiFactory.Place(_slotKeys[i].rectTransform, new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(8, 0), new Vector2(22, 22));

                _slotNames[i] = UiKit.Text(b.rectTransform, string.Empty, 13, UiFont.Black, UiTheme.TextDim, TextAnchor.MiddleLeft, 14, "Name");
                UiFactory.Stretch(_slotNames[i].rectTransform, 36, 0, 8, 0);
                UiKit.FitLine(_slotNames[i], 9);
            }

            Image panel = UiKit.Panel(root, UiTheme.WithAlpha(UiTheme.Panel, .74f), 14, "Panel");
            UiFactory.Place(panel.rectTransform, new Vector2(1, 0), new Vector2(1, 0), Vector2.zero, new Vector2(360, 126));
            UiKit.Stroke(panel.rectTransform, UiTheme.Stroke, 14, "Stroke");
            RectTransform inner = panel.rectTransform;

            _name = UiKit.Text(inner, string.Empty, 18, UiFont.Black, UiTheme.Text, TextAnchor.UpperLeft, 10, "Name");
            UiKit.TopLeft(_name.rectTransform, 22, 18, 200, 24);
            UiKit.FitLine(_name, 11);

            _type = UiKit.Text(inner, string.Empty, 10, UiFont.Black, UiTheme.Accent, TextAnchor.UpperLeft, 22, "Type");
            UiKit.TopLeft(_type.rectTransform, 23, 44, 200, 14);
            UiKit.FitLine(_type, 8);

            _mag = UiKit.Text(inner, string.Empty, 64, UiFont.Black, UiTheme.Text, TextAnchor.LowerRight, 0, "Mag");
            UiFactory.Place(_mag.rectTransform, new Vector2(1, 0), new Vector2(1, 0), new Vector2(-106, 26), new Vector2(150, 80));

            _reserve = UiKit.Text(inner, string.Empty, 26, UiFont.Bold, UiTheme.TextDim, TextAnchor.LowerLeft, 0, "Reserve");
            UiFactory.Place(_reserve.rectTransform, new Vector2(1, 0), new Vector2(1, 0), new Vector2(-22, 36), new Vector2(62, 32));

            Text slash = UiKit.Text(inner, "/", 22, UiFont.Regular, UiTheme.TextMute, TextAnchor.LowerLeft, 0, "Slash");
            UiFactory.Place(slash.rectTransform, new Vector2(1, 0), new Vector2(1, 0), new Vector2(-88, 36), new Vector2(14, 32));

            _pipRow = UiKit.Rect("Pips", inner);
            UiFactory.Place(_pipRow, new Vector2(0, 0), new Vector2(0, 0), new Vector2(22, 18), new Vector2(316, 6));
            // All 40 pips are created up front and hidden. LayoutPips sizes and shows only the
            // first _pipCount of them.
            for (int i = 0; i < MaxPips; i++)
            {
                _pips[i] = UiKit.Fill(_pipRow, UiTheme.Text, "Pip" + i);
                _pips[i].rectTransform.anchorMin = _pips[i].rectTransform.anchorMax = new Vector2(0, .5f);
                _pips[i].rectTransform.pivot = new Vector2(0, .5f);
                _pips[i].gameObject.SetActive(false);
            }

            RectTransform reload = UiKit.Rect("Reload", inner);
            UiFactory.Place(reload, new Vector2(0, 0), new Vector2(0, 0), new Vector2(22, 14), new Vector2(316, 14));
            Text reloadLabel = UiKit.Text(reload, "RELOADING", 10, UiFont.Black, UiTheme.Accent, TextAnchor.LowerLeft, 24, "Label");
            UiFactory.Place(reloadLabel.rectTransform, new Vector2(0, 1), new Vector2(0, 0), new Vector2(0, 4), new Vector2(200, 14));
            _reloadFill = UiKit.Bar(reload, new Vector2(316, 4), UiTheme.Accent, UiTheme.Track, "Bar");
            // Bar returns the fill rect, so its parent, the track, is what gets positioned inside
            // the reload row.
            UiFactory.Place(_reloadFill.parent as RectTransform, new Vector2(0, 0), new Vector2(0, 0), new Vector2(0, 2), new Vector2(316, 4));
            _reloadRoot = reload.gameObject;
            _reloadRoot.SetActive(false);

            GameEvents.WeaponEquipped += OnEquipped;
            GameEvents.AmmoChanged += OnAmmo;
            GameEvents.ReloadStarted += OnReloadStarted;
            GameEvents.ReloadFinished += OnReloadEnded;
            GameEvents.ReloadCancelled += OnReloadEnded;
            if (_inventory != null) _inventory.Changed += RefreshSlots;

            // Events only report later changes, so the current weapon state is applied once here.
            if (weapon != null && weapon.Definition != null)
            {
                OnEquipped(weapon.Definition);
                OnAmmo(weapon.Mag, weapon.Reserve);
            }
            RefreshSlots();
        }

        private void OnDestroy()
        {
            GameEvents.WeaponEquipped -= OnEquipped;
            GameEvents.AmmoChanged -= OnAmmo;
            GameEvents.ReloadStarted -= OnReloadStarted;
            GameEvents.ReloadFinished -= OnReloadEnded;
            GameEvents.ReloadCancelled -= OnReloadEnded;
            if (_inventory != null) _inventory.Changed -= RefreshSlots;
        }

        private void OnEquipped(WeaponDefinition def)
        {
            _magSize = Mathf.Max(1, def.magSize);
            bool trial = _weapon != null && _weapon.Instance != null && _weapon.Instance.IsTrial;
            _name.text = def.displayName.ToUpperInvariant();
            bool dropped = _weapon != null && _weapon.Instance != null && _weapon.Instance.IsPickup;
            // A pickup weapon shows "last mag" in the warning colour, and that wins over the trial
            // prefix when both apply.
            _type.text = dropped ? "LAST MAG" : trial ? "TRIAL  ·  " + MenuData.WeaponType(def) : MenuData.WeaponType(def);
            _type.color = dropped ? UiTheme.Headshot : UiTheme.Accent;
            _reloadRoot.SetActive(false);
            LayoutPips();
            // Forces the next OnAmmo to recolour the pips even if the count matches the previous
            // weapon's.
            _lastMag = -1;
            RefreshSlots();
        }

        private void LayoutPips()
        {
            // The 316 px row is split evenly. For a 30-round mag, gap is 2 and width is (316 - 58)
            // / 30 = 8.6, with pip i at i × 10.6. For an 8-round mag, gap is 4 and width is 36.
            _pipCount = _magSize <= MaxPips ? _magSize : 0;
            if (_pipCount == 0)
            {
                for (int i = 0; i < MaxPips; i++) _pips[i].gameObject.SetActive(false);
                return;
            }
            float gap = _pipCount > 20 ? 2f : 4f;
            float width = (316f - gap * (_pipCount - 1)) / _pipCount;
            for (int i = 0; i < MaxPips; i++)
            {
                bool on = i < _pipCount;
                // Pips stay hidden while the reload bar is up; OnReloadEnded brings them back.
                _pips[i].gameObject.SetActive(on && !_reloadRoot.activeSelf);
                if (!on) continue;
                RectTransform r = _pips[i].rectTransform;
                r.sizeDelta = new Vector2(width, 6f);
                r.anchoredPosition = new Vector2(i * (width + gap), 0f);
            }
        }

        private void OnAmmo(int mag, int reserve)
        {
            _mag.text = HudNumbers.Get(mag);
            // The low threshold is a quarter of the mag, using integer division and at least 1: 30
            // gives 7, 8 gives 2, 3 gives 1.
            bool low = mag <= Mathf.Max(1, _magSize / 4);
            _mag.color = low ? UiTheme.Headshot : UiTheme.Text;
            _reserve.text = reserve < 0 ? Infinite : HudNumbers.Get(reserve);
            // Pickup weapons always show a reserve of 0, whatever value the event carries.
            if (_weapon != null && _weapon.Instance != null && _weapon.Instance.IsPickup) _reserve.text = "0";
            // Text and colours update on every call, but pips are recoloured only when the mag
            // count changes.
            if (mag == _lastMag) return;
            _lastMag = mag;
            Color litCol = low ? UiTheme.Headshot : UiTheme.Text;
            Color dim = UiTheme.Track;
            // Pips with an index below the current count are lit. All lit pips turn the warning
            // colour when the count is low.
            for (int i = 0; i < _pipCount; i++) _pips[i].color = i < mag ? litCol : dim;
        }

        private void RefreshSlots()
        {
            for (int i = 0; i < 2; i++)
            {
                // Slot indices 0 and 1 are cast straight to WeaponSlot values.
                WeaponInstance inst = _inventory != null ? _inventory.GetSlot((WeaponSlot)i) : null;
                bool filled = inst != null;
                bool active = filled && (int)_inventory.ActiveSlot == i;
                // Empty slots are hidden, so their stale name and colours are never seen.
                _slotBg[i].gameObject.SetActive(filled || (_inventory == null && i == 0));
                if (filled)
                {
                    _slotNames[i].text = inst.Definition.displayName.ToUpperInvariant();
                    _slotBg[i].color = active ? UiTheme.WithAlpha(UiTheme.Accent, .92f) : UiTheme.WithAlpha(UiTheme.Panel, .6f);
                    _slotNames[i].color = active ? UiTheme.OnAccent : UiTheme.TextDim;
                    _slotKeys[i].color = active ? UiTheme.OnAccent : UiTheme.TextMute;
                }
            }
            // With no inventory, tab 0 is hidden again, so no tabs show at all.
            if (_inventory == null) _slotBg[0].gameObject.SetActive(false);
        }

        /// <summary>
        /// The reload bar takes the pips' place for the length of the reload.
        /// </summary>
        private void OnReloadStarted(WeaponDefinition def, float duration)
        {
            _reloadRoot.SetActive(true);
            for (int i = 0; i < _pipCount; i++) _pips[i].gameObject.SetActive(false);
        }

        private void OnReloadEnded(WeaponDefinition def)
        {
            _reloadRoot.SetActive(false);
            // Used for both a finished and a cancelled reload. It restores exactly the pips
            // LayoutPips enabled.
            for (int i = 0; i < _pipCount; i++) _pips[i].gameObject.SetActive(true);
        }

        private void LateUpdate()
        {
            // Runs only while the reload bar is visible and a weapon is bound.
            if (!_reloadRoot.activeSelf || _weapon == null) return;
            UiKit.SetFill(_reloadFill, _weapon.ReloadProgress);
        }
    }
}
