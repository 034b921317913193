/*
 * Relays serial data from an input port to an output port and can rewrite each measurement line on
 * the way. Start opens both ports and runs ReadLoop on a pool thread. ReadLoop gathers bytes and
 * splits them into CR/LF-terminated frames for ProcessLine, which parses each one, raises
 * MeasurementReceived and writes raw or reformatted text to the output port. Zero and tare
 * commands go the other way, to the input port, under the same lock as output writes. Stop cancels
 * the loop and disposes the ports, and Dispose makes later Start calls throw.
 */
using System.IO.Ports;
using LordaVan.Win.Models;

namespace LordaVan.Win.Services;

public sealed class SerialBridgeService : IDisposable
{
    private readonly object syncRoot = new();
    private SerialPort? inputPort;
    private SerialPort? outputPort;
    private CancellationTokenSource? cancellationTokenSource;
    private Task? readLoopTask;
    private OutputFormat outputFormat = OutputFormat.Raw;
    private WeightUnit weightUnit = WeightUnit.Kilogram;
    /// <summary>
    /// Upper bound on bytes held without a line terminator; past it, the oldest block is flushed as
    /// a line.
    /// </summary>
    private const int MaxBufferedBytes = 4096;
    private bool tareMode;
    private bool disposed;

    public event EventHandler<MeasurementFrame>? MeasurementReceived;

    public event EventHandler<string>? StatusChanged;

    public bool IsRunning { get; private set; }

    public void Start(AppConfiguration configuration)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (IsRunning)
        {
            throw new InvalidOperationException("串口桥接已在运行");
        }

        inputPort = CreatePort(configuration.InputPortName, configuration.BaudRate, canRead: true);
        outputPort = CreatePort(configuration.OutputPortName, configuration.BaudRate, canRead: false);
        outputFormat = configuration.OutputFormat;
        weightUnit = configuration.WeightUnit;
        tareMode = false;

        try
        {
            inputPort.Open();
            outputPort.Open();
        }
        catch
        {
            // If either Open fails, both ports are closed and cleared and the exception is
            // rethrown, so IsRunning stays false and Start can be retried.
            DisposePorts();
            throw;
        }

