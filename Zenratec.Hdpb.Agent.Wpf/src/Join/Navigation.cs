/*
 * Advances the wizard: the current page's data context runs its action and returns the page to
 * show next in the window's frame, or null to end the wizard.
 */
using System.Threading.Tasks;
using System.Windows.Controls;

namespace Zenratec.Hdpb.Agent.Wpf.Join;

internal class Navigation
{
    private readonly JoinWindow window;
    private readonly Frame frame;

    public Navigation(JoinWindow window)
    {
        this.window = window;
        // The frame is taken once, so the window's MainFrame must exist when this is constructed.
        this.frame = this.window.MainFrame;
    }

    public async Task NavigateToNextPageAsync()
    {
        var currentPage = (Page)frame.Content;
        var vm = (PageDataContext)currentPage.DataContext;
        var nextPage = await vm.ExecutePageActionAsync(currentPage);

        if (nextPage == null)
        {
            // Closing raises the window's Closed handler, which calls the overview page's action a
            // second time.
            window.Close();
        }
        else
        {
            frame.Navigate(nextPage);
        }
    }
}
