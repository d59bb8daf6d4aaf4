/*
 * Allows an API request only if its endpoint is a bare path with no query or fragment, and it is a
 * GET to one of four fixed paths or any path under the workloads prefix.
 */
using Zenratec.Hdp.Timeback.Models;
using System;

namespace Zenratec.Hdp.Timeback.Utils
{
    internal class HdpApiWhitelist
    {
        public static bool IsAllowed(HdpApiRequest request)
        {
            var method = request.Method;
            var reqEp = request.Endpoint;

            bool NoEndpointParam()
            {
                // The endpoint is resolved against a dummy base so that a query like "/jobs?x=1"
                // gives AbsolutePath "/jobs", which no longer equals the input and is refused.
                if (!Uri.TryCreate(new Uri("http://0.0.0.0"), reqEp, out var uri))
                    return false; // anything wrong, treat as not allowed
                return  uri?.AbsolutePath == reqEp;
            }

            if (!NoEndpointParam())
            {
                // NOTE: currently no WHITELISTED HdpApiRequest has endpoint param
                return false;
            }

            if (method == "GET")
            {
                if (reqEp == "/jobs" || reqEp  == "/management/bind" || reqEp == "/management/workloads" || reqEp == "/version")
                    return true;

                // This prefix match accepts any deeper path, such as "/management/workloads/a/b".
                if (reqEp.StartsWith("/management/workloads/"))
                    return true;
            }

            return false;
        }
    }
}
