/*
 * Code-behind for the main window, which gives it a MainViewModel as data context. It fills the
 * port combo box with serial ports whose device IDs match a fixed vendor and product pair, and
 * keeps that list current as devices come and go. On Loaded it lists the ports once, then
 * subscribes to the watcher's debounced PortsChanged event. That event arrives off the UI thread
 * and is marshalled through Dispatcher.Invoke before each refresh. Every refresh rebuilds the
 * shared _ports collection and tries to keep the previous selection by port name. The protocol
 * choice toggles the RTU and TCP panels.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WF5220_InstrumentPanel
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bound once as ItemsSource. Refreshes clear and refill this same instance, so the combo
        /// box sees the changes without rebinding.
        /// </summary>
        private readonly ObservableCollection<com_management.ComPortInfo> _ports =
            new ObservableCollection<com_management.ComPortInfo>();
        private readonly com_management.ComPortWatcher _portWatcher = 
            new com_management.ComPortWatcher();
        /// <summary>
        /// Holds the delegate that the Loaded handler attaches to the watcher's PortsChanged event.
        /// </summary>
        private EventHandler _portsChangedHandler;
        /// <summary>
        /// ListPorts strips the 0x prefix and pads to four hex digits, so these become VID_2341 and
        /// PID_0266.
        /// </summary>
        private const string TargetVid = "0x2341";
        private const string TargetPid = "0x0266";

        public MainWindow()
        {
            InitializeComponent();

            DataContext = new MainViewModel();

            // Bind the combo box once
            PortComboBox.ItemsSource = _ports;

            // Port listing and the watcher start wait until Loaded. Exceptions from either are
            // caught and dropped, so a failed WMI query leaves the list empty with no live updates
            // and no message.
            Loaded += (_, __) =>
            {
                try
                {
                    RefreshPorts();
                }
                catch (Exception ex)
                {
                }

                try
                {
                    // Attached before Start, so it receives every event raised once the watcher is
                    // running.
                    _portsChangedHandler = (_, __) =>
                    {
                        // Port change notifications arrive on a background thread: marshal to UI
                        Dispatcher.Invoke(() =>
                        {
                            try { RefreshPorts(); }
                            catch (Exception ex) { }
                        });
                    };

                    _portWatcher.PortsChanged += _portsChangedHandler;
                    _portWatcher.Start();
                }
                catch (Exception ex)
                {
                }
            };
        }
        /// <summary>
        /// Selects the protocol named RTU; if none has that name, FirstOrDefault sets
        /// SelectedProtocol to null.
        /// </summary>
        private void MainWindow_LoadedEvent(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                vm.SelectedProtocol = vm.Protocols.FirstOrDefault(p => p.Name == "RTU");
            }
        }

        private void RefreshPorts()
        {
            // Remember current selection so we can restore it after refresh (if still present)
            string selectedPort = (PortComboBox.SelectedItem as com_management.ComPortInfo)?.PortName;

            // Example: if COM3 is selected and the refresh returns COM3 and COM5, COM3 is selected
            // again. If COM3 was unplugged, the selection is cleared instead.
            _ports.Clear();

            foreach (var p in com_management.ComPortManager.ListPorts(TargetVid, TargetPid))
                _ports.Add(p);

            // Restore selection if possible
            bool restored = false;
            // Null means nothing was selected, which leaves restored false, so the selection is
            // cleared.
            if (selectedPort != null)
            {
                foreach (var item in _ports)
                {
                    if (string.Equals(item.PortName, selectedPort, StringComparison.OrdinalIgnoreCase))
                    {
                        PortComboBox.SelectedItem = item;
                        restored = true;
                        break;
                    }
                }
            }

            // If hot-unplug removed the selected port, clear selection explicitly
            if (!restored)
                ClearPortSelection();
        }

        /// <summary>
        /// Sets both SelectedItem and SelectedIndex so the combo box shows no selection.
        /// </summary>
        private void ClearPortSelection()
        {
            PortComboBox.SelectedItem = null;
            PortComboBox.SelectedIndex = -1;
        }

        /// <summary>
        /// A null selection does nothing. Names other than RTU or TCP leave both panels as they
        /// were.
        /// </summary>
        private void ProtocolComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = ProtocolCombobox.SelectedItem as SelectableOption;
            if (selected != null)
            {
                System.Console.WriteLine($"[UI] Protocol changed to: {selected.Name}");

                // Update visibility of the panels based on the selected protocol
                if (selected.Name == "RTU")
                {
                    RTUConInfo.Visibility = Visibility.Visible;
                    TCPConInfo.Visibility = Visibility.Collapsed;
                }
                else if (selected.Name == "TCP")
                {
                    RTUConInfo.Visibility = Visibility.Collapsed;
                    TCPConInfo.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Queries WMI directly instead of using ListPorts. The IDs go in verbatim after VID_ and
        /// PID_, with no 0x stripping or padding, so they match only digits as written in the
        /// device ID, such as 2341. Results keep WMI order, and the first one is selected.
        /// </summary>
        public void PopulateComPorts(string targetVid, string targetPid)
        {
            _ports.Clear();

            string query = "SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'";

            using (var searcher = new ManagementObjectSearcher(query))
            {
                foreach (ManagementObject device in searcher.Get())
                {
                    string name = device["Name"]?.ToString() ?? "";
                    string deviceId = device["PNPDeviceID"]?.ToString() ?? "";

                    // 1) Must match VID + PID
                    bool isMatch =
                        deviceId.Contains("VID_" + targetVid, StringComparison.OrdinalIgnoreCase) &&
                        deviceId.Contains("PID_" + targetPid, StringComparison.OrdinalIgnoreCase);

                    if (!isMatch)
                        continue;

                    // 2) Extract COM port from (COMx)
                    var match = Regex.Match(name, @"\(COM\d+\)");
                    if (match.Success)
                    {
                        // Trimming the parentheses turns (COM7) into COM7.
                        string comPort = match.Value.Trim('(', ')');
                        _ports.Add(new com_management.ComPortInfo(comPort, name));
                    }
                }
            }

            // Items reflects _ports through ItemsSource, so this checks whether any matching port
            // was added.
            if (PortComboBox.Items.Count > 0)
                PortComboBox.SelectedIndex = 0; // default to first matching COM port
        }

        /// <summary>
        /// Enter commits the text to its bound source at once, whatever the binding's
        /// UpdateSourceTrigger, then drops keyboard focus. Marking the key handled stops further
        /// processing.
        /// </summary>
        private void LoopTimeTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                var tb = sender as TextBox;
                if (tb != null)
                {
                    // Force the binding to update its source right now
                    tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

                    // Remove keyboard focus from the text box
                    System.Windows.Input.Keyboard.ClearFocus();
                }

                e.Handled = true;
            }
        }
    }
}
