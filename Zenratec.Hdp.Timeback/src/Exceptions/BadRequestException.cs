using System;

namespace Zenratec.Hdp.Timeback.Exceptions;

/// <summary>
/// Invalid input from the client, answered with 400.
/// </summary>
public class BadRequestException : Exception
{
    public BadRequestException(string message) : base(message)
    { }
}
