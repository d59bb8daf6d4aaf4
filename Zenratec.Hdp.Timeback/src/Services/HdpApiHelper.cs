/*
 * Sends one HDP API request and recovers from three kinds of failure. InvokeApi calls SendRequest,
 * which picks the HTTP verb and payload for an HdpApiClient. On a 401 it refreshes the token
 * through HdpTokenManager and sends again. TLS-version errors make InvokeApi call itself, counted
 * in retryCount. An unreachable host runs UpdateHdpInfo once, guarded by hdpInfoUpdated: it looks
 * up the current HDP address and tokens by the business connection key, replaces the stored
 * HdpInfo row, and calls InvokeApi again. Both guards are instance fields, and HdpProxyService
 * builds a new helper per call, so these limits apply to each request.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.ExtensionMethods;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils;
using HttpClient = Zenratec.Hdp.Timeback.Utils.HttpClient;
using HttpRequestError = Zenratec.Hdp.Timeback.Utils.HttpRequestError;
using HttpRequestException = Zenratec.Hdp.Timeback.Utils.HttpRequestException;
using HttpResponse = Zenratec.Hdp.Timeback.Utils.HttpResponse;

namespace Zenratec.Hdp.Timeback.Services
{
    internal class HdpApiHelper
    {
        private ILogger<HdpProxyService> logger;
        private HdpApiRequest request;
        /// <summary>
        /// Counts TLS retries across the recursive InvokeApi calls. The filter allows retries while
        /// it is 0, 1 and 2, so there are at most four attempts before the error propagates.
        /// </summary>
        private int retryCount;
        /// <summary>
        /// Set before the lookup runs, so an unreachable-host error after the address is updated
        /// propagates instead of starting another lookup.
        /// </summary>
        private bool hdpInfoUpdated;

        public HdpApiHelper(ILogger<HdpProxyService> logger, HdpApiRequest request)
        {
            this.logger = logger;
            this.request = request;
        }

        /// <summary>
        /// Sends the request. A 401 refreshes the token and resends once, and a second 401 is
        /// returned as is. An unreachable HDP is looked up once through the business connection
        /// key and the request resent to its new address.
        /// </summary>
        public HdpApiResponse InvokeApi()
        {
            try
            {
                var response = SendRequest();
                if (response.StatusCode == 401)
                {
                    this.logger.LogInformation("HDP token has expired. Try to refresh the token.");
                    // The token is refreshed before resending, and the second response replaces
                    // the first whatever its status.
                    HdpTokenManager.RefreshToken();
                    response = SendRequest();
                }

                return new HdpApiResponse
                {
                    StatusCode = response.StatusCode,
                    Content = response.Content
                };
            }
            catch (HttpRequestException ex) when (ex.Error == HttpRequestError.UnsupportedTlsVersion && retryCount < 3)
            {
                // The pre-increment both logs and records the attempt; the recursive call sees the
                // new count.
                this.logger.LogWarning($"Got TLS error. Retry... ({++retryCount})");
                return InvokeApi();
            }
            catch (HttpRequestException ex) when (ex.Error == HttpRequestError.UnreachableHost && !hdpInfoUpdated)
            {
                hdpInfoUpdated = true;
                if (!UpdateHdpInfo())
                {
                    // A bare throw rethrows the original unreachable-host exception when there is
                    // no business row or the lookup fails.
                    throw;
                }
                return InvokeApi();
            }
            catch (HdpApiClientException ex)
            {
                // An HdpApiClientException from any attempt, including a retried one, is logged
                // and surfaced as NoHdpInfo.
                this.logger.LogError(ex.Message);
                throw new HdpApiInvocationException(HdpApiInvocationError.NoHdpInfo);
            }
        }

        /// <summary>
        /// Returns false when no business row exists or the lookup returns a non-success status.
        /// SingleOrDefault throws if the table holds more than one row.
        /// </summary>
        private bool UpdateHdpInfo()
        {
            using var db = new AppDbContext();
            var business = db.HdpBusinesses.SingleOrDefault();
            if (business == null)
            {
                // No HDP business info.
                return false;
            }

            this.logger.LogWarning("HDP unreachable. Fetching the latest HDP info...");
            // Assumes an HdpInfo row exists; with none, reading VerifySsl throws.
            var nasInfo = db.HdpInfo.SingleOrDefault()!;
            var client = new HttpClient();
            client.VerifySsl = nasInfo.VerifySsl;
            client.LogUrl = false;

            // The connection key is appended as the last path segment of the business URL.
            var urlResource = business.Url + "/hdppro/api/v1/workloads/pc-connection-keys/" + business.ConnectionKey;
            var response = client.Get(urlResource);
            if (!response.IsSuccess)
            {
                this.logger.LogError($"Failed to get HDP info: {response}");
                return false;
            }

            var data = JsonSerializer.Deserialize<HdpBusinessResponse>(response.Content)!.Data;
            var oldUrl = nasInfo.Url;
            // Removing before adding keeps a single HdpInfo row, which the SingleOrDefault reads
            // in these helpers rely on. The new row keeps the old VerifySsl setting.
            db.HdpInfo.Remove(nasInfo);
            db.HdpInfo.Add(new HdpInfo
            {
                Url = data.HdpUrl,
                AccessToken = data.AccessToken,
                RefreshToken = data.RefreshToken,
                VerifySsl = nasInfo.VerifySsl
            });
            _ = db.SaveChanges();

            this.logger.LogInformation($"Updated HDP info: '{oldUrl}' -> '{data.HdpUrl}'");
            return true;
        }

        private HttpResponse SendRequest()
        {
            var client = new HdpApiClient
            {
                Endpoint = this.request.Endpoint,
                Parameters = this.request.Parameters,
                Timeout = this.request.Timeout
            };

            // The method is matched case-insensitively, so "post" selects POST. Any verb other
            // than these four raises InvalidMethod.
            switch (request.Method.ToUpper())
            {
                case "GET":
                    EnsurePayloadIsEmpty();
                    return client.Get();
                case "POST":
                    return client.Post(GetPayloadData());
                case "PUT":
                    return client.Put(GetPayloadData());
                case "DELETE":
                    EnsurePayloadIsEmpty();
                    return client.Delete();
                default:
                    throw new HdpApiInvocationException(HdpApiInvocationError.InvalidMethod);
            }
        }

        /// <summary>
        /// A null payload becomes an empty string. A FileStream is passed through unchanged, and
        /// any other object is sent as its ToString text.
        /// </summary>
        private object GetPayloadData()
        {
            if (this.request.Payload is null)
            {
                return "";
            }

            return this.request.Payload is FileStream ? this.request.Payload : this.request.Payload.ToString()!;
        }

        private void EnsurePayloadIsEmpty()
        {
            // Only string payloads are tested, so a FileStream payload does not trigger
            // PayloadNotAllowed.
            if (GetPayloadData() is string data && !string.IsNullOrEmpty(data))
            {
                throw new HdpApiInvocationException(HdpApiInvocationError.PayloadNotAllowed);
            }
        }
    }
}
