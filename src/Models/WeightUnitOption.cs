namespace LordaVan.Win.Models;

/// <summary>
/// One entry of the weight unit list, with its label as shown to the user.
/// </summary>
public sealed class WeightUnitOption
{
    public string Label { get; init; } = string.Empty;

    public WeightUnit Value { get; init; }
}
