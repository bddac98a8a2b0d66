/*
 * Backs a WPF panel that connects to a WF5220 device over serial RTU or TCP, polls its registers,
 * and shows twelve cell voltages, three RTD readings and a measurement counter. The text
 * properties check the connection settings as they are set. ConnectCommand runs ConnectAsync,
 * which opens the driver, writes the loop time and reads the RTD mode. It then loops, reading
 * samples in batches and posting each batch to UpdateGraphicsData on the dispatcher. Disconnect
 * only cancels the shared CancellationTokenSource; the loop's finally block disposes the driver
 * and clears the connection flags. Discharge bits are read and written under _driverLock in the
 * selected channel's holding register.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;

namespace WF5220_InstrumentPanel;

public class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// One entry per cell, indexed the same way as Series and as the voltage array of a sample, so
    /// index j in each refers to the same cell.
    /// </summary>
    public ObservableCollection<BatteryCell> BatteryLevels { get; set; }

    public List<LiveChartsCore.SkiaSharpView.LineSeries<double>> Series { get; set; }
    public List<Axis> XAxes { get; set; }
    public List<Axis> YAxes { get; set; }
    /// <summary>
    /// The constructor assigns this same list object to the X axis Labels, so adding or removing
    /// entries here changes the axis directly.
    /// </summary>
    public List<string> TimeLabels { get; set; }

    private string _ipAddress = "192.168.0.10";
    public string IPAddress
    {
        get => _ipAddress;
        set { _ipAddress = value; OnPropertyChanged(nameof(IPAddress)); }
    }

    private string _tcpPort = "55666";
    /// <summary>
    /// The parsed copy of TCPPort that is passed to the driver; the setter keeps it in step with
    /// the text.
    /// </summary>
    private int _tcpPortNbr = 55666;

    public string TCPPort
    {
        get => _tcpPort;
        set
        {
            // Text equal to the current value is ignored. Text that parses to 1–65535 is kept.
            // Anything else, such as "0", "abc" or "70000", resets both text and number to the
            // default and still raises PropertyChanged, so the box shows the default again.
            if (_tcpPort != value)
            {
                if (int.TryParse(value, out int port) && port > 0 && port <= 65535)
                {
                    _tcpPort = value;
                    _tcpPortNbr = port;
                    OnPropertyChanged(nameof(TCPPort));
                }
                else
                {
                    _tcpPortNbr = 55666;
                    _tcpPort = "55666";
                    OnPropertyChanged(nameof(TCPPort));
                }
            }
        }
    }

    private string _loopTime = "1000";
    private ushort _loopTimeValue = 1000;
    public string LoopTime
    {
        get => _loopTime;
        set
        {
            // The value must fit a ushort, so "70000" or "-5" fails and the field reverts to the
            // last accepted value. The stored text is the reformatted number, so "0100" becomes
            // "100". PropertyChanged fires on every set so that a reverted box is redrawn. The
            // polling loop rereads _loopTimeValue between samples.
            if (ushort.TryParse(value, out ushort parsedValue))
            {
                _loopTimeValue = parsedValue;
                _loopTime = parsedValue.ToString();
            }
            else
            {
                // keep the previous good value, revert the UI field
                _loopTime = _loopTimeValue.ToString();
            }
            OnPropertyChanged(nameof(LoopTime));
        }
    }

    private string _baudrate = "115200";
    private int _baudrateNbr = 115200;
    public string Baudrate
    {
        get => _baudrate;
        set
        {
            if (_baudrate != value)
            {
                // Any positive integer is accepted, with no check against standard rates; other
                // input reverts to the default.
                if (int.TryParse(value, out int baud) && baud > 0)
                {
                    _baudrate = value;
                    _baudrateNbr = baud;
                    OnPropertyChanged(nameof(Baudrate));
                }
                else
                {
                    _baudrateNbr = 115200;
                    _baudrate = "115200";
                    OnPropertyChanged(nameof(Baudrate));
                }
            }
        }
    }

    /// <summary>
    /// ConnectAsync matches SelectedProtocol by Name, so these two strings must stay "RTU" and
    /// "TCP".
    /// </summary>
    public ObservableCollection<SelectableOption> Protocols { get; } = new ObservableCollection<SelectableOption>
    {
        new SelectableOption { Name = "RTU", IsEnabled = true },
        new SelectableOption { Name = "TCP", IsEnabled = true }
    };

    private bool _isConnected;
    public bool IsConnected
    {
        get => _isConnected;
        set { _isConnected = value; OnPropertyChanged(nameof(IsConnected)); }
    }

    private readonly Random _random = new Random();
    private readonly DispatcherTimer _timer;

    private const int TimePointCount = 500;
    /// <summary>
    /// MaxSamples caps each series and the shared label list; TimePointCount only sizes the
    /// placeholder labels built in the constructor.
    /// </summary>
    private const int MaxSamples = 500;

    /// <summary>
    /// The channel index copied from SelectedChannel; it offsets every register address used for
    /// reading and for discharge control.
    /// </summary>
    private ushort _selectedChannelNbr = 0;
    private ObservableCollection<double> _latestData;
    private CancellationTokenSource _cts;

    private WF5220Driver _driver;
    /// <summary>
    /// Serializes the read-modify-write of the discharge register between UpdateDischargeStates and
    /// SetDischarge.
    /// </summary>
    private readonly object _driverLock = new object();

    /// <summary>
    /// Channels 0 to 15. Each step moves the input register block by 16 and the discharge register
    /// by 1.
    /// </summary>
    public List<int> ChannelOptions { get; } = Enumerable.Range(0, 16).ToList();

    public ObservableCollection<double> LatestData
    {
        get => _latestData;
        set
        {
            _latestData = value;
            OnPropertyChanged(nameof(LatestData));
        }
    }

    bool _isConnecting;
    public bool IsConnecting
    {
        get => _isConnecting;
        set { _isConnecting = value; OnPropertyChanged(nameof(IsConnecting)); }
    }

    public MainViewModel()
    {
        LatestData = new ObservableCollection<double>();

        // ConnectCommand is enabled only while IsConnected is false. ConnectAsync sets IsConnected
        // first, so a second click can't start a second loop while the first is still connecting.
        ConnectCommand = new RelayCommand( async _ => await ConnectAsync(), _ => !IsConnected);
        DisconnectCommand = new RelayCommand(_ => Disconnect(), _ => IsConnected);

        ToggleDischargeCommand = new RelayCommand(param =>
        {
            if (param is BatteryCell cell)
            {
                // The cell's current IsDischargeEnabled is sent as the requested state. A cell not
                // found in BatteryLevels gives -1 and is ignored.
                int cellIndex = BatteryLevels.IndexOf(cell);
                if (cellIndex >= 0)
                {
                    bool newDischargeState = cell.IsDischargeEnabled;
                    SetDischarge(cellIndex, newDischargeState);
                }
            }
        }, _ => IsConnected);

        BatteryLevels = new ObservableCollection<BatteryCell>();

        // Crear 12 celdas (12 canales
        for (int i = 0; i < 12; i++)
        {
            // Twelve cells, matching the twelve voltage registers read per sample.
            BatteryLevels.Add(new BatteryCell
            {
                Charge = 3.2 // Valor nominal inicial de una celda de Li-Ion
            });
        }

        TimeLabels = Enumerable.Range(0, TimePointCount).Select(i => $"T{i}").ToList();
        Series = new List<LineSeries<double>>();

        for (int i = 0; i < 12; i++)
        {
            var values = new ObservableCollection<double>(); // <-- cada serie su propia colección

            // Other methods cast Values back to ObservableCollection<double>, so it must stay that
            // type. With no geometry and no animation, only the line is drawn.
            var serie = new LineSeries<double>
            {
                Values = values,
                Name = $"Cell {i + 1}",
                Stroke = new SolidColorPaint(GetColor(i)),
                Fill = null,
                AnimationsSpeed = TimeSpan.Zero,
                GeometrySize = 0
            };

            // Series i gets color i from GetColor and the name "Cell i+1".
            Series.Add(serie);
        }

        XAxes = new List<Axis>
        {
            new Axis
            {
                Labels = TimeLabels,
                Name = "Time (S)",
                LabelsRotation = 15
            }
        };

        YAxes = new List<Axis>
        {
            new Axis
            {
                // The voltage range is fixed at 0–5 V and doesn't rescale to the data.
                Name = "Voltage (V)",
                MinLimit = 0,
                MaxLimit = 5
            }
        };
    }

    private void OnProtocolChanged(SelectableOption option)
    {
    }

    private async Task ConnectAsync()
    {
        // IsConnected is set before any check so the connect command disables at once; each early
        // return below sets it back to false.
        IsConnected = true;
        IsConnecting = true;

        WF5220Driver.Mode connectionMode = WF5220Driver.Mode.NONE;
        string ipOrComPort = "";
        int portOrBaudrate = 0;

        // A token left over from an earlier session is cancelled and released before a new one is
        // made.
        if (_cts != null)
        {
            _cts.Cancel();
            _cts.Dispose();
            _cts = null;
        }

        // The IP text is checked before the protocol, so an IP that doesn't parse also stops an
        // RTU connection.
        if (string.IsNullOrWhiteSpace(IPAddress) || !System.Net.IPAddress.TryParse(IPAddress, out _))
        {
            System.Windows.MessageBox.Show("Invalid IP address.", "Connection Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            IsConnecting = false;
            IsConnected = false;
            return;
        }

        if (SelectedProtocol?.Name == "TCP")
        {
            connectionMode = WF5220Driver.Mode.TCP;
            ipOrComPort = IPAddress;
            portOrBaudrate = _tcpPortNbr;
        }
        else if (SelectedProtocol?.Name == "RTU")
        {
            connectionMode = WF5220Driver.Mode.RTU;
            // RTU uses the chosen COM port name with the baud rate; TCP uses the IP text with the
            // port number.
            ipOrComPort = _selectedCOMPort?.PortName;
            if (String.IsNullOrEmpty(ipOrComPort))
            {
                System.Windows.MessageBox.Show("Please select a COM port.");
                IsConnecting = false;
                IsConnected = false;
                return;
            }
            portOrBaudrate = _baudrateNbr;
        }

        // Any failure of Connect, such as no TCP server or a missing or busy serial port, is shown
        // and resets IsConnected.
        _driver = new WF5220Driver(ipOrComPort, portOrBaudrate, connectionMode);

        try
        {
            _driver.Connect();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Connection Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            IsConnecting = false;
            IsConnected = false;
            return;
        }

        // Each session starts with empty series, so old points aren't joined to new ones.
        foreach (var series in Series)
        {
            ((ObservableCollection<double>)series.Values).Clear();
        }

        // Limpiar etiquetas del eje X
        foreach (var axis in XAxes)
        {
            // The same list object that UpdateGraphicsData later fills is cleared here, not
            // replaced.
            axis.Labels?.Clear();
        }

        try
        {
            // Register 0 takes the sampling period, and it is sent before polling starts. RtdMode
            // is then read once per connection and drives how the RTD values are scaled and shown.
            // A failure here or while polling is shown, and the finally below ends the session.
            _driver.WriteSingleRegister(1, 0, _loopTimeValue);  // Write register 0

            RtdMode = _driver.ReadRTDMode(1);


            // _startTime is the zero point for the relative time labels in UpdateGraphicsData.
            _startTime = DateTime.UtcNow;
            IsConnected = true;

            // Notify UI commands to update their CanExecute state
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();

            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // Holds the value last sent to register 0, so a LoopTime change made during polling is
            // detected and written once.
            ushort lastWrittenLoopTime = _loopTimeValue;
            IsConnecting = false;

            // The device period is halved for polling, floored at 500 ms: 1000 gives 500, 3000
            // gives 1500. batchCount is how many polls fit in about 2 s, at least one, so 500 ms
            // gives 4 samples per chart update and 1500 ms or more gives 1.
            int delayMs = Math.Max(_loopTimeValue / 2, 500);  // tiempo en ms, mínimo 500ms
            var desiredBatchPeriod = TimeSpan.FromSeconds(2);
            int batchCount = Math.Max((int)(desiredBatchPeriod.TotalMilliseconds / delayMs), 1);

            bool isSimulating = false;

            while (!token.IsCancellationRequested)
            {
                var voltageBatch = new List<double[]>();
                var measurementTimes = new List<DateTime>();
                double[] latestRtd = null;
                ushort[] latestCounter = null;

                for (int i = 0; i < batchCount && !token.IsCancellationRequested; i++)
                {
                    var loopStart = DateTime.UtcNow;

                    // A changed LoopTime is written to the device and the delay and batch size are
                    // recomputed. The new batchCount takes effect the next time the for loop tests
                    // its condition.
                    if (_loopTimeValue != lastWrittenLoopTime)
                    {
                        _driver.WriteSingleRegister(1, 0, _loopTimeValue);  // Write register 0
                        lastWrittenLoopTime = _loopTimeValue;
                        // Actualizar delayMs y batchCount con el nuevo loopTime
                        delayMs = Math.Max(_loopTimeValue / 2, 500);
                        desiredBatchPeriod = TimeSpan.FromSeconds(2);
                        batchCount = Math.Max((int)(desiredBatchPeriod.TotalMilliseconds / delayMs), 1);
                    }

                    // isSimulating is set to false above and not changed inside the loop, so each
                    // sample here comes from ReadModbusData.
                    var (vcell_data, rtd_data, counterData) = isSimulating ? SimulateData() : ReadModbusData(_driver);

                    if (!isSimulating)
                    {
                        // Dispatcher.Invoke runs the discharge read on the UI thread and waits for
                        // it, because it updates bound BatteryCell objects. An exception thrown
                        // there comes back out of Invoke and ends the session through the catch
                        // below.
                        System.Windows.Application.Current.Dispatcher.Invoke(UpdateDischargeStates);
                    }

                    measurementTimes.Add(DateTime.UtcNow);
                    voltageBatch.Add(vcell_data);
                    latestRtd = rtd_data;
                    latestCounter = counterData;

                    var elapsed = (DateTime.UtcNow - loopStart).TotalMilliseconds;
                    // The read time is subtracted from delayMs, but the wait never drops below 100
                    // ms. With delayMs 500 and a 450 ms read, it waits 100 ms rather than 50.
                    int remainingDelay = Math.Max(delayMs - (int)elapsed, 100);

                    if (remainingDelay > 0)
                    {
                        // Cancelling the token ends this wait with a TaskCanceledException. That
                        // exception is caught below without a message, and the finally block
                        // closes the driver.
                        await Task.Delay(remainingDelay, token);
                    }
                }

                // The batch is posted at Background priority without waiting, so polling goes on
                // while the chart updates. Each batch builds its own lists, so the next batch
                // doesn't change lists still waiting to be drawn.
                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    UpdateGraphicsData(voltageBatch, measurementTimes, latestRtd, latestCounter);
                }, DispatcherPriority.Background);
            }
        }
        catch (TaskCanceledException) { }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Connection Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on every exit from the try block: Disconnect, a read or write error, or
            // cancellation.
            _driver.Dispose();
            IsConnected = false;
            IsConnecting = false;
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    public void Disconnect()
    {
        // Only signals the polling loop. The driver is disposed by ConnectAsync's finally block
        // once the pending delay or read returns.
        _cts?.Cancel();
        IsConnected = false;

        // Notify UI commands to update their CanExecute state
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    public ICommand ToggleDischargeCommand { get; }

    /// <summary>
    /// Reads holding register 1 + channel and copies bit i to cell i. For example, 0x0005 marks
    /// cells 0 and 2 as discharging and the others as idle. Only the low 12 bits are used.
    /// </summary>
    private void UpdateDischargeStates()
    {
        lock (_driverLock)
        {
            if (_driver == null) return;

            ushort[] readValues = _driver.ReadHoldingRegisters(1, (ushort)(1 + _selectedChannelNbr), 1);
            ushort dischargeRegister = readValues[0];

            // Verificar estado actual de cada celda
            for (int i = 0; i < BatteryLevels.Count && i < 12; i++) // WF5220 soporta 12 canales
            {
                bool isDischarging = (dischargeRegister & (1 << i)) != 0;
                BatteryLevels[i].UpdateDischargeFromDevice(isDischarging);
            }
        }
    }

    /// <summary>
    /// A read-modify-write in which only cellIndex's bit changes, so the other cells keep their
    /// states. For cell 4 on channel 2, the mask is 0x0010 at register 3. Enabling it with a
    /// current value of 0x0001 writes 0x0011, and nothing is written if the bit already matches.
    /// </summary>
    private void SetDischarge(int cellIndex, bool enabled)
    {
        lock (_driverLock)
        {
            if (_driver == null) return;

            ushort[] readValues = _driver.ReadHoldingRegisters(1, (ushort)(1 + _selectedChannelNbr), 1);
            ushort currentRegister = readValues[0];

            // Modificar el bit específico para la celda
            ushort bitMask = (ushort)(1 << cellIndex);
            ushort newRegister = enabled ?
                (ushort)(currentRegister | bitMask) :
                (ushort)(currentRegister & ~bitMask);

            if (newRegister != currentRegister)
                _driver.WriteSingleRegister(1, (ushort)(1 + _selectedChannelNbr), newRegister);
        }

        // Actualizar el estado en la UI (sin llamar nuevamente al dispositivo)
        BatteryLevels[cellIndex].UpdateDischargeFromDevice(enabled);
    }

    int _selectedChannel;
    public int SelectedChannel
    {
        get => _selectedChannel;
        set
        {
            _selectedChannel = value;
            OnPropertyChanged(nameof(SelectedChannel));
            // Register arithmetic reads this ushort copy, which follows the int property on every
            // set.
            _selectedChannelNbr = (ushort)_selectedChannel;
        }
    }

    SelectableOption _selectedProtocol;
    public SelectableOption SelectedProtocol
    {
        get => _selectedProtocol;
        set
        {
            if (_selectedProtocol != value)
            {
                _selectedProtocol = value;
                OnPropertyChanged(nameof(SelectedProtocol));
            }
        }
    }

    /// <summary>
    /// Its PortName is the serial target in RTU mode; a null port makes ConnectAsync ask for a
    /// selection.
    /// </summary>
    com_management.ComPortInfo _selectedCOMPort;
    public com_management.ComPortInfo SelectedCOMPort
    {
        get => _selectedCOMPort;
        set
        {
            if (_selectedCOMPort != value)
            {
                _selectedCOMPort = value;
                OnPropertyChanged(nameof(SelectedCOMPort));
            }
        }
    }


    public RelayCommand ConnectCommand { get; }
    public RelayCommand DisconnectCommand { get; }
    public event PropertyChangedEventHandler PropertyChanged;

    
    DateTime _startTime;
    ushort _rtdMode;

    public ushort RtdMode
    {
        get => _rtdMode;
        set
        {
            // Returning early on an equal value avoids raising the six notifications again on each
            // connect.
            if (_rtdMode == value)
                return;

            _rtdMode = value;

            // The display strings and the gauge limits depend on RtdMode, so each of them is
            // announced again when the mode changes.
            OnPropertyChanged(nameof(RtdMode));

            // Notificar que cambian estas propiedades derivadas
            OnPropertyChanged(nameof(Temp1Display));
            OnPropertyChanged(nameof(Temp2Display));
            OnPropertyChanged(nameof(Temp3Display));
            OnPropertyChanged(nameof(RtdMin));
            OnPropertyChanged(nameof(RtdMax));
        }
    }

    /// <summary>
    /// Mode 0 gives one decimal with °C; any other mode gives three decimals in volts. In the
    /// current culture, 23.456 becomes "23.5°C" or "23.456 V".
    /// </summary>
    private string FormatRtd(double v) =>
        RtdMode == 0 ? $"{v:F1}°C" : $"{v:F3} V";

    public string Temp1Display => FormatRtd(Temp1);
    public string Temp2Display => FormatRtd(Temp2);
    public string Temp3Display => FormatRtd(Temp3);

    /// <summary>
    /// The gauge range follows the mode: -20 to 80 for temperature, 0 to 5 otherwise.
    /// </summary>
    public double RtdMin => RtdMode == 0 ? -20 : 0;
    public double RtdMax => RtdMode == 0 ? 80 : 5;

    /// <summary>
    /// These starting values are shown until the first batch replaces them.
    /// </summary>
    private double _temp1 = 25.0;
    public double Temp1
    {
        get => _temp1;
        set
        {
            if (_temp1 != value)
            {
                _temp1 = value;
                OnPropertyChanged(nameof(Temp1));
                OnPropertyChanged(nameof(Temp1Display));
            }
        }
    }

    private double _temp2 = 27.3;
    public double Temp2
    {
        get => _temp2;
        set
        {
            if (_temp2 != value)
            {
                _temp2 = value;
                OnPropertyChanged(nameof(Temp2));
                OnPropertyChanged(nameof(Temp2Display));
            }
        }
    }

    private double _temp3 = 22.7;
    public double Temp3
    {
        get => _temp3;
        set
        {
            if (_temp3 != value)
            {
                _temp3 = value;
                OnPropertyChanged(nameof(Temp3));
                OnPropertyChanged(nameof(Temp3Display));
            }
        }
    }

    string _measCounter = "0";
    /// <summary>
    /// Kept as text; it is filled from the two counter registers combined into one 32-bit number.
    /// </summary>
    public string MeasCounter
    {
        get => _measCounter;
        set
        {
            _measCounter = value;
            OnPropertyChanged(nameof(MeasCounter));
        }
    }

    /// <summary>
    /// Runs on the UI thread once per batch. Each sample appends one point per series and one
    /// label, and the oldest is dropped once 500 are held, so the series and labels stay the same
    /// length. BatteryLevels, the temperatures and the counter end up holding the batch's last
    /// sample.
    /// </summary>
    private void UpdateGraphicsData(List<double[]> voltageBatch, List<DateTime> measurementTimes, double[] rtd_data, ushort[] counterData)
    {
        // Obtener referencia a las etiquetas del eje X
        var currentLabels = XAxes[0].Labels;

        for (int i = 0; i < voltageBatch.Count; i++)
        {
            var data_values = voltageBatch[i];
            var timestamp = measurementTimes[i];

            for (int j = 0; j < Series.Count; j++)
            {
                var values = (ObservableCollection<double>)Series[j].Values;

                // Removing before adding keeps each series at no more than MaxSamples points.
                if (values.Count >= MaxSamples)
                    values.RemoveAt(0);

                double value = data_values[j];
                values.Add(value);


                // Charge is set to the measured voltage as well.
                BatteryLevels[j].Voltage = value;
                BatteryLevels[j].Charge = value;
            }

            // Maintain the list at max size
            if (currentLabels.Count >= MaxSamples)
                currentLabels.RemoveAt(0);

            // Use relative time since connection for plotting
            TimeSpan elapsedSinceStart = timestamp - _startTime;
            // A sample 2.345 s after _startTime gets the label "2.3"; the invariant culture always
            // uses a dot as the separator.
            string relativeTimeLabel = elapsedSinceStart.TotalSeconds.ToString("F1", CultureInfo.InvariantCulture); // e.g., "0.0", "0.5", "1.0", ...
            currentLabels.Add(relativeTimeLabel);
        }

        // RTD decoding: temperature in RTD mode (0), otherwise the value is scaled by 1/10
        Temp1 = RtdMode == 0 ? rtd_data[0] : rtd_data[0] / 10.0;
        // ReadModbusData already divides the raw counts by 100, and a non-zero mode divides by 10
        // once more. Raw 1234 becomes 12.34 in mode 0 and 1.234 otherwise. Only the first three of
        // the four RTD values are shown.
        Temp2 = RtdMode == 0 ? rtd_data[1] : rtd_data[1] / 10.0;
        Temp3 = RtdMode == 0 ? rtd_data[2] : rtd_data[2] / 10.0;

        // Register 0 is the low word and register 1 the high word, so [5, 1] gives 65541.
        uint counter = ((uint)counterData[1] << 16) | counterData[0];
        MeasCounter = counter.ToString();
    }

    /// <summary>
    /// Shows a single sample. It adds no time label and uses the RTD values as given, without the
    /// mode scaling that UpdateGraphicsData applies.
    /// </summary>
    private void SetGraphicsData(double[] data_values, double[] rtd_data, ushort[] counterData)
    {
        for (int i = 0; i < Series.Count; i++)
        {
            var values = (ObservableCollection<double>)Series[i].Values;

            if (values.Count >= MaxSamples) values.RemoveAt(0);
            double value = data_values[i];
            values.Add(value);

            BatteryLevels[i].Voltage = value;
            BatteryLevels[i].Charge = value;
        }

        Temp1 = rtd_data[0];
        Temp2 = rtd_data[1];
        Temp3 = rtd_data[2];

        uint counter = ((uint)counterData[1] << 16) | counterData[0];
        MeasCounter = counter.ToString();
    }

    private SkiaSharp.SKColor GetColor(int index)
    {
        var colors = new[]
        {
        SkiaSharp.SKColors.Red, SkiaSharp.SKColors.Blue, SkiaSharp.SKColors.Green,
        SkiaSharp.SKColors.Orange, SkiaSharp.SKColors.Purple, SkiaSharp.SKColors.Brown,
        SkiaSharp.SKColors.Magenta, SkiaSharp.SKColors.Cyan, SkiaSharp.SKColors.LimeGreen,
        SkiaSharp.SKColors.Gold, SkiaSharp.SKColors.Turquoise, SkiaSharp.SKColors.DarkViolet
        };

        // The twelve colors wrap around, so index 12 gets red again and index 13 blue.
        return colors[index % colors.Length];
    }


    /// <summary>
    /// Notifies bindings of a changed property; with no subscriber, nothing happens.
    /// </summary>
    protected void OnPropertyChanged(string propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));


    private (double[] vcell_data, double[] rtd_data, ushort[] counterData) ReadModbusData(WF5220Driver driver)
    {
        // Each channel has a 16-register input block starting at 2 + 16 × channel: twelve cell
        // voltages, then four RTD values at offset 12. Channel 1 reads registers 18–29 and 30–33.
        // A third read fetches the counter at registers 0–1.
        ushort register_Vcell_address = (ushort)(2 + _selectedChannelNbr * 16);
        ushort register_RTD_address = (ushort)((2 + _selectedChannelNbr * 16) + 12);

        ushort[] vcell_input = driver.ReadInputRegisters(1, register_Vcell_address, 12);
        ushort[] vrtd_input = driver.ReadInputRegisters(1, register_RTD_address, 4);

        // Leer contador de mediciones (0x0000 y 0x0001)
        ushort[] measurementCounter = driver.ReadInputRegisters(1, 0x0000, 2);

        // Convert to voltages: DEC_VALUE / 10,000
        double[] vcell_data = vcell_input.Select(d => d / 10000.0).ToArray();

        // RTD values: signed 16-bit / 100
        double[] rtd_data = vrtd_input.Select(d => (double)((short)d) / 100).ToArray();

        // For example, a cell count of 37000 gives 3.7 V, and an RTD word of 0xFF9C is read as
        // signed −100 and gives −1.00.
        return (vcell_data, rtd_data, measurementCounter);
    }

    /// <summary>
    /// A random walk per cell: each step adds up to ±0.05 V to the last plotted point and clamps
    /// the result to 3.0–4.2 V. An empty series gives 0 from LastOrDefault, so its first value is
    /// 3.0.
    /// </summary>
    private Task<double[]> FetchSimulatedDataAsync()
    {
        double[] voltages = new double[12];

        for (int i = 0; i < voltages.Length; i++)
        {
            var lastValue = Series[i].Values.OfType<double>().LastOrDefault();
            double randomDelta = (_random.NextDouble() - 0.5) * 0.1;
            voltages[i] = Math.Clamp(lastValue + randomDelta, 3.0, 4.2);
        }

        return Task.FromResult(voltages);
    }

    private void Timer_Tick(object sender, EventArgs e)
    {
    }

    (double[], double[], ushort[]) SimulateData()
    {
        // Each call draws independent values: voltages in 3.0–4.2 V, three temperatures in
        // 5-degree bands, and a counter built from two random words, so the counter doesn't rise
        // between calls.
        double[] vcell_data = new double[12];
        Random random = new Random();

        // Valores de voltaje simulados (3.0V a 4.2V)
        for (int i = 0; i < 12; i++)
        {
            vcell_data[i] = 3.0 + random.NextDouble() * 1.2;
        }

        // Valores simulados para temperatura y contador
        double[] rtd_data = new double[4];
        rtd_data[0] = 25 + random.NextDouble() * 5;  // Temp1 entre 25-30°C
        rtd_data[1] = 26 + random.NextDouble() * 5;  // Temp2 entre 26-31°C
        rtd_data[2] = 24 + random.NextDouble() * 5;  // Temp3 entre 24-29°C
        rtd_data[3] = 3.3;  // ADC simulado

        ushort[] counterData = new ushort[2];
        counterData[0] = (ushort)random.Next(0, 65535);  // Parte baja del contador
        counterData[1] = (ushort)random.Next(0, 65535);  // Parte alta del contador

        return (vcell_data, rtd_data, counterData);
    }
}
