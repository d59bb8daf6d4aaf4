/*
 * Carries a user-facing error message that the connect step displays unchanged.
 */
using System;

namespace Zenratec.Hdpb.Agent.Wpf.Join;

internal class ConnectException : Exception
{
    public ConnectException(string message) : base(message)
    { }
}
