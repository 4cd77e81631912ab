// Stand-in for the Windows Runtime's Windows.Devices.Bluetooth and its Rfcomm namespace, which
// exist only on Windows: the adapter and devices come from the stand-in's device file (see README).
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Foundation;
using Windows.Networking;
using WindowsBluetoothStub;

namespace Windows.Devices.Bluetooth
{
    public sealed class BluetoothAdapter
    {
        private BluetoothAdapter(bool centralRoleSupported) => IsCentralRoleSupported = centralRoleSupported;

        public bool IsCentralRoleSupported { get; }

        /// <summary>Null when the device file has no adapter.</summary>
        public static IAsyncOperation<BluetoothAdapter?> GetDefaultAsync() =>
            new AsyncOperation<BluetoothAdapter?>(() =>
                SimulatedRadio.File.Adapter is { } a ? new BluetoothAdapter(a.CentralRoleSupported) : null);
    }

    public sealed class BluetoothDevice
    {
        private readonly ClassicDevice _device;

        private BluetoothDevice(ClassicDevice device) => _device = device;

        /// <summary>Null when no classic device of the file has this address.</summary>
        public static IAsyncOperation<BluetoothDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress) =>
            new AsyncOperation<BluetoothDevice?>(() =>
                SimulatedRadio.FindByAddress(bluetoothAddress) is { } d ? new BluetoothDevice(d) : null);

        /// <summary>A device whose entry names a frames file offers the serial-port service.</summary>
        public IAsyncOperation<RfcommDeviceServicesResult> GetRfcommServicesForIdAsync(RfcommServiceId serviceId) =>
            new AsyncOperation<RfcommDeviceServicesResult>(() => new RfcommDeviceServicesResult(
                _device.Frames is not null && serviceId.Uuid == RfcommServiceId.SerialPort.Uuid
                    ? [new RfcommDeviceService(new HostName(_device.Address), serviceId.Uuid.ToString("B"))]
                    : []));
    }
}

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public sealed class RfcommServiceId
    {
        private RfcommServiceId(Guid uuid) => Uuid = uuid;

        public Guid Uuid { get; }

        public static RfcommServiceId SerialPort { get; } = new(new Guid("00001101-0000-1000-8000-00805F9B34FB"));
    }

    public sealed class RfcommDeviceService(HostName connectionHostName, string connectionServiceName)
    {
        public HostName ConnectionHostName { get; } = connectionHostName;
        public string ConnectionServiceName { get; } = connectionServiceName;
    }

    public sealed class RfcommDeviceServicesResult(IReadOnlyList<RfcommDeviceService> services)
    {
        public IReadOnlyList<RfcommDeviceService> Services { get; } = services;
    }
}
