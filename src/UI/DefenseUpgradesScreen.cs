/*
 * Builds a shop screen where permanent Defense perks are bought with cores from the current
 * progression profile. Build lays out a header, a core counter, branch captions and one card per
 * perk on a column and row grid. OnShow and each successful purchase call Refresh, which rereads
 * the profile and sets every card's state text, colors and highlight. Buy checks ownership,
 * prerequisite and cost before spending cores, recording the perk and saving. The profile is read
 * through Data on each call, so the screen keeps no copy of cores or owned perks.
 */
using System.Collections.Generic;
using HeadPoper.Modes.Defense;
using HeadPoper.Progression;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    /// <summary>The Defense shop: permanent perks bought with cores.</summary>
    public sealed class DefenseUpgradesScreen : MenuScreen
    {
        /// <summary>
        /// Captions are laid out left to right in this order at 340-unit spacing, the same spacing
        /// cards use for perk.column.
        /// </summary>
        private static readonly string[] Branches = { "ECONOMY", "FIREPOWER", "BASE", "ARSENAL", "PRECISION" };

        private Text _cores;
        private readonly List<Card> _cards = new();

        public override Selectable DefaultSelection => _cards.Count > 0 ? _cards[0].Button : null;

        protected override void Build()
        {
            BuildHeader("Defense Upgrades", "");
            _cores = UiKit.Text(Root, "", 30, UiFont.Black, UiTheme.Gold, TextAnchor.MiddleRight, 6f, "Cores");
            UiFactory.Place(_cores.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-96, -150), new Vector2(500, 44));
            UiKit.FitLine(_cores, 16);

            // Branch captions over their columns.
            float left = -1676f * 0.5f + 158f;
            // left is -838 + 158 = -680, so caption b sits at -680 + 340b: column 0 at -680 and
            // column 4 at 680, symmetric about the top center.
            for (int b = 0; b < Branches.Length; b++)
            {
                Text label = UiKit.Text(
                    Root, Branches[b], 14, UiFont.Black, UiTheme.TextDim, TextAnchor.MiddleLeft, 20f, "Branch" + b);
                UiFactory.Place(label.rectTransform, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(left + b * 340f, -262), new Vector2(316, 22));
                UiKit.FitLine(label, 10);
            }

            foreach (DefensePerk perk in DefensePerks.All)
            {
                Card card = new Card { Perk = perk };
                // The click delegate captures this iteration's perk, so each card buys its own
                // perk.
                card.Button = UiKit.Card(Root, new Vector2(316, 168), delegate { Buy(perk); }, out card.Fx, "Perk_" + perk.id);
                RectTransform rt = (RectTransform)card.Button.transform;
                // Rows step down 190 units from -290 and cards are 168 tall, leaving 22 units
                // between rows; for example, row 1, column 2 lands at (0, -480).
                UiFactory.Place(rt, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(left + perk.column * 340f, -290f - perk.row * 190f), new Vector2(316, 168));
                UiTooltip.Attach(rt, () => PerkTip(perk));

                card.Strip = UiKit.Panel(rt, UiTheme.Accent, 3f, "Strip");
                UiFactory.Place(card.Strip.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(18, -18), new Vector2(4, 30));

                Text name = UiKit.Text(rt, perk.name.ToUpperInvariant(), 20, UiFont.Black, UiTheme.Text, TextAnchor.UpperLeft, 4f, "Name");
                UiFactory.Place(name.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(32, -16), new Vector2(266, 28));
                UiKit.FitLine(name, 12);
                Text desc = UiKit.Paragraph(rt, perk.description, 15, UiTheme.TextDim, TextAnchor.UpperLeft);
                UiFactory.Place(desc.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(32, -52), new Vector2(266, 60));
                UiKit.FitBlock(desc, 10);
                card.State = UiKit.Text(rt, "", 14, UiFont.Black, UiTheme.Gold, TextAnchor.LowerLeft, 10f, "State");
                UiFactory.Place(card.State.rectTransform, new Vector2(0, 0), new Vector2(0, 0), new Vector2(32, 16), new Vector2(266, 22));
                UiKit.FitLine(card.State, 9);

                Stagger(rt, new Vector2(0, -24), 1f);
                _cards.Add(card);
            }
        }

        /// <summary>
        /// Built each time the tooltip asks, so the owned and prerequisite lines match the profile
        /// at that moment.
        /// </summary>
        private static string PerkTip(DefensePerk p)
        {
            DefenseProfile data = Data;
            bool owned = data != null && data.perks.Contains(p.id);
            string tip = p.name.ToUpperInvariant() + "\n" + p.description + "\nCost: " + p.cost + " cores.";
            if (p.requires != null)
                tip += "\nRequires: " + DefensePerks.Get(p.requires).name + (data != null && data.perks.Contains(p.requires) ? " (owned)." : " (not owned yet).");
            return tip + (owned ? "\nOWNED." : "");
        }

        /// <summary>
        /// Null when no progression service or profile is loaded; callers treat that as zero cores
        /// and no owned perks.
        /// </summary>
        private static DefenseProfile Data =>
            ProgressionService.Current != null && ProgressionService.Current.Profile != null
                ? ProgressionService.Current.Profile.defense : null;

        public override void OnShow()
        {
            Refresh();
        }

        private void Refresh()
        {
            DefenseProfile data = Data;
            int cores = data != null ? data.cores : 0;
            // A count of 1 reads "1 CORE"; 0 or 2 read "CORES".
            _cores.text = cores + (cores == 1 ? " CORE" : " CORES");
            SetTitle(null, "Permanent perks for Defense runs. Earn cores per run: 1 per wave cleared, +1 per perfect wave, +1 per 25 base HP left, +5 per boss.");

            foreach (Card card in _cards)
            {
                bool owned = data != null && data.perks.Contains(card.Perk.id);
                bool unlocked = card.Perk.requires == null || (data != null && data.perks.Contains(card.Perk.requires));
                // Checks run owned, then locked, then affordability, so an owned perk never shows
                // a price and a locked one never shows a shortfall. Example: cost 5 with 3 cores
                // gives "5 CORES · NEED 2 MORE".
                if (owned)
                {
                    card.State.text = "OWNED";
                    card.State.color = UiTheme.Good;
                }
                else if (!unlocked)
                {
                    card.State.text = "REQUIRES " + DefensePerks.Get(card.Perk.requires).name.ToUpperInvariant();
                    card.State.color = UiTheme.TextMute;
                }
                else if (cores < card.Perk.cost)
                {
                    card.State.text = card.Perk.cost + " CORES  ·  NEED " + (card.Perk.cost - cores) + " MORE";
                    card.State.color = UiTheme.Headshot;
                }
                else
                {
                    card.State.text = "BUY  ·  " + card.Perk.cost + " CORES";
                    card.State.color = UiTheme.Gold;
                }
                // The strip is green for owned, accent for buyable or unaffordable, and the locked
                // color only when the prerequisite is missing.
                card.Strip.color = owned ? UiTheme.Good : (unlocked ? UiTheme.Accent : UiTheme.Locked);
                card.Fx.Active = owned;
                card.Fx.Snap();
            }
        }

        private void Buy(DefensePerk p)
        {
            DefenseProfile data = Data;
            // These guards match the states Refresh shows, so clicking an owned, locked or
            // unaffordable card changes nothing.
            if (data == null || data.perks.Contains(p.id)) return;
            if (p.requires != null && !data.perks.Contains(p.requires)) return;
            if (data.cores < p.cost) return;
            // Both the deduction and the new id are in the profile before it is marked dirty and
            // saved.
            data.cores -= p.cost;
            data.perks.Add(p.id);
            ProgressionService.Current.MarkDirty();
            ProgressionService.Current.SaveIfDirty();
            UiAudio.Play(UiSound.Unlock, 0.5f, 1.2f);
            // Refreshing updates the counter and every card, including perks that required the one
            // just bought and now unlock.
            Refresh();
        }

        /// <summary>
        /// Per-perk widgets kept so Refresh can restyle cards without rebuilding them.
        /// </summary>
        private sealed class Card
        {
            public DefensePerk Perk;
            public Button Button;
            public UiButtonFx Fx;
            public Text State;
            public Image Strip;
        }
    }
}
