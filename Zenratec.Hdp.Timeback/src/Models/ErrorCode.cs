namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// The codes sent in <see cref="ErrorResponse.ErrorModel.Code"/>.
/// </summary>
public static partial class ErrorCode
{
    public const int MissingHdpInformation = 1;
    public const int InvalidSignature = 2;
}
