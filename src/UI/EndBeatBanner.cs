/*
 * Shows a timed banner whenever ModeManager raises EndBeatStarted: a gradient title, a
 * tone-coloured under-bar, a subtitle, and an optional row of three stars. Build creates the
 * hierarchy once and hides it. Begin picks a tone from the beat's kind, fills the texts, plays a
 * sound and starts the clock. Update drives Animate from unscaled time until Hold plus OutTime has
 * passed, then hides the banner, and ModeManager's Restarted hides it at once. The CanvasGroup
 * does not block raycasts, so the banner never takes input.
 */
using HeadPoper.Core;
using HeadPoper.Modes;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>The mode's verdict, addressed in rhythm rather than dumped as a number.
    /// A gold headline and star row on success, a red one on failure; the banner only makes its point and then
    /// gets out of the way, since these beats arrive mid-play and still have to let the player read the screen.
    /// It belongs to the play side (it lives for one run and is rebuilt with it).</summary>
    public sealed class EndBeatBanner : MonoBehaviour
    {
        /// <summary>
        /// Serves both as the failure tone and, lightened, as the failure subtitle colour.
        /// </summary>
        private static readonly Color FailColor = new Color(1f, 0.33f, 0.3f, 1f);
        private static readonly Color StarOff = new Color(0.25f, 0.28f, 0.34f, 1f);

        private const float InTime = 0.38f;
        private const float OutTime = 0.3f;
        /// <summary>
        /// Hold is measured from Begin, not from the end of InTime, so the fade-out starts at 1.7 s
        /// and the banner disappears at 2.0 s.
        /// </summary>
        private const float Hold = 1.7f;

        private readonly Image[] _stars = new Image[3];
        private ModeManager _modes;
        private RectTransform _root;
        private CanvasGroup _group;
        private RectTransform _card;
        private Image _glow;
        private Image _bar;
        private Text _title;
        private Text _subtitle;
        private UiGradient _gradient;
        private Color _tone;
        /// <summary>
        /// Stars earned by the current beat; a negative value means the beat shows no star row.
        /// </summary>
        private int _earned;
        private float _start;
        private bool _showing;

        public static EndBeatBanner Create(RectTransform parent, ModeManager modes)
        {
            var rect = UiFactory.Rect("EndBeatBanner", parent);
            UiFactory.Stretch(rect, 0, 0, 0, 0);
            var banner = rect.gameObject.AddComponent<EndBeatBanner>();
            banner.Build(modes);
            return banner;
        }

        private void Build(ModeManager modes)
        {
            _modes = modes;

            _root = UiKit.Rect("Root", transform);
            UiFactory.Place(_root, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, 20), new Vector2(1200, 380));
            _group = _root.gameObject.AddComponent<CanvasGroup>();
            _group.blocksRaycasts = false;
            _group.interactable = false;

            // A dark bed behind the type so the line reads at a glance against the world.
            UiFactory.Place(UiKit.Sprite(_root, UiTheme.Glow, new Color(0f, 0f, 0f, .5f), "Backing").rectTransform,
                new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(1500, 520));
            _glow = UiKit.Sprite(_root, UiTheme.Glow, UiTheme.WithAlpha(UiTheme.Accent, 0.4f), "Glow");
            UiFactory.Place(_glow.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(1100, 420));

            _card = UiKit.Rect("Card", _root);
            UiFactory.Stretch(_card, 0, 0, 0, 0);

            _title = UiKit.Text(_card, string.Empty, 104, UiFont.BlackItalic, Color.white, TextAnchor.MiddleCenter, 0f, "Title");
            UiFactory.Place(_title.rectTransform, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0, -30), new Vector2(1180, 130));
            UiKit.FitLine(_title, 40);
            _gradient = _title.gameObject.AddComponent<UiGradient>();
            var titleShadow = _title.gameObject.AddComponent<Shadow>();
            titleShadow.effectColor = new Color(0f, 0f, 0f, .6f);
            titleShadow.effectDistance = new Vector2(0f, -6f);

            // The under-line tracks the tone: cool for a neutral beat, gold or red for a verdict.
            _bar = UiKit.Sprite(_card, UiTheme.Glow, Color.white, "Bar");
            UiFactory.Place(_bar.rectTransform, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0, -172), new Vector2(620, 6));

            _subtitle = UiKit.Text(_card, string.Empty, 30, UiFont.Black, UiTheme.Text, TextAnchor.MiddleCenter, 0f, "Subtitle");
            UiFactory.Place(_subtitle.rectTransform, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0, -190), new Vector2(1100, 44));
            UiKit.FitLine(_subtitle, 16);
            _subtitle.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, .6f);

            for (var i = 0; i < 3; i++)
            {
                _stars[i] = StarSprite.Create("Star" + i, _card, 84f, StarOff);
                // Stars sit 104 units apart (x = −104, 0, 104), 56 units up from the card's bottom
                // edge.
                UiFactory.Place(_stars[i].rectTransform, new Vector2(.5f, 0f), new Vector2(.5f, .5f), new Vector2((i - 1) * 104f, 56f),
                    new Vector2(84, 84));
            }

            _root.gameObject.SetActive(false);

            // With no ModeManager the banner is built but nothing ever shows it.
            if (_modes != null)
            {
                _modes.EndBeatStarted += Begin;
                _modes.Restarted += Hide;
            }
        }

        private void OnDestroy()
        {
            if (_modes == null) return;
            _modes.EndBeatStarted -= Begin;
            _modes.Restarted -= Hide;
        }

        private void Hide()
        {
            _showing = false;
            if (_root != null) _root.gameObject.SetActive(false);
        }

        private void Begin(EndBeatInfo info)
        {
            // Success gives gold, Fail gives red, and any other kind gives the accent colour.
            _tone = info.Kind == EndBeatKind.Success ? UiTheme.Gold : info.Kind == EndBeatKind.Fail ? FailColor : UiTheme.Accent;
            _title.text = info.Title;
            // The title gradient runs between a lighter tone (60% toward white) and the pure tone.
            _gradient.Set(Color.Lerp(_tone, Color.white, 0.6f), _tone, false);
            _subtitle.text = info.Subtitle ?? string.Empty;
            _subtitle.color = info.Kind == EndBeatKind.Fail ? Color.Lerp(FailColor, Color.white, 0.55f) : UiTheme.Text;
            _bar.color = UiTheme.WithAlpha(_tone, 0.9f);

            // Only verdicts carry stars; a neutral beat hides the row.
            _earned = info.Stars;
            // Stars >= 0 shows the row, so a beat with 0 stars shows three unlit stars.
            for (var i = 0; i < 3; i++) _stars[i].gameObject.SetActive(info.Stars >= 0);

            _start = Time.unscaledTime;
            _showing = true;
            _root.gameObject.SetActive(true);
            // Animating at t = 0 right away sets group alpha and star alpha to 0 before the first
            // frame, instead of keeping values left from a previous beat.
            Animate(0f);

            UiAudio.Play(info.Kind == EndBeatKind.Success ? UiSound.Success
                : info.Kind == EndBeatKind.Fail ? UiSound.Death : UiSound.Start);
        }

        private void Update()
        {
            if (!_showing) return;
            var t = Time.unscaledTime - _start;
            // After 2.0 s the banner hides itself and Update stops animating.
            if (t >= Hold + OutTime)
            {
                Hide();
                return;
            }

            Animate(t);
        }

        private void Animate(float t)
        {
            var rise = Mathf.Clamp01(t / InTime);
            // rise goes 0→1 over the first 0.38 s, and leave goes 0→1 from 1.7 s to 2.0 s.
            var leave = Mathf.Clamp01((t - Hold) / OutTime);

            // In with a small overshoot, out small and quick: it stamps and goes.
            _group.alpha = Mathf.Clamp01(t / 0.1f) * (1f - Ease.InCubic(leave));
            // LerpUnclamped lets the back-ease overshoot push the card above full size before it
            // settles. During the leave phase it shrinks toward 0.82.
            var scale = Mathf.LerpUnclamped(0.55f, 1f, Ease.OutBack(rise, 2.4f)) * Mathf.Lerp(1f, 0.82f, Ease.InCubic(leave));
            _card.localScale = new Vector3(scale, scale, 1f);
            // The glow pulses between 0.7 and 1.0 of 0.38 alpha, roughly once a second.
            _glow.color = UiTheme.WithAlpha(_tone, 0.38f * (0.7f + 0.3f * Mathf.Sin(t * 6f)));

            if (_earned < 0) return;

            // Stars drop in one after another behind the headline.
            for (var i = 0; i < 3; i++)
            {
                // OutTime doubles as the delay and the grow time. Star 0 grows from 0.3 to 0.6 s,
                // star 1 from 0.46 to 0.76 s and star 2 from 0.62 to 0.92 s. Their fade-out comes
                // from the group alpha.
                var star = Mathf.Clamp01((t - OutTime - i * 0.16f) / OutTime);
                var size = Mathf.LerpUnclamped(0.2f, 1f, Ease.OutBack(star, 2.6f));
                _stars[i].rectTransform.localScale = new Vector3(size, size, 1f);
                // Lights the first _earned stars: with 2, stars 0 and 1 are gold and star 2 stays
                // dim.
                var color = i < _earned ? UiTheme.Gold : StarOff;
                color.a = star;
                _stars[i].color = color;
            }
        }
    }
}
