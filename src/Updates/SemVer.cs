/*
 * Parses and orders semantic versions. TryParse trims the text, drops one leading v or V and
 * everything from the first '+', and splits off everything after the first '-' as the pre-release
 * tag. It then requires exactly three dot-separated non-negative integers. Ordering compares
 * major, minor and patch by number, then compares the tags through ComparePre. Equals and the >
 * and < operators all go through CompareTo.
 */
using System;
using System.Globalization;

namespace HeadPoper.Updates
{
    /// <summary>
    /// A semantic version: major.minor.patch with an optional pre-release tag. A leading "v" and
    /// build metadata after "+" are accepted and ignored.
    /// </summary>
    public readonly struct SemVer : IComparable<SemVer>, IEquatable<SemVer>
    {
        public readonly int Major;
        public readonly int Minor;
        public readonly int Patch;
        public readonly string Pre;

        public SemVer(int major, int minor, int patch, string pre = "")
        {
            Major = major;
            Minor = minor;
            Patch = patch;
            // A null tag is stored as empty, so a version built with no tag counts as a release.
            Pre = pre ?? string.Empty;
        }

        public bool IsPreRelease { get { return !string.IsNullOrEmpty(Pre); } }

        public static bool TryParse(string text, out SemVer version)
        {
            version = default(SemVer);
            if (string.IsNullOrWhiteSpace(text)) return false;

            string core = text.Trim();
            // Only one prefix letter is removed, so "vv1.2.3" fails when its first part is parsed.
            if (core[0] == 'v' || core[0] == 'V') core = core.Substring(1);

            int plus = core.IndexOf('+');
            // Metadata is cut before looking for '-', so a dash inside it, as in "1.2.3+a-b", does
            // not create a tag.
            if (plus >= 0) core = core.Substring(0, plus);

            string pre = string.Empty;
            int dash = core.IndexOf('-');
            if (dash >= 0)
            {
                pre = core.Substring(dash + 1);
                core = core.Substring(0, dash);
                // A dash with nothing after it, as in "1.2.3-", is rejected. Any further dashes
                // stay inside the tag.
                if (pre.Length == 0) return false;
            }

            string[] parts = core.Split('.');
            if (parts.Length != 3) return false;

            int major, minor, patch;
            if (!ParsePart(parts[0], out major) || !ParsePart(parts[1], out minor) || !ParsePart(parts[2], out patch))
                return false;

            version = new SemVer(major, minor, patch, pre);
            return true;
        }

        static bool ParsePart(string s, out int value)
        {
            // NumberStyles.None rejects signs, spaces and separators, and overflow returns false,
            // so each part must be plain digits that fit in an int.
            return int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }

        public int CompareTo(SemVer other)
        {
            int result = Major.CompareTo(other.Major);
            if (result != 0) return result;
            result = Minor.CompareTo(other.Minor);
            if (result != 0) return result;
            result = Patch.CompareTo(other.Patch);
            if (result != 0) return result;
            // Pre can be null in default(SemVer), which skips the constructor, so it is normalized
            // here.
            return ComparePre(Pre ?? string.Empty, other.Pre ?? string.Empty);
        }

        // A release outranks any pre-release of the same version. Numeric identifiers compare
        // by value and rank below text ones; otherwise the longer tag wins a tie.
        static int ComparePre(string left, string right)
        {
            if (left.Length == 0) return right.Length != 0 ? 1 : 0;
            if (right.Length == 0) return -1;

            string[] leftParts = left.Split('.');
            string[] rightParts = right.Split('.');
            // Example: "alpha" against "alpha.1" ties on the one shared part, so the length check
            // at the end puts 1.0.0-alpha lower. "2" against "10" compares as numbers, so 2 is
            // lower.
            int shared = Math.Min(leftParts.Length, rightParts.Length);
            for (int i = 0; i < shared; i++)
            {
                int leftNumber, rightNumber;
                bool leftNumeric = int.TryParse(leftParts[i], NumberStyles.None, CultureInfo.InvariantCulture, out leftNumber);
                bool rightNumeric = int.TryParse(rightParts[i], NumberStyles.None, CultureInfo.InvariantCulture, out rightNumber);

                int result;
                if (leftNumeric && rightNumeric) result = leftNumber.CompareTo(rightNumber);
                else if (leftNumeric) result = -1;
                else if (rightNumeric) result = 1;
                else result = string.CompareOrdinal(leftParts[i], rightParts[i]);

                if (result != 0) return result;
            }
            return leftParts.Length.CompareTo(rightParts.Length);
        }

        public bool Equals(SemVer other)
        {
            return CompareTo(other) == 0;
        }

        public override bool Equals(object obj)
        {
            return obj is SemVer && Equals((SemVer)obj);
        }

        public override int GetHashCode()
        {
            return (Major * 397 ^ Minor) * 397 ^ Patch ^ (Pre ?? string.Empty).GetHashCode();
        }

        public static bool operator >(SemVer a, SemVer b) { return a.CompareTo(b) > 0; }
        public static bool operator <(SemVer a, SemVer b) { return a.CompareTo(b) < 0; }
    }
}
