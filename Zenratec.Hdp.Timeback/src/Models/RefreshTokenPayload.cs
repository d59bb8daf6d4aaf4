/*
 * Wraps a single access token, which may be null.
 */
namespace Zenratec.Hdp.Timeback.Models;

public class RefreshTokenPayload
{
    public string? AccessToken { get; set; }
}
