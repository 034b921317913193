namespace LordaVan.Win.Models;

/// <summary>
/// One entry of the output format list, with its label as shown to the user.
/// </summary>
public sealed class OutputFormatOption
{
    public string Label { get; init; } = string.Empty;

    public OutputFormat Value { get; init; }
}
