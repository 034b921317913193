using System.Diagnostics;
using System.IO.Ports;
using System.Text;

namespace LordaVan.Win.Tests;

/// <summary>
/// A virtual serial cable made by socat: the bridge opens BridgeEnd by its link path, and the test
/// plays the scale or the cash register on the other end.
/// </summary>
public sealed class VirtualSerialPair : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("lordavan-").FullName;
    private readonly Process socat;

    public VirtualSerialPair()
    {
        BridgeEnd = Path.Combine(folder, "bridge");
        var testEnd = Path.Combine(folder, "test");
        socat = Process.Start("socat", $"pty,raw,echo=0,link={BridgeEnd} pty,raw,echo=0,link={testEnd}");
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!(File.Exists(BridgeEnd) && File.Exists(testEnd)) && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(20);
        }

        TestEnd = new SerialPort(testEnd, 9600) { ReadTimeout = 3000 };
        TestEnd.Open();
    }

    public string BridgeEnd { get; }

    public SerialPort TestEnd { get; }

    /// <summary>
    /// Reads exactly as many bytes as the expected text holds, so a missing or extra byte shows.
    /// </summary>
    public string Read(int length)
    {
        var buffer = new byte[length];
        var read = 0;
        while (read < length)
        {
            read += TestEnd.Read(buffer, read, length - read);
        }

        return Encoding.ASCII.GetString(buffer);
    }

    public void Dispose()
    {
        TestEnd.Dispose();
        socat.Kill();
        socat.WaitForExit();
        Directory.Delete(folder, recursive: true);
    }
}
