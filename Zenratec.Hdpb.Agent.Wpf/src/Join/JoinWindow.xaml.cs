/*
 * Hosts the join wizard in a single frame. Construction hands the XAML-created JoinViewModel a
 * Navigation bound to this window, loading shows the connect page, and closing either finishes
 * from the overview page or shuts the application down.
 */
using System.Windows;
using System.Windows.Controls;

namespace Zenratec.Hdpb.Agent.Wpf.Join;

public partial class JoinWindow : Window
{
    public JoinWindow()
    {
        InitializeComponent();

        // DataContext is already set by InitializeComponent, and Navigation reads MainFrame, so
        // both need the call above to run first.
        var vm = (JoinViewModel)DataContext;
        vm.Navigation = new(this);
        Loaded += Window_Loaded;
        Closed += Window_Closed;
    }

    private void Window_Loaded(object sender, System.EventArgs e)
    {
        var vm = (JoinViewModel)DataContext;
        var page = new ConnectPage {
            DataContext = new ConnectViewModel(vm)
        };
        MainFrame.Navigate(page);
    }

    private async void Window_Closed(object sender, System.EventArgs e)
    {
        // If the window closes anywhere but the overview page, the wizard was left unfinished, so
        // the application exits.
        if (MainFrame.Content is OverviewPage overviewPage)
        {
            var context = (OverviewViewModel)overviewPage.DataContext;
            await context.ExecutePageActionAsync(overviewPage);
        }
        else
        {
            Application.Current.Shutdown();
        }
    }
}
