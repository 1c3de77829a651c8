/*
 * Builds one modal notice dialog under the app's UI root the first time Show is called, then
 * reuses it for later notices. Show fills in the title and body, draws it above its siblings,
 * plays the reveal, unlocks the cursor and focuses OK. CloseNow hides it and gives focus back to
 * the top front-end screen. When no services or UI root exist, the notice is only logged as a
 * warning. Escape, Enter or the OK button close it, and the shared instance is cleared when it is
 * destroyed or when the subsystem is registered.
 */
using HeadPoper.Core;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// A modal message dialog with a title, a reason and a single OK.
    /// </summary>
    public sealed class NetMessageDialog : MonoBehaviour
    {
        /// <summary>
        /// The one shared dialog. It stays null until the first Show that finds a UI root, and is
        /// reset by OnDestroy and ResetStatics.
        /// </summary>
        static NetMessageDialog _instance;

        UiReveal _reveal;
        Text _title, _body;
        Button _ok;
        bool _open;
        /// <summary>
        /// Unscaled time of the last Open. Update ignores keys for 0.25 seconds after this moment.
        /// </summary>
        float _openedAt;

        public static bool IsOpen => _instance != null && _instance._open;

        public static void Show(string title, string message)
        {
            var services = AppServices.Current;
            if (services == null || services.UiRoot == null)
            {
                Debug.LogWarning("[HeadPoper] " + title + ": " + message);
                return;
            }
            // The dialog is built only once. Later calls just refill and reopen the same object.
            if (_instance == null) _instance = Build(services.UiRoot);
            _instance.Open(title, message);
        }

        public static void Close()
        {
            if (_instance != null) _instance.CloseNow();
        }

        static NetMessageDialog Build(RectTransform parent)
        {
            var root = UiKit.Rect("NetMessageDialog", parent);
            UiFactory.Stretch(root, 0, 0, 0, 0);
            // The component sits on the full-screen root, so toggling this GameObject shows or
            // hides the whole overlay, dim layer included.
            var dialog = root.gameObject.AddComponent<NetMessageDialog>();

            var dim = UiKit.Fill(root, new Color(0.010f, 0.012f, 0.020f, 0.78f), "Dim");
            UiFactory.Stretch(dim.rectTransform, 0, 0, 0, 0);
            // The dim layer takes raycasts, so clicks cannot reach the UI behind the dialog while
            // it is open.
            dim.raycastTarget = true;

            var card = UiKit.Panel(root, UiTheme.PanelSolid, 18f, "Card");
            UiFactory.Place(card.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(760, 330));
            UiKit.Stroke(card.rectTransform, UiTheme.StrokeStrong, 18f, "Stroke");
            var c = card.rectTransform;
            UiKit.TopLeft(UiKit.Fill(c, UiTheme.Accent, "Bar").rectTransform, 48, 44, 36, 4);
            var tag = UiKit.Text(c, "MULTIPLAYER", 14, UiFont.Black, UiTheme.Accent, TextAnchor.MiddleLeft,
                30f, "Tag");
            UiKit.TopLeft(tag.rectTransform, 96, 35, 500, 22);
            dialog._title = UiKit.Text(c, string.Empty, 44, UiFont.BlackItalic, UiTheme.Text, TextAnchor.UpperLeft,
                2f, "Title");
            UiKit.TopLeft(dialog._title.rectTransform, 46, 70, 668, 56);
            UiKit.FitLine(dialog._title, 24);
            dialog._body = UiKit.Paragraph(c, string.Empty, 20, UiTheme.TextDim, TextAnchor.UpperLeft);
            UiKit.TopLeft(dialog._body.rectTransform, 48, 136, 664, 96);
            UiKit.FitBlock(dialog._body, 13);
            dialog._ok = UiKit.Button(c, "OK", ButtonStyle.Primary, new Vector2(200f, 56f),
                dialog.CloseNow, 20, "Ok");
            UiFactory.Place(dialog._ok.transform as RectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-46, 40), new Vector2(200, 56));

            dialog._reveal = UiReveal.On(root, Vector2.zero, 1f);
            // Starts hidden. Open reactivates it and runs the reveal.
            dialog._reveal.SetInstant(false);
            root.gameObject.SetActive(false);
            return dialog;
        }

        void Open(string title, string message)
        {
            // A null title falls back to "NOTICE", and every title is shown upper-case.
            _title.text = (title ?? "NOTICE").ToUpperInvariant();
            _body.text = message ?? string.Empty;
            // Moves it to the last sibling so it draws above everything else under the same
            // parent.
            transform.SetAsLastSibling();
            gameObject.SetActive(true);
            _reveal.SetInstant(false);
            _reveal.Show(0f, 0.2f);
            _open = true;
            _openedAt = Time.unscaledTime;
            CursorLock.Unlock();
            UiAudio.Play(UiSound.Deny, 1f, 1f);
            FrontEnd.Focus(_ok);
        }

        void CloseNow()
        {
            // Makes a second close a no-op, for example when OK and Enter arrive together, so the
            // back sound and focus change happen only once.
            if (!_open) return;
            _open = false;
            _reveal.SetInstant(false);
            gameObject.SetActive(false);
            UiAudio.Play(UiSound.Back, 1f, 1f);
            // Focus is restored only when a front-end screen is on top. Otherwise nothing takes
            // focus.
            if (FrontEnd.Current != null && FrontEnd.Current.Top != null)
                FrontEnd.Focus(FrontEnd.Current.Top.DefaultSelection);
        }

        void Update()
        {
            // Uses unscaled time so the delay and key handling still work when the time scale is
            // zero.
            if (!_open || Time.unscaledTime - _openedAt < 0.25f) return;
            var keyboard = Keyboard.current;
            if (keyboard != null && (keyboard.escapeKey.wasPressedThisFrame ||
                keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame))
                CloseNow();
        }

        void OnDestroy()
        {
            // Clears the static only if it still points at this object.
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so a stale instance from an
        /// earlier play session is dropped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { _instance = null; }
    }
}
