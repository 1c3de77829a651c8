/*
 * Draws a full-screen black Image on its own overlay canvas at sorting order 1000. The app canvas
 * uses 200, so the fader covers the menu and HUD. Create returns it fully opaque. FadeTo eases the
 * alpha over unscaled time, and SetAlpha hides the panel once it is effectively transparent.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.Core.Flow
{
    /// <summary>
    /// Full-screen black panel for transition fades. Lives above everything
    /// (including the HUD) so a transition hides whichever UI is showing.
    /// </summary>
    public sealed class ScreenFader : MonoBehaviour
    {
        private Image _image;
        private float _alpha;

        public float Alpha => _alpha;

        public static ScreenFader Create(Transform parent)
        {
            var root = new GameObject("ScreenFader");
            root.transform.SetParent(parent, false);

            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 1000;
            root.AddComponent<GraphicRaycaster>();

            var panel = new GameObject("Black", typeof(RectTransform));
            panel.transform.SetParent(root.transform, false);

            var rect = (RectTransform)panel.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;

            var fader = root.AddComponent<ScreenFader>();
            fader._image = panel.AddComponent<Image>();
            fader._image.color = Color.black;
            // GameFlow relies on this opaque start to hide boot work until its first fade-in.
            fader.SetAlpha(1f);

            return fader;
        }

        public void SetAlpha(float alpha)
        {
            // Out-of-range input is clamped, so FadeTo(2f, …) settles at 1.
            _alpha = Mathf.Clamp01(alpha);

            var color = _image.color;
            color.a = _alpha;
            _image.color = color;

            // A transparent panel still catches clicks; switch it off when idle.
            bool visible = _alpha > 0.001f;
            // Below 0.001 the panel is treated as gone, for both drawing and raycasts.
            _image.enabled = visible;
            _image.raycastTarget = visible;
        }

        /// <summary>Real-time lerp, so a paused game can still transition.</summary>
        public IEnumerator FadeTo(float target, float seconds)
        {
            float from = _alpha;

            // A zero or negative duration, or an alpha already at the target, snaps to the target
            // in the same frame.
            if (seconds <= 0f || Mathf.Approximately(from, target))
            {
                SetAlpha(target);
                yield break;
            }

            // SmoothStep eases the ends. With seconds = 0.5 and t = 0.25, the step gives 0.5, so
            // the alpha is halfway. The final SetAlpha lands exactly on the target when t
            // overshoots.
            for (float t = 0f; t < seconds; t += Time.unscaledDeltaTime)
            {
                SetAlpha(Mathf.Lerp(from, target, Mathf.SmoothStep(0f, 1f, t / seconds)));
                yield return null;
            }

            SetAlpha(target);
        }
    }
}
