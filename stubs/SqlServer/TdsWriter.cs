using System.Text;

namespace ZENTATIX.Stubs;

/// <summary>
/// Builds one TDS response message (little-endian, UTF-16 text) and sends it in packets.
/// </summary>
internal sealed class TdsWriter
{
    private const byte ResponseMessage = 0x04;
    private const byte EndOfMessage = 0x01;
    private const int PacketSize = 4096;
    private const int HeaderSize = 8;

    private readonly MemoryStream _buffer = new();
    private readonly BinaryWriter _writer;

    public TdsWriter()
    {
        _writer = new BinaryWriter(_buffer);
    }

    public void Byte(byte value) => _writer.Write(value);

    public void UShort(int value) => _writer.Write((ushort)value);

    public void Int(int value) => _writer.Write(value);

    public void Long(long value) => _writer.Write(value);

    public void Bytes(ReadOnlySpan<byte> value) => _writer.Write(value);

    public void BVarChar(string value)
    {
        Byte((byte)value.Length);
        Bytes(Encoding.Unicode.GetBytes(value));
    }

    public void UsVarChar(string value)
    {
        UShort(value.Length);
        Bytes(Encoding.Unicode.GetBytes(value));
    }

    /// <summary>
    /// Writes what <paramref name="write"/> writes behind its length in bytes as a USHORT, as the
    /// tokens LOGINACK, ENVCHANGE and ERROR have it.
    /// </summary>
    public void LengthPrefixed(Action write)
    {
        var lengthPosition = _buffer.Position;
        UShort(0);
        write();
        var end = _buffer.Position;
        _buffer.Position = lengthPosition;
        UShort((int)(end - lengthPosition - 2));
        _buffer.Position = end;
    }

    /// <summary>
    /// DONE, DONEPROC or DONEINPROC, which differ only in the token byte.
    /// </summary>
    public void Done(byte token, int status, int currentCommand, long rowCount)
    {
        Byte(token);
        UShort(status);
        UShort(currentCommand);
        Long(rowCount);
    }

    /// <summary>
    /// Severity 16 makes the client throw SqlException with the message.
    /// </summary>
    public void Error(string message)
    {
        Byte(0xAA);
        LengthPrefixed(() =>
        {
            Int(50000);
            Byte(1);
            Byte(16);
            UsVarChar(message);
            BVarChar(string.Empty);
            BVarChar(string.Empty);
            Int(1);
        });
    }

    public void Send(Stream stream)
    {
        var payload = _buffer.ToArray();
        var packetId = 1;
        var offset = 0;
        do
        {
            var length = Math.Min(PacketSize - HeaderSize, payload.Length - offset);
            var last = offset + length == payload.Length;
            var total = length + HeaderSize;
            stream.Write([ResponseMessage, last ? EndOfMessage : (byte)0, (byte)(total >> 8), (byte)total, 0, 0, (byte)packetId++, 0]);
            stream.Write(payload, offset, length);
            offset += length;
        }
        while (offset < payload.Length);
    }
}
