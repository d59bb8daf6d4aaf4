namespace Zenratec.Hdpb.Agent.Wpf.Dialogs;

/// <summary>
/// The button of <see cref="MessageBoxWindow"/> that closed it; None for the close button.
/// </summary>
public enum MessageBoxResult
{
    None,
    Button1,
    Button2,
}
