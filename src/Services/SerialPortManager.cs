using System;
using System.IO.Ports;
using System.Windows;
using LanmeLia.Helpers;
using LanmeLia.Models;
using System.Text.Json;
using Newtonsoft.Json;
using System.Linq;

namespace LanmeLia.Services
{
    /// <summary>
    /// Event args for device model change events
    /// </summary>
    public class DeviceModelChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the new device model
        /// </summary>
        public string NewDeviceModel { get; }

        /// <summary>
        /// Gets the previous device model
        /// </summary>
        public string PreviousDeviceModel { get; }

        /// <summary>
        /// The new model is required, the previous one may be null on the first detection.
        /// </summary>
        public DeviceModelChangedEventArgs(string newDeviceModel, string previousDeviceModel = null)
        {
            NewDeviceModel = newDeviceModel ?? throw new ArgumentNullException(nameof(newDeviceModel));
            PreviousDeviceModel = previousDeviceModel;
        }
    }

    /// <summary>
    /// Manages serial port connections across the application, ensuring only one port is open at a time
    /// </summary>
    public static class SerialPortManager
    {
        /// <summary>
        /// Guards every port field; events are raised outside it so handlers can call back into the
        /// manager.
        /// </summary>
        private static readonly object _lock = new();
        private static SerialPort? _currentOpenPort;
        private static SerialPortInfo _currentPortInfo;
        private static PortOpenSource _currentOpenSource = PortOpenSource.Dashboard;
        private static SerialPortHelper _currentSerialPortHelper;
        /// <summary>
        /// The starting value means a first detected GS915 raises no change event.
        /// </summary>
        private static string _currentDeviceModel = "GS915"; // Default to GS915
        /// <summary>
        /// Set while a port is being torn down so the error and data handlers ignore events from
        /// the dying port.
        /// </summary>
        private static bool _isClosingPort = false;
        
        /// <summary>
        /// Event that fires when a port is successfully opened
        /// </summary>
        public static event EventHandler PortOpened;

        /// <summary>
        /// Event that fires when a port is closed
        /// </summary>
        public static event EventHandler PortClosed;

        /// <summary>
        /// Event that fires when device connection status changes
        /// </summary>
        public static event EventHandler DeviceConnectionStatusChanged;

        /// <summary>
        /// Event that fires when the detected device model changes
        /// </summary>
        public static event EventHandler<DeviceModelChangedEventArgs> DeviceModelChanged;

        /// <summary>
        /// Gets the currently detected device model
        /// </summary>
        public static string CurrentDeviceModel
        {
            get
            {
                lock (_lock)
                {
                    return _currentDeviceModel;
                }
            }
        }

        /// <summary>
        /// Determines if device model has changed and raises the appropriate event.
        /// </summary>
        private static void DetectAndNotifyDeviceModelChange()
        {
            // Must be called with the lock held; the change event fires inside the lock, so
            // handlers must not block on other threads that need it.
            if (_currentPortInfo == null) return;

            string previousModel = _currentDeviceModel;
            string detectedModel = DeviceModelDetector.DetectDeviceModel(_currentPortInfo.Version);

            if (detectedModel != previousModel)
            {
                _currentDeviceModel = detectedModel;
                // Fires only when the model string actually differs from the previous one.
                DeviceModelChanged?.Invoke(null, new DeviceModelChangedEventArgs(detectedModel, previousModel));
            }
        }

        /// <summary>
        /// Re-detects the device model from the cached firmware version string.
        /// Call this after parsing a new version response to update CurrentDeviceModel.
        /// </summary>
        public static void RefreshDeviceModelFromVersion()
        {
            lock (_lock)
            {
                DetectAndNotifyDeviceModelChange();
            }
        }

        /// <summary>
        /// Flag to indicate whether configuration is being loaded from the device.
        /// When true, prevents accidental port closure.
        /// </summary>
        public static bool IsConfigLoading { get; set; } = false;

        /// <summary>
        /// Gets the currently open serial port, if any
        /// </summary>
        public static SerialPort? CurrentOpenPort
        {
            get
            {
                lock (_lock)
                {
                    return _currentOpenPort;
                }
            }
        }

        /// <summary>
        /// Gets the currently open serial port information
        /// </summary>
        public static SerialPortInfo CurrentPortInfo
        {
            get
            {
                lock (_lock)
                {
                    return _currentPortInfo;
                }
            }
        }

        /// <summary>
        /// Gets the currently open serial port helper instance
        /// </summary>
        public static SerialPortHelper CurrentSerialPortHelper
        {
            get
            {
                lock (_lock)
                {
                    return _currentSerialPortHelper;
                }
            }
        }

        public static PortOpenSource CurrentOpenSource
        {
            get
            {
                lock (_lock)
                {
                    return _currentOpenSource;
                }
            }
        }

        /// <summary>
        /// Opens a serial port, ensuring only one port is open at a time
        /// </summary>
        public static SerialPort OpenPort(SerialPortInfo portInfo, int baudRate = AppConstants.SERIAL_PORT_DEFAULT_BAUD_RATE, PortOpenSource openSource = PortOpenSource.Dashboard)
        {
            // Close current port if one is open; a close blocked by config loading keeps that
            // port, so nothing is opened in its place.
            if (!CloseCurrentPort())
                throw new InvalidOperationException($"Failed to open port {portInfo.PortName}: config loading is in progress");

            SerialPort openedPort;
            SerialPort? port = null;
            lock (_lock)
            {
                try
                {
                    // Create new port
                    port = new SerialPort(portInfo.PortName, baudRate, AppConstants.SERIAL_PORT_DEFAULT_PARITY, AppConstants.SERIAL_PORT_DEFAULT_DATA_BITS, AppConstants.SERIAL_PORT_DEFAULT_STOP_BITS)
                    {
                        ReadTimeout = AppConstants.SERIAL_PORT_READ_TIMEOUT_MS,
                        WriteTimeout = AppConstants.SERIAL_PORT_WRITE_TIMEOUT_MS
                    };
                    port.ErrorReceived += Port_ErrorReceived;
                    port.DataReceived += InternalDataReceived;

                    // Fields are only assigned after Open succeeds, so a failed open leaves the
                    // manager with no port.
                    port.Open();
                    _currentOpenPort = port;
                    _currentPortInfo = portInfo;
                    _currentSerialPortHelper = new SerialPortHelper(portInfo.Version);
                    _currentOpenSource = openSource;

                    // Update connection status
                    _currentPortInfo.Status = "Connected";

                    // Detect device model from version if available
                    DetectAndNotifyDeviceModelChange();

                    // Start connection monitoring timer
                    StartConnectionCheckTimer();

                    openedPort = port;
                }
                catch (Exception ex)
                {
                    // Any open failure, such as a busy or missing port, is wrapped with the port
                    // name, and a port object that failed to open is disposed.
                    if (port != _currentOpenPort) port?.Dispose();
                    throw new InvalidOperationException($"Failed to open port {portInfo.PortName}", ex);
                }
            }
            
            // Raise events outside the lock
            PortOpened?.Invoke(null, EventArgs.Empty);
            DeviceConnectionStatusChanged?.Invoke(null, EventArgs.Empty);

            return openedPort;
        }

        /// <summary>
        /// Handles serial port errors
        /// </summary>
        private static void Port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            try
            {
                // Errors during teardown are ignored to avoid closing twice.
                if (_isClosingPort) return;
                if (sender is SerialPort port && !port.IsOpen)
                {
                    // Device is no longer available, close the port with force
                    CloseCurrentPort(true);
                }
            }
            catch
            {
                // Ignore exceptions
            }
        }

        /// <summary>
        /// Handles data received by the serial port
        /// </summary>
        private static void InternalDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Read without the lock, so a few callbacks may still arrive just before the flag is
            // set.
            if (_isClosingPort) return;
            try
            {
                DataReceived?.Invoke(sender, e);
            }
            catch
            {
                // Ignore exceptions if port is closing
            }
        }

        /// <summary>
        /// Closes the currently open serial port, if any
        /// </summary>
        public static bool CloseCurrentPort()
        {
            return CloseCurrentPort(false);
        }

        /// <summary>
        /// Closes the currently open serial port, if any
        /// </summary>
        /// <param name="isForce">If true, forces port closure even during config loading (defaults to false)</param>
        /// <returns>True if port was closed successfully, false if closure was blocked or failed</returns>
        public static bool CloseCurrentPort(bool isForce)
        {
            bool shouldBlock = false;
            bool hadPort;

            lock (_lock)
            {
                hadPort = _currentOpenPort != null;
                // A blocked close changes nothing, so the caller must check the return value.
                if (IsConfigLoading && !isForce)
                {
                    shouldBlock = true;
                }
                else
                {
                    // Set before closing so handlers on the port's event thread back off during
                    // Close.
                    _isClosingPort = true;
                    StopConnectionCheckTimer();

                    if (_currentOpenPort != null)
                    {
                        try
                        {
                            if (_currentOpenPort.IsOpen)
                            {
                                _currentOpenPort.Close();
                            }
                        }
                        catch
                        {
                            // Ignore exceptions
                        }
                        finally
                        {
                            try
                            {
                                // Dispose runs even when Close throws, and the field is cleared
                                // either way.
                                _currentOpenPort.Dispose();
                            }
                            catch
                            {
                                // Ignore exceptions
                            }
                            _currentOpenPort = null;
                        }

                        if (_currentPortInfo != null)
                        {
                            // Info objects are shared with callers, so they see the disconnected
                            // state too.
                            _currentPortInfo.Status = "Disconnected";
                        }
                        _currentPortInfo = null;
                    }
                    _currentSerialPortHelper = null;
                    // Reset to the default source so the next open starts from a known state.
                    _currentOpenSource = PortOpenSource.Dashboard;
                    _isClosingPort = false;
                }
            }

            // Show message box outside the lock to prevent deadlock
            if (shouldBlock)
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                Action showMessage = () =>
                {
                    System.Windows.MessageBox.Show(
                        "Cannot close port! Config loading from device is in progress.",
                        "Port Closure Blocked",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                };

                // Shows directly on the UI thread or with no dispatcher, otherwise queues it so
                // non-UI callers are not blocked.
                if (dispatcher == null || dispatcher.CheckAccess())
                {
                    showMessage();
                }
                else
                {
                    dispatcher.BeginInvoke(showMessage);
                }
                return false;
            }

            // Raise events outside the lock so subscribers can query the manager safely; with no
            // port open (as when OpenPort clears the way) nothing was closed and nothing is raised.
            if (hadPort)
            {
                PortClosed?.Invoke(null, EventArgs.Empty);
                DeviceConnectionStatusChanged?.Invoke(null, EventArgs.Empty);
            }

            return true;
        }

        /// <summary>
        /// Checks if a specific port is currently open by this application
        /// </summary>
        public static bool IsPortOpen(string portName)
        {
            lock (_lock)
            {
                // A port that the OS has closed underneath counts as not open.
                return _currentOpenPort != null &&
                       _currentOpenPort.IsOpen &&
                       _currentOpenPort.PortName.Equals(portName, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Event that fires when data is received
        /// </summary>
        public static event SerialDataReceivedEventHandler? DataReceived;

        /// <summary>
        /// Periodically checks if the connected port is still open.
        /// </summary>
        private static System.Timers.Timer? _connectionCheckTimer;

        /// <summary>
        /// Starts the connection monitoring timer
        /// </summary>
        private static void StartConnectionCheckTimer()
        {
            StopConnectionCheckTimer();
            // Polls every two seconds for a port that has dropped, such as an unplugged USB
            // adapter.
            _connectionCheckTimer = new System.Timers.Timer(2000);
            _connectionCheckTimer.Elapsed += ConnectionCheckTimer_Elapsed;
            _connectionCheckTimer.AutoReset = true;
            _connectionCheckTimer.Enabled = true;
            _connectionCheckTimer.Start();
        }

        /// <summary>
        /// Stops the connection monitoring timer
        /// </summary>
        private static void StopConnectionCheckTimer()
        {
            // Called with the lock held; Stop does not wait for a tick already running, which then
            // finds the port cleared.
            if (_connectionCheckTimer != null)
            {
                _connectionCheckTimer.Stop();
                _connectionCheckTimer.Elapsed -= ConnectionCheckTimer_Elapsed;
                _connectionCheckTimer.Dispose();
                _connectionCheckTimer = null;
            }
        }

        /// <summary>
        /// Checks port availability at regular intervals
        /// </summary>
        private static void ConnectionCheckTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            // Closing is done after releasing the lock because CloseCurrentPort takes the lock
            // itself and raises events.
            bool shouldClose = false;
            lock (_lock)
            {
                if (_currentOpenPort == null)
                {
                    StopConnectionCheckTimer();
                    return;
                }

                // The timer is stopped under the lock so only one tick starts the forced close.
                if (!_currentOpenPort.IsOpen)
                {
                    StopConnectionCheckTimer();
                    shouldClose = true;
                }
            }

            if (shouldClose)
            {
                CloseCurrentPort(true);
            }
        }
    }
}
