// Stand-in for uGUI's InputField (UnityEngine.UI): real editing at the end of the text. Clicking or selecting
// focuses it and selects the whole text, which the first typed character or Backspace replaces; typed
// characters go through onValidateInput (or the content type's rule) and the character limit; Backspace
// deletes, Enter commits (onEndEdit, onSubmit), Escape restores the text it had, and losing the selection
// commits. Keys come from the Keyboard; whole strings from the runner through UiProbe.Type.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace UnityEngine.UI
{
    public class InputField : Selectable, IUpdateSelectedHandler, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }

        private string _text = string.Empty;
        private string _original = string.Empty;
        private Text _textComponent;
        private Graphic _placeholder;
        private int _characterLimit;
        private bool _focused;
        private bool _allSelected;

        protected InputField() { }

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public OnValidateInput onValidateInput { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public bool readOnly { get; set; }
        public bool isFocused => _focused;

        public string text
        {
            get => _text;
            set => SetText(value, true);
        }

        public int characterLimit
        {
            get => _characterLimit;
            set { _characterLimit = Math.Max(0, value); SetText(_text, true); }
        }

        public Text textComponent
        {
            get => _textComponent;
            set { _textComponent = value; UpdateLabel(); }
        }

        public Graphic placeholder
        {
            get => _placeholder;
            set { _placeholder = value; UpdateLabel(); }
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        private void SetText(string value, bool notify)
        {
            value ??= string.Empty;
            if (lineType == LineType.SingleLine) value = value.Replace("\n", string.Empty).Replace("\r", string.Empty);
            if (_characterLimit > 0 && value.Length > _characterLimit) value = value.Substring(0, _characterLimit);
            if (_text == value) return;
            _text = value;
            UpdateLabel();
            if (notify) onValueChanged.Invoke(_text);
        }

        /// <summary>The text component shows the text (masked for passwords), the placeholder shows when it is empty.</summary>
        private void UpdateLabel()
        {
            if (_textComponent != null)
                _textComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin ? new string('*', _text.Length) : _text;
            if (_placeholder != null) _placeholder.enabled = _text.Length == 0;
        }

        /// <summary>
        /// Focus starts here at once, even when no text component is set. Unity's InputField
        /// returns when it has no text component, and otherwise only starts editing at its next
        /// LateUpdate.
        /// </summary>
        public void ActivateInputField()
        {
            if (!isActiveAndEnabled || !IsInteractable() || _focused) return;
            _focused = true;
            _allSelected = true;
            _original = _text;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject && !EventSystem.current.alreadySelecting)
                EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public void DeactivateInputField() => EndEdit(false);

        private void EndEdit(bool submit)
        {
            if (!_focused) return;
            _focused = false;
            onEndEdit.Invoke(_text);
            if (submit) onSubmit.Invoke(_text);
        }

        /// <summary>Typed text, one character at a time as the keyboard would give it.</summary>
        internal void ProcessText(string input)
        {
            if (!_focused || readOnly || input == null) return;
            foreach (char raw in input)
            {
                // A whole selection goes with the first edit; the caret is then at the end.
                string kept = _allSelected ? string.Empty : _text;
                if (raw == '\b') { if (_text.Length > 0) SetText(_allSelected ? string.Empty : _text.Substring(0, _text.Length - 1), true); _allSelected = false; continue; }
                if ((raw == '\n' || raw == '\r') && lineType != LineType.MultiLineNewline) continue;
                if (_characterLimit > 0 && kept.Length >= _characterLimit) break;
                char c = onValidateInput != null ? onValidateInput(kept, kept.Length, raw) : Validate(kept, raw);
                if (c == '\0') continue;
                _allSelected = false;
                SetText(kept + c, true);
            }
        }

        /// <summary>What each content type lets through.</summary>
        private char Validate(string text, char c)
        {
            switch (contentType)
            {
                case ContentType.IntegerNumber:
                    return char.IsDigit(c) || c == '-' && text.Length == 0 ? c : '\0';
                case ContentType.DecimalNumber:
                    if (char.IsDigit(c)) return c;
                    if (c == '-' && text.Length == 0) return c;
                    return c == '.' && text.IndexOf('.') < 0 ? c : '\0';
                case ContentType.Pin:
                    return char.IsDigit(c) ? c : '\0';
                case ContentType.Alphanumeric:
                    return char.IsLetterOrDigit(c) ? c : '\0';
                default:
                    return char.IsControl(c) ? '\0' : c;
            }
        }

        /// <summary>While focused, the keys pressed this frame edit the text; the event is used so they do not navigate.</summary>
        public virtual void OnUpdateSelected(BaseEventData eventData)
        {
            if (!_focused) return;
            var kb = Keyboard.current;
            if (kb != null)
            {
                if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
                {
                    if (lineType == LineType.MultiLineNewline) ProcessText("\n");
                    else { EndEdit(true); eventData.Use(); return; }
                }
                if (kb.escapeKey.wasPressedThisFrame)
                {
                    SetText(_original, true);
                    EndEdit(false);
                    eventData.Use();
                    return;
                }
                if (kb[Key.Backspace].wasPressedThisFrame) ProcessText("\b");
                string typed = KeyText.Typed(kb);
                if (typed.Length > 0) ProcessText(typed);
            }
            eventData.Use();
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsInteractable()) return;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            base.OnPointerDown(eventData);
            ActivateInputField();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            EndEdit(false);
            base.OnDeselect(eventData);
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (IsInteractable() && !_focused) ActivateInputField();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            EndEdit(false);
            base.OnDisable();
        }
    }

    /// <summary>Characters from the keys pressed this frame (US layout, Shift for upper case and symbols).</summary>
    internal static class KeyText
    {
        /// <summary>
        /// Keys not listed here, such as quotes, brackets, backslash and backquote, give no
        /// character, and the map ignores the system's keyboard layout. Unity's InputField takes
        /// whatever characters the platform's text input produces.
        /// </summary>
        internal static string Typed(Keyboard kb)
        {
            bool shift = kb[Key.LeftShift].isPressed || kb[Key.RightShift].isPressed;
            var sb = new System.Text.StringBuilder();
            for (var k = Key.A; k <= Key.Z; k++)
            {
                // Letters pressed in the same frame come out in alphabetical order and before any
                // digit, not in the order the keys went down.
                if (kb[k].wasPressedThisFrame) sb.Append((char)((shift ? 'A' : 'a') + (k - Key.A)));
            }
            const string digits = "1234567890", shifted = "!@#$%^&*()";
            for (var k = Key.Digit1; k <= Key.Digit0; k++)
            {
                if (kb[k].wasPressedThisFrame) sb.Append((shift ? shifted : digits)[k - Key.Digit1]);
            }
            for (var k = Key.Numpad0; k <= Key.Numpad9; k++)
            {
                if (kb[k].wasPressedThisFrame) sb.Append((char)('0' + (k - Key.Numpad0)));
            }
            Add(kb, sb, Key.Space, ' ');
            Add(kb, sb, Key.Minus, shift ? '_' : '-');
            Add(kb, sb, Key.Period, shift ? '>' : '.');
            Add(kb, sb, Key.NumpadPeriod, '.');
            Add(kb, sb, Key.Comma, shift ? '<' : ',');
            Add(kb, sb, Key.Slash, shift ? '?' : '/');
            Add(kb, sb, Key.Semicolon, shift ? ':' : ';');
            Add(kb, sb, Key.Equals, shift ? '+' : '=');
            return sb.ToString();
        }

        private static void Add(Keyboard kb, System.Text.StringBuilder sb, Key key, char c)
        {
            if (kb[key].wasPressedThisFrame) sb.Append(c);
        }
    }
}
