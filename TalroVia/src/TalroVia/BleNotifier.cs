/*
 * Connects through a Bluetooth LE connection manager to devices whose advertised name starts with
 * MSTIMER, and re-raises each notification as a byte array through DataReceived. The static
 * constructor decides once per process whether BLE is usable. If it is, the constructor routes the
 * Bluetooth library's logging and UI dispatch through this class. Each instance builds a config,
 * gets its manager from RuntimeAssemblyLoader and subscribes to that manager's logs and
 * notifications. Start, Stop and ReleaseResources then drive the manager.
 */
using Zennorio.Bluetooth.Reflection;
using Zennorio.Log;
using Zennorio.WinForms.Utils;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalroVia
{
    public class BleNotifier
    {
        private static readonly Guid RN4871ServiceUuid = Guid.Parse("49535343-fe7d-4ae5-8fa9-9fafd205e455");
        private static readonly Guid RN4871CharacteristicUuid = Guid.Parse("49535343-1e4d-4bd9-ba61-23c647249616"); // NOTIFY UUID

        private readonly IReliableBleConnectionManager connManager;

        internal static bool IsBleSupported { get; }

        private static void ThrowIfBleNotSupported()
        {
            if (!IsBleSupported)
                throw new InvalidOperationException("BLE is not supported!");
        }

        static BleNotifier()
        {
            try
            {
                // Any exception from this check or from the hook-up below lands in the catch. The
                // catch sets IsBleSupported to false, even if it was already set to true.
                IsBleSupported = RuntimeAssemblyLoader.IsSupportedOS(out var osVersionStr);
                
                if (IsBleSupported)
                    FLog.Debug($"BLE is supported. ({osVersionStr})");
                else
                    FLog.Warn($"BLE is NOT supported. ({osVersionStr})");

                if (IsBleSupported)
                {
                    BluetoothSettings.DebugLog += (msg, ex, file, member, line) => FLog.Debug("[BLE] " + msg, ex, file, member, line);
                    BluetoothSettings.UnhandledException += (ex, file, member, line) => FLog.Error("[BLE] Unhandled exception!", ex, file, member, line);
                    BluetoothSettings.LogAllAdvertisements = false;
                    BluetoothSettings.SetRunOnUIAsync(BeginInvokeOnUI);
                }
            }
            catch (Exception ex)
            {
                IsBleSupported = false;
                FLog.Error("Failed to determine if BLE is supported!", ex);
            }
        }

        /// <summary>
        /// Uses the first open form that has a created handle and isn't disposed. If no such form
        /// exists, the action runs synchronously on the calling thread instead of being queued.
        /// </summary>
        private static void BeginInvokeOnUI(Action action)
        {
            var form = Application.OpenForms
                .Cast<Form>()
                .Where(f => f.IsHandleCreated && !f.IsDisposed)
                .FirstOrDefault();

            if (form == null)
                action?.Invoke();
            else
                form.TryBeginInvokeIfRequired(() => action?.Invoke());
        }

        public BleNotifier()
        {
            var config = new BleConnectionConfig(
                connectOption: BleConnectionConfig.ConnectOption.AnyBondedAndSupported,
                serviceUuid: RN4871ServiceUuid,
                characteristicUuid: RN4871CharacteristicUuid,
                withResponse: true,
                acceptDirectAdvertisements: true,
                onConnect: device =>
                {
                    // Overwrites the name that IsValidDevice stored while filtering, using the
                    // name the connected device reports.
                    LastDeviceNameConnectedTo = device.DeviceName;
                    return Task.CompletedTask;
                },
                deviceIsValid: IsValidDevice
            );

            connManager = RuntimeAssemblyLoader.CreateBleConnectionManager(config);

            connManager.DebugLog += (msg, ex, file, member, line) => FLog.Debug("[BLE CONN MGR]" + msg, ex, file, member, line);
            connManager.ErrorLog += (msg, ex, file, member, line) => FLog.Error("[BLE CONN MGR]" + msg, ex, file, member, line);
            connManager.Notify += OnConnManager_Notify;
        }

        /// <summary>
        /// A null device or a null name breaks the null-conditional chain and yields false.
        /// Accepted names are stored immediately, so LastDeviceNameConnectedTo can change before a
        /// connection completes.
        /// </summary>
        private static bool IsValidDevice(IBleSearchResultItem device)
        {
            if (device?.LastNameSeen?.StartsWith("MSTIMER") == true)
            {
                LastDeviceNameConnectedTo = device.LastNameSeen;
                return true;
            }

            return false;
        }

        private static string _lastDeviceNameConnectedTo = null;
        /// <summary>
        /// Static, so all instances share the value. The getter compares null with null, which
        /// never changes the field, so it acts as an atomic fenced read.
        /// </summary>
        public static string LastDeviceNameConnectedTo
        {
            get => Interlocked.CompareExchange(ref _lastDeviceNameConnectedTo, null, null); // Volatile.Read
            private set => Interlocked.Exchange(ref _lastDeviceNameConnectedTo, value); // Volatile.Write
        }

        /// <summary>
        /// Exceptions from the conversion or from any DataReceived subscriber are logged and
        /// swallowed here, so none of them reach the connection manager.
        /// </summary>
        private void OnConnManager_Notify(DateTimeOffset timestamp, IBleValue value)
        {
            try
            {
                var data = value.ToArray();
                DataReceived?.Invoke(data);
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to handle BLE Notify!", ex);
            }
        }

        public void ReleaseResources()
        {
            connManager.Dispose();
        }

        /// <summary>
        /// A failed start is logged and the manager is disposed; no exception reaches the caller.
        /// </summary>
        public void Start()
        {
            try
            {
                connManager.Start();
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to start connection manager!", ex);
                ReleaseResources();
            }
        }

        public void Stop()
        {
            try
            {
                connManager.Stop();
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to stop connection manager!", ex);
                ReleaseResources();
            }
        }

        public event Action<byte[]> DataReceived;
        /// <summary>
        /// Handlers are attached to the connection manager itself, and the manager is what invokes
        /// them.
        /// </summary>
        public event Action<BtManagerStatus> StatusChanged
        {
            add => connManager.StatusChanged += value;
            remove => connManager.StatusChanged -= value;
        }
    }
}
