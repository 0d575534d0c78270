using System.Diagnostics;
using System.IO.Ports;
using System.Text.Json;
using LanmeLia.Helpers;

namespace LanmeLia.Tests;

/// <summary>
/// Starts stubs/fake_device.py with the given replies and stops it on Dispose. The stand-in also
/// ends by itself when this process goes, since it exits when its standard input closes.
/// SerialPortHelper keeps a read profile per port name and pty numbers are reused, so each device
/// is opened through a link of its own name.
/// </summary>
public sealed class FakeDevice : IDisposable
{
    private readonly Process _process;
    private readonly string _repliesFile;
    private readonly string _link;

    /// <summary>The path to open as the device's port (a link to its pseudo-terminal).</summary>
    public string PortPath => _link;

    public FakeDevice(IDictionary<string, string> replies)
    {
        _repliesFile = Path.GetTempFileName();
        File.WriteAllText(_repliesFile, JsonSerializer.Serialize(replies));
        var start = new ProcessStartInfo("python3")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(FindScript());
        start.ArgumentList.Add(_repliesFile);
        _process = Process.Start(start)!;
        string pty = _process.StandardOutput.ReadLine()
            ?? throw new InvalidOperationException("fake_device.py printed no pty path");
        _link = Path.Combine(Path.GetTempPath(), "fakedev-" + Guid.NewGuid().ToString("N"));
        File.CreateSymbolicLink(_link, pty);
    }

    /// <summary>A port set up as SerialPortManager.OpenPort sets it, already open.</summary>
    public SerialPort OpenPort()
    {
        var port = new SerialPort(PortPath, AppConstants.SERIAL_PORT_DEFAULT_BAUD_RATE, AppConstants.SERIAL_PORT_DEFAULT_PARITY, AppConstants.SERIAL_PORT_DEFAULT_DATA_BITS, AppConstants.SERIAL_PORT_DEFAULT_STOP_BITS) { ReadTimeout = AppConstants.SERIAL_PORT_READ_TIMEOUT_MS, WriteTimeout = AppConstants.SERIAL_PORT_WRITE_TIMEOUT_MS };
        port.Open();
        return port;
    }

    private static string FindScript()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string path = Path.Combine(dir.FullName, "stubs", "fake_device.py");
            if (File.Exists(path)) return path;
        }
        throw new FileNotFoundException("stubs/fake_device.py not found above " + AppContext.BaseDirectory);
    }

    public void Dispose()
    {
        try { _process.Kill(); _process.WaitForExit(); } catch (InvalidOperationException) { }
        _process.Dispose();
        File.Delete(_repliesFile);
        File.Delete(_link);
    }
}
