/*
 * Declares shared networking types: an avatar pose struct, fixed avatar dimensions, and the
 * link-path and transport-provider interfaces. It also declares byte-sized enums for link path,
 * phase and per-snapshot state flags.
 */
using System;
using System.Threading.Tasks;
using Unity.Netcode;
using UnityEngine;

namespace HeadPoper.Net
{
    public struct AvatarPose
    {
        public Vector3 LocalVelocity;
        public bool Grounded;
        public float SprintBlend;
        public float AimBlend;
        public bool Reloading;
        public float Pitch;
        public float DrawBlend;
    }

    public static class AvatarShape
    {
        public const float BodyRadius = 0.3f;
        public const float BodyBottom = 0f;
        public const float BodyTop = 1.47f;
        /// <summary>
        /// The head spans 1.49 to 1.79 (1.64 ± 0.15), which leaves a 0.02 gap above BodyTop at
        /// 1.47. EyeHeight, at 1.65, sits 0.01 above the head centre.
        /// </summary>
        public const float HeadCenterY = 1.64f;
        public const float HeadRadius = 0.15f;
        public const float EyeHeight = 1.65f;
    }

    public interface INetLinkInfo
    {
        NetLinkPath GetLinkPath(ulong clientId);
    }

    public interface INetTransportProvider
    {
        string Name { get; }
        Task<HostResult> HostAsync(HostOptions options);
        Task JoinAsync(string codeOrAddress);
        NetworkTransport Transport { get; }
    }

    public enum NetLinkPath : byte { Unknown, Lan, Direct, Turn, Relay }

    public enum NetPhase : byte { Lobby, Match, Results }

    public enum NetStatus { Offline, Connecting, Online }

    /// <summary>
    /// Flags combine bitwise: a grounded, aiming avatar is Grounded | Aiming = 5, and None (0)
    /// means no bit is set.
    /// </summary>
    [Flags]
    public enum SnapshotFlags : byte
    {
        None = 0,
        Grounded = 1,
        Sprinting = 2,
        Aiming = 4,
        Reloading = 8,
        Drawing = 16,
    }
}
