using System;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace Zennorio.Bluetooth
{
    /// <summary>
    /// A Bluetooth serial (SPP) port as Windows lists it under Enum\BTHENUM.
    /// </summary>
    public class BluetoothSerialPortInfo
    {
        public string PortName { get; private set; }

        public string DeviceManagerName { get; private set; }

        public string BluetoothName { get; private set; }

        /// <summary>
        /// An incoming port, one that remote devices open, has no remote address (all zeros).
        /// </summary>
        public bool IsOutgoing { get; private set; }

        /// <summary>
        /// The remote address is the part of the instance id before the last underscore after the
        /// last ampersand, e.g. 8&amp;2b3c&amp;0&amp;0006660A1B2C_C00000000 gives 0006660A1B2C.
        /// </summary>
        public static BluetoothSerialPortInfo[] FindPorts()
        {
            try
            {
                using (var bthEnum = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\BTHENUM"))
                {
                    return SerialPortInfo.DeviceInstances(bthEnum, 2)
                        .Where(device => device.PortName != null)
                        .Select(device =>
                        {
                            var address = device.InstanceId.Split('&').Last().Split('_')[0];
                            return new BluetoothSerialPortInfo
                            {
                                PortName = device.PortName,
                                DeviceManagerName = device.FriendlyName,
                                BluetoothName = GetBluetoothName(address),
                                IsOutgoing = address.Trim('0').Length > 0
                            };
                        })
                        .ToArray();
                }
            }
            catch (Exception ex)
            {
                throw new BluetoothException("Failed to list the Bluetooth serial ports: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Windows keeps the name as UTF-8 bytes that may end in a zero byte.
        /// </summary>
        private static string GetBluetoothName(string address)
        {
            using (var device = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\BTHPORT\Parameters\Devices\" + address.ToLowerInvariant()))
            {
                var name = device?.GetValue("Name");
                return name is byte[] bytes ? Encoding.UTF8.GetString(bytes).TrimEnd('\0') : name as string;
            }
        }
    }
}
