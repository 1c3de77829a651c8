/*
 * Builds the in-match HUD once under a parent rect, then redraws it every frame from the
 * replicated match state and the local player. Create makes the object, and Build lays out the
 * match bar, kill feed, health panel, death screen, scoreboard and shield marker, then subscribes
 * to four network events that OnDestroy unsubscribes again. The event handlers only record state:
 * they shift the feed rows, store the death time and killer, and store the shield hit time. Update
 * turns that state, together with NetMatchState.Current and NetPlayer.Local, into text, colours,
 * fades and visibility. RefreshBoard rebuilds the scoreboard while Tab is held or ForceScoreboard
 * is set, at most four times a second.
 */
using HeadPoper.Core;
using HeadPoper.Net;
using HeadPoper.Player;
using HeadPoper.Weapons;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// Everything the live match shows: the score/timer ribbon, the kill feed,
    /// your health, the death screen with its respawn timer, and the
    /// scoreboard on Tab. All of it reads the replicated match — nothing here is
    /// decoration the host has to push.
    /// </summary>
    public sealed class NetHud : MonoBehaviour
    {
        /// <summary>
        /// The feed holds six rows with the newest at index 0, and older entries move to higher
        /// indices. When a seventh kill arrives, the oldest entry is overwritten and lost.
        /// </summary>
        private const int FeedSize = 6;
        /// <summary>
        /// Seconds a feed entry stays visible. Update fades it out over the last 0.6 s, from age
        /// 5.4 to 6.
        /// </summary>
        private const float FeedHold = 6f;

        /// <summary>
        /// Shared by the shield ring and its "SHIELDED" label.
        /// </summary>
        public static readonly Color ShieldColor = new Color(0.45f, 0.9f, 1f, 1f);
        /// <summary>
        /// Length of the shield marker's animation. TickShield eases the scale back during the
        /// first quarter of it (t * 4) and fades the alpha over the last 40%.
        /// </summary>
        private   const  float ShieldHold = 0.45f;

        /// <summary>
        /// When true, the scoreboard shows whether or not Tab is held, and even while the pause
        /// menu is open.
        /// </summary>
        public static bool ForceScoreboard { get; set; }
        private PlayerRig _rig;
        // ---- match bar ----
        private Text     _clock;
        private Text     _score;
        private Text     _leader;
        private RectTransform _board;
        private Text     _boardTitle;
        // ---- health ----
        private RectTransform _health;
        private RectTransform _healthFill;
        private Text     _healthText;
        private Text     _protected;
        // ---- death ----
        private RectTransform _death;
        private Text     _deathTitle;
        private Text     _deathSub;
        private bool     _deathShown;
        /// <summary>
        /// A negative value means no death has been recorded, and the death screen then reads GET
        /// READY. OnLocalDied sets it and OnRespawned resets it.
        /// </summary>
        private float    _deathAt = -1f;
        /// <summary>
        /// Network id of the last killer. Update looks it up with NetPlayer.Find on each frame the
        /// death screen shows, so a killer who has left reads as unknown.
        /// </summary>
        private ulong    _killer;
        private bool     _killerHeadshot;
        // ---- shield ----
        private RectTransform _shield;
        private CanvasGroup   _shieldGroup;
        private Text          _shieldText;
        /// <summary>
        /// Starts well in the past. The marker also stays hidden until the first hit, so TickShield
        /// returns early before then.
        /// </summary>
        private float         _shieldAt = -10f;

        /// <summary>
        /// Build runs right here, so every UI field is assigned before the first Update, which uses
        /// them without null checks. Build also searches the parent given here for hint text and
        /// kill callouts.
        /// </summary>
        public static NetHud Create(RectTransform parent, GameContext ctx)
        {
            var go = UiFactory.Rect("NetHud", parent);
            UiFactory.Stretch(go);
            var hud = go.gameObject.AddComponent<NetHud>();
            hud.Build(ctx);
            return hud;
        }

        /// <summary>
        /// Row objects never move. CopyRow shifts their content down the stack instead. Born holds
        /// unscaled time, and Active drives both visibility and expiry.
        /// </summary>
        private sealed class FeedRow
        {
            public RectTransform Rt;
            public CanvasGroup   Group;
            public Text          Killer;
            public Text          Victim;
            public Text          Tag;
            public Image         Marker;
            public float         Born;
            public bool          Active;
        }

        /// <summary>
        /// One of eight fixed scoreboard rows. In co-op the Deaths, Kd and Hs cells hold headshots,
        /// revives and boss damage.
        /// </summary>
        private sealed class BoardRow
        {
            public RectTransform Rt;
            public Image         Bg;
            public Image         Pip;
            public Text          Rank;
            public Text          Name;
            public Text          Kills;
            public Text          Deaths;
            public Text          Kd;
            public Text          Hs;
            public Text          Path;
            public Text          Ping;
        }

        /// <summary>
        /// Both collections are filled once during Build: six feed rows and eight board rows.
        /// Nothing adds or removes rows later.
        /// </summary>
        private readonly FeedRow[]        _feed    = new FeedRow[FeedSize];
        private readonly System.Collections.Generic.List<BoardRow> _boardRows =
            new System.Collections.Generic.List<BoardRow>(8);

        // ------------------------------------------------------------- build

        private void Build(GameContext ctx)
        {
            // The rig may be null. Update checks it before reading health.
            _rig = ctx.Player;
            BuildBar();
            BuildFeed();
            BuildHealth();
            BuildDeath();
            // Later-built elements become later siblings and draw on top. The scoreboard covers
            // the death screen, and the shield marker, built last, covers everything.
            BuildBoard();
            // The sandbox HUD is orientated around solo waves and duck hunts; on a
            // ranked match it only confused people. Hide the bits that lie.
            foreach (var text in transform.parent.GetComponentsInChildren<Text>(true))
            {
                // Matches any Text named "Hints" anywhere under the parent, inactive ones
                // included, and swaps in the match key bindings.
                if (text.name == "Hints")
                    text.text = "TAB  SCORES     1 / 2 / Q  WEAPON     R  RELOAD     SHIFT  SPRINT     E  PICK UP     ESC  MENU";
            }

            // Sets FeedVisible off on every KillCallout under the parent, inactive ones included.
            foreach (var callout in transform.parent.GetComponentsInChildren<KillCallout>(true))
                callout.FeedVisible = false;
            BuildShield();
            // These are static events, so they keep a reference to this HUD. OnDestroy must remove
            // all four, or the handlers would keep firing into a destroyed object.
            NetEvents.Kill       += OnKill;
            NetEvents.LocalDied  += OnLocalDied;
            NetEvents.LocalRespawned += OnRespawned;
            NetEvents.ShieldHit      += OnShieldHit;
        }

        private void OnDestroy()
        {
            NetEvents.Kill           -= OnKill;
            NetEvents.LocalDied      -= OnLocalDied;
            NetEvents.LocalRespawned -= OnRespawned;
            NetEvents.ShieldHit      -= OnShieldHit;
        }

        private void BuildShield()
        {
            _shield = UiKit.Rect("ShieldMarker", transform);
            UiFactory.Place(_shield, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                            Vector2.zero, new Vector2(64f, 64f));
            _shieldGroup = _shield.gameObject.AddComponent<CanvasGroup>();
            _shieldGroup.blocksRaycasts = false;
            _shieldGroup.interactable   = false;
            var ring = UiKit.Shape(_shield, ShapeKind.Ring, ShieldColor, 46f, "Ring");
            ring.Thickness = 4f;
            UiFactory.Place(ring.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                            Vector2.zero, new Vector2(46f, 46f));
            _shieldText = UiKit.Text(_shield, "SHIELDED", 13, UiFont.Black, ShieldColor,
                TextAnchor.MiddleCenter, 14f, "Label");
            UiFactory.Place(_shieldText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                            new Vector2(0f, -46f), new Vector2(220f, 22f));
            _shield.gameObject.SetActive(false);
        }

        /// <summary>
        /// Each hit restarts the animation from full alpha and 1.25 scale, so hits closer together
        /// than 0.45 s keep the marker up. The sound plays only if a shared SfxPlayer exists.
        /// </summary>
        private void OnShieldHit(NetShieldHit hit)
        {
            _shieldAt = Time.unscaledTime;
            _shield.gameObject.SetActive(true);
            _shieldGroup.alpha = 1f;
            _shield.localScale = Vector3.one * 1.25f;
            var player = Audio.SfxPlayer.Shared;
            if (player != null) player.Play2D(Audio.ProceduralSfx.ShieldHit, 0.55f);
        }

        /// <summary>
        /// Example: 0.1 s after a hit, t is about 0.22 and t * 4 is about 0.89, so the scale is
        /// about 1.03 and the alpha is 1. At 0.36 s, t is 0.8 and the alpha is 1 - 0.2 / 0.4 = 0.5.
        /// At 0.45 s the marker hides.
        /// </summary>
        private void TickShield(float now)
        {
            if (!_shield.gameObject.activeSelf) return;
            float t = (now - _shieldAt) / ShieldHold;
            if (t >= 1f) { _shield.gameObject.SetActive(false); return; }
            _shield.localScale = Vector3.one * Mathf.Lerp(1.25f, 1f, Mathf.Clamp01(t * 4f));
            _shieldGroup.alpha = t < 0.6f ? 1f : 1f - (t - 0.6f) / 0.4f;
        }

        /// <summary>
        /// A 460-wide bar hangs 22 px below the top centre, with score, clock and leader in
        /// left-to-right columns.
        /// </summary>
        private void BuildBar()
        {
            var panel = UiKit.Panel(transform, UiTheme.WithAlpha(UiTheme.Panel, 0.75f), 12f, "MatchBar");
            UiFactory.Place(panel.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                            new Vector2(0f, -22f), new Vector2(460f, 64f));
            var rt = panel.rectTransform;

            _score = UiKit.Text(rt, string.Empty, 30, UiFont.Black, UiTheme.Text,
                        TextAnchor.MiddleLeft, 2f, "Score");
            UiKit.TopLeft(_score.rectTransform, 22f, 0f, 150f, 64f);   // width-budgeted
            UiKit.FitLine(_score, 14);

            _clock = UiKit.Text(rt, string.Empty, 30, UiFont.Black, UiTheme.Accent,
                        TextAnchor.MiddleCenter, 4f, "Clock");
            UiKit.TopLeft(_clock.rectTransform, 160f, 0f, 140f, 64f);
            UiKit.FitLine(_clock, 14);

            _leader = UiKit.Text(rt, string.Empty, 13, UiFont.Black, UiTheme.TextDim,
                         TextAnchor.MiddleRight, 10f, "Leader");
            UiKit.TopLeft(_leader.rectTransform, 300f, 0f, 140f, 64f);
            UiKit.FitLine(_leader, 8);

            // Only the panel hides in co-op. Update still writes its texts every frame.
            if (NetMatchGameMode.IsCoop)
                panel.gameObject.SetActive(false);   // co-op has its own top bar
        }

        private void BuildFeed()
        {
            var box = UiKit.Rect("KillFeed", transform);
            // Anchored top-right and 240 px tall, at 40 px per row. Each row is 34 px high, which
            // leaves a 6 px gap between rows.
            UiFactory.Place(box, new Vector2(1f, 1f), new Vector2(1f, 1f),
                            new Vector2(-28f, -132f), new Vector2(480f, 40f * FeedSize));
            for (int i = 0; i < FeedSize; i++)
            {
                var panel = UiKit.Panel(box, UiTheme.WithAlpha(UiTheme.Panel, 0.72f), 8f, "Row" + i);
                var rt = panel.rectTransform;
                // Row i sits i * 40 px below the top, so index 0 is the top entry.
                UiFactory.Place(rt, new Vector2(1f, 1f), new Vector2(1f, 1f),
                                new Vector2(0f, -i * 40f), new Vector2(480f, 34f));

                var marker = UiKit.Fill(rt, UiTheme.Headshot, "Marker");
                UiFactory.Place(marker.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                                Vector2.zero, new Vector2(3f, 22f));

                // Left column: KILLER. Right column: VICTIM. The centre holds the
                // tag (HEADSHOT / the weapon) — nothing overlaps anything.
                var killer = UiKit.Text(rt, string.Empty, 16, UiFont.Black, UiTheme.Text,
                                 TextAnchor.MiddleRight, 2f, "Killer");
                UiKit.TopLeft(killer.rectTransform, 12f, 0f, 190f, 34f);
                UiKit.FitLine(killer, 10);

                var tag    = UiKit.Text(rt, string.Empty, 12, UiFont.Black, UiTheme.Headshot,
                                 TextAnchor.MiddleCenter, 12f, "Tag");
                UiKit.TopLeft(tag.rectTransform, 206f, 0f, 76f, 34f);
                UiKit.FitLine(tag, 8);

                var victim = UiKit.Text(rt, string.Empty, 16, UiFont.Black, UiTheme.TextDim,
                                 TextAnchor.MiddleLeft, 2f, "Victim");
                UiKit.TopLeft(victim.rectTransform, 286f, 0f, 182f, 34f);
                UiKit.FitLine(victim, 10);

                // Update fades the whole row out through this group's alpha.
                var group = panel.gameObject.AddComponent<CanvasGroup>();
                group.blocksRaycasts = false;
                panel.gameObject.SetActive(false);

                _feed[i] = new FeedRow
                {
                    Rt = rt, Group = group, Killer = killer, Victim = victim,
                    Tag = tag, Marker = marker,
                };
            }
        }

        private void BuildHealth()
        {
            var panel = UiKit.Panel(transform, UiTheme.WithAlpha(UiTheme.Panel, 0.70f), 10f, "Health");
            _health = panel.rectTransform;
            UiFactory.Place(_health, new Vector2(0f, 0f), new Vector2(0f, 0f),
                            new Vector2(22f, 64f), new Vector2(340f, 56f));

            var caption = UiKit.Text(_health, "HP", 13, UiFont.Black, UiTheme.TextMute,
                                     TextAnchor.MiddleLeft, 20f, "Caption");
            UiKit.TopLeft(caption.rectTransform, 18f, 0f, 40f, 56f);

            _healthText = UiKit.Text(_health, "100", 26, UiFont.Black, UiTheme.Text,
                                     TextAnchor.MiddleLeft, 0f, "Value");
            UiKit.TopLeft(_healthText.rectTransform, 56f, 0f, 70f, 56f);
            UiKit.FitLine(_healthText, 14);

            // Bar returns the fill rect. The rect that gets positioned is the fill's parent, while
            // SetFill and the colour change in Update target the fill.
            var fill = UiKit.Bar(_health, new Vector2(186f, 10f), UiTheme.Good, UiTheme.Track, "Bar");
            UiKit.TopLeft(fill.transform.parent as RectTransform, 134f, 23f, 186f, 10f);
            _healthFill = fill;

            // Parented to the HUD rather than the health panel, so hiding the panel doesn't hide
            // it. Update toggles it separately. It sits at y 126, just above the panel's top edge
            // at 64 + 56 = 120.
            _protected = UiKit.Text(transform, "SPAWN PROTECTED", 13, UiFont.Black, UiTheme.Gold,
                                    TextAnchor.LowerLeft, 24f, "Protected");
            UiFactory.Place(_protected.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f),
                            new Vector2(24f, 126f), new Vector2(340f, 22f));
            UiKit.FitLine(_protected, 9);
        }

        private void BuildDeath()
        {
            _death = UiKit.Rect("Death", transform);
            UiFactory.Stretch(_death);

            var shade = UiKit.Sprite(_death, UiTheme.Vignette,
                                     new Color(0.35f, 0f, 0f, 0.75f), "Vignette");
            UiFactory.Stretch(shade.rectTransform, -200f, -200f, -200f, -200f);

            _deathTitle = UiKit.Text(_death, string.Empty, 64, UiFont.BlackItalic, Color.white,
                                     TextAnchor.MiddleCenter, 4f, "Title");
            UiFactory.Place(_deathTitle.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                            new Vector2(0f, 120f), new Vector2(1200f, 80f));
            UiKit.FitLine(_deathTitle, 28);

            _deathSub = UiKit.Text(_death, string.Empty, 20, UiFont.Black, UiTheme.TextDim,
                                   TextAnchor.MiddleCenter, 16f, "Sub");
            UiFactory.Place(_deathSub.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                            new Vector2(0f, 58f), new Vector2(1200f, 34f));
            UiKit.FitLine(_deathSub, 11);

            // The death screen starts hidden. Update shows it only on a change of state.
            _death.gameObject.SetActive(false);
        }

        private void BuildBoard()
        {
            var panel = UiKit.Panel(transform, UiTheme.PanelSolid, 18f, "Scoreboard");
            _board = panel.rectTransform;
            UiFactory.Place(_board, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                            new Vector2(0f, 20f), new Vector2(1100f, 136f + 8 * 58f));
            UiKit.Stroke(_board, UiTheme.StrokeStrong, 18f, "Stroke");

            _boardTitle = UiKit.Text(_board, string.Empty, 30, UiFont.BlackItalic, UiTheme.Text,
                                     TextAnchor.UpperLeft, 2f, "Title");
            UiKit.TopLeft(_boardTitle.rectTransform, 40f, 28f, 1020f, 40f);
            UiKit.FitLine(_boardTitle, 16);

            // The header labels are chosen once here from IsCoop. RefreshBoard fills the same
            // cells with co-op or versus stats.
            string[] headers = NetMatchGameMode.IsCoop
                ? new[] { "#", "PLAYER", "KILLS", "HEADSHOTS", "REVIVES", "BOSS DMG", "LINK", "PING" }
                : new[] { "#", "PLAYER", "KILLS", "DEATHS", "K/D", "HS %", "LINK", "PING" };
            // Header x positions equal the row's 24 px offset plus each cell's x. For example,
            // Kills is 24 + 446 = 470 and Ping is 24 + 956 = 980, so the headers line up over the
            // cells.
            float[] xs     = { 40f, 90f, 470f, 570f, 680f, 780f, 880f, 980f };
            float[] widths = { 40f, 360f, 90f, 100f, 90f, 90f, 90f, 80f };

            for (int c = 0; c < headers.Length; c++)
            {
                var head = UiKit.Text(_board, headers[c], 12, UiFont.Black, UiTheme.TextMute,
                                      c < 2 ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight, 16f, "H" + c);
                UiKit.TopLeft(head.rectTransform, xs[c], 80f, widths[c], 24f);
                UiKit.FitLine(head, 8);
            }

            for (int i = 0; i < 8; i++)
            {
                var row = new BoardRow();
                row.Bg = UiKit.Panel(_board, UiTheme.PanelRaised, 10f, "Row" + i);
                row.Rt = row.Bg.rectTransform;
                // Row i starts 112 + 58i from the top: 50 px of row and an 8 px gap.
                UiKit.TopLeft(row.Rt, 24f, 112f + i * 58f, 1052f, 50f);

                row.Pip = UiKit.Sprite(row.Rt, UiTheme.Disc, Color.white, "Pip");
                UiKit.TopLeft(row.Pip.rectTransform, 46f, 16f, 18f, 18f);

                row.Rank   = Cell(row.Rt,  16f,  26f, TextAnchor.MiddleLeft,  "Rank");
                row.Name   = Cell(row.Rt,  76f, 340f, TextAnchor.MiddleLeft,  "Name");
                row.Kills  = Cell(row.Rt, 446f,  90f, TextAnchor.MiddleRight, "Kills");
                row.Deaths = Cell(row.Rt, 546f, 100f, TextAnchor.MiddleRight, "Deaths");
                row.Kd     = Cell(row.Rt, 656f,  90f, TextAnchor.MiddleRight, "Kd");
                row.Hs     = Cell(row.Rt, 756f,  90f, TextAnchor.MiddleRight, "Hs");
                row.Path   = Cell(row.Rt, 856f,  90f, TextAnchor.MiddleRight, "Path");
                row.Path.fontSize = 14;
                row.Ping   = Cell(row.Rt, 956f,  80f, TextAnchor.MiddleRight, "Ping");

                row.Rt.gameObject.SetActive(false);
                _boardRows.Add(row);
            }
            _board.gameObject.SetActive(false);
        }

        /// <summary>
        /// Every data cell is 20 pt text, full row height, inside a fixed-width slot.
        /// </summary>
        private static Text Cell(RectTransform row, float x, float w, TextAnchor anchor, string name)
        {
            var text = UiKit.Text(row, string.Empty, 20, UiFont.Black, UiTheme.Text, anchor, 0f, name);
            UiKit.TopLeft(text.rectTransform, x, 0f, w, 50f);   // width-budgeted so nothing spills
            UiKit.FitLine(text, 11);
            return text;
        }

        // -------------------------------------------------------------- feed

        private void OnKill(NetKill k)
        {
            // Shift the stack down one and push the new entry at the top.
            for (int i = FeedSize - 1; i > 0; i--) CopyRow(_feed[i - 1], _feed[i]);

            // The loop above runs from the bottom up, so each copy reads a row that hasn't been
            // overwritten yet. Row 0 still holds the previous newest entry until the fields below
            // replace it.
            var row = _feed[0];
            // Either player may have left. An unknown name shows as "?", and an unknown killer
            // gets the plain text colour.
            var killer = NetPlayer.Find(k.Killer);
            var victim = NetPlayer.Find(k.Victim);

            row.Killer.text = killer != null ? killer.Name : "?";
            row.Killer.color = killer != null ? NetWorld.ColorFor(killer.ColorIndex.Value) : UiTheme.Text;
            row.Victim.text = victim != null ? victim.Name : "?";

            var weapon = NetWeapons.Get(k.Weapon);
            // A headshot label wins over the weapon name. An unknown weapon id falls back to
            // "KILL".
            row.Tag.text = k.Headshot ? "HEADSHOT" : (weapon != null ? weapon.displayName.ToUpperInvariant() : "KILL");
            row.Tag.color = k.Headshot ? UiTheme.Headshot : UiTheme.TextMute;
            row.Marker.gameObject.SetActive(k.Headshot);

            // Kills by or of the local player get an accent background. CopyRow copies that
            // colour, so the highlight moves down with the entry.
            bool involvesMe = (killer != null && killer.IsLocal) || (victim != null && victim.IsLocal);
            row.Rt.GetComponent<Image>().color = involvesMe
                ? UiTheme.WithAlpha(UiTheme.Accent, 0.30f)
                : UiTheme.WithAlpha(UiTheme.Panel, 0.72f);

            // Starts the 6 s expiry timer and shows the row.
            row.Born   = Time.unscaledTime;
            row.Active = true;
            row.Rt.gameObject.SetActive(true);
        }

        /// <summary>
        /// Moves displayed content and timing from one row to the next. Expired rows carry Active =
        /// false, so they stay hidden after the shift.
        /// </summary>
        private static void CopyRow(FeedRow from, FeedRow to)
        {
            to.Killer.text  = from.Killer.text;
            to.Killer.color = from.Killer.color;
            to.Victim.text  = from.Victim.text;
            to.Tag.text     = from.Tag.text;
            to.Tag.color    = from.Tag.color;
            to.Marker.gameObject.SetActive(from.Marker.gameObject.activeSelf);
            to.Rt.GetComponent<Image>().color = from.Rt.GetComponent<Image>().color;
            to.Born   = from.Born;
            to.Active = from.Active;
            to.Rt.gameObject.SetActive(from.Active);
        }

        // ------------------------------------------------------------- death

        private void OnLocalDied(ulong killer, bool headshot)
        {
            _killer         = killer;
            _killerHeadshot = headshot;
            _deathAt        = Time.unscaledTime;
        }

        private void OnRespawned()
        {
            // Returns to "no death recorded". If the death screen is still up because the alive
            // state hasn't replicated yet, it now reads GET READY.
            _deathAt = -1f;
        }

        // ------------------------------------------------------------ update

        private void Update()
        {
            var match = NetMatchState.Current;
            var local = NetPlayer.Local;
            // Until both the match and the local player exist, nothing updates and the HUD keeps
            // its last content.
            if (match == null || local == null) return;

            float now = Time.unscaledTime;
            TickShield(now);

            // ---- match bar ----
            float left = match.SecondsLeft;
            // A negative SecondsLeft means no time limit. The clock shows the infinity sign and
            // keeps the accent colour.
            if (left < 0f)
            {
                _clock.text = "∞";
            }
            else
            {
                // Rounds up, so 75.2 s becomes 76 and displays as "1:16". At 0.3 s left it still
                // shows "0:01".
                int s = Mathf.CeilToInt(left);
                _clock.text = (s / 60) + ":" + (s % 60).ToString("00");
            }
            // Turns the headshot colour under 30 s, but only when a limit exists.
            _clock.color = left >= 0f && left < 30f ? UiTheme.Headshot : UiTheme.Accent;

            int limit = match.ScoreLimit.Value;
            // With a limit of 20 and 7 points, this shows "7" followed by a smaller grey "/ 20" in
            // rich-text tags.
            _score.text = limit > 0
                ? local.Score.Value + "<size=18><color=#8B93A0> / " + limit + "</color></size>"
                : local.Score.Value.ToString();

            NetPlayer leader = null;
            // A strict greater-than keeps the first player in NetPlayer.All order on ties. With no
            // players, or a top score of 0, the label reads "FIRST BLOOD?".
            foreach (var p in NetPlayer.All)
                if (leader == null || p.Score.Value > leader.Score.Value) leader = p;
            _leader.text = leader != null && leader.Score.Value > 0
                ? (leader.IsLocal ? "YOU LEAD" : "LEADER " + leader.Score.Value)
                : "FIRST BLOOD?";

            // ---- feed expiry ----
            for (int i = 0; i < FeedSize; i++)
            {
                var f = _feed[i];
                if (!f.Active) continue;
                // Example: at age 5.7 s the alpha is (6 - 5.7) / 0.6 = 0.5. Past 6 s the row hides
                // and is marked inactive.
                float age = now - f.Born;
                if (age > FeedHold) { f.Active = false; f.Rt.gameObject.SetActive(false); continue; }
                f.Group.alpha = age > FeedHold - 0.6f ? (FeedHold - age) / 0.6f : 1f;
            }

            // ---- health ----
            var world = NetWorld.Current;
            // A missing world counts as not alive. The health panel then hides, and the death
            // screen may show.
            bool alive = world != null && world.LocalAlive;
            _health.gameObject.SetActive(alive);
            if (alive && _rig != null && _rig.Health != null)
            {
                float hp = _rig.Health.Current;
                // Rounds up, so 0.4 hp reads "1" rather than "0".
                _healthText.text = Mathf.CeilToInt(hp).ToString();
                UiKit.SetFill(_healthFill, _rig.Health.Fraction);
                // The bar is the Good colour above 50 hp, Gold from just above 25 to 50, and the
                // headshot colour at 25 or below.
                _healthFill.GetComponent<Image>().color =
                    hp > 50f ? UiTheme.Good : hp > 25f ? UiTheme.Gold : UiTheme.Headshot;
            }
            _protected.gameObject.SetActive(alive && local.IsProtected);

            // ---- death screen ----
            bool showDeath = !alive && match.CurrentPhase == NetPhase.Match;
            // Activation changes only when the state changes. The death screen appears only while
            // the match phase is Match.
            if (showDeath != _deathShown)
            {
                _deathShown = showDeath;
                _death.gameObject.SetActive(showDeath);
            }
            if (showDeath)
            {
                var killer = NetPlayer.Find(_killer);
                // No death event since spawning or since the last respawn.
                if (_deathAt < 0f)
                {
                    _deathTitle.text = "GET READY";
                    _deathSub.text   = "SPAWNING…";
                }
                else
                {
                    // Co-op shows DOWN or OUT. In versus, the killer is named only if found and
                    // not the local player, so self-kills and unknown killers read plain
                    // ELIMINATED.
                    _deathTitle.text = NetMatchGameMode.IsCoop
                        ? (NetPlayer.Local != null && NetPlayer.Local.IsDown ? "DOWN" : "OUT")
                        : killer != null && !killer.IsLocal
                            ? "ELIMINATED BY " + killer.Name.ToUpperInvariant()
                            : "ELIMINATED";

                    // A fixed 3 s countdown. Example: a death 1.2 s ago leaves 1.8 s and shows
                    // "RESPAWN IN 2". Below 0.05 s it shows "RESPAWNING…".
                    float respawnIn = Mathf.Max(0f, 3f - (now - _deathAt));
                    // The conditional binds looser than +, so the versus branch is the optional
                    // headshot prefix joined to the countdown text.
                    _deathSub.text = NetMatchGameMode.IsCoop
                        ? "A TEAMMATE CAN REVIVE YOU  ·  OR BACK NEXT WAVE"
                        : (_killerHeadshot ? "HEADSHOT  ·  " : string.Empty)
                        + (respawnIn > 0.05f ? "RESPAWN IN " + Mathf.CeilToInt(respawnIn)
                                             : "RESPAWNING…");
                }
            }

            // ---- scoreboard ----
            var keyboard = Keyboard.current;
            // Tab is ignored while the pause menu is open, but ForceScoreboard overrides that.
            bool tab = ForceScoreboard
                       || (keyboard != null && keyboard.tabKey.isPressed
                           && !(PauseMenu.Current != null && PauseMenu.Current.IsOpen));
            if (_board.gameObject.activeSelf != tab) _board.gameObject.SetActive(tab);

            // The death title and subtitle would sit on top of the scoreboard;
            // hide them for as long as it is shown.
            bool showDeathText = !tab;
            // Both texts toggle together, keyed on the title's current state.
            if (_deathTitle.gameObject.activeSelf != showDeathText)
            {
                _deathTitle.gameObject.SetActive(showDeathText);
                _deathSub.gameObject.SetActive(showDeathText);
            }

            // Refreshes on the first frame Tab is held, because _boardRefreshed is still false, then
            // at most every 0.25 s. Releasing clears _boardRefreshed, so every new press refreshes at
            // once.
            if (tab && (now >= _nextBoard || !_boardRefreshed))
            {
                _boardRefreshed = true;
                _nextBoard  = now + 0.25f;
                RefreshBoard(match);
            }
            else if (!tab) _boardRefreshed = false;
        }

        /// <summary>
        /// Throttle state for the scoreboard refresh in Update. _nextBoard starts at 0.
        /// </summary>
        private float _nextBoard;
        private bool  _boardRefreshed;

        private void RefreshBoard(NetMatchState m)
        {
            var order = NetMatchGameMode.Ranked();
            // Clamped to at least 1, so an empty list still sizes the panel to 136 + 58 = 194. At
            // most 8 rows exist, so with 10 players only the top 8 are listed.
            int shown = Mathf.Clamp(order.Count, 1, 8);
            _board.sizeDelta = new Vector2(1100f, 136f + shown * 58f);

            var mode = NetModeCatalog.Get(m.Mode);
            // Yields, for example, the mode name, the arena name and "FIRST TO 20" joined by dots,
            // all upper-cased. The last part appears only when a score limit is set.
            _boardTitle.text = (mode.DisplayName + "  ·  " + MpUi.ArenaName(m.Arena)
                + (m.ScoreLimit.Value > 0 ? "  ·  FIRST TO " + m.ScoreLimit.Value : string.Empty))
                .ToUpperInvariant();

            for (int i = 0; i < _boardRows.Count; i++)
            {
                var row    = _boardRows[i];
                // Rows past the ranked count are hidden, so a shrinking player list leaves no
                // stale rows.
                bool used  = i < order.Count;
                row.Rt.gameObject.SetActive(used);
                if (!used) continue;

                var player = order[i];
                bool me    = player.IsLocal;
                row.Bg.color  = me ? UiTheme.WithAlpha(UiTheme.Accent, 0.22f) : UiTheme.PanelRaised;
                row.Pip.color = NetWorld.ColorFor(player.ColorIndex.Value);
                row.Rank.text = (i + 1).ToString();
                // A small grey HOST tag is appended in rich text after the host's name.
                row.Name.text = player.Name + (player.IsHostPlayer
                    ? "  <size=12><color=#8B93A0>HOST</color></size>" : string.Empty);
                row.Kills.text  = player.Kills.Value.ToString();
                if (NetMatchGameMode.IsCoop)
                {
                    // Co-op reuses the versus columns for headshot kills, revives and boss damage,
                    // matching the co-op headers.
                    row.Deaths.text = player.HeadshotKills.Value.ToString();
                    row.Kd.text     = player.Revives.Value.ToString();
                    row.Hs.text     = player.BossDamage.Value.ToString();
                }
                else
                {
                    row.Deaths.text = player.Deaths.Value.ToString();
                    row.Kd.text     = player.KdText;
                    // The headshot percentage is rounded and shown only after at least one hit.
                    // Otherwise a dash shows.
                    row.Hs.text     = player.Hits.Value > 0 ? Mathf.RoundToInt(player.HeadshotPercent) + "%" : "—";
                }
                // The host player's ping always shows as a dash.
                row.Ping.text   = player.IsHostPlayer ? "—" : player.PingMs.Value.ToString();
                row.Path.text   = MpUi.PathText(player);

                // Recomputed from the player's current link path on every refresh, so the tooltip
                // follows changes while the board stays open.
                UiTooltip.Attach(row.Path.rectTransform, UiTips.Path(player.LinkPath.Value));
                row.Path.color  = MpUi.PathColor(player);
            }
        }
    }
}
