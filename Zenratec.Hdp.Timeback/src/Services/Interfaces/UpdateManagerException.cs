namespace Zenratec.Hdp.Timeback.Services.Interfaces;

/// <summary>
/// Carries an UpdateManagerError that the controller maps to a response.
/// </summary>
public class UpdateManagerException(UpdateManagerError error, string message) : Exception(message)
{
    public UpdateManagerError Error { get; } = error;
}
