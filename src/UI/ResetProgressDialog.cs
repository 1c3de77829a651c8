/*
 * Shows a single, lazily built modal that resets all progression only after RESET has been held
 * for HoldSeconds. Show builds the dialog under the app's UI root on first use and reopens the
 * same instance after that. Pointer events on RESET and Enter/Space while RESET is focused feed a
 * shared hold timer in Update; that timer drives the fill width and calls Confirm once it reaches
 * the limit. Confirm asks ProgressionService to reset and, on success, shows a timed toast, clears
 * the front end's setup and returns to the title screen. The static instance is cleared on destroy
 * and at subsystem registration, so Show rebuilds it when needed.
 */
using System;
using HeadPoper.Core;
using HeadPoper.Progression;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// A press-and-hold confirmation for RESETTING ALL PROGRESS.
    ///
    ///   * The bar fills inside the RESET button, drawn behind its label.
    ///   * Holding the pointer on RESET fills it; so does holding Enter/Space while RESET is
    ///     focused. Letting go drains the fill instead of clearing it at once.
    ///   * Escape closes the dialog without touching anything.
    ///   * Once the fill reaches <see cref="HoldSeconds"/> the progress is reset.
    /// </summary>
    public sealed class ResetProgressDialog : MonoBehaviour
    {
        public const float HoldSeconds = 1.5f;

        /// <summary>
        /// The one dialog shared by all static entry points; null until the first successful Show
        /// or after the dialog is destroyed.
        /// </summary>
        static ResetProgressDialog _instance;

        UiReveal _reveal;
        Button _cancel;
        Button _reset;
        RectTransform _fill;
        Text _toast;
        float _toastUntil;
        /// <summary>
        /// _open gates all input handling in Update, while the GameObject may stay active after
        /// Confirm so the toast timer keeps running.
        /// </summary>
        bool _open;
        bool _pointerHeld;
        float _hold;
        float _openedAt;

        public static bool IsOpen => _instance != null && _instance._open;

        // ---------------------------------------------------------------------------
        // Construction
        // ---------------------------------------------------------------------------

        public static void Show()
        {
            AppServices services = AppServices.Current;
            if (services == null || services.UiRoot == null)
            {
                // Without services or a UI root there is nowhere to parent the dialog, so the
                // request is dropped silently.
                return;
            }

            if (_instance == null)
            {
                _instance = Build(services.UiRoot);
            }

            _instance.Open();
        }

        /// <summary>
        /// Skips the hold and resets at once, whether or not the dialog is currently open.
        /// </summary>
        public static void ConfirmNow()
        {
            if (_instance != null)
            {
                _instance.Confirm();
            }
        }

        /// <summary>
        /// Sets only the visual fill; _hold is untouched, so while the dialog is open the next
        /// Update overwrites this with the real hold.
        /// </summary>
        public static void PreviewHold(float t)
        {
            if (_instance != null)
            {
                _instance.SetFill(t);
            }
        }

        static ResetProgressDialog Build(RectTransform parent)
        {
            RectTransform root = UiKit.Rect("ResetProgressDialog", parent);
            UiFactory.Stretch(root, 0f, 0f, 0f, 0f);
            ResetProgressDialog dialog = root.gameObject.AddComponent<ResetProgressDialog>();

            Image dim = UiKit.Fill(root, new Color(0.010f, 0.012f, 0.020f, 0.82f), "Dim");
            UiFactory.Stretch(dim.rectTransform, 0f, 0f, 0f, 0f);
            // The dim layer takes raycasts so clicks cannot reach UI behind the dialog.
            dim.raycastTarget = true;

            Image card = UiKit.Panel(root, UiTheme.PanelSolid, 18f, "Card");
            UiFactory.Place(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(760f, 400f));
            UiKit.Stroke(card.rectTransform, UiTheme.StrokeStrong, 18f, "Stroke");

            RectTransform panel = card.rectTransform;
            Image bar = UiKit.Fill(panel, UiTheme.Headshot, "Bar");
            UiKit.TopLeft(bar.rectTransform, 48f, 44f, 36f, 4f);

            Text tag = UiKit.Text(panel, "DANGER ZONE", 14, UiFont.Black, UiTheme.Headshot, TextAnchor.MiddleLeft, 30f, "Tag");
            UiKit.TopLeft(tag.rectTransform, 96f, 35f, 500f, 22f);

            Text heading = UiKit.Text(panel, "RESET ALL PROGRESS?", 44, UiFont.BlackItalic, UiTheme.Text, TextAnchor.UpperLeft, 2f, "Title");
            UiKit.TopLeft(heading.rectTransform, 46f, 70f, 668f, 56f);
            UiKit.FitLine(heading, 24);

            Text body = UiKit.Paragraph(
                panel,
                "Your level, XP, unlocked guns, challenge stars, stats, achievements, finishes and titles "
                + "will be wiped. Settings are kept. The old profile is archived next to the new one.\n\n"
                + "Hold RESET for 1.5 seconds to confirm.",
                20, UiTheme.TextDim, TextAnchor.UpperLeft);
            UiKit.TopLeft(body.rectTransform, 48f, 136f, 664f, 150f);
            UiKit.FitBlock(body, 13);

            dialog._cancel = UiKit.Button(panel, "CANCEL", ButtonStyle.Primary, new Vector2(200f, 56f), dialog.CloseNow, 20, "Cancel");
            UiFactory.Place(dialog._cancel.transform as RectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-46f, 40f), new Vector2(200f, 56f));

            // RESET gets no click handler; only the pointer and key hold in Update can trigger the
            // reset.
            dialog._reset = UiKit.Button(panel, "RESET", ButtonStyle.Secondary, new Vector2(200f, 56f), null, 20, "Reset");
            RectTransform resetRect = dialog._reset.transform as RectTransform;
            UiFactory.Place(resetRect, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-262f, 40f), new Vector2(200f, 56f));

            // The hold fill goes behind the label, just above the button background.
            Image holdFill = UiKit.Fill(resetRect, new Color(UiTheme.Headshot.r, UiTheme.Headshot.g, UiTheme.Headshot.b, 0.85f), "HoldFill");
            holdFill.raycastTarget = false;
            dialog._fill = holdFill.rectTransform;
            // With anchors spanning the full height at x 0 and a left pivot, sizeDelta.x becomes
            // the fill width growing rightward from the button's left edge.
            dialog._fill.anchorMin = Vector2.zero;
            dialog._fill.anchorMax = new Vector2(0f, 1f);
            dialog._fill.pivot = new Vector2(0f, 0.5f);
            dialog._fill.anchoredPosition = Vector2.zero;
            dialog._fill.sizeDelta = Vector2.zero;
            dialog._fill.SetSiblingIndex(1);

            // The button's label is moved back on top of the fill.
            UiButtonFx fx = dialog._reset.GetComponent<UiButtonFx>();
            if (fx != null && fx.label != null)
            {
                fx.label.color = UiTheme.Headshot;
                fx.label.transform.SetAsLastSibling();
            }

            // Pointer press and release on RESET drive the hold.
            EventTrigger trigger = dialog._reset.gameObject.AddComponent<EventTrigger>();
            AddTrigger(trigger, EventTriggerType.PointerDown, () => dialog._pointerHeld = true);
            AddTrigger(trigger, EventTriggerType.PointerUp, () => dialog._pointerHeld = false);
            // Dragging the pointer off RESET ends the hold just as releasing it does.
            AddTrigger(trigger, EventTriggerType.PointerExit, () => dialog._pointerHeld = false);

            dialog._reveal = UiReveal.On(root, Vector2.zero, 1f);
            dialog._reveal.SetInstant(false);
            // The dialog starts hidden and inactive; Open reactivates it.
            root.gameObject.SetActive(false);

            // The status toast lives outside the dialog: it is what remains on screen AFTER the
            // dialog has closed, and parenting it under it would mean it vanished with it.
            dialog._toast = UiKit.Text(parent, "PROGRESS RESET", 24, UiFont.Black, UiTheme.Text, TextAnchor.MiddleCenter, 2f, "ResetToast");
            UiFactory.Place(dialog._toast.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -90f), new Vector2(460f, 56f));
            dialog._toast.raycastTarget = false;
            dialog._toast.gameObject.SetActive(false);

            return dialog;
        }

        static void AddTrigger(EventTrigger trigger, EventTriggerType type, Action action)
        {
            EventTrigger.Entry entry = new EventTrigger.Entry { eventID = type };
            // The event data is discarded, since every trigger here only flips the pointer flag.
            entry.callback.AddListener(_ => action());
            trigger.triggers.Add(entry);
        }

        // ---------------------------------------------------------------------------
        // Open / close / confirm
        // ---------------------------------------------------------------------------

        void Open()
        {
            // Moving to the last sibling draws the dialog above everything else under the UI root.
            transform.SetAsLastSibling();
            gameObject.SetActive(true);
            _reveal.SetInstant(false);
            _reveal.Show(0f, 0.2f);
            _open = true;
            // Resetting the hold and pointer flag here means a partial hold from an earlier
            // opening never carries over.
            _hold = 0f;
            _pointerHeld = false;
            _openedAt = Time.unscaledTime;
            SetFill(0f);

            CursorLock.Unlock();
            UiAudio.Play(UiSound.Deny, 1f, 1f);
            // Focus starts on CANCEL, so Enter or Space does not start a hold until the user moves
            // focus to RESET.
            FrontEnd.Focus(_cancel);
        }

        void CloseNow()
        {
            // Guards against a second close, which would replay the back sound.
            if (!_open)
            {
                return;
            }

            _open = false;
            _hold = 0f;
            gameObject.SetActive(false);
            UiAudio.Play(UiSound.Back, 1f, 1f);
        }

        void Confirm()
        {
            ProgressionService progression = ProgressionService.Current;
            bool didReset = progression != null && progression.ResetProgress();

            // The dialog closes either way. On failure there is no sound, toast or navigation.
            // It is hidden rather than deactivated, so its Update keeps running to hide the toast.
            _open = false;
            _reveal.SetInstant(false);

            if (!didReset)
            {
                return;
            }

            UiAudio.Play(UiSound.Click, 1f, 1f);

            _toast.transform.SetAsLastSibling();
            _toast.gameObject.SetActive(true);
            _toastUntil = Time.unscaledTime + 2.5f;

            FrontEnd hall = FrontEnd.Current;
            if (hall != null)
            {
                // The previous primary, secondary and arena choices are cleared before
                // EnsureDefaults runs on the emptied setup.
                hall.Setup.Primary = null;
                hall.Setup.Secondary = null;
                hall.Setup.ArenaId = null;
                hall.Setup.EnsureDefaults();

                // A wipe takes you back to the title screen.
                hall.BackToTitle();
            }
        }

        void SetFill(float t)
        {
            if (_fill == null)
            {
                return;
            }

            // The width is read from the RESET button each call, so the fill matches the button's
            // current size; for a 200 px button and t 0.5 the fill is 100 px wide.
            float width = (_reset.transform as RectTransform).rect.width;
            _fill.sizeDelta = new Vector2(width * Mathf.Clamp01(t), 0f);
        }

        // ---------------------------------------------------------------------------
        // Per-frame
        // ---------------------------------------------------------------------------

        void Update()
        {
            // The toast check comes before the _open check, so the toast still expires 2.5 s after
            // a successful reset, once the dialog is no longer open.
            if (_toast != null && _toast.gameObject.activeSelf && Time.unscaledTime > _toastUntil)
            {
                _toast.gameObject.SetActive(false);
            }

            // Input is ignored for the first 0.25 s after opening, so a key or pointer already
            // down at that moment does not count toward the hold or close the dialog.
            if (!_open || Time.unscaledTime - _openedAt < 0.25f)
            {
                return;
            }

            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                CloseNow();
                return;
            }

            // Holding Enter/Space counts as the same hold as holding the pointer, but only
            // while RESET is the focused button.
            bool keyHeld = keyboard != null
                && EventSystem.current != null
                && EventSystem.current.currentSelectedGameObject == _reset.gameObject
                && (keyboard.enterKey.isPressed || keyboard.spaceKey.isPressed);

            if (_pointerHeld || keyHeld)
            {
                _hold += Time.unscaledDeltaTime;
            }
            else
            {
                // Releasing drains at three times the fill rate; a hold of 0.9 s (fill 0.6)
                // empties in 0.3 s, and the Max keeps it from going below zero.
                _hold = Mathf.Max(0f, _hold - Time.unscaledDeltaTime * 3f);
            }

            SetFill(_hold / HoldSeconds);

            // Confirm clears _open, so later frames return early and cannot confirm twice; Open
            // resets _hold before the next use.
            if (_hold >= HoldSeconds)
            {
                Confirm();
            }
        }

        void OnDestroy()
        {
            // Only the tracked instance clears the static, so destroying some other copy leaves
            // the live dialog registered.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// Runs before the first scene loads, so a play session never starts with a dialog
        /// reference left from an earlier session when statics survive between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _instance = null;
        }
    }
}
