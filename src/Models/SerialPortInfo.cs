/*
 * Holds one serial port's settings and the values a device reports through it, as plain properties
 * whose setters store the value and then raise PropertyChanged with that property's name. A bound
 * view therefore refreshes after every assignment. Setters do not compare old and new values, so
 * assigning the value already held still raises the event.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LanmeLia.Models
{
    /// <summary>
    /// A serial port and the device read on it; every setter raises PropertyChanged so bound
    /// views follow the values the device reports.
    /// </summary>
    public class SerialPortInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Every string starts empty rather than null, so bindings and string checks see "" until a
        /// value is assigned.
        /// </summary>
        private string _portName = string.Empty, _description = string.Empty, _status = string.Empty, _imei = string.Empty,
            _version = string.Empty, _iccid = string.Empty, _imsi = string.Empty, _timer = string.Empty, _sends = string.Empty,
            _hbt = string.Empty, _sensorSet = string.Empty, _defenseTime = string.Empty, _timeZone = string.Empty;
        /// <summary>
        /// Stays 0 until a baud rate is assigned.
        /// </summary>
        private int _baudRate;

        public string PortName { get => _portName; set { _portName = value; OnPropertyChanged(); } }
        public string Description { get => _description; set { _description = value; OnPropertyChanged(); } }
        public int BaudRate { get => _baudRate; set { _baudRate = value; OnPropertyChanged(); } }
        /// <summary>
        /// "Connected" or "Disconnected".
        /// </summary>
        public string Status { get => _status; set { _status = value; OnPropertyChanged(); } }
        public string Imei { get => _imei; set { _imei = value; OnPropertyChanged(); } }
        public string Version { get => _version; set { _version = value; OnPropertyChanged(); } }
        public string Iccid { get => _iccid; set { _iccid = value; OnPropertyChanged(); } }
        public string Imsi { get => _imsi; set { _imsi = value; OnPropertyChanged(); } }
        public string Timer { get => _timer; set { _timer = value; OnPropertyChanged(); } }
        public string Sends { get => _sends; set { _sends = value; OnPropertyChanged(); } }
        public string Hbt { get => _hbt; set { _hbt = value; OnPropertyChanged(); } }
        public string SensorSet { get => _sensorSet; set { _sensorSet = value; OnPropertyChanged(); } }
        public string DefenseTime { get => _defenseTime; set { _defenseTime = value; OnPropertyChanged(); } }
        public string TimeZone { get => _timeZone; set { _timeZone = value; OnPropertyChanged(); } }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter passes no
        /// argument. The null-conditional call does nothing while no handler is subscribed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
