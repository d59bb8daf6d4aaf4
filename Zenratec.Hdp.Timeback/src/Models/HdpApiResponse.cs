/*
 * Status code and body of an HDP API call; IsSuccess holds for any 2xx code, such as 204 but not
 * 304.
 */
namespace Zenratec.Hdp.Timeback.Models;

public class HdpApiResponse
{
    public int StatusCode { get; set; }
    public string? Content { get; set; }
    public bool IsSuccess => StatusCode is >= 200 and <= 299;

    public override string ToString() => $"[{StatusCode}] {Content}";
}
