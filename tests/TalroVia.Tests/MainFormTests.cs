/*
 * Runs a live MainForm through the Ui helpers. It covers start-up from saved settings, frame
 * parsing for both device types, recording to a file, serial and BLE links played by socat and a
 * FIFO, and the error report dialog. Each test takes a form from Ui.Start, drives it on the test's
 * thread and pumps the message loop until the expected text appears. Processes and files outside
 * the per-run temp folders are cleaned up in finally blocks, because all tests share one process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TalroVia.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void StartShowsVersionAndRestoresDeviceType()
        {
            // The file sets only the device type, so the ultrasonic button must come from it,
            // while the display and the reception label keep their idle texts.
            using (var form = Ui.Start("{\"portname\":\"\",\"devicetype\":\"UltrasonicTimer\"}"))
            {
                Assert.Equal("TalroVia v1.0.0", form.Text);
                Assert.True(Ui.Get<RadioButton>(form, "rbUltrasonic").Checked);
                Assert.Equal("0000", Ui.Display(form));
                Assert.Equal("Last data reception time: NA", Ui.Get<Label>(form, "lblReceiveTime").Text);
            }
        }

        [Fact]
        public void FrameParserShowsLegacyAndChecksummedFrames()
        {
            using (var form = Ui.Start())
            {
                Ui.Get<RadioButton>(form, "rbMicrosecond").Checked = true;
                // Two bytes come before the legacy run, and the display must still end at 1234.
                Ui.Feed(form, 0x00, 0x07);
                Ui.Feed(form, Ui.Legacy1234);
                Assert.Equal("1234", Ui.Display(form));
                // Checking the radio button is enough to write the device type to settings.json.
                Assert.Contains("\"devicetype\":\"MicrosecondTimer\"", File.ReadAllText(Path.Combine(Ui.AppData, "settings.json")));

                Ui.Feed(form, Ui.Frame(1337));
                Assert.Equal("1337", Ui.Display(form));

                var wrongChecksum = Ui.Frame(1600);
                // Index 4 is the CRC's high byte, so the value stays intact but the checksum fails
                // and the display keeps 1337.
                wrongChecksum[4] ^= 1;
                Ui.Feed(form, wrongChecksum);
                Assert.Equal("1337", Ui.Display(form));
                // These runs must not be taken as a reading either.
                Ui.Feed(form, 0x0a, 0x0b, 0x00, 0x0a, 0x0b, 0x00, 0x0a, 0x0b, 0x00, 0x05, 0x1e, 0x00, 0x05, 0x1e, 0x00, 0x05, 0x1e, 0x00);
                Assert.Equal("1337", Ui.Display(form));

                Ui.Get<RadioButton>(form, "rbUltrasonic").Checked = true;
                Ui.Feed(form, Ui.Legacy1234);
                // With the ultrasonic type the same legacy bytes show as 123.4 in the current
                // culture's format, but the checksummed frame below still shows unscaled.
                Assert.Equal((123.4).ToString(), Ui.Display(form));
                Ui.Feed(form, Ui.Frame(1337));
                Assert.Equal("1337", Ui.Display(form));
            }
        }

        [Fact]
        public void RecordingStoresValuesAndSeparators()
        {
            using (var form = Ui.Start())
            {
                // The target lands in a Zennorio folder under the Personal folder, and the finally
                // block deletes it.
                Ui.Click(form, "btnNewFile");
                var path = Ui.Get<string>(form, "_targetPath");
                try
                {
                    Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Zennorio"), Path.GetDirectoryName(path));
                    // Storing before any value has arrived must not create the file.
                    Ui.Click(form, "btnManualStore");
                    Assert.False(File.Exists(path));

                    Ui.Feed(form, Ui.Legacy1234);
                    // The key handler is invoked directly; M then S together produce the first two
                    // expected lines, the value and an empty separator.
                    Ui.Call(form, "MainForm_KeyDown", form, new KeyEventArgs(Keys.M));
                    Ui.Call(form, "MainForm_KeyDown", form, new KeyEventArgs(Keys.S));
                    // With auto-store on, the next accepted frame is written at once and manual
                    // store becomes disabled.
                    Ui.Get<CheckBox>(form, "cbAutoStore").Checked = true;
                    Ui.Feed(form, Ui.Frame(1337));

                    Assert.Equal(new[] { "1234", "", "1337" }, File.ReadAllLines(path));
                    // The separator line is not counted, so two stored values give 2.
                    Assert.Equal("Recorded values: 2", Ui.Get<Label>(form, "lblRecordedValues").Text);
                    Assert.False(Ui.Get<Button>(form, "btnManualStore").Enabled);
                }
                finally
                {
                    File.Delete(path);
                }
            }
        }

        /// <summary>
        /// A socat pseudo-terminal plays the instrument; the run needs stubs/ptyshim's LD_PRELOAD
        /// library (README) and root, for the link in /dev. Switching to the BLE tab disconnects.
        /// </summary>
        [Fact]
        public void ComPortConnectsReadsAndDisconnectsOnTabSwitch()
        {
            // The form sees the /dev link, and the test writes to the temp-folder link as the
            // instrument.
            var port = "/dev/ttyUSB97";
            var timer = Path.Combine(Ui.TempFolder("com"), "timer");
            using (var form = Ui.Start())
            using (var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={port} pty,raw,echo=0,link={timer}") { UseShellExecute = false }))
            {
                try
                {
                    // socat creates the links asynchronously, so the port refresh must wait for
                    // them.
                    Ui.PumpUntil(() => File.Exists(port) && File.Exists(timer), "socat's links");
                    Ui.Get<RadioButton>(form, "rbMicrosecond").Checked = true;
                    Ui.Click(form, "btnRefresh");
                    var ports = Ui.Get<ComboBox>(form, "comSerialPorts");
                    ports.SelectedItem = ports.Items.Cast<object>().Single(p => p.ToString() == port);
                    Ui.Click(form, "btnConnect");
                    var status = Ui.Get<Label>(form, "lblComStatus");
                    Ui.PumpUntil(() => status.Text == $"{port} connected. Baudrate: 2400", "the connection, status: " + status.Text);

                    using (var instrument = new FileStream(timer, FileMode.Open, FileAccess.Write))
                    {
                        // Bytes written to the other pty end reach the form's open serial port.
                        instrument.Write(Ui.Frame(4321), 0, 5);
                    }
                    Ui.PumpUntil(() => Ui.Display(form) == "4321", "the reading");

                    // Selecting the BLE tab must close the serial port and reset the status with
                    // no click.
                    Ui.Get<TabControl>(form, "tabControl").SelectedIndex = 1;
                    Ui.Pump(50);
                    Assert.Equal("Disconnected", status.Text);
                    Assert.False(Ui.Get<System.IO.Ports.SerialPort>(form, "serialPort").IsOpen);
                }
                finally
                {
                    // The /dev link lies outside the temp folders, so it is deleted here after
                    // socat is killed.
                    socat.Kill();
                    File.Delete(port);
                }
            }
        }

        /// <summary>
        /// The Bluetooth stand-in plays a FIFO here: closing its writer ends the feed and drops the
        /// link, and the notifier connects again.
        /// </summary>
        [Fact]
        public void BleConnectsOnlyToTimersAndReconnectsWhenTheLinkDrops()
        {
            var feed = Path.Combine(Ui.TempFolder("ble"), "feed");
            Process.Start("mkfifo", feed).WaitForExit();
            using (var form = Ui.Start())
            {
                Ui.Get<TabControl>(form, "tabControl").SelectedIndex = 1;
                var connect = Ui.Get<Button>(form, "btnBleConnect");
                var statusText = Ui.Get<Label>(form, "lblBleStatus");
                Ui.PumpUntil(() => Ui.Get<Label>(form, "lblBluetoothStatus").Text == "Bluetooth is OFF.", "the radio check");
                Assert.False(connect.Enabled);
                try
                {
                    Environment.SetEnvironmentVariable("BLE_STANDIN_FEED", feed);
                    Environment.SetEnvironmentVariable("BLE_STANDIN_NAME", "HEARTRATE-7");
                    // Once the feed variable is set, the form's next radio check enables Connect.
                    Ui.PumpUntil(() => connect.Enabled, "the radio");
                    // HEARTRATE-7 is not a timer name, so the form must still be Connecting after
                    // half a second.
                    Ui.Click(form, "btnBleConnect");
                    Ui.Pump(500);
                    Assert.Equal("Connecting.", statusText.Text);
                    Ui.Click(form, "btnBleDisconnect");
                    Assert.Equal("Disconnected.", statusText.Text);

                    var statuses = new System.Collections.Concurrent.ConcurrentQueue<SimpleBleNotifier.BleStatus>();
                    // Statuses are collected from here on; the concurrent queue lets handlers
                    // raised off the UI thread add entries while the test reads Count.
                    Ui.Get<SimpleBleNotifier.BleNotifier>(form, "bleDataSource").StatusChanged += statuses.Enqueue;
                    Environment.SetEnvironmentVariable("BLE_STANDIN_NAME", "MSTIMER-01");
                    Ui.Click(form, "btnBleConnect");
                    FileStream instrument = null;
                    // Opening a FIFO for writing blocks until a reader opens it, so the open runs
                    // on a worker thread while the test pumps.
                    System.Threading.Tasks.Task.Run(() => instrument = new FileStream(feed, FileMode.Open, FileAccess.Write, FileShare.ReadWrite));
                    Ui.PumpUntil(() => instrument != null, "the feed's reader");
                    instrument.Write(Ui.Frame(2222), 0, 5);
                    instrument.Flush();
                    Ui.PumpUntil(() => Ui.Display(form) == "2222", "the reading");
                    // Closing the only writer ends the feed; the notifier must then reconnect,
                    // giving four statuses before Disconnect adds the fifth.
                    instrument.Dispose();
                    Ui.PumpUntil(() => statuses.Count == 4 && statusText.Text == "Connected.", "a reconnection");
                    Ui.Click(form, "btnBleDisconnect");
                    Assert.Equal("Disconnected.", statusText.Text);

                    var connecting = SimpleBleNotifier.BleStatus.Connecting;
                    var connected = SimpleBleNotifier.BleStatus.Connected;
                    Assert.Equal(new[] { connecting, connected, connecting, connected, SimpleBleNotifier.BleStatus.Disconnected }, statuses.ToArray());
                }
                finally
                {
                    Environment.SetEnvironmentVariable("BLE_STANDIN_FEED", null);
                }
            }
        }

        [Fact]
        public void HandledExceptionOpensTheReportDialog()
        {
            using (var form = Ui.Start())
            {
                string report = null;
                // This Windows Forms timer ticks on the UI thread while PumpUntil runs. It is
                // started before the call, so it can copy the dialog's only text box and close the
                // dialog.
                var closer = new Timer { Interval = 100 };
                closer.Tick += (sender, e) =>
                {
                    var dialog = Application.OpenForms.OfType<ErrorReportForm>().FirstOrDefault();
                    if (dialog != null)
                    {
                        report = dialog.Controls.OfType<TextBox>().Single().Text;
                        dialog.Close();
                    }
                };
                closer.Start();
                var ex = new InvalidOperationException("instrument lost");
                ex.Data["port"] = "/dev/ttyUSB7";
                MainForm.HandleException(ex);
                Ui.PumpUntil(() => report != null, "the dialog");
                closer.Dispose();

                // The report must carry the app, version, OS and time headers, the exception, its
                // Data entry as key: value, and the calling file and member.
                foreach (var part in new[] { "Name: TalroVia", "Version: 1.0.0", "OS: ", "UtcNow: ", "System.InvalidOperationException: instrument lost", "port: /dev/ttyUSB7", "MainFormTests.cs : ", "member: HandledExceptionOpensTheReportDialog" })
                {
                    Assert.Contains(part, report);
                }
            }
        }
    }
}
