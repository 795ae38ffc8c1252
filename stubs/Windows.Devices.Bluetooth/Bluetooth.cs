// Stand-in for the Windows Bluetooth LE stack (adapter, radio, advertisement watcher, device),
// which cannot run here. Only the members the program calls; async members return Task. The radio
// is on while the environment variable BLE_STANDIN_FEED names an existing file or FIFO; a started
// watcher reports one advertisement from a device named by BLE_STANDIN_NAME. See GattStandIn.cs
// for the instrument that device plays.
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Foundation;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Devices.Radios
{
    public enum RadioState { Unknown, On, Off, Disabled }

    public class Radio
    {
        public RadioState State { get; internal set; }
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode { Cached, Uncached }

    public enum BluetoothConnectionStatus { Disconnected, Connected }

    public class BluetoothAdapter
    {
        internal static string FeedPath => Environment.GetEnvironmentVariable("BLE_STANDIN_FEED");

        public static Task<BluetoothAdapter> GetDefaultAsync()
        {
            return Task.FromResult(new BluetoothAdapter());
        }

        public Task<Radio> GetRadioAsync()
        {
            var isOn = File.Exists(FeedPath);
            return Task.FromResult(new Radio { State = isOn ? RadioState.On : RadioState.Off });
        }
    }

    public class BluetoothLEDevice : IDisposable
    {
        private readonly GattDeviceService[] services;

        private BluetoothLEDevice()
        {
            services = new[] { new GattDeviceService(GattDeviceService.OtherServiceUuid, this), new GattDeviceService(GattDeviceService.UartServiceUuid, this) };
        }

        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            return Task.FromResult(bluetoothAddress == Advertisement.BluetoothLEAdvertisementWatcher.StandInAddress ? new BluetoothLEDevice() : null);
        }

        public BluetoothConnectionStatus ConnectionStatus { get; private set; } = BluetoothConnectionStatus.Connected;

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        internal bool IsDisposed { get; private set; }

        public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            return Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Success, services));
        }

        /// <summary>
        /// Called by the instrument when its feed ends: the link drops.
        /// </summary>
        internal void Disconnect()
        {
            ConnectionStatus = BluetoothConnectionStatus.Disconnected;
            ConnectionStatusChanged?.Invoke(this, null);
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode { Passive, Active }

    public class BluetoothLEAdvertisement
    {
        public string LocalName { get; internal set; }
    }

    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        public BluetoothLEAdvertisement Advertisement { get; internal set; }

        public ulong BluetoothAddress { get; internal set; }
    }

    public class BluetoothLEAdvertisementWatcher
    {
        internal const ulong StandInAddress = 0x0004A3C0FFEE;
        private bool isStarted;

        public BluetoothLEScanningMode ScanningMode { get; set; }

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        /// <summary>
        /// Reports the stand-in device once, 100 ms later as an advertising interval would, unless
        /// stopped before then.
        /// </summary>
        public void Start()
        {
            isStarted = true;
            var args = new BluetoothLEAdvertisementReceivedEventArgs
            {
                Advertisement = new BluetoothLEAdvertisement { LocalName = Environment.GetEnvironmentVariable("BLE_STANDIN_NAME") },
                BluetoothAddress = StandInAddress
            };
            Task.Delay(100).ContinueWith(_ =>
            {
                if (isStarted)
                {
                    Received?.Invoke(this, args);
                }
            });
        }

        public void Stop()
        {
            isStarted = false;
        }
    }
}
