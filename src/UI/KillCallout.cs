/*
 * Shows kill feedback driven by the static GameEvents.TargetKilled event. Each kill restyles and
 * restarts one centred callout and pushes a row into a five-slot kill feed that is reused as a
 * ring buffer. Create builds the whole hierarchy once and subscribes to the events. OnDestroy
 * removes both subscriptions, and the mode manager's Restarted event hides everything. Update
 * animates both parts on unscaled time, so they keep moving while the game's time scale is zero.
 * Streak labels and uppercased weapon names are cached, so a typical kill builds no new strings.
 */
using System.Collections.Generic;
using HeadPoper.Core;
using HeadPoper.Modes;
using HeadPoper.Targets;
using HeadPoper.Weapons;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// The kill feedback: a punchy flashed word on the kill ("HEADSHOT" / "KILL") with a streak
    /// badge from a streak of 2, and a rolling kill feed in the top-right.
    /// </summary>
    public sealed class KillCallout : MonoBehaviour
    {
        // ×N labels for streak kills. Pre-allocated so a kill doesn't allocate.
        static string[] _streakText;

        /// <summary>
        /// Seconds the callout stays up. AnimateCallout's fade runs from 0.65 to 0.95 s, so alpha
        /// reaches zero exactly when Update hides it.
        /// </summary>
        const float CalloutHold = 0.95f;
        /// <summary>
        /// Slots in the feed ring buffer. Every sixth push reuses the first slot, whether or not
        /// that row has expired.
        /// </summary>
        const int FeedSize = 5;
        /// <summary>
        /// Seconds a feed row lives, of which the last 0.5 s is a fade-out.
        /// </summary>
        const float FeedHold = 4f;
        /// <summary>
        /// Vertical spacing of feed rows. Each push adds it to every active row's target offset.
        /// </summary>
        const float FeedRowH = 34f;

        ModeManager _modes;
        HitscanWeapon _weapon;

        RectTransform _callout;
        CanvasGroup _calloutGroup;
        Text _calloutText;
        Image _underline;
        RectTransform _badge;
        Text _badgeText;
        /// <summary>
        /// Starts far in the past, so the callout counts as long expired before the first kill.
        /// </summary>
        float _calloutStart = -10f;
        bool _calloutVisible;

        /// <summary>
        /// Per-row UI handles plus animation state. Y is the row's target distance below the feed
        /// top, and Start is its unscaled spawn time.
        /// </summary>
        struct FeedRow
        {
            public RectTransform Rt;
            public CanvasGroup Group;
            public Text Weapon;
            public Text Kind;
            public Image Marker;
            public float Start;
            public bool Active;
            public float Y;
        }
        /// <summary>
        /// PushFeed and Update reach the entries by ref, so their field writes land in the array
        /// and not in a struct copy.
        /// </summary>
        readonly FeedRow[] _feed = new FeedRow[FeedSize];
        int _feedNext;

        /// <summary>
        /// Static, so it is shared by all instances, keyed by definition reference and never
        /// cleared.
        /// </summary>
        static readonly Dictionary<WeaponDefinition, string> Upper = new Dictionary<WeaponDefinition, string>(8);

        public bool FeedVisible
        {
            // Reads false before Build has created the feed root, and the setter does nothing
            // then.
            get => _feedRoot != null && _feedRoot.gameObject.activeSelf;
            set { if (_feedRoot != null) _feedRoot.gameObject.SetActive(value); }
        }
        RectTransform _feedRoot;

        /// <summary>
        /// Build assigns every UI reference that OnKilled and Clear use and registers the handlers,
        /// so a component added any other way has no visuals and receives no events.
        /// </summary>
        public static KillCallout Create(RectTransform parent, ModeManager modes, HitscanWeapon weapon)
        {
            var go = UiFactory.Rect("KillCallout", parent);
            UiFactory.Stretch(go);
            var k = go.gameObject.AddComponent<KillCallout>();
            k.Build(modes, weapon);
            return k;
        }

        /// <summary>
        /// Fills the labels ×0 to ×99 on first use. A streak of 7 returns the cached "×7", while a
        /// negative or 100+ streak builds a new string on each call.
        /// </summary>
        static string StreakText(int streak)
        {
            if (_streakText == null)
            {
                _streakText = new string[100];
                for (int i = 0; i < _streakText.Length; i++) _streakText[i] = "×" + i;
            }
            if (streak < 0 || streak >= _streakText.Length) return "×" + streak;
            return _streakText[streak];
        }

        void Build(ModeManager modes, HitscanWeapon weapon)
        {
            _modes = modes;
            _weapon = weapon;

            _callout = UiKit.Rect("Callout", transform);
            UiFactory.Place(_callout, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, -150), new Vector2(600, 70));
            _calloutGroup = _callout.gameObject.AddComponent<CanvasGroup>();
            _calloutGroup.blocksRaycasts = false;

            _calloutText = UiKit.Text(_callout, "HEADSHOT", 40, UiFont.BlackItalic, UiTheme.Headshot, TextAnchor.MiddleCenter, 10f, "Text");
            UiFactory.Stretch(_calloutText.rectTransform);
            UiKit.FitLine(_calloutText, 24);
            var shadow = _calloutText.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0, 0, 0, 0.55f);
            shadow.effectDistance = new Vector2(0, -3);

            // Underline under the word.
            _underline = UiKit.Fill(_callout, UiTheme.Headshot, "Underline");
            UiFactory.Place(_underline.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0.5f), new Vector2(0, 2), new Vector2(120, 3));

            // Streak badge (right of the word).
            var badge = UiKit.Panel(_callout, UiTheme.Accent, 8f, "Streak");
            _badge = badge.rectTransform;
            UiFactory.Place(_badge, new Vector2(0.5f, 0.5f), new Vector2(0f, 0.5f), new Vector2(150, 2), new Vector2(64, 36));
            _badgeText = UiKit.Text(_badge, "", 22, UiFont.BlackItalic, UiTheme.OnAccent, TextAnchor.MiddleCenter, 0f, "Value");
            UiFactory.Stretch(_badgeText.rectTransform);
            UiKit.FitLine(_badgeText, 12);

            // Hidden until the first kill.
            _callout.gameObject.SetActive(false);

            // ---- Kill feed ----
            var feed = _feedRoot = UiKit.Rect("Feed", transform);
            // The feed area is FeedRowH × FeedSize = 170 units tall, room for all five rows.
            UiFactory.Place(feed, new Vector2(1f, 0.5f), new Vector2(1f, 1f), new Vector2(-28, 200), new Vector2(300, FeedRowH * FeedSize));
            for (int i = 0; i < FeedSize; i++)
            {
                var row = UiKit.Panel(feed, UiTheme.WithAlpha(UiTheme.Panel, 0.66f), 7f, "Row" + i).rectTransform;
                // Every row is placed at the same spot; PushFeed and Update then move it through
                // anchoredPosition.
                UiFactory.Place(row, new Vector2(1f, 1f), new Vector2(1f, 1f), Vector2.zero, new Vector2(260, 28));

                var marker = UiKit.Fill(row, UiTheme.Headshot, "Marker");
                UiFactory.Place(marker.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(3, 20));

                var weaponText = UiKit.Text(row, "", 12, UiFont.Black, UiTheme.TextDim, TextAnchor.MiddleLeft, 14f, "Weapon");
                UiFactory.Stretch(weaponText.rectTransform, l: 14, r: 100);
                UiKit.FitLine(weaponText, 9);
                var kindText = UiKit.Text(row, "", 13, UiFont.Black, UiTheme.Headshot, TextAnchor.MiddleRight, 16f, "Kind");
                UiFactory.Stretch(kindText.rectTransform, l: 100, r: 12);
                UiKit.FitLine(kindText, 9);

                var group = row.gameObject.AddComponent<CanvasGroup>();
                group.blocksRaycasts = false;
                // Rows start inactive and are shown only while their Active flag is set.
                row.gameObject.SetActive(false);

                _feed[i] = new FeedRow { Rt = row, Group = group, Weapon = weaponText, Kind = kindText, Marker = marker };
            }

            // Static event; the matching unsubscribe in OnDestroy keeps a destroyed component from
            // being called.
            GameEvents.TargetKilled += OnKilled;
            if (_modes != null) _modes.Restarted += Clear;
        }

        void OnDestroy()
        {
            GameEvents.TargetKilled -= OnKilled;
            if (_modes != null) _modes.Restarted -= Clear;
        }

        /// <summary>
        /// Runs on mode restart. It hides the callout and all rows but leaves _feedNext, so the
        /// next kill continues from the current slot.
        /// </summary>
        void Clear()
        {
            _calloutVisible = false;
            _callout.gameObject.SetActive(false);
            for (int i = 0; i < _feed.Length; i++)
            {
                _feed[i].Active = false;
                _feed[i].Rt.gameObject.SetActive(false);
            }
        }

        void OnKilled(Target target, bool headshot)
        {
            // The streak is read only for headshots, so a body-shot kill never shows the badge.
            int streak = headshot && _modes != null ? _modes.Stats.CurrentStreak : 0;

            _calloutText.text = headshot ? "HEADSHOT" : "KILL";
            _calloutText.fontSize = headshot ? 40 : 28;
            _calloutText.color = headshot ? UiTheme.Headshot : UiTheme.Text;
            _underline.color = headshot ? UiTheme.Headshot : UiTheme.WithAlpha(UiTheme.Text, 0.6f);

            // The badge appears from a streak of 2. Two-digit streaks get a 76-wide badge instead
            // of 62 to fit the extra digit.
            bool showBadge = streak >= 2;
            _badge.gameObject.SetActive(showBadge);
            if (showBadge)
            {
                _badgeText.text = StreakText(streak);
                _badge.sizeDelta = new Vector2(streak >= 10 ? 76 : 62, 36);
            }

            // Resetting the start time means a kill during a running callout replaces it rather
            // than queuing behind it.
            _calloutStart = Time.unscaledTime;
            _calloutVisible = true;
            _callout.gameObject.SetActive(true);
            // Applies the age-0 pose at once, so the callout never shows a frame at the previous
            // kill's scale and alpha.
            AnimateCallout(0f);

            PushFeed(target, headshot);
        }

        /// <summary>
        /// Places the newest kill at the top of the feed and moves every active row's target down
        /// one row.
        /// </summary>
        void PushFeed(Target target, bool headshot)
        {
            // Shift existing rows down one slot.
            float max = 0f;
            for (int i = 0; i < _feed.Length; i++)
            {
                if (!_feed[i].Active) continue;
                _feed[i].Y += FeedRowH;
                // max tracks the highest current position, which is above zero only for a row
                // still sliding down to its slot.
                max = Mathf.Max(max, _feed[i].Rt.anchoredPosition.y);
            }
            // The new row starts one row above the highest row still in motion, capped at two
            // rows. With nothing moving it starts at 34, with a row at y 20 it starts at 54, and
            // it never starts above 68.
            float topY = Mathf.Min(max + FeedRowH, FeedRowH * 2);

            int idx = _feedNext;
            // Ring-buffer advance: slot 4 wraps to 0, overwriting the oldest row.
            _feedNext = (_feedNext + 1) % _feed.Length;
            ref var e = ref _feed[idx];
            e.Active = true;
            e.Start = Time.unscaledTime;
            e.Y = 0f;
            e.Weapon.text = WeaponName(target);
            e.Kind.text = headshot ? "HEADSHOT" : "KILL";
            e.Kind.color = headshot ? UiTheme.Headshot : UiTheme.Text;
            e.Marker.color = headshot ? UiTheme.Headshot : UiTheme.TextDim;
            // Starts 60 units to the right and fully transparent; Update slides it in and fades it
            // up.
            e.Rt.anchoredPosition = new Vector2(60, topY);
            e.Group.alpha = 0f;
            e.Rt.gameObject.SetActive(true);
        }

        /// <summary>
        /// Resolves the weapon id recorded on the target's last hit through WeaponRegistry. It
        /// returns an empty string when neither that id nor the equipped weapon's definition is
        /// available.
        /// </summary>
        string WeaponName(Target target)
        {
            var id = target != null ? target.LastHit.WeaponId : null;
            if (!string.IsNullOrEmpty(id) && WeaponRegistry.TryGet(id, out var def))
                return CachedUpper(def);
            // Without a known weapon on the hit, the feed falls back to the equipped one.
            if (_weapon != null && _weapon.Definition != null) return CachedUpper(_weapon.Definition);
            return "";
        }

        /// <summary>The weapon's name in capitals, cached so a kill doesn't allocate a string.</summary>
        static string CachedUpper(WeaponDefinition def)
        {
            // The first request for a definition uppercases its displayName with the invariant
            // culture and stores it. Later kills reuse the stored string.
            if (!Upper.TryGetValue(def, out string text))
            {
                text = def.displayName.ToUpperInvariant();
                Upper[def] = text;
            }
            return text;
        }

        void Update()
        {
            float t = Time.unscaledTime;

            if (_calloutVisible)
            {
                float age = t - _calloutStart;
                if (age >= CalloutHold)
                {
                    _calloutVisible = false;
                    _callout.gameObject.SetActive(false);
                }
                else AnimateCallout(age);
            }

            for (int i = 0; i < _feed.Length; i++)
            {
                ref var e = ref _feed[i];
                if (!e.Active) continue;
                float age = t - e.Start;
                // Rows also retire once they are pushed down to the feed's full five-row height of
                // 170 or further.
                if (age >= FeedHold || e.Y >= FeedRowH * FeedSize)
                {
                    e.Active = false;
                    e.Rt.gameObject.SetActive(false);
                    continue;
                }
                // life goes 0→1 over the first 0.2 s, and fade goes 0→1 over the last 0.5 s (3.5
                // to 4 s); alpha is their product.
                float life = Mathf.Clamp01(age / 0.2f);
                float fade = Mathf.Clamp01((age - (FeedHold - 0.5f)) / 0.5f);
                e.Group.alpha = life * (1f - fade);
                var p = e.Rt.anchoredPosition;
                // A frame-rate-independent exponential approach to -Y with a 0.05 s time constant.
                // At 60 fps each frame covers about 28% of the remaining distance.
                p.y = Mathf.Lerp(p.y, -e.Y, 1f - Mathf.Exp(-Time.unscaledDeltaTime / 0.05f));
                // Slides in from 60 units right to its slot during the 0.2 s entrance, easing out.
                p.x = (1f - Ease.OutCubic(life)) * 60f;
                e.Rt.anchoredPosition = p;
            }
        }

        /// <summary>
        /// t is seconds since the kill. The same pose function serves the first frame in OnKilled
        /// and every Update.
        /// </summary>
        void AnimateCallout(float t)
        {
            const float inDur = 0.16f;
            float life = Mathf.Clamp01(t / inDur);

            // Big punching pop that settles to normal scale.
            float scale = Mathf.LerpUnclamped(1.6f, 1f, Ease.OutBack(life, 2.4f));
            _callout.localScale = new Vector3(scale, scale, 1f);

            // Float up and fade over the tail of the hold.
            float fade = Mathf.Clamp01((t - 0.65f) / 0.3f);
            _calloutGroup.alpha = 1f - fade;
            // Rises 10 units while fading, ending at -140.
            _callout.anchoredPosition = new Vector2(0f, -150f + 10f * fade);

            // Underline + badge track the entrance.
            _underline.rectTransform.sizeDelta = new Vector2(Mathf.Lerp(20f, 160f, Ease.OutCubic(Mathf.Clamp01(t / 0.25f))), 3f);
            // Badge x is keyed off the font size set in OnKilled: 150 beside the 40-point
            // HEADSHOT, 70 beside the 28-point KILL.
            _badge.anchoredPosition = new Vector2(_calloutText.fontSize >= 40 ? 150f : 70f, 2f);
        }
    }
}
