/*
 * Exception that keeps a failed HttpResponse, using its "[status] content" text as the message and
 * exposing status code and body.
 */
namespace Zenratec.Hdpb.Agent.Wpf.Common;

public class HdpbApiException: Exception
{
    private HttpResponse response;

    public HdpbApiException(HttpResponse response) : base(response.ToString())
    {
        this.response = response;
    }

    public int StatusCode => response.StatusCode;

    public string Content => response.Content;
}
