using Unity.Netcode;
using UnityEngine;

namespace HeadPoper.Net {
    // ----------------------------------------------------------------- pose

    /// <summary>
    /// One authoritative pose + status sample.
    /// </summary>
    public struct PlayerSnapshot : INetworkSerializable {
        public double Time;                 // server loop time
        public Vector3 Position;            // feet
        public float Yaw, Pitch;            // degrees
        public SnapshotFlags Flags;
        public byte Weapon;                 // NetWeapons.Index
        public ushort Life;                 // wraps every 65535 deaths

        public bool Has(SnapshotFlags f) => (Flags & f) != 0;

        /// <summary>
        /// Field order here is the wire layout and one method serves both read and write.
        /// Reordering breaks peers built with the old order.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter {
            s.SerializeValue(ref Time);
            s.SerializeValue(ref Position);
            s.SerializeValue(ref Yaw);
            s.SerializeValue(ref Pitch);
            s.SerializeValue(ref Flags);
            s.SerializeValue(ref Weapon);
            s.SerializeValue(ref Life);
        }

        /// <summary>Linear position and pitch, angle-correct yaw. State is
        /// taken from whichever end is nearer, snapped at the midpoint.</summary>
        public static PlayerSnapshot Lerp(in PlayerSnapshot a, in PlayerSnapshot b, float t) {
            // Flags, Weapon and Life are never blended. Below t 0.5 they come from a, otherwise
            // from b, so t = 0.5 already takes b's.
            var r = t < 0.5f ? a : b;
            r.Time = a.Time + (b.Time - a.Time) * t;
            // Unclamped, because PoseBuffer passes t > 1 to extrapolate. Mathf.Lerp and LerpAngle
            // clamp t to [0,1], so past b only position moves and yaw and pitch hold b's.
            r.Position = Vector3.LerpUnclamped(a.Position, b.Position, t);
            // Takes the shorter arc: 350 to 10 at t 0.5 gives 360, not 180.
            r.Yaw = Mathf.LerpAngle(a.Yaw, b.Yaw, t);
            r.Pitch = Mathf.Lerp(a.Pitch, b.Pitch, t);
            return r;
        }
    }

    // ----------------------------------------------------------- fire request

    /// <summary>
    /// The client's whole claim about one trigger pull.
    /// </summary>
    public struct FireMessage : INetworkSerializable {
        public int ShotId;                  // echoed in the verdict
        public double ViewTime;             // client's interpolated render time
        public Vector3 Origin;              // eye
        public Vector3 Direction;           // normalized, AFTER local spread
        public int SpreadSeed;
        public byte Weapon;

        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter {
            s.SerializeValue(ref ShotId);
            s.SerializeValue(ref ViewTime);
            s.SerializeValue(ref Origin);
            s.SerializeValue(ref Direction);
            s.SerializeValue(ref SpreadSeed);
            s.SerializeValue(ref Weapon);
        }
    }

    // -------------------------------------------------------- shot verdicts

    /// <summary>A shot relayed to observers so they can draw it. 37 bytes.</summary>
    public struct ShotFxMessage : INetworkSerializable {
        public ulong Shooter;
        public Vector3 Origin;
        public Vector3 Direction;
        public int SpreadSeed;
        public byte Weapon;

        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter {
            s.SerializeValue(ref Shooter);
            s.SerializeValue(ref Origin);
            s.SerializeValue(ref Direction);
            s.SerializeValue(ref SpreadSeed);
            s.SerializeValue(ref Weapon);
        }
    }

    /// <summary>
    /// One shot's resolved outcome.
    /// </summary>
    public struct HitEventMessage : INetworkSerializable {
        public ulong Shooter;
        public ulong Victim;                // 0 = nobody
        public int ShotId;
        public byte Zone;                   // 0 body, 1 head
        public byte Weapon;
        /// <summary>
        /// One byte, so at most 255 pellets per verdict.
        /// </summary>
        public byte Pellets;
        public bool Killed;
        public float Damage;
        public float HealthAfter;
        public Vector3 Point;
        public Vector3 Direction;           // travel, for the victim's hit marker
        public Vector3 ShooterPosition;     // feet, authoritative — damage-indicator bearing
        /// <summary>
        /// A ushort caps at 65535 ms.
        /// </summary>
        public ushort RewindMs;             // debug

        /// <summary>
        /// Only zone 1 counts as a headshot; any other value reads as body.
        /// </summary>
        public bool Headshot => Zone == 1;

        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter {
            s.SerializeValue(ref Shooter);
            s.SerializeValue(ref Victim);
            s.SerializeValue(ref ShotId);
            s.SerializeValue(ref Zone);
            s.SerializeValue(ref Weapon);
            s.SerializeValue(ref Pellets);
            s.SerializeValue(ref Killed);
            s.SerializeValue(ref Damage);
            s.SerializeValue(ref HealthAfter);
            s.SerializeValue(ref Point);
            s.SerializeValue(ref Direction);
            s.SerializeValue(ref ShooterPosition);
            s.SerializeValue(ref RewindMs);
        }
    }

    // ------------------------------------------------------------ messages

    /// <summary>Connection payload.</summary>
    [System.Serializable]
    public sealed class JoinPayload {
        public string name;
        public string version;
        public string title;
        public string finishes;
    }

    public sealed class NetMatchPayload {
        public NetMatchPayload(int matchId) { MatchId = matchId; }
        public int MatchId { get; }
    }
}
