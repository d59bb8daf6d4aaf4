/*
 * An exception that carries only a message and adds no fields.
 */
using System;

namespace Zenratec.Hdp.Timeback.Exceptions;

public class RefreshTokenException : Exception
{
    public RefreshTokenException(string message) : base(message)
    { }
}
