/*
 * Renders a message into a TextBlock and turns its first <link>…</link> span into a hyperlink. A
 * click reads a numeric ID from the start of the message and runs the action that
 * HyperlinkNavigationActions maps to it: the management web page, the logs window or the join
 * window.
 */
using System.Windows.Controls;
using System.Windows.Documents;
using Zenratec.Hdpb.Agent.Wpf.Common;
using Zenratec.Hdpb.Agent.Wpf.Log;

namespace Zenratec.Hdpb.Agent.Wpf.Controls;
internal class HyperlinkTextRenderer
{
    private TextBlock textBlock;

    public HyperlinkTextRenderer(TextBlock textBlock)
    {
        this.textBlock = textBlock;
    }

    // Convert the plain text with "<link>" tag to a TextBlock with Hyperlink.
    public void Render(string text)
    {
        // Characters 1 to 3 hold the ID, and the slice below skips the first five characters. If
        // those three are "002", a click parses 2 and opens the logs window.
        int startIndex = text.IndexOf("<link>");
        int endIndex = text.IndexOf("</link>");
        // A missing opening tag, or a closing tag that is missing or comes before it, leaves the
        // whole text plain.
        if (startIndex < 0 || startIndex >= endIndex)
        {
            textBlock.Inlines.Add(text);
            return;
        }

        textBlock.Inlines.Add(text[5..startIndex]);

        var run = new Run(text[(startIndex + 6)..endIndex]);
        var hyperlink = new Hyperlink(run) { NavigateUri = new Uri("about:blank") };
        hyperlink.RequestNavigate += (s, e) =>
        {
            // Find and execute the corresponding action for the hyperlink click.
            int id = int.Parse(text.Substring(1, 3));
            var action = HyperlinkNavigationActions.GetAction(id);
            action.Invoke();

            e.Handled = true;
        };
        textBlock.Inlines.Add(hyperlink);

        textBlock.Inlines.Add(text[(endIndex + 7)..]);
    }
}


internal static class HyperlinkNavigationActions
{
    public static Action GetAction(int id)
    {
        // Other IDs throw ArgumentException, which is raised from the click handler rather than
        // while rendering.
        return id switch
        {
            1 => HdpUtils.OpenManagementServerWebPage,
            2 => OpenLogsWindow,
            3 => OpenJoinWindow,
            _ => throw new ArgumentException("The hyperlink text does not contain a valid ID.")
        };
    }

    private static async void OpenLogsWindow()
    {
        var window = App.GetService<LogsWindow>();
        await window.LoadDataAsync();
        WpfUtils.ShowWindow(window, true);
    }

    private static void OpenJoinWindow()
    {
        App.GetService<TrayIcon>().Hide();
        Common.WpfUtils.ShowWindow<Join.JoinWindow>(false);
    }
}
