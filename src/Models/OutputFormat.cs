namespace LordaVan.Win.Models;

/// <summary>
/// How each reading is written to the output port for the cash register program.
/// </summary>
public enum OutputFormat
{
    Raw,
    SgAscii,
    Ascii,
    Dingjian
}
