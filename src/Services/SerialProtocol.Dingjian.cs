using System.Globalization;
using System.Text;
using LordaVan.Win.Models;

namespace LordaVan.Win.Services;

public static partial class SerialProtocol
{
    /// <summary>
    /// Writes the frame a 顶尖 scale sends on its own: SOH STX, status, sign, weight, "kg", an XOR
    /// checksum of all before it, ETX EOT and a status byte; it has no line ending.
    /// </summary>
    private static string BuildDingjianOutput(double converted, MeasurementFrame frame, bool tareMode)
    {
        var weightText = Math.Abs(converted).ToString("00.000", CultureInfo.InvariantCulture);
        var builder = new StringBuilder("\u0001\u0002");
        builder.Append(frame.Overload ? 'F' : frame.Stable ? 'S' : 'U');
        builder.Append(converted < 0 ? '-' : ' ');
        builder.Append(weightText);
        builder.Append("kg");

        var checksum = 0;
        foreach (var character in builder.ToString())
        {
            checksum ^= character;
        }

        builder.Append((char)checksum);
        builder.Append("\u0003\u0004");
        // The status byte's flags are added, so zero, tare and overload can show together.
        var status = (weightText == "00.000" ? 0x10 : 0) + (tareMode ? 0x20 : 0) + (frame.Overload ? 0x40 : 0);
        builder.Append((char)status);
        return builder.ToString();
    }
}
