using System.Windows.Media;

namespace LordaVan.Win.ViewModels;

public sealed partial class OverlayViewModel
{
    /// <summary>
    /// Frozen so the shared static brushes can be used from any thread without a copy.
    /// </summary>
    private static Brush CreateBrush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }
}
