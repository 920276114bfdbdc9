/*
 * A WPF window that finds a device on a serial port, writes two embedded firmware images to it,
 * and installs a USB-serial driver from embedded files. A scan timer probes the ports with a query
 * frame and shows the versions the device reports. The update click stops scanning, then sends a
 * start frame and numbered data frames for the main image and then for the charger image, waiting
 * for each frame to be acknowledged. Received bytes are marshalled onto the UI thread into a
 * shared buffer. A fast timer parses them once the line goes quiet and sets a flag that the send
 * loops poll while pumping the dispatcher, and a one-second watch timer sets the same flag to
 * force a resend. Status text is looked up by resource key, so a language switch can redraw the
 * current message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace AppUpdate
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Port used for the firmware transfer, created anew by each update run on the port found
        /// by the scan; its DataReceived handler fills serial_read_buf.
        /// </summary>
        SerialPort serial;
        DispatcherTimer timerPublic;
        /// <summary>
        /// Fast parse timer, started in the constructor; SerialReadTimer_Tick is only attached to
        /// it by checkSerial once a device has answered, so it parses nothing before that.
        /// </summary>
        DispatcherTimer SerialReadTimer;
        /// <summary>
        /// Acknowledgement timeout, started after every frame is sent and stopped when a reply is
        /// parsed; if it fires first, its tick requests a resend.
        /// </summary>
        DispatcherTimer SerialWatchTimer;
        string exePath;
        string installDirectory;
        /// <summary>
        /// "/" means no device port is known; scanSerial resets it to this when nothing answers,
        /// and updateAllFirmware refuses to start while it holds this value.
        /// </summary>
        string useSerial = "/";

        /// <summary>
        /// Query frame written by checkSerial; a device is recognised by the shape of its reply,
        /// not by the port name.
        /// </summary>
        byte[] checkDevCmd = { 0xa5, 0x10, 0x10, 0x00 };
        /// <summary>
        /// Manifest resource name of the main image; the constructor pulls the version text out of
        /// this name for the success message.
        /// </summary>
        string mcuFirmwarePath = "AppUpdate.binfile.main.FW-LKF08-MAIN-APP-V1.0.1(8C699F24).bin";
        string ChargeFirmwarePath = "AppUpdate.binfile.charge.FW-LKF08-Charge-APP-V1.0.1(4162CF6E).bin";

        /// <summary>
        /// Handshake state shared between the parse timer, the watch timer and the send loops: 0
        /// waiting, 1 acknowledged, 2 rejected by the device (reply bytes 4 and 5 both zero), 3
        /// resend requested (bad reply or timeout).
        /// </summary>
        byte serial_send_flag = 0;
        int ljcount = 0;
        int trycount = 0;
        /// <summary>
        /// Number of ports seen on the previous scan; the full port probe runs only when the
        /// current count is larger.
        /// </summary>
        int serialList_Length = 0;
        /// <summary>
        /// 1 after a successful probe and 0 otherwise; scanSerial uses it to choose between the
        /// connected and disconnected displays.
        /// </summary>
        int device_connected = 0;
        /// <summary>
        /// Set to 1 by the update and driver actions so the next scan does not overwrite their
        /// result message with "connected"; cleared when the device disappears.
        /// </summary>
        int status_lock = 0;
        /// <summary>
        /// Count of parse-timer ticks since the last byte arrived; each received byte resets it, so
        /// parsing waits for a quiet gap.
        /// </summary>
        int serial_read_timer = 0;
        /// <summary>
        /// Number of bytes collected in serial_read_buf since the last parse; it is also the write
        /// index for the next byte.
        /// </summary>
        int serial_read_num = 0;
        /// <summary>
        /// Resource key of the message currently shown, kept so language_Click can show the same
        /// message in the new language.
        /// </summary>
        string updateStatus_id = "";
        bool isSerialPortFound;

        /// <summary>
        /// Only checked for existence when choosing how to install the driver.
        /// </summary>
        string infinstallpath = @"C:\Windows\System32\InfDefaultInstall.exe";
        /// <summary>
        /// Prefix joined to each driver file name below to form its manifest resource name in
        /// CreateTmpFile.
        /// </summary>
        string chDir = "AppUpdate.CH341SER64win7.CH341SER.";
        string chdllname = "CH341PT.DLL";
        string chsys64name = "CH341S64.SYS";
        string chsys98name = "CH341S98.SYS";
        string chcatname = "ch341SER.CAT";
        string chinfname = "CH341SER.INF";
        string chsysname = "CH341SER.SYS";
        string chvxdname = "CH341SER.VXD";
        string dpx64name = "dpinst_x64.exe";
        string dpx86name = "dpinst_x86.exe";

        string logoutputpath;
        string logname;
        string logcontent;

        /// <summary>
        /// Payload bytes per data frame; updateAllFirmware sets it to 124 at the start of every
        /// run.
        /// </summary>
        int send_file_count = 12;

        /// <summary>
        /// Reply accumulator. More than 512 bytes before a quiet gap makes the index overflow
        /// inside checkReceived's try, and the error is shown in a message box.
        /// </summary>
        byte[] serial_read_buf = new byte[512];

        /// <summary>
        /// Base folder for the extracted driver files; installdriver_Click appends "1" to this
        /// field until the name is free, and the changed name is kept for later runs.
        /// </summary>
        string TemporaryFolderDirectory = @"C:\CH340Driver";

        /// <summary>
        /// Guards against a second update, or a driver install, starting while an update is
        /// running.
        /// </summary>
        bool isupdating = false;

        byte[] getVersionCmd = { 0xa5, 0x10, 0x10, 0x00 };

        /// <summary>
        /// Version text shown after the main image is written, derived in the constructor.
        /// </summary>
        string newFirmwareVersion;

        public MainWindow()
        {
            InitializeComponent();

            // Scanning starts at once with a one-second period; scanSerial then changes the period
            // to match the number of ports.
            timerPublic = new DispatcherTimer();
            timerPublic.Interval = TimeSpan.FromMilliseconds(1000);
            timerPublic.Tick += new EventHandler(scanSerial);
            timerPublic.Start();
            // Not started here; each frame sent during an update starts it.
            SerialWatchTimer = new DispatcherTimer();
            SerialWatchTimer.Interval = TimeSpan.FromMilliseconds(1000);
            SerialWatchTimer.Tick += new EventHandler(serialWatchTimer_Tick);
            // Runs from the start but has no Tick handler until checkSerial finds a device.
            SerialReadTimer = new DispatcherTimer();
            SerialReadTimer.Interval = TimeSpan.FromMilliseconds(2);
            SerialReadTimer.Start();

            logoutputpath = @"C:\log";
            logname = DateTime.Now.ToString("MM月dd日HH：mm") + "log";
            // The match starts at "-V" and runs up to the first "(" or whitespace in the resource
            // name, so Substring(1) drops the dash, giving for example "V1.0.1".
            string pattern = @"-V[^(\s]*";
            Match m = Regex.Match(mcuFirmwarePath, pattern);
            newFirmwareVersion = m.Value.Substring(1);

        }

        /// <summary>
        /// Runs on a serial-port worker thread; Invoke blocks that thread until checkReceived has
        /// run on the UI thread, so the shared buffer and counters are only touched from the UI
        /// thread.
        /// </summary>
        private void Sp_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                checkReceived(sender, e);
            }));
        }

        /// <summary>
        /// Appends every byte currently waiting on the port to serial_read_buf and resets the
        /// quiet-gap counter, leaving frame parsing to SerialReadTimer_Tick.
        /// </summary>
        private void checkReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // The count is taken once, so bytes that arrive after this read wait for the next
                // DataReceived event.
                int length = serial.BytesToRead;
                serial_read_timer = 0;
                byte[] buf = new byte[length];
                serial.Read(buf, 0, length);
                for (int i = 0; i < length; i++)
                {
                    serial_read_buf[serial_read_num] = buf[i];
                    serial_read_num++;
                    serial_read_timer = 0;
                }
            }
            catch (Exception ee)
            {
                MessageBox.Show(ee.Message);
            }
        }

        /// <summary>
        /// Fires when no acceptable reply arrived within one interval after a frame was sent. It
        /// stops itself and sets flag 3, which makes the waiting send loop resend the same frame.
        /// </summary>
        private void serialWatchTimer_Tick(object sender, EventArgs e)
        {
            SerialWatchTimer.Stop();
            serial_send_flag = 3;
        }

        /// <summary>
        /// Probes one port: it opens it at 115200 baud, 8N1, writes the query frame and reads
        /// whatever came back after 100 ms. On a matching reply it shows the reported versions,
        /// remembers the port in useSerial, attaches the parse handler and returns 1; every other
        /// outcome returns 0 with the port closed.
        /// </summary>
        private int checkSerial(string serial)
        {
            int device = 0;
            SerialPort sp = null;
            byte[] buf;
            try
            {
                // The short 50 ms timeouts keep a probe of a silent or busy port from stalling the
                // UI thread, because this runs from a timer tick.
                sp = new SerialPort(serial)
                {
                    WriteTimeout = 50,
                    ReadTimeout = 50,
                    BaudRate = 115200,
                    Parity = Parity.None,
                    StopBits = StopBits.One,
                    DataBits = 8
                };
                sp.Open();
                sp.Write(checkDevCmd, 0, checkDevCmd.Length);
                // Gives the device time to answer before the buffered bytes are read in one go,
                // since this probe does not use the DataReceived event.
                Thread.Sleep(100);
                buf = new byte[sp.BytesToRead];
                sp.Read(buf, 0, buf.Length);
                // An empty reply leaves device at 0.
                if (buf != null && buf.Length != 0)
                {
                    // The reply must have the expected header and command bytes, a length byte of
                    // at least 2, and the two fixed bytes at 4 and 5. A reply of one to five bytes
                    // throws on indexing, and the catch below closes the port and returns 0.
                    if (buf[0] == 0xB5 && buf[2] == 0x10 && buf[3] >= 2 && buf[4] == 8 && buf[5] == 1)
                    {
                        int versionNumber = 0;
                        // Bytes 6 and 7 form a big-endian number that is printed as three digits;
                        // for example 0x00 0x65 is 101, shown as V1.0.1 (101/100=1, 1/10=0,
                        // 1%10=1).
                        if (buf[3] > 2)
                        {
                            versionNumber = buf[6];
                            versionNumber = versionNumber << 8;
                            versionNumber |= buf[7];
                            versionMCU.Text = $"V{versionNumber / 100}.{versionNumber % 100 / 10}.{versionNumber % 100 % 10}";
                        }
                        // A length byte above 10 means the reply also carries the charger version
                        // in bytes 10 and 11, decoded the same way.
                        if (buf[3]>10)
                        {
                            versionNumber = buf[10];
                            versionNumber = versionNumber << 8;
                            versionNumber |= buf[11];
                            versionCharge.Text = $"V{versionNumber / 100}.{versionNumber % 100 / 10}.{versionNumber % 100 % 10}";
                        }
                        
                        useSerial = serial;
                        // Detaching before attaching keeps exactly one subscription even though
                        // every successful probe runs this, because delegates for the same method
                        // on the same object compare equal.
                        SerialReadTimer.Tick -= new EventHandler(SerialReadTimer_Tick);
                        SerialReadTimer.Tick += new EventHandler(SerialReadTimer_Tick);
                        device = 1;
                    }
                }
                if (sp.IsOpen)
                {
                    sp.Close();
                }
            }
            catch (Exception)
            {
                // Reached on open, write, read or indexing failures; the close is attempted again
                // and any error from it is ignored so the port is not left open.
                try
                {
                    sp?.Close();
                }
                catch (Exception)
                {
                }
            }
            return device;
        }

        /// <summary>
        /// Scan-timer handler. It re-checks the remembered port, or probes every port if the port
        /// count grew, then shows either the connected status or a fully reset disconnected
        /// display.
        /// </summary>
        public void scanSerial(object sender, EventArgs e)
        {
            String[] portName = SerialPort.GetPortNames();
            if (portName.Length != 0)
            {
                // The period grows by 500 ms per port, so a probe round can finish before the next
                // tick; with three ports the timer fires every 1.5 s.
                timerPublic.Interval = TimeSpan.FromMilliseconds(500 * portName.Length);
            }
            else
            {
                timerPublic.Interval = TimeSpan.FromMilliseconds(500);
                device_connected = 0;
            }

            // A known device is re-probed on its own port every tick, so unplugging it shows as
            // disconnected on the next scan.
            if (portName.Length != 0 && useSerial != "/")
            {
                device_connected = checkSerial(useSerial);
            }
            // The full probe runs only when more ports exist than on the previous tick, such as on
            // the first tick or when an adapter is plugged in, and it stops at the first port that
            // answers.
            if (device_connected == 0 && portName.Length != 0 && serialList_Length != portName.Length && serialList_Length < portName.Length)
            {
                foreach (var item in portName)
                {
                    device_connected = checkSerial(item);
                    if (device_connected > 0) break;
                }
            }
            serialList_Length = portName.Length;
            if (device_connected > 0)
            {
                // While status_lock is set, a result message from an update or driver install
                // stays visible instead of being replaced by "connected".
                if (status_lock == 0)
                {
                    setUpdateStatusContext("deviceConnected", Colors.LimeGreen);
                }
            }
            else
            {
                // Forgetting the port and clearing progress and versions here means the next
                // update attempt fails fast with error3 until a device is found again.
                setUpdateStatusContext("deviceDisconnected", Colors.Black);
                status_lock = 0;
                useSerial = "/";
                progressMcu.Value = 0;
                updatepercentage.Content = " ";
                versionCharge.Text = "V-.-.-";
                versionMCU.Text = "V-.-.-";
            }
        }

        /// <summary>
        /// Ends an update phase: it clears isupdating, closes the firmware stream and the port
        /// (ignoring close errors), and shows the message for noticekey followed by tag. The tag is
        /// either a number telling the failing step apart or the new version text.
        /// </summary>
        public void resetWindow(Stream fs, SerialPort sp, string noticekey, string tag, bool isupdatefail)
        {
            isupdating = false;
            fs.Close();
            try
            {
                sp.Close();
            }
            catch (Exception)
            {
            }
            
            // Only the text changes here, so the message keeps the colour set by the last
            // setUpdateStatusContext call, which is green during a transfer.
            updateStatus.Text = Getsource(noticekey) + tag;
            updateStatus_id = noticekey;
        }

        /// <summary>
        /// Shows a message by resource key in the given colour and records the key so a language
        /// switch can redraw it.
        /// </summary>
        public void setUpdateStatusContext(string noticeKey, Color color)
        {
            updateStatus.Text = Getsource(noticeKey);
            updateStatus.Foreground = new SolidColorBrush(color);
            updateStatus_id = noticeKey;
        }

        /// <summary>
        /// Looks the key up in the application resources, where language_Click places the active
        /// language dictionary.
        /// </summary>
        public string Getsource(string key)
        {
            return (string)Application.Current.Resources[key];
        }

        private void update_Click(object sender, RoutedEventArgs e)
        {
            updateAllFirmware(sender, e);
        }

        /// <summary>
        /// Runs the whole update on the UI thread. It opens the remembered port, sends the main
        /// image and then the charger image, and uses the dispatcher pump inside the wait loops to
        /// let timers and received data advance the handshake. Every exit path restarts the scan
        /// timer.
        /// </summary>
        public void updateAllFirmware(object sender, EventArgs e)
        {
            if (isupdating == true)
            {
                return;
            }
            // Locks the status text and stops scanning, so scanSerial neither overwrites messages
            // nor opens the same port while the transfer runs.
            status_lock = 1;
            timerPublic.Stop();
            setUpdateStatusContext("notice2", Colors.Black);
            isupdating = true;
            if (useSerial == "/")
            {
                setUpdateStatusContext("error3", Colors.Red);
                ljcount = 0;
                isupdating = false;
            }
            else
            {
                serial = new SerialPort(useSerial)
                {
                    BaudRate = 115200,
                    Parity = Parity.None,
                    StopBits = StopBits.One,
                    DataBits = 8
                };
                // The handler stays attached when resetWindow later closes the port, so reopening
                // the same object in the charger phase still delivers replies.
                serial.DataReceived += new SerialDataReceivedEventHandler(Sp_DataReceived);
                // Open is tried five times; once it succeeds, the later calls throw because the
                // port is already open, and the catch ignores that.
                for (int i = 0; i < 5; i++)
                {
                    try
                    {
                        serial.Open();
                    }
                    catch
                    {
                    }
                }
                if (serial.IsOpen == false)
                {
                    setUpdateStatusContext("error3", Colors.Red);
                    isupdating = false;
                }
                else
                {
                    // Each buffer holds 102,400,000 bytes, so any embedded image up to that size
                    // fits in it.
                    byte[] allFirmware = new byte[102400 * 1000];
                    byte[] allFirmware_charge = new byte[102400 * 1000];
                    byte[] send_data = new byte[3000];
                    // Each data frame carries 124 image bytes.
                    send_file_count = 124;
                    if (send_file_count < 12)
                    {
                        send_file_count = 12;
                    }

                    // A missing resource gives null, and a missing or empty resource for either
                    // image stops the run with error9 before anything is sent.
                    Stream mcuFirmwarefs = Assembly.GetExecutingAssembly().GetManifestResourceStream(mcuFirmwarePath);
                    Stream chargeFirmwarefs = Assembly.GetExecutingAssembly().GetManifestResourceStream(ChargeFirmwarePath);
                    if (mcuFirmwarefs == null || mcuFirmwarefs.Length == 0 || chargeFirmwarefs == null || chargeFirmwarefs.Length == 0)
                    {
                        setUpdateStatusContext("error9", Colors.Red);
                        isupdating = false;
                    }
                    else if (mcuFirmwarefs != null && chargeFirmwarefs != null)
                    {
                        int chargeDataLength = FiletoBinary(allFirmware_charge, ChargeFirmwarePath, chargeFirmwarefs);
                        int mcuDataLength = FiletoBinary(allFirmware, mcuFirmwarePath, mcuFirmwarefs);
                        int all_send_count;
                        int send_file_start;
                        ushort checkbuf_len;
                        ushort checksum;
                        int packageTryTime;
                        if (mcuDataLength > 0 && chargeDataLength > 0)
                        {

                            // The image is split into all_send_count full frames plus one final
                            // frame. For example, 1000 bytes gives 1000/124 = 8, so frames 0..8
                            // are sent and the last one carries the remaining 8 bytes.
                            all_send_count = mcuDataLength / send_file_count;
                            // One progress step per acknowledged frame across both images; for
                            // example 1000 + 500 bytes gives 1500/124 = 12, plus 1, so the maximum
                            // is 13.
                            progressMcu.Maximum = (mcuDataLength + chargeDataLength) / send_file_count;
                            progressMcu.Maximum += 1;
                            progressMcu.Value = 0;
                            progressMcu.Foreground = new SolidColorBrush(Colors.LimeGreen);
                            updatepercentage.Foreground = new SolidColorBrush(Colors.LimeGreen);
                            // Start frame layout: byte 0 header, byte 1 checksum, byte 2 command,
                            // byte 3 length value (2), bytes 4-5 frame count big-endian (only its
                            // low 16 bits fit), for 6 bytes in total.
                            send_file_start = 2;
                            send_data[0] = 0xa5;
                            send_data[2] = 0x30;
                            send_data[3] = (byte)(send_file_start & 0xff);
                            send_data[4] = (byte)((all_send_count & 0xFF00) >> 8);
                            send_data[5] = (byte)(all_send_count & 0xff);
                            checkbuf_len = (ushort)(send_file_start + 2);
                            // Checksums the 4 bytes from index 2 through 5; for command 0x30,
                            // length 2 and count 8 that is 0x30+2+0+8 = 0x3A, stored in byte 1.
                            checksum = ChecksumFunc(send_data, 2, checkbuf_len);
                            send_data[1] = (byte)(checksum & 0xff);
                            try
                            {
                                serial.Write(send_data, 0, send_file_start + 4);
                            }
                            catch (Exception)
                            {
                                resetWindow(mcuFirmwarefs, serial, "error4", "1", true);
                                timerPublic.Start();
                                return;
                            }
                            // The versions shown before are cleared, since they no longer describe
                            // the device once writing starts.
                            versionCharge.Text = "V-.-.-";
                            versionMCU.Text = "V-.-.-";
                            // The flag must be cleared before the watch timer starts, so a stale
                            // acknowledgement from earlier traffic cannot pass for this frame's
                            // reply.
                            serial_send_flag = 0;
                            SerialWatchTimer.Start();
                            packageTryTime = 0;
                            setUpdateStatusContext("notice6", Colors.LimeGreen);
                            // Waits for the start frame's reply: flag 1 succeeds, flag 2 jumps the
                            // counter to 20 as a rejection marker, and flag 3 resends and counts
                            // one retry, so at most ten resends happen before giving up.
                            while (packageTryTime < 10)
                            {
                                if (serial_send_flag == 1)
                                {
                                    serial_send_flag = 0;
                                    break;
                                }
                                else if (serial_send_flag == 2)
                                {
                                    packageTryTime = 20;
                                }
                                else if (serial_send_flag == 3)
                                {
                                    // If the resend write fails, the port is reopened after 100
                                    // ms, but this frame is not written again until the next
                                    // timeout sets the flag once more.
                                    serial_send_flag = 0;
                                    try
                                    {
                                        serial.Write(send_data, 0, send_file_start + 4);
                                    }
                                    catch (Exception)
                                    {
                                        Thread.Sleep(100);
                                        try
                                        {
                                            serial.Open();
                                        }
                                        catch (Exception)
                                        {
                                            resetWindow(mcuFirmwarefs, serial, "error4", "2", true);
                                            timerPublic.Start();
                                            return;
                                        }
                                    }
                                    SerialWatchTimer.Start();
                                    packageTryTime++;
                                }
                                // An empty Background-priority Invoke lets queued dispatcher work,
                                // including timer ticks and the received-data handler, run inside
                                // this loop; without it the flags could never change while this
                                // method holds the UI thread.
                                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
                            }

                            // A counter of 20 means the device rejected the start frame (error5);
                            // exactly 10 means it stopped answering after ten resends (error6).
                            if (packageTryTime >= 10)
                            {
                                if (packageTryTime == 20)
                                {
                                    resetWindow(mcuFirmwarefs, serial, "error5", "1", true);
                                }
                                else
                                {
                                    resetWindow(mcuFirmwarefs, serial, "error6", "1", true);
                                }
                                timerPublic.Start();
                                return;
                            }

                            // The loop runs one past all_send_count, so the last frame carries the
                            // remainder. If the length divides evenly, for example 992 bytes,
                            // frame 8 carries no image bytes and is just the 8-byte header.
                            for (int nP = 0; nP <= all_send_count; nP++)
                            {
                                serial_send_flag = 0;
                                int i = 0;
                                if (nP == all_send_count)
                                {
                                    // For 1000 bytes the remainder is 1000 % 124 = 8, copied from
                                    // offset 8*124 = 992.
                                    int send_file_count_q = mcuDataLength % send_file_count;
                                    if (send_file_count_q > 0)
                                    {
                                        int data_start = nP * send_file_count;
                                        for (i = 0; i < send_file_count_q; i++)
                                        {
                                            send_data[8 + i] = allFirmware[data_start + i];
                                        }
                                    }
                                }
                                else
                                {
                                    int data_start = nP * send_file_count;
                                    for (i = 0; i < send_file_count; i++)
                                    {
                                        send_data[8 + i] = allFirmware[data_start + i];
                                    }
                                }
                                // The length value counts the payload plus the 4 bytes for count
                                // and index. With a full payload it is 128, the checksum covers
                                // the 130 bytes from index 2 through 131, and 132 bytes are
                                // written.
                                send_file_start = i + 4;
                                send_data[0] = 0xa5;
                                send_data[2] = 0x31;
                                send_data[3] = (byte)(send_file_start & 0xff);
                                send_data[4] = (byte)((all_send_count & 0xFF00) >> 8);
                                send_data[5] = (byte)(all_send_count & 0xff);
                                // Bytes 6-7 hold the zero-based frame index big-endian, so the
                                // device can match frame nP against the total count in bytes 4-5.
                                send_data[6] = (byte)((nP & 0xFF00) >> 8);
                                send_data[7] = (byte)(nP & 0xff);
                                checkbuf_len = (ushort)(send_file_start + 2);
                                checksum = ChecksumFunc(send_data, 2, checkbuf_len);
                                send_data[1] = (byte)(checksum & 0xff);
                                try
                                {
                                    serial.Write(send_data, 0, send_file_start + 4);
                                }
                                catch (Exception)
                                {
                                    resetWindow(mcuFirmwarefs, serial, "error4", "3", true);
                                    timerPublic.Start();
                                    return;
                                }

                                SerialWatchTimer.Start();
                                packageTryTime = 0;
                                while (packageTryTime < 10)
                                {
                                    if (serial_send_flag == 1)
                                    {
                                        serial_send_flag = 0;

                                        break;
                                    }
                                    else if (serial_send_flag == 2)
                                    {
                                        packageTryTime = 20;
                                    }
                                    else if (serial_send_flag == 3)
                                    {
                                        serial_send_flag = 0;
                                        try
                                        {
                                            serial.Write(send_data, 0, send_file_start + 4);
                                        }
                                        catch (Exception)
                                        {
                                            resetWindow(mcuFirmwarefs, serial, "error4", "4", true);
                                            timerPublic.Start();
                                            return;
                                        }
                                        SerialWatchTimer.Start();
                                        packageTryTime++;
                                    }
                                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
                                }
                                // The status text ends with the failure reason chosen below, and
                                // the whole run stops on the first frame that cannot be delivered.
                                if (packageTryTime >= 10)
                                {
                                    resetWindow(mcuFirmwarefs, serial, "notice4", "1", true);
                                    if (packageTryTime == 20)
                                    {
                                        // A rejection of frame 0 is reported as error7 and a
                                        // rejection of any later frame as error8, while ten
                                        // unanswered resends give error6 with tag "2".
                                        if (nP == 0)
                                            resetWindow(mcuFirmwarefs, serial, "error7", "1", true);
                                        else
                                            resetWindow(mcuFirmwarefs, serial, "error8", "1", true);
                                    }
                                    else
                                    {
                                        resetWindow(mcuFirmwarefs, serial, "error6", "2", true);
                                    }
                                    timerPublic.Start();
                                    return;
                                }
                                // The percentage is truncated; for example a value of 6 with a
                                // maximum of 13 gives 600/13 = 46%.
                                progressMcu.Value += 1;
                                int progressValue = (int)(progressMcu.Value * 100 / progressMcu.Maximum);
                                updatepercentage.Content = progressValue.ToString() + "%";
                            }
                            // The main image is finished, so the port and its stream are closed
                            // and the message shows notice4 with the version taken from the
                            // resource name.
                            resetWindow(mcuFirmwarefs, serial, "notice4", newFirmwareVersion, false);
                            // The charger phase follows, so the run is still in progress.
                            isupdating = true;

                        }
                        // Blocks the UI thread for one second between the two phases.
                        Thread.Sleep(1000);

                        // The charger image goes through the same handshake as the main image,
                        // with command 0x32 for its start frame and 0x33 for its data frames.
                        if (chargeDataLength != 0)
                        {

                            all_send_count = chargeDataLength / send_file_count;

                            send_file_start = 2;
                            send_data[0] = 0xa5;
                            send_data[2] = 0x32;
                            send_data[3] = (byte)(send_file_start & 0xff);
                            send_data[4] = (byte)((all_send_count & 0xFF00) >> 8);
                            send_data[5] = (byte)(all_send_count & 0xff);
                            checkbuf_len = (ushort)(send_file_start + 2);
                            checksum = ChecksumFunc(send_data, 2, checkbuf_len);
                            send_data[1] = (byte)(checksum & 0xff);
                            try
                            {
                                serial.Write(send_data, 0, send_file_start + 4);
                            }
                            catch (Exception)
                            {
                                // resetWindow closed the port at the end of the main phase, so
                                // this first write throws; the catch reopens the same port object
                                // and sends the start frame again.
                                try
                                {
                                    serial.Open();
                                    serial.Write(send_data, 0, send_file_start + 4);
                                }
                                catch
                                {
                                    resetWindow(chargeFirmwarefs, serial, "error4", "1", true);
                                    timerPublic.Start();
                                    return;
                                }
                            }
                            serial_send_flag = 0;
                            SerialWatchTimer.Start();
                            packageTryTime = 0;
                            // The flag is cleared after the write but before waiting, so any reply
                            // left over from the main phase is ignored.
                            setUpdateStatusContext("notice7", Colors.LimeGreen);
                            while (packageTryTime < 10)
                            {
                                if (serial_send_flag == 1)
                                {
                                    serial_send_flag = 0;
                                    break;
                                }
                                else if (serial_send_flag == 2)
                                {
                                    packageTryTime = 20;
                                }
                                else if (serial_send_flag == 3)
                                {
                                    serial_send_flag = 0;
                                    try
                                    {
                                        serial.Write(send_data, 0, send_file_start + 4);
                                    }
                                    catch (Exception)
                                    {
                                        // Unlike the main phase, the frame is written again right
                                        // after the reopen instead of waiting for the next
                                        // timeout.
                                        Thread.Sleep(100);
                                        try
                                        {
                                            serial.Open();
                                            serial.Write(send_data, 0, send_file_start + 4);
                                        }
                                        catch (Exception)
                                        {
                                            resetWindow(chargeFirmwarefs, serial, "error4", "2", true);
                                            timerPublic.Start();
                                            return;
                                        }
                                    }
                                    SerialWatchTimer.Start();
                                    packageTryTime++;
                                }
                                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
                            }

                            if (packageTryTime >= 10)
                            {
                                if (packageTryTime == 20)
                                {
                                    resetWindow(chargeFirmwarefs, serial, "error5", "1", true);
                                }
                                else
                                {
                                    resetWindow(chargeFirmwarefs, serial, "error6", "1", true);
                                }
                                timerPublic.Start();
                                return;
                            }

                            // Same framing as the main phase: all_send_count full 124-byte frames
                            // plus one remainder frame, taken from the charger buffer.
                            for (int nP = 0; nP <= all_send_count; nP++)
                            {
                                serial_send_flag = 0;
                                int i = 0;
                                if (nP == all_send_count)
                                {
                                    int send_file_count_q = chargeDataLength % send_file_count;
                                    if (send_file_count_q > 0)
                                    {
                                        int data_start = nP * send_file_count;
                                        for (i = 0; i < send_file_count_q; i++)
                                        {
                                            send_data[8 + i] = allFirmware_charge[data_start + i];
                                        }
                                    }
                                }
                                else
                                {
                                    int data_start = nP * send_file_count;
                                    for (i = 0; i < send_file_count; i++)
                                    {
                                        send_data[8 + i] = allFirmware_charge[data_start + i];
                                    }
                                }
                                send_file_start = i + 4;
                                send_data[0] = 0xa5;
                                send_data[2] = 0x33;
                                send_data[3] = (byte)(send_file_start & 0xff);
                                send_data[4] = (byte)((all_send_count & 0xFF00) >> 8);
                                send_data[5] = (byte)(all_send_count & 0xff);
                                send_data[6] = (byte)((nP & 0xFF00) >> 8);
                                send_data[7] = (byte)(nP & 0xff);
                                checkbuf_len = (ushort)(send_file_start + 2);
                                checksum = ChecksumFunc(send_data, 2, checkbuf_len);
                                send_data[1] = (byte)(checksum & 0xff);
                                try
                                {
                                    serial.Write(send_data, 0, send_file_start + 4);
                                }
                                catch (Exception)
                                {
                                    // On a failed write the port is reopened and, after a 19 ms
                                    // pause, the same frame is written once more before the run
                                    // gives up with error4.
                                    try
                                    {
                                        serial.Open();
                                        Thread.Sleep(19);
                                        serial.Write(send_data, 0, send_file_start + 4);
                                    }
                                    catch
                                    {
                                        resetWindow(chargeFirmwarefs, serial, "error4", "3", true);
                                        timerPublic.Start();
                                        return;
                                    }
                                }
                                SerialWatchTimer.Start();
                                packageTryTime = 0;
                                while (packageTryTime < 10)
                                {
                                    if (serial_send_flag == 1)
                                    {
                                        serial_send_flag = 0;
                                        break;
                                    }
                                    else if (serial_send_flag == 2)
                                    {
                                        packageTryTime = 20;
                                    }
                                    else if (serial_send_flag == 3)
                                    {
                                        serial_send_flag = 0;
                                        try
                                        {
                                            serial.Write(send_data, 0, send_file_start + 4);
                                        }
                                        catch (Exception)
                                        {
                                            resetWindow(chargeFirmwarefs, serial, "error4", "4", true);
                                            timerPublic.Start();
                                            return;
                                        }
                                        SerialWatchTimer.Start();
                                        packageTryTime++;
                                    }

                                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
                                }
                                // Failures here are reported exactly as in the main phase: error7
                                // or error8 for a rejection and error6 for ten unanswered resends.
                                if (packageTryTime >= 10)
                                {
                                    resetWindow(chargeFirmwarefs, serial, "notice4", "1", true);
                                    if (packageTryTime == 20)
                                    {
                                        if (nP == 0)
                                            resetWindow(chargeFirmwarefs, serial, "error7", "1", true);
                                        else
                                            resetWindow(chargeFirmwarefs, serial, "error8", "1", true);
                                    }
                                    else
                                    {
                                        resetWindow(chargeFirmwarefs, serial, "error6", "2", true);
                                    }
                                    timerPublic.Start();
                                    return;
                                }
                                // The same progress bar continues from where the main phase left
                                // off.
                                progressMcu.Value += 1;
                                int progressValue = (int)(progressMcu.Value * 100 / progressMcu.Maximum);
                                updatepercentage.Content = progressValue.ToString() + "%";
                            }

                            // Final success: the port and stream close and notice4 is shown
                            // without a version tag.
                            resetWindow(chargeFirmwarefs, serial, "notice4", "", false);

                        }
                    }
                }
            }
            // Reached on the early exits (no port, port won't open, missing images) and after the
            // charger phase, so scanning always resumes from those paths.
            timerPublic.Start();
        }

        /// <summary>
        /// Parses the collected reply once no byte has arrived for two ticks. A valid
        /// acknowledgement of a firmware command stops the watch timer and sets flag 1, or flag 2
        /// if bytes 4 and 5 are both zero; a malformed reply sets flag 3 to request a resend. The
        /// buffer is emptied after every parse.
        /// </summary>
        private void SerialReadTimer_Tick(object sender, EventArgs e)
        {
            // Each received byte resets this counter, so a reply split across several DataReceived
            // events is only parsed after the line stays quiet for two ticks.
            serial_read_timer++;
            if (serial_read_timer < 2)
            {
                return;
            }
            serial_read_timer = 0;
            // At least four bytes (header, checksum, command, length) are needed before a frame is
            // examined; one to three stray bytes are simply discarded.
            if (serial_read_num > 3)
            {
                if (serial_read_buf[0] == 0xB5)
                {
                    // Replies use the same layout as sent frames: checksum at byte 1, command at
                    // byte 2, length at byte 3, and the checksum covers length+2 bytes starting at
                    // byte 2.
                    ushort receivedChecksum = serial_read_buf[1];
                    ushort datalen = serial_read_buf[3];
                    // Keeps the checksum range within the 512-byte buffer; a length of 248 or more
                    // is treated as corrupt and triggers a resend.
                    if (datalen < (250-2))
                    {
                        ushort checkbuf_len = (ushort)(datalen + 2);
                        ushort checksum = ChecksumFunc(serial_read_buf, 2, checkbuf_len);
                        if (receivedChecksum == checksum)
                        {
                            // Only replies to the four firmware commands affect the handshake; a
                            // valid reply to any other command is dropped without changing the
                            // flag.
                            if (serial_read_buf[2] == 0x30 || serial_read_buf[2] == 0x31 || serial_read_buf[2] == 0x32 || serial_read_buf[2] == 0x33)
                            {
                                SerialWatchTimer.Stop();
                                if (serial_read_buf[4] == 0x00 && serial_read_buf[5] == 0x00)
                                    serial_send_flag = 2;
                                else
                                    serial_send_flag = 1;
                            }
                        }
                        else
                        {
                            serial_send_flag = 3;
                        }
                    }
                    else
                    {
                        serial_send_flag = 3;
                    }
                }
                else
                {
                    serial_send_flag = 3;
                }
                // Clearing the count starts the next reply at index 0, whatever the outcome of
                // this parse.
                serial_read_num = 0;

            }
            else if (serial_read_num > 0)
            {
                serial_read_num = 0;
            }
        }

        public int FiletoBinary(byte[] bytmp, string path)
        {
            Stream fs1 = Assembly.GetExecutingAssembly().GetManifestResourceStream(mcuFirmwarePath);
            FileStream fs = (FileStream)fs1;
            BinaryReader br = new BinaryReader(fs);
            int len = (int)fs.Length;
            br.Read(bytmp, 0, len);
            br.Close();
            fs.Close();
            return len;
        }

        /// <summary>
        /// Reads the whole stream into bytmp, which must be at least as long as the stream, and
        /// returns the stream length. Closing the BinaryReader also closes the stream.
        /// </summary>
        public int FiletoBinary(byte[] bytmp, string path, Stream stream)
        {
            BinaryReader br = new BinaryReader(stream);
            int len = (int)stream.Length;
            br.Read(bytmp, 0, len);
            br.Close();
            return len;
        }

        /// <summary>
        /// Copies one embedded driver file, named chDir plus path, into TemporaryFolderDirectory
        /// under the same file name. A missing resource gives a null stream, and the exception from
        /// reading it reaches the caller.
        /// </summary>
        private void CreateTmpFile(string path)
        {
            Stream fs1 = Assembly.GetExecutingAssembly().GetManifestResourceStream(chDir + path);
            byte[] bytes = new byte[fs1.Length];
            fs1.Read(bytes, 0, bytes.Length);

            fs1.Close();
            FileStream file = File.Create(Path.Combine(TemporaryFolderDirectory, path));
            file.Write(bytes, 0, bytes.Length);
            file.Flush();
            file.Close();
        }

        /// <summary>
        /// Forwards to InstallDriverByDpinst, so both branches in installdriver_Click run the same
        /// installer.
        /// </summary>
        public void InstallDriverByInfInstall()
        {
            InstallDriverByDpinst();
        }

        /// <summary>
        /// Runs the extracted installer matching the OS bitness and waits for it to exit; exit
        /// codes 1 and 256 show notice5, and any other code or any exception shows error10.
        /// </summary>
        public void InstallDriverByDpinst()
        {
            try
            {
                Process process = new Process();
                // The shell "runas" verb asks Windows to start the installer with elevated rights,
                // which requires UseShellExecute to be true.
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.Verb = "runas";
                if (Environment.Is64BitOperatingSystem)
                {
                    process.StartInfo.FileName = Path.Combine(TemporaryFolderDirectory, dpx64name);

                }
                else
                {
                    process.StartInfo.FileName = Path.Combine(TemporaryFolderDirectory, dpx86name);
                }
                process.Start();
                process.WaitForExit();
                int value = process.ExitCode;
                process.Dispose();
                if (value == 1)
                {
                    setUpdateStatusContext("notice5", Colors.LimeGreen);
                }
                else if (value == 256)
                {
                    setUpdateStatusContext("notice5", Colors.LimeGreen);
                }
                else
                {
                    setUpdateStatusContext("error10", Colors.Red);
                }

            }
            catch (Exception)
            {
                setUpdateStatusContext("error10", Colors.Red);
            }
        }
        /// <summary>
        /// Extracts the driver files into a newly created folder, runs the installer while the UI
        /// thread waits, then deletes the folder with its contents. It is ignored during an update
        /// and locks the status so the result message survives the next scan.
        /// </summary>
        private void installdriver_Click(object sender, RoutedEventArgs e)
        {
            if (isupdating)
            {
                return;
            }
            status_lock = 1;
            
            DirectoryInfo dir = new DirectoryInfo(TemporaryFolderDirectory);
            // Picks a folder name that does not exist yet: if the base exists it tries the base
            // plus "1", then plus "11", and so on.
            while (dir.Exists)
            {
                TemporaryFolderDirectory = TemporaryFolderDirectory + "1";
                dir = new DirectoryInfo(TemporaryFolderDirectory);
            }
            dir.Create();
            CreateTmpFile(chdllname);
            CreateTmpFile(chsys64name);
            CreateTmpFile(chsys98name);
            CreateTmpFile(chcatname);
            CreateTmpFile(chinfname);
            CreateTmpFile(chsysname);
            CreateTmpFile(chvxdname);
            CreateTmpFile(dpx64name);
            CreateTmpFile(dpx86name);
            if (File.Exists(infinstallpath))
            {
                InstallDriverByInfInstall();
            }
            else
            {
                InstallDriverByDpinst();
            }
            // The recursive delete runs after the installer has exited, so the extracted files are
            // only needed while it runs.
            dir.Delete(true);
        }

        private void driver_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hover highlight; the leave handlers restore black text.
            driverLabel.Foreground = new SolidColorBrush(Color.FromArgb(0xff, 0x4c, 0x97, 0xe3));
        }

        private void driver_MouseLeave(object sender, MouseEventArgs e)
        {
            driverLabel.Foreground = new SolidColorBrush(Colors.Black);
        }
        private void update_MouseEnter(object sender, MouseEventArgs e)
        {
            updateLabel.Foreground = new SolidColorBrush(Color.FromArgb(0xff, 0x4c, 0x97, 0xe3));
        }

        private void update_MouseLeave(object sender, MouseEventArgs e)
        {
            updateLabel.Foreground = new SolidColorBrush(Colors.Black);
        }

        private void language_MouseEnter(object sender, MouseEventArgs e)
        {
            languageChange.Foreground = new SolidColorBrush(Color.FromArgb(0xff, 0x4c, 0x97, 0xe3));
        }

        private void language_MouseLeave(object sender, MouseEventArgs e)
        {
            languageChange.Foreground = new SolidColorBrush(Colors.Black);
        }

        /// <summary>
        /// Replaces the first merged resource dictionary with the language file named by the
        /// label's current text, then redraws the current status message from its saved key in the
        /// new language.
        /// </summary>
        private void language_Click(object sender, MouseEventArgs e)
        {
            ResourceDictionary resource = new ResourceDictionary();
            switch (languageChange.Content as string)
            {
                case "English":
                    resource.Source = new Uri("eng.xaml", UriKind.Relative);break;
                case "简体中文":
                    resource.Source = new Uri("chn.xaml", UriKind.Relative); break;
            }
            // Index 0 is assumed to hold the language strings that Getsource reads, so replacing
            // it switches every text looked up by key.
            Application.Current.Resources.MergedDictionaries[0] = resource;

            updateStatus.Text = Getsource(updateStatus_id);
        }

        /// <summary>
        /// Adds len bytes starting at offset and keeps only the low 8 bits of the sum, so for
        /// example 0xF0 + 0x20 = 0x110 gives 0x10. A len of zero or less returns 0.
        /// </summary>
        public byte ChecksumFunc(byte[] buf, int offset, int len)
        {
            int retval = 0;
            if (len > 0)
            {
                len -= 1;
                for (int i = 0; i <= len; i++)
                {
                    retval += buf[i + offset];
                }

            }
            return (byte)(retval & 0xff);
        }
    }
}
