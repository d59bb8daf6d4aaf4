/*
 * Reduces any exception from an HTTP call to a coarse HttpRequestError category, with optional
 * certificate details for TLS failures. The wrapping constructor classifies through GetError,
 * which checks the exception type and the .NET request error and digs into inner exceptions where
 * the category depends on them.
 */
using System.Net.Sockets;
using System.Net.Http;
using System.Security.Authentication;

namespace Zenratec.Hdpb.Agent.Wpf.Common;

public partial class HttpRequestException : Exception

{
    public HttpRequestException(Exception e) : this(GetError(e))
    {
    }

    public HttpRequestError Error { get; }

    public CertificateInfo? Certificate { get; init; }


    /// <summary>
    /// Shows the category and stack trace, not the message of the wrapped exception.
    /// </summary>
    public override string ToString() => $"{Error}\n{StackTrace}";

    private static HttpRequestError GetError(Exception e)
    {
        // This catches every cancellation, including HttpClient timeouts, which surface as
        // TaskCanceledException, so all of them count as timed out.
        if (e is OperationCanceledException)
            return HttpRequestError.TimedOut;

        if (e is not System.Net.Http.HttpRequestException httpRequestException)
            return HttpRequestError.Misc;

        switch (httpRequestException.HttpRequestError)
        {
            case System.Net.Http.HttpRequestError.NameResolutionError:
                return HttpRequestError.UnreachableHost;

            case System.Net.Http.HttpRequestError.ConnectionError:
                // A connection error is refused only when a SocketException in the inner chain
                // says so. Otherwise it, and a failed name lookup, count as an unreachable host.
                return GetSocketError(httpRequestException) == SocketError.ConnectionRefused
                    ? HttpRequestError.ConnectionRefused
                    : HttpRequestError.UnreachableHost;

            case System.Net.Http.HttpRequestError.SecureConnectionError:
                var inner = httpRequestException.InnerException;
                // A TLS failure maps to UnsupportedTlsVersion when an AuthenticationException
                // wraps a Win32Exception, to InvalidSslPort for any other AuthenticationException,
                // and otherwise to Misc.
                if (inner is not AuthenticationException)
                    return HttpRequestError.Misc;

                return inner.InnerException is System.ComponentModel.Win32Exception
                    ? HttpRequestError.UnsupportedTlsVersion
                    : HttpRequestError.InvalidSslPort;

            default:
                return HttpRequestError.Misc;
        }
    }

    private static SocketError? GetSocketError(Exception e)
    {
        // Walks the whole inner-exception chain and returns the first socket error code. Null
        // means none was found, and null never equals ConnectionRefused.
        for (var ex = e.InnerException; ex != null; ex = ex.InnerException)
        {
            if (ex is SocketException se)
                return se.SocketErrorCode;
        }

        return null;
    }
}
