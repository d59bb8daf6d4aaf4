/*
 * Provides attached properties for TextBlock. When HyperlinkText is set to a non-empty string, the
 * block's inlines are replaced with the output of HyperlinkTextRenderer.
 * ShowToolTipOnlyWhenTrimmed hooks ToolTipOpening and cancels the tooltip unless the text needs
 * more room than the block has. Trimming is judged by measuring the text again with FormattedText,
 * using the block's font, DPI, padding and wrapping.
 */
using System.Windows.Media;

namespace Zenratec.Hdpb.Agent.Wpf.Controls;

public class TextBlockHelper
{
    public static readonly DependencyProperty HyperlinkTextProperty = DependencyProperty.RegisterAttached(
        name: "HyperlinkText",
        propertyType: typeof(string),
        ownerType: typeof(TextBlockHelper),
        defaultMetadata: new PropertyMetadata(defaultValue: default, OnHyperlinkTextChanged));

    public static string GetHyperlinkText(DependencyObject obj)
    {
        return (string)obj.GetValue(HyperlinkTextProperty);
    }

    public static void SetHyperlinkText(DependencyObject obj, string value)
    {
        obj.SetValue(HyperlinkTextProperty, value);
    }

    private static void OnHyperlinkTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Null or empty text leaves the existing inlines as they are; they are not cleared.
        if (e.NewValue is string text && !string.IsNullOrEmpty(text))
        {
            // This cast throws if the property is attached to anything other than a TextBlock,
            // whereas the tooltip callback simply ignores other types.
            var textBlock = (TextBlock)d;
            textBlock.Inlines.Clear();
            var renderer = new HyperlinkTextRenderer(textBlock);
            renderer.Render(text);
        }
    }

    public static readonly DependencyProperty ShowToolTipOnlyWhenTrimmedProperty =
        DependencyProperty.RegisterAttached(
            "ShowToolTipOnlyWhenTrimmed",
            typeof(bool),
            typeof(TextBlockHelper),
            new PropertyMetadata(defaultValue: false, OnShowToolTipOnlyWhenTrimmedChanged));

    public static bool GetShowToolTipOnlyWhenTrimmed(DependencyObject obj)
    {
        return (bool)obj.GetValue(ShowToolTipOnlyWhenTrimmedProperty);
    }

    public static void SetShowToolTipOnlyWhenTrimmed(DependencyObject obj, bool value)
    {
        obj.SetValue(ShowToolTipOnlyWhenTrimmedProperty, value);
    }

    private static void OnShowToolTipOnlyWhenTrimmedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock textBlock)
        {
            return;
        }

        // Removing the handler before adding it keeps at most one subscription, and a value of
        // false leaves the handler detached.
        textBlock.ToolTipOpening -= TextBlock_ToolTipOpening;

        if ((bool)e.NewValue)
        {
            textBlock.ToolTipOpening += TextBlock_ToolTipOpening;
        }
    }

    private static void TextBlock_ToolTipOpening(object sender, ToolTipEventArgs e)
    {
        if (!IsTextTrimmed((TextBlock)sender))
        {
            // Marking the event handled stops the tooltip from opening.
            e.Handled = true;
        }
    }

    private static bool IsTextTrimmed(TextBlock textBlock)
    {
        var availableWidth = textBlock.ActualWidth - textBlock.Padding.Left - textBlock.Padding.Right;
        var availableHeight = textBlock.ActualHeight - textBlock.Padding.Top - textBlock.Padding.Bottom;

        // Empty text, or a block with no width left after padding (for example, ActualWidth 0
        // before layout), counts as not trimmed.
        if (string.IsNullOrEmpty(textBlock.Text) || availableWidth <= 0)
        {
            return false;
        }

        var formattedText = new FormattedText(
            textBlock.Text,
            System.Globalization.CultureInfo.CurrentCulture,
            textBlock.FlowDirection,
            new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch),
            textBlock.FontSize,
            textBlock.Foreground,
            VisualTreeHelper.GetDpi(textBlock).PixelsPerDip)
        {
            Trimming = TextTrimming.None,
        };

        // A LineHeight of NaN means automatic, so only an explicit value is copied to match the
        // block's line spacing.
        if (!double.IsNaN(textBlock.LineHeight))
        {
            formattedText.LineHeight = textBlock.LineHeight;
        }

        if (textBlock.TextWrapping == TextWrapping.NoWrap)
        {
            // For a single line, the full width including trailing spaces is compared. The 1-pixel
            // slack absorbs rounding: text 120.4 wide in 120 of space is not counted as trimmed.
            return formattedText.WidthIncludingTrailingWhitespace > availableWidth + 1;
        }
        else
        {
            // For wrapping text, the width is constrained so lines break as they do in the block,
            // and the text is trimmed if its total height exceeds the padded height by more than
            // 1.
            formattedText.MaxTextWidth = availableWidth;
            return formattedText.Height > availableHeight + 1;
        }
    }
}
