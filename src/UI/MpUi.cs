using HeadPoper.Core.Arena;
using HeadPoper.Net;
using HeadPoper.Net.Transports;
using UnityEngine;
using UnityEngine.UI;

namespace HeadPoper.UI
{
    // Shared bits for the multiplayer screens: rules cards, roster rows and room-code input.
    static class MpUi
    {
        /// <summary>
        /// 0 is the last option in both lists and means no limit. The text helpers treat any value
        /// of 0 or below that way.
        /// </summary>
        public static readonly int[] KillLimits = { 5, 10, 15, 20, 25, 30, 40, 50, 0 };
        public static readonly int[] TimeLimits = { 180, 300, 600, 900, 1200, 0 };

        public static string KillText(int kills) => kills > 0 ? kills + " KILLS" : "NO LIMIT";
        /// <summary>
        /// Minutes use integer division: 300 gives "5 MIN", and 90 would show as "1 MIN".
        /// </summary>
        public static string TimeText(int seconds) => seconds > 0 ? (seconds / 60) + " MIN" : "NO LIMIT";

        public static string ArenaName(string id)
        {
            var app = HeadPoper.Core.AppServices.Current;
            // Falls back to "Arena" for a null id, no running app, or an id the arena list does
            // not hold.
            return id != null && app != null && app.Arenas.TryGet(id, out var def)
                ? def.displayName : "Arena";
        }

        /// <summary>
        /// An unlisted value maps to index 0, so the stepper shows the first option rather than
        /// failing.
        /// </summary>
        public static int IndexOf(int[] values, int v) { for (int i = 0; i < values.Length; i++) if (values[i] == v) return i; return 0; }

        // ------------------------------------------------------ rules card

        public static RectTransform Card(RectTransform parent, string title, float x, float y, float w, float h)
        {
            var card = UiKit.Panel(parent, UiTheme.Panel, 16f, "Card_" + title);
            UiKit.TopLeft(card.rectTransform, x, y, w, h);
            UiKit.Stroke(card.rectTransform, UiTheme.Stroke, 16f, "Stroke");
            var label = UiKit.SectionLabel(card.rectTransform, title, "Section");
            UiKit.TopLeft(label.rectTransform, 32f, 28f, w - 64f, 18f);
            UiKit.FitLine(label, 10);
            return card.rectTransform;
        }

        public static void RowLabel(RectTransform card, string label, float y, float w = 260f)
        {
            var t = UiKit.Text(card, label, 19, UiFont.Bold, UiTheme.Text, TextAnchor.MiddleLeft, 2f, "L_" + label);
            UiKit.TopLeft(t.rectTransform, 32f, y, w, 44f);
            UiKit.FitLine(t, 12);
        }

        public static UiStepper Stepper(RectTransform card, float x, float y, float w, System.Action<int> step, string name)
        {
            var s = new UiStepper(card, w, step, name);
            UiKit.TopLeft(s.Root, x, y, w, 44f);
            return s;
        }

        public static void ApplyLag(int index)
        {
            var s = NetSession.Current;
            if (s == null) return;
            // Out-of-range indexes clamp to the ends, so 7 gives 200 ms and -1 gives 0. With no
            // session, nothing is set.
            s.SimLagMs = LagOptions[Mathf.Clamp(index, 0, LagOptions.Length - 1)];
        }

        public static readonly int[] LagOptions = { 0, 50, 100, 150, 200 };

        public static string LagText(int ms) => ms > 0 ? "+" + ms + " MS" : "OFF";

        // ------------------------------------------------------- roster row

        // How a player is reached right now. The host is not reached over a link, so it
        // shows nothing rather than "…".
        public static string PathText(NetPlayer p)
        {
            if (p.IsHostPlayer) return string.Empty;
            switch (p.LinkPath.Value)
            {
                case NetLinkPath.Lan: return "LAN";
                case NetLinkPath.Direct: return "DIRECT";
                case NetLinkPath.Turn: return "TURN";
                case NetLinkPath.Relay: return "RELAY";
                // Any path not listed above shows the ellipsis, including one not yet known.
                default: return "…";
            }
        }

        // Direct is the one worth celebrating; Relay is shown in the headshot tone rather
        // than as an error since play is still fine over it.
        public static Color PathColor(NetPlayer p)
        {
            if (p.IsHostPlayer) return UiTheme.TextMute;
            switch (p.LinkPath.Value)
            {
                case NetLinkPath.Direct: return UiTheme.Good;
                case NetLinkPath.Turn: return UiTheme.Gold;
                case NetLinkPath.Relay: return UiTheme.Headshot;
                default: return UiTheme.TextDim;
            }
        }

        // Room-code input: characters are upper-cased, and any outside the code alphabet
        // are dropped rather than stored.
        public const string CodeAlphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

        public static char FilterCodeChar(string text, int index, char c)
        {
            c = char.ToUpperInvariant(c);
            // In a Unity InputField validator, a returned '\0' drops the character. Letters are
            // upper-cased first, so 'a' is kept as 'A', while 'l' becomes 'L', which the alphabet
            // lacks.
            return CodeAlphabet.IndexOf(c) >= 0 ? c : '\0';
        }

        public static string NormalizeCode(string text)
            => CloudflareRelayTransport.NormalizeCode(text);

        // Whether the transport is an online one rather than LAN.
        public static bool IsOnline(string transportName)
            => !string.IsNullOrEmpty(transportName) && transportName != "LAN";
    }
}
