// Stand-in for Netcode's INetworkSerializable and BufferSerializer (Unity.Netcode): one
// NetworkSerialize method writes a value into a FastBufferWriter or reads it back from a
// FastBufferReader, field by field in the order it names them.
namespace Unity.Netcode
{
    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    /// <summary>The reading or writing side behind a BufferSerializer.</summary>
    public interface IReaderWriter
    {
        void SerializeValue<T>(ref T value) where T : unmanaged;
    }

    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private readonly TReaderWriter _impl;

        internal BufferSerializer(TReaderWriter impl) { _impl = impl; }

        public void SerializeValue<T>(ref T value) where T : unmanaged => _impl.SerializeValue(ref value);
    }

    public struct BufferSerializerWriter : IReaderWriter
    {
        private readonly FastBufferWriter _writer;

        internal BufferSerializerWriter(FastBufferWriter writer) { _writer = writer; }

        public void SerializeValue<T>(ref T value) where T : unmanaged => _writer.WriteValueSafe(value);
    }

    public struct BufferSerializerReader : IReaderWriter
    {
        private readonly FastBufferReader _reader;

        internal BufferSerializerReader(FastBufferReader reader) { _reader = reader; }

        public void SerializeValue<T>(ref T value) where T : unmanaged => _reader.ReadValueSafe(out value);
    }
}
