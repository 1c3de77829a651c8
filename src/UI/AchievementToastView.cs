/*
 * Shows achievement unlocks as a toast card, one at a time, that slides in, holds and then fades
 * out. Create builds the card under a stretched rect and subscribes to the service's Earned event.
 * Earned, ShowRetroSummary and Enqueue all push Items onto one queue. When idle, LateUpdate
 * dequeues the next item and Begin fills the card and picks a screen corner from the game flow
 * state. LateUpdate then drives the whole animation from unscaled time, so it keeps running when
 * time scale is changed.
 */
using System.Collections.Generic;
using System.Text;
using HeadPoper.Achievements;
using HeadPoper.Core;
using HeadPoper.Core.Flow;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    public sealed class AchievementToastView : MonoBehaviour
    {
        /// <summary>
        /// Phase lengths in seconds. HoldBusy replaces Hold when more items are already waiting as
        /// a toast begins, so a backlog drains faster. A lone toast lasts 0.38 + 3.4 + 0.3 = 4.08
        /// s.
        /// </summary>
        private const float InTime = 0.38f;
        private const float OutTime = 0.3f;
        private const float Hold = 3.4f;
        private const float HoldBusy = 2.1f;
        private const float Width = 660f;
        private const float Height = 108f;

        /// <summary>
        /// Set to the most recently built view; cleared on destroy and by ResetStatics.
        /// </summary>
        public static AchievementToastView Current { get; private set; }

        private readonly Queue<Item> _queue = new Queue<Item>();
        private readonly StringBuilder _sb = new StringBuilder(96);
        private AchievementService _service;

        private RectTransform _card;
        private CanvasGroup _group;
        private Image _stroke;
        private Image _shine;
        private Image _sideGlow;
        private RectTransform _iconSlot;
        private RectTransform _icon;
        private Text _caption;
        private Text _name;
        private Text _reward;

        /// <summary>
        /// Null means no toast is showing. _start is the unscaled time Begin ran, and _hold is the
        /// hold length chosen for this toast.
        /// </summary>
        private Item _current;
        private float _start;
        private float _hold;
        /// <summary>
        /// Snapshot of the flow state taken in Begin; it decides both the anchor corner and the
        /// slide direction in LateUpdate.
        /// </summary>
        private bool _inGame = true;
        private bool _results;

        public static AchievementToastView Create(RectTransform parent, AchievementService service)
        {
            RectTransform rect = UiFactory.Rect("AchievementToast", parent);
            UiFactory.Stretch(rect);
            AchievementToastView view = rect.gameObject.AddComponent<AchievementToastView>();
            view.Build(service);
            return view;
        }

        private void Build(AchievementService service)
        {
            Current = this;
            _service = service;
            RectTransform root = (RectTransform)transform;

            _group = gameObject.AddComponent<CanvasGroup>();
            // The toast never takes clicks or focus away from UI underneath it.
            _group.blocksRaycasts = false;
            _group.interactable = false;

            _card = UiKit.Rect("Card", root);
            UiFactory.Place(_card, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0, -110), new Vector2(Width, Height));
            UiFactory.Stretch(UiKit.Sprite(_card, UiTheme.Glow, new Color(0, 0, 0, .55f), "Shadow").rectTransform, -90, -70, -90, -50);
            UiFactory.Stretch(UiKit.Panel(_card, UiTheme.PanelSolid, 16, "Background").rectTransform);

            RectTransform clip = UiKit.Rect("Clip", _card);
            UiFactory.Stretch(clip);
            // RectMask2D clips the side glow and the rotated, oversized shine to the card's
            // bounds.
            clip.gameObject.AddComponent<RectMask2D>();

            _sideGlow = UiKit.Sprite(clip, UiTheme.FadeRight, UiTheme.WithAlpha(UiTheme.Gold, .22f), "SideGlow");
            UiFactory.Place(_sideGlow.rectTransform, new Vector2(0, .5f), new Vector2(0, .5f), Vector2.zero, new Vector2(300, Height));

            // Starts fully transparent; LateUpdate sweeps it across the card and fades it in and
            // out.
            _shine = UiKit.Sprite(clip, UiTheme.Glow, new Color(1, 1, 1, 0), "Shine");
            UiFactory.Place(_shine.rectTransform, new Vector2(0, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(160, Height * 2.4f));
            _shine.rectTransform.localRotation = Quaternion.Euler(0, 0, -18f);

            _stroke = UiKit.Stroke(_card, UiTheme.WithAlpha(UiTheme.Gold, .8f), 16f, "Stroke");

            _iconSlot = UiKit.Rect("Icon", _card);
            UiFactory.Place(_iconSlot, new Vector2(0, .5f), new Vector2(.5f, .5f), new Vector2(56, 0), new Vector2(76, 76));

            _caption = UiKit.Text(_card, string.Empty, 13, UiFont.Black, UiTheme.Gold, TextAnchor.UpperLeft, 24, "Caption");
            UiKit.TopLeft(_caption.rectTransform, 112, 16, 528, 18);
            UiKit.FitLine(_caption, 9);

            _name = UiKit.Text(_card, string.Empty, 30, UiFont.Black, UiTheme.Text, TextAnchor.UpperLeft, 2, "Name");
            UiKit.TopLeft(_name.rectTransform, 110, 34, 530, 38);
            UiKit.FitLine(_name, 16);

            _reward = UiKit.Text(_card, string.Empty, 15, UiFont.Bold, UiTheme.TextDim, TextAnchor.UpperLeft, 4, "Reward");
            UiKit.TopLeft(_reward.rectTransform, 112, 74, 528, 22);
            UiKit.FitLine(_reward, 10);

            // Hidden until the first item begins.
            _group.alpha = 0f;
            _card.gameObject.SetActive(false);

            // Without a service, only ShowRetroSummary and Enqueue can feed the queue.
            if (_service != null) _service.Earned += OnEarned;
        }

        private void OnDestroy()
        {
            // Unsubscribes so the service stops calling into a destroyed view.
            if (_service != null) _service.Earned -= OnEarned;
            if (Current == this) Current = null;
        }

        private void OnEarned(AchievementDefinition def, bool retro)
        {
            // Retroactive awards are ignored here; they are shown only if passed to
            // ShowRetroSummary or Enqueue.
            if (retro) return;
            _queue.Enqueue(new Item { Def = def });
        }

        public void ShowRetroSummary(List<AchievementDefinition> awarded)
        {
            if (awarded == null || awarded.Count == 0) return;
            // One or two awards get their own toasts. Three or more collapse into a single summary
            // item with a null Def, e.g. awards worth 50, 100 and 250 XP become one toast reading
            // 3 achievements and +400 XP.
            if (awarded.Count <= 2)
            {
                for (int i = 0; i < awarded.Count; i++) _queue.Enqueue(new Item { Def = awarded[i] });
                return;
            }
            int xp = 0;
            for (int i = 0; i < awarded.Count; i++) xp += awarded[i].Xp;
            _queue.Enqueue(new Item { SummaryCount = awarded.Count, SummaryXp = xp });
        }

        public void Enqueue(AchievementDefinition def)
        {
            if (def != null) _queue.Enqueue(new Item { Def = def });
        }

        /// <summary>
        /// True while a toast is on screen or still waiting in the queue.
        /// </summary>
        public bool Busy { get { return _current != null || _queue.Count > 0; } }

        private void Begin(Item item)
        {
            _current = item;
            _start = Time.unscaledTime;
            // The item was already dequeued, so Count counts only the toasts after this one.
            _hold = _queue.Count > 0 ? HoldBusy : Hold;
            // Moves the toast to the end of its parent's children so it draws over its siblings.
            transform.SetAsLastSibling();

            // The previous medallion is destroyed before a new one is built in the same slot.
            if (_icon != null) Destroy(_icon.gameObject);

            if (item.Def != null)
            {
                AchievementDefinition def = item.Def;
                Color tier = AchievementIcon.TierColor(def.Tier);

                _icon = AchievementIcon.Create(_iconSlot, def, 76f, true, "Medallion");
                UiFactory.Stretch(_icon);

                _sb.Clear().Append("ACHIEVEMENT UNLOCKED");
                // A tiered award gets its tier label appended. An untiered hidden award gets a
                // secret tag instead. Otherwise the caption stays plain.
                if (def.Tier != AchievementTier.None) _sb.Append("  ·  ").Append(def.TierLabel);
                else if (def.Hidden) _sb.Append("  ·  SECRET");
                _caption.text = _sb.ToString();
                _caption.color = tier;

                _name.text = def.Name.ToUpperInvariant();

                // Builds the XP amount formatted by UiKit.Thousands, followed by one dot-separated
                // label per cosmetic reward.
                _sb.Clear().Append('+').Append(UiKit.Thousands(def.Xp)).Append(" XP");
                for (int i = 0; i < def.Rewards.Count; i++)
                {
                    _sb.Append("   ·   ").Append(CosmeticCatalog.RewardLabel(def.Rewards[i]));
                }
                _reward.text = _sb.ToString();
                _reward.color = def.Rewards.Count > 0 ? UiTheme.Text : UiTheme.TextDim;

                _stroke.color = UiTheme.WithAlpha(tier, .8f);
                _sideGlow.color = UiTheme.WithAlpha(tier, .22f);
            }
            else
            {
                // A summary item has no definition, so a placeholder gold challenge definition
                // exists only to render a medallion.
                AchievementDefinition summary = new AchievementDefinition { Id = "summary", Category = AchievementCategory.Challenges, Tier = AchievementTier.Gold };
                _icon = AchievementIcon.Create(_iconSlot, summary, 76f, true, "Medallion");
                UiFactory.Stretch(_icon);

                _caption.text = "WELCOME BACK  ·  AWARDED FROM YOUR PLAY SO FAR";
                _caption.color = UiTheme.Gold;
                _name.text = item.SummaryCount + " ACHIEVEMENTS UNLOCKED";
                _reward.text = "+" + UiKit.Thousands(item.SummaryXp) + " XP   ·   See Achievements for rewards";
                _reward.color = UiTheme.Text;
                _stroke.color = UiTheme.WithAlpha(UiTheme.Gold, .8f);
                _sideGlow.color = UiTheme.WithAlpha(UiTheme.Gold, .22f);
            }

            FlowState state = GameFlow.State;
            _inGame = state == FlowState.InGame;
            _results = state == FlowState.Results;

            // In game the card sits at top centre, on the results screen at bottom left, and
            // elsewhere at bottom right. The pivot matches the anchor so the offsets in LateUpdate
            // are measured from that corner.
            Vector2 corner = _inGame ? new Vector2(.5f, 1f) : _results ? new Vector2(0, 0) : new Vector2(1, 0);
            _card.anchorMin = _card.anchorMax = corner;
            _card.pivot = corner;
            _card.gameObject.SetActive(true);

            UiAudio.Play(UiSound.Achievement, 1f, 1f);
        }

        private void LateUpdate()
        {
            if (_current == null)
            {
                if (_queue.Count == 0) return;
                // The new item animates in the same frame from t = 0 rather than waiting a frame.
                Begin(_queue.Dequeue());
            }

            float t = Time.unscaledTime - _start;
            float total = InTime + _hold + OutTime;
            // After the fade-out the card is hidden, and the next queued item begins on the
            // following frame.
            if (t >= total)
            {
                _current = null;
                _group.alpha = 0f;
                _card.gameObject.SetActive(false);
                return;
            }

            float alpha, slide, scale;
            if (t < InTime)
            {
                // Slide-in with overshoot. Alpha reaches 1 at 0.228 s, 60% of InTime, while the
                // slide and scale settle.
                float k = Ease.OutBack(t / InTime, 1.6f);
                alpha = Mathf.Clamp01(t / 0.228f);
                slide = Mathf.LerpUnclamped(60f, 0f, k);
                scale = Mathf.LerpUnclamped(0.86f, 1f, k);
            }
            else if (t < InTime + _hold)
            {
                alpha = 1f;
                slide = 0f;
                scale = 1f;
            }
            else
            {
                // k runs from 0 to 1 over OutTime, fading the card out, pushing it 40 px and
                // shrinking it by 5%.
                float k = Ease.InCubic((t - InTime - _hold) / OutTime);
                alpha = 1f - k;
                slide = k * 40f;
                scale = 1f - 0.05f * k;
            }

            _group.alpha = alpha;
            // A positive slide moves the card toward its screen edge. In game, y = -110 + 60 = -50
            // at the start, nearer the top. At the bottom corners, y = 126 - 60 = 66 or 112 - 60 =
            // 52 at the start, nearer the bottom.
            _card.anchoredPosition = _inGame
                ? new Vector2(0, -110 + slide)
                : _results ? new Vector2(96, 126 - slide) : new Vector2(-96, 112 - slide);
            _card.localScale = new Vector3(scale, scale, 1f);

            // The shine travels from x = -120 to 780, across the 660-wide card, between 0.15 s and
            // 0.85 s. Its alpha follows a sine arch that peaks at 0.22 halfway through and is zero
            // outside the sweep.
            float sp = Mathf.Clamp01((t - 0.15f) / 0.7f);
            _shine.rectTransform.anchoredPosition = new Vector2(Mathf.Lerp(-120f, 780f, sp), 0f);
            _shine.color = new Color(1, 1, 1, sp > 0f && sp < 1f ? 0.22f * Mathf.Sin(sp * Mathf.PI) : 0f);

            // The icon holds at 0.4 scale until 0.08 s, then pops to 1 with a strong overshoot,
            // finishing at 0.53 s.
            float pop = Mathf.Clamp01((t - 0.08f) / 0.45f);
            float iconScale = pop <= 0f ? 0.4f : Mathf.LerpUnclamped(0.4f, 1f, Ease.OutBack(pop, 2.4f));
            if (_icon != null) _icon.localScale = new Vector3(iconScale, iconScale, 1f);
        }

        /// <summary>
        /// Clears the static at startup so a stale reference cannot outlive a play session when
        /// domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Current = null;
        }

        /// <summary>
        /// Either Def is set for a single award, or Def is null and the Summary fields describe a
        /// grouped retro award.
        /// </summary>
        private sealed class Item
        {
            public AchievementDefinition Def;
            public int SummaryCount;
            public int SummaryXp;
        }
    }
}
