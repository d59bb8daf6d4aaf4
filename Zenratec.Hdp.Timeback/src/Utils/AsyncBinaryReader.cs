/*
 * Reads raw byte blocks and fixed-size integers from a stream asynchronously, decoding integers in
 * the byte order chosen at construction (little-endian unless one is given). Integer reads go
 * through ReadBytesAsync, so each read waits for the full byte count and throws if the stream ends
 * first.
 */
namespace Zenratec.Hdp.Timeback.Utils;

using System.Buffers.Binary;

public sealed class AsyncBinaryReader : IDisposable
{
    private readonly Stream stream;

    private readonly Endianness endianness;

    public AsyncBinaryReader(Stream stream, Endianness endianness)
    {
        this.stream = stream;
        this.endianness = endianness;
    }

    public AsyncBinaryReader(Stream stream)
        : this(stream, Endianness.Little)
    {
    }

    /// <summary>
    /// Disposing the reader also disposes the wrapped stream, so the caller must not keep using
    /// that stream afterwards.
    /// </summary>
    public void Dispose()
    {
        this.stream.Dispose();
    }

    public async Task<byte[]> ReadBytesAsync(int count, CancellationToken cancelToken = default)
    {
        byte[] data = new byte[count];
        await this.stream.ReadExactlyAsync(data, 0, data.Length, cancelToken);
        return data;
    }

    public async Task<int> ReadInt32Async(CancellationToken cancelToken = default)
    {
        byte[] data = await this.ReadBytesAsync(4, cancelToken);
        // For bytes 01 00 00 00, little-endian gives 1 and big-endian gives 16777216.
        return this.endianness == Endianness.Little ?
            BinaryPrimitives.ReadInt32LittleEndian(data) :
            BinaryPrimitives.ReadInt32BigEndian(data);
    }

    public async Task<long> ReadInt64Async(CancellationToken cancelToken = default)
    {
        byte[] data = await this.ReadBytesAsync(8, cancelToken);
        return this.endianness == Endianness.Little ?
            BinaryPrimitives.ReadInt64LittleEndian(data) :
            BinaryPrimitives.ReadInt64BigEndian(data);
    }
}
