/*
 * Event data holding the argument array a service was started with.
 */
using System;

namespace Zenratec.Hdp.Timeback.Events;

public class ServiceStartEventArgs : EventArgs
{
    public ServiceStartEventArgs(string[] args) { Args = args; }
    public string[] Args { get; }
}
