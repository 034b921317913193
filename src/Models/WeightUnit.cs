namespace LordaVan.Win.Models;

/// <summary>
/// The unit of the written and shown weight; the scale itself always sends kilograms.
/// </summary>
public enum WeightUnit
{
    Kilogram,
    Jin
}
