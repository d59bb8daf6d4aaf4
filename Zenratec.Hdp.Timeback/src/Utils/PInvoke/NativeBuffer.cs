using System.Runtime.InteropServices;

namespace Zenratec.Hdp.Timeback.Utils.PInvoke;

/// <summary>
/// A zero-filled block of unmanaged memory that native calls write into; freed on Dispose.
/// </summary>
public sealed class NativeBuffer : IDisposable
{
    public NativeBuffer(int size)
    {
        Pointer = Marshal.AllocHGlobal(size);
        Size = size;
        Marshal.Copy(new byte[size], 0, Pointer, size);
    }

    public IntPtr Pointer { get; private set; }

    public int Size { get; }

    /// <summary>
    /// Reads the start of the buffer as the native layout of <typeparamref name="T"/>.
    /// </summary>
    public T ToStructure<T>() where T : struct
    {
        return Marshal.PtrToStructure<T>(Pointer);
    }

    public void Dispose()
    {
        if (Pointer != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(Pointer);
            Pointer = IntPtr.Zero;
        }
    }
}
