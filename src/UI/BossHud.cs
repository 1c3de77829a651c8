/*
 * Builds and animates the boss-fight overlay under one full-screen rect, driven by two inputs:
 * BossEvents callbacks and the BossDirector's state, which is polled each frame. Create makes the
 * host, calls Build to construct every element hidden or transparent, and subscribes OnHit and
 * OnDistortion; OnDestroy undoes those subscriptions and removes the audio filters. The event
 * handlers only record timestamps, colours and pooled-number slots, and LateUpdate turns those
 * records and the director's boss list, intro progress, kill and callout data into layout, alpha
 * and scale each frame. Distortion strength is computed once per frame and reused for the tint,
 * ripple rings, the player's camera kick and the listener's low-pass and distortion filters.
 */
using HeadPoper.Audio;
using HeadPoper.Bosses;
using HeadPoper.Core;
using HeadPoper.Modes;
using HeadPoper.Player;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// Everything a boss fight shows on screen, in one place so a fight reads as one event rather than a pile
    /// of overlays: the two health bars with their phase markers, the boss name and title banner, the
    /// BOSS DEFEATED card, callouts, critical brackets, damage ripple rings, floating damage numbers, and the
    /// distortion pulse with its audio and camera-kick side.
    /// </summary>
    public sealed class BossHud : MonoBehaviour
    {
        /// <summary>
        /// Bar slots stack downward from the top band; bosses beyond this count get no bar.
        /// </summary>
        private const int MaxBars = 2;
        private const float BarWidth = 780f;
        private readonly Bar[] _bars = new Bar[MaxBars];
        /// <summary>
        /// The timestamps below start at -10 so every "time since" test begins already expired and
        /// nothing shows on the first frame.
        /// </summary>
        private float _killShownFor = -10f;
        private float _calloutAt = -10f;
        /// <summary>
        /// Floating numbers reuse a fixed ring of Text objects; the eleventh number in quick
        /// succession takes over the oldest slot even if it is still rising.
        /// </summary>
        private const int NumberPool = 10;
        private readonly Number[] _numbers = new Number[NumberPool];
        /// <summary>
        /// Shared by the Armored and Immune cases so that rapid blocked hits produce at most one
        /// grey label per 0.3 s.
        /// </summary>
        private float _lastArmorNumber = -10f;
        private float _critAt = -10f;
        private float _distortUntil = -10f;
        private float _distortStart = -10f;

        private BossDirector _director;
        private PlayerRig _player;
        private RectTransform _root;
        private RectTransform _banner;
        private CanvasGroup _bannerGroup;
        private Image _bannerBand;
        private Image _bannerTop;
        private Image _bannerBottom;
        private Text _bannerCaption;
        private Text _bannerName;
        private Text _bannerTitle;
        private Boss _bannerBoss;
        private CanvasGroup _killGroup;
        private Text _killTitle;
        private Text _killSub;
        private Text _callout;
        private int _nextNumber;
        private RectTransform _crit;
        private Image[] _critBars;
        private Color _critColor;
        private Image _distortion;
        private Image[] _ripples;
        /// <summary>
        /// Clamped to 0..1 in OnDistortion; scales every distortion effect.
        /// </summary>
        private float _distortIntensity;
        /// <summary>
        /// Both filters are created lazily on the audio listener's object, not on this HUD, so
        /// OnDestroy removes them explicitly.
        /// </summary>
        private AudioLowPassFilter _lowPass;
        private AudioDistortionFilter _crunch;

        /// <summary>
        /// Set by Create to the most recently built HUD.
        /// </summary>
        public static BossHud Current { get; private set; }
        /// <summary>
        /// Counts pooled numbers whose Text object is currently active, that is, still inside their
        /// lifetime.
        /// </summary>
        public int ActiveNumbers
        {
            get
            {
                var n = 0;
                for (int i = 0; i < NumberPool; i++)
                    if (_numbers[i] != null && _numbers[i].Text.gameObject.activeSelf) n++;
                return n;
            }
        }
        public float DistortionAlpha => _distortion != null ? _distortion.color.a : 0f;
        /// <summary>
        /// Debug text for the most recently shown number: since _nextNumber already points past it,
        /// stepping back one with wrap gives its slot (next 0 gives slot 9).
        /// </summary>
        public string Describe()
        {
            var n = _numbers[(_nextNumber + NumberPool - 1) % NumberPool];
            var rt = n.Text.rectTransform;
            return "number '" + n.Text.text + "' active=" + n.Text.gameObject.activeInHierarchy
                + " a=" + n.Text.color.a.ToString("0.00") + " pos=" + rt.anchoredPosition
                + " scale=" + rt.localScale.x.ToString("0.00") + " size=" + n.Text.fontSize
                + " | distortion left=" + (_distortUntil - Time.time).ToString("0.00")
                + " intensity=" + _distortIntensity.ToString("0.00")
                + " alpha=" + DistortionAlpha.ToString("0.00")
                + " hudActive=" + gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Creates a full-screen child of the parent, builds the HUD on it and publishes it as
        /// Current.
        /// </summary>
        public static BossHud Create(RectTransform parent, BossDirector director, PlayerRig player)
        {
            var host = UiFactory.Rect("BossHud", parent);
            UiFactory.Stretch(host, 0f, 0f, 0f, 0f);
            var hud = host.gameObject.AddComponent<BossHud>();
            hud.Build(director, player);
            Current = hud;
            return hud;
        }

        /// <summary>
        /// Construction order matters for drawing: the distortion tint and ripples are created
        /// first so the later siblings (bars, banner, numbers) render above them.
        /// </summary>
        private void Build(BossDirector director, PlayerRig player)
        {
            _director = director;
            _player = player;
            _root = (RectTransform)transform;

            BuildDistortion();
            for (int i = 0; i < MaxBars; i++) _bars[i] = BuildBar(i);
            BuildBanner();
            BuildKill();
            BuildCallout();
            BuildNumbers();
            BuildCrit();

            // Subscribed only after every element exists, since the handlers write into the number
            // pool and crit fields.
            BossEvents.Hit += OnHit;
            BossEvents.Distortion += OnDistortion;
        }

        // ---------------------------------------------------------------- boss bars

        private Bar BuildBar(int index)
        {
            // Each bar is a fixed 52 px slot; index 1 sits 62 px below index 0, at -200 instead of
            // -138.
            var b = new Bar();
            b.Root = UiFactory.Rect("BossBar" + index, _root);
            // Top band, below the HUD row, above the centre banner.
            UiFactory.Place(b.Root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -138f - index * 62f), new Vector2(BarWidth, 52f));

            // The name sits left so it can never cross the phase readout; width is capped to the band.
            b.Name = UiKit.Text(b.Root, string.Empty, 18, UiFont.Black, UiTheme.Text, TextAnchor.LowerLeft, 14f, "Name");
            // Name takes the left 60 % and the phase readout the right 40 %, so together they span
            // the bar width without overlapping.
            UiFactory.Place(b.Name.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(2f, 0f), new Vector2(BarWidth * 0.6f, 24f));
            b.Name.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.7f);
            UiKit.FitLine(b.Name, 12);

            b.Phase = UiKit.Text(b.Root, string.Empty, 13, UiFont.Black, UiTheme.TextDim, TextAnchor.LowerRight, 14f, "Phase");
            UiFactory.Place(b.Phase.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-2f, 0f), new Vector2(BarWidth * 0.4f, 22f));
            b.Phase.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.7f);
            UiKit.FitLine(b.Phase, 9);

            // The dark plate is the track; trail and fill are its children and are sized by their
            // anchorMax.x in Bind.
            var plate = UiKit.Panel(b.Root, new Color(0.03f, 0.03f, 0.04f, 0.82f), 5f, "Back");
            UiFactory.Place(plate.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 4f), new Vector2(BarWidth, 22f));
            b.Frame = UiKit.Stroke(plate.rectTransform, UiTheme.StrokeStrong, 5f, "Stroke");

            // The pale trail sits behind the fill and lags when health drops, showing recent
            // damage.
            b.Trail = UiKit.Panel(plate.transform, new Color(1f, 0.95f, 0.85f, 0.85f), 3f, "Trail");
            Inset(b.Trail.rectTransform);
            b.Fill = UiKit.Panel(plate.transform, UiTheme.Headshot, 3f, "Fill");
            Inset(b.Fill.rectTransform);

            // Two markers cover thresholds for up to three phases; Bind hides any marker the boss
            // has no phase for.
            b.Markers = new Image[2];
            for (int i = 0; i < 2; i++)
            {
                // Anchored at x = 0 on both min and max so Bind can slide it along the plate by
                // setting the anchor x to a phase threshold.
                var m = UiFactory.Panel("Marker" + i, plate.transform, new Color(1f, 1f, 1f, 0.85f));
                var mr = m.rectTransform;
                mr.anchorMin = new Vector2(0f, 0f);
                mr.anchorMax = new Vector2(0f, 1f);
                mr.pivot = new Vector2(0.5f, 0.5f);
                mr.sizeDelta = new Vector2(3f, 8f);
                m.raycastTarget = false;
                // A square rotated 45 degrees, hanging just below the marker, drawn as a diamond
                // pip.
                var pip = UiFactory.Panel("Pip", mr, new Color(1f, 1f, 1f, 0.95f));
                var pr = pip.rectTransform;
                pr.anchorMin = new Vector2(0.5f, 0f);
                pr.anchorMax = new Vector2(0.5f, 0f);
                pr.pivot = new Vector2(0.5f, 0.5f);
                pr.sizeDelta = new Vector2(8f, 8f);
                pr.localRotation = Quaternion.Euler(0f, 0f, 45f);
                pr.anchoredPosition = new Vector2(0f, -4f);
                b.Markers[i] = m;
            }
            // Hidden until RefreshBars binds a boss to this slot.
            b.Root.gameObject.SetActive(false);
            return b;
        }

        /// <summary>
        /// Stretches a bar layer to the plate minus a 3 px margin; the left pivot and anchorMin.x =
        /// 0 let Bind set only anchorMax.x to grow the bar from the left edge.
        /// </summary>
        private static void Inset(RectTransform r)
        {
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.pivot = new Vector2(0f, 0.5f);
            r.offsetMin = new Vector2(3f, 3f); r.offsetMax = new Vector2(-3f, -3f);
        }

        // ---------------------------------------------------------------- banner, kill, callout

        private void BuildBanner()
        {
            _banner = UiFactory.Rect("BossBanner", _root);
            // Placed 175 px above centre with a wider dark glow band behind it; alpha and scale
            // are driven by RefreshBanner from intro progress.
            UiFactory.Place(_banner, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 175f), new Vector2(1920f, 230f));
            _bannerGroup = _banner.gameObject.AddComponent<CanvasGroup>();
            _bannerGroup.blocksRaycasts = false;

            _bannerBand = UiKit.Sprite(_banner, UiTheme.Glow, new Color(0f, 0f, 0f, 0.78f), "Band");
            UiFactory.Place(_bannerBand.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(2600f, 330f));

            _bannerTop = UiFactory.Panel("LineTop", _banner, UiTheme.Headshot);
            // Top and bottom rules sit 104 px either side of the band centre and are scaled
            // horizontally from the centre during the intro.
            UiFactory.Place(_bannerTop.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 104f), new Vector2(1100f, 3f));
            _bannerBottom = UiFactory.Panel("LineBottom", _banner, UiTheme.Headshot);
            UiFactory.Place(_bannerBottom.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -104f), new Vector2(1100f, 3f));

            _bannerCaption = UiKit.Text(_banner, "BOSS INCOMING", 22, UiFont.Black, UiTheme.Headshot, TextAnchor.MiddleCenter, 60f, "Caption");
            UiFactory.Place(_bannerCaption.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 78f), new Vector2(900f, 32f));
            _bannerName = UiKit.Text(_banner, string.Empty, 96, UiFont.BlackItalic, UiTheme.Text, TextAnchor.MiddleCenter, 4f, "Name");
            UiFactory.Place(_bannerName.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 6f), new Vector2(1500f, 110f));
            _bannerName.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.8f);
            UiKit.FitLine(_bannerName, 48);
            _bannerTitle = UiKit.Text(_banner, string.Empty, 26, UiFont.Black, UiTheme.Accent, TextAnchor.MiddleCenter, 40f, "Title");
            UiFactory.Place(_bannerTitle.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -70f), new Vector2(1100f, 36f));
            UiKit.FitLine(_bannerTitle, 16);

            // Stays hidden until the director reports an intro boss.
            _banner.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds the BOSS DEFEATED card 270 px below centre; its subtitle is filled in once per
        /// kill by RefreshKill.
        /// </summary>
        private void BuildKill()
        {
            var host = UiFactory.Rect("BossKill", _root);
            UiFactory.Place(host, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -270f), new Vector2(1400f, 160f));
            _killGroup = host.gameObject.AddComponent<CanvasGroup>();
            _killGroup.blocksRaycasts = false;

            var band = UiKit.Sprite(host, UiTheme.Glow, new Color(0f, 0f, 0f, 0.6f), "Band");
            UiFactory.Place(band.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(2000f, 260f));

            _killTitle = UiKit.Text(host, "BOSS DEFEATED", 84, UiFont.BlackItalic, UiTheme.Gold, TextAnchor.MiddleCenter, 6f, "Title");
            UiFactory.Place(_killTitle.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 22f), new Vector2(1400f, 100f));
            _killTitle.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.8f);
            UiKit.FitLine(_killTitle, 40);

            _killSub = UiKit.Text(host, string.Empty, 22, UiFont.Black, UiTheme.Text, TextAnchor.MiddleCenter, 20f, "Sub");
            UiFactory.Place(_killSub.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -46f), new Vector2(1400f, 32f));
            UiKit.FitLine(_killSub, 14);

            host.gameObject.SetActive(false);
        }

        /// <summary>
        /// Callout text sits near the screen bottom; its alpha, not its active state, is what hides
        /// it.
        /// </summary>
        private void BuildCallout()
        {
            _callout = UiKit.Text(_root, string.Empty, 22, UiFont.Black, UiTheme.Gold, TextAnchor.MiddleCenter, 18f, "Callout");
            UiFactory.Place(_callout.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -385f), new Vector2(1000f, 34f));
            _callout.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.7f);
            UiKit.FitLine(_callout, 14);
        }

        // ---------------------------------------------------------------- numbers, crit

        private void BuildNumbers()
        {
            for (int i = 0; i < NumberPool; i++)
            {
                // Each pooled number is created once, hidden, and later restyled per hit by
                // ShowNumber.
                var text = UiKit.Text(_root, string.Empty, 28, UiFont.BlackItalic, UiTheme.Gold, TextAnchor.MiddleCenter, 0f, "Number" + i);
                UiFactory.Place(text.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(220f, 44f));
                text.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.75f);
                text.raycastTarget = false;
                text.gameObject.SetActive(false);
                _numbers[i] = new Number { Text = text };
            }
        }

        /// <summary>
        /// Four short bars are placed on the diagonals at 45, 135, 225 and 315 degrees, 26 px from
        /// the centre and each rotated to its angle, forming a bracket that frames the screen
        /// centre on a critical hit.
        /// </summary>
        private void BuildCrit()
        {
            _crit = UiFactory.Rect("CritBracket", _root);
            UiFactory.Place(_crit, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            _critBars = new Image[4];
            for (int i = 0; i < 4; i++)
            {
                var angle = 45f + 90f * i;
                var rad = angle * Mathf.Deg2Rad;
                var bar = UiFactory.Panel("Bar" + i, _crit, Color.white);
                var r = bar.rectTransform;
                r.pivot = r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
                r.sizeDelta = new Vector2(16f, 3.5f);
                r.anchoredPosition = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad)) * 26f;
                r.localRotation = Quaternion.Euler(0f, 0f, angle);
                bar.raycastTarget = false;
                _critBars[i] = bar;
            }
            _crit.gameObject.SetActive(false);
        }

        // ---------------------------------------------------------------- distortion

        private void BuildDistortion()
        {
            // Vignette tint starts fully transparent; the -60 px stretch pushes its edges past the
            // screen so the sprite's border is not visible.
            _distortion = UiKit.Sprite(_root, UiTheme.Vignette, new Color(0.55f, 0.2f, 0.9f, 0f), "Distortion");
            UiFactory.Stretch(_distortion.rectTransform, -60f, -60f, -60f, -60f);
            _distortion.raycastTarget = false;

            // Three rings share one lifetime but are offset by a third of a cycle in
            // RefreshDistortion, so they expand one after another.
            _ripples = new Image[3];
            for (int i = 0; i < _ripples.Length; i++)
            {
                var ring = UiKit.Sprite(_root, RingSprite, new Color(0.8f, 0.5f, 1f, 0f), "Ripple" + i);
                UiFactory.Place(ring.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(400f, 400f));
                ring.raycastTarget = false;
                _ripples[i] = ring;
            }
        }

        /// <summary>
        /// Built once and cached in a static, so every BossHud instance shares the same ring
        /// sprite.
        /// </summary>
        private static Sprite RingSprite
        {
            get
            {
                if (_ring != null) return _ring;
                var t = Telegraphs.Texture("thin_ring");
                _ring = Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
                _ring.name = "hp_ui_ring";
                return _ring;
            }
        }
        private static Sprite _ring;

        /// <summary>
        /// Muffles and roughens what the listener hears in step with the distortion strength; the filters
        /// are added to the listener on first use and disabled while there is no distortion.
        /// </summary>
        private void ApplyAudio(float strength)
        {
            // Returns before touching the listener when there is no distortion and the filters
            // were never created, so no components are added until the first real pulse.
            if (strength <= 0.001f && _lowPass == null) return;
            var listener = EnemyAudio.Listener;
            if (listener == null) return;

            if (_lowPass == null)
            {
                _lowPass = listener.gameObject.AddComponent<AudioLowPassFilter>();
                _crunch = listener.gameObject.AddComponent<AudioDistortionFilter>();
            }
            // Strength at or below 0.001 disables both filters instead of leaving them at a
            // near-neutral setting.
            var active = strength > 0.001f;
            _lowPass.enabled = active;
            _crunch.enabled = active;
            if (!active) return;

            // Cutoff falls from 22 kHz to 900 Hz as strength rises; at strength 0.5 it is 11,450
            // Hz, resonance Q is 2 and distortion level is 0.225.
            _lowPass.cutoffFrequency = Mathf.Lerp(22000f, 900f, strength);
            _lowPass.lowpassResonanceQ = 1f + 2f * strength;
            _crunch.distortionLevel = 0.45f * strength;
        }

        /// <summary>
        /// Unsubscribing keeps the static events from calling back into a destroyed HUD; the
        /// filters live on another object and must be removed separately.
        /// </summary>
        private void OnDestroy()
        {
            BossEvents.Hit -= OnHit;
            BossEvents.Distortion -= OnDistortion;
            if (_lowPass != null) Destroy(_lowPass);
            if (_crunch != null) Destroy(_crunch);
        }

        // ---------------------------------------------------------------- events in

        private void OnHit(Boss boss, float damage, BossHitKind kind, Vector3 point)
        {
            // Records game time, matching the Time.time clock that RefreshNumbers uses to expire
            // the crit bracket.
            var now = Time.time;
            switch (kind)
            {
                case BossHitKind.Head:
                case BossHitKind.HeadExposed:
                case BossHitKind.WeakSpot:
                {
                    // Weak spots tint toward the boss's glow colour, exposed heads use red-orange
                    // with a "CRIT" prefix and a larger font, and ordinary head hits use gold.
                    var exposed = kind == BossHitKind.HeadExposed;
                    var color = kind == BossHitKind.WeakSpot
                        ? Color.Lerp(boss.Definition.Glow, Color.white, 0.25f)
                        : exposed ? new Color(1f, 0.35f, 0.2f) : UiTheme.Gold;
                    var text = Mathf.RoundToInt(damage).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    if (exposed) text = "CRIT " + text;
                    ShowNumber(text, color, exposed ? 40 : 30, 0.7f);
                    // Each of these three hit kinds also restarts the 0.22 s crit bracket in the
                    // hit's colour.
                    _critAt = now;
                    _critColor = color;
                    break;
                }
                case BossHitKind.Armored:
                    // A second armour or immune hit within 0.3 s of the last label produces no
                    // number at all.
                    if (now - _lastArmorNumber < 0.3f) return;
                    _lastArmorNumber = now;
                    // Damage below 1 counts as fully blocked; otherwise the rounded absorbed
                    // amount is shown, so 2.6 reads "ARMOR 3".
                    ShowNumber(damage < 1f ? "BLOCKED" : "ARMOR " + Mathf.RoundToInt(damage), new Color(0.7f, 0.75f, 0.8f), 17, 0.45f);
                    break;
                case BossHitKind.Immune:
                    if (now - _lastArmorNumber < 0.3f) return;
                    _lastArmorNumber = now;
                    ShowNumber("IMMUNE", new Color(0.7f, 0.75f, 0.8f), 17, 0.45f);
                    break;
            }
        }

        /// <summary>
        /// Takes the next pool slot round-robin and restarts it; the slot's previous text, if still
        /// animating, is simply replaced.
        /// </summary>
        private void ShowNumber(string text, Color color, int size, float life)
        {
            var n = _numbers[_nextNumber];
            _nextNumber = (_nextNumber + 1) % NumberPool;
            n.Text.text = text;
            n.Text.color = color;
            n.Text.fontSize = size;
            n.Born = Time.time;
            n.Life = life;
            // Starting point is 40 to 90 px left or right of centre and 20 to 50 px up, so
            // consecutive numbers do not stack exactly on each other.
            n.From = new Vector2(Random.Range(40f, 90f) * (Random.value < 0.5f ? -1f : 1f), Random.Range(20f, 50f));
            n.Text.gameObject.SetActive(true);
        }

        /// <summary>
        /// A new pulse replaces any running one outright, restarting the fade-in from the current
        /// time rather than adding to the old strength.
        /// </summary>
        private void OnDistortion(float intensity, float seconds)
        {
            var now = Time.time;
            _distortStart = now;
            _distortUntil = now + seconds;
            _distortIntensity = Mathf.Clamp01(intensity);
            Debug.Log("[BossHud] distortion " + intensity.ToString("0.00") + " for " + seconds.ToString("0.0") + "s");
        }

        // ---------------------------------------------------------------- per-frame

        private void LateUpdate()
        {
            // Bars and banner run on unscaled time; the rest follows game time.
            var unscaledNow = Time.unscaledTime;
            // RefreshBars passes unscaled time on to Bind, which also uses unscaledDeltaTime, so
            // bar drain and phase flashes keep moving when the game's time scale is slowed or
            // zero.
            RefreshBars(unscaledNow);
            RefreshBanner(unscaledNow);
            var now = Time.time;
            RefreshKill(now);
            RefreshCallout(now);
            RefreshNumbers(now);
            RefreshDistortion(now);
        }

        /// <summary>
        /// Skips null entries; a boss still in its intro (not yet active, invulnerable, the current
        /// intro boss, under 55 % intro progress) gets no bar until the banner is past halfway.
        /// </summary>
        private void RefreshBars(float now)
        {
            // Bosses in fight order, skipping one still early in its intro; at most two bar slots, the rest hide.
            var shown = 0;
            var bosses = _director != null ? _director.Bosses : null;
            for (int i = 0; bosses != null && i < bosses.Count && shown < MaxBars; i++)
            {
                var boss = bosses[i];
                if (boss == null) continue;
                // Bosses listed after a skipped one move up, since slots fill in the order bosses
                // are accepted.
                if (boss.ActiveSince < 0f && boss.Invulnerable && _director.IntroBoss == boss && _director.IntroProgress < 0.55f) continue;
                Bind(_bars[shown++], boss, now);
            }
            // Clearing Boss on hidden slots makes the next Bind treat any boss as new and reset
            // name, markers and values.
            for (int i = shown; i < MaxBars; i++)
            {
                if (_bars[i].Root.gameObject.activeSelf) _bars[i].Root.gameObject.SetActive(false);
                _bars[i].Boss = null;
            }
        }

        private void Bind(Bar b, Boss boss, float now)
        {
            if (!b.Root.gameObject.activeSelf) b.Root.gameObject.SetActive(true);
            var def = boss.Definition;

            // Runs only when the slot changes boss: the bar starts at the current health without
            // animating, and LastPhase -1 forces the phase text to refresh below without a flash.
            if (b.Boss != boss)
            {
                b.Boss = boss;
                b.Shown = b.TrailValue = boss.HealthFraction;
                b.LastPhase = -1;
                b.Name.text = def.Name + "  ·  " + def.Title.ToUpperInvariant();
                for (int i = 0; i < b.Markers.Length; i++)
                {
                    // Marker i marks where phase i + 1 begins; a boss with three phases shows both
                    // markers, one with two phases shows only the first, one with one phase shows
                    // none.
                    var has = i + 1 < def.Phases.Count;
                    b.Markers[i].gameObject.SetActive(has);
                    if (has)
                    {
                        var mr = b.Markers[i].rectTransform;
                        var at = def.Phases[i + 1].threshold;
                        // The threshold is used directly as the horizontal anchor fraction, so a
                        // 0.5 threshold sits at the middle of the plate.
                        mr.anchorMin = new Vector2(at, 0f); mr.anchorMax = new Vector2(at, 1f);
                        mr.anchoredPosition = Vector2.zero;
                    }
                }
            }

            var target = boss.HealthFraction;
            var dt = Time.unscaledDeltaTime;
            // Damage drains the bar at up to 2.5 per second, but healing snaps straight up: if
            // Shown falls below the target it is set equal to it.
            b.Shown = Mathf.MoveTowards(b.Shown, target, dt * 2.5f);
            if (b.Shown < target) b.Shown = target;
            // The trail only ever catches down toward the fill, at 0.35 per second; a drop from
            // 1.0 to 0.6 empties the fill in about 0.16 s while the trail takes about 1.1 s.
            b.TrailValue = b.TrailValue > b.Shown ? Mathf.MoveTowards(b.TrailValue, b.Shown, dt * 0.35f) : b.Shown;
            // Clamping to 0.001 keeps anchorMax.x above anchorMin.x even at zero health.
            b.Fill.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, b.Shown), 1f);
            b.Trail.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, b.TrailValue), 1f);

            if (boss.Phase != b.LastPhase)
            {
                // Flash only on a real change of phase, not on the first update after binding.
                if (b.LastPhase >= 0) b.FlashAt = now;
                b.LastPhase = boss.Phase;
                b.Phase.text = boss.IsAlive ? "PHASE " + (boss.Phase + 1) + "  ·  " + boss.PhaseName.ToUpperInvariant() : "DEFEATED";
            }
            // Covers a death without a phase change, which would otherwise leave the old phase
            // label showing.
            if (!boss.IsAlive && b.Phase.text != "DEFEATED") b.Phase.text = "DEFEATED";

            // Later phases shift toward the headshot colour; an exposed head pulses toward white.
            var color = Color.Lerp(def.Accent, UiTheme.Headshot, boss.Phase / 2f);
            // Invulnerability greys the colour 60 % toward a neutral grey before any head-exposed
            // pulse is mixed in.
            if (boss.Invulnerable) color = Color.Lerp(color, new Color(0.5f, 0.5f, 0.55f), 0.6f);
            // The pulse moves the colour between 10 % and 60 % toward white, at 18 radians per
            // second.
            if (boss.HeadExposed && boss.IsAlive) color = Color.Lerp(color, Color.white, 0.35f + 0.25f * Mathf.Sin(now * 18f));
            // Flash runs from 1 at the phase change down to 0 after 0.6 s, whitening the fill up
            // to 80 %, tinting the frame with the accent and scaling the bar up to 1.06.
            var flash = 1f - Mathf.Clamp01((now - b.FlashAt) / 0.6f);
            b.Fill.color = Color.Lerp(color, Color.white, flash * 0.8f);
            b.Frame.color = Color.Lerp(UiTheme.StrokeStrong, def.Accent, flash);
            var scale = 1f + 0.06f * flash;
            b.Root.localScale = new Vector3(scale, scale, 1f);
            b.Phase.color = boss.Phase > 0 ? Color.Lerp(UiTheme.TextDim, UiTheme.Headshot, 0.6f) : UiTheme.TextDim;
        }

        /// <summary>
        /// Visible while the director has an intro boss and its progress is under 1; the text only
        /// changes when the intro boss changes.
        /// </summary>
        private void RefreshBanner(float now)
        {
            var boss = _director != null ? _director.IntroBoss : null;
            var on = boss != null && _director.IntroProgress < 1f;
            if (_banner.gameObject.activeSelf != on) _banner.gameObject.SetActive(on);
            if (!on) return;
            if (_bannerBoss != boss)
            {
                _bannerBoss = boss;
                _bannerName.text = boss.Definition.Name;
                _bannerTitle.text = boss.Definition.Title.ToUpperInvariant();
                _bannerTitle.color = boss.Definition.Accent;
            }
            var p = _director.IntroProgress;
            // Fades in over the first 8 % of the intro and out over the last 14 % (from 0.86 to
            // 1.0).
            var inFade = Mathf.Clamp01(p / 0.08f);
            var outFade = Mathf.Clamp01((p - 0.86f) / 0.14f);
            _bannerGroup.alpha = inFade * (1f - outFade);
            // The lines draw outward from the middle while the name settles from a larger scale, then everything holds.
            var line = 1f - (1f - Mathf.Clamp01(p / 0.15f)) * (1f - Mathf.Clamp01(p / 0.15f));
            _bannerTop.rectTransform.localScale = new Vector3(line, 1f, 1f);
            _bannerBottom.rectTransform.localScale = new Vector3(line, 1f, 1f);
            // Name shrinks from 1.4× to normal over the first 10 % of the intro.
            var nameScale = p < 0.1f ? Mathf.Lerp(1.4f, 1f, p / 0.1f) : 1f;
            _bannerName.rectTransform.localScale = new Vector3(nameScale, nameScale, 1f);
            var pulse = UiTheme.Headshot;
            // Caption alpha pulses between 0.55 and 1.0 regardless of intro progress.
            pulse.a = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(now * 6f));
            _bannerCaption.color = pulse;
        }

        private void RefreshKill(float now)
        {
            // Without a director the elapsed time is 99 s, which keeps the card hidden.
            var since = _director != null ? now - _director.KillAt : 99f;
            var on = since < 3.4f;
            var go = _killGroup.gameObject;
            if (go.activeSelf != on) go.SetActive(on);
            if (!on) return;
            // KillAt is used as the identity of a kill, so the subtitle is rebuilt once per new
            // kill timestamp rather than every frame.
            if (!Mathf.Approximately(_killShownFor, _director.KillAt))
            {
                _killShownFor = _director.KillAt;
                var k = _director.LastKill;
                var sub = k.BossName + "   ·   " + FormatTime(k.FightSeconds) + "   ·   +" + k.XpBonus + " XP";
                if (k.Flawless) sub += "   ·   FLAWLESS";
                if (k.PrecisionOnly) sub += "   ·   PRECISION ONLY";
                _killSub.text = sub;
            }
            // The card fades in over 0.12 s, holds, fades out between 2.8 s and 3.4 s, and the
            // title slams from 1.6× to normal in the first 0.18 s.
            _killGroup.alpha = Mathf.Clamp01(since / 0.12f) * (1f - Mathf.Clamp01((since - 2.8f) / 0.6f));
            var scale = since < 0.18f ? Mathf.Lerp(1.6f, 1f, since / 0.18f) : 1f;
            _killTitle.rectTransform.localScale = new Vector3(scale, scale, 1f);
        }

        /// <summary>
        /// Minutes and zero-padded seconds after rounding: 125.4 s gives "2:05", and negative input
        /// gives "0:00".
        /// </summary>
        private static string FormatTime(float seconds)
        {
            var s = Mathf.Max(0, Mathf.RoundToInt(seconds));
            return (s / 60) + ":" + (s % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }

        private void RefreshCallout(float now)
        {
            if (_director == null) return;
            // A changed CalloutAt marks a new callout; a null callout becomes empty text.
            if (!Mathf.Approximately(_calloutAt, _director.CalloutAt))
            {
                _calloutAt = _director.CalloutAt;
                _callout.text = _director.Callout ?? string.Empty;
            }
            var since = now - _calloutAt;
            // Fades in over 0.08 s, holds until 1.7 s, fades out by 2.2 s, and stays transparent
            // after that.
            var a = since < 2.2f ? Mathf.Clamp01(since / 0.08f) * (1f - Mathf.Clamp01((since - 1.7f) / 0.5f)) : 0f;
            var c = _callout.color; c.a = a; _callout.color = c;
            var scale = since < 0.12f ? Mathf.Lerp(1.3f, 1f, since / 0.12f) : 1f;
            _callout.rectTransform.localScale = new Vector3(scale, scale, 1f);
        }

        private void RefreshNumbers(float now)
        {
            for (int i = 0; i < NumberPool; i++)
            {
                var n = _numbers[i];
                if (!n.Text.gameObject.activeSelf) continue;
                // Progress p runs 0..1 over the number's life; each number rises 46 px, pops from
                // 1.5× scale in the first 12 %, holds full alpha until 70 %, then fades linearly
                // to zero.
                var p = (now - n.Born) / n.Life;
                // Finished numbers are deactivated, which frees them from this loop and from
                // ActiveNumbers.
                if (p >= 1f) { n.Text.gameObject.SetActive(false); continue; }
                n.Text.rectTransform.anchoredPosition = n.From + new Vector2(0f, 46f * p);
                var c = n.Text.color; c.a = p < 0.7f ? 1f : 1f - (p - 0.7f) / 0.3f; n.Text.color = c;
                var scale = p < 0.12f ? Mathf.Lerp(1.5f, 1f, p / 0.12f) : 1f;
                n.Text.rectTransform.localScale = new Vector3(scale, scale, 1f);
            }

            var sinceCrit = now - _critAt;
            // The crit bracket lives 0.22 s, growing from 0.8× to 1.35× while its alpha falls as 1
            // − p², so it stays bright early and drops off late.
            var on = sinceCrit < 0.22f;
            if (_crit.gameObject.activeSelf != on) _crit.gameObject.SetActive(on);
            if (!on) return;
            var p2 = sinceCrit / 0.22f;
            var size = Mathf.Lerp(0.8f, 1.35f, p2);
            _crit.localScale = new Vector3(size, size, 1f);
            var c2 = _critColor; c2.a = 1f - p2 * p2;
            for (int i = 0; i < _critBars.Length; i++) _critBars[i].color = c2;
        }

        private void RefreshDistortion(float now)
        {
            var left = _distortUntil - now;
            // Fades in over 0.12 s and out over the last 0.6 s; the tint, ripples, camera kick and audio
            // all share this one strength.
            var strength = left > 0f ? _distortIntensity * Mathf.Clamp01(left / 0.6f) * Mathf.Clamp01((now - _distortStart) / 0.12f) : 0f;
            var c = _distortion.color;
            // Tint alpha flickers between 75 % and 100 % of the strength at 21 radians per second.
            c.a = strength * (0.75f + 0.25f * Mathf.Sin(now * 21f));
            _distortion.color = c;

            for (int i = 0; i < _ripples.Length; i++)
            {
                // Each ring loops every 0.625 s (1 / 1.6), growing from 200 to 2400 px and fading
                // as it grows; strength zero makes them invisible even though they keep cycling.
                var t = Mathf.Repeat((now - _distortStart) * 1.6f + i / 3f, 1f);
                _ripples[i].rectTransform.sizeDelta = Vector2.one * Mathf.Lerp(200f, 2400f, t);
                var rc = _ripples[i].color; rc.a = strength * 0.45f * (1f - t); _ripples[i].color = rc;
            }

            // Camera kick is skipped while the mode manager is paused; its direction wanders with
            // two unrelated sine frequencies and its size peaks at 0.22 at full strength.
            if (strength > 0.01f && _player != null && _player.Kick != null && !ModeManagerPaused)
                _player.Kick.AddKick(new Vector2(Mathf.Sin(now * 37f), Mathf.Cos(now * 29f)) * (0.22f * strength));
            ApplyAudio(strength);
        }

        /// <summary>
        /// False when there is no current mode manager.
        /// </summary>
        private static bool ModeManagerPaused => Modes.ModeManager.Current != null && Modes.ModeManager.Current.IsPaused;

        /// <summary>
        /// Per-slot state for one boss bar; Shown and TrailValue are health fractions in 0..1.
        /// </summary>
        private sealed class Bar
        {
            public RectTransform Root;
            public Image Fill;
            public Image Trail;
            public Image Frame;
            public Text Name;
            public Text Phase;
            public Image[] Markers;
            public Boss Boss;
            public float Shown = 1f;
            public float TrailValue = 1f;
            public int LastPhase = -1;
            public float FlashAt = -10f;
        }

        /// <summary>
        /// One pooled floating number; Born and Life define its progress, From its starting offset
        /// from the screen centre.
        /// </summary>
        private sealed class Number
        {
            public Text Text;
            public Vector2 From;
            public float Life;
            public float Born = -10f;
        }
    }
}
