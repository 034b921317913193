namespace LordaVan.Win.Models;

/// <summary>
/// One parsed scale line; Weight stays in kilograms as the scale sent it.
/// </summary>
public sealed class MeasurementFrame
{
    public double Weight { get; init; }

    public bool Stable { get; init; }

    public bool Overload { get; init; }
}
