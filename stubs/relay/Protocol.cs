// Stand-in of the online relay server: the wire format, as src/Net/Transports/RelayProtocol.cs gives it.
// Frames are [type][id uint32 LE][payload]; a Batch is [5][id 0] followed by [u16 LE length][frame] each.
using System;
using System.Collections.Generic;

namespace RelayStandIn
{
    public static class Protocol
    {
        public const int Version = 1;

        public const byte Data = 1;
        public const byte Connect = 2;
        public const byte Disconnect = 3;
        public const byte Welcome = 4;
        public const byte Batch = 5;
        public const byte Signal = 6;

        public const int Header = 5;
        public const int MaxBatchedFrame = 0xFFFF;
        public const int MaxMessageBytes = 1_000_000;

        public const int CloseHostLeft = 4000;
        public const int CloseBadToken = 4001;
        public const int CloseBadRequest = 4002;
        public const int CloseKicked = 4003;
        public const int CloseNotFound = 4004;
        public const int CloseFull = 4009;
        public const int CloseVersion = 4010;
        public const int CloseExpired = 4011;
        public const int CloseTooBig = 4013;
        public const int CloseHostTaken = 4014;

        public static uint ReadId(byte[] buf, int offset)
            => (uint)(buf[offset + 1] | buf[offset + 2] << 8 | buf[offset + 3] << 16 | buf[offset + 4] << 24);

        public static byte[] Frame(byte type, uint id, byte[] buf, int payloadOffset, int payloadCount)
        {
            var frame = new byte[Header + payloadCount];
            frame[0] = type;
            frame[1] = (byte)id;
            frame[2] = (byte)(id >> 8);
            frame[3] = (byte)(id >> 16);
            frame[4] = (byte)(id >> 24);
            if (payloadCount > 0) Buffer.BlockCopy(buf, payloadOffset, frame, Header, payloadCount);
            return frame;
        }

        /// <summary>The frames of one message as (offset, length); null when the message is malformed.</summary>
        public static List<(int Offset, int Length)> Frames(byte[] buf, int count)
        {
            var frames = new List<(int, int)>();
            if (count < Header) return null;
            if (buf[0] != Batch) { frames.Add((0, count)); return frames; }
            int o = Header;
            while (o < count)
            {
                if (o + 2 > count) return null;
                int len = buf[o] | buf[o + 1] << 8;
                o += 2;
                if (len < Header || o + len > count || buf[o] == Batch) return null;
                frames.Add((o, len));
                o += len;
            }
            return frames;
        }

        /// <summary>
        /// The messages that carry these frames to one peer: a lone frame goes bare, several share a
        /// Batch, and a frame too long for the 2-byte inner length goes alone.
        /// </summary>
        public static IEnumerable<byte[]> Pack(List<byte[]> frames)
        {
            var batch = new List<byte[]>();
            foreach (var f in frames)
            {
                if (f.Length > MaxBatchedFrame)
                {
                    foreach (var m in Join(batch)) yield return m;
                    batch.Clear();
                    yield return f;
                }
                else batch.Add(f);
            }
            foreach (var m in Join(batch)) yield return m;
        }

        static IEnumerable<byte[]> Join(List<byte[]> frames)
        {
            if (frames.Count == 0) yield break;
            if (frames.Count == 1) { yield return frames[0]; yield break; }
            int size = Header;
            foreach (var f in frames) size += 2 + f.Length;
            var message = new byte[size];
            message[0] = Batch;
            int o = Header;
            foreach (var f in frames)
            {
                message[o] = (byte)f.Length;
                message[o + 1] = (byte)(f.Length >> 8);
                Buffer.BlockCopy(f, 0, message, o + 2, f.Length);
                o += 2 + f.Length;
            }
            yield return message;
        }
    }
}
