using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using Microsoft.Win32;

namespace Zennorio.Bluetooth
{
    public class SerialPortInfo
    {
        public SerialPortInfo(string portName, string deviceManagerName, string bluetoothName)
        {
            PortName = portName;
            DeviceName = string.IsNullOrEmpty(bluetoothName) ? deviceManagerName : bluetoothName;
        }

        public string PortName { get; }

        /// <summary>
        /// The Bluetooth name where there is one, else the device-manager name.
        /// </summary>
        public string DeviceName { get; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(DeviceName) ? PortName : $"{PortName} ({DeviceName})";
        }

        /// <summary>
        /// The system's serial ports, each with the friendly name of the device in the registry's
        /// device tree whose Device Parameters\PortName is that port.
        /// </summary>
        public static SerialPortInfo[] FindQuick()
        {
            try
            {
                var friendlyNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                using (var enumKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum"))
                {
                    foreach (var device in DeviceInstances(enumKey, 3).Where(d => d.PortName != null))
                    {
                        friendlyNames[device.PortName] = device.FriendlyName;
                    }
                }
                return SerialPort.GetPortNames()
                    .Select(port => new SerialPortInfo(port, friendlyNames.TryGetValue(port, out var name) ? name : null, null))
                    .ToArray();
            }
            catch (Exception ex)
            {
                throw new BluetoothException("Failed to list the serial ports: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Walks depth levels of subkeys below key (Enum\enumerator\device\instance is three) and
        /// gives each instance's key name, FriendlyName and Device Parameters\PortName.
        /// </summary>
        internal static IEnumerable<(string InstanceId, string FriendlyName, string PortName)> DeviceInstances(RegistryKey key, int depth)
        {
            if (key == null)
            {
                yield break;
            }
            if (depth == 0)
            {
                using (var parameters = key.OpenSubKey("Device Parameters"))
                {
                    var instanceId = key.Name.Substring(key.Name.LastIndexOf('\\') + 1);
                    yield return (instanceId, key.GetValue("FriendlyName") as string, parameters?.GetValue("PortName") as string);
                }
                yield break;
            }
            foreach (var subKeyName in key.GetSubKeyNames())
            {
                using (var subKey = key.OpenSubKey(subKeyName))
                {
                    foreach (var device in DeviceInstances(subKey, depth - 1))
                    {
                        yield return device;
                    }
                }
            }
        }
    }
}
