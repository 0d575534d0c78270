/*
 * Holds one device's upgrade state (ports, identity, version, progress and status text) as
 * bindable strings. Each setter stores the value and then raises PropertyChanged with that
 * property's name, so bound views refresh. It raises the event even when the new value equals the
 * old one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LanmeLia.Controls.Models
{
    public class UpgradeTask : INotifyPropertyChanged
    {
        private string _atPort, _replPort, _imei, _version, _hardwareId, _upgradeProgressText, _upgradeStatus;
        public string ATPort { get => _atPort; set { _atPort = value; OnPropertyChanged(); } }
        public string REPLPort { get => _replPort; set { _replPort = value; OnPropertyChanged(); } }
        public string IMEI { get => _imei; set { _imei = value; OnPropertyChanged(); } }
        public string Version { get => _version; set { _version = value; OnPropertyChanged(); } }
        public string HardwareId { get => _hardwareId; set { _hardwareId = value; OnPropertyChanged(); } }
        public string UpgradeProgressText { get => _upgradeProgressText; set { _upgradeProgressText = value; OnPropertyChanged(); } }
        public string UpgradeStatus { get => _upgradeStatus; set { _upgradeStatus = value; OnPropertyChanged(); } }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name. The null-conditional invoke does
        /// nothing when no handler is attached.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => 
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
