/*
 * Lays out a fixed report panel once: a headline and meta line, one labelled row per entry in
 * Labels, and a records list below. The constructor fits the row height to the panel height. Show
 * then fills every row from a SessionSummary, writing a dash where a value means nothing, and
 * returns whether the panel is showing. Callers build it once, place Root themselves, and call
 * Show for each session they want reported.
 */
using System.Globalization;
using System.Text;
using HeadPoper.Modes.Challenges;
using HeadPoper.Stats;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>
    /// The full report of one finished session: what it was, the shooting and streak numbers, the
    /// damage, the weapons, the XP, and the records it broke. Sits beside a results card or under
    /// the session history; the caller places <see cref="Root"/>.
    /// </summary>
    public sealed class RunDetailsPanel
    {
        /// <summary>
        /// Inner margin on all sides; the content width is the panel width less twice this.
        /// </summary>
        private const float Pad = 28f;
        /// <summary>
        /// Top of the first row, 12 below the divider drawn at 110.
        /// </summary>
        private const float RowsTop = 122f;
        /// <summary>Room kept under the rows for the records list.</summary>
        private const float RecordsRoom = 120f;

        /// <summary>
        /// The order fixes the _values index Show writes for each row, and the count of 17 goes
        /// into the row height.
        /// </summary>
        private static readonly string[] Labels =
        {
            "KILLS", "HEADSHOT KILLS", "ACCURACY", "HITS  HEAD / BODY", "ONE-TAPS", "KILLS PER MINUTE",
            "BEST HEADSHOT STREAK", "BEST KILL STREAK", "LONGEST NO-MISS RUN", "BIGGEST MULTI-KILL",
            "FASTEST KILL", "LONGEST HEADSHOT", "DAMAGE  DEALT / TAKEN", "RELOADS  ·  DEATHS",
            "TOP WEAPON", "LOADOUT", "XP EARNED"
        };

        /// <summary>
        /// Invariant culture keeps the kills-per-minute decimal point a dot in every locale.
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        private readonly Text _headline;
        private readonly Text _meta;
        private readonly Text[] _values = new Text[Labels.Length];
        private readonly Text _records;
        private readonly StringBuilder _sb = new StringBuilder(160);

        public RectTransform Root { get; }

        public RunDetailsPanel(RectTransform parent, Vector2 size)
        {
            Image panel = UiKit.Panel(parent, UiTheme.Panel, 18f, "RunDetails");
            Root = panel.rectTransform;
            Root.sizeDelta = size;
            UiKit.Stroke(Root, UiTheme.Stroke, 18f, "Stroke");
            // A 470-wide panel leaves 470 − 56 = 414 for content.
            float w = size.x - Pad * 2f;

            UiKit.TopLeft(UiKit.SectionLabel(Root, "Full report", "Section").rectTransform, Pad, 26f, w, 18f);
            _headline = UiKit.Text(Root, string.Empty, 24, UiFont.Black, UiTheme.Text, TextAnchor.UpperLeft, 3f, "Headline");
            UiKit.TopLeft(_headline.rectTransform, Pad, 50f, w, 30f);
            UiKit.FitLine(_headline, 14);
            _meta = UiKit.Text(Root, string.Empty, 13, UiFont.Bold, UiTheme.TextMute, TextAnchor.UpperLeft, 6f, "Meta");
            UiKit.TopLeft(_meta.rectTransform, Pad, 84f, w, 18f);
            UiKit.FitLine(_meta, 9);
            UiKit.TopLeft(UiKit.Divider(Root, w, UiTheme.Stroke).rectTransform, Pad, 110f, w, 1f);

            // Rows share what is left above the records list: 30 high in a tall panel, down to 22
            // in a short one. 780 high gives (780 - 122 - 120) / 17 = 31.6, kept at 30.
            float rowH = Mathf.Clamp((size.y - RowsTop - RecordsRoom) / Labels.Length, 22f, 30f);
            // Labels take 56% of the width: at 414 that is about 232, leaving about 182 for the
            // right-aligned value.
            float labelW = w * 0.56f;
            for (int i = 0; i < Labels.Length; i++)
            {
                float y = RowsTop + i * rowH;
                Text label = UiKit.Text(Root, Labels[i], 12, UiFont.Black, UiTheme.TextDim, TextAnchor.MiddleLeft, 12f, "L_" + i);
                UiKit.TopLeft(label.rectTransform, Pad, y, labelW, rowH);
                UiKit.FitLine(label, 8);
                _values[i] = UiKit.Text(Root, string.Empty, 16, UiFont.Black, UiTheme.Text, TextAnchor.MiddleRight, 2f, "V_" + i);
                UiKit.TopLeft(_values[i].rectTransform, Pad + labelW, y, w - labelW, rowH);
                UiKit.FitLine(_values[i], 10);
            }

            // At 780 high with 30-high rows: 122 + 17·30 + 10 = 642.
            float recordsTop = RowsTop + Labels.Length * rowH + 10f;
            UiKit.TopLeft(UiKit.Divider(Root, w, UiTheme.Stroke).rectTransform, Pad, recordsTop, w, 1f);
            UiKit.TopLeft(UiKit.SectionLabel(Root, "Records broken", "RecordsSection").rectTransform, Pad, recordsTop + 14f, w, 18f);
            _records = UiKit.Paragraph(Root, string.Empty, 14, UiTheme.TextDim, TextAnchor.UpperLeft);
            // Continuing that example, the list starts at 682 and gets max(20, 780 − 642 − 40 −
            // 28) = 70 of height.
            UiKit.TopLeft(_records.rectTransform, Pad, recordsTop + 40f, w, Mathf.Max(20f, size.y - recordsTop - 40f - Pad));
            UiKit.FitBlock(_records, 10);
        }

        /// <summary>
        /// Fills the panel from the session and shows it. With no session there is nothing to
        /// report: the panel hides and this returns false.
        /// </summary>
        public bool Show(SessionSummary s)
        {
            if (s == null)
            {
                Root.gameObject.SetActive(false);
                return false;
            }

            // A challenge run names its challenge when the catalog knows the id; every other run,
            // or an unknown challenge, names its arena.
            string what = s.mode == ChallengeCatalog.ModeId && ChallengeCatalog.TryGet(s.challenge, out ChallengeDefinition def)
                ? StatsFormat.ModeName(s.mode) + "  ·  " + def.title
                : StatsFormat.ModeName(s.mode) + "  ·  " + StatsFormat.ArenaName(s.arena);
            _headline.text = what.ToUpperInvariant();

            _sb.Clear();
            _sb.Append(StatsFormat.Timestamp(s.date)).Append("  ·  ").Append(RecordCatalog.FormatDuration(s.duration));
            // The result text is added only when the summary has one.
            if (!string.IsNullOrEmpty(s.result)) _sb.Append("  ·  ").Append(s.result);
            _meta.text = _sb.ToString().ToUpperInvariant();

            _values[0].text = StatsFormat.Int(s.kills);
            // The shares are left off when there is nothing to share: no kills, no shots.
            _values[1].text = s.kills > 0 ? StatsFormat.Int(s.headshotKills) + "   " + StatsFormat.Pct(s.headshotKills, s.kills) : "0";
            _values[1].color = s.headshotKills > 0 ? UiTheme.Headshot : UiTheme.Text;
            // Without shots, accuracy shows a dash in the plain text colour.
            _values[2].text = s.shots > 0 ? StatsFormat.Pct(s.shotsOnTarget, s.shots) + "   " + s.shotsOnTarget + " / " + s.shots : "—";
            _values[2].color = s.shots > 0 ? StatsFormat.AccuracyColor : UiTheme.Text;
            _values[3].text = StatsFormat.Int(s.headshots) + " / " + StatsFormat.Int(s.bodyShots);
            _values[4].text = StatsFormat.Int(s.oneTaps);
            // A session shorter than one second shows a dash instead of a per-minute rate.
            _values[5].text = s.duration >= 1f ? s.KillsPerMinute.ToString("0.0", C) : "—";
            _values[6].text = StatsFormat.Int(s.bestStreak);
            _values[7].text = StatsFormat.Int(s.bestKillStreak);
            _values[8].text = StatsFormat.Int(s.bestNoMiss);
            // A single kill is no multi-kill, so anything under 2 reads as none.
            _values[9].text = s.biggestMultiKill >= 2 ? "×" + s.biggestMultiKill : "—";
            // A zero means nothing was recorded, so it shows as a dash rather than 0 s or 0 m.
            _values[10].text = s.fastestKill > 0f ? RecordCatalog.FormatValue(RecordFormat.Seconds, s.fastestKill) : "—";
            _values[11].text = s.longestHeadshot > 0f ? RecordCatalog.FormatValue(RecordFormat.Metres, s.longestHeadshot) : "—";
            _values[12].text = StatsFormat.Damage(s.damageDealt) + " / " + StatsFormat.Damage(s.damageTaken);
            _values[13].text = StatsFormat.Int(s.reloads) + "  ·  " + StatsFormat.Int(s.deaths);
            _values[14].text = StatsFormat.WeaponName(s.topWeapon).ToUpperInvariant();
            _values[15].text = StatsFormat.Loadout(s.loadout).ToUpperInvariant();
            // A zero or negative XP total shows a dash in the plain text colour; a gain shows in
            // gold as "+1,250 XP".
            _values[16].text = s.xp > 0 ? "+" + UiKit.Thousands(s.xp) + " XP" : "—";
            _values[16].color = s.xp > 0 ? UiTheme.Gold : UiTheme.Text;

            _sb.Clear();
            // One line per record beaten, each as "NAME  value  (was old)", joined with newlines
            // and with no trailing break.
            for (int i = 0; i < s.records.Count; i++)
            {
                RecordBeat beat = s.records[i];
                if (_sb.Length > 0) _sb.Append('\n');
                _sb.Append(StatsFormat.RecordName(beat.id)).Append("  ")
                   .Append(StatsFormat.RecordValue(beat.id, beat.value))
                   .Append("  (was ").Append(StatsFormat.RecordValue(beat.id, beat.previous)).Append(')');
            }
            // An empty list reads "None this run." in the muted colour, and a filled list shows in
            // gold.
            _records.text = _sb.Length > 0 ? _sb.ToString() : "None this run.";
            _records.color = _sb.Length > 0 ? UiTheme.Gold : UiTheme.TextMute;

            // Turned on only after every field is filled, which undoes an earlier Show(null).
            Root.gameObject.SetActive(true);
            return true;
        }
    }
}
