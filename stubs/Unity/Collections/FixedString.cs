// Stand-in for Unity.Collections' FixedString32Bytes/64Bytes/512Bytes and Allocator: a string
// held in a struct, cut at a character boundary to the type's UTF-8 byte capacity.
using System;
using System.Text;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    /// <summary>What the stand-in's serializers need from every fixed string.</summary>
    internal interface IFixedString
    {
        string Value { get; }
        int Capacity { get; }
    }

    internal static class FixedStringText
    {
        /// <summary>The longest prefix of text whose UTF-8 form fits in capacity bytes.</summary>
        public static string Fit(string text, int capacity)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            if (Encoding.UTF8.GetByteCount(text) <= capacity) return text;
            int bytes = 0, i = 0;
            while (i < text.Length)
            {
                int step = char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]) ? 2 : 1;
                int size = Encoding.UTF8.GetByteCount(text.AsSpan(i, step));
                if (bytes + size > capacity) break;
                bytes += size;
                i += step;
            }
            return text.Substring(0, i);
        }

        public static int ByteLength(string text) => string.IsNullOrEmpty(text) ? 0 : Encoding.UTF8.GetByteCount(text);
    }

    public struct FixedString32Bytes : IEquatable<FixedString32Bytes>, IFixedString
    {
        private const int UTF8MaxLengthInBytes = 29;
        private readonly string _text;

        public FixedString32Bytes(string source) { _text = FixedStringText.Fit(source, UTF8MaxLengthInBytes); }

        public string Value => _text ?? string.Empty;
        public int Length => FixedStringText.ByteLength(_text);
        int IFixedString.Capacity => UTF8MaxLengthInBytes;

        public override string ToString() => Value;
        public bool Equals(FixedString32Bytes other) => Value == other.Value;
        public override bool Equals(object obj) => obj is FixedString32Bytes o && Equals(o);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(FixedString32Bytes a, FixedString32Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString32Bytes a, FixedString32Bytes b) => !a.Equals(b);
        public static implicit operator FixedString32Bytes(string s) => new FixedString32Bytes(s);
    }

    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>, IFixedString
    {
        private const int UTF8MaxLengthInBytes = 61;
        private readonly string _text;

        public FixedString64Bytes(string source) { _text = FixedStringText.Fit(source, UTF8MaxLengthInBytes); }

        public string Value => _text ?? string.Empty;
        public int Length => FixedStringText.ByteLength(_text);
        int IFixedString.Capacity => UTF8MaxLengthInBytes;

        public override string ToString() => Value;
        public bool Equals(FixedString64Bytes other) => Value == other.Value;
        public override bool Equals(object obj) => obj is FixedString64Bytes o && Equals(o);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(FixedString64Bytes a, FixedString64Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString64Bytes a, FixedString64Bytes b) => !a.Equals(b);
        public static implicit operator FixedString64Bytes(string s) => new FixedString64Bytes(s);
    }

    public struct FixedString512Bytes : IEquatable<FixedString512Bytes>, IFixedString
    {
        private const int UTF8MaxLengthInBytes = 509;
        private readonly string _text;

        public FixedString512Bytes(string source) { _text = FixedStringText.Fit(source, UTF8MaxLengthInBytes); }

        public string Value => _text ?? string.Empty;
        public int Length => FixedStringText.ByteLength(_text);
        int IFixedString.Capacity => UTF8MaxLengthInBytes;

        public override string ToString() => Value;
        public bool Equals(FixedString512Bytes other) => Value == other.Value;
        public override bool Equals(object obj) => obj is FixedString512Bytes o && Equals(o);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(FixedString512Bytes a, FixedString512Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString512Bytes a, FixedString512Bytes b) => !a.Equals(b);
        public static implicit operator FixedString512Bytes(string s) => new FixedString512Bytes(s);
    }
}
