/*
 * Carries an installer's nonzero exit code in ErrorCode so the caller can post it as the step's
 * status.
 */
using System;

namespace Zenratec.Hdp.Timeback
{
    internal class InstallException : Exception
    {
        public int ErrorCode { get; init; }
    }
}
