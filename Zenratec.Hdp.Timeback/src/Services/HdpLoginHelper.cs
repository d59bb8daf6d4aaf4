/*
 * Logs a user in to HDP, stores the returned token pair and returns identity fields read from the
 * access token. Login posts the credentials through SendRequest. On a 2xx response it deserializes
 * the token pair, saves it with SaveResponse, then decodes the JWT. A 401, a 404 and any other
 * status each become a different HdpLoginException. The small classes map the JSON property names
 * of the login, error and business-lookup bodies; HdpApiHelper reads HdpBusinessResponse when it
 * refreshes the HDP address.
 */
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.ExtensionMethods;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils;
using HttpClient = Zenratec.Hdp.Timeback.Utils.HttpClient;
using HttpResponse = Zenratec.Hdp.Timeback.Utils.HttpResponse;
using System.IdentityModel.Tokens.Jwt;

namespace Zenratec.Hdp.Timeback.Services
{
    // deserialized by Json
    #pragma warning disable 8618

    internal class HdpAccessTokenPair
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; }

        [JsonPropertyName("refresh_token")]
        public string RefreshToken { get; set; }
    }

    /// <summary>
    /// Body of a 401 login response; its return_code is carried into HdpLoginException.
    /// </summary>
    internal class HdpError
    {
        [JsonPropertyName("return_code")]
        public int ReturnCode { get; set; }
    }

    /// <summary>
    /// Wraps the data object returned by the connection-key lookup in HdpApiHelper.UpdateHdpInfo.
    /// </summary>
    internal class HdpBusinessResponse
    {
        [JsonPropertyName("data")]
        public HdpBusinessData Data { get; set; }
    }

    internal class HdpBusinessData
    {
        [JsonPropertyName("hdpURL")]
        public string HdpUrl { get; set; }

        [JsonPropertyName("accessToken")]
        public string AccessToken { get; set; }

        [JsonPropertyName("refreshToken")]
        public string RefreshToken { get; set; }
    }

    #pragma warning restore 8618

    internal class HdpLoginHelper
    {
        private ILogger<HdpProxyService> logger;
        private HdpLoginRequest request;

        public HdpLoginHelper(ILogger<HdpProxyService> logger, HdpLoginRequest request)
        {
            this.logger = logger;
            this.request = request;
        }

        public HdpJwt Login()
        {
            var response = SendRequest();

            if (response.IsSuccess)
            {
                // HTTP StatusCode = 2xx
                var tokenPair = JsonSerializer.Deserialize<HdpAccessTokenPair>(response.Content)!;
                // Saving comes before decoding, so the new tokens replace the stored row even if
                // decoding the token then throws.
                SaveResponse(tokenPair);
                return DecodeJwt(tokenPair.AccessToken);
            }
            else if (response.StatusCode == 401)
            {
                // Usually incorrect username, password or TOTP code (HTTP 401).
                this.logger.LogError(response.Content);
                // The 401 body must be JSON; if return_code is absent, ReturnCode keeps its
                // default of 0.
                var error = JsonSerializer.Deserialize<HdpError>(response.Content)!;
                throw new HdpLoginException(HdpLoginError.AuthError, error.ReturnCode);
            }
            else if (response.StatusCode == 404)
            {
                // API not found. It could be that the URL is incorrect or the NAS does not support TimeBack feature.
                this.logger.LogError(response.Content);
                // -1 is passed where the response supplies no return code.
                throw new HdpLoginException(HdpLoginError.ApiNotFound, -1);
            }
            else
            {
                // Unexpected response.
                this.logger.LogError(response.Content);
                throw new HdpLoginException(HdpLoginError.Misc, -1);
            }
        }

        private HttpResponse SendRequest()
        {
            var client = new HttpClient();
            client.VerifySsl = request.VerifySsl;

            var url = request.Url + "/vmbackup/api/v1/auth/login";

            var deviceId = request.Bmr ? 0 : 2; 

            // The anonymous object's property names become the JSON keys as written. The security
            // code travels as totp.
            var payload = JsonSerializer.Serialize(new
            {
                username = request.Username,
                password = request.Password,
                totp = request.SecurityCode,
                device_id = deviceId
            });

            return client.Post(url, payload);
        }

        private void SaveResponse(HdpAccessTokenPair tokenPair)
        {
            using var db = new AppDbContext();
            // Any existing row is replaced by one built from the request URL, the new tokens and
            // the request's VerifySsl, so at most one row remains.
            var nasInfo = db.HdpInfo.SingleOrDefault();
            if (nasInfo is not null)
            {
                this.logger.LogInformation($"Remove existing '{nasInfo.Url}' from database.");
                db.HdpInfo.Remove(nasInfo);
            }

            db.HdpInfo.Add(new HdpInfo
            {
                Url = request.Url,
                AccessToken = tokenPair.AccessToken,
                RefreshToken = tokenPair.RefreshToken,
                VerifySsl = request.VerifySsl
            });
            _ = db.SaveChanges();
        }

        /// <summary>
        /// Parses the compact token and copies three payload claims plus the raw signature segment.
        /// A missing claim makes the payload indexer throw KeyNotFoundException, and a non-string
        /// claim fails the cast.
        /// </summary>
        private static HdpJwt DecodeJwt(string accessToken)
        {
            var decoder = new JwtSecurityToken(accessToken);
            var jwt = new HdpJwt();
            jwt.Payload.HdpUuid = (string)decoder.Payload["hdp_uuid"];
            jwt.Payload.UserUuid = (string)decoder.Payload["user_uuid"];
            jwt.Payload.Username = (string)decoder.Payload["name"];
            jwt.Signature = decoder.RawSignature;
            return jwt;
        }
    }
}
