namespace Zenratec.Hdpb.Agent.Wpf.Dialogs;

/// <summary>
/// The icon shown in <see cref="MessageBoxWindow"/>; None shows no icon.
/// </summary>
public enum MessageBoxIcon
{
    None,
    Error,
}
