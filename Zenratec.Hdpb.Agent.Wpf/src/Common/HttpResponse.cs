/*
 * Status code and body of an HTTP reply, where success means a code from 200 to 299, and ToString
 * gives text such as "[404] body" for log messages.
 */
using System.Diagnostics.CodeAnalysis;

namespace Zenratec.Hdpb.Agent.Wpf.Common;

public record HttpResponse
{
    public required int StatusCode { get; init; }
    public required string Content { get; init; }


    public bool IsSuccessful => StatusCode is >= 200 and <= 299;

    public override string ToString() => $"[{StatusCode}] {Content}";
}
