using HeadPoper.Weapons;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// The scope picture of a scoped optic: black all round a round lens, a darkened rim and the
    /// reticle. It shows once the aim is fully in (<see cref="WeaponAds.IsScoped"/>) and puts the
    /// HUD crosshair away for as long, since the reticle takes its place.
    /// </summary>
    public sealed class ScopeOverlayView : MonoBehaviour
    {
        /// <summary>Lens radius in canvas units: most of the 1080 height.</summary>
        private const float LensRadius = 470f;
        /// <summary>The black ring reaches past the corners of the widest canvas the scaler makes.</summary>
        private const float MaskRadius = 2600f;

        private static readonly Color Reticle = new Color(0f, 0f, 0f, 0.92f);

        private WeaponAds _ads;
        private GameObject _crosshair;
        private GameObject _root;
        private bool _scoped;

        public static ScopeOverlayView Create(RectTransform parent, WeaponAds ads, GameObject crosshair)
        {
            var rect = UiFactory.Rect("ScopeOverlay", parent);
            UiFactory.Stretch(rect, 0, 0, 0, 0);
            var view = rect.gameObject.AddComponent<ScopeOverlayView>();
            view.Build(ads, crosshair);
            return view;
        }

        private void Build(WeaponAds ads, GameObject crosshair)
        {
            _ads = ads;
            _crosshair = crosshair;

            var root = UiKit.Rect("Root", transform);
            UiFactory.Stretch(root, 0, 0, 0, 0);
            // The picture never takes a click.
            var group = root.gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;
            _root = root.gameObject;

            var centre = new Vector2(0.5f, 0.5f);
            float lens = LensRadius * 2f;

            // Shade toward the lens edge, then the hard rim, then black out to the screen's edges.
            var shade = UiKit.Sprite(root, UiTheme.Vignette, UiTheme.WithAlpha(Color.black, 0.85f), "Shade");
            UiFactory.Place(shade.rectTransform, centre, centre, Vector2.zero, new Vector2(lens, lens));

            var rim = UiKit.Shape(root, ShapeKind.Ring, Color.black, lens + 6f, "Rim");
            rim.Thickness = 14f;
            rim.Segments = 128;

            var mask = UiKit.Shape(root, ShapeKind.Ring, Color.black, MaskRadius * 2f, "Mask");
            // Thickness runs inward from the outer edge, so this leaves exactly the lens open.
            mask.Thickness = MaskRadius - LensRadius;
            mask.Segments = 128;

            // Fine cross hairs across the lens, heavier posts toward its edge, and a centre dot.
            UiFactory.Place(UiKit.Fill(root, Reticle, "LineH").rectTransform, centre, centre, Vector2.zero, new Vector2(lens, 2f));
            UiFactory.Place(UiKit.Fill(root, Reticle, "LineV").rectTransform, centre, centre, Vector2.zero, new Vector2(2f, lens));
            float post = LensRadius * 0.55f;
            float postAt = LensRadius - post * 0.5f;
            UiFactory.Place(UiKit.Fill(root, Reticle, "PostL").rectTransform, centre, centre, new Vector2(-postAt, 0f), new Vector2(post, 8f));
            UiFactory.Place(UiKit.Fill(root, Reticle, "PostR").rectTransform, centre, centre, new Vector2(postAt, 0f), new Vector2(post, 8f));
            UiFactory.Place(UiKit.Fill(root, Reticle, "PostB").rectTransform, centre, centre, new Vector2(0f, -postAt), new Vector2(8f, post));
            UiKit.Shape(root, ShapeKind.Disc, UiTheme.Headshot, 6f, "Dot");

            // Hidden until the aim is fully in.
            _root.SetActive(false);
        }

        private void LateUpdate()
        {
            bool scoped = _ads != null && _ads.IsScoped;
            if (scoped == _scoped) return;
            _scoped = scoped;
            _root.SetActive(scoped);
            if (_crosshair != null) _crosshair.SetActive(!scoped);
        }
    }
}
