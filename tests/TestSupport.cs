using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Application = System.Windows.Forms.Application;
using Button = System.Windows.Forms.Button;
using Control = System.Windows.Forms.Control;
using WindowsFormsSynchronizationContext = System.Windows.Forms.WindowsFormsSynchronizationContext;
using HandballMeasurement.Core;

// The device file is named by a process-wide variable and Windows Forms wants one UI thread.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace HandballMeasurement.Tests;

/// <summary>The caller's part of the library: a phone client that records what is sent to it.</summary>
internal sealed class RecordingPhoneClient(bool isConnected = true, bool throws = false) : IPhoneClient
{
    public List<Message> Sent { get; } = new();
    public bool IsConnected => isConnected;
    public event EventHandler<MessageReceivedEventArgs>? MessageReceived;

    public Task SendAsync(Message message, CancellationToken ct = default)
    {
        if (throws) throw new IOException("socket closed");
        lock (Sent) Sent.Add(message);
        return Task.CompletedTask;
    }

    public void Receive(Message message, long receivedAtPcNs) =>
        MessageReceived?.Invoke(this, new MessageReceivedEventArgs(message, receivedAtPcNs));
}

internal static class TestSupport
{
    public static string NewTempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "hm-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Writes a device file for the Bluetooth stand-in and points it there: a paired sensor with
    /// 10 frames, an unpaired one asking for PIN 0000, one asking for PIN 1234, one without
    /// serial-port service, and three LE advertisers.
    /// </summary>
    public static string UseDeviceFile(bool adapter = true)
    {
        var dir = NewTempDir();
        File.WriteAllLines(Path.Combine(dir, "frames.txt"), Enumerable.Range(0, 10).Select(i => $"{i},\"x\",9.8"));
        object Device(string mac, string name, bool paired, string kind, string? pin, bool frames) => new
        {
            id = "BT-" + mac, address = mac, name, paired, connected = paired, pairingKind = kind, pin,
            frames = frames ? "frames.txt" : null, frameIntervalMs = 20,
        };
        var file = new
        {
            adapter = adapter ? new { centralRoleSupported = true } : null,
            classicDevices = new[]
            {
                Device("00:11:22:33:44:55", "Sensor-A", true, "ConfirmOnly", null, true),
                Device("00:11:22:33:44:66", "Sensor-B", false, "ProvidePin", "0000", true),
                Device("00:11:22:33:44:77", "Sensor-C", false, "ProvidePin", "1234", true),
                Device("00:11:22:33:44:88", "Headset", true, "ConfirmOnly", null, false),
            },
            advertisers = new object[]
            {
                new { address = "A4:C1:38:00:00:01", localName = "Camera-1", rssi = -48, serviceUuids = new[] { BLEScanner.ServiceUUID } },
                new { address = "A4:C1:38:00:00:02", rssi = -61, serviceUuids = new[] { BLEScanner.ServiceUUID } },
                new { address = "F0:00:00:00:00:03", localName = "Watch", rssi = -70, serviceUuids = new[] { Guid.NewGuid() } },
            },
        };
        var path = Path.Combine(dir, "devices.json");
        File.WriteAllText(path, JsonSerializer.Serialize(file));
        Environment.SetEnvironmentVariable("BLUETOOTH_STUB_DEVICES", path);
        return path;
    }

    /// <summary>Polls until the condition holds, pumping Windows Forms messages when on a UI thread.</summary>
    public static void WaitUntil(Func<bool> condition, int timeoutMs = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not met");
            if (SynchronizationContext.Current is WindowsFormsSynchronizationContext) Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Runs the body on its own STA thread with the Windows Forms synchronization context.</summary>
    public static void OnUiThread(Action body)
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try { body(); }
            catch (Exception ex) { failure = ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    public static Button Button(Control root, string text) => All(root).OfType<Button>().Single(b => b.Text == text);

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;
}
