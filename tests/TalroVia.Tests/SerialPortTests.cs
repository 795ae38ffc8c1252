/*
 * Seeds a registry view of one USB GPS receiver and three Bluetooth serial-port entries, with
 * names for two of the Bluetooth addresses, and links the two /dev port names so they exist as
 * files. MainForm.GetSerialPorts and BluetoothSerialPortInfo.FindPorts are then checked against
 * this data. xUnit creates a fresh instance for each test, so the seeding and Dispose run around
 * every test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;
using Zennorio.Bluetooth;

namespace TalroVia.Tests
{
    /// <summary>
    /// Seeds Mono's registry emulation as Windows fills it, and links two system serial ports in
    /// /dev (which needs root): /dev/ttyUSB95, a GPS receiver, and /dev/ttyUSB96, a Bluetooth port.
    /// </summary>
    public class SerialPortTests : IDisposable
    {
        private const string Enum = @"SYSTEM\CurrentControlSet\Enum";
        private const string Devices = @"SYSTEM\CurrentControlSet\Services\BTHPORT\Parameters\Devices";
        /// <summary>
        /// This is the instance-key prefix for Bluetooth serial-port entries; each AddDevice call
        /// appends the device-specific rest.
        /// </summary>
        private const string Spp = Enum + @"\BTHENUM\{00001101-0000-1000-8000-00805f9b34fb}_LOCALMFG&0002\";
        private static readonly string[] Links = { "/dev/ttyUSB95", "/dev/ttyUSB96" };

        public SerialPortTests()
        {
            // Ui's set-up points Mono's registry at a fresh folder.
            Ui.TempFolder("registry");
            AddDevice(Enum + @"\USB\VID_067B&PID_2303\5&1a2b3c&0&2", "GPS Receiver (COM5)", "/dev/ttyUSB95");
            AddDevice(Spp + "8&2b3c&0&0006660A1B2C_C00000000", "Standard Serial over Bluetooth link (COM7)", "/dev/ttyUSB96");
            AddDevice(Spp + "8&2b3c&0&000000000000_00000003", "Standard Serial over Bluetooth link (COM9)", "COM9");
            AddDevice(Spp + "8&2b3c&0&00AABBCCDDEE_C00000000", "Standard Serial over Bluetooth link (COM12)", "COM12");
            AddName("0006660a1b2c", "MSTIMER-01");
            AddName("00aabbccddee", "Nokia 6230i");
            foreach (var link in Links)
            {
                // ln -sf points each link at /dev/null and replaces any link left behind.
                Process.Start("ln", "-sf /dev/null " + link).WaitForExit();
            }
        }

        public void Dispose()
        {
            // With false as the second argument, deletion does not throw when a tree is already
            // gone.
            Registry.LocalMachine.DeleteSubKeyTree(Enum, false);
            Registry.LocalMachine.DeleteSubKeyTree(Devices, false);
            foreach (var link in Links)
            {
                File.Delete(link);
            }
        }

        private static void AddDevice(string instance, string friendlyName, string portName)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(instance))
            using (var parameters = key.CreateSubKey("Device Parameters"))
            {
                key.SetValue("FriendlyName", friendlyName);
                parameters.SetValue("PortName", portName);
            }
        }

        private static void AddName(string address, string name)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Devices + @"\" + address))
            {
                // The name is stored as binary UTF-8 with a trailing NUL under the lowercase
                // address; the asserted names show that the reader drops the terminator.
                key.SetValue("Name", Encoding.UTF8.GetBytes(name + "\0"), RegistryValueKind.Binary);
            }
        }

        [Fact]
        public void GetSerialPortsListsOutgoingBluetoothPortsOnceUnderTheirNames()
        {
            var ports = MainForm.GetSerialPorts();

            // Single also checks that the Bluetooth port is listed exactly once.
            var bluetooth = ports.Single(p => p.PortName == "/dev/ttyUSB96");
            Assert.Equal("MSTIMER-01", bluetooth.DeviceName);
            Assert.Equal("/dev/ttyUSB96 (MSTIMER-01)", bluetooth.ToString());
            // The GPS receiver and both COM-named Bluetooth entries must be missing from the list.
            Assert.DoesNotContain(ports, p => new[] { "/dev/ttyUSB95", "COM9", "COM12" }.Contains(p.PortName));
        }

        [Fact]
        public void FindPortsReadsPortNamesAndDirectionFromTheRegistry()
        {
            // OrderBy uses culture string order, which puts COM12 before COM9.
            var ports = BluetoothSerialPortInfo.FindPorts().OrderBy(p => p.PortName).ToArray();

            Assert.Equal(new[] { "/dev/ttyUSB96", "COM12", "COM9" }, ports.Select(p => p.PortName));
            Assert.Equal("Standard Serial over Bluetooth link (COM7)", ports[0].DeviceManagerName);
            // No name was seeded for COM9's address, so its BluetoothName is null.
            Assert.Equal(new[] { "MSTIMER-01", "Nokia 6230i", null }, ports.Select(p => p.BluetoothName));
            Assert.Equal(new[] { true, true, false }, ports.Select(p => p.IsOutgoing));
        }

        [Fact]
        public void IsValidComDeviceNameAllowsMissingNamesAndDropsDenyListedOnes()
        {
            // Null and empty names pass, as does a plain modem name; only the deny-listed
            // management name fails.
            Assert.True(MainForm.IsValidComDeviceName(null));
            Assert.True(MainForm.IsValidComDeviceName(""));
            Assert.True(MainForm.IsValidComDeviceName("USB Serial Port (COM3)"));
            Assert.False(MainForm.IsValidComDeviceName("Intel(R) Active Management Technology - SOL (COM3)"));
            Assert.True(MainForm.IsValidComDeviceName("samsung modem"));
        }
    }
}
