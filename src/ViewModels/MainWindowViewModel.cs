/*
 * Backs the main window: it holds the port names, baud rate, output format and unit, saves the
 * whole configuration through SettingsStore when any of them or the overlay position changes, and
 * starts or stops the serial bridge. Bridge events arrive on a background thread and are passed to
 * the UI dispatcher before they update this view model and the shared overlay view model. Format
 * and unit changes reach a running bridge at once; otherwise Start reads them from the
 * configuration.
 */
using System.Collections.ObjectModel;
using System.IO.Ports;
using LordaVan.Win.Infrastructure;
using LordaVan.Win.Models;
using LordaVan.Win.Services;

namespace LordaVan.Win.ViewModels;

public sealed class MainWindowViewModel : ObservableObject
{
    private readonly SerialBridgeService bridgeService;
    private readonly SettingsStore settingsStore;
    private readonly OverlayViewModel overlayViewModel;
    private string inputPortName;
    private string outputPortName;
    private int baudRate;
    private OutputFormat selectedOutputFormat;
    private WeightUnit selectedWeightUnit;
    private string statusText;
    private bool isRunning;

    public MainWindowViewModel(
        SerialBridgeService bridgeService,
        SettingsStore settingsStore,
        AppConfiguration configuration,
        OverlayViewModel overlayViewModel)
    {
        this.bridgeService = bridgeService;
        this.settingsStore = settingsStore;
        this.overlayViewModel = overlayViewModel;
        inputPortName = configuration.InputPortName;
        outputPortName = configuration.OutputPortName;
        baudRate = configuration.BaudRate;
        selectedOutputFormat = configuration.OutputFormat;
        selectedWeightUnit = configuration.WeightUnit;
        statusText = "等待启动";

        OutputFormats =
        [
            new OutputFormatOption { Label = "原生", Value = OutputFormat.Raw },
            new OutputFormatOption { Label = "SG+ASCII", Value = OutputFormat.SgAscii },
            new OutputFormatOption { Label = "ASCII", Value = OutputFormat.Ascii },
            new OutputFormatOption { Label = "顶尖", Value = OutputFormat.Dingjian }
        ];

        WeightUnits =
        [
            new WeightUnitOption { Label = "公斤", Value = WeightUnit.Kilogram },
            new WeightUnitOption { Label = "斤", Value = WeightUnit.Jin }
        ];

        AvailablePorts = [];
        BaudRateOptions = [9600, 19200, 38400, 57600, 115200, 230400];
        RefreshPortsCommand = new RelayCommand(RefreshPorts);
        ToggleBridgeCommand = new RelayCommand(ToggleBridge);

        // The overlay starts with the stored unit. Its zero and tare commands call straight into
        // the bridge, which reports a status when it is not running.
        overlayViewModel.UpdateWeightUnit(selectedWeightUnit);
        overlayViewModel.ZeroCommand = new RelayCommand(() => bridgeService.SendZero());
        overlayViewModel.TareCommand = new RelayCommand(() => bridgeService.SendTare());

        this.bridgeService.MeasurementReceived += (_, frame) =>
        {
            // Dispatcher.Invoke runs the update synchronously on the UI thread, so the read loop
            // waits until the overlay has taken the frame.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                overlayViewModel.UpdateMeasurement(frame.Weight, frame.Stable, frame.Overload);
            });
        };

        this.bridgeService.StatusChanged += (_, status) =>
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Each bridge status shows both in the main window and as the overlay's hint.
                StatusText = status;
                overlayViewModel.SerialHint = status;
            });
        };

        // RefreshPorts may fill empty port names through their setters, which already save. This
        // explicit save writes the configuration back even when nothing changed.
        RefreshPorts();
        SaveConfiguration();
    }

    public ObservableCollection<string> AvailablePorts { get; }

    public ObservableCollection<int> BaudRateOptions { get; }

    public ObservableCollection<OutputFormatOption> OutputFormats { get; }

    public ObservableCollection<WeightUnitOption> WeightUnits { get; }

    public RelayCommand RefreshPortsCommand { get; }

    public RelayCommand ToggleBridgeCommand { get; }

    public event EventHandler<bool>? OverlayVisibilityChanged;

    public string InputPortName
    {
        get => inputPortName;
        set
        {
            // Each setter saves only when SetProperty reports a change, so assigning the same
            // value writes nothing.
            if (SetProperty(ref inputPortName, value))
            {
                SaveConfiguration();
            }
        }
    }

    public string OutputPortName
    {
        get => outputPortName;
        set
        {
            if (SetProperty(ref outputPortName, value))
            {
                SaveConfiguration();
            }
        }
    }

    public int BaudRate
    {
        get => baudRate;
        set
        {
            if (SetProperty(ref baudRate, value))
            {
                SaveConfiguration();
            }
        }
    }

    public OutputFormat SelectedOutputFormat
    {
        get => selectedOutputFormat;
        set
        {
            if (SetProperty(ref selectedOutputFormat, value))
            {
                SaveConfiguration();
                // When the bridge is stopped the new format is not pushed; Start takes it from
                // BuildConfiguration instead.
                if (bridgeService.IsRunning)
                {
                    bridgeService.UpdateOutputFormat(value);
                }
            }
        }
    }

    public WeightUnit SelectedWeightUnit
    {
        get => selectedWeightUnit;
        set
        {
            if (SetProperty(ref selectedWeightUnit, value))
            {
                // The overlay is updated whether or not the bridge runs, so its last weight is
                // re-rendered in the new unit.
                overlayViewModel.UpdateWeightUnit(value);
                SaveConfiguration();
                if (bridgeService.IsRunning)
                {
                    bridgeService.UpdateWeightUnit(value);
                }
            }
        }
    }

    public string StatusText
    {
        get => statusText;
        set => SetProperty(ref statusText, value);
    }

    public bool IsRunning
    {
        get => isRunning;
        set
        {
            if (SetProperty(ref isRunning, value))
            {
                // ToggleBridgeText is computed from IsRunning, so its change is announced here.
                OnPropertyChanged(nameof(ToggleBridgeText));
            }
        }
    }

    public string ToggleBridgeText => IsRunning ? "隐藏悬浮控件" : "启动悬浮控件";

    /// <summary>
    /// Called after the overlay is dragged. The overlay view model already holds the new position,
    /// and the save then puts that position into the stored configuration.
    /// </summary>
    public void UpdateOverlayPosition(double left, double top)
    {
        overlayViewModel.Left = left;
        overlayViewModel.Top = top;
        SaveConfiguration();
    }

    private void RefreshPorts()
    {
        // Ports are sorted case-insensitively by ordinal text, so COM10 comes before COM2. Empty
        // names are filled from this list: with COM1 and COM3, input becomes COM1 and output COM3.
        // With only COM1, both become COM1, which ValidateConfiguration rejects at start.
        var ports = SerialPort.GetPortNames()
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        AvailablePorts.Clear();
        foreach (var port in ports)
        {
            AvailablePorts.Add(port);
        }

        if (string.IsNullOrWhiteSpace(InputPortName) && ports.Length > 0)
        {
            InputPortName = ports[0];
        }

        if (string.IsNullOrWhiteSpace(OutputPortName) && ports.Length > 1)
        {
            OutputPortName = ports[1];
        }
        else if (string.IsNullOrWhiteSpace(OutputPortName) && ports.Length == 1)
        {
            OutputPortName = ports[0];
        }

        StatusText = ports.Length == 0 ? "未检测到串口，请手动输入 COM 名称或刷新。" : $"已检测到 {ports.Length} 个串口。";
    }

    private void ToggleBridge()
    {
        // Stopping always hides the overlay. Starting shows it only after Start succeeds; a failed
        // start reports the exception message and keeps the overlay hidden.
        if (IsRunning)
        {
            bridgeService.Stop();
            IsRunning = false;
            OverlayVisibilityChanged?.Invoke(this, false);
            return;
        }

        if (!ValidateConfiguration())
        {
            return;
        }

        try
        {
            bridgeService.Start(BuildConfiguration());
            IsRunning = true;
            OverlayVisibilityChanged?.Invoke(this, true);
        }
        catch (Exception ex)
        {
            StatusText = $"启动失败: {ex.Message}";
            IsRunning = false;
            OverlayVisibilityChanged?.Invoke(this, false);
        }
    }

    /// <summary>
    /// Port names are trimmed, and the overlay position is included so every save keeps the current
    /// position.
    /// </summary>
    private AppConfiguration BuildConfiguration() => new()
    {
        InputPortName = InputPortName.Trim(),
        OutputPortName = OutputPortName.Trim(),
        BaudRate = BaudRate,
        OutputFormat = SelectedOutputFormat,
        WeightUnit = SelectedWeightUnit,
        OverlayLeft = overlayViewModel.Left,
        OverlayTop = overlayViewModel.Top
    };

    private bool ValidateConfiguration()
    {
        if (string.IsNullOrWhiteSpace(InputPortName))
        {
            StatusText = "请输入真实输入串口，例如 COM3。";
            return false;
        }

        if (string.IsNullOrWhiteSpace(OutputPortName))
        {
            StatusText = "请输入输出串口，例如 COM20。";
            return false;
        }

        // Names are compared trimmed and case-insensitively, so com3 and COM3 with a trailing
        // space count as the same port.
        if (string.Equals(InputPortName.Trim(), OutputPortName.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            StatusText = "输入串口和输出串口不能相同。";
            return false;
        }

        return true;
    }

    private void SaveConfiguration() => settingsStore.Save(BuildConfiguration());
}
