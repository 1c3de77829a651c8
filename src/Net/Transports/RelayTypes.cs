/*
 * Declares relay error codes with fixed numeric values, the connection path enum, and the internal
 * record for one inbound relay message.
 */
using System.Runtime.CompilerServices;
using HeadPoper.UI;
using UnityEngine;

namespace HeadPoper.Net.Transports
{
    public enum RelayError
    {
        None = 0,
        RelayUnreachable = 1,
        RoomNotFound = 2,
        RoomFull = 3,
        VersionMismatch = 4,
        HostLeft = 5,
        Kicked = 6,
        Expired = 7,
        Timeout = 8,
        RateLimited = 9,
        BadToken = 10,
        Protocol = 11,
        ConnectionLost = 12,
    }

    public enum NetPath { None, Direct, Turn, Relay }

    internal struct RelayInbound
    {
        /// <summary>
        /// ClosedType uses 255, the top of the byte range that Type holds.
        /// </summary>
        public const byte ClosedType = 255;

        public byte Type;
        public uint Id;
        public byte[] Payload;
        public float ReceiveTime;
    }
}
