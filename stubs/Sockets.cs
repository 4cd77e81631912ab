// Stand-in for the Windows Runtime's stream socket and stream types, which exist only on Windows:
// a connection to a device's serial-port service reads its frames file (see README).
using System.Text;
using Windows.Foundation;
using Windows.Storage.Streams;
using WindowsBluetoothStub;

namespace Windows.Networking
{
    public sealed class HostName(string hostName)
    {
        public string RawName { get; } = hostName;
    }
}

namespace Windows.Networking.Sockets
{
    public sealed class StreamSocket : IDisposable
    {
        private FrameStream? _stream;

        public IInputStream InputStream => _stream ?? throw new InvalidOperationException("socket is not connected");

        /// <summary>Fails unless a device of this address offers the serial-port service.</summary>
        public IAsyncAction ConnectAsync(HostName remoteHostName, string remoteServiceName) =>
            new AsyncOperation<bool>(() =>
            {
                var device = SimulatedRadio.FindByAddress(SimulatedRadio.ParseAddress(remoteHostName.RawName));
                if (device?.Frames is null) throw new IOException($"no serial-port service at {remoteHostName.RawName}");
                _stream = new FrameStream(File.ReadAllLines(device.Frames), device.FrameIntervalMs);
                return true;
            });

        public void Dispose() => _stream?.Dispose();
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>
    /// In the Windows Runtime, IInputStream declares ReadAsync; in this stub it declares nothing,
    /// and all reading goes through the Stream that AsStreamForRead returns.
    /// </summary>
    public interface IInputStream : IDisposable;

    /// <summary>Sends one line of the frames file each interval, newline-ended; ends after the last
    /// line or once the socket is closed.</summary>
    internal sealed class FrameStream(string[] lines, int intervalMs) : Stream, IInputStream
    {
        private readonly ManualResetEventSlim _closed = new();
        private byte[] _pending = [];
        private int _offset;
        private int _nextLine;

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_offset == _pending.Length)
            {
                if (_nextLine == lines.Length || _closed.Wait(intervalMs)) return 0;
                _pending = Encoding.UTF8.GetBytes(lines[_nextLine++] + "\n");
                _offset = 0;
            }
            var n = Math.Min(count, _pending.Length - _offset);
            Array.Copy(_pending, _offset, buffer, offset, n);
            _offset += n;
            return n;
        }

        protected override void Dispose(bool disposing)
        {
            _closed.Set();
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        /// <summary>
        /// Unlike the library method, which wraps the stream in an adapter, this stub only casts,
        /// so it works only on a FrameStream.
        /// </summary>
        public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream) => (Stream)windowsRuntimeStream;
    }
}
