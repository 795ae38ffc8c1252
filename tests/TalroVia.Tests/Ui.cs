/*
 * Test helpers that open MainForm, reach its private fields and handlers by reflection, and run
 * the message loop so queued UI work takes place. Start, Click and Feed each end with a short
 * pump, so the form's handlers have run before the test asserts.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The forms, the environment and ErrorReportDirectory's send guard are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalroVia.Tests
{
    /// <summary>
    /// Starts MainForm as Program does and reaches its controls and handlers, all on the test's
    /// thread. The app data folder (settings.json, errorReports/) and Mono's registry are fresh
    /// folders per run.
    /// </summary>
    internal static class Ui
    {
        static Ui()
        {
            // The static constructor runs before the first use of Ui, so these variables are in
            // place from then on.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TempFolder("config"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", TempFolder("registry"));
        }

        public static string TempFolder(string name)
        {
            // Each call creates its own GUID folder, so equal names still give separate folders.
            var path = Path.Combine(Path.GetTempPath(), "talrovia-tests-" + Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(path);
            return path;
        }

        public static string AppData => MainForm.GetAppDataDirPath();

        public static MainForm Start(string settingsJson = null)
        {
            Directory.CreateDirectory(AppData);
            // Settings from an earlier test are removed, so each form starts from defaults or from
            // the given JSON.
            File.Delete(Path.Combine(AppData, "settings.json"));
            if (settingsJson != null)
            {
                File.WriteAllText(Path.Combine(AppData, "settings.json"), settingsJson);
            }
            var form = new MainForm();
            form.Show();
            Pump(100);
            return form;
        }

        public static void Pump(int milliseconds)
        {
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            // The do-while pumps at least once, even for zero milliseconds.
            do
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            while (DateTime.UtcNow < end);
        }

        public static void PumpUntil(Func<bool> condition, string what, int milliseconds = 5000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                // Fails the test with the description once the deadline passes; the condition is
                // checked before each pump, so one that is already true returns at once.
                Assert.True(DateTime.UtcNow < end, "Timed out waiting for " + what);
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        public static T Get<T>(object target, string field)
        {
            // Only non-public instance fields declared on the target's own class are found; a
            // wrong name makes GetField return null and this throws.
            return (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        public static void Click(MainForm form, string button)
        {
            Get<Button>(form, button).PerformClick();
            Pump(50);
        }

        public static void Feed(MainForm form, params byte[] bytes)
        {
            foreach (var b in bytes)
            {
                // Each byte goes separately into onSerialByteReceived, so the parser sees them as
                // a stream.
                Call(form, "onSerialByteReceived", b);
            }
            Pump(50);
        }

        public static string Display(MainForm form) => Get<Label>(form, "lblDisplay").Text;

        /// <summary>
        /// The 5-byte frame: 0xFF, the value and its CRC-16/ARC, both little-endian.
        /// </summary>
        public static byte[] Frame(ushort value)
        {
            var v = BitConverter.GetBytes(value);
            // The CRC covers only the two value bytes, not the 0xFF header. BitConverter follows
            // host byte order, so for 1337 a little-endian host gives 0x39, 0x05.
            var crc = BitConverter.GetBytes(CRC16.ComputeChecksum(v, 0, 2));
            return new byte[] { 0xFF, v[0], v[1], crc[0], crc[1] };
        }

        public static readonly byte[] Legacy1234 = { 0x34, 0x12, 0x00, 0x34, 0x12, 0x00, 0x34, 0x12, 0x00 };
    }
}
