// Stand-in for Netcode's RPC declarations (Unity.Netcode): the [Rpc] attribute, where a call goes
// (SendTo, RpcTarget), how (RpcDelivery) and what the receiver learns (RpcParams), plus the table of
// woven RPC bodies that the manager sends and runs.
// Routing a call to its targets needs the post-compile step (see NetworkBehaviour); until an [Rpc]
// method has been rewritten by it, calling the method simply runs its body where it is called.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum SendTo { Owner, NotOwner, Server, NotServer, Me, NotMe, Everyone, ClientsAndHost, SpecifiedInParams }

    public enum RpcDelivery { Reliable, Unreliable }

    public enum RpcTargetUse { Temp, Persistent }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcAttribute(SendTo target) { Target = target; }

        public SendTo Target { get; }
        public RpcDelivery Delivery { get; set; } = RpcDelivery.Reliable;
        public bool RequireOwnership { get; set; }
    }

    /// <summary>A set of client ids an RPC call is sent to.</summary>
    public abstract class BaseRpcTarget
    {
        internal abstract IReadOnlyList<ulong> ClientIds { get; }
    }

    internal sealed class IdsRpcTarget : BaseRpcTarget
    {
        private readonly ulong[] _ids;
        public IdsRpcTarget(ulong[] ids) { _ids = ids; }
        internal override IReadOnlyList<ulong> ClientIds => _ids;
    }

    /// <summary>Builds targets for SendTo.SpecifiedInParams; reached through NetworkBehaviour.RpcTarget.</summary>
    public class RpcTarget
    {
        internal RpcTarget() { }

        public BaseRpcTarget Single(ulong clientId, RpcTargetUse use) => new IdsRpcTarget(new[] { clientId });

        public BaseRpcTarget Group(ulong[] clientIds, RpcTargetUse use) => new IdsRpcTarget((ulong[])(clientIds ?? Array.Empty<ulong>()).Clone());
    }

    public struct RpcSendParams
    {
        public BaseRpcTarget Target;
    }

    public struct RpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct RpcParams
    {
        public RpcSendParams Send;
        public RpcReceiveParams Receive;

        public static implicit operator RpcParams(BaseRpcTarget target) => new RpcParams { Send = new RpcSendParams { Target = target } };
    }

    /// <summary>One woven RPC: its body method, its [Rpc] attribute, an id that is the same in every
    /// process running the same build, and how its arguments go into a message and back out.</summary>
    internal sealed class RpcMethod
    {
        private const string BodySuffix = ">__body";
        private static readonly Dictionary<IntPtr, RpcMethod> _byHandle = new Dictionary<IntPtr, RpcMethod>();
        private static readonly Dictionary<Type, Dictionary<uint, RpcMethod>> _byType = new Dictionary<Type, Dictionary<uint, RpcMethod>>();

        public readonly MethodInfo Body;
        public readonly RpcAttribute Attribute;
        public readonly uint Id;
        public readonly string Name;
        private readonly Type[] _types;
        private readonly int _paramsIndex = -1;

        private RpcMethod(MethodInfo body)
        {
            Body = body;
            var parameters = body.GetParameters();
            _types = new Type[parameters.Length];
            var signature = new Type[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                signature[i] = parameters[i].ParameterType;
                _types[i] = signature[i].IsByRef ? signature[i].GetElementType() : signature[i];
                if (_types[i] == typeof(RpcParams)) _paramsIndex = i;
            }
            string original = body.Name.Substring(1, body.Name.Length - 1 - BodySuffix.Length);
            Name = body.DeclaringType.Name + "." + original;
            var method = body.DeclaringType.GetMethod(original, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, signature, null);
            Attribute = method?.GetCustomAttribute<RpcAttribute>() ?? throw new InvalidOperationException("[Netcode] No [Rpc] method matches " + body.DeclaringType.FullName + "." + body.Name + ".");
            Id = Fnv(body.DeclaringType.FullName + "::" + body.Name + "(" + string.Join(",", Array.ConvertAll(signature, t => t.FullName)) + ")");
        }

        private static bool IsBody(MethodInfo m) => m.Name.StartsWith("<", StringComparison.Ordinal) && m.Name.EndsWith(BodySuffix, StringComparison.Ordinal);

        private static uint Fnv(string text)
        {
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(text)) hash = (hash ^ b) * 16777619;
            return hash;
        }

        /// <summary>The RPC whose body a woven method names with ldtoken.</summary>
        public static RpcMethod Get(RuntimeMethodHandle handle)
        {
            lock (_byHandle)
            {
                if (!_byHandle.TryGetValue(handle.Value, out var rpc))
                {
                    rpc = new RpcMethod((MethodInfo)MethodBase.GetMethodFromHandle(handle));
                    _byHandle[handle.Value] = rpc;
                }
                return rpc;
            }
        }

        /// <summary>The RPC with this id on a behaviour of this type (or its base types), or null.</summary>
        public static RpcMethod Find(Type behaviourType, uint id)
        {
            Dictionary<uint, RpcMethod> table;
            lock (_byType)
            {
                if (!_byType.TryGetValue(behaviourType, out table))
                {
                    table = new Dictionary<uint, RpcMethod>();
                    for (var t = behaviourType; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
                    {
                        foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            if (!IsBody(m)) continue;
                            var rpc = Get(m.MethodHandle);
                            table[rpc.Id] = rpc;
                        }
                    }
                    _byType[behaviourType] = table;
                }
            }
            return table.TryGetValue(id, out var found) ? found : null;
        }

        public NetworkDelivery Delivery => Attribute.Delivery == RpcDelivery.Unreliable ? NetworkDelivery.Unreliable : NetworkDelivery.ReliableSequenced;

        /// <summary>The RpcParams the caller passed (default when the method takes none).</summary>
        public RpcParams Params(object[] args) => _paramsIndex >= 0 && args[_paramsIndex] is RpcParams p ? p : default;

        /// <summary>The arguments, serialized in order (RpcParams stays behind).</summary>
        public byte[] WriteArgs(object[] args)
        {
            var writer = new FastBufferWriter(64, Allocator.Temp, int.MaxValue);
            for (int i = 0; i < _types.Length; i++)
            {
                if (i != _paramsIndex) NetworkSerializer.Write(writer, _types[i], args[i]);
            }
            var bytes = writer.ToArray();
            writer.Dispose();
            return bytes;
        }

        /// <summary>Runs the body on this peer with the arguments a caller serialized; RpcParams tells the
        /// body who called. An exception in the body is logged.</summary>
        public void Invoke(NetworkBehaviour target, byte[] args, ulong senderClientId)
        {
            var values = new object[_types.Length];
            var reader = new FastBufferReader(new ArraySegment<byte>(args));
            try
            {
                for (int i = 0; i < _types.Length; i++)
                {
                    values[i] = i == _paramsIndex
                        ? new RpcParams { Receive = new RpcReceiveParams { SenderClientId = senderClientId } }
                        : NetworkSerializer.Read(reader, _types[i]);
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[Netcode] Could not read the arguments of " + Name + ": " + e.Message);
                return;
            }
            finally { reader.Dispose(); }
            try { Body.Invoke(target, values); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }
}
