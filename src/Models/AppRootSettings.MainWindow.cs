using System.Threading.Tasks;
using LanmeLia.Services;

namespace LanmeLia.Models
{
    /// <summary>
    /// MainWindow's load from the device. An extension rather than a member, so that reflecting
    /// over AppRootSettings (as its JSON serializer does) never loads the WPF window type.
    /// </summary>
    public static class AppRootSettingsMainWindowExtensions
    {
        /// <summary>
        /// Locks the window (MainWindow unlocks it when the load ends) and loads every setting from
        /// the open port, logging through the window's log panel.
        /// </summary>
        public static async Task LoadAllFromDeviceAsync(this AppRootSettings settings, MainWindow mainWindow)
        {
            mainWindow.DisableUIForConfigLoad();
            var port = SerialPortManager.CurrentOpenPort ?? throw new System.InvalidOperationException("No serial port is open.");
            var helper = SerialPortManager.CurrentSerialPortHelper
                         ?? new Helpers.SerialPortHelper(SerialPortManager.CurrentPortInfo?.Version ?? "Unknown");
            await settings.LoadAllFromDeviceAsync(port, helper, mainWindow.AppendLog);
        }
    }
}
