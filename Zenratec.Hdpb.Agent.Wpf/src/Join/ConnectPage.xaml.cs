using System;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;
using Zenratec.Hdpb.Agent.Wpf.Common;

namespace Zenratec.Hdpb.Agent.Wpf.Join;

public partial class ConnectPage : Page
{
    private ILogger logger = LogManager.GetLogger();

    public ConnectPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// PreviewTextInput is not raised for the space key, so the regex alone would not stop spaces.
    /// </summary>
    private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Disable the space key press, because we don't want to add spaces to server url or join key
        if (e.Key == Key.Space)
        {
            e.Handled = true;
        }
    }

    private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Each typed chunk is checked alone, not the whole field; an empty chunk fails the "+" and
        // is rejected.
        e.Handled = !GetRegex(sender).IsMatch(e.Text);
    }

    private void TextBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        try
        {
            // Pasted text is checked on its own, not merged with the current content.
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string text = (string)e.DataObject.GetData(typeof(string))!;
                if (GetRegex(sender).IsMatch(text))
                {
                    return;
                }
            }
        }
        catch(Exception ex)
        {
            logger.Warning("Failed to read pasted clipboard data.", ex);
            // Continue and cancel the pasting command
        }

        // If clipboard has no valid text, cancel the pasting command
        e.CancelCommand();
    }

    private Regex GetRegex(object sender)
    {
        if (sender is TextBox textBox && textBox.Tag is string tag)
        {
            switch (tag)
            {
                case "ServerAddress":
                    // Only allow letters (a-z A-Z), numberic values (0-9), colon(:), hyphen/dash(-), and dot/period(.)
                    return ServerAddressRegex();
                case "JoinKey":
                    // Only allow letters (a-z A-Z) and numberic values (0-9)
                    return JoinKeyRegex();
            }
        }
        // The style hooks every TextBox on the page, so a TextBox without one of these tags throws
        // on its first input.
        throw new ArgumentException($"{sender}");
    }

    /// <summary>
    /// The hyphen is last in the class so it is literal, not a range.
    /// </summary>
    [GeneratedRegex("^[a-zA-Z0-9.:-]+$")]
    private static partial Regex ServerAddressRegex();

    [GeneratedRegex("^[a-zA-Z0-9]+$")]
    private static partial Regex JoinKeyRegex();
}
