using System;
using System.ComponentModel;

namespace Zenratec.Hdp.Timeback.Utils.PInvoke
{
    /// <summary>
    /// Error is the Win32 error code of the failed call.
    /// </summary>
    public class Win32ApiException : Exception
    {
        public Win32ApiException(int error)
            : base($"{new Win32Exception(error).Message} (ERR={error})")
        {
            Error = error;
        }

        public int Error { get; }
    }
}
