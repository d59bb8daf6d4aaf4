// Stand-in for SharpVectors' SvgViewbox (SharpVectors.Converters), which no package registry here
// serves. It is compiled into the tray app (HDP for Business Agent) so that Controls/SvgImage.cs builds: a
// plain Viewbox that holds the SVG Source and AppName that the app sets, and renders no SVG.
using System.Windows;
using System.Windows.Controls;

namespace SharpVectors.Converters;

public class SvgViewbox : Viewbox
{
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source), typeof(Uri), typeof(SvgViewbox));

    /// <summary>
    /// The URI of the SVG file to show.
    /// </summary>
    public Uri? Source
    {
        get => (Uri?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    /// <summary>
    /// The name of the application that shows the SVG.
    /// </summary>
    public string? AppName { get; set; }
}
