namespace Zenratec.Hdpb.Agent.Wpf.Dialogs;

/// <summary>
/// Represents the style of a message box.
/// </summary>
public record MessageBoxStyle
{
    /// <summary>
    /// The icon shown in the message box.
    /// </summary>
    public MessageBoxIcon Icon { get; init; }

    /// <summary>
    /// The title text shown in the message box
    /// </summary>
    public string? Title { get; init; }

    /// <summary>
    /// The message text shown in the message box
    /// </summary>
    public required string Message { get; init; }

    /// <summary>
    /// The style configuration for the first button.
    /// </summary>
    public MessageBoxButtonStyle? Button1 { get; init; }

    /// <summary>
    /// The style configuration for the second button.
    /// </summary>
    public MessageBoxButtonStyle? Button2 { get; init; }
}