        cancellationTokenSource = new CancellationTokenSource();
        readLoopTask = Task.Run(() => ReadLoop(cancellationTokenSource.Token));
        IsRunning = true;
        RaiseStatus($"已连接输入 {configuration.InputPortName}，输出 {configuration.OutputPortName}，波特率 {configuration.BaudRate}");
    }

    public void Stop()
    {
        if (!IsRunning)
        {
            return;
        }

        cancellationTokenSource?.Cancel();
        try
        {
            // Cancellation is only seen between reads, and the 250 ms read timeout keeps a blocked
            // Read short enough for this wait. A wait exception is ignored so the ports are still
            // disposed.
            readLoopTask?.Wait(TimeSpan.FromSeconds(1));
        }
        catch
        {
        }

        DisposePorts();
        cancellationTokenSource?.Dispose();
        cancellationTokenSource = null;
        readLoopTask = null;
        IsRunning = false;
        RaiseStatus("串口桥接已停止");
    }

    public void UpdateOutputFormat(OutputFormat format)
    {
        outputFormat = format;
        RaiseStatus($"输出格式已切换为 {format switch { OutputFormat.Raw => "原生", OutputFormat.SgAscii => "SG+ASCII", OutputFormat.Ascii => "ASCII", _ => "顶尖" }}");
    }

    public void UpdateWeightUnit(WeightUnit unit)
    {
        weightUnit = unit;
        RaiseStatus($"输出单位已切换为 {(unit == WeightUnit.Jin ? "斤" : "公斤")}");
    }

    public void SendZero()
    {
        if (SendControl("AT+ZERO\r", "ZERO"))
        {
            tareMode = false;
        }
    }

    public void SendTare()
    {
        if (SendControl("AT+TARE\r", "TARE"))
        {
            tareMode = true;
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        Stop();
        disposed = true;
    }

    /// <summary>
    /// The input port uses a 250 ms read timeout so ReadLoop wakes regularly to check for
    /// cancellation. The output port is never read, so it has no read timeout. Both ports write
    /// with a 500 ms timeout.
    /// </summary>
    private static SerialPort CreatePort(string portName, int baudRate, bool canRead) =>
        new(portName, baudRate)
        {
            Encoding = System.Text.Encoding.ASCII,
            NewLine = "\r\n",
            ReadTimeout = canRead ? 250 : Timeout.Infinite,
            WriteTimeout = 500,
            DtrEnable = false,
            RtsEnable = false
        };

    private void ReadLoop(CancellationToken cancellationToken)
    {
        var buffer = new byte[256];
        var pendingBuffer = new List<byte>(512);

        while (!cancellationToken.IsCancellationRequested)
        {
            int read;
            try
            {
                // Reads up to 256 bytes. A timeout just restarts the loop, while any other failure
                // reports a status and ends the loop without changing IsRunning.
                read = inputPort?.Read(buffer, 0, buffer.Length) ?? 0;
            }
            catch (TimeoutException)
            {
                continue;
            }
            catch (InvalidOperationException) when (cancellationToken.IsCancellationRequested)
            {
                // Closing the port during Stop makes Read throw; in that case the loop exits
                // quietly instead of reporting an error.
                break;
            }
            catch (IOException ex)
            {
                RaiseStatus($"读取失败: {ex.Message}");
                break;
            }
            catch (Exception ex)
            {
                RaiseStatus($"串口异常: {ex.Message}");
                break;
            }

            if (read <= 0)
            {
                continue;
            }

            pendingBuffer.AddRange(buffer.AsSpan(0, read).ToArray());
            ProcessPendingFrames(pendingBuffer);
        }
    }

    private void ProcessPendingFrames(List<byte> pendingBuffer)
    {
        while (pendingBuffer.Count > 0)
        {
            var frameLength = FindFrameLength(pendingBuffer);
            if (frameLength <= 0)
            {
                // With no terminator yet, the data waits for more reads. Once it passes 4096
                // bytes, exactly the first 4096 are processed as one line and the rest stays
                // buffered.
                if (pendingBuffer.Count > MaxBufferedBytes)
                {
                    var overflow = pendingBuffer.GetRange(0, MaxBufferedBytes).ToArray();
                    pendingBuffer.RemoveRange(0, MaxBufferedBytes);
                    ProcessLine(overflow);
                }
                return;
            }

            var frameBytes = pendingBuffer.GetRange(0, frameLength).ToArray();
            pendingBuffer.RemoveRange(0, frameLength);
            ProcessLine(frameBytes);
        }
    }

    /// <summary>
    /// Returns the length of the first frame including its terminator, or 0 when no frame is
    /// complete. A lone LF or a lone CR ends a frame, and CR LF counts as one terminator: for A B
    /// CR LF C the result is 4, and for A B CR C it is 3. A CR as the last byte returns 0, so an LF
    /// arriving in the next read is not split off.
    /// </summary>
    private static int FindFrameLength(List<byte> pendingBuffer)
    {
        for (var index = 0; index < pendingBuffer.Count; index++)
        {
            var value = pendingBuffer[index];
            if (value == (byte)'\n')
            {
                return index + 1;
            }

            if (value == (byte)'\r')
            {
                var nextIndex = index + 1;
                if (nextIndex >= pendingBuffer.Count)
                {
                    return 0;
                }

                if (pendingBuffer[nextIndex] != (byte)'\n')
                {
                    return nextIndex;
                }

                return nextIndex + 1;
            }
        }

        return 0;
    }

    private void ProcessLine(byte[] bytes)
    {
        if (bytes.Length == 0)
        {
            return;
        }

        // The raw text keeps its terminator so Raw forwarding reproduces the input line; parsing
        // uses the terminator-stripped form.
        var raw = System.Text.Encoding.ASCII.GetString(bytes);
        if (outputPort is null)
        {
            return;
        }

        if (SerialProtocol.TryParseMeasurement(SerialProtocol.NormalizeLine(bytes, bytes.Length), out var frame))
        {
            // Raised on the read-loop thread for every parsed line, whatever the output format.
            MeasurementReceived?.Invoke(this, frame!);
            if (outputFormat == OutputFormat.Raw)
            {
                WriteOutput(raw);
                return;
            }

            var output = SerialProtocol.BuildOutput(outputFormat, weightUnit, raw, frame!, tareMode);
            WriteOutput(output);
            return;
        }

        // Lines that fail to parse are forwarded only in Raw mode and dropped otherwise.
        if (outputFormat == OutputFormat.Raw)
        {
            WriteOutput(raw);
            return;
        }
    }

    private void WriteOutput(string output)
    {
        try
        {
            // The lock shared with SendControl keeps output writes and control commands from
            // running at the same time.
            lock (syncRoot)
            {
                outputPort?.Write(output);
            }
        }
        catch (Exception ex)
        {
            RaiseStatus($"输出串口写入失败: {ex.Message}");
        }
    }

    private bool SendControl(string payload, string label)
    {
        // The return value tells SendZero and SendTare whether to change tareMode; it is false
        // when not running or when the write throws.
        if (!IsRunning || inputPort is null)
        {
            RaiseStatus($"未运行，无法发送 {label}");
            return false;
        }

        try
        {
            lock (syncRoot)
            {
                inputPort.Write(payload);
            }
            RaiseStatus($"已发送 {label}");
            return true;
        }
        catch (Exception ex)
        {
            RaiseStatus($"发送 {label} 失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Each port is closed in its own try block so a failure on one still releases the other, and
    /// both fields are cleared either way.
    /// </summary>
    private void DisposePorts()
    {
        try
        {
            inputPort?.Close();
            inputPort?.Dispose();
        }
        catch
        {
        }

        try
        {
            outputPort?.Close();
            outputPort?.Dispose();
        }
        catch
        {
        }

        inputPort = null;
        outputPort = null;
    }

    private void RaiseStatus(string status) => StatusChanged?.Invoke(this, status);
}
