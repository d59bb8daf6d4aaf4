/*
 * Replaces the stored HDP address and tokens after checking them against the server. Update
 * resolves the SSL-verification setting first, because TestConnection and TestTokens both read the
 * verifySsl field. It then probes the URL, and either keeps the old tokens when none are given or
 * validates the new ones. Finally it swaps the single HdpInfo row. A failed check throws
 * UpdateHdpInfoException before the database changes.
 */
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

namespace Zenratec.Hdp.Timeback.Services
{
    internal class UpdateNasInfoHelper
    {
        private ILogger logger;
        private UpdateHdpInfoRequest request;
        /// <summary>
        /// Must be set by Update before either test runs.
        /// </summary>
        private bool verifySsl;

        public UpdateNasInfoHelper(ILogger logger, UpdateHdpInfoRequest request)
        {
            this.logger = logger;
            this.request = request;
        }

        public void Update()
        {
            using var db = new AppDbContext();

            var oldHdp = db.HdpInfo.SingleOrDefault();
            var newHdp = new HdpInfo();

            // If the request leaves verification unset, the old row's setting is inherited, or
            // true when there is no old row.
            if (request.VerifySsl is null)
            {
                this.verifySsl = oldHdp is null ? true : oldHdp.VerifySsl;
            }
            else
            {
                this.verifySsl = request.VerifySsl.Value;
            }

            // Check HDP availability.
            TestConnection();

            newHdp.Url = request.Url;
            newHdp.VerifySsl = this.verifySsl;
            // Only AccessToken decides which branch runs; RefreshToken is taken from the request
            // as given.
            if (string.IsNullOrEmpty(request.AccessToken))
            {
                // No tokens in the request, set same value as old HDP info.
                if (oldHdp is null)
                {
                    // A first setup has no old tokens to inherit, so tokens must be supplied.
                    throw new UpdateHdpInfoException(UpdateHdpInfoError.TokensRequired);
                }
                newHdp.AccessToken = oldHdp.AccessToken;
                newHdp.RefreshToken = oldHdp.RefreshToken;
            }
            else
            {
                TestTokens();
                newHdp.AccessToken = request.AccessToken;
                newHdp.RefreshToken = request.RefreshToken;
            }

            // The removal and the addition are saved together by the single SaveChanges below.
            if (oldHdp is not null)
            {
                this.logger.LogInformation("Remove existing HDP '" + oldHdp.Url + "'.");
                db.HdpInfo.Remove(oldHdp);
            }

            this.logger.LogInformation("Add HDP '" + newHdp.Url + "'.");
            db.HdpInfo.Add(newHdp);
            _ = db.SaveChanges();
        }

        /// <summary>
        /// Probes the server with a GET for its swagger document. A non-success status or an
        /// unreachable host both map to NasInaccessible, and a certificate error maps to
        /// InvalidSslCert. Other request errors propagate unchanged.
        /// </summary>
        private void TestConnection()
        {
            var client = new HttpClient
            {
                VerifySsl = this.verifySsl
            };

            try
            {
                var testResponse = client.Get(this.request.Url + "/vmbackup/api/v1/swagger.json");
                if (!testResponse.IsSuccess)
                {
                    this.logger.LogError(testResponse.ToString());
                    throw new UpdateHdpInfoException(UpdateHdpInfoError.NasInaccessible);
                }
            }
            catch (HttpRequestException ex)
            {
                switch (ex.Error)
                {
                    case HttpRequestError.UnreachableHost:
                        throw new UpdateHdpInfoException(UpdateHdpInfoError.NasInaccessible);
                    case HttpRequestError.InvalidSslCert:
                        throw new UpdateHdpInfoException(UpdateHdpInfoError.InvalidSslCert);
                    default:
                        throw;
                }
            }
        }

        /// <summary>
        /// Posts the access token to the refresh endpoint with the refresh token as bearer. Only
        /// the success status is checked; the tokens saved are the request's own, not any that come
        /// back.
        /// </summary>
        private void TestTokens()
        {
            var client = new HttpClient();
            client.BearerToken = this.request.RefreshToken;
            client.VerifySsl = this.verifySsl;

            var url = this.request.Url + "/vmbackup/api/v1/auth/refresh";

            var payload = JsonSerializer.Serialize(new { access_token = this.request.AccessToken });

            var testResponse = client.Post(url, payload);

            if (!testResponse.IsSuccess)
            {
                this.logger.LogError(testResponse.ToString());
                throw new UpdateHdpInfoException(UpdateHdpInfoError.InvalidTokens);
            }
        }
    }
}
