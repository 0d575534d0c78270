/*
 * Lists this machine's serial ports that match common device patterns in a collection the view
 * binds to itself, and rebuilds it on each load and on Refresh. Connect works as a toggle. On an
 * open port it closes the port. Otherwise it probes a temporary port off the UI thread for the
 * version and device data and fills the port's record. It then opens the port through
 * SerialPortManager and registers its reader with MainWindow by IMEI. Details replaces
 * MainWindow's content with a detail page whose back action builds a fresh dashboard.
 */
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using LanmeLia.Helpers;
using LanmeLia.Models;
using LanmeLia.Services;

namespace LanmeLia.Controls
{
    /// <summary>
    /// MainWindow's first content: the tracker ports found on this machine, each with a
    /// Connect/Disconnect and a Details action.
    /// </summary>
    public partial class DashboardView : UserControl
    {
        public ObservableCollection<SerialPortInfo> Ports { get; } = new ObservableCollection<SerialPortInfo>();

        public DashboardView()
        {
            InitializeComponent();
            DataContext = this;
            // Loaded fires each time the view enters the visual tree, so coming back from a detail
            // page rebuilds the list.
            Loaded += (s, e) => RefreshPortsAfterDisconnect();
        }

        /// <summary>
        /// Re-reads the device ports. The open port keeps its record, so its device data stays shown.
        /// </summary>
        public void RefreshPortsAfterDisconnect()
        {
            Ports.Clear();
            foreach (var port in SerialPortHelper.GetFilteredSerialPortDescriptions(SerialPortHelper.CommonReplDevicePatterns))
            {
                // Each key is a port name and each value is its description. Every port except the
                // open one gets a fresh record at the default baud rate, so earlier probe results
                // for those ports are dropped.
                Ports.Add(SerialPortManager.IsPortOpen(port.Key)
                    ? SerialPortManager.CurrentPortInfo
                    : new SerialPortInfo { PortName = port.Key, Description = port.Value, BaudRate = AppConstants.SERIAL_PORT_DEFAULT_BAUD_RATE, Status = "Disconnected" });
            }
        }

        private void RefreshPorts_Click(object sender, RoutedEventArgs e)
        {
            RefreshPortsAfterDisconnect();
        }

        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons carry their row's SerialPortInfo as CommandParameter, and any other
            // sender is ignored.
            if (!(sender is Button button) || !(button.CommandParameter is SerialPortInfo info))
                return;

            var mainWindow = Window.GetWindow(this) as MainWindow;
            // The same button disconnects an open port without any probe.
            if (SerialPortManager.IsPortOpen(info.PortName))
            {
                SerialPortManager.CloseCurrentPort();
                return;
            }

            // The button stays disabled until the finally block, so a second click cannot start
            // another probe on the same port.
            button.IsEnabled = false;
            try
            {
                // The version and the device data are read on a temporary port first (the probe
                // also learns the port's read profile), so the port opens with its device known.
                await Task.Run(() =>
                {
                    using var tempPort = new SerialPort(info.PortName, info.BaudRate, AppConstants.SERIAL_PORT_DEFAULT_PARITY, AppConstants.SERIAL_PORT_DEFAULT_DATA_BITS, AppConstants.SERIAL_PORT_DEFAULT_STOP_BITS) { ReadTimeout = AppConstants.SERIAL_PORT_READ_TIMEOUT_MS, WriteTimeout = AppConstants.SERIAL_PORT_WRITE_TIMEOUT_MS };
                    tempPort.Open();
                    var response = SerialPortHelper.TrySendAndGetVersionResponseByPortDesc(tempPort, info.Description);
                    // The lazy capture stops at the first CRLF or the end of the reply, so
                    // "VERSION:ABC_1\r\nOK" gives "ABC_1". A null or unmatched reply throws, and
                    // the catch below reports it.
                    var match = Regex.Match(response ?? string.Empty, "VERSION:(.+?)(?=\\r\\n|$)", RegexOptions.IgnoreCase);
                    if (!match.Success)
                        throw new InvalidOperationException("the device did not answer the version query");

                    info.Version = match.Groups[1].Value.Trim();
                    // Members of the dynamic result are bound at run time, so a missing member
                    // throws and reaches the catch like a failed probe.
                    dynamic data = SerialPortHelper.getDeviceData(tempPort, info.Version);
                    info.Imei = data.Imei;
                    info.Iccid = data.Iccid;
                    info.Imsi = data.Imsi;
                    info.Timer = data.Timer;
                    info.Sends = data.Sends;
                    info.Hbt = data.Hbt;
                    info.SensorSet = data.SensorSet;
                    info.DefenseTime = data.DefenseTime;
                    info.TimeZone = data.TimeZone;
                });

                // A port may not be free at once after Close, so the reopen waits a moment.
                await Task.Delay(250);
                SerialPortManager.OpenPort(info, info.BaudRate);
                mainWindow?.SetSerialPortReaderByImei(info.Imei, SerialPortManager.CurrentSerialPortHelper, info.PortName);
                mainWindow?.AppendLog($"Connected {info.PortName}: IMEI {info.Imei}, version {info.Version}");
            }
            catch (Exception ex)
            {
                mainWindow?.AppendLog($"Failed to connect {info.PortName}: {ex.Message}");
                mainWindow?.ShowNotification($"Failed to connect {info.PortName}: {ex.Message}");
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        private void DetailsButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button) || !(button.CommandParameter is SerialPortInfo info))
                return;

            var mainWindow = Window.GetWindow(this) as MainWindow;
            mainWindow?.SetMainContent(new DeviceDetailPage(info, () => mainWindow.SetMainContent(new DashboardView())));
        }
    }
}
