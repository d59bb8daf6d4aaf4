/*
 * Holds an access token and a refresh token as a pair; either may be null.
 */
namespace Zenratec.Hdp.Timeback.Models;

public class AccessTokenPair
{
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
}
