using System.IdentityModel.Tokens.Jwt;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.ExtensionMethods;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils;

namespace Zenratec.Hdp.Timeback.Services
{
    /// <summary>
    /// Thin facade; each call builds a fresh helper so no request state is shared between calls.
    /// </summary>
    public class HdpProxyService : IHdpProxyService
    {
        private ILogger<HdpProxyService> logger;

        public HdpProxyService(ILogger<HdpProxyService> logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Send the login request to HDP and save the access token and refresh token when succeeded.
        /// </summary>
        /// <param name="request">The HDP login request.</param>
        /// <returns>The information in the JWT payload.</returns>
        public HdpJwt Login(HdpLoginRequest request)
        {
            return new HdpLoginHelper(this.logger, request).Login();
        }

        public HdpApiResponse InvokeApi(HdpApiRequest request)
        {
            return new HdpApiHelper(this.logger, request).InvokeApi();
        }

        public void UpdateHdpInfo(UpdateHdpInfoRequest request)
        {
            new UpdateNasInfoHelper(this.logger, request).Update();
        }
    }
}
