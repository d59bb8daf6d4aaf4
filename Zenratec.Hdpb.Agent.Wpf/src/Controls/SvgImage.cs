using SharpVectors.Converters;

namespace Zenratec.Hdpb.Agent.Wpf.Controls;

/// <summary>
/// Custom control.
/// </summary>
public class SvgImage : SvgViewbox
{
    /// <summary>
    /// Initializes a new instance and sets the application name.
    /// </summary>
    public SvgImage()
    {
        // Every SvgImage gets this name without setting it in XAML.
        AppName = "HDP for Business Agent";
    }
}
