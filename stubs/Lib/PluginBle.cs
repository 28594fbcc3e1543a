/*
 * Stand-in for Plugin.BLE (not served). The adapter reports the Bluetooth devices listed in the
 * file that BRINEREX_BLE_DEVICES names, one "address name" line each; a scan announces them one
 * by one and bonding marks a device bonded.
 */
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions
{
    public enum ScanMode { Passive, LowPower, Balanced, LowLatency }
    public enum DeviceBondState { NotSupported, NotBonded, Bonding, Bonded }
    public class ScanFilterOptions { }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; init; }
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IDevice
    {
        Guid Id { get; }
        string? Name { get; }
        object NativeDevice { get; }
        DeviceBondState BondState { get; }
    }

    public interface IAdapter
    {
        ScanMode ScanMode { get; set; }
        bool IsScanning { get; }
        IReadOnlyList<IDevice> DiscoveredDevices { get; }
        IReadOnlyList<IDevice> ConnectedDevices { get; }
        IReadOnlyList<IDevice>? BondedDevices { get; }
        event EventHandler<DeviceEventArgs> DeviceAdvertised;
        Task StartScanningForDevicesAsync(ScanFilterOptions? scanFilterOptions = null, Func<IDevice, bool>? deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default);
        Task StopScanningForDevicesAsync();
        Task BondAsync(IDevice device);
    }
}

namespace Plugin.BLE
{
    public interface IBluetoothLE
    {
        IAdapter Adapter { get; }
    }

    public static class CrossBluetoothLE
    {
        public static IBluetoothLE Current { get; } = new FileBluetoothLE();
    }

    sealed class FileDevice : IDevice
    {
        public required string Address { get; init; }
        public Guid Id => new([.. new byte[10], .. Convert.FromHexString(Address.Replace(":", ""))], bigEndian: true);
        public string? Name { get; init; }
        public object NativeDevice => Address;
        public DeviceBondState BondState { get; set; } = DeviceBondState.NotBonded;
    }

    sealed class FileBluetoothLE : IBluetoothLE, IAdapter
    {
        readonly List<IDevice> _discovered = [];
        readonly List<IDevice> _bonded = [];

        public IAdapter Adapter => this;
        public ScanMode ScanMode { get; set; }
        public bool IsScanning { get; private set; }
        public IReadOnlyList<IDevice> DiscoveredDevices => _discovered.ToList();
        /// <summary>
        /// Always empty here, because this stub has no connect call, unlike Plugin.BLE, which lists
        /// the devices the adapter has connected to.
        /// </summary>
        public IReadOnlyList<IDevice> ConnectedDevices => [];
        public IReadOnlyList<IDevice>? BondedDevices => _bonded.ToList();
        public event EventHandler<DeviceEventArgs>? DeviceAdvertised;

        static IEnumerable<FileDevice> ListedDevices()
        {
            var file = Environment.GetEnvironmentVariable("BRINEREX_BLE_DEVICES");
            if (file is null || !File.Exists(file)) yield break;
            foreach (var line in File.ReadAllLines(file))
            {
                var parts = line.Trim().Split(' ', 2);
                if (parts[0].Length > 0)
                    yield return new FileDevice { Address = parts[0], Name = parts.Length > 1 ? parts[1] : null };
            }
        }

        /// <summary>
        /// The filter options, device filter and duplicate flag are all ignored, and each listed
        /// device not yet discovered or bonded is announced once. The scan then ends when the list
        /// runs out. Plugin.BLE instead reports only devices the filter accepts and scans until it
        /// is stopped, cancelled or times out.
        /// </summary>
        public async Task StartScanningForDevicesAsync(ScanFilterOptions? scanFilterOptions = null, Func<IDevice, bool>? deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default)
        {
            IsScanning = true;
            try
            {
                foreach (var device in ListedDevices())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (_discovered.Concat(_bonded).Any(d => d.Id == device.Id)) continue;
                    _discovered.Add(device);
                    DeviceAdvertised?.Invoke(this, new DeviceEventArgs { Device = device });
                    await Task.Delay(100, cancellationToken);
                }
            }
            finally
            {
                IsScanning = false;
            }
        }

        /// <summary>
        /// Only clears the flag: a scan loop already running keeps announcing devices, where
        /// Plugin.BLE stops the scan itself.
        /// </summary>
        public Task StopScanningForDevicesAsync()
        {
            IsScanning = false;
            return Task.CompletedTask;
        }

        public Task BondAsync(IDevice device)
        {
            if (device is FileDevice fileDevice && fileDevice.BondState != DeviceBondState.Bonded)
            {
                fileDevice.BondState = DeviceBondState.Bonded;
                _discovered.Remove(device);
                _bonded.Add(device);
            }
            return Task.CompletedTask;
        }
    }
}
