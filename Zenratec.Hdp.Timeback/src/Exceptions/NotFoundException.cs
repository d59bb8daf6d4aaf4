/*
 * An exception that carries only a message and adds no fields.
 */
using System;

namespace Zenratec.Hdp.Timeback.Exceptions;

public class NotFoundException : Exception
{
    public NotFoundException(string message) : base(message)
    { }
}
