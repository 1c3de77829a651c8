using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// One screen of the front end.
    /// </summary>
    public abstract class MenuScreen : MonoBehaviour
    {
        protected FrontEnd Nav { get; private set; }
        /// <summary>
        /// Header entries play before anything in _stagger, and their order numbers push every body
        /// item later.
        /// </summary>
        readonly List<UiReveal> _header = new List<UiReveal>(2);
        readonly List<UiReveal> _stagger = new List<UiReveal>(16);
        PlayerChip _chip;
        Text _title, _subtitle;

        public RectTransform Root => (RectTransform)transform;
        public UiReveal Reveal { get; private set; }
        public virtual bool WantsBackdrop => true;
        /// <summary>Pad cursor target when this screen shows. Null leaves the cursor off.</summary>
        public virtual Selectable DefaultSelection => null;

        internal void Init(FrontEnd nav)
        {
            Nav = nav;
            UiFactory.Stretch(Root);
            Reveal = UiReveal.On(Root, new Vector2(80f, 0f));
            Reveal.SetInstant(false);
            Build();
        }

        protected abstract void Build();
        public virtual void OnShow() { }
        public virtual void OnHide() { }

        /// <summary>Screen-local reaction to cancel. Return true to consume it; false pops normally.</summary>
        public virtual bool HandleBack() => false;

        /// <summary>
        /// Header first so the eye lands on the title, then whatever the screen registered.
        /// Stepped per item rather than all landing on the same frame.
        /// </summary>
        internal void PlayStagger()
        {
            for (int i = 0; i < _header.Count; i++) Play(_header[i], i);
            for (int i = 0; i < _stagger.Count; i++) Play(_stagger[i], i + _header.Count);
            _chip?.Refresh();
        }

        static void Play(UiReveal reveal, int order)
        {
            // Null reveals and ones whose object was deactivated are skipped, so a row the screen
            // hid stays hidden on replay.
            if (reveal == null || !reveal.gameObject.activeSelf) return;

            reveal.SetInstant(false);
            reveal.gameObject.SetActive(true);
            // Delay grows 0.045 s per item and stops growing at order 14: order 0 waits 0.06 s,
            // order 3 waits 0.195 s, and order 14 or later waits 0.69 s.
            reveal.Show(0.06f + Mathf.Min(order, 14) * 0.045f, 0.38f);
        }

        protected UiReveal Stagger(RectTransform rt, Vector2 offset, float scaleFrom = 1f)
        {
            var reveal = UiReveal.On(rt, offset, scaleFrom);
            // Parked until PlayStagger, or they would be visible while everything else is
            // still fading.
            reveal.SetInstant(true);
            // A reveal already in the list is not added again, so it never plays twice in one
            // pass.
            if (!_stagger.Contains(reveal)) _stagger.Add(reveal);
            return reveal;
        }

        /// <summary>
        /// For screens that rebuild their body rows: the old rows are destroyed by the caller,
        /// so their registrations must go too or the list keeps references to dead GameObjects
        /// and replays them on the next show.
        /// </summary>
        protected void ClearStagger() => _stagger.Clear();

        protected void BuildHeader(string title, string subtitle)
        {
            var header = UiKit.Rect("Header", Root);
            UiKit.TopLeft(header, 96f, 54f, 1200f, 150f);

            // Styled as a button, not a chip: it is the one clickable control on screen and it
            // must read as one. A mouse user otherwise has no way to leave a screen at all.
            var back = UiKit.Button(header, "‹  BACK", ButtonStyle.Ghost,
                new Vector2(132f, 40f), () => Nav.Back(), 16, "Back");
            // Shifted 14 left so the label, inset 14 below, lines up with the title at x 0.
            UiKit.TopLeft((RectTransform)back.transform, -14f, 0f, 132f, 40f);
            // Ghost centres its label, which reads as a caption rather than a back arrow.
            var lbl = back.GetComponent<UiButtonFx>().label;
            lbl.alignment = TextAnchor.MiddleLeft;
            lbl.rectTransform.offsetMin = new Vector2(14f, 0f);
            back.GetComponent<UiButtonFx>().clickSound = UiSound.Back;

            var esc = UiKit.KeyCap(header, "ESC", 24f);
            UiKit.TopLeft(esc, 100f, 8f, esc.sizeDelta.x, 24f);

            _title = UiKit.Text(header, title.ToUpperInvariant(), 64, UiFont.Black, UiTheme.Text,
                TextAnchor.UpperLeft, 4f, "Title");
            UiKit.TopLeft(_title.rectTransform, 0f, 48f, 1100f, 76f);

            _subtitle = UiKit.Text(header, subtitle ?? string.Empty, 20, UiFont.Regular, UiTheme.TextDim,
                TextAnchor.UpperLeft, 0f, "Subtitle");
            UiKit.TopLeft(_subtitle.rectTransform, 2f, 124f, 1100f, 28f);

            // The header block goes in first and the chip second, so the title plays at order 0
            // and the chip at order 1.
            _header.Add(UiReveal.On(header, new Vector2(-30f, 0f)));

            // Player chip sits top-right.
            _chip = PlayerChip.Create(Root);
            UiFactory.Place(_chip.Root, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-96f, -58f), _chip.Root.sizeDelta);
            _header.Add(UiReveal.On(_chip.Root, new Vector2(30f, 0f)));
        }

        protected void SetTitle(string title, string subtitle)
        {
            // A null argument leaves that line as it is. Before BuildHeader has run, neither line
            // exists, so nothing changes.
            if (_title != null && title != null) _title.text = title.ToUpperInvariant();
            if (_subtitle != null && subtitle != null) _subtitle.text = subtitle;
        }

        RectTransform FindChild(string childName)
        {
            // This includes inactive objects and Root itself. With duplicate names, the first in
            // hierarchy order wins.
            var all = Root.GetComponentsInChildren<RectTransform>(true);
            for (int i = 0; i < all.Length; i++) if (all[i].name == childName) return all[i];
            return null;
        }

        /// <summary>Drive a stepper by its RectTransform name; d is -1 or +1.</summary>
        public bool ClickStepper(string stepperName, int d)
        {
            var go = FindChild(stepperName);
            if (go == null) return false;
            // Only active buttons count. The first is taken as decrement and the last as
            // increment, so fewer than two means no usable stepper.
            var direct = go.GetComponentsInChildren<Button>(false);
            if (direct.Length < 2) return false;
            var b = d < 0 ? direct[0] : direct[direct.Length - 1];
            if (!b.IsInteractable() || !b.isActiveAndEnabled) return false;
            b.onClick.Invoke();
            return true;
        }

        /// <summary>The centre text of a stepper, for tests. Null if the stepper is gone.</summary>
        public string StepperValue(string stepperName)
        {
            var go = FindChild(stepperName);
            if (go == null) return null;
            var texts = go.GetComponentsInChildren<Text>(true);
            // Only a Text that is a direct child is the value. Button labels sit one level deeper
            // and are skipped.
            for (int i = 0; i < texts.Length; i++)
                if (texts[i].transform.parent == go) return texts[i].text;
            return null;
        }

        public bool ClickButton(string buttonName)
        {
            var go = FindChild(buttonName);
            var b = go != null ? go.GetComponent<Button>() : null;
            // The lookup also finds inactive buttons, so they are rejected here instead of being
            // clicked.
            if (b == null || !b.isActiveAndEnabled || !b.IsInteractable()) return false;
            b.onClick.Invoke();
            return true;
        }

        /// <summary>
        /// Bottom-right primary action, placed the same way on every screen. Default width fits
        /// Continue/Start; wider labels pass their own.
        /// </summary>
        protected Button BottomRightButton(string label, ButtonStyle style,
            UnityEngine.Events.UnityAction onClick, float width = 300f)
        {
            var btn = UiKit.Button(Root, label, style, new Vector2(width, 64f), onClick, 22, "Cta");
            // Anchored bottom-right with the same 96 margin the header uses on the left.
            UiFactory.Place((RectTransform)btn.transform, new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-96f, 64f), new Vector2(width, 64f));
            return btn;
        }
    }
}
