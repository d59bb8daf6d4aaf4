namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// Folders added to the diagnostic report; without any, the UI log folders of every user are added.
/// </summary>
public class DebugReportRequest
{
    public string[]? AdditionalLogFolders { get; set; }
}
