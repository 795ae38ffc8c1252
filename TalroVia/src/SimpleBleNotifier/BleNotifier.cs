/*
 * Connects to a Bluetooth LE device chosen by caller-supplied filters and forwards notifications
 * from one of its characteristics as byte arrays. When an advertisement passes deviceFilter,
 * Watcher_ReceivedAsync opens the device by address and RegisterNotificationTaskCore picks the
 * first matching service and characteristic, then enables notifications on it. A failed step, or a
 * link lost after setup, goes through ResetWatcher, which calls CleanupAll and then StartWatcher.
 * An exception in the advertisement or connection handlers calls Stop instead. Status is guarded
 * by synclock, and StatusChanged is raised only when the value actually changes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using System.Runtime.InteropServices.WindowsRuntime;


namespace SimpleBleNotifier
{
    /// <summary>
    /// Connected is set once notifications are enabled, Connecting when an established link drops,
    /// and Disconnected at construction and on Stop.
    /// </summary>
    public enum BleStatus { Connecting, Connected, Disconnected }

    public partial class BleNotifier
    {
        /// <summary>
        /// Called for each advertisement passed to Watcher_ReceivedAsync; the first one that
        /// returns true starts a connection attempt.
        /// </summary>
        private readonly Func<BluetoothLEAdvertisementReceivedEventArgs, bool> deviceFilter;
        /// <summary>
        /// Used with FirstOrDefault, so the first matching service wins; if none matches, searching
        /// restarts.
        /// </summary>
        private readonly Func<GattDeviceService, bool> serviceFilter;
        private readonly Func<GattCharacteristic, bool> characteristicFilter;

        /// <summary>
        /// Optional; when it is null, Log does nothing.
        /// </summary>
        private readonly Action<string> log;
        private void Log(string message)
        {
            log?.Invoke(message);
        }

        private BluetoothLEAdvertisementWatcher watcher;
        /// <summary>
        /// Compared by reference in BleDevice_ConnectionStatusChanged, so events from a device that
        /// has since been replaced are ignored.
        /// </summary>
        BluetoothLEDevice bleDevice;
        GattDeviceService service;
        GattCharacteristic characteristic;

        /// <summary>
        /// Guards only _status; the device, service and characteristic fields are not locked.
        /// </summary>
        object synclock = new object();
        BleStatus _status;
        public BleStatus Status
        {
            get
            {
                lock (synclock)
                    return _status;
            }
            private set
            {
                lock (synclock)
                {
                    // Setting the value it already holds returns early, so calling Stop twice
                    // raises StatusChanged only once.
                    if (value == _status)
                        return;
                    _status = value;
                }
                // Raised outside the lock so a handler can read Status without deadlocking; each
                // event reports the value it set, even when a concurrent change follows.
                StatusChanged?.Invoke(value);
            }
        }

        public BleNotifier(Func<BluetoothLEAdvertisementReceivedEventArgs, bool> deviceFilter,
            Func<GattDeviceService, bool> serviceFilter,
            Func<GattCharacteristic, bool> characteristicFilter,
            Action<string> log = null)
        {
            // All three filters are required; only log may be null.
            this.deviceFilter = deviceFilter ?? throw new ArgumentNullException(nameof(deviceFilter));
            this.serviceFilter = serviceFilter ?? throw new ArgumentNullException(nameof(serviceFilter));
            this.characteristicFilter = characteristicFilter ?? throw new ArgumentNullException(nameof(characteristicFilter));
            this.log = log;

            // Assigned to the field directly, so no StatusChanged event is raised during
            // construction.
            _status = BleStatus.Disconnected;
        }

        private void ResetWatcher()
        {
            CleanupAll();
            StartWatcher();
        }

        /// <summary>
        /// Because this method is async void, the Task.Run in Watcher_ReceivedAsync completes at
        /// its first await, not when setup ends. Its own catch blocks are the only place its errors
        /// are handled.
        /// </summary>
        private async void RegisterNotificationTaskCore()
        {
            Log("RegisterNotificationTaskCore() {");
            try
            {
                // Uncached asks the device for its services instead of using the system cache.
                var servicesResult = await bleDevice.GetGattServicesAsync(BluetoothCacheMode.Uncached);
                if (servicesResult.Status != GattCommunicationStatus.Success)
                {
                    Log($"error: servicesResult.Status == {servicesResult.Status}");
                    ResetWatcher();
                    return;
                }
                Log("services listed");

                service = servicesResult.Services.FirstOrDefault(serviceFilter);
                if (service == null)
                {
                    Log("service is null");
                    ResetWatcher();
                    return;
                }
                Log("service found");

                // Every service except the chosen one is disposed; they are compared by reference.
                servicesResult.Services.Where(s => s != service).ToList().ForEach(s => s.Dispose());
                Log("other services disposed");

                var characteristicsResult = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
                if (characteristicsResult.Status != GattCommunicationStatus.Success)
                {
                    Log("characteristicsResult.Status != GattCommunicationStatus.Success");
                    ResetWatcher();
                    return;
                }
                Log("characteristics listed");

                characteristic = characteristicsResult.Characteristics.FirstOrDefault(characteristicFilter);
                if (characteristic == null)
                {
                    ResetWatcher();
                    return;
                }
                Log("characteristics found");

                GattCommunicationStatus communicationStatus;
                // The inner try lets a throw from the descriptor write get its own log line; both
                // this path and a non-success status reset the search.
                try
                {
                    communicationStatus = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                }
                catch (Exception exc)
                {
                    Log($"characteristic.WriteClientCharacteristicConfigurationDescriptorAsync throws: {exc}");
                    ResetWatcher();
                    return;
                }

                if (communicationStatus != GattCommunicationStatus.Success)
                {
                    Log("communicationStatus != GattCommunicationStatus.Success");
                    ResetWatcher();
                    return;
                }

                Log("characteristics notify subscribed");

                // Connected is reported only after the Notify write succeeds.
                Status = BleStatus.Connected;

                characteristic.ValueChanged += Characteristic_ValueChanged;
                // Subscribed only after a full setup, so a link lost during setup raised no event
                // here and is handled through the current state instead.
                bleDevice.ConnectionStatusChanged += BleDevice_ConnectionStatusChanged;
                // Handles a disconnect that happened before the handler was attached; the handler
                // reads only sender, so passing null args is enough.
                if (bleDevice.ConnectionStatus != BluetoothConnectionStatus.Connected)
                    BleDevice_ConnectionStatusChanged(bleDevice, null);
            }
            catch (Exception exc)
            {
                Log($"RegisterNotificationTaskCore unhandled exception: {exc}");
                // ResetWatcher is guarded here because it may throw inside this catch; a second
                // failure is only logged.
                try { ResetWatcher(); }
                catch (Exception exc2) { Log($"RegisterNotificationTaskCore unhandled exception: {exc2}"); }
            }
            finally
            {
                Log("RegisterNotificationTaskCore() }");
            }
        }

        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            try
            {
                // ToArray copies the notification buffer into a new byte array. Exceptions thrown
                // by DataReceived handlers are logged here and do not propagate.
                DataReceived?.Invoke(args.CharacteristicValue.ToArray());
            }
            catch (Exception exc)
            {
                Log($"Exception in Characteristic_ValueChanged: {exc}");
            }
        }

        async private void Watcher_ReceivedAsync(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            try
            {
                if (deviceFilter(args))
                {
                    Log($"Watcher_ReceivedAsync found:  LocalName={args.Advertisement.LocalName}\r\n");

                    // The previous device state is cleaned up before bleDevice is replaced.
                    CleanupAll();
                    Log("Watcher_ReceivedAsync cleanup done");

                    bleDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(args.BluetoothAddress);
                    // A null result means the device could not be opened; cleanup has already run,
                    // so only StartWatcher is needed.
                    if (bleDevice == null)
                    {
                        StartWatcher();
                        return;
                    }
                    Log("Watcher_ReceivedAsync BluetoothLEDevice.FromBluetoothAddressAsync success");

                    await Task.Run(RegisterNotificationTaskCore);
                }
            }
            catch (Exception exc)
            {
                Log($"Exception in Watcher_ReceivedAsync: {exc}");
                // An unexpected error here stops the notifier instead of retrying, which leaves
                // Status at Disconnected.
                Stop();
            }
        }

        private void BleDevice_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            Log($"BleDevice_ConnectionStatusChanged: {sender.ConnectionStatus}");
            try
            {
                // Any state other than Connected is treated as lost: status moves to Connecting
                // and searching restarts. An event from a device already replaced is ignored.
                if (sender == bleDevice && sender.ConnectionStatus != BluetoothConnectionStatus.Connected)
                {
                    // Connecting tells subscribers that a new search is under way.
                    Status = BleStatus.Connecting;

                    ResetWatcher();
                }
            }
            catch (Exception exc)
            {
                Log($"Exception in BleDevice_ConnectionStatusChanged: {exc}");
                Stop();
            }
        }

        /// <summary>
        /// Errors from starting the search are logged, not thrown, and Status is forced to
        /// Disconnected.
        /// </summary>
        public void Start()
        {
            try
            {
                StartWatcher();
            }
            catch (Exception exc)
            {
                Log($"Exception in Start: {exc}");
                Status = BleStatus.Disconnected;
            }
        }

        /// <summary>
        /// Also called from the handlers' error paths, so it may run while a connection attempt is
        /// still in progress.
        /// </summary>
        public void Stop()
        {
            CleanupAll();
            Status = BleStatus.Disconnected;
        }

        public event Action<byte[]> DataReceived;
        /// <summary>
        /// Raised once per actual change, outside synclock.
        /// </summary>
        public event Action<BleStatus> StatusChanged;
    }
}
