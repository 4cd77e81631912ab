using System.Runtime.Versioning;
using HandballMeasurement.Core;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;

namespace HandballMeasurement.App;

/// <summary>One line of the sensor's stream as sent, stamped with the PC monotonic time of its arrival.</summary>
public sealed record BallSensorFrame(long ReceivedAtPcNs, string Line);

/// <summary>
/// Connects to the ball sensor's RFCOMM serial-port service and raises FrameReceived for each
/// newline-ended line it sends, on a reading thread.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public sealed class BallSensorClient : IAsyncDisposable
{
    private readonly ulong _address;
    private readonly string _displayName;
    private volatile bool _disposing;
    private StreamSocket? _socket;
    private Task? _reading;

    public event EventHandler<string>? Log;
    public event EventHandler? Connected;
    public event EventHandler? Disconnected;
    public event EventHandler<BallSensorFrame>? FrameReceived;

    public BallSensorClient(ulong address, string displayName)
    {
        _address = address;
        _displayName = displayName;
    }

    /// <summary>
    /// Gives false, with a Log line, when the device, its serial-port service or the connection
    /// cannot be had.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationToken ct)
    {
        StreamReader reader;
        try
        {
            var device = await BluetoothDevice.FromBluetoothAddressAsync(_address).AsTask(ct);
            if (device is null)
            {
                Log?.Invoke(this, $"device {_address:X12} not found");
                return false;
            }

            var services = await device.GetRfcommServicesForIdAsync(RfcommServiceId.SerialPort).AsTask(ct);
            var service = services.Services.FirstOrDefault();
            if (service is null)
            {
                Log?.Invoke(this, $"{_displayName} offers no serial-port service");
                return false;
            }

            _socket = new StreamSocket();
            await _socket.ConnectAsync(service.ConnectionHostName, service.ConnectionServiceName).AsTask(ct);
            reader = new StreamReader(_socket.InputStream.AsStreamForRead());
        }
        catch (Exception ex)
        {
            Log?.Invoke(this, $"connect to {_displayName} failed: {ex.Message}");
            return false;
        }

        Log?.Invoke(this, $"connected to {_displayName} ({_address:X12})");
        Connected?.Invoke(this, EventArgs.Empty);
        _reading = Task.Run(() => ReadLoop(reader));
        return true;
    }

    private void ReadLoop(StreamReader reader)
    {
        string reason;
        try
        {
            for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine())
                FrameReceived?.Invoke(this, new BallSensorFrame(MonotonicClock.NowNs(), line));
            reason = "stream ended";
        }
        catch (Exception ex)
        {
            reason = $"read failed: {ex.Message}";
        }

        // Disposing ends the reading on purpose; only an end or failure of the stream is reported.
        if (_disposing) return;
        Log?.Invoke(this, $"{_displayName} disconnected: {reason}");
        Disconnected?.Invoke(this, EventArgs.Empty);
    }

    public async ValueTask DisposeAsync()
    {
        _disposing = true;
        _socket?.Dispose();
        if (_reading is not null) await _reading.ConfigureAwait(false);
    }
}
