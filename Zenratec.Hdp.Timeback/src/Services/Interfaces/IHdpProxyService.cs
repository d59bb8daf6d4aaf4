/*
 * Declares logging in, invoking an API and updating stored info, each with its own error enum. The
 * enums set no values, so each member is numbered by its position from zero, and reordering
 * members changes those numbers.
 */
using Zenratec.Hdp.Timeback.Models;

namespace Zenratec.Hdp.Timeback.Services.Interfaces
{
    public enum HdpLoginError
    {
        AuthError,
        ApiNotFound,
        Misc,
    }

    public enum UpdateHdpInfoError
    {
        NasInaccessible,
        InvalidSslCert,
        InvalidTokens,
        TokensRequired,
    }

    public enum HdpApiInvocationError
    {
        InvalidMethod,
        PayloadNotAllowed,
        SessionExpired,
        NoHdpInfo,
    }

    public interface IHdpProxyService
    {
        HdpJwt Login(HdpLoginRequest request);
        HdpApiResponse InvokeApi(HdpApiRequest request);
        void UpdateHdpInfo(UpdateHdpInfoRequest request);
    }
}
