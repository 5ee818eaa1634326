/*
 * Raises events when serial ports appear or disappear, using two WMI device-change queries only as
 * triggers. Each handler re-reads SerialPort.GetPortNames on the main dispatcher and diffs it
 * against the last snapshot. It raises one event per added or removed port name, then replaces the
 * snapshot. Dispose stops both watchers and disposes them even if stopping throws.
 */
using System.IO.Ports;
using System.Management;

namespace Elwig.Helpers;

public sealed class SerialPortWatcher : IDisposable
{
    public event EventHandler<string?>? SerialPortConnected;
    public event EventHandler<string?>? SerialPortDisconnected;

    private readonly ManagementEventWatcher _deviceArrivalWatcher;
    private readonly ManagementEventWatcher _deviceRemovalWatcher;

    /// <summary>
    /// The last known port list. It is read and replaced only inside synchronous main-dispatcher
    /// calls, so the two handlers never update it concurrently.
    /// </summary>
    private string[] _knownPorts;

    public SerialPortWatcher()
    {
        _knownPorts = SerialPort.GetPortNames();

        _deviceArrivalWatcher = new("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2");
        _deviceArrivalWatcher.EventArrived += OnDeviceArrived;

        _deviceRemovalWatcher = new("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3");
        _deviceRemovalWatcher.EventArrived += OnDeviceRemoved;

        _deviceArrivalWatcher.Start();
        _deviceRemovalWatcher.Start();
    }

    private void OnDeviceArrived(object sender, EventArrivedEventArgs evt)
    {
        App.MainDispatcher.Invoke(() => {
            var ports = SerialPort.GetPortNames();
            // One device event can add several ports, and each new name raises its own event.
            foreach (var newPort in ports.Except(_knownPorts).ToArray()) {
                SerialPortConnected?.Invoke(this, newPort);
            }
            _knownPorts = ports;
        });
    }

    private void OnDeviceRemoved(object sender, EventArrivedEventArgs evt)
    {
        App.MainDispatcher.Invoke(() => {
            var ports = SerialPort.GetPortNames();
            foreach (var removedPort in _knownPorts.Except(ports).ToArray()) {
                SerialPortDisconnected?.Invoke(this, removedPort);
            }
            _knownPorts = ports;
        });
    }

    public void Dispose()
    {
        try {
            _deviceArrivalWatcher?.Stop();
            _deviceRemovalWatcher?.Stop();
        } finally {
            _deviceArrivalWatcher?.Dispose();
            _deviceRemovalWatcher?.Dispose();
        }
    }
}
