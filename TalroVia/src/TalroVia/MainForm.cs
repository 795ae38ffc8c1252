/*
 * Reads timing values from a measuring device over a serial port or a BLE notification
 * characteristic, shows each value and can append it to a CSV file. Both transports push bytes one
 * at a time into onSerialByteReceived, which keeps a timestamped buffer and tests its tail against
 * two frame formats. A match is posted to the UI thread through InvokeUI to onValidData, which
 * updates the display, saves settings and may call StoreCurrentValue. Serial bytes are read on a
 * pool thread started by btnConnect_Click, and BLE events are marshalled through
 * TryBeginInvokeIfRequired. MainForm_Load must load settings before RefreshComPorts reads them,
 * and errors go to the static HandleException, which needs the static form instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Zennorio.Bluetooth;
using Zennorio.ErrorReport;
using Zennorio.Gui;

using Newtonsoft.Json;

using SimpleBleNotifier;

namespace TalroVia
{
    public class MainForm : Form
    {
        /// <summary>
        /// Service and characteristic UUIDs matched by the BLE filters built in MainForm_Load;
        /// notifications from this characteristic become the byte stream that feeds the parser.
        /// </summary>
        private static readonly Guid RN4871CustomService = Guid.Parse("49535343-fe7d-4ae5-8fa9-9fafd205e455");
        private static readonly Guid RN4871DataCharacteristic = Guid.Parse("49535343-1e4d-4bd9-ba61-23c647249616");
        /// <summary>
        /// Serialises the posting step of HandleException when several threads report errors at
        /// once.
        /// </summary>
        private static readonly object exceptionHandlerLock = new object();
        private const string ApplicationName = "TalroVia";
        /// <summary>
        /// Holds the enum's default value until a radio button fires CheckedChanged. It is written
        /// on the UI thread and read by tryLegacyParseBuffer, which may run on the serial reader
        /// task.
        /// </summary>
        DeviceType deviceType;
        /// <summary>
        /// Null until MainForm_Load runs; RefreshComPorts and onValidData dereference it.
        /// </summary>
        private Settings settings;

        /// <summary>
        /// The directory is created on every call, so the first save cannot fail on a missing
        /// folder.
        /// </summary>
        string GetSettingPath()
        {
            string appData = GetAppDataDirPath();
            Directory.CreateDirectory(appData);
            return Path.Combine(appData, "settings.json");
        }
        string GetBleLogPath()
        {
            string appData = GetAppDataDirPath();
            Directory.CreateDirectory(appData);
            return Path.Combine(appData, "ble-log.txt");
        }
        /// <summary>
        /// Roaming application-data folder plus the application name; GetSettingPath and
        /// GetBleLogPath both build on it and create it if needed.
        /// </summary>
        public static string GetAppDataDirPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ApplicationName);
        }
        /// <summary>
        /// A missing or unreadable file gives default settings.
        /// </summary>
        private Settings LoadSettings()
        {
            try
            {
                return JsonConvert.DeserializeObject<Settings>(File.ReadAllText(GetSettingPath()));
            }
            catch
            {
            }
            return new Settings();
        }
        private void SaveSettings()
        {
            // Rewrites the whole file each time. An I/O exception propagates to the caller; from
            // onValidData it ends in InvokeUI's catch and so reaches HandleException.
            File.WriteAllText(GetSettingPath(), JsonConvert.SerializeObject(settings));
        }
        /// <summary>
        /// An empty string means no target file yet; btnConnect_Click, StoreCurrentValue and
        /// btnAddSeparator_Click all test for it.
        /// </summary>
        private string _targetPath = "";
        private int _targetFileRecordedValues = 0;
        /// <summary>
        /// Assigning a new file resets the recorded-values count shown for it.
        /// </summary>
        private string TargetPath
        {
            get
            {
                return _targetPath;
            }
            set
            {
                _targetPath = value;
                // The text box shows only the file name; the full path stays in _targetPath.
                tbTargetPath.Text = Path.GetFileName(value);
                TargetFileRecordedValues = 0;
            }
        }
        /// <summary>
        /// Counts values written to the current file in this session only. When a reused file name
        /// already holds lines, they are not counted.
        /// </summary>
        private int TargetFileRecordedValues
        {
            get
            {
                return _targetFileRecordedValues;
            }
            set
            {
                lblRecordedValues.Text = $"Recorded values: {value}";
                _targetFileRecordedValues = value;
            }
        }
        /// <summary>
        /// Set in the constructor. HandleException posts through it and HandleExceptionOnUI uses it
        /// as the dialog owner.
        /// </summary>
        public static MainForm form;
        /// <summary>
        /// A missing or malformed version resource gives version 0.0.
        /// </summary>
        public static Version GetVersion()
        {
            try
            {
                // GetManifestResourceStream gives null when no resource has that name; the
                // StreamReader constructor then throws, and the catch returns version 0.0.
                using (var reader = new StreamReader(typeof(MainForm).Assembly.GetManifestResourceStream("TalroVia.version.txt")))
                {
                    return Version.Parse(reader.ReadToEnd());
                }
            }
            catch
            {
                return new Version();
            }
        }
        public MainForm()
        {
            // Assigned before InitializeComponent, so exception handling has its target as early
            // as possible.
            form = this;

            InitializeComponent();
        }
        /// <summary>
        /// Last valid reading. Zero stands for no reading and is set on connect and disconnect;
        /// StoreCurrentValue skips it.
        /// </summary>
        double currentMeasurement;
        /// <summary>
        /// Last radio state seen by the Bluetooth timer; BleDataSource_StatusChanged enables the
        /// BLE buttons only while it is true.
        /// </summary>
        bool hasBluetoothRadio;
        /// <summary>
        /// Filled in the same order as the combo box items, so an index into this array is also a
        /// valid combo index.
        /// </summary>
        SerialPortInfo[] serialPorts = new SerialPortInfo[] { };
        void RefreshComPorts()
        {
            // Clearing the items drops the selection, so one is set again below when ports exist.
            comSerialPorts.Items.Clear();

            serialPorts = GetSerialPorts();

            foreach (SerialPortInfo port in serialPorts)
            {
                comSerialPorts.Items.Add(port);
            }
            if (comSerialPorts.Items.Count > 0)
            {
                comSerialPorts.SelectedIndex = 0;
            }

            // Index 0 is selected first, so a saved port that is no longer present still leaves a
            // selection. The saved name is matched case-insensitively.
            if (settings.portname != "")
            {
                var newIndex = serialPorts.ToList().FindIndex(p => String.Equals(settings.portname, p.PortName, StringComparison.OrdinalIgnoreCase));
                if (newIndex != -1)
                {
                    comSerialPorts.SelectedIndex = newIndex;
                }
            }


            // The status label changes only when the list is empty; otherwise it keeps its current
            // text, such as "Disconnected".
            if (serialPorts.Length == 0)
            {
                lblComStatus.Text = "No COM ports has been found. Connect a device and refesh the COM port list.";
                lblComStatus.Status = StatusLabel.StatusOption.Error;
            }
        }

        /// <summary>
        /// A fixed subfolder of the user's Documents folder, created on each call so writers and
        /// the folder button always find it.
        /// </summary>
        string GetMeasurementDirectory()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Zennorio");
            Directory.CreateDirectory(path);
            return path;
        }
        /// <summary>
        /// The name is local time as year-month-day, two underscores, then 24-hour
        /// hour-minute-second, with a .csv extension.
        /// </summary>
        string GetDateBasedTargetPath()
        {
            string measurementDirectory = GetMeasurementDirectory();

            // File names have one-second resolution. Two files started within the same second
            // share one name, and both runs append to it.
            string fileName = DateTime.Now.ToString("yyyy-MM-dd__HH-mm-ss");

            return Path.Combine(measurementDirectory, fileName + ".csv");
        }
        /// <summary>
        /// Opens, appends to and closes the log file on every message. It is passed to BleNotifier
        /// as its logging callback.
        /// </summary>
        void BleLog(string message)
        {
            File.AppendAllText(GetBleLogPath(), message + "\r\n");
        }
        private void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                Text = $"{ApplicationName} v{GetVersion()}";

                settings = LoadSettings();
                // The device type is stored as the enum name. Setting Checked fires
                // CheckedChanged, which sets deviceType and enables the COM tab. Any other stored
                // text, including empty, leaves both buttons unchecked.
                if (settings.devicetype == DeviceType.MicrosecondTimer.ToString())
                {
                    rbMicrosecond.Checked = true;
                }
                else if (settings.devicetype == DeviceType.UltrasonicTimer.ToString())
                {
                    rbUltrasonic.Checked = true;
                }



                lblComStatus.Text = "Disconnected";
                lblComStatus.Status = StatusLabel.StatusOption.Disabled;

                lblDisplay.Text = "0000";
                lblReceiveTime.Text = "Last data reception time: NA";

                // Must follow LoadSettings because it reads settings.portname to restore the last
                // port.
                RefreshComPorts();

                // Only devices whose advertised local name starts with "MSTIMER" are considered,
                // and only through the given service and characteristic.
                bleDataSource = new SimpleBleNotifier.BleNotifier(
                    device => device?.Advertisement?.LocalName?.StartsWith("MSTIMER") == true,
                    (service) => service?.Uuid == RN4871CustomService,
                    (chr) => chr?.Uuid == RN4871DataCharacteristic,
                    BleLog
                    );
                // Both events are subscribed before the manual status call below, so no later BLE
                // event is missed.
                bleDataSource.StatusChanged += BleDataSource_StatusChanged;
                bleDataSource.DataReceived += BleDataSource_DataReceived;

                // Called once to set up the BLE buttons. hasBluetoothRadio is still false here, so
                // both buttons stay disabled until the timer finds a radio.
                BleDataSource_StatusChanged(BleStatus.Disconnected);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }

        }

        /// <summary>
        /// The bytes of each notification go through the same parser as serial bytes, in order, on
        /// the UI thread.
        /// </summary>
        private void BleDataSource_DataReceived(byte[] data)
        {
            // Notifications may arrive off the UI thread, so the array is processed on the UI
            // thread. When the form has no handle yet or is disposed, the bytes are dropped.
            TryBeginInvokeIfRequired(this, () =>
            {
                try
                {
                    foreach (var b in data)
                    {
                        // onSerialByteReceived takes the buffer lock itself, so this UI-thread
                        // work can interleave with the serial reader task.
                        onSerialByteReceived(b);
                    }
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            });

        }

        /// <summary>
        /// Called from BleNotifier events and directly from MainForm_Load and the Bluetooth timer;
        /// the marshalling helper runs it at once when already on the UI thread.
        /// </summary>
        private void BleDataSource_StatusChanged(BleStatus status)
        {
            TryBeginInvokeIfRequired(this, () =>
            {
                try
                {
                    // A status other than these three leaves the label unchanged, but the button
                    // states below are still updated.
                    switch (status)
                    {
                        case BleStatus.Connecting:
                            lblBleStatus.Text = "Connecting.";
                            lblBleStatus.Status = StatusLabel.StatusOption.Warning;
                            break;
                        case BleStatus.Connected:
                            lblBleStatus.Text = "Connected.";
                            lblBleStatus.Status = StatusLabel.StatusOption.OK;
                            break;
                        case BleStatus.Disconnected:
                            lblBleStatus.Text = "Disconnected.";
                            lblBleStatus.Status = StatusLabel.StatusOption.Disabled;
                            break;
                    }

                    // While Connecting with a radio present, Connect is disabled and Disconnect
                    // enabled, so a pending connection can be stopped. Without a radio both stay
                    // disabled.
                    btnBleConnect.Enabled = (status == BleStatus.Disconnected && hasBluetoothRadio);
                    btnBleDisconnect.Enabled = (status != BleStatus.Disconnected && hasBluetoothRadio);
                }
                catch (Exception ex) { HandleException(ex); }
            });

        }

        /// <summary>
        /// Shows a modal dialog owned by the static form, so it must run on the UI thread;
        /// HandleException posts it there.
        /// </summary>
        public static void HandleExceptionOnUI(TalroViaErrorReport errorReport)
        {
            var errorReportForm = new ErrorReportForm { errorReport = errorReport };
            errorReportForm.ShowDialog(form);
        }

        /// <summary>
        /// Static and posted with BeginInvoke, so it can be called from any thread. The caller
        /// attributes put the catching file, line and member into the report. Every failure in here
        /// is swallowed, so error handling never throws back into the caller.
        /// </summary>
        public static void HandleException(Exception ex, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            try
            {
                // Only the posting is serialised; the error dialogs themselves run later on the UI
                // thread.
                lock (exceptionHandlerLock)
                {
                    // Relies on the static form set in the constructor. While it is null, the
                    // resulting exception is swallowed by the outer catch.
                    form.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // The report holds the printed exception plus only the file name, line
                            // and member of the catching code.
                            HandleExceptionOnUI(TalroViaErrorReport.FromException(ErrorReport.Print(ex) + $"\r\n {Path.GetFileName(file)} : {line}" + "\r\n member: " + member + "\r\n", true));
                        }
                        catch
                        {
                        }
                    }));
                }
            }
            catch
            {
            }
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            try
            {
                RefreshComPorts();
            }
            catch (Exception ex) { HandleException(ex); }
        }
        /// <summary>
        /// The device group is disabled too, so the device type cannot change while a port is
        /// opening or open.
        /// </summary>
        void onPortOpening()
        {
            comSerialPorts.Enabled = false;
            btnRefresh.Enabled = false;
            btnConnect.Enabled = false;
            gbSelectDevice.Enabled = false;
        }
        /// <summary>
        /// Runs after a failed open. Disconnect stays disabled because the port never opened.
        /// </summary>
        void onPortOpeningCancelled()
        {
            comSerialPorts.Enabled = true;
            btnRefresh.Enabled = true;
            btnConnect.Enabled = true;
            gbSelectDevice.Enabled = true;
        }
        /// <summary>
        /// The selection controls stay disabled after a successful open; only onPortClosed enables
        /// them again.
        /// </summary>
        void onPortOpened()
        {
            lblComStatus.Text = $"{serialPort.PortName} connected. Baudrate: {serialPort.BaudRate}";
            lblComStatus.Status = StatusLabel.StatusOption.OK;

            btnDisconnect.Enabled = true;
            btnDisconnect.Focus();
        }
        /// <summary>
        /// Restores the selection controls and disables Disconnect, the reverse of onPortOpening
        /// and onPortOpened.
        /// </summary>
        void onPortClosed()
        {
            lblComStatus.Text = $"Disconnected";
            lblComStatus.Status = StatusLabel.StatusOption.Disabled;

            comSerialPorts.Enabled = true;
            btnRefresh.Enabled = true;
            btnConnect.Enabled = true;

            btnDisconnect.Enabled = false;
            gbSelectDevice.Enabled = true;
            btnConnect.Focus();
        }
        /// <summary>
        /// Always posts, even when already on the UI thread, so the action runs after the caller
        /// returns. Exceptions inside the action go to HandleException instead of the message loop.
        /// </summary>
        void InvokeUI(Action action)
        {
            BeginInvoke(new Action(() =>
            {
                try
                {
                    action.Invoke();
                }
                catch (Exception ex) { HandleException(ex); }
            }));
        }
        /// <summary>
        /// Two lowercase hex digits per byte; for example, {0x0A, 0xFF} gives "0aff".
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            // Capacity is preset to the final length, two characters per byte.
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }
        /// <summary>
        /// Settings are saved on every valid reading, so the last port and device type are restored
        /// on the next start. currentMeasurement must be set before StoreCurrentValue runs, because
        /// it reads that field.
        /// </summary>
        void onValidData(double displayValue, DateTime timestamp)
        {
            // A BLE reading leaves the last serial port as it was.
            if (serialPort.IsOpen) { settings.portname = serialPort.PortName; }
            // Saved as the enum name, which MainForm_Load compares against ToString of each
            // member.
            settings.devicetype = deviceType.ToString();
            SaveSettings();


            currentMeasurement = displayValue;
            if (cbAutoStore.Checked)
            {
                StoreCurrentValue();
            }

            // Formatted with the current culture, so in a culture with a comma decimal separator
            // 123.4 shows as 123,4.
            lblDisplay.Text = $"{displayValue}";
            // Timestamps come from DateTime.UtcNow, so this shows UTC time.
            lblReceiveTime.Text = "Data reception time: " + timestamp.ToString();
        }
        /// <summary>
        /// Matches the older frame format. The last 9 bytes must be three identical 3-byte groups,
        /// and each group must end in 0x00. The two leading bytes are printed as hex, second byte
        /// first, and those hex digits are then read as a decimal number. So 34 12 00 34 12 00 34
        /// 12 00 gives "1234", which is 1234; an ultrasonic timer then shows 123.4.
        /// </summary>
        private bool tryLegacyParseBuffer(List<SerialByte> serialBytes, out double displayValue, out DateTime firstByteTimestamp)
        {
            // Out parameters are set first because C# requires them on every return path; callers
            // must ignore them when the result is false.
            displayValue = 0;
            firstByteTimestamp = default(DateTime);
            if (serialBytes.Count >= 9)
            {
                // Takes only the last 9 bytes; for a 12-byte buffer, Skip(3) yields the bytes at
                // indices 3 to 11.
                var buffer = serialBytes.Skip(serialBytes.Count - 9).Select(e => e.data).ToArray();
                // The reading is stamped with the arrival time of the first byte of the matched
                // window, not the last.
                firstByteTimestamp = serialBytes[serialBytes.Count - 9].timestamp;

                if (
                    Enumerable.Range(0, 3).All(i => buffer[i] == buffer[i + 3] && buffer[i] == buffer[i + 6])
                    &&
                    Enumerable.Range(0, 3).All(i => buffer[i * 3 + 2] == 0x00)
                    )
                {
                    var sDisplayValue = $"{buffer[1]:x2}{buffer[0]:x2}";
                    // Only decimal digits form a reading, so noise with hex digits above 9 is no
                    // frame.
                    if (!double.TryParse(sDisplayValue, NumberStyles.None, CultureInfo.InvariantCulture, out displayValue)) { return false; }
                    if (deviceType == DeviceType.UltrasonicTimer)
                    {
                        displayValue /= 10;
                    }
                    return true;


                }
            }
            return false;
        }
        /// <summary>
        /// Newer 5-byte frame: a 0xFF marker, a 16-bit value, then a 16-bit checksum computed over
        /// the two value bytes. Both words are read with BitConverter, which is little-endian on
        /// Windows, so FF 34 12 xx xx gives 0x1234 = 4660. Unlike the legacy frame, this value is
        /// not divided by 10 for the ultrasonic timer.
        /// </summary>
        private bool tryParseBuffer(List<SerialByte> serialBytes, out double displayValue, out DateTime firstByteTimestamp)
        {
            displayValue = 0;
            firstByteTimestamp = default(DateTime);
            if (serialBytes.Count >= 5)
            {
                // Takes the last 5 bytes, so a frame is recognised only when its checksum's last
                // byte is the newest byte.
                var buffer = serialBytes.Skip(serialBytes.Count - 5).Select(e => e.data).ToArray();
                firstByteTimestamp = serialBytes[serialBytes.Count - 5].timestamp;

                // Checking the marker first skips the checksum for any window that cannot start a
                // frame.
                if (buffer[0] != 0xFF) { return false; }
                var checksum = CRC16.ComputeChecksum(buffer, 1, 2);

                // Bytes 3 and 4 hold the transmitted checksum.
                var messageChecksum = BitConverter.ToUInt16(buffer, 3);
                if (checksum != messageChecksum) { return false; }

                // Bytes 1 and 2 give the value, converted straight to double without scaling.
                displayValue = BitConverter.ToUInt16(buffer, 1);
                return true;
            }

            return false;
        }
        /// <summary>
        /// Pairs each byte with its UTC arrival time, so a reading can carry the time its frame's
        /// first byte arrived.
        /// </summary>
        struct SerialByte
        {
            public byte data;
            public DateTime timestamp;
            public SerialByte(byte data, DateTime timestamp)
            {
                this.data = data;
                this.timestamp = timestamp;
            }
        }

        /// <summary>
        /// Holds every byte since the last matched frame and also serves as its own lock object.
        /// </summary>
        List<SerialByte> serialBytes = new List<SerialByte>();
        /// <summary>
        /// Bytes arrive one at a time from both the serial read task and BLE notifications, so the
        /// shared buffer is locked. After each byte only the tail of the buffer is examined, so a
        /// frame is found as soon as its last byte arrives, whatever noise came before it.
        /// </summary>
        void onSerialByteReceived(byte b)
        {
            double displayValue;
            DateTime timestamp;

            lock (serialBytes)
            {
                // The timestamp is taken inside the lock, so list order matches timestamp order
                // across both transports.
                var data = new SerialByte(b, DateTime.UtcNow);
                serialBytes.Add(data);

                // The legacy format is tried first. A window whose tail also forms a valid 5-byte
                // frame is reported as a legacy reading.
                if (tryLegacyParseBuffer(serialBytes, out displayValue, out timestamp))
                {
                    // The lambda captures displayValue and timestamp. Returning right after keeps
                    // the second parse from overwriting them before the UI thread runs the lambda.
                    InvokeUI(() =>
                    {
                        onValidData(displayValue, timestamp);
                    });
                    // Clearing after a match stops the same bytes from completing another frame
                    // together with later bytes.
                    serialBytes.Clear();
                    return;
                }
                // Reached only when the legacy format did not match.
                if (tryParseBuffer(serialBytes, out displayValue, out timestamp))
                {
                    InvokeUI(() =>
                    {
                        onValidData(displayValue, timestamp);
                    });
                    serialBytes.Clear();
                }
            }
        }

        private void btnConnect_Click(object sender, EventArgs e)
        {
            try
            {
                // A click while already open or with nothing selected does nothing.
                if (serialPort.IsOpen) { return; }
                if (comSerialPorts.SelectedItem == null) { return; }
                // A file is chosen on first connect so that auto store has somewhere to write.
                if (TargetPath == "")
                {
                    TargetPath = GetDateBasedTargetPath();
                }
                // Reset so a manual store writes nothing until the first reading from this
                // connection arrives.
                currentMeasurement = 0;




                var port = (SerialPortInfo)comSerialPorts.SelectedItem;

                lblComStatus.Status = StatusLabel.StatusOption.Warning;
                lblComStatus.Text = port.PortName + ": Connecting...";


                onPortOpening();
                // Set on the UI thread before the task starts; onPortOpened and onValidData read
                // it later.
                serialPort.PortName = port.PortName;
                // The same fixed rate is used for both timer types.
                serialPort.BaudRate = 2400;
                // The port is opened and read on a pool thread so the UI stays responsive. The
                // controls were disabled beforehand, so a second click cannot start another open.
                Task.Run(() =>
                {
                    try
                    {
                        // Open throws when the port cannot be opened, for example when another
                        // program holds it; the outer catch reports it.
                        serialPort.Open();
                        InvokeUI(() =>
                        {
                            onPortOpened();
                        });

                        // Closing the port from the UI thread makes IsOpen false and ends this
                        // loop. IOExceptions raised around that close are swallowed below.
                        while (serialPort.IsOpen)
                        {
                            try
                            {
                                // Polling BytesToRead means ReadByte is only called when a byte is
                                // waiting, so a close does not leave it blocked.
                                if (serialPort.BytesToRead > 0)
                                {
                                    var value = serialPort.ReadByte();
                                    // ReadByte returns -1 at end of stream; any other value is a
                                    // single byte.
                                    if (value != -1)
                                    {
                                        // Runs on the pool thread; the buffer lock keeps it apart
                                        // from BLE input.
                                        onSerialByteReceived((byte)value);
                                    }
                                }
                            }
                            catch (IOException) { }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure other than an IOException, during open or read, ends the
                        // task and returns the controls to their pre-connect state.
                        InvokeUI(() =>
                        {
                            // Runs on the UI thread with the captured exception and shows its
                            // message next to the port name.
                            lblComStatus.Text = serialPort.PortName + " Error: " + ex.Message;
                            lblComStatus.Status = StatusLabel.StatusOption.Error;
                            onPortOpeningCancelled();
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }



        private void btnDisconnect_Click(object sender, EventArgs e)
        {
            try
            {
                if (!serialPort.IsOpen) { return; }


                currentMeasurement = 0;

                try
                {
                    // Closing the port also ends the reader loop on the background task.
                    serialPort.Close();
                    // Runs only when Close succeeds. On failure the status shows the error and the
                    // connect controls stay disabled.
                    onPortClosed();

                }
                catch (Exception ex)
                {
                    lblComStatus.Text = serialPort.PortName + " Error: " + ex.Message;
                    lblComStatus.Status = StatusLabel.StatusOption.Error;
                }
            }
            catch (Exception ex) { HandleException(ex); }
        }

        private void rbMicrosecond_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                // CheckedChanged fires for both buttons on a switch; the one being unchecked does
                // nothing.
                if (rbMicrosecond.Checked)
                {
                    tpCom.Enabled = true;
                    deviceType = DeviceType.MicrosecondTimer;
                }
            }
            catch (Exception ex) { HandleException(ex); }
        }

        private void rbUltrasonic_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                if (rbUltrasonic.Checked)
                {
                    tpCom.Enabled = true;
                    deviceType = DeviceType.UltrasonicTimer;
                }
            }
            catch (Exception ex) { HandleException(ex); }
        }
        private void centerRadioBtn(RadioButton radioButton)
        {
            // Finds which column holds the button, so the margin uses that column's current width.
            TableLayoutPanelCellPosition position = tlpSelectDevice.GetCellPosition(radioButton);
            int cellWidth = tlpSelectDevice.GetColumnWidths()[position.Column];
            // Left margin = half the cell width minus half the button width; for example, cell 232
            // and button 118 give 116 − 59 = 57. It is recomputed on every paint, so it follows
            // the column width.
            radioButton.Margin = new Padding(cellWidth / 2 - radioButton.Width / 2, radioButton.Margin.Top, radioButton.Margin.Right, radioButton.Margin.Bottom);
        }
        private void MainForm_Paint(object sender, PaintEventArgs e)
        {
            try
            {
                centerRadioBtn(rbMicrosecond);
                centerRadioBtn(rbUltrasonic);
            }
            catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// A blank line marks the end of a series in the CSV. Nothing is written while there is no
        /// target file.
        /// </summary>
        private void btnAddSeparator_Click(object sender, EventArgs e)
        {
            try
            {
                if (TargetPath == "")
                {
                    return;
                }
                // AppendText creates the file when it does not exist yet.
                using (StreamWriter w = File.AppendText(TargetPath))
                {
                    w.WriteLine("");
                }
            }
            catch (Exception ex) { HandleException(ex); }
        }

        private void cbAutoStore_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                // Manual store is disabled while auto store writes every reading.
                btnManualStore.Enabled = cbAutoStore.Checked == false;
                if (cbAutoStore.Checked)
                {
                    // Green marks auto store as on; turning it off restores the standard control
                    // colour.
                    cbAutoStore.BackColor = Color.Green;
                }
                else
                {
                    cbAutoStore.BackColor = System.Drawing.SystemColors.Control;
                }
            }
            catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Zero means "no reading" here, since it is the value set on connect and disconnect. A
        /// genuine zero reading is therefore not stored either. Each value goes on its own line,
        /// and the counter rises only after the write succeeds.
        /// </summary>
        void StoreCurrentValue()
        {
            // Exact comparison with zero, so only a value of exactly 0 is skipped.
            if (TargetPath == "" || currentMeasurement == 0) { return; }
            try
            {
                using (StreamWriter w = File.AppendText(TargetPath))
                {
                    // One value per line with no delimiter, written with current-culture
                    // formatting, so decimal commas can appear in the file.
                    w.WriteLine($"{currentMeasurement}");
                }

                TargetFileRecordedValues += 1;
            }
            catch (Exception ex)
            {
                // Auto store is switched off on failure so the error box does not appear again for
                // every following reading.
                cbAutoStore.Checked = false;
                // Shown with MessageBox, not HandleException. Unchecking auto store above fires
                // cbAutoStore_CheckedChanged, which re-enables manual store.
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private void btnManualStore_Click(object sender, EventArgs e)
        {
            try
            {
                StoreCurrentValue();
            }
            catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// The setter resets the counter; the file itself is created only on the first write.
        /// </summary>
        private void btnNewFile_Click(object sender, EventArgs e)
        {
            try
            {
                TargetPath = GetDateBasedTargetPath();
            }
            catch (Exception ex) { HandleException(ex); }
        }

        private void btnOpenMeasurementDirectory_Click(object sender, EventArgs e)
        {
            try
            {
                Process.Start(GetMeasurementDirectory());
            }
            catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// KeyPreview is on, so these shortcuts reach the form whichever control has focus. The
        /// handlers ignore their EventArgs, so passing null is harmless.
        /// </summary>
        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Modifier keys are not checked, so Shift+M or Ctrl+M also store, and both keys
                // are tested independently.
                if (e.KeyCode == Keys.M)
                {
                    btnManualStore_Click(this, null);
                }
                if (e.KeyCode == Keys.S)
                {
                    btnAddSeparator_Click(this, null);
                }
            }
            catch (Exception ex) { HandleException(ex); }
        }

        private void btnBluetoothSettings_Click(object sender, EventArgs e)
        {
            try
            {
                // Launches the system Bluetooth settings page through its ms-settings URI.
                Process.Start("ms-settings-bluetooth:");
            }
            catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Runs every second. BLE is stopped when the radio turns off, and the buttons are
        /// refreshed only when the radio state changes.
        /// </summary>
        private void tmrBluetoothChecker_Tick(object sender, EventArgs e)
        {
            try
            {
                var isBluetoothOn = BluetoothRadio.GetDefaultRadio();

                lblBluetoothStatus.Text = isBluetoothOn ? "" : "Bluetooth is OFF.";

                // BLE is stopped only on the change from on to off, not on every tick while off.
                if (!isBluetoothOn && hasBluetoothRadio)
                {
                    bleDataSource.Stop();
                }
                if (isBluetoothOn != hasBluetoothRadio)
                {
                    hasBluetoothRadio = isBluetoothOn;
                    // Re-applies the current BLE status so both buttons follow the new radio
                    // state.
                    BleDataSource_StatusChanged(bleDataSource.Status);
                }
            }
            catch (Exception ex)
            {
                // An exception only changes the label; hasBluetoothRadio keeps its previous value.
                lblBluetoothStatus.Text = "Bluetooth is OFF: " + ex.Message;
            }
        }

        /// <summary>
        /// Runs the action synchronously on the calling thread after the checks; the outer helper
        /// decides which thread that is.
        /// </summary>
        private static void RunIfControlValid__UIThread(Control control, Action guiAction)
        {
            try
            {
                if (control == null || guiAction == null) return;
                // Before the handle exists the action is dropped, not queued, so calls made before
                // the form's handle is created are lost.
                if (!control.IsHandleCreated) return;
                if (control.IsDisposed) return;

                guiAction();
            }
            catch (ObjectDisposedException)
            {
                // Form geschlossen -> ignorieren
            }
            catch (InvalidOperationException)
            {
                // Handle weg / disposed / timing
            }
        }

        // Source zuerst versuchen auf dem aktuellen Thread auszuführen.

        internal static void TryBeginInvokeIfRequired(Control control, Action guiOnlyAction)
        {
            if (guiOnlyAction == null)
                return;

            RunIfControlValid__UIThread(control, () =>
            {
                // On the UI thread the action runs at once, so direct calls from MainForm_Load and
                // the timer update the buttons before returning.
                if (!control.InvokeRequired)
                {
                    // Dont Dispatch for same Thread
                    guiOnlyAction();
                }
                else
                {

                    // BLE - Thread: Marshal auf GUI - Thread
                    control.BeginInvoke(new Action(() =>
                    {
                        // Validity is checked again on the UI thread because the form can close
                        // between posting and running.
                        RunIfControlValid__UIThread(control, guiOnlyAction);
                    }));
                }
            });
        }

        /// <summary>
        /// Created in MainForm_Load; null before it runs.
        /// </summary>
        SimpleBleNotifier.BleNotifier bleDataSource;
        private void btnBleConnect_Click(object sender, EventArgs e)
        {
            try
            {
                // The label is set right away; later status events overwrite it.
                bleDataSource.Start();
                lblBleStatus.Text = "Connecting.";
            }
            catch (Exception ex) { HandleException(ex); }
        }

        private void btnBleDisconnect_Click(object sender, EventArgs e)
        {
            try
            {
                // Stop is called whatever the current status is.
                bleDataSource.Stop();
            }
            catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Switching tabs disconnects the other transport, so only one source feeds the shared byte
        /// buffer.
        /// </summary>
        private void tabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A serial disconnect when no port is open returns at once, while BLE Stop is always
            // called.
            if (tabControl.SelectedTab == tpCom)
            {
                btnBleDisconnect_Click(btnBleDisconnect, EventArgs.Empty);
            }
            if (tabControl.SelectedTab == tpBluetooth)
            {
                btnDisconnect_Click(btnDisconnect, EventArgs.Empty);
            }
        }
        /// <summary>
        /// A null or empty name is allowed. The deny-list match is a case-sensitive substring test.
        /// </summary>
        public static bool IsValidComDeviceName(string deviceName)
        {
            if (deviceName == null || deviceName.Length == 0)
            {
                return true;
            }
            // For example, a name containing "Virtual COM" is dropped, but "virtual com" passes
            // because of the case-sensitive test.
            string[] denywords = new string[] { "Active Management", "Nokia", "SAMSUNG", "Virtual COM", "com0com", "GPS", "GNSS", "Printer" };
            return !denywords.Where(denyword => deviceName.Contains(denyword)).Any();
        }
        /// <summary>
        /// Ports that FindQuick also reports as Bluetooth ports are removed. Then only outgoing
        /// Bluetooth ports are added back, with their Bluetooth names. Every result must pass the
        /// device-name deny list. If either search fails, that part contributes an empty list.
        /// </summary>
        public static SerialPortInfo[] GetSerialPorts()
        {
            SerialPortInfo[] serialPortInfos = new SerialPortInfo[] { };
            try
            {
                serialPortInfos = SerialPortInfo.FindQuick();
            }
            catch { }
            BluetoothSerialPortInfo[] bluetoothSerialPorts = new BluetoothSerialPortInfo[] { };
            try
            {
                bluetoothSerialPorts = BluetoothSerialPortInfo.FindPorts();
            }
            catch { }
            // Port names are compared exactly. If FindQuick gives COM3 and COM5 and the Bluetooth
            // search gives COM5, only COM3 is kept here.
            var usbPorts = serialPortInfos.Where(serialPort => !bluetoothSerialPorts.Where(bthport => bthport.PortName == serialPort.PortName).Any());

            // Incoming Bluetooth ports are dropped from both lists, because they were removed
            // above and are not added back here.
            var bluetoothPorts = bluetoothSerialPorts.Where(p => p.IsOutgoing).Select(p => new SerialPortInfo(p.PortName, p.DeviceManagerName, p.BluetoothName));

            var allSerialPorts = usbPorts.Concat(bluetoothPorts);

            // The deny list is tested against each port's DeviceName, for both plain and Bluetooth
            // ports.
            return allSerialPorts.Where(p => IsValidComDeviceName(p.DeviceName)).ToArray();
        }

        /// <summary>
        /// serialPort and tmrBluetoothChecker are created with components, so disposing components
        /// disposes them with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private IContainer components;
        private ComboBox comSerialPorts;
        private Button btnConnect;
        private Button btnRefresh;
        private StatusLabel lblComStatus;
        /// <summary>
        /// One instance is shared by the UI thread, which opens and closes it, and the reader task,
        /// which reads from it.
        /// </summary>
        private SerialPort serialPort;
        private TableLayoutPanel comControlTableLayout;
        private Button btnDisconnect;
        private Label lblDisplay;
        private GroupBox gbRecording;
        private TextBox tbTargetPath;
        private Label lblTargetFile;
        private Button btnAddSeparator;
        private GroupBox gbSelectDevice;
        private TableLayoutPanel tlpSelectDevice;
        private RadioButton rbMicrosecond;
        private RadioButton rbUltrasonic;
        private Button btnManualStore;
        private CheckBox cbAutoStore;
        private Label lblReceiveTime;
        private Button btnNewFile;
        private Button btnOpenMeasurementDirectory;
        private Label lblRecordedValues;
        private TabControl tabControl;
        private TabPage tpCom;
        private TabPage tpBluetooth;
        private StatusLabel lblBleStatus;
        private Button btnBleDisconnect;
        private Button btnBleConnect;
        private Button btnBluetoothSettings;
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so its handler updates controls
        /// directly.
        /// </summary>
        private System.Windows.Forms.Timer tmrBluetoothChecker;
        private Label lblBluetoothStatus;

        /// <summary>
        /// Builds the controls, layout and event wiring. The Bluetooth timer is enabled with a 1000
        /// ms interval, KeyPreview is on for the M and S shortcuts, and Disconnect and the path
        /// text box start disabled.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
            this.comSerialPorts = new ComboBox();
            this.btnConnect = new Button();
            this.btnRefresh = new Button();
            this.lblComStatus = new StatusLabel();
            this.serialPort = new SerialPort(this.components);
            this.comControlTableLayout = new TableLayoutPanel();
            this.btnDisconnect = new Button();
            this.lblDisplay = new Label();
            this.gbRecording = new GroupBox();
            this.lblRecordedValues = new Label();
            this.btnOpenMeasurementDirectory = new Button();
            this.btnNewFile = new Button();
            this.tbTargetPath = new TextBox();
            this.lblTargetFile = new Label();
            this.btnAddSeparator = new Button();
            this.gbSelectDevice = new GroupBox();
            this.tlpSelectDevice = new TableLayoutPanel();
            this.rbMicrosecond = new RadioButton();
            this.rbUltrasonic = new RadioButton();
            this.btnManualStore = new Button();
            this.cbAutoStore = new CheckBox();
            this.lblReceiveTime = new Label();
            this.tabControl = new TabControl();
            this.tpCom = new TabPage();
            this.tpBluetooth = new TabPage();
            this.lblBluetoothStatus = new Label();
            this.btnBluetoothSettings = new Button();
            this.lblBleStatus = new StatusLabel();
            this.btnBleDisconnect = new Button();
            this.btnBleConnect = new Button();
            this.tmrBluetoothChecker = new System.Windows.Forms.Timer(this.components);
            this.comControlTableLayout.SuspendLayout();
            this.gbRecording.SuspendLayout();
            this.gbSelectDevice.SuspendLayout();
            this.tlpSelectDevice.SuspendLayout();
            this.tabControl.SuspendLayout();
            this.tpCom.SuspendLayout();
            this.tpBluetooth.SuspendLayout();
            this.SuspendLayout();
            // 
            // comSerialPorts
            // 
            this.comSerialPorts.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.comSerialPorts.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comSerialPorts.FormattingEnabled = true;
            this.comSerialPorts.Location = new Point(10, 5);
            this.comSerialPorts.Margin = new Padding(2);
            this.comSerialPorts.Name = "comSerialPorts";
            this.comSerialPorts.Size = new Size(371, 21);
            this.comSerialPorts.TabIndex = 0;
            // 
            // btnConnect
            // 
            this.btnConnect.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.btnConnect.AutoSize = true;
            this.btnConnect.Location = new Point(2, 2);
            this.btnConnect.Margin = new Padding(2);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new Size(181, 23);
            this.btnConnect.TabIndex = 2;
            this.btnConnect.Text = "Connect";
            this.btnConnect.UseVisualStyleBackColor = true;
            this.btnConnect.Click += new EventHandler(this.btnConnect_Click);
            // 
            // btnRefresh
            // 
            this.btnRefresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnRefresh.Location = new Point(383, 5);
            this.btnRefresh.Margin = new Padding(2);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new Size(73, 21);
            this.btnRefresh.TabIndex = 4;
            this.btnRefresh.Text = "Refresh";
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new EventHandler(this.btnRefresh_Click);
            // 
            // lblComStatus
            // 
            this.lblComStatus.AutoSize = true;
            this.lblComStatus.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblComStatus.Location = new Point(9, 61);
            this.lblComStatus.Margin = new Padding(2, 0, 2, 0);
            this.lblComStatus.Name = "lblComStatus";
            this.lblComStatus.Size = new Size(80, 13);
            this.lblComStatus.TabIndex = 5;
            this.lblComStatus.Text = "lblComStatus";
            // 
            // comControlTableLayout
            // 
            this.comControlTableLayout.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.comControlTableLayout.ColumnCount = 2;
            this.comControlTableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.comControlTableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.comControlTableLayout.Controls.Add(this.btnDisconnect, 0, 0);
            this.comControlTableLayout.Controls.Add(this.btnConnect, 0, 0);
            this.comControlTableLayout.Location = new Point(10, 30);
            this.comControlTableLayout.Margin = new Padding(2);
            this.comControlTableLayout.Name = "comControlTableLayout";
            this.comControlTableLayout.RowCount = 1;
            this.comControlTableLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            this.comControlTableLayout.Size = new Size(371, 27);
            this.comControlTableLayout.TabIndex = 6;
            // 
            // btnDisconnect
            // 
            this.btnDisconnect.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.btnDisconnect.AutoSize = true;
            this.btnDisconnect.Enabled = false;
            this.btnDisconnect.Location = new Point(187, 2);
            this.btnDisconnect.Margin = new Padding(2);
            this.btnDisconnect.Name = "btnDisconnect";
            this.btnDisconnect.Size = new Size(182, 23);
            this.btnDisconnect.TabIndex = 3;
            this.btnDisconnect.Text = "Disconnect";
            this.btnDisconnect.UseVisualStyleBackColor = true;
            this.btnDisconnect.Click += new EventHandler(this.btnDisconnect_Click);
            // 
            // lblDisplay
            // 
            this.lblDisplay.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.lblDisplay.BorderStyle = BorderStyle.Fixed3D;
            this.lblDisplay.Font = new Font("Microsoft Sans Serif", 27.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblDisplay.Location = new Point(133, 268);
            this.lblDisplay.Margin = new Padding(2, 0, 2, 0);
            this.lblDisplay.Name = "lblDisplay";
            this.lblDisplay.Size = new Size(351, 58);
            this.lblDisplay.TabIndex = 8;
            this.lblDisplay.Text = "lblDisplay";
            this.lblDisplay.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // gbRecording
            // 
            this.gbRecording.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.gbRecording.Controls.Add(this.lblRecordedValues);
            this.gbRecording.Controls.Add(this.btnOpenMeasurementDirectory);
            this.gbRecording.Controls.Add(this.btnNewFile);
            this.gbRecording.Controls.Add(this.tbTargetPath);
            this.gbRecording.Controls.Add(this.lblTargetFile);
            this.gbRecording.Location = new Point(8, 187);
            this.gbRecording.Margin = new Padding(2);
            this.gbRecording.Name = "gbRecording";
            this.gbRecording.Padding = new Padding(2);
            this.gbRecording.Size = new Size(477, 77);
            this.gbRecording.TabIndex = 10;
            this.gbRecording.TabStop = false;
            this.gbRecording.Text = "Select Recording File";
            // 
            // lblRecordedValues
            // 
            this.lblRecordedValues.AutoSize = true;
            this.lblRecordedValues.Location = new Point(7, 45);
            this.lblRecordedValues.Margin = new Padding(2, 0, 2, 0);
            this.lblRecordedValues.Name = "lblRecordedValues";
            this.lblRecordedValues.Size = new Size(94, 13);
            this.lblRecordedValues.TabIndex = 14;
            this.lblRecordedValues.Text = "Recorded values: ";
            // 
            // btnOpenMeasurementDirectory
            // 
            this.btnOpenMeasurementDirectory.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnOpenMeasurementDirectory.Image = ((Image)(resources.GetObject("btnOpenMeasurementDirectory.Image")));
            this.btnOpenMeasurementDirectory.ImageAlign = ContentAlignment.MiddleLeft;
            this.btnOpenMeasurementDirectory.Location = new Point(327, 41);
            this.btnOpenMeasurementDirectory.Margin = new Padding(2);
            this.btnOpenMeasurementDirectory.Name = "btnOpenMeasurementDirectory";
            this.btnOpenMeasurementDirectory.Size = new Size(146, 21);
            this.btnOpenMeasurementDirectory.TabIndex = 13;
            this.btnOpenMeasurementDirectory.Text = "Measurement folder";
            this.btnOpenMeasurementDirectory.UseVisualStyleBackColor = true;
            this.btnOpenMeasurementDirectory.Click += new EventHandler(this.btnOpenMeasurementDirectory_Click);
            // 
            // btnNewFile
            // 
            this.btnNewFile.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnNewFile.Location = new Point(328, 16);
            this.btnNewFile.Margin = new Padding(2);
            this.btnNewFile.Name = "btnNewFile";
            this.btnNewFile.Size = new Size(145, 21);
            this.btnNewFile.TabIndex = 10;
            this.btnNewFile.Text = "Start new file";
            this.btnNewFile.UseVisualStyleBackColor = true;
            this.btnNewFile.Click += new EventHandler(this.btnNewFile_Click);
            // 
            // tbTargetPath
            // 
            this.tbTargetPath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.tbTargetPath.Enabled = false;
            this.tbTargetPath.Location = new Point(65, 17);
            this.tbTargetPath.Margin = new Padding(2);
            this.tbTargetPath.Name = "tbTargetPath";
            this.tbTargetPath.Size = new Size(259, 20);
            this.tbTargetPath.TabIndex = 12;
            // 
            // lblTargetFile
            // 
            this.lblTargetFile.AutoSize = true;
            this.lblTargetFile.Location = new Point(7, 20);
            this.lblTargetFile.Margin = new Padding(2, 0, 2, 0);
            this.lblTargetFile.Name = "lblTargetFile";
            this.lblTargetFile.Size = new Size(54, 13);
            this.lblTargetFile.TabIndex = 9;
            this.lblTargetFile.Text = "Target file";
            // 
            // btnAddSeparator
            // 
            this.btnAddSeparator.Location = new Point(7, 293);
            this.btnAddSeparator.Margin = new Padding(2);
            this.btnAddSeparator.Name = "btnAddSeparator";
            this.btnAddSeparator.Size = new Size(119, 21);
            this.btnAddSeparator.TabIndex = 11;
            this.btnAddSeparator.Text = "[S] Add Separator";
            this.btnAddSeparator.UseVisualStyleBackColor = true;
            this.btnAddSeparator.Click += new EventHandler(this.btnAddSeparator_Click);
            // 
            // gbSelectDevice
            // 
            this.gbSelectDevice.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.gbSelectDevice.Controls.Add(this.tlpSelectDevice);
            this.gbSelectDevice.Location = new Point(8, 8);
            this.gbSelectDevice.Margin = new Padding(2);
            this.gbSelectDevice.Name = "gbSelectDevice";
            this.gbSelectDevice.Padding = new Padding(2);
            this.gbSelectDevice.Size = new Size(477, 49);
            this.gbSelectDevice.TabIndex = 12;
            this.gbSelectDevice.TabStop = false;
            this.gbSelectDevice.Text = "Select Device";
            // 
            // tlpSelectDevice
            // 
            this.tlpSelectDevice.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.tlpSelectDevice.BackColor = SystemColors.Control;
            this.tlpSelectDevice.CellBorderStyle = TableLayoutPanelCellBorderStyle.Single;
            this.tlpSelectDevice.ColumnCount = 2;
            this.tlpSelectDevice.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tlpSelectDevice.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tlpSelectDevice.Controls.Add(this.rbMicrosecond, 0, 0);
            this.tlpSelectDevice.Controls.Add(this.rbUltrasonic, 1, 0);
            this.tlpSelectDevice.Location = new Point(9, 13);
            this.tlpSelectDevice.Margin = new Padding(2);
            this.tlpSelectDevice.Name = "tlpSelectDevice";
            this.tlpSelectDevice.Padding = new Padding(2);
            this.tlpSelectDevice.RowCount = 1;
            this.tlpSelectDevice.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            this.tlpSelectDevice.Size = new Size(465, 32);
            this.tlpSelectDevice.TabIndex = 2;
            // 
            // rbMicrosecond
            // 
            this.rbMicrosecond.Anchor = AnchorStyles.Left;
            this.rbMicrosecond.Location = new Point(5, 8);
            this.rbMicrosecond.Margin = new Padding(2);
            this.rbMicrosecond.Name = "rbMicrosecond";
            this.rbMicrosecond.Size = new Size(118, 16);
            this.rbMicrosecond.TabIndex = 0;
            this.rbMicrosecond.Text = "Microsecond Timer";
            this.rbMicrosecond.TextAlign = ContentAlignment.MiddleCenter;
            this.rbMicrosecond.UseVisualStyleBackColor = true;
            this.rbMicrosecond.CheckedChanged += new EventHandler(this.rbMicrosecond_CheckedChanged);
            // 
            // rbUltrasonic
            // 
            this.rbUltrasonic.Anchor = AnchorStyles.Left;
            this.rbUltrasonic.Location = new Point(235, 8);
            this.rbUltrasonic.Margin = new Padding(2);
            this.rbUltrasonic.Name = "rbUltrasonic";
            this.rbUltrasonic.Size = new Size(105, 16);
            this.rbUltrasonic.TabIndex = 1;
            this.rbUltrasonic.Text = "Ultrasonic Timer";
            this.rbUltrasonic.UseVisualStyleBackColor = true;
            this.rbUltrasonic.CheckedChanged += new EventHandler(this.rbUltrasonic_CheckedChanged);
            // 
            // btnManualStore
            // 
            this.btnManualStore.Location = new Point(7, 268);
            this.btnManualStore.Margin = new Padding(2);
            this.btnManualStore.Name = "btnManualStore";
            this.btnManualStore.Size = new Size(119, 21);
            this.btnManualStore.TabIndex = 13;
            this.btnManualStore.Text = "[M] Manual Store";
            this.btnManualStore.UseVisualStyleBackColor = true;
            this.btnManualStore.Click += new EventHandler(this.btnManualStore_Click);
            // 
            // cbAutoStore
            // 
            this.cbAutoStore.Appearance = Appearance.Button;
            this.cbAutoStore.Location = new Point(8, 318);
            this.cbAutoStore.Margin = new Padding(2);
            this.cbAutoStore.Name = "cbAutoStore";
            this.cbAutoStore.Size = new Size(119, 21);
            this.cbAutoStore.TabIndex = 14;
            this.cbAutoStore.Text = "Auto Store";
            this.cbAutoStore.TextAlign = ContentAlignment.MiddleCenter;
            this.cbAutoStore.UseVisualStyleBackColor = true;
            this.cbAutoStore.CheckedChanged += new EventHandler(this.cbAutoStore_CheckedChanged);
            // 
            // lblReceiveTime
            // 
            this.lblReceiveTime.AutoSize = true;
            this.lblReceiveTime.Location = new Point(131, 329);
            this.lblReceiveTime.Margin = new Padding(2, 0, 2, 0);
            this.lblReceiveTime.Name = "lblReceiveTime";
            this.lblReceiveTime.Size = new Size(80, 13);
            this.lblReceiveTime.TabIndex = 15;
            this.lblReceiveTime.Text = "lblReceiveTime";
            // 
            // tabControl
            // 
            this.tabControl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.tabControl.Controls.Add(this.tpCom);
            this.tabControl.Controls.Add(this.tpBluetooth);
            this.tabControl.Location = new Point(8, 62);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new Size(477, 120);
            this.tabControl.TabIndex = 7;
            this.tabControl.SelectedIndexChanged += new EventHandler(this.tabControl_SelectedIndexChanged);
            // 
            // tpCom
            // 
            this.tpCom.Controls.Add(this.btnRefresh);
            this.tpCom.Controls.Add(this.lblComStatus);
            this.tpCom.Controls.Add(this.comSerialPorts);
            this.tpCom.Controls.Add(this.comControlTableLayout);
            this.tpCom.Location = new Point(4, 22);
            this.tpCom.Name = "tpCom";
            this.tpCom.Padding = new Padding(3);
            this.tpCom.Size = new Size(469, 94);
            this.tpCom.TabIndex = 0;
            this.tpCom.Text = "COM port";
            this.tpCom.UseVisualStyleBackColor = true;
            // 
            // tpBluetooth
            // 
            this.tpBluetooth.Controls.Add(this.lblBluetoothStatus);
            this.tpBluetooth.Controls.Add(this.btnBluetoothSettings);
            this.tpBluetooth.Controls.Add(this.lblBleStatus);
            this.tpBluetooth.Controls.Add(this.btnBleDisconnect);
            this.tpBluetooth.Controls.Add(this.btnBleConnect);
            this.tpBluetooth.Location = new Point(4, 22);
            this.tpBluetooth.Name = "tpBluetooth";
            this.tpBluetooth.Padding = new Padding(3);
            this.tpBluetooth.Size = new Size(469, 94);
            this.tpBluetooth.TabIndex = 1;
            this.tpBluetooth.Text = "BLE";
            this.tpBluetooth.UseVisualStyleBackColor = true;
            // 
            // lblBluetoothStatus
            // 
            this.lblBluetoothStatus.AutoSize = true;
            this.lblBluetoothStatus.Location = new Point(342, 67);
            this.lblBluetoothStatus.Name = "lblBluetoothStatus";
            this.lblBluetoothStatus.Size = new Size(0, 13);
            this.lblBluetoothStatus.TabIndex = 4;
            // 
            // btnBluetoothSettings
            // 
            this.btnBluetoothSettings.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnBluetoothSettings.Location = new Point(342, 17);
            this.btnBluetoothSettings.Name = "btnBluetoothSettings";
            this.btnBluetoothSettings.Size = new Size(119, 43);
            this.btnBluetoothSettings.TabIndex = 3;
            this.btnBluetoothSettings.Text = "Windows Bluetooth settings";
            this.btnBluetoothSettings.UseVisualStyleBackColor = true;
            this.btnBluetoothSettings.Click += new EventHandler(this.btnBluetoothSettings_Click);
            // 
            // lblBleStatus
            // 
            this.lblBleStatus.AutoSize = true;
            this.lblBleStatus.Location = new Point(10, 47);
            this.lblBleStatus.Name = "lblBleStatus";
            this.lblBleStatus.Size = new Size(76, 13);
            this.lblBleStatus.TabIndex = 2;
            this.lblBleStatus.Text = "Disconnected.";
            // 
            // btnBleDisconnect
            // 
            this.btnBleDisconnect.Location = new Point(136, 17);
            this.btnBleDisconnect.Name = "btnBleDisconnect";
            this.btnBleDisconnect.Size = new Size(127, 23);
            this.btnBleDisconnect.TabIndex = 1;
            this.btnBleDisconnect.Text = "Disconnect";
            this.btnBleDisconnect.UseVisualStyleBackColor = true;
            this.btnBleDisconnect.Click += new EventHandler(this.btnBleDisconnect_Click);
            // 
            // btnBleConnect
            // 
            this.btnBleConnect.Location = new Point(10, 17);
            this.btnBleConnect.Name = "btnBleConnect";
            this.btnBleConnect.Size = new Size(118, 23);
            this.btnBleConnect.TabIndex = 0;
            this.btnBleConnect.Text = "Connect";
            this.btnBleConnect.UseVisualStyleBackColor = true;
            this.btnBleConnect.Click += new EventHandler(this.btnBleConnect_Click);
            // 
            // tmrBluetoothChecker
            // 
            this.tmrBluetoothChecker.Enabled = true;
            this.tmrBluetoothChecker.Interval = 1000;
            this.tmrBluetoothChecker.Tick += new EventHandler(this.tmrBluetoothChecker_Tick);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ClientSize = new Size(496, 352);
            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.lblReceiveTime);
            this.Controls.Add(this.cbAutoStore);
            this.Controls.Add(this.btnManualStore);
            this.Controls.Add(this.gbSelectDevice);
            this.Controls.Add(this.btnAddSeparator);
            this.Controls.Add(this.gbRecording);
            this.Controls.Add(this.lblDisplay);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.KeyPreview = true;
            this.Margin = new Padding(2);
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.Text = ApplicationName;
            this.Load += new EventHandler(this.MainForm_Load);
            this.Paint += new PaintEventHandler(this.MainForm_Paint);
            this.KeyDown += new KeyEventHandler(this.MainForm_KeyDown);
            this.comControlTableLayout.ResumeLayout(false);
            this.comControlTableLayout.PerformLayout();
            this.gbRecording.ResumeLayout(false);
            this.gbRecording.PerformLayout();
            this.gbSelectDevice.ResumeLayout(false);
            this.tlpSelectDevice.ResumeLayout(false);
            this.tabControl.ResumeLayout(false);
            this.tpCom.ResumeLayout(false);
            this.tpCom.PerformLayout();
            this.tpBluetooth.ResumeLayout(false);
            this.tpBluetooth.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
