/*
 * A control that shows an image from Source, with an integer Size and a derived InnerSize. Setting
 * Size runs OnSizeChanged, which sets InnerSize to 80% of Size. InnerSize has a private setter, so
 * code in this class changes it only through that callback.
 */
namespace Zenratec.Hdpb.Agent.Wpf.Controls;

/// <summary>
/// Interaction logic for LoadingImage.xaml
/// </summary>
public partial class LoadingImage : UserControl
{
    /// <summary>
    /// SizeProperty
    /// </summary>
    public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
        nameof(Size),
        typeof(int),
        typeof(LoadingImage),
        new PropertyMetadata(defaultValue: 0, OnSizeChanged));

    /// <summary>
    /// InnerSizeProperty
    /// </summary>
    public static readonly DependencyProperty InnerSizeProperty = DependencyProperty.Register(
        nameof(InnerSize),
        typeof(double),
        typeof(LoadingImage));

    /// <summary>
    /// SourceProperty
    /// </summary>
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source),
        typeof(Uri),
        typeof(LoadingImage));

    public LoadingImage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Size
    /// </summary>
    public int Size
    {
        get => (int)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    /// <summary>
    /// InnerSize
    /// </summary>
    public double InnerSize
    {
        get => (double)GetValue(InnerSizeProperty);
        // The setter is private so outside code cannot set InnerSize through this property; it is
        // meant to follow Size.
        private set => SetValue(InnerSizeProperty, value);
    }

    /// <summary>
    /// Source, the image shown inside the rings.
    /// </summary>
    public Uri? Source
    {
        get => (Uri?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    /// <summary>
    /// For example, Size 50 gives InnerSize 40.0. The callback runs only when Size actually
    /// changes, so while Size stays at its default of 0, InnerSize keeps its own default of 0.0.
    /// </summary>
    private static void OnSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((LoadingImage)d).InnerSize = (int)e.NewValue * 0.8;
    }
}
