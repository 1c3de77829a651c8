// Stand-in for Netcode's value serialization (Unity.Netcode): how a NetworkVariable, a NetworkList
// or an RPC argument of any supported type goes into a FastBufferWriter and comes back out.
// Supported: string, the FixedStrings, INetworkSerializable, arrays of these, and unmanaged values
// (primitives, enums, Vector3, Quaternion, Color, plain structs) as their raw bytes.
using System;
using System.Collections.Concurrent;
using System.Reflection;
using Unity.Collections;

namespace Unity.Netcode
{
    internal static class NetworkSerializer
    {
        private static readonly ConcurrentDictionary<Type, bool> _unmanaged = new ConcurrentDictionary<Type, bool>();
        private static readonly ConcurrentDictionary<Type, (MethodInfo write, MethodInfo read)> _raw = new ConcurrentDictionary<Type, (MethodInfo, MethodInfo)>();

        public static void Write<T>(FastBufferWriter writer, T value) => Write(writer, typeof(T), value);

        public static T Read<T>(FastBufferReader reader) => (T)Read(reader, typeof(T));

        public static void Write(FastBufferWriter writer, Type type, object value)
        {
            if (type == typeof(string)) { writer.WriteValueSafe((string)value); return; }
            if (typeof(IFixedString).IsAssignableFrom(type)) { writer.WriteValueSafe(((IFixedString)value).Value); return; }
            if (typeof(INetworkSerializable).IsAssignableFrom(type))
            {
                var s = (INetworkSerializable)(value ?? Activator.CreateInstance(type));
                s.NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(writer)));
                return;
            }
            if (type.IsArray)
            {
                var array = (Array)value;
                writer.WriteValueSafe(array != null ? array.Length : -1);
                var element = type.GetElementType();
                for (int i = 0; array != null && i < array.Length; i++) Write(writer, element, array.GetValue(i));
                return;
            }
            if (IsUnmanaged(type)) { Raw(type).write.Invoke(null, new[] { writer, value }); return; }
            throw new ArgumentException("Netcode cannot serialize a value of type " + type.FullName + ".");
        }

        public static object Read(FastBufferReader reader, Type type)
        {
            if (type == typeof(string)) { reader.ReadValueSafe(out string s); return s; }
            if (type == typeof(FixedString32Bytes)) { reader.ReadValueSafe(out FixedString32Bytes v); return v; }
            if (type == typeof(FixedString64Bytes)) { reader.ReadValueSafe(out FixedString64Bytes v); return v; }
            if (type == typeof(FixedString512Bytes)) { reader.ReadValueSafe(out FixedString512Bytes v); return v; }
            if (typeof(INetworkSerializable).IsAssignableFrom(type))
            {
                var s = (INetworkSerializable)Activator.CreateInstance(type);
                s.NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(reader)));
                return s;
            }
            if (type.IsArray)
            {
                reader.ReadValueSafe(out int count);
                if (count < 0) return null;
                if (count > reader.Length) throw new OverflowException("Reading past the end of the buffer");
                var element = type.GetElementType();
                var array = Array.CreateInstance(element, count);
                for (int i = 0; i < count; i++) array.SetValue(Read(reader, element), i);
                return array;
            }
            if (IsUnmanaged(type)) return Raw(type).read.Invoke(null, new object[] { reader });
            throw new ArgumentException("Netcode cannot serialize a value of type " + type.FullName + ".");
        }

        /// <summary>A value type with no references anywhere inside, so its bytes are the whole value.</summary>
        private static bool IsUnmanaged(Type type) => _unmanaged.GetOrAdd(type, t =>
        {
            if (t.IsPrimitive || t.IsEnum || t.IsPointer) return true;
            if (!t.IsValueType || t.IsGenericTypeDefinition) return false;
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (f.FieldType == t || !IsUnmanaged(f.FieldType)) return false;
            }
            return true;
        });

        private static (MethodInfo write, MethodInfo read) Raw(Type type) => _raw.GetOrAdd(type, t =>
        (
            typeof(NetworkSerializer).GetMethod(nameof(WriteRaw), BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(t),
            typeof(NetworkSerializer).GetMethod(nameof(ReadRaw), BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(t)
        ));

        private static void WriteRaw<T>(FastBufferWriter writer, object value) where T : unmanaged => writer.WriteValueSafe((T)value);

        private static object ReadRaw<T>(FastBufferReader reader) where T : unmanaged
        {
            reader.ReadValueSafe(out T value);
            return value;
        }
    }
}
