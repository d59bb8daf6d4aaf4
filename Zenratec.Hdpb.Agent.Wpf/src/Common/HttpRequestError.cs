namespace Zenratec.Hdpb.Agent.Wpf.Common;

/// <summary>
/// The kind of failure of an HTTP request; Misc is 0, an unclassified failure.
/// </summary>
public enum HttpRequestError
{
    Misc,
    UnreachableHost,
    InvalidSslCert,
    UnsupportedTlsVersion,
    TimedOut,
    ConnectionRefused,
    InvalidSslPort,
}

public partial class HttpRequestException
{
    public HttpRequestException(HttpRequestError error) : base(error.ToString())
    {
        Error = error;
    }
}
