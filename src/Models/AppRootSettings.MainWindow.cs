using System.Threading.Tasks;
using LanmeLia.Services;

namespace LanmeLia.Models
{
    public partial class AppRootSettings
    {
        /// <summary>
        /// Locks the window (MainWindow unlocks it when the load ends) and loads every setting from
        /// the open port, logging through the window's log panel.
        /// </summary>
        public async Task LoadAllFromDeviceAsync(MainWindow mainWindow)
        {
            mainWindow.DisableUIForConfigLoad();
            var port = SerialPortManager.CurrentOpenPort ?? throw new System.InvalidOperationException("No serial port is open.");
            var helper = SerialPortManager.CurrentSerialPortHelper
                         ?? new Helpers.SerialPortHelper(SerialPortManager.CurrentPortInfo?.Version ?? "Unknown");
            await LoadAllFromDeviceAsync(port, helper, mainWindow.AppendLog);
        }
    }
}
