using System;
using System.Runtime.InteropServices;

namespace Zenratec.Hdp.Timeback.Utils.PInvoke
{
    /// <summary>
    /// A process opened for querying; the handle is closed on dispose.
    /// </summary>
    class ProcessHandle : IDisposable
    {
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        public ProcessHandle(uint processId)
        {
            Handle = Kernel32.OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
            if (Handle == IntPtr.Zero)
            {
                throw new Win32ApiException(Marshal.GetLastWin32Error());
            }
        }

        public IntPtr Handle { get; }

        public void Dispose() => Kernel32.CloseHandle(Handle);
    }
}
