/*
 * Drives the real bridge end to end over two socat cables: the test writes scale lines into one,
 * reads the register output from the other by exact byte count, and checks what the
 * MeasurementReceived and StatusChanged events report. Since xUnit builds a new instance per test,
 * each test gets fresh cables and a fresh bridge from the constructor, released again in Dispose.
 */
using System.Collections.Concurrent;
using LordaVan.Win.Models;
using LordaVan.Win.Services;

namespace LordaVan.Win.Tests;

/// <summary>
/// Runs the real bridge between two socat cables: one to the scale, one to the cash register.
/// </summary>
public sealed class SerialBridgeServiceTests : IDisposable
{
    private readonly VirtualSerialPair scale = new();
    private readonly VirtualSerialPair register = new();
    private readonly SerialBridgeService bridge = new();
    /// <summary>
    /// The queues are concurrent because the events may fire on the bridge's reading thread while
    /// the test reads them.
    /// </summary>
    private readonly ConcurrentQueue<MeasurementFrame> frames = new();
    private readonly ConcurrentQueue<string> statuses = new();

    public SerialBridgeServiceTests()
    {
        bridge.MeasurementReceived += (_, frame) => frames.Enqueue(frame);
        bridge.StatusChanged += (_, status) => statuses.Enqueue(status);
    }

    /// <summary>
    /// The bridge is disposed first so it lets go of its ports before the socat processes behind
    /// them are killed.
    /// </summary>
    public void Dispose()
    {
        bridge.Dispose();
        scale.Dispose();
        register.Dispose();
    }

    [Fact]
    public void ForwardsReadingsInSgAsciiAndFollowsTheUnit()
    {
        Start(OutputFormat.SgAscii);

        // Each reply is 13 bytes, so reading 26 takes both: the stable reading is marked sg and
        // the unstable one wg.
        scale.TestEnd.Write("ST 1.250,1,0\r\nUS 2.5,0,0\r\n");
        Assert.Equal("sg001.250kg\r\nwg002.500kg\r\n", register.Read(26));
        Assert.Collection(
            frames,
            frame => Assert.Equal((1.25, true, false), (frame.Weight, frame.Stable, frame.Overload)),
            frame => Assert.Equal((2.5, false, false), (frame.Weight, frame.Stable, frame.Overload)));

        // In jin the same 1.250 kg reading is written as 002.500, twice the kilogram value.
        bridge.UpdateWeightUnit(WeightUnit.Jin);
        scale.TestEnd.Write("ST 1.250,1,0\r\n");
        Assert.Equal("sg002.500kg\r\n", register.Read(13));
    }

    [Fact]
    public void RawPassesBytesAsReceivedUntilTheFormatChanges()
    {
        Start(OutputFormat.Raw);

        scale.TestEnd.Write("hello\r\nST 1.250,1,0\n");
        Assert.Equal("hello\r\nST 1.250,1,0\n", register.Read(20));

        // A CR at the end of a read waits for the next byte, so a CRLF split in two is one line.
        scale.TestEnd.Write("ST 1.250,1,0\r");
        // The pause gives an early forward time to show up; no byte may arrive before the LF.
        Thread.Sleep(300);
        Assert.Equal(0, register.TestEnd.BytesToRead);
        scale.TestEnd.Write("\n");
        Assert.Equal("ST 1.250,1,0\r\n", register.Read(14));

        // In Ascii the unparsable hello line is dropped and only the weight plus CRLF is written,
        // 7 bytes.
        bridge.UpdateOutputFormat(OutputFormat.Ascii);
        scale.TestEnd.Write("hello\r\nST 1.250,1,0\r\n");
        Assert.Equal("1.250\r\n", register.Read(7));
        Thread.Sleep(200);
        Assert.Equal(0, register.TestEnd.BytesToRead);
    }

    [Fact]
    public void ZeroAndTareGoToTheScaleAndMarkTheDingjianFrame()
    {
        Start(OutputFormat.Dingjian);

        bridge.SendTare();
        Assert.Equal("AT+TARE\r", scale.Read(8));
        scale.TestEnd.Write("ST 1.250,1,0\r\n");
        // The 16 bytes are SOH STX, status, sign, six weight characters, kg, checksum, ETX EOT,
        // and a status byte of 0x20 because tare is on.
        Assert.Equal("\u0001\u0002S 01.250kgd\u0003\u0004\u0020", register.Read(16));

        // Zeroing clears tare mode, so the same reading now ends in a status byte of 0x00.
        bridge.SendZero();
        Assert.Equal("AT+ZERO\r", scale.Read(8));
        scale.TestEnd.Write("ST 1.250,1,0\r\n");
        Assert.Equal("\u0001\u0002S 01.250kgd\u0003\u0004\u0000", register.Read(16));
    }

    [Fact]
    public void FailedStartLeavesThePortsFreeForTheNextStart()
    {
        // Before any start, nothing is sent to the scale; only a status message reports it.
        bridge.SendZero();
        Assert.Equal("未运行，无法发送 ZERO", statuses.Last());

        var missing = Path.Combine(Path.GetTempPath(), "lordavan-missing-port");
        // A nonexistent output path makes Start throw and IsRunning stays false; the next start
        // works only if the input port was released.
        Assert.ThrowsAny<Exception>(() => bridge.Start(new AppConfiguration { InputPortName = scale.BridgeEnd, OutputPortName = missing }));
        Assert.False(bridge.IsRunning);

        Start(OutputFormat.Ascii);
        Assert.True(bridge.IsRunning);
        bridge.Stop();
        Start(OutputFormat.Ascii);
        scale.TestEnd.Write("ST 1.250,1,0\r\n");
        Assert.Equal("1.250\r\n", register.Read(7));
    }

    private void Start(OutputFormat format) => bridge.Start(new AppConfiguration
    {
        InputPortName = scale.BridgeEnd,
        OutputPortName = register.BridgeEnd,
        OutputFormat = format
    });
}
