using Windows.Devices.Bluetooth.Advertisement;

namespace SimpleBleNotifier
{
    public partial class BleNotifier
    {
        /// <summary>
        /// Starts a new active scan; each advertisement goes to Watcher_ReceivedAsync.
        /// </summary>
        private void StartWatcher()
        {
            watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
            watcher.Received += Watcher_ReceivedAsync;
            watcher.Start();
            Log("watcher started");
            Status = BleStatus.Connecting;
        }

        /// <summary>
        /// Stops the scan and drops the device and its subscription. Status is left alone; Stop
        /// sets Disconnected itself.
        /// </summary>
        private void CleanupAll()
        {
            if (watcher != null)
            {
                watcher.Received -= Watcher_ReceivedAsync;
                watcher.Stop();
                watcher = null;
            }
            if (characteristic != null)
            {
                characteristic.ValueChanged -= Characteristic_ValueChanged;
                characteristic = null;
            }
            service?.Dispose();
            service = null;
            if (bleDevice != null)
            {
                bleDevice.ConnectionStatusChanged -= BleDevice_ConnectionStatusChanged;
                bleDevice.Dispose();
                bleDevice = null;
            }
        }
    }
}
