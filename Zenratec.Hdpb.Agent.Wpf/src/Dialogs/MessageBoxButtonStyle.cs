namespace Zenratec.Hdpb.Agent.Wpf.Dialogs;

/// <summary>
/// Represents the button displayed on the message box.
/// </summary>
/// <param name="Text">The text shown on the button.</param>
/// <param name="IsPrimary">Whether to show the button as a primary button.</param>
/// <param name="Width">The width of the button.</param>
public record MessageBoxButtonStyle(
    string Text,
    bool IsPrimary = false,
    int Width = 80);
