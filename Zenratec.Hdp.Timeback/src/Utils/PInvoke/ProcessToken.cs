using System;
using System.Runtime.InteropServices;

namespace Zenratec.Hdp.Timeback.Utils.PInvoke
{
    /// <summary>
    /// The access token of a process, opened for querying; closed on dispose.
    /// </summary>
    class ProcessToken : IDisposable
    {
        const uint TOKEN_QUERY = 0x0008;

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        public ProcessToken(ProcessHandle process)
        {
            // The token is opened with TOKEN_QUERY only, so it can be read (as GetTokenGroups
            // does) but not changed. On failure no handle is kept.
            if (!OpenProcessToken(process.Handle, TOKEN_QUERY, out IntPtr token))
            {
                throw new Win32ApiException(Marshal.GetLastWin32Error());
            }
            Token = token;
        }

        public IntPtr Token { get; }

        public void Dispose() => Kernel32.CloseHandle(Token);
    }
}
