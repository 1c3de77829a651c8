/*
 * Builds small vector icons as trees of RectTransforms holding UiShape and Image children, all
 * created through UiKit helpers. Mode picks a drawing by exact mode id, calling a private routine
 * or drawing inline, and falls back to a star. Lock and Check each draw a single fixed picture.
 * Weapon looks up a table of rounded rectangles laid out on a 240x96 design canvas and scales them
 * into the caller's box. Each builder makes a fresh sized root, expresses child sizes and offsets
 * as fractions of the size, and holds no state between calls.
 */
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// Vector graphics for the unit pickers: stroke rings, rounded bars and panels. Every
    /// picture is drawn, so the menus share one colour language and one rounding amount
    /// instead of each shipping its own style.
    ///
    /// Each builder returns a transform with <see cref="UiShape"/> children; callers animate
    /// the root (spin, breathe, bounce) rather than the art itself.
    /// </summary>
    public static class UiIcons
    {
        /// <summary>
        /// Mode pictures, one graphic per mode id, with a star for unknown modes.
        /// </summary>
        public static RectTransform Mode(Transform parent, string modeId, float size, Color color)
        {
            // The root is a size-by-size square, and every child below is sized and offset as a
            // fraction of size, so one drawing serves any icon size.
            RectTransform root = UiKit.Rect("ModeIcon", parent);
            root.sizeDelta = new Vector2(size, size);

            // Ids match exactly and are case-sensitive. A null or unrecognised id falls through to
            // the default star.
            switch (modeId)
            {
                case "free":
                {
                    // Crosshair: a ring with four ticks.
                    Crosshair(root, size, color);
                    break;
                }
                case "timed":
                {
                    Clock(root, size, color);
                    break;
                }
                case "oneshot":
                {
                    Bullet(root, size, color);
                    break;
                }
                case "waves":
                {
                    // Three stacked chevrons reading as advancing waves.
                    for (int i = 0; i < 3; i++)
                    {
                        // The alpha fades down the stack. For i = 0, 1 and 2 it is 1, 0.72 and
                        // 0.44. The square size passed in is then replaced by a flat 0.72 by 0.3
                        // box.
                        UiShape chevron = UiKit.Shape(root, ShapeKind.Chevron,
                            UiTheme.WithAlpha(color, 1f - i * 0.28f), size * 0.7f, "Chevron" + i);
                        chevron.rectTransform.sizeDelta = new Vector2(size * 0.72f, size * 0.3f);
                        chevron.Thickness = size * 0.085f;
                        // Vertical offsets step by 0.25 size, so the stack sits roughly centred.
                        // For size 100 the chevrons land at y = 26, 1 and -24.
                        chevron.rectTransform.anchoredPosition = new Vector2(0f, size * (0.26f - i * 0.25f));
                    }
                    break;
                }
                case "multiplayer":
                {
                    // Two linked head roundels, the back one drawn first.
                    for (int i = 1; i >= 0; i--)
                    {
                        Color c = i == 0 ? color : UiTheme.WithAlpha(color, 0.5f);
                        // The front figure (i = 0) shifts left and slightly down by (-0.14, -0.02)
                        // size. The back figure shifts right and up by (0.2, 0.06) size.
                        float dx = (i == 0 ? -0.14f : 0.2f) * size;
                        float dy = (i == 0 ? -0.02f : 0.06f) * size;
                        UiShape head = UiKit.Shape(root, ShapeKind.Disc, c, size * 0.3f, "Head" + i);
                        head.rectTransform.anchoredPosition = new Vector2(dx, dy + size * 0.2f);
                        UiShape body = UiKit.Shape(root, ShapeKind.Ring, c, size * 0.62f, "Body" + i);
                        // An ArcDegrees of 180 limits the body ring to a half arc, the same
                        // setting the lock shackle uses.
                        body.ArcDegrees = 180f;
                        body.Thickness = size * 0.1f;
                        body.rectTransform.anchoredPosition = new Vector2(dx, dy - size * 0.24f);
                    }
                    break;
                }
                default:
                {
                    UiShape star = UiKit.Shape(root, ShapeKind.Star, color, size * 0.9f, "Shape");
                    star.InnerRatio = 0.45f;
                    break;
                }
            }

            return root;
        }

        /// <summary>Reticle: a ring with four ticks and a centre pip.</summary>
        public static void Crosshair(RectTransform root, float size, Color color)
        {
            UiShape ring = UiKit.Shape(root, ShapeKind.Ring, color, size * 0.78f, "Ring");
            // The stroke never drops below 2 units, so small icons keep a visible line. At size
            // 20, 0.06 * 20 = 1.2 is raised to 2.
            ring.Thickness = Mathf.Max(2f, size * 0.06f);
            ring.Segments = 64;
            float len = size * 0.2f;
            float wide = Mathf.Max(2f, size * 0.06f);
            // For i = 0 and 1 the ticks are horizontal, at +0.4 and -0.4 size on x. For i = 2 and
            // 3 they are vertical, at +0.4 and -0.4 on y. Each tick is 0.2 size long, so it spans
            // 0.3 to 0.5 size from centre and crosses the ring, whose diameter is 0.78 size.
            for (int i = 0; i < 4; i++)
            {
                Image tick = UiKit.Fill(root, color, "Tick" + i);
                bool horizontal = i < 2;
                float sign = (i & 1) == 0 ? 1f : -1f;
                tick.rectTransform.sizeDelta = horizontal ? new Vector2(len, wide) : new Vector2(wide, len);
                tick.rectTransform.anchoredPosition = horizontal
                    ? new Vector2(sign * size * 0.4f, 0f)
                    : new Vector2(0f, sign * size * 0.4f);
            }
            // The centre dot is created last, so it draws above everything else.
            UiKit.Shape(root, ShapeKind.Disc, color, size * 0.12f, "Dot");
        }

        /// <summary>
        /// Dial with a stem and hands. The hands are drawn as rounded bars on child
        /// transforms so they can be rotated independently of the face.
        /// </summary>
        private static void Clock(RectTransform root, float size, Color color)
        {
            UiShape face = UiKit.Shape(root, ShapeKind.Ring, color, size * 0.8f, "Ring");
            face.Thickness = Mathf.Max(2f, size * 0.07f);
            face.Segments = 64;

            // The nub's centre sits at 0.47 size, just above the face, whose radius is 0.4 size,
            // so it reads as the winding stem.
            Image nub = UiKit.Panel(root, color, 2f, "Nub");
            nub.rectTransform.sizeDelta = new Vector2(size * 0.18f, size * 0.08f);
            nub.rectTransform.anchoredPosition = new Vector2(0f, size * 0.47f);

            // Both hands start pointing up, along the bar's local up axis. The second is shorter
            // and rotated -120 degrees, which in Unity's z rotation is clockwise, toward the lower
            // right. The hub is drawn afterwards so it covers both hand bases.
            Hand(root, color, size * 0.26f, size * 0.07f, 0f);
            Hand(root, color, size * 0.2f, size * 0.07f, -120f);
            UiKit.Shape(root, ShapeKind.Disc, color, size * 0.12f, "Hub");
        }

        /// <summary>
        /// A clock hand: a rounded bar on a pivot at the dial centre, so rotating the pivot
        /// sweeps the hand around its base.
        /// </summary>
        private static void Hand(RectTransform root, Color color, float length, float width, float degrees)
        {
            RectTransform pivot = UiKit.Rect("Hand", root);
            // The pivot rect has zero size and only supplies a rotation origin at the dial centre.
            // Because its rect is a point, any anchors on the bar resolve to that same point.
            pivot.sizeDelta = Vector2.zero;
            pivot.localRotation = Quaternion.Euler(0f, 0f, degrees);

            Image bar = UiKit.Panel(pivot, color, width * 0.5f, "Bar");
            // With the bar's pivot at its bottom centre and its anchored position at zero, the
            // base sits on the pivot. The bar then extends length units along the pivot's rotated
            // up axis.
            bar.rectTransform.pivot = new Vector2(0.5f, 0f);
            bar.rectTransform.sizeDelta = new Vector2(width, length);
            bar.rectTransform.anchoredPosition = Vector2.zero;
        }

        /// <summary>Pointed round, upright.</summary>
        private static void Bullet(RectTransform root, float size, Color color)
        {
            // One shared width w = 0.3 size keeps the case, tip and head flush.
            float w = size * 0.3f;
            Image body = UiKit.Panel(root, color, 2f, "Case");
            // The case spans from -0.37 to +0.05 size vertically.
            body.rectTransform.sizeDelta = new Vector2(w, size * 0.42f);
            body.rectTransform.anchoredPosition = new Vector2(0f, -size * 0.16f);

            // The tip disc is stretched to w by 1.2w and centred at +0.08 size.
            UiShape tip = UiKit.Shape(root, ShapeKind.Disc, color, w, "Tip");
            tip.rectTransform.sizeDelta = new Vector2(w, w * 1.2f);
            tip.rectTransform.anchoredPosition = new Vector2(0f, size * 0.08f);

            // The head panel spans -0.08 to +0.12 size. It covers the lower part of the stretched
            // tip and bridges it to the case, so only the tip's upper curve shows.
            Image head = UiKit.Panel(root, color, 2f, "Head");
            head.rectTransform.sizeDelta = new Vector2(w, size * 0.2f);
            head.rectTransform.anchoredPosition = new Vector2(0f, size * 0.02f);
            Image rim = UiKit.Panel(root, color, 2f, "Rim");
            // The rim is 1.25 times wider than the case and sits at the base, at -0.38 size.
            rim.rectTransform.sizeDelta = new Vector2(w * 1.25f, size * 0.07f);
            rim.rectTransform.anchoredPosition = new Vector2(0f, -size * 0.38f);
            // The band is a semi-transparent black strip created last, so it darkens the case
            // across its width as a groove.
            Image band = UiKit.Fill(root, UiTheme.WithAlpha(Color.black, 0.45f), "Band");
            band.rectTransform.sizeDelta = new Vector2(w, Mathf.Max(2f, size * 0.035f));
            band.rectTransform.anchoredPosition = new Vector2(0f, -size * 0.06f);
        }

        /// <summary>Padlock for locked modes—an explicit read that a mode is not yet open.</summary>
        public static RectTransform Lock(Transform parent, float size, Color color)
        {
            RectTransform root = UiKit.Rect("Lock", parent);
            root.sizeDelta = new Vector2(size, size);
            UiShape shackle = UiKit.Shape(root, ShapeKind.Ring, color, size * 0.56f, "Shackle");
            // The stroke is at least 2 units. For size 50 it is max(2, 5.5) = 5.5.
            shackle.Thickness = Mathf.Max(2f, size * 0.11f);
            shackle.ArcDegrees = 180f;
            shackle.rectTransform.anchoredPosition = new Vector2(0f, size * 0.12f);
            // Close the shackle's open ends down onto the body.
            for (int i = 0; i < 2; i++)
            {
                Image leg = UiKit.Fill(root, color, "Leg" + i);
                // Legs share the shackle stroke width. Each leg's centre sits half a stroke inside
                // the ring's outer radius of 0.28 size. For size 50 the legs land at x = ±(14 -
                // 2.75) = ±11.25.
                leg.rectTransform.sizeDelta = new Vector2(shackle.Thickness, size * 0.12f);
                leg.rectTransform.anchoredPosition = new Vector2(
                    (i == 0 ? -1f : 1f) * (size * 0.28f - shackle.Thickness * 0.5f), size * 0.06f);
            }
            // The body spans -0.45 to +0.05 size and is drawn after the legs, so it covers their
            // lower ends.
            Image body = UiKit.Panel(root, color, size * 0.08f, "Body");
            body.rectTransform.sizeDelta = new Vector2(size * 0.72f, size * 0.5f);
            body.rectTransform.anchoredPosition = new Vector2(0f, -size * 0.2f);
            Image keyhole = UiKit.Panel(root, UiTheme.WithAlpha(Color.black, 0.55f), size * 0.03f, "Keyhole");
            keyhole.rectTransform.sizeDelta = new Vector2(size * 0.09f, size * 0.18f);
            // The keyhole shares the body's centre and is drawn after it, so the translucent black
            // shows on top.
            keyhole.rectTransform.anchoredPosition = new Vector2(0f, -size * 0.2f);
            return root;
        }

        public static RectTransform Check(Transform parent, float size, Color color)
        {
            RectTransform root = UiKit.Rect("Check", parent);
            root.sizeDelta = new Vector2(size, size);
            // The stroke is at least 2 units. Each arm's corner radius is half the stroke, which
            // gives it fully rounded ends.
            float stroke = Mathf.Max(2f, size * 0.16f);
            Image a = UiKit.Panel(root, color, stroke * 0.5f, "Short");
            a.rectTransform.sizeDelta = new Vector2(stroke, size * 0.42f);
            a.rectTransform.anchoredPosition = new Vector2(-size * 0.2f, -size * 0.06f);
            // The short arm leans +45 degrees (counter-clockwise) on the left. The long arm leans
            // -40 degrees on the right. Together they form the tick shape.
            a.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            Image b = UiKit.Panel(root, color, stroke * 0.5f, "Long");
            b.rectTransform.sizeDelta = new Vector2(stroke, size * 0.78f);
            b.rectTransform.anchoredPosition = new Vector2(size * 0.1f, size * 0.02f);
            b.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -40f);
            return root;
        }

        /// <summary>
        /// Side-on weapon picture built from rounded parts, each weapon with its own layout.
        /// Handguns are drawn a little smaller than long guns.
        /// </summary>
        public static RectTransform Weapon(Transform parent, string weaponId, Vector2 size, Color color)
        {
            RectTransform root = UiKit.Rect("WeaponIcon", parent);
            root.sizeDelta = size;

            Part[] parts = PartsFor(weaponId);
            // Designs are laid out on a 240x96 canvas; scale to whatever the caller's box is.
            float scale = Mathf.Min(size.x / 240f, size.y / 96f);
            if (Weapons.WeaponRoster.IsHandgun(weaponId)) scale *= 0.82f;
            // Origin so the canvas's centre sits at the icon's centre.
            Vector2 origin = new Vector2(-120f * scale, -48f * scale);
            // The darker tone is the colour moved 45% of the way toward black. It is used for
            // parts flagged Dark.
            Color dark = Color.Lerp(color, Color.black, 0.45f);

            for (int i = 0; i < parts.Length; i++)
            {
                Part p = parts[i];
                // The corner radius is scaled along with the geometry, so the rounding stays
                // proportional at every icon size.
                Image bar = UiKit.Panel(root, p.Dark ? dark : color, p.R * scale, "Part" + i);
                RectTransform tx = bar.rectTransform;
                // Anchors and pivot are forced to the centre, so anchoredPosition is an offset
                // from the root's centre whatever defaults Panel sets.
                tx.anchorMin = tx.anchorMax = new Vector2(0.5f, 0.5f);
                tx.pivot = new Vector2(0.5f, 0.5f);
                tx.sizeDelta = new Vector2(p.W * scale, p.H * scale);
                // A part's centre is (X + W/2, Y + H/2). Part(62, 50, 112, 24) has centre (118,
                // 62), which at scale 0.5 lands at (-60 + 59, -24 + 31) = (-1, 7).
                tx.anchoredPosition = origin + new Vector2((p.X + p.W * 0.5f) * scale,
                                                           (p.Y + p.H * 0.5f) * scale);
                // Rotation turns the part about its own centre, because the pivot is centred.
                // Positive angles are counter-clockwise.
                tx.localRotation = Quaternion.Euler(0f, 0f, p.Rot);
            }
            return root;
        }

        /// <summary>Building block: a rounded rect on the weapon canvas.</summary>
        private struct Part
        {
            /// <summary>
            /// X and Y give a part's lower-left corner on the 240x96 canvas, with y pointing up. W
            /// and H are its size. Rot is in degrees, and R is the corner radius, all in canvas
            /// units.
            /// </summary>
            public float X, Y, W, H, Rot, R;
            /// <summary>
            /// Dark selects the darkened colour that Weapon derives.
            /// </summary>
            public bool Dark;
            public Part(float x, float y, float w, float h, float rot = 0f, float r = 2f, bool dark = false)
            {
                X = x; Y = y; W = w; H = h; Rot = rot; R = r; Dark = dark;
            }
        }

        /// <summary>
        /// Ids match exactly; null or any unknown id gets the default long-gun layout. Each call
        /// returns a new array. Later parts draw over earlier ones, and a part may extend past the
        /// canvas edge, as the smg's y of -2 does.
        /// </summary>
        private static Part[] PartsFor(string id)
        {
            switch (id)
            {
                // Handguns: blocky slide, low grip, tiny hammer hump.
                case "volley":
                // These three ids share one layout. Whether the result is shrunk is decided
                // separately, by the handgun check in Weapon.
                case "stinger":
                case "pistol":
                    return new[]
                    {
                        new Part(62, 50, 112, 24, 0, 4), new Part(66, 40, 96, 14, 0, 3),
                        new Part(76, 6, 28, 46, 14, 5),  new Part(104, 30, 26, 6, 0, 3, true),
                        new Part(164, 70, 6, 6, 0, 1),   new Part(64, 72, 8, 6, 0, 1),
                    };
                case "smg":
                    return new[]
                    {
                        new Part(14, 46, 44, 7, 0, 3),   new Part(14, 34, 8, 19, 0, 2),
                        new Part(52, 38, 96, 30, 0, 4),  new Part(146, 50, 44, 9, 0, 3),
                        new Part(66, 8, 20, 36, 14, 4),  new Part(108, -2, 18, 46, -4, 3, true),
                        new Part(80, 68, 34, 8, 0, 2),
                    };
                case "burst":
                    return new[]
                    {
                        new Part(22, 30, 22, 38, 0, 4),  new Part(40, 40, 128, 28, 0, 4),
                        new Part(166, 52, 58, 8, 0, 3),  new Part(166, 44, 26, 18, 0, 3),
                        new Part(56, 10, 22, 34, -10, 3, true), new Part(118, 12, 18, 32, 14, 4),
                        new Part(76, 70, 66, 9, 0, 3),   new Part(80, 66, 8, 8, 0, 1),
                        new Part(130, 66, 8, 8, 0, 1),
                    };
                case "sniper":
                    return new[]
                    {
                        new Part(2, 32, 62, 26, 0, 5),   new Part(20, 56, 40, 8, 0, 3),
                        new Part(62, 42, 74, 22, 0, 4),  new Part(134, 51, 104, 7, 0, 3),
                        new Part(74, 68, 70, 14, 0, 6),  new Part(66, 65, 12, 20, 0, 3, true),
                        new Part(140, 65, 12, 20, 0, 3, true), new Part(104, 60, 6, 10, 0, 1),
                        new Part(110, 60, 18, 6, 0, 3),  new Part(80, 14, 18, 32, 14, 4),
                        new Part(106, 26, 18, 18, 0, 2, true),
                    };
                case "shotgun":
                    return new[]
                    {
                        new Part(2, 34, 58, 26, 0, 5),   new Part(56, 40, 66, 26, 0, 4),
                        new Part(120, 56, 112, 9, 0, 3), new Part(120, 43, 104, 10, 0, 3, true),
                        new Part(142, 38, 48, 20, 0, 5), new Part(70, 14, 18, 32, 14, 4),
                    };
                case "nickel":
                case "revolver":
                    return new[]
                    {
                        new Part(128, 56, 78, 13, 0, 3), new Part(78, 46, 56, 30, 0, 5),
                        new Part(94, 42, 40, 32, 0, 8, true), new Part(60, 6, 30, 50, 22, 7),
                        new Part(72, 70, 14, 12, 20, 2), new Part(100, 32, 22, 6, 0, 3, true),
                        new Part(196, 68, 6, 6, 0, 1),
                    };
                default:
                    return new[]
                    {
                        new Part(6, 38, 52, 24, 0, 5),   new Part(56, 42, 94, 26, 0, 4),
                        new Part(148, 51, 84, 8, 0, 3),  new Part(148, 44, 50, 20, 0, 4),
                        new Part(84, 14, 18, 34, 14, 4), new Part(114, 12, 20, 34, -8, 3, true),
                        new Part(76, 70, 48, 12, 0, 5),  new Part(90, 66, 10, 6, 0, 1),
                    };
            }
        }
    }
}
