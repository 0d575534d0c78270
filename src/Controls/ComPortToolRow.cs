/*
 * Row model for one serial port in a bound list: the name and display strings are fixed when the
 * row is created, while IsOpen can change and its setter notifies bindings.
 */
using System.ComponentModel;

namespace LanmeLia.Controls;

/// <summary>
/// 串口行项：按钮文案（Open/Close）与 IsOpen 保持一致。
/// 使用非可空 bool 作为模板绑定源。
/// </summary>
public sealed class ComPortToolRow : INotifyPropertyChanged
{
    public string PortName { get; init; } = string.Empty;

    public string DeviceName { get; init; } = string.Empty;

    public string DisplayText { get; init; } = string.Empty;

    private bool _isOpen;
    public bool IsOpen
    {
        get => _isOpen;
        set
        {
            if (_isOpen == value)
                return;
            _isOpen = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOpen)));
            // OpenButtonText has no field of its own and is computed from IsOpen, so bound buttons
            // only refresh their label through this second notice.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OpenButtonText)));
        }
    }

    public string OpenButtonText => IsOpen ? "Close" : "Open";

    public event PropertyChangedEventHandler? PropertyChanged;
}
