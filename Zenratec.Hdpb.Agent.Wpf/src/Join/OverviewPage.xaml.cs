/*
 * Code-behind for the wizard's summary page; it only loads the XAML.
 */
using System.Windows.Controls;

namespace Zenratec.Hdpb.Agent.Wpf.Join;

public partial class OverviewPage : Page
{
	public OverviewPage()
	{
        InitializeComponent();
    }
}
