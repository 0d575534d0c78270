/*
 * Lists the machine's COM ports in a grid and lets the user open or close each one through
 * SerialPortManager. Port names come from a WMI query of Plug and Play devices, merged with the
 * serial port names the system reports, then sorted and turned into display rows. While the view
 * is loaded it listens for the manager's open and close events and refreshes each row's IsOpen
 * flag. The grid handlers keep it from holding any selection or current cell, so it acts as a
 * plain list whose only action is the per-row button.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LanmeLia.Helpers;
using LanmeLia.Models;
using LanmeLia.Services;

namespace LanmeLia.Controls
{
    public partial class ComPortToolView : UserControl
    {
        /// <summary>
        /// Refreshing clears and refills this same instance rather than replacing it, so the grid's
        /// binding keeps tracking one collection.
        /// </summary>
        public ObservableCollection<ComPortToolRow> ComPortRows { get; } = new ObservableCollection<ComPortToolRow>();

        public ComPortToolView()
        {
            InitializeComponent();
            // The view is its own DataContext so the XAML can bind straight to ComPortRows.
            DataContext = this;
            Loaded += ComPortToolView_Loaded;
            Unloaded += ComPortToolView_Unloaded;
        }

        private void ComPortToolView_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribed on Loaded and removed on Unloaded, so each load/unload cycle adds and
            // removes exactly one handler and a view taken out of the tree stops reacting to port
            // changes.
            SerialPortManager.PortOpened += SerialPortManager_PortStatusChanged;
            SerialPortManager.PortClosed += SerialPortManager_PortStatusChanged;
            // Each load re-queries the system, so ports plugged in while the view was hidden
            // appear when it is shown again.
            RefreshComPortRows();
        }

        private void ComPortToolView_Unloaded(object sender, RoutedEventArgs e)
        {
            SerialPortManager.PortOpened -= SerialPortManager_PortStatusChanged;
            SerialPortManager.PortClosed -= SerialPortManager_PortStatusChanged;
        }

        private void RefreshComPorts_Click(object sender, RoutedEventArgs e)
        {
            RefreshComPortRows();
        }

        private void SerialPortManager_PortStatusChanged(object sender, EventArgs e)
        {
            // The update is queued on this view's dispatcher, so rows are changed on the UI thread
            // whichever thread raised the event.
            Dispatcher.BeginInvoke(new Action(UpdateOpenStates));
        }

        /// <summary>
        /// Swallows clicks on cells and empty grid space and clears the selection; clicks inside a
        /// Button, ScrollBar or column header pass through, so the row buttons, scrolling and
        /// header clicks still work.
        /// </summary>
        private void ComPortsGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is DataGrid grid))
                return;

            if (IsInInteractiveControl(e.OriginalSource as DependencyObject))
                return;

            e.Handled = true;
            grid.UnselectAll();
        }

        private void ComPortsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(sender is DataGrid grid))
                return;

            // Any selection that still gets through, for example from the keyboard, is dropped at
            // once.
            if (grid.SelectedItems.Count > 0 || grid.SelectedItem != null)
            {
                grid.UnselectAll();
                grid.SelectedItem = null;
            }
        }

        private void ComPortsGrid_CurrentCellChanged(object sender, EventArgs e)
        {
            if (!(sender is DataGrid grid))
                return;

            if (grid.CurrentCell.Item != null)
            {
                // Resetting to an empty DataGridCellInfo removes the current-cell focus marker as
                // soon as one is set.
                grid.CurrentCell = new DataGridCellInfo();
            }
        }

        /// <summary>
        /// Acts as a toggle. If the row's port is open it is closed, and it is logged only when the
        /// close succeeds. Otherwise, if another port is open, the user must confirm; on Yes the
        /// method goes straight to OpenPort.
        /// </summary>
        private void OpenComPort_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button) || !(button.CommandParameter is ComPortToolRow row))
                return;

            if (SerialPortManager.IsPortOpen(row.PortName))
            {
                var closed = SerialPortManager.CloseCurrentPort();
                // Row states are refreshed even when the close fails, so each button reflects what
                // the manager reports.
                UpdateOpenStates();
                ClearGridSelection();
                if (closed)
                {
                    var mainWindow = Window.GetWindow(this) as MainWindow;
                    mainWindow?.AppendLog($"[COM TOOL] Closed {row.DisplayText}");
                    mainWindow?.ShowNotification($"Closed {row.PortName}");
                }
                return;
            }

            var currentPort = SerialPortManager.CurrentPortInfo;
            // The comparison ignores case, so "com3" and "COM3" count as the same port and cause
            // no prompt.
            if (currentPort != null && !currentPort.PortName.Equals(row.PortName, StringComparison.OrdinalIgnoreCase))
            {
                var result = MessageBox.Show(
                    $"A different port is open ({currentPort.PortName}). Close it and open {row.PortName}?",
                    "Open COM Port",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                    return;
            }

            try
            {
                // The info record gets the default baud rate and placeholder status, IMEI and
                // version values. PortOpenSource.ComTool marks the open as coming from this tool.
                SerialPortManager.OpenPort(new SerialPortInfo
                {
                    PortName = row.PortName,
                    Description = row.DeviceName,
                    BaudRate = AppConstants.SERIAL_PORT_DEFAULT_BAUD_RATE,
                    Status = "Disconnected",
                    Imei = "Unknown",
                    Version = "Unknown"
                }, AppConstants.SERIAL_PORT_DEFAULT_BAUD_RATE, PortOpenSource.ComTool);

                UpdateOpenStates();
                ClearGridSelection();
                var mainWindow = Window.GetWindow(this) as MainWindow;
                mainWindow?.AppendLog($"[COM TOOL] Opened {row.DisplayText}");
                mainWindow?.ShowNotification($"Opened {row.PortName}");
            }
            catch (Exception ex)
            {
                var mainWindow = Window.GetWindow(this) as MainWindow;
                mainWindow?.AppendLog($"[COM TOOL] Failed to open {row.PortName}: {ex.Message}");
                mainWindow?.ShowNotification($"Failed to open {row.PortName}: {ex.Message}");
            }
        }

        private void ClearGridSelection()
        {
            // Uses the named grid from the XAML when there is one; otherwise walks up the visual
            // tree from this view.
            var grid = ComPortsGrid ?? FindAncestor<DataGrid>(this);
            if (grid == null)
                return;

            grid.UnselectAll();
        }

        /// <summary>
        /// Returns the first element of type T, starting with current itself and then each visual
        /// parent, or null once the root is passed.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current)
            where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T typed)
                    return typed;

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        /// <summary>
        /// True when the source or any visual ancestor is a Button, ScrollBar or column header; a
        /// click on a TextBlock inside a row's button returns true by way of its parent chain.
        /// </summary>
        private static bool IsInInteractiveControl(DependencyObject? source)
        {
            while (source != null)
            {
                if (source is Button ||
                    source is System.Windows.Controls.Primitives.ScrollBar ||
                    source is System.Windows.Controls.Primitives.DataGridColumnHeader)
                    return true;

                source = VisualTreeHelper.GetParent(source);
            }

            return false;
        }

        private void RefreshComPortRows()
        {
            // The new list is built before the collection is cleared, so the slow WMI query does
            // not run while the grid shows no rows.
            var rows = GetAllSystemComPorts();
            ComPortRows.Clear();
            foreach (var row in rows)
                ComPortRows.Add(row);

            UpdateOpenStates();
        }

        private void UpdateOpenStates()
        {
            foreach (var row in ComPortRows)
            {
                // Every row is asked again, so this one pass reflects whichever port the manager
                // currently has open.
                row.IsOpen = SerialPortManager.IsPortOpen(row.PortName);
            }
        }

        private static List<ComPortToolRow> GetAllSystemComPorts()
        {
            // Keys ignore case, so the same port reported as "COM3" and "com3" by the two sources
            // is kept once.
            var items = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // The query matches device names that contain "(COM" and gives up after 10
                // seconds. Any failure is swallowed, which leaves only the port names from the
                // second source.
                using var searcher = new System.Management.ManagementObjectSearcher("root\\CIMV2", "SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'", new System.Management.EnumerationOptions
                {
                    Timeout = TimeSpan.FromSeconds(10)
                });

                foreach (System.Management.ManagementBaseObject mo in searcher.Get())
                {
                    var fullName = mo["Name"]?.ToString() ?? string.Empty;
                    var port = ExtractPortName(fullName);
                    // When a device name is found more than once for the same port, the first one
                    // is kept.
                    if (!string.IsNullOrWhiteSpace(port) && !items.ContainsKey(port))
                        items[port] = fullName;
                }
            }
            catch
            {
            }

            foreach (var port in System.IO.Ports.SerialPort.GetPortNames())
            {
                // Ports known only by name get the name itself as device name; FormatDisplayText
                // then shows them as "Unknown Device".
                if (!items.ContainsKey(port))
                    items[port] = port;
            }

            return items
                .Select(kvp => new ComPortToolRow
                {
                    PortName = kvp.Key.ToUpperInvariant(),
                    DeviceName = kvp.Value,
                    DisplayText = FormatDisplayText(kvp.Key, kvp.Value)
                })
                .OrderBy(x => ParsePortNumber(x.PortName))
                .ThenBy(x => x.PortName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Rebuilds a name like "USB Serial Device (com3)" as "(COM3) USB Serial Device", taking
        /// the port from the name itself. With no trailing "(COMn)", the device name follows the
        /// port unless it is empty or equal to the port, which gives "(COM3) Unknown Device".
        /// </summary>
        private static string FormatDisplayText(string portName, string fullName)
        {
            var match = System.Text.RegularExpressions.Regex.Match(fullName ?? string.Empty, @"^(.*)\((COM\d+)\)\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (match.Success)
            {
                var actualPort = match.Groups[2].Value.ToUpperInvariant();
                var friendlyName = match.Groups[1].Value.Trim();
                return $"({actualPort}) {friendlyName}";
            }

            // An empty port name is shown as "COM?".
            var safePort = string.IsNullOrWhiteSpace(portName) ? "COM?" : portName.ToUpperInvariant();

            if (!string.IsNullOrWhiteSpace(fullName) && !fullName.Equals(portName, StringComparison.OrdinalIgnoreCase))
                return $"({safePort}) {fullName.Trim()}";

            return $"({safePort}) Unknown Device";
        }

        /// <summary>
        /// Prefers a parenthesised port such as "Modem (com7)", giving "COM7". Otherwise it takes a
        /// standalone COMn word, and it returns an empty string when there is none, which the
        /// caller skips.
        /// </summary>
        private static string ExtractPortName(string value)
        {
            var completeMatch = System.Text.RegularExpressions.Regex.Match(value ?? string.Empty, @"\((COM\d+)\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (completeMatch.Success)
                return completeMatch.Groups[1].Value.ToUpperInvariant();

            var genericMatch = System.Text.RegularExpressions.Regex.Match(value ?? string.Empty, @"\b(COM\d+)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return genericMatch.Success ? genericMatch.Groups[1].Value.ToUpperInvariant() : string.Empty;
        }

        private static int ParsePortNumber(string portName)
        {
            var match = System.Text.RegularExpressions.Regex.Match(portName ?? string.Empty, @"COM(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // "COM12" gives 12. No digits, or a number too large for int, gives int.MaxValue so
            // the port sorts last.
            return match.Success && int.TryParse(match.Groups[1].Value, out var value) ? value : int.MaxValue;
        }
    }
}
