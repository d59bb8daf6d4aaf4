using System;
using System.Runtime.InteropServices;

namespace Zenratec.Hdp.Timeback.Utils.PInvoke
{
    static class Kernel32
    {
        /// <summary>
        /// SetLastError lets callers read the failure code with Marshal.GetLastWin32Error right
        /// after a false or zero return.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);
    }
}
