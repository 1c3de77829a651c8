/*
 * Holds the update manifest as serializable public fields and turns its release notes and file
 * sizes into display text. FileFor picks the per-platform download entry, and NotesToRichText
 * renders a small markdown subset as Unity rich text, running Inline on each line before
 * classifying it.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace HeadPoper.Updates
{
    [Serializable]
    public sealed class UpdateManifest
    {
        public string version;
        public string date;
        public string notes;
        public string page;
        public UpdateFile[] files;

        /// <summary>
        /// Returns the first entry whose platform matches case-insensitively, skipping null
        /// entries; a null files array, a null platform or no match gives null.
        /// </summary>
        public UpdateFile FileFor(string platform)
        {
            if (files == null || platform == null) return null;
            for (var i = 0; i < files.Length; i++)
                if (files[i] != null && string.Equals(files[i].platform, platform, StringComparison.OrdinalIgnoreCase)) return files[i];
            return null;
        }
    }

    [Serializable]
    public sealed class UpdateFile
    {
        public string platform;
        public string file;
        public string url;
        public long size;
        public string sha256;
    }

    /// <summary>Pure text helpers.</summary>
    public static class UpdateText
    {
        // only the few constructs the notes use: **bold**, `code`, bullets, headings
        static readonly Regex Bold = new Regex(@"\*\*(.+?)\*\*");
        /// <summary>
        /// Runs after Bold, so ** inside backticks still turns bold; the backticks themselves are
        /// simply dropped.
        /// </summary>
        static readonly Regex Code = new Regex(@"`([^`]+)`");

        public static string NotesToRichText(string markdown, string headingColorHex)
        {
            if (string.IsNullOrEmpty(markdown)) return string.Empty;
            var sb = new StringBuilder(markdown.Length + 64);
            // Carriage returns are removed so CRLF notes split into the same lines as LF ones.
            var lines = markdown.Replace("\r", string.Empty).Split('\n');
            // Starting as true drops leading blank lines, and runs of blanks collapse to one
            // newline.
            bool emptyPrev = true;
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0) { if (!emptyPrev) sb.Append('\n'); emptyPrev = true; continue; }
                // Angle brackets are replaced before Inline adds its own <b> tags, so note text
                // can't open rich-text tags.
                line = Inline(line.Replace("<", "‹").Replace(">", "›"));
                // The check sees the line after Inline, so a line starting with **bold** begins
                // with <b> and is not taken for a "* " bullet.
                if (line.StartsWith("#", StringComparison.Ordinal))
                {
                    // All leading # signs are stripped and the text uppercased, so "## Fixes"
                    // becomes FIXES; headingColorHex must be passed without its # sign.
                    var heading = line.TrimStart('#').Trim().ToUpperInvariant();
                    if (sb.Length > 0 && !emptyPrev) sb.Append('\n');
                    sb.Append("<b><color=#").Append(headingColorHex).Append('>').Append(heading).Append("</color></b>\n");
                }
                else if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal))
                    sb.Append("•  ").Append(line.Substring(2).Trim()).Append('\n');
                else
                    sb.Append(line).Append('\n');
                emptyPrev = false;
            }
            return sb.ToString().TrimEnd('\n');
        }

        static string Inline(string line)
        {
            line = Bold.Replace(line, "<b>$1</b>");
            line = Code.Replace(line, "$1");
            return line;
        }

        /// <summary>
        /// Non-positive sizes show a dash; 5,242,880 bytes gives 5.0 MB and 157,286,400 gives 150
        /// MB, always with invariant dots.
        /// </summary>
        public static string Bytes(long bytes)
        {
            if (bytes <= 0) return "—";
            var mb = bytes / (1024.0 * 1024.0);
            return mb < 100 ? mb.ToString("0.0", CultureInfo.InvariantCulture) + " MB" : mb.ToString("0", CultureInfo.InvariantCulture) + " MB";
        }
    }
}
