/*
 * Declares the login sources, the role names and the authentication contract. The roles are string
 * constants so that controller Authorize attributes can use them, joined with commas to admit any
 * one of them. TryLogin reports its outcome as an int.
 */
using Zenratec.Hdp.Timeback.Models;

namespace Zenratec.Hdp.Timeback.Services.Interfaces
{
    public enum AuthType
    {
        GuestOs = 1,
        Database = 2,
    }

    public static class JwtRole
    {
        public const string Basic = "Basic";
        public const string Refresh = "Refresh";
        public const string Local = "Local";
        public const string BusinessAgent = "BusinessAgent";
    }

    public interface IAuthenticationService
    {
        void StartAuthServer();
        string GenerateAccessToken();
        string GenerateRefreshToken();
        string RefreshToken(string accessToken);
        int TryLogin(Credential credential);
    }
}
