/*
 * Wraps one HttpClient that posts JSON to a single fixed URL, with a bearer token and a 30-second
 * timeout. It blocks on each call and returns an HttpResponse holding the status code and body.
 * ApiClient owns the client and disposes it in Dispose.
 */
using System.Net.Http.Headers;
using System.Text;
using Serilog;

namespace Zenratec.Hdp.Timeback
{
    internal class ApiClient : IDisposable
    {
        private HttpClient httpClient;
        string url;

        public ApiClient(string url, string accessToken, bool verifySsl)
        {
            this.url = url;
            if (verifySsl) httpClient = new();
            else
            {
                var handler = new HttpClientHandler
                {
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator!,
                };
                httpClient = new HttpClient(handler);
            }
            var authenticationHeaderValue = new AuthenticationHeaderValue("Bearer", accessToken);
            httpClient.DefaultRequestHeaders.Authorization = authenticationHeaderValue;
            httpClient.Timeout = TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// Blocks until a response arrives. A timeout or network error surfaces as an exception
        /// from .Result, while a non-2xx status does not throw, so callers must check IsSuccess.
        /// </summary>
        public HttpResponse Post(string data)
        {
            using var requestContent = new StringContent(data, Encoding.UTF8, "application/json");
            using var response = httpClient.PostAsync(url, requestContent).Result;
            // The body is read inside the HttpResponse constructor before the using disposes the
            // response, so the returned object stays usable.
            return new(response);
        }

        public void Dispose()
        {
            httpClient.Dispose();
        }
    }

    internal class HttpResponse
    {
        public HttpResponse(HttpResponseMessage response)
        {
            StatusCode = (int)response.StatusCode;
            Content = response.Content.ReadAsStringAsync().Result;
            IsSuccess = response.IsSuccessStatusCode;
        }

        public int StatusCode { get; }
        public string Content { get; }
        public bool IsSuccess { get; }

        /// <summary>
        /// For example, a 500 reply with body "error" renders as "[500] error".
        /// </summary>
        public override string ToString()
        {
            return $"[{StatusCode}] {Content}";
        }
    }
}
