/*
 * Packs and unpacks the fixed binary header that comes before frame data. It holds the window id
 * and frame sequence as 32-bit values, a millisecond timestamp as 64 bits, and width and height as
 * 16 bits each, all big-endian, with four zero bytes filling it out to 24 bytes.
 */
using System.Buffers.Binary;

namespace MobileVNC.WindowsAgent.Protocol;

/// <summary>
/// 24-byte big-endian binary frame header.
/// </summary>
public static class FrameHeader
{
    public const int Size = 24;

    public static byte[] Build(uint windowId, uint frameSeq, ulong timestampMs, ushort width, ushort height)
    {
        var buffer = new byte[Size];
        // The fields sit at offsets 0 (window id), 4 (sequence), 8 (timestamp), 16 (width), 18
        // (height) and 20 (padding). For example, width 1920 (0x0780) lands as bytes 0x07 0x80 at
        // offsets 16 and 17.
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(0), windowId);
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(4), frameSeq);
        BinaryPrimitives.WriteUInt64BigEndian(buffer.AsSpan(8), timestampMs);
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(16), width);
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(18), height);
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(20), 0); // padding
        return buffer;
    }

    public static (uint WindowId, uint FrameSeq, ulong TimestampMs, ushort Width, ushort Height) Parse(ReadOnlySpan<byte> data)
    {
        // Longer spans are accepted, and only their first 24 bytes are read. The padding at offset
        // 20 is not checked.
        if (data.Length < Size)
            throw new ArgumentException($"Frame header requires {Size} bytes, got {data.Length}");

        return (
            BinaryPrimitives.ReadUInt32BigEndian(data),
            BinaryPrimitives.ReadUInt32BigEndian(data[4..]),
            BinaryPrimitives.ReadUInt64BigEndian(data[8..]),
            BinaryPrimitives.ReadUInt16BigEndian(data[16..]),
            BinaryPrimitives.ReadUInt16BigEndian(data[18..])
        );
    }
}
