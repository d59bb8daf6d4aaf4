/*
 * Wraps one ErrorModel, which is created by default and starts with Code 0.
 */
namespace Zenratec.Hdp.Timeback.Models;

public class ErrorResponse
{
    public ErrorModel Error { get; set; } = new();

    public class ErrorModel
    {
        public int Code { get; set; }
        public string? Message { get; set; }
    }
}
