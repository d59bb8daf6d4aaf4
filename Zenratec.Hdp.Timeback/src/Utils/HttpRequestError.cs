/*
 * Classifies HTTP request failures. Misc comes first, so it is 0, the default value of the enum.
 */
using System.Text.Json;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;

namespace Zenratec.Hdp.Timeback.Utils
{
    public enum HttpRequestError
    {
        Misc,
        UnreachableHost,
        InvalidSslCert,
        UnsupportedTlsVersion,
        TimedOut,
    }
}
