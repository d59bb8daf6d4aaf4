/*
 * Kinds of HTTP request failure, with Misc as the default value 0.
 */
namespace Zenratec.Hdp.Timeback.Utils.Http;

public enum HttpRequestError
{
    Misc,
    UnreachableHost,
    InvalidSslCert,
    UnsupportedTlsVersion,
    TimedOut
}
