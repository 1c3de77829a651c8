/*
 * Celebrates level-ups and unlocks from static GameEvents with one reused banner. Unlocks that
 * arrive shortly after a banner opens add chips to it, up to four, while later ones start a fresh
 * banner. A second level-up within 0.6 s updates the number and keeps the chips already shown.
 * Animate computes all motion from unscaled time since _start, both when a banner begins and on
 * each Update. Update hides the banner after Hold seconds or once the session has ended, and the
 * handlers ignore events while the session is over.
 */
using HeadPoper.Core;
using HeadPoper.Modes;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// The level-up and unlock celebration. A level-up shows a centred pop of the new level in
    /// the accent with a ring burst and lists what it granted; a bare unlock shows the unlock
    /// chips under an "UNLOCKED" caption.
    /// </summary>
    public sealed class LevelUpBanner : MonoBehaviour
    {
        /// <summary>
        /// Banner lifetime in seconds; Animate fades it out over the last 0.45 s.
        /// </summary>
        const float Hold = 3.4f;
        const int MaxChips = 4;
        /// <summary>
        /// Base seconds during which unlocks join an unlock-only banner. OnUnlocked widens it by
        /// 0.5 s after a level-up.
        /// </summary>
        const float CollectWindow = 0.15f;

        ModeManager _modes;
        RectTransform _root;
        CanvasGroup _group;
        RectTransform _card;

        Text _caption;
        Text _level;
        UiShape _ring;
        Image _glow;

        readonly Image[] _chips = new Image[MaxChips];
        readonly Text[] _chipKind = new Text[MaxChips];
        readonly Text[] _chipName = new Text[MaxChips];
        RectTransform _chipRow;

        /// <summary>
        /// Starts far in the past, so no window check can pass before the first banner.
        /// </summary>
        float _start = -100f;
        int _chipCount;
        bool _showing;
        /// <summary>
        /// True when the banner shows a level number and ring, false for an unlock-only banner.
        /// </summary>
        bool _levelMode;

        /// <summary>
        /// Build assigns every reference the handlers use and subscribes them, so instances are
        /// made here.
        /// </summary>
        public static LevelUpBanner Create(RectTransform parent, ModeManager modes)
        {
            var go = UiFactory.Rect("LevelUpBanner", parent);
            UiFactory.Stretch(go);
            var b = go.gameObject.AddComponent<LevelUpBanner>();
            b.Build(modes);
            return b;
        }

        void Build(ModeManager modes)
        {
            _modes = modes;
            _root = UiKit.Rect("Root", transform);
            UiFactory.Place(_root, new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -300f), new Vector2(900f, 320f));
            _group = _root.gameObject.AddComponent<CanvasGroup>();
            _group.blocksRaycasts = false;
            _group.interactable = false;

            // Dark backing glow behind the card.
            var backing = UiKit.Sprite(_root, UiTheme.Glow, new Color(0, 0, 0, 0.45f), "Backing");
            UiFactory.Place(backing.rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 20f), new Vector2(1100f, 560f));
            _glow = UiKit.Sprite(_root, UiTheme.Glow, UiTheme.WithAlpha(UiTheme.Accent, 0.45f), "Glow");
            UiFactory.Place(_glow.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 30f), new Vector2(760f, 520f));

            // Expanding ring burst behind the level number.
            _ring = UiKit.Shape(_root, ShapeKind.Ring, UiTheme.Accent, 200f, "Ring");
            _ring.Thickness = 4f;
            _ring.Segments = 96;
            _ring.rectTransform.anchoredPosition = new Vector2(0f, 40f);

            _card = UiKit.Rect("Card", _root);
            UiFactory.Stretch(_card);

            _caption = UiKit.Text(_card, "LEVEL UP", 22, UiFont.Black, UiTheme.Accent,
                TextAnchor.MiddleCenter, 36f, "Caption");
            UiFactory.Place(_caption.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -10f), new Vector2(800f, 30f));
            _caption.gameObject.AddComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.6f);

            _level = UiKit.Text(_card, "", 150, UiFont.BlackItalic, Color.white, TextAnchor.MiddleCenter, 0f, "Level");
            UiFactory.Place(_level.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -40f), new Vector2(800f, 170f));
            // Gradient on the level number.
            _level.gameObject.AddComponent<UiGradient>().Set(UiTheme.AccentBright, Color.white);
            var shadow = _level.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0, 0, 0, 0.55f);
            shadow.effectDistance = new Vector2(0, -6);

            _chipRow = UiKit.Rect("Unlocks", _card);
            UiFactory.Place(_chipRow, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 20f), new Vector2(900f, 64f));

            for (int i = 0; i < MaxChips; i++)
            {
                var chip = UiKit.Panel(_chipRow, UiTheme.WithAlpha(UiTheme.PanelSolid, 0.92f), 12f, $"Chip{i}");
                chip.rectTransform.sizeDelta = new Vector2(260f, 64f);
                UiKit.Stroke(chip.rectTransform, UiTheme.WithAlpha(UiTheme.Accent, 0.6f), 12f);

                _chipKind[i] = UiKit.Text(chip.rectTransform, "", 11, UiFont.Black, UiTheme.Accent,
                    TextAnchor.UpperLeft, 22f, "Kind");
                UiKit.TopLeft(_chipKind[i].rectTransform, 18, 12, 230, 14);
                // Fit rather than clip.
                UiKit.FitLine(_chipKind[i], 8);

                _chipName[i] = UiKit.Text(chip.rectTransform, "", 22, UiFont.Black, UiTheme.Text, TextAnchor.UpperLeft, 4f, "Name");
                UiKit.TopLeft(_chipName[i].rectTransform, 17, 28, 230, 28);
                UiKit.FitLine(_chipName[i], 12);

                _chips[i] = chip;
                chip.gameObject.SetActive(false);
            }

            // Hidden until the first event.
            _root.gameObject.SetActive(false);

            // Static events; OnDestroy removes these handlers so a destroyed banner isn't invoked.
            GameEvents.LevelUp += OnLevelUp;
            GameEvents.ItemUnlocked += OnUnlocked;
            if (_modes != null) _modes.Restarted += Hide;
        }

        void OnDestroy()
        {
            GameEvents.LevelUp -= OnLevelUp;
            GameEvents.ItemUnlocked -= OnUnlocked;
            if (_modes != null) _modes.Restarted -= Hide;
        }

        /// <summary>
        /// True once the mode manager reports the session over.
        /// </summary>
        bool Suppressed => _modes != null && _modes.SessionEnded;

        void Hide()
        {
            _showing = false;
            _root.gameObject.SetActive(false);
        }

        void OnLevelUp(int level)
        {
            if (Suppressed) return;
            // A level-up arriving within 0.6 s of a showing level-up banner keeps that banner's
            // start time and chips. Chained level-ups then replace the number without replaying
            // the entrance.
            bool reuseWindow = _showing && _levelMode && Time.unscaledTime - _start < 0.6f;
            if (!reuseWindow) _chipCount = 0;
            _levelMode = true;
            _caption.text = "LEVEL UP";
            _level.text = level.ToString();
            _level.gameObject.SetActive(true);
            Begin(reuseWindow);
            UiAudio.Play(UiSound.LevelUp);
        }

        void OnUnlocked(UnlockKind kind, string id)
        {
            if (Suppressed) return;
            // Joins the current banner only if one is showing and began less than 0.15 s ago, or
            // 0.65 s ago for a level-up banner. An unlock 0.4 s after a level-up adds a chip to
            // it, while one 0.2 s after an unlock-only banner replaces that banner and drops its
            // chips.
            if (!_showing || !(Time.unscaledTime - _start < CollectWindow + (_levelMode ? 0.5f : 0f)))
            {
                _chipCount = 0;
                _levelMode = false;
                _caption.text = "UNLOCKED";
                _level.gameObject.SetActive(false);
                Begin(false);
                UiAudio.Play(UiSound.Unlock);
            }
            // A fifth or later chip in one banner is dropped.
            if (_chipCount >= MaxChips) return;

            int i = _chipCount++;
            _chipKind[i].text = MenuData.UnlockKindLabel(kind);
            _chipName[i].text = MenuData.UnlockName(kind, id).ToUpperInvariant();
            // Re-centres after each added chip, because Begin laid out the row before this chip
            // was counted.
            LayoutChips();
        }

        /// <summary>
        /// Centres the visible chips: total = n·260 + (n−1)·16, and the first centre is at −total/2
        /// + 130. For 3 chips total is 812, so the centres fall at −276, 0 and 276.
        /// </summary>
        void LayoutChips()
        {
            const float w = 260f, gap = 16f;
            float total = _chipCount * w + (_chipCount - 1) * gap;
            float x0 = -total * 0.5f + w * 0.5f;
            for (int i = 0; i < MaxChips; i++)
            {
                bool on = i < _chipCount;
                _chips[i].gameObject.SetActive(on);
                if (on) _chips[i].rectTransform.anchoredPosition = new Vector2(x0 + i * (w + gap), 32f);
            }
            // Without the level number, the row moves up 150 to fill that space.
            _chipRow.anchoredPosition = new Vector2(0f, _levelMode ? 0f : 150f);
        }

        /// <summary>
        /// keepTime keeps the earlier start, so a reused banner continues its animation instead of
        /// restarting it.
        /// </summary>
        void Begin(bool keepTime)
        {
            if (!keepTime) _start = Time.unscaledTime;
            _showing = true;
            _root.gameObject.SetActive(true);
            LayoutChips();
            // Applies the t = 0 pose at once, so a reactivated banner never shows a frame of its
            // old state.
            Animate(0f);
        }

        void Update()
        {
            if (!_showing) return;

            // Hide at the end of the hold, or as soon as the session has ended.
            float t = Time.unscaledTime - _start;
            if (t >= Hold || Suppressed) { Hide(); return; }
            Animate(t);
        }

        void Animate(float t)
        {
            const float inDur = 0.45f;
            float life = Mathf.Clamp01(t / inDur);
            // fade goes 0→1 from 2.95 s to 3.4 s; the alpha below also fades in over the first
            // 0.12 s.
            float fade = Mathf.Clamp01((t - (Hold - 0.45f)) / 0.45f);

            _group.alpha = Mathf.Clamp01(t / 0.12f) * (1f - fade);

            // Pop: overshoot past the settle point, easing back to 1, swelling slightly on the fade.
            float scale = Mathf.LerpUnclamped(0.6f, 1f, Ease.OutBack(life, 2.2f)) * (1f + 0.04f * fade);
            _card.localScale = new Vector3(scale, scale, 1f);

            // Ring bursts outward and thins out, riding the pop.
            float burst = Mathf.Clamp01(t / 0.9f);
            // Over 0.9 s the ring's diameter grows 120→760, its thickness drops 10→1 and its alpha
            // drops 0.9→0. It is hidden after that and never shown in unlock-only mode.
            float d = Mathf.Lerp(120f, 760f, Ease.OutCubic(burst));
            _ring.rectTransform.sizeDelta = new Vector2(d, d);
            _ring.Thickness = Mathf.Lerp(10f, 1f, burst);
            _ring.color = UiTheme.WithAlpha(UiTheme.Accent, (1f - burst) * 0.9f);
            _ring.gameObject.SetActive(_levelMode && burst < 1f);

            // Pulses with sin(5t), about every 1.26 s, between alpha 0.08 and 0.4 before the
            // fade-out scales it down.
            _glow.color = UiTheme.WithAlpha(UiTheme.Accent, 0.4f * (0.6f + 0.4f * Mathf.Sin(t * 5f)) * (1f - fade));

            // Unlock chips cascade in under the card.
            for (int i = 0; i < _chipCount; i++)
            {
                // Chip i starts 0.35 + 0.12·i s in and takes 0.3 s, so chip 2 animates from 0.59
                // to 0.89 s. A chip added later to a kept banner appears at whatever point t has
                // already reached.
                float k = Mathf.Clamp01((t - 0.35f - i * 0.12f) / 0.3f);
                var ct = _chips[i].rectTransform;
                float cs = Mathf.LerpUnclamped(0.7f, 1f, Ease.OutBack(k, 1.70158f));
                ct.localScale = new Vector3(cs, cs, 1f);
                var col = _chips[i].color;
                // Keeps the panel's colour and raises only its alpha, up to the 0.92 set in Build.
                col.a = 0.92f * k;
                _chips[i].color = col;
                _chipName[i].color = UiTheme.WithAlpha(UiTheme.Text, k);
                _chipKind[i].color = UiTheme.WithAlpha(UiTheme.Accent, k);
            }
        }
    }
}
