// Stand-in helper, not Unity API: the runner's eyes and hands on the UI, since nothing is drawn. PrintScreen lists
// what each active canvas shows; Click presses a button by its label as a user would; Type types into the
// focused input field.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace UnityEngine.StandIn
{
    public static class UiProbe
    {
        private const float MinAlpha = 0.01f;

        /// <summary>
        /// Each active screen-space root canvas, back to front by sorting order, with one line per visible text
        /// ("text") and control ("[button] LABEL", "[button, disabled] LABEL", "[toggle on] LABEL", "[slider 0.5]",
        /// "[input] text" or "[input] (placeholder)"; a button without text shows its name in brackets); "&gt; " marks
        /// the selected one. Visible means active, not faded out by colour or canvas groups, and on the screen inside
        /// any mask; a canvas under an opaque full-screen image of a higher canvas is listed as hidden.
        /// </summary>
        public static string PrintScreen()
        {
            var sections = new List<(Canvas canvas, List<UiNode> nodes)>();
            foreach (var n in UiNode.Walk())
            {
                if (n.Canvas != null && n.Transform == n.Canvas.transform && n.Canvas.isRootCanvas) sections.Add((n.Canvas, new List<UiNode>()));
                else if (sections.Count > 0) sections[sections.Count - 1].nodes.Add(n);
            }
            var sb = new StringBuilder();
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            for (int i = 0; i < sections.Count; i++)
            {
                var (canvas, nodes) = sections[i];
                sb.Append("== ").Append(canvas.name).Append(" (order ").Append(canvas.sortingOrder).Append(") ==");
                Canvas cover = null;
                for (int j = i + 1; j < sections.Count && cover == null; j++)
                {
                    if (Covers(sections[j].nodes)) cover = sections[j].canvas;
                }
                if (cover != null)
                {
                    sb.Append(" hidden under ").AppendLine(cover.name);
                    continue;
                }
                sb.AppendLine();
                var consumed = new HashSet<Transform>();
                foreach (var n in nodes)
                {
                    if (consumed.Contains(n.Transform.parent)) { consumed.Add(n.Transform); continue; }
                    var control = Control(n.Transform.gameObject);
                    if (control != null)
                    {
                        consumed.Add(n.Transform);
                        if (n.Alpha < MinAlpha || !n.OnScreen) continue;
                        sb.Append(selected != null && control.gameObject == selected ? "> " : "  ").AppendLine(Describe(control).TrimEnd());
                        continue;
                    }
                    var text = n.Graphic as Text;
                    if (text == null || !text.enabled) continue;
                    string shown = Clean(text.Shown);
                    if (shown.Length == 0 || n.Alpha * text.ShownAlpha < MinAlpha || !n.OnScreen) continue;
                    sb.Append("  ").AppendLine(shown);
                }
            }
            return sb.ToString();
        }

        /// <summary>An opaque image over the whole screen (a fader at full black, say) hides the canvases below.</summary>
        private static bool Covers(List<UiNode> nodes)
        {
            foreach (var n in nodes)
            {
                var g = n.Graphic;
                if (g == null || g is Text || !g.enabled || n.Alpha * g.ShownAlpha < 0.99f) continue;
                var r = n.ScreenRect;
                if (n.HasClip) r = Rect.MinMaxRect(Mathf.Max(r.xMin, n.Clip.xMin), Mathf.Max(r.yMin, n.Clip.yMin), Mathf.Min(r.xMax, n.Clip.xMax), Mathf.Min(r.yMax, n.Clip.yMax));
                if (r.xMin <= 0.5f && r.yMin <= 0.5f && r.xMax >= Screen.width - 0.5f && r.yMax >= Screen.height - 0.5f) return true;
            }
            return false;
        }

        /// <summary>
        /// Clicks the topmost visible, interactable Button or Toggle whose label (its texts, or one of them) equals
        /// label, ignoring case, surrounding space and, failing that, surrounding symbols; the last resort is any
        /// control (input fields and sliders too) by its GameObject's name. As for a user, the pointer must reach it:
        /// if another raycast target covers its centre, nothing is clicked and a warning says what covers it. The
        /// click goes through the input module as pointer enter, down, up and click.
        /// </summary>
        public static bool Click(string label)
        {
            var es = EventSystem.current;
            Selectable target = null;
            string blocked = null;
            foreach (var candidate in Find(label))
            {
                string why = es != null ? Unreachable(es, candidate) : null;
                if (why == null) { target = candidate; break; }
                blocked ??= "UiProbe.Click: '" + label + "' (" + candidate.name + ") cannot be reached: " + why;
            }
            if (target == null)
            {
                if (blocked != null) Debug.LogWarning(blocked);
                return false;
            }
            var module = es != null ? es.GetComponent<InputSystemUIInputModule>() : null;
            var centre = Centre(target);
            if (module != null && module.isActiveAndEnabled)
            {
                module.ClickAt(target.gameObject, centre);
                return true;
            }
            // No event system: the same events, sent directly.
            var data = new PointerEventData(es) { position = centre, button = PointerEventData.InputButton.Left, clickCount = 1, eligibleForClick = true };
            ExecuteEvents.Execute(target.gameObject, data, ExecuteEvents.pointerEnterHandler);
            ExecuteEvents.Execute(target.gameObject, data, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(target.gameObject, data, ExecuteEvents.pointerUpHandler);
            ExecuteEvents.Execute(target.gameObject, data, ExecuteEvents.pointerClickHandler);
            return true;
        }

        /// <summary>Types text into the focused InputField (or the selected one, focusing it); false if there is none.</summary>
        public static bool Type(string text)
        {
            var es = EventSystem.current;
            var selected = es != null ? es.currentSelectedGameObject : null;
            InputField field = null;
            if (selected != null && selected.activeInHierarchy) field = selected.GetComponent<InputField>();
            if (field == null)
            {
                foreach (var f in Engine.Live<InputField>(false))
                {
                    if (f.isFocused) { field = f; break; }
                }
            }
            if (field == null || !field.isActiveAndEnabled || !field.IsInteractable()) return false;
            field.ActivateInputField();
            field.ProcessText(text ?? string.Empty);
            return true;
        }

        // ---- helpers ----

        private static Selectable Control(GameObject go)
        {
            foreach (var c in go._components)
            {
                if (!c._destroyed && c is Selectable s && s.enabled && (s is Button || s is Toggle || s is Slider || s is InputField)) return s;
            }
            return null;
        }

        private static string Describe(Selectable s)
        {
            string off = s.IsInteractable() ? string.Empty : ", disabled";
            switch (s)
            {
                case Toggle t: return "[toggle " + (t.isOn ? "on" : "off") + off + "] " + Label(s);
                case Slider sl: return "[slider " + sl.value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + off + "] " + Label(s);
                case InputField f:
                    string shown = f.text.Length > 0 ? f.text : "(" + (f.placeholder is Text p ? Clean(p.Shown) : string.Empty) + ")";
                    return "[input" + (f.isFocused ? ", focused" : string.Empty) + off + "] " + shown;
                default:
                    string label = Label(s);
                    return "[button" + off + "] " + (label.Length > 0 ? label : "(" + s.name + ")");
            }
        }

        /// <summary>The visible texts under a control, joined by a space.</summary>
        private static string Label(Selectable s)
        {
            var parts = new List<string>();
            foreach (var t in s.GetComponentsInChildren<Text>(false))
            {
                if (!t.enabled || t.color.a < MinAlpha) continue;
                string shown = Clean(t.Shown);
                if (shown.Length > 0) parts.Add(shown);
            }
            return string.Join(" ", parts);
        }

        private static string Clean(string s) => Regex.Replace(s ?? string.Empty, @"\s+", " ").Trim();

        private static string Loose(string s) => Regex.Replace(Clean(s), @"^[^\p{L}\p{N}]+|[^\p{L}\p{N}]+$", string.Empty);

        private static Vector2 Centre(Selectable s) =>
            s.transform is RectTransform rt ? (Vector2)rt.TransformPoint(rt.rect.center) : (Vector2)s.transform.position;

        /// <summary>Why a pointer at the control's centre would not reach it (null if it would): the topmost raycast target there must be it or inside it.</summary>
        private static string Unreachable(EventSystem es, Selectable s)
        {
            var hits = new List<RaycastResult>();
            es.RaycastAll(new PointerEventData(es) { position = Centre(s) }, hits);
            var top = hits.Count > 0 ? hits[0].gameObject : null;
            if (top == null) return "it has no raycast target";
            return top.transform.IsChildOf(s.transform) ? null : "'" + top.name + "' covers it";
        }

        /// <summary>Matches, best first: by label exactly, by label without surrounding symbols, by name; topmost first within each.</summary>
        private static List<Selectable> Find(string label)
        {
            string want = Clean(label);
            var exact = new List<Selectable>();
            var loose = new List<Selectable>();
            var named = new List<Selectable>();
            foreach (var n in UiNode.Walk())
            {
                var s = Control(n.Transform.gameObject);
                if (s == null || !s.isActiveAndEnabled || !s.IsInteractable() || n.Alpha < MinAlpha || !n.OnScreen) continue;
                if (string.Equals(s.name, want, StringComparison.OrdinalIgnoreCase)) named.Insert(0, s);
                if (!(s is Button) && !(s is Toggle)) continue;
                var texts = new List<string> { Label(s) };
                foreach (var t in s.GetComponentsInChildren<Text>(false)) texts.Add(Clean(t.Shown));
                if (texts.Exists(t => string.Equals(t, want, StringComparison.OrdinalIgnoreCase))) exact.Insert(0, s);
                else if (Loose(want).Length > 0 && texts.Exists(t => string.Equals(Loose(t), Loose(want), StringComparison.OrdinalIgnoreCase))) loose.Insert(0, s);
            }
            exact.AddRange(loose);
            exact.AddRange(named);
            return exact;
        }
    }
}
