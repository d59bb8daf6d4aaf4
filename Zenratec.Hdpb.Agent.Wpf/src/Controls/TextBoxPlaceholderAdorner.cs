using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Zenratec.Hdpb.Agent.Wpf.Controls;

/// <summary>
/// Attached Placeholder property for TextBox. The hint is drawn in the adorner layer so the Text
/// value is never changed.
/// </summary>
public static class TextBoxHelper
{
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached(
            "Placeholder",
            typeof(string),
            typeof(TextBoxHelper),
            new PropertyMetadata(null, OnPlaceholderChanged));

    public static string GetPlaceholder(DependencyObject obj)
    {
        return (string)obj.GetValue(PlaceholderProperty);
    }

    public static void SetPlaceholder(DependencyObject obj, string value)
    {
        obj.SetValue(PlaceholderProperty, value);
    }

    private static void OnPlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox textBox) return;

        // Before load there is no adorner layer, so creating the adorner is retried on Loaded.
        if (!textBox.IsLoaded)
        {
            // Removing before adding keeps repeated property changes from subscribing the handler
            // twice.
            textBox.Loaded -= TextBox_Loaded;
            textBox.Loaded += TextBox_Loaded;
        }

        textBox.TextChanged -= TextBox_TextChanged;
        textBox.TextChanged += TextBox_TextChanged;

        // Redraws with the new placeholder; returns null while the TextBox has no adorner layer.
        GetOrCreateAdorner(textBox)?.InvalidateVisual();
    }

    private static void TextBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox textBox) return;

        // One-shot: Loaded can fire again when the control is re-added to the tree.
        textBox.Loaded -= TextBox_Loaded;
        var adorner = GetOrCreateAdorner(textBox);
        // Text that is already present at load hides the placeholder straight away.
        if (adorner is not null && !string.IsNullOrEmpty(textBox.Text))
            adorner.Visibility = Visibility.Hidden;
    }

    private static void TextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox textBox) return;

        var adorner = GetOrCreateAdorner(textBox);
        if (adorner is not null)
        {
            if (string.IsNullOrEmpty(textBox.Text))
                adorner.Visibility = Visibility.Visible;
            else
                adorner.Visibility = Visibility.Hidden;
        }
    }

    private static TextBoxPlaceholderAdorner? GetOrCreateAdorner(TextBox textBox)
    {
        AdornerLayer? layer = AdornerLayer.GetAdornerLayer(textBox);
        // No layer exists until the TextBox sits under an AdornerDecorator, for example inside a
        // Window.
        if (layer is null) return null;

        // FrameworkElement.InvalidateArrange() can trigger textBox.TextChanged event.
        // GetOrCreateAdorner() may be called in the scenario above,
        // which ends up generating multiple TextBoxPlaceholderAdorners for a single TextBox.
        // Therefore, get the only adorner after getting all of them.
        var adorner = layer.GetAdorners(textBox)?.OfType<TextBoxPlaceholderAdorner>().FirstOrDefault();
        if (adorner is null)
        {
            adorner = new TextBoxPlaceholderAdorner(textBox);
            layer.Add(adorner);
        }

        return adorner;
    }
}

internal class TextBoxPlaceholderAdorner : Adorner
{
    public TextBoxPlaceholderAdorner(TextBox textBox) : base(textBox)
    {
        // Clicks pass through to the TextBox underneath.
        IsHitTestVisible = false;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var textBox = (TextBox)AdornedElement;
        var placeholder = TextBoxHelper.GetPlaceholder(textBox);
        // A null or empty placeholder draws nothing.
        if (string.IsNullOrEmpty(placeholder)) return;

        // Width and height are floored at 10 so an unmeasured or very narrow TextBox never gives a
        // zero or negative size.
        var formattedText = new FormattedText(
            placeholder,
            CultureInfo.CurrentCulture,
            textBox.FlowDirection,
            new Typeface(textBox.FontFamily, textBox.FontStyle, textBox.FontWeight, textBox.FontStretch),
            textBox.FontSize,
            SystemColors.InactiveCaptionBrush,
            VisualTreeHelper.GetDpi(textBox).PixelsPerDip
        )
        {
            MaxTextWidth = Math.Max(textBox.ActualWidth - textBox.Padding.Left - textBox.Padding.Right, 10),
            MaxTextHeight = Math.Max(textBox.ActualHeight, 10)
        };

        // By default, the location of placeholder text paint is based in
        // the offset from the top-left corner of this TextBox.
        // So define a point for TextBox padding.
        Point location = new Point(textBox.Padding.Left, textBox.Padding.Top);

        // If the typing text reaches the right boundary of the TextBox,
        // it will be scrolled left. The placeholder text will be scrolled to the beginning
        // of the textbox even if it suppose to keep hided until the present text is deleted.

        // There bug has been resolved by adjusting the placeholder text location.
        // Get the ContentHost which contain the information of the TextBox content scrolling.
        var contentHost = textBox.Template.FindName("PART_ContentHost", textBox) as FrameworkElement;
        // Templates without PART_ContentHost keep the padding-only position.
        if (contentHost is not null)
        {
            // The host offset is added to the padding. For example, padding (2,2) and host at
            // (3,1) draw the text at (5,3).
            var locationOffset = contentHost.TransformToAncestor(textBox).Transform(new Point(0, 0));
            location.X += locationOffset.X;
            location.Y += locationOffset.Y;

            // TextBox may scroll the content to show the typing text,
            // causing the placeholder to be cut off. To avoid that,
            // we adjust the placeholder size as well to keep it from being covered.
            formattedText.MaxTextWidth = Math.Max(contentHost.ActualWidth - location.X, 10);
            // The width subtracts location.X so the text stays inside the host.
            formattedText.MaxTextHeight = Math.Max(contentHost.ActualHeight, 10);
        }

        drawingContext.DrawText(formattedText, location);
    }
}
