using System.Windows.Controls;

namespace Zenratec.Hdpb.Agent.Wpf.Join;

/// <summary>
/// Represents the data context for a page.
/// </summary>
public abstract class PageDataContext : BaseViewModel
{
    protected JoinViewModel vm;

    protected PageDataContext(JoinViewModel vm)
    {
        this.vm = vm;

        // This runs before the derived constructor body, so overrides can rely on vm and field
        // initializers but not on anything set in that body.
        UpdateWindow();
    }

    /// <summary>
    /// Executes an action on a page asynchronously.
    /// </summary>
    /// <param name="page">The page to execute the action on.</param>
    /// <returns>The original page object passed as the parameter.</returns>
    public abstract Task<Page> ExecutePageActionAsync(Page page);

    /// <summary>
    /// Updates the properties relevant to the current window view model.
    /// </summary>
    protected abstract void UpdateWindow();
}
