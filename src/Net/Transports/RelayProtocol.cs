using System;

namespace HeadPoper.Net.Transports
{
    /// <summary>
    /// The relay's wire format.
    ///
    /// Frames (WebSocket binary messages):
    ///   [type][id uint32 LE][payload]      <- one frame
    ///   [5]   [u16 len][frame] *           <- a Batch: each inner frame carries
    ///                                         a 2-B little-endian length prefix.
    ///
    /// There is no channel byte – the WebSocket message boundary is the length
    /// delimiter – and ids always travel little-endian, never through
    /// BitConverter's host order.
    /// </summary>
    public static class RelayProtocol
    {
        /// <summary>
        /// Sent as proto= in the room socket URLs.
        /// </summary>
        public const int Version = 1;

        public const byte Data = 1;            // host<->client, id = client id
        public const byte Connect = 2;         // host learns of a new client
        public const byte Disconnect = 3;      // host told | client kicked off
        public const byte Welcome = 4;         // JSON: { clientId, iceServers? }
        public const byte Batch = 5;           // multiple frames, sent individually inside
        public const byte Signal = 6;          // WebRTC negotiation: sdp/ice relayed
                                               // verbatim inside JSON on the relay link

        public const int Header = 5;
        public const int MaxBatchedFrame = 0xFFFF;       // a frame must fit the 2-B inner length
        public const int MaxMessageBytes = 1_000_000;    // WebSocket message cap (relay and transport)

        // Close codes.
        public const int CloseHostLeft = 4000;
        public const int CloseBadToken = 4001;
        public const int CloseBadRequest = 4002;
        public const int CloseKicked = 4003;
        public const int CloseNotFound = 4004;
        public const int CloseExpired = 4011;
        public const int CloseTooBig = 4013;
        public const int CloseHostTaken = 4014;
        public const int CloseRateLimit = 4008;
        public const int CloseFull = 4009;
        public const int CloseVersion = 4010;

        /// <summary>Little-endian uint32 at offset+1 (the id slot of a frame).</summary>
        public static uint ReadId(byte[] buf, int offset)
            => (uint)(buf[offset + 1] | buf[offset + 2] << 8 | buf[offset + 3] << 16 | buf[offset + 4] << 24);

        public static void WriteHeader(byte[] buf, int offset, byte type, uint id)
        {
            buf[offset] = type;
            // Id 258 is written as 02 01 00 00 after the type byte.
            buf[offset + 1] = (byte)id;
            buf[offset + 2] = (byte)(id >> 8);
            buf[offset + 3] = (byte)(id >> 16);
            buf[offset + 4] = (byte)(id >> 24);
        }

        /// <summary>
        /// Walk the frames of one WebSocket message and call frame(offset, length)
        /// for each. Returns false if the message is malformed (too short, a bad
        /// inner length or a nested batch).
        /// </summary>
        public static bool ForEachFrame(byte[] buf, int count, Action<int, int> frame)
        {
            if (count < Header) return false;
            // A message that does not start with Batch is one frame spanning all of count.
            if (buf[0] != Batch)
            {
                frame(0, count);
                return true;
            }
            // Inner frames start after the 5-byte batch header. A batch holding frames of 10 and 7
            // bytes is 5 + 2 + 10 + 2 + 7 = 26 bytes.
            int o = Header;
            while (o < count)
            {
                // A trailing lone byte cannot hold a length prefix, so the message fails.
                if (o + 2 > count) return false;
                int len = buf[o] | buf[o + 1] << 8;
                o += 2;
                // Each inner frame needs at least its own 5-byte header, must end inside the
                // message and may not itself be a batch.
                if (len < Header || o + len > count || buf[o] == Batch) return false;
                frame(o, len);
                o += len;
            }
            // A batch holding only its header yields no frames and still returns true.
            return true;
        }

        /// <summary>CloseCode / close-event code → the caller-facing error kind.</summary>
        public static RelayError ErrorFor(int closeCode)
        {
            switch (closeCode)
            {
                case CloseHostLeft: return RelayError.HostLeft;
                case CloseBadToken:
                // A taken host slot reaches the caller as a bad token.
                case CloseHostTaken: return RelayError.BadToken;
                case CloseKicked: return RelayError.Kicked;
                case CloseNotFound: return RelayError.RoomNotFound;
                case CloseRateLimit: return RelayError.RateLimited;
                case CloseFull: return RelayError.RoomFull;
                case CloseVersion: return RelayError.VersionMismatch;
                case CloseExpired: return RelayError.Expired;
                case CloseBadRequest:
                case CloseTooBig: return RelayError.Protocol;
                default: return RelayError.ConnectionLost;   // 1006 etc.
            }
        }
    }
}
