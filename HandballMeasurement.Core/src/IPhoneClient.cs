namespace HandballMeasurement.Core;

/// <summary>
/// One connected camera phone. The library's caller owns the transport and hands clients in;
/// RecordingOrchestrator broadcasts through it and ClockSyncServer answers its requests.
/// </summary>
public interface IPhoneClient
{
    bool IsConnected { get; }

    event EventHandler<MessageReceivedEventArgs>? MessageReceived;

    Task SendAsync(Message message, CancellationToken ct = default);
}

/// <summary>A decoded message and the PC monotonic time at which it arrived.</summary>
public sealed class MessageReceivedEventArgs(Message message, long receivedAtPcNs) : EventArgs
{
    public Message Message { get; } = message;

    public long ReceivedAtPcNs { get; } = receivedAtPcNs;
}
