using System.ComponentModel;

namespace Zenratec.Hdpb.Agent.Wpf.Common;

public static class WpfUtils
{
    /// <summary>
    /// Returns whether the code runs inside the XAML designer rather than the app.
    /// </summary>
    public static bool IsInDesignMode()
    {
        return DesignerProperties.GetIsInDesignMode(new DependencyObject());
    }

    /// <summary>
    /// Shows the window of type <typeparamref name="T"/> registered in the app's services.
    /// </summary>
    public static void ShowWindow<T>(bool activate) where T : Window
    {
        RunOnUIThread(() => ShowWindow(App.GetService<T>(), activate));
    }

    /// <summary>
    /// Shows the window, restores it when minimized, and brings it to the front when
    /// <paramref name="activate"/> is set.
    /// </summary>
    public static void ShowWindow(Window window, bool activate)
    {
        RunOnUIThread(() =>
        {
            window.Show();
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            if (activate)
            {
                window.Activate();
            }
        });
    }

    /// <summary>
    /// Runs the action on the UI thread and waits for it to finish.
    /// </summary>
    public static void RunOnUIThread(Action action)
    {
        var dispatcher = Application.Current.Dispatcher;
        if (dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.Invoke(action);
        }
    }
}
