using System.Windows;
using System.Windows.Controls;

namespace Zenratec.Hdpb.Agent.Wpf.Join;

/// <summary>
/// Represents a container control for a page layout.
/// </summary>
public class PageLayout : ContentControl
{
    /// <summary>
    /// Identifies the Title dependency property.
    /// </summary>
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(PageLayout));

    /// <summary>
    /// Identifies the Description dependency property.
    /// </summary>
    public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(nameof(Description), typeof(string), typeof(PageLayout));

    /// <summary>
    /// Gets or sets the title of the PageLayout.
    /// </summary>
    public string Title
    {
        // Bindings and XAML set the value through the dependency property rather than this
        // wrapper, so logic added here would be skipped. With no metadata registered, the default
        // is null.
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>
    /// Gets or sets the description of the PageLayout.
    /// </summary>
    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }
}
