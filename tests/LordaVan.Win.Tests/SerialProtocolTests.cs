/*
 * Checks that malformed scale lines are rejected, and that the Dingjian frame built by BuildOutput
 * shows sign, zero, tare and overload.
 */
using LordaVan.Win.Models;
using LordaVan.Win.Services;

namespace LordaVan.Win.Tests;

public sealed class SerialProtocolTests
{
    [Fact]
    public void RejectsMalformedLines()
    {
        // The lines rejected in turn have too few fields, a bad header, no comma separators, a
        // stable flag of 2, and one field too many.
        Assert.False(SerialProtocol.TryParseMeasurement("ST 1,1", out _));
        Assert.False(SerialProtocol.TryParseMeasurement("S1 1.250,1,0", out _));
        Assert.False(SerialProtocol.TryParseMeasurement("ST 1.250 1 0", out _));
        Assert.False(SerialProtocol.TryParseMeasurement("ST 1.250,2,0", out _));
        Assert.False(SerialProtocol.TryParseMeasurement("ST 1.250,1,0,1", out _));
    }

    [Fact]
    public void DingjianFrameShowsSignZeroTareAndOverload()
    {
        // A weight of -0.5 gives the sign '-' and 00.500; 0 sets the zero flag 0x10; overload with
        // tare at zero gives F and 0x10 + 0x20 + 0x40 = 0x70.
        Assert.Equal("\u0001\u0002U-00.500kgl\u0003\u0004\u0000", Dingjian(-0.5, stable: false, overload: false, tareMode: false));
        Assert.Equal("\u0001\u0002U 00.000kgd\u0003\u0004\u0010", Dingjian(0, stable: false, overload: false, tareMode: false));
        Assert.Equal("\u0001\u0002F 00.000kgw\u0003\u0004\u0070", Dingjian(0, stable: true, overload: true, tareMode: true));
    }

    private static string Dingjian(double weight, bool stable, bool overload, bool tareMode) =>
        SerialProtocol.BuildOutput(OutputFormat.Dingjian, WeightUnit.Kilogram, string.Empty, new MeasurementFrame { Weight = weight, Stable = stable, Overload = overload }, tareMode);
}
