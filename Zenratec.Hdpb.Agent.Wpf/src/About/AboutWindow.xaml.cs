using Zenratec.Hdpb.Agent.Wpf.Common;

namespace Zenratec.Hdpb.Agent.Wpf.About;

/// <summary>
/// Shows the app's version and build date.
/// </summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionTextBlock.Text = AppUtils.GetAppVersion().ToString();
    }
}
