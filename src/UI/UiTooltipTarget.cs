using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace HeadPoper.UI
{
    /// <summary>
    /// Marks a rect as having a tooltip (see UiTooltip.Attach) and reports the pointer entering and
    /// leaving it. The text is either fixed or asked for each time the tip opens.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UiTooltipTarget : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private string _text;
        private Func<string> _source;

        internal void Set(string text, Func<string> source)
        {
            _text = text;
            _source = source;
        }

        /// <summary>The tip's text as of now; null or empty means no tip.</summary>
        public string Source() => _source != null ? _source() : _text;

        public void OnPointerEnter(PointerEventData eventData) => UiTooltip.Enter(this);

        public void OnPointerExit(PointerEventData eventData) => UiTooltip.Exit(this);

        // A target hidden or destroyed under the pointer gets no exit event.
        private void OnDisable() => UiTooltip.Exit(this);
    }
}
