/*
 * Finds visible Text labels under a root whose text does not fit, logs one warning per offending
 * label, optionally appends the same line to a report, and returns how many it found. Each label
 * gets at most one issue, checked in this order: width overflow for non-wrapping text (letter
 * spacing included via UiTextFit.TrackingWidth), height overflow, then whether its drawn
 * horizontal span leaves the nearest ancestor that has an Image. Short and Path only format the
 * logged line.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Font = UnityEngine.Font;

namespace HeadPoper.UI
{
    public static class UiAudit
    {
        public static int Scan(Transform root, string screen, StringBuilder report = null)
        {
            // Passing false skips inactive objects; the root's own Text, if any, is included.
            Text[] texts = root.GetComponentsInChildren<Text>(false);
            int issues = 0;
            for (int i = 0; i < texts.Length; i++)
            {
                Text t = texts[i];
                // Empty, disabled or almost fully transparent labels show nothing, so they are
                // never reported.
                if (string.IsNullOrEmpty(t.text) || !t.enabled || t.color.a < 0.01f) { continue; }
                Rect r = t.rectTransform.rect;
                string issue = null;
                bool wraps = t.horizontalOverflow == HorizontalWrapMode.Wrap;

                if (!wraps)
                {
                    float w = t.preferredWidth + UiTextFit.TrackingWidth(t);
                    // A 1-unit tolerance absorbs rounding: preferred 200.8 against a 200-wide rect
                    // passes, 201.5 is reported as "width 202 > rect 200".
                    if (w > r.width + 1f) { issue = "width " + Mathf.RoundToInt(w) + " > rect " + Mathf.RoundToInt(r.width); }
                }
                float h = t.preferredHeight;
                // Height is only judged when the text is truncated vertically or wraps; a
                // non-wrapping label that may overflow vertically is not flagged for height.
                if (issue == null && h > r.height + 1f && (t.verticalOverflow == VerticalWrapMode.Truncate || wraps))
                {
                    issue = "height " + Mathf.RoundToInt(h) + " > rect " + Mathf.RoundToInt(r.height);
                }
                if (issue == null)
                {
                    issue = ExceedsParent(t);
                }
                if (issue != null)
                {
                    issues++;
                    string line = "[UiAudit] " + screen + ": '" + Short(t.text) + "' (" + Path(t.transform, root)
                        + ", size " + t.fontSize + ") " + issue;
                    Debug.LogWarning(line);
                    report?.AppendLine(line);
                }
            }
            return issues;
        }

        /// <summary>
        /// Treats the nearest ancestor with an Image as the visible container and checks the text's
        /// drawn span against it in world space. Returns null when there is no such ancestor or the
        /// container is wider than 1800 units.
        /// </summary>
        private static string ExceedsParent(Text t)
        {
            Transform p = t.transform.parent;
            while (p != null && p.GetComponent<Image>() == null)
            {
                p = p.parent;
            }
            if (p == null) { return null; }
            RectTransform pr = (RectTransform)p;
            if (pr.rect.width > 1800f) { return null; }
            float width = t.preferredWidth + UiTextFit.TrackingWidth(t);
            if (t.horizontalOverflow == HorizontalWrapMode.Wrap)
            {
                // Wrapped text cannot draw wider than its own rect, so its span is capped there.
                width = Mathf.Min(width, t.rectTransform.rect.width);
            }
            Rect tr = t.rectTransform.rect;
            float left = tr.xMin;
            float right = tr.xMax;
            // The span follows the alignment: with rect xMin -100 and width 150, left-aligned
            // gives -100..50, right-aligned ends at xMax, and centered on 0 gives -75..75.
            switch (t.alignment)
            {
                case TextAnchor.UpperLeft:
                case TextAnchor.MiddleLeft:
                case TextAnchor.LowerLeft:
                    right = left + width;
                    break;
                case TextAnchor.UpperRight:
                case TextAnchor.MiddleRight:
                case TextAnchor.LowerRight:
                    left = right - width;
                    break;
                default:
                    left = tr.center.x - width * 0.5f;
                    right = left + width;
                    break;
            }
            // Both spans are moved into world space so that different scales and parents compare
            // correctly; only x is compared, again with a 1-unit tolerance.
            Vector3 wl = t.rectTransform.TransformPoint(new Vector3(left, 0f, 0f));
            Vector3 wr = t.rectTransform.TransformPoint(new Vector3(right, 0f, 0f));
            Vector3 pl = pr.TransformPoint(new Vector3(pr.rect.xMin, 0f, 0f));
            Vector3 pR = pr.TransformPoint(new Vector3(pr.rect.xMax, 0f, 0f));
            if (wl.x < pl.x - 1f || wr.x > pR.x + 1f)
            {
                return "extent leaves container '" + p.name + "' (" + Mathf.RoundToInt(pr.rect.width) + " wide)";
            }
            return null;
        }

        private static string Short(string s)
        {
            // Text up to 40 characters is kept whole with newlines turned into spaces; longer text
            // is cut to its first 40 characters plus "...", and those keep their newlines.
            if (s.Length <= 40) { return s.Replace('\n', ' '); }
            return s.Substring(0, 40) + "...";
        }

        /// <summary>
        /// Builds a slash-separated path from just below the root down to t, without the root's
        /// name; if root is not an ancestor, the path runs to the top of the hierarchy.
        /// </summary>
        private static string Path(Transform t, Transform root)
        {
            StringBuilder sb = new StringBuilder(t.name);
            Transform p = t.parent;
            while (p != null && p != root)
            {
                sb.Insert(0, p.name + "/");
                p = p.parent;
            }
            return sb.ToString();
        }
    }
}
