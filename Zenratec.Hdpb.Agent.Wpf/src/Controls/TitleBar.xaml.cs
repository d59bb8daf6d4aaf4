/*
 * Code-behind for a custom title bar that drags and closes the window hosting it. The window is
 * looked up once the control has loaded, so both handlers do nothing before then.
 */
using System.Windows;

namespace Zenratec.Hdpb.Agent.Wpf.Controls;
public partial class TitleBar
{
    private Window? window;

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register("Text", typeof(string), typeof(TitleBar), new PropertyMetadata());

    public string? Text
    {
        get => (string?)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public TitleBar()
    {
        InitializeComponent();
        Loaded += (s, e) =>
        {
            window = Window.GetWindow(this);
        };
    }

    private void Grid_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be down, so the button state is checked first.
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            window?.DragMove();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        window?.Close();
    }
}
