// Stand-in for the Windows GATT API, the IBuffer it hands out, and one timer instrument, which
// cannot run here. The device offers the instrument's transparent-UART service with its notify
// characteristic, and one other service. After the Notify descriptor write, each chunk read from
// the file or FIFO named by BLE_STANDIN_FEED raises ValueChanged with those bytes; when the feed
// ends, the device reports Disconnected.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    /// <summary>
    /// The program only turns a buffer into an array, through ToArray().
    /// </summary>
    public interface IBuffer
    {
    }

    internal class ByteBuffer : IBuffer
    {
        internal byte[] Bytes;
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static byte[] ToArray(this IBuffer source)
        {
            return (byte[])((ByteBuffer)source).Bytes.Clone();
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable, ProtocolError, AccessDenied }

    public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify, Indicate }

    public class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }

        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status { get; }

        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public class GattDeviceService : IDisposable
    {
        internal static readonly Guid UartServiceUuid = Guid.Parse("49535343-fe7d-4ae5-8fa9-9fafd205e455");
        internal static readonly Guid OtherServiceUuid = Guid.Parse("0000180a-0000-1000-8000-00805f9b34fb");
        private readonly GattCharacteristic[] characteristics;

        internal GattDeviceService(Guid uuid, BluetoothLEDevice device)
        {
            Uuid = uuid;
            characteristics = uuid == UartServiceUuid ? new[] { new GattCharacteristic(GattCharacteristic.NotifyUuid, device) } : new GattCharacteristic[0];
        }

        public Guid Uuid { get; }

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode)
        {
            return Task.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Success, characteristics));
        }

        public void Dispose()
        {
        }
    }

    public class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; internal set; }
    }

    public class GattCharacteristic
    {
        internal static readonly Guid NotifyUuid = Guid.Parse("49535343-1e4d-4bd9-ba61-23c647249616");
        private readonly BluetoothLEDevice device;

        internal GattCharacteristic(Guid uuid, BluetoothLEDevice device)
        {
            Uuid = uuid;
            this.device = device;
        }

        public Guid Uuid { get; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue value)
        {
            if (value == GattClientCharacteristicConfigurationDescriptorValue.Notify)
            {
                new Thread(Notify) { IsBackground = true }.Start();
            }
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        /// <summary>
        /// Waits for the first subscriber, as a real notification would only be seen by one, then
        /// plays the feed in chunks of up to 20 bytes, the payload of one BLE notification.
        /// </summary>
        private void Notify()
        {
            while (ValueChanged == null)
            {
                if (device.IsDisposed)
                {
                    return;
                }
                Thread.Sleep(10);
            }
            try
            {
                using (var feed = new FileStream(BluetoothAdapter.FeedPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var chunk = new byte[20];
                    int length;
                    while (!device.IsDisposed && (length = feed.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        var bytes = new byte[length];
                        Array.Copy(chunk, bytes, length);
                        ValueChanged?.Invoke(this, new GattValueChangedEventArgs { CharacteristicValue = new ByteBuffer { Bytes = bytes } });
                    }
                }
            }
            catch (IOException)
            {
                // A feed that cannot be read drops the link like one that has ended.
            }
            if (!device.IsDisposed)
            {
                device.Disconnect();
            }
        }
    }
}
