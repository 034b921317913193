namespace LordaVan.Win.Models;

/// <summary>
/// Every saved setting; the defaults are what a first start uses.
/// </summary>
public sealed class AppConfiguration
{
    public string InputPortName { get; set; } = string.Empty;

    public string OutputPortName { get; set; } = string.Empty;

    public int BaudRate { get; set; } = 9600;

    public OutputFormat OutputFormat { get; set; } = OutputFormat.Raw;

    public WeightUnit WeightUnit { get; set; } = WeightUnit.Kilogram;

    /// <summary>
    /// The overlay opens at a visible spot until it is first dragged.
    /// </summary>
    public double OverlayLeft { get; set; } = 100;

    public double OverlayTop { get; set; } = 100;
}
