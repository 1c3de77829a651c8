/*
 * Builds the weapon-side HUD under one root, creating each widget only when its source exists on
 * the player rig or a current progression service, then runs a level chip and XP toast from
 * progression events. XpToastView subscribes to GameEvents in Build and unsubscribes in OnDestroy.
 * Each XP award opens a 1.8-second window and adds to the shown total if the previous window
 * hasn't expired. LateUpdate turns that window into the toast's alpha and a scale punch using
 * unscaled time, so the toast still animates when timeScale changes.
 */
using HeadPoper.Core;
using HeadPoper.Player;
using HeadPoper.Progression;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// Weapon-facing HUD: ammo, pickup prompt, scope overlay, XP toast. One entry
    /// point so the composition root doesn't need to know each widget.
    /// </summary>
    public static class WeaponHud
    {
        public static void CreateAll(RectTransform root, PlayerRig player, HudSettings theme,
                                     GameObject crosshair)
        {
            // Without a weapon nothing is created, not even the widgets that don't read it.
            if (player == null || player.Weapon == null) return;

            if (player.Ads != null)
            {
                // Moved to first sibling so UI drawn later, including the other weapon widgets,
                // renders over the scope overlay.
                ScopeOverlayView.Create(root, player.Ads, crosshair).transform.SetAsFirstSibling();
            }

            AmmoHud.Create(root, player.Weapon, player.Inventory, theme);

            if (player.Interactor != null)
            {
                PickupPromptView.Create(root, player.Interactor, theme);
            }

            if (ProgressionService.Current != null)
            {
                XpToastView.Create(root, ProgressionService.Current, theme);
            }
        }
    }

    /// <summary>
    /// Level chip plus a toast that pops in on an XP gain, holds, and fades out.
    /// </summary>
    public sealed class XpToastView : MonoBehaviour
    {
        private const float XpHold = 1.8f;

        private ProgressionService _service;
        private Text          _level;
        private RectTransform _barFill;
        private Text    _xp;
        private Text          _reason;
        private RectTransform _toast;
        private CanvasGroup   _toastGroup;

        private readonly System.Text.StringBuilder _sb = new System.Text.StringBuilder(32);
        /// <summary>
        /// _xpUntil of -1 makes the first frames compute zero alpha; _xpStart of -10 puts the
        /// settle value at 1, so nothing punches before the first award.
        /// </summary>
        private int   _pendingXp;
        private float _xpStart  = -10f;
        private float _xpUntil  = -1f;
        private float _lastAlpha = -1f;

        public static XpToastView Create(RectTransform parent, ProgressionService service,
                                         HudSettings settings)
        {
            var holder = UiFactory.Rect("XpToast", parent);
            UiFactory.Place(holder, new Vector2(1f, 1f), new Vector2(1f, 1f),
                            new Vector2(-28f, -28f), new Vector2(300f, 140f));
            var view = holder.gameObject.AddComponent<XpToastView>();
            view.Build(service);
            return view;
        }

        private void Build(ProgressionService service)
        {
            _service = service;

            // Level chip.
            var root  = (RectTransform)transform;
            var chip  = UiKit.Panel(root, UiTheme.WithAlpha(UiTheme.Panel, 0.72f), 10f, "Chip");
            UiFactory.Place(chip.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                            Vector2.zero, new Vector2(232f, 46f));
            UiKit.Stroke(chip.rectTransform, UiTheme.Stroke, 10f, "Stroke");

            var badge = UiKit.Panel(chip.rectTransform, UiTheme.Accent, 7f, "Badge");
            UiFactory.Place(badge.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                            new Vector2(7f, 0f), new Vector2(32f, 32f));
            _level = UiKit.Text(badge.rectTransform, string.Empty, 17, UiFont.Black, UiTheme.OnAccent,
                                TextAnchor.MiddleCenter, 0f, "Level");
            UiFactory.Stretch(_level.rectTransform, 0f, 0f, 0f, 0f);

            var caption = UiKit.Text(chip.rectTransform, "LEVEL", 10, UiFont.Black, UiTheme.TextDim,
                                     TextAnchor.UpperLeft, 22f, "Caption");
            UiKit.TopLeft(caption.rectTransform, 50f, 9f, 120f, 14f);

            _barFill = UiKit.Bar(chip.rectTransform, new Vector2(168f, 4f), UiTheme.Accent, UiTheme.Track, "Bar");
            UiKit.TopLeft((RectTransform)_barFill.parent, 50f, 28f, 168f, 4f);

            // XP toast, below the chip.
            _toast = UiKit.Rect("Toast", root);
            UiFactory.Place(_toast, new Vector2(1f, 1f), new Vector2(1f, 1f),
                            new Vector2(0f, -56f), new Vector2(300f, 60f));
            _toastGroup = _toast.gameObject.AddComponent<CanvasGroup>();
            _toastGroup.blocksRaycasts = false;

            _xp = UiKit.Text(_toast, string.Empty, 30, UiFont.BlackItalic, UiTheme.Accent, TextAnchor.UpperRight,
                             2f, "Xp");
            UiFactory.Stretch(_xp.rectTransform, 0f, 20f, 0f, 0f);
            _xp.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.5f);

            _reason = UiKit.Text(_toast, string.Empty, 11, UiFont.Black, UiTheme.Text, TextAnchor.LowerRight,
                                 22f, "Reason");
            UiFactory.Stretch(_reason.rectTransform, 0f, 2f, 0f, 0f);
            UiKit.FitLine(_reason, 8);
            _reason.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.5f);

            // Hidden until the first award sets a hold window.
            _toastGroup.alpha = 0f;

            GameEvents.XpAwarded += OnXp;
            GameEvents.LevelUp   += OnLevelUp;
            // Fills the chip right away instead of waiting for the first XP or level event.
            RefreshLevel();
        }

        private void OnDestroy()
        {
            GameEvents.XpAwarded -= OnXp;
            GameEvents.LevelUp   -= OnLevelUp;
        }

        private void OnXp(int amount, string reason)
        {
            float now = Time.unscaledTime;
            // Awards inside one window add up: two 10-point kills 1 second apart show "+20 XP",
            // while the reason label shows only the latest award.
            if (now > _xpUntil) _pendingXp = 0;   // previous gain has faded out
            _pendingXp += amount;
            // Each award restarts both the punch and the hold, so a stream of awards keeps the
            // toast up.
            _xpStart = now;
            _xpUntil = now + XpHold;
            _sb.Clear().Append('+').Append(_pendingXp).Append(" XP");
            _xp.text = _sb.ToString();
            _reason.text = ReasonLabel(reason);
            RefreshLevel();
        }

        private void OnLevelUp(int level)
        {
            RefreshLevel();
        }

        /// <summary>
        /// Maps event reason keys to display labels; any unlisted key, including null, gives an
        /// empty label.
        /// </summary>
        public static string ReasonLabel(string reason) => reason switch
        {
            "kill"        => "KILL",
            "headshot"    => "HEADSHOT",
            "streak"      => "STREAK BONUS",
            "wave"        => "WAVE CLEARED",
            "session"     => "RUN COMPLETE",
            "best"        => "NEW BEST",
            "challenge"   => "CHALLENGE",
            "achievement" => "ACHIEVEMENT",
            "boss"        => "BOSS DEFEATED",
            _             => string.Empty,
        };

        private void RefreshLevel()
        {
            // Both event handlers route here, so the guard covers them too.
            if (_service == null) return;
            _level.text = HudNumbers.Get(_service.Level);
            UiKit.SetFill(_barFill, _service.LevelProgress);
        }

        private void LateUpdate()
        {
            // Fully visible until the last 0.54s of the hold, then fades out.
            float now       = Time.unscaledTime;
            float remaining = _xpUntil - now;
            // Full opacity while 0.54 s or more is left, then linear: 0.27 s left gives alpha 0.5.
            float alpha     = remaining <= 0f ? 0f : Mathf.Clamp01(remaining / 0.54f);

            // Only touch the canvas group when something changed - it marks its canvas dirty. Zero is
            // written once on expiry, not forever.
            if (Mathf.Approximately(alpha, _lastAlpha) && alpha <= 0f) return;
            _lastAlpha = alpha;
            _toastGroup.alpha = alpha;

            // A punch from 125% that settles to full size over 0.18s.
            float settle = Mathf.Clamp01((now - _xpStart) / 0.18f);
            // LerpUnclamped lets any overshoot from the easing curve carry through, so the scale
            // can dip below 100% before settling at 1.
            float scale = Mathf.LerpUnclamped(1.25f, 1f, Ease.OutBack(settle, 1.70158f));
            _xp.rectTransform.localScale = new Vector3(scale, scale, 1f);
        }
    }
}
