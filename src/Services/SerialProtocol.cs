/*
 * Parses measurement lines made of two letters, a weight, a stable flag and an overload flag, and
 * renders a parsed frame in one of the output formats. When WeightUnit.Jin is selected the weight
 * is doubled before formatting. The bridge calls NormalizeLine before TryParseMeasurement, and
 * calls BuildOutput only for frames that parsed.
 */
using System.Globalization;
using System.Text;
using LordaVan.Win.Models;

namespace LordaVan.Win.Services;

public static partial class SerialProtocol
{
    /// <summary>
    /// Accepts two leading letters, optional whitespace, a weight parsed with the invariant
    /// culture, then two comma-separated single digits, each 0 or 1. For example, ST 1.234,1,0
    /// gives weight 1.234, stable and not overloaded. A third field makes the overload token longer
    /// than one character, so the line is rejected.
    /// </summary>
    public static bool TryParseMeasurement(string? line, out MeasurementFrame? frame)
    {
        frame = null;
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        var text = line.Trim();
        // Seven characters is the shortest accepted form, such as AB1,0,0.
        if (text.Length < 7)
        {
            return false;
        }

        if (!char.IsLetter(text[0]) || !char.IsLetter(text[1]))
        {
            return false;
        }

        var payloadStart = 2;
        while (payloadStart < text.Length && char.IsWhiteSpace(text[payloadStart]))
        {
            payloadStart++;
        }

        var firstComma = text.IndexOf(',', payloadStart);
        if (firstComma < 0)
        {
            return false;
        }

        if (!double.TryParse(text[payloadStart..firstComma].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var weight))
        {
            return false;
        }

        var tail = text[(firstComma + 1)..].Trim();
        var secondComma = tail.IndexOf(',');
        if (secondComma < 0)
        {
            return false;
        }

        var stableToken = tail[..secondComma].Trim();
        var overloadToken = tail[(secondComma + 1)..].Trim();
        if (stableToken.Length != 1 || overloadToken.Length != 1)
        {
            return false;
        }

        if ((stableToken[0] != '0' && stableToken[0] != '1') ||
            (overloadToken[0] != '0' && overloadToken[0] != '1'))
        {
            return false;
        }

        frame = new MeasurementFrame
        {
            Weight = weight,
            Stable = stableToken[0] == '1',
            Overload = overloadToken[0] == '1'
        };
        return true;
    }

    public static string BuildOutput(
        OutputFormat format,
        WeightUnit weightUnit,
        string originalLine,
        MeasurementFrame frame,
        bool tareMode)
    {
        // With Jin selected, a weight of 1.5 becomes 3.0. SgAscii then gives sg003.000kg, or w in
        // place of s unless the frame is stable and not overloaded, and Ascii gives 3.000. Both
        // end in CR LF.
        var converted = ConvertWeight(frame.Weight, weightUnit);
        return format switch
        {
            OutputFormat.Raw => EnsureLineEnding(originalLine),
            OutputFormat.SgAscii => string.Create(CultureInfo.InvariantCulture, $"{(frame.Stable && !frame.Overload ? 's' : 'w')}g{converted:000.000}kg\r\n"),
            OutputFormat.Ascii => string.Create(CultureInfo.InvariantCulture, $"{converted:0.000}\r\n"),
            OutputFormat.Dingjian => BuildDingjianOutput(converted, frame, tareMode),
            _ => EnsureLineEnding(originalLine)
        };
    }

    public static ReadOnlyMemory<byte> Encode(string text) => Encoding.ASCII.GetBytes(text);

    public static string NormalizeLine(byte[] buffer, int length) =>
        Encoding.ASCII.GetString(buffer, 0, length).TrimEnd('\r', '\n');

    /// <summary>
    /// Text ending in CR or LF is returned unchanged; otherwise CR LF is appended.
    /// </summary>
    private static string EnsureLineEnding(string originalLine)
    {
        if (originalLine.EndsWith("\r", StringComparison.Ordinal) || originalLine.EndsWith("\n", StringComparison.Ordinal))
        {
            return originalLine;
        }

        return originalLine + "\r\n";
    }

    private static double ConvertWeight(double weight, WeightUnit weightUnit) =>
        weightUnit == WeightUnit.Jin ? weight * 2.0 : weight;
}
