/*
 * Writes byte arrays at absolute positions in a stream, seeking from the start before each write,
 * so the stream must support seeking; disposing the writer disposes the stream.
 */
namespace Zenratec.Hdp.Timeback.Utils;

public sealed class AsyncBinaryWriter : IDisposable
{
    private readonly Stream stream;

    public AsyncBinaryWriter(Stream stream)
    {
        this.stream = stream;
    }

    public void Dispose()
    {
        this.stream.Dispose();
    }

    public async Task WriteBytesAsync(byte[] buffer, long offset = 0, CancellationToken cancelToken = default)
    {
        this.stream.Seek(offset, SeekOrigin.Begin);
        await this.stream.WriteAsync(buffer, cancelToken);
    }
}
