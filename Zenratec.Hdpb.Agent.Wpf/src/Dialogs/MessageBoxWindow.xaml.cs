using Zenratec.Hdpb.Agent.Wpf.Common;

namespace Zenratec.Hdpb.Agent.Wpf.Dialogs;

/// <summary>
/// Interaction logic for MessageBoxWindow.xaml
/// </summary>
public partial class MessageBoxWindow : Window
{
    /// <summary>
    /// Displays a custom message box and returns the clicked button.
    /// </summary>
    /// <param name="style">The styling configuration for the message box.</param>
    /// <returns>The result indicating which button was clicked.</returns>
    public static MessageBoxResult Show(MessageBoxStyle style)
    {
        var window = new MessageBoxWindow
        {
            Icon = style.Icon
        };
        window.TitleTextBlock.Text = style.Title;
        window.MessageTextBlock.Text = style.Message;

        // A null button style leaves that button's Content null, and the style trigger in the XAML
        // then collapses the button.
        SetButtonStyle(window.Button1, style.Button1);
        SetButtonStyle(window.Button2, style.Button2);

        WpfUtils.RunOnUIThread(() =>
        {
            // ShowDialog blocks until the window closes, so Result is read only after the dialog
            // is gone.
            window.ShowDialog();
            window.Activate();
        });
        // If the window closes without Button_Click running, Result keeps its default value.
        return window.Result;
    }

    private static void SetButtonStyle(Button button, MessageBoxButtonStyle? style)
    {
        if (style is null)
        {
            return;
        }

        button.Content = style.Text;
        button.Tag = style.IsPrimary ? "Primary" : "";
        button.Width = style.Width;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MessageBoxWindow"/> class.
    /// </summary>
    public MessageBoxWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Icon
    /// </summary>
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon),
        typeof(MessageBoxIcon),
        typeof(MessageBoxWindow));

    /// <summary>
    /// Icon
    /// </summary>
    public MessageBoxIcon Icon
    {
        get => (MessageBoxIcon)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    /// <summary>
    /// Result
    /// </summary>
    public MessageBoxResult Result { get; set; }

    /// <summary>
    /// The header close button is neither Button1 nor Button2, so clicking it gives None.
    /// </summary>
    private void Button_Click(object sender, RoutedEventArgs e)
    {
        var button = sender as Button;
        if (button == Button1)
        {
            Result = MessageBoxResult.Button1;
        }
        else if (button == Button2)
        {
            Result = MessageBoxResult.Button2;
        }
        else
        {
            Result = MessageBoxResult.None;
        }

        Close();
    }
}
