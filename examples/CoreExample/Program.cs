using System.Text;
using HandballMeasurement.Core;

namespace HandballMeasurement.Examples;

/// <summary>
/// The library caller's part: it owns the phone connections and hands them to the Core. One
/// in-memory phone stands in for a camera phone on the network.
/// </summary>
public static class Program
{
    public static async Task Main()
    {
        var phone = new InMemoryPhone("phone-1");
        var orchestrator = new RecordingOrchestrator(() => new[] { phone });
        var clockSync = new ClockSyncServer(phone);

        await orchestrator.StartAsync("session-1", annotation: "demo");
        await orchestrator.StopAsync("session-1");

        // The phone starts a sync round; its JSON is decoded as it would come off the wire.
        var json = "{\"type\":\"time_sync_request\",\"msg_id\":\"r-1\",\"device_id\":\"phone-1\",\"ts_sent_ns\":123,\"round\":0}";
        Console.WriteLine($"phone-1 -> pc: {json}");
        phone.Receive(MessageCodec.Decode(Encoding.UTF8.GetBytes(json)));
        clockSync.Detach();

        // Camera phones advertise the service UUID over BLE; the stand-in reads them from its device file.
        using var scanner = new BLEScanner();
        scanner.Discovered += (_, d) => Console.WriteLine($"camera discovered: {d.LocalName} {d.AddressHex} rssi={d.Rssi}");
        scanner.Start();
        await Task.Delay(500);
        scanner.Stop();
    }
}

internal sealed class InMemoryPhone(string deviceId) : IPhoneClient
{
    public bool IsConnected => true;

    public event EventHandler<MessageReceivedEventArgs>? MessageReceived;

    public Task SendAsync(Message message, CancellationToken ct = default)
    {
        Console.WriteLine($"pc -> {deviceId}: {MessageCodec.EncodeString(message)}");
        return Task.CompletedTask;
    }

    public void Receive(Message message) =>
        MessageReceived?.Invoke(this, new MessageReceivedEventArgs(message, MonotonicClock.NowNs()));
}
