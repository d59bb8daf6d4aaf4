/*
 * Role names used in JWT role claims, and AuthServer issues Local.
 */
namespace Zenratec.Hdp.Timeback.Services.Authentication;

public static class JwtRole
{
    public const string Basic = "Basic";
    public const string Refresh = "Refresh";
    public const string Local = "Local";
}
