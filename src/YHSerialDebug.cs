/*
 * Provides a serial-port session that can log raw traffic, act as a Modbus RTU or ASCII client, or
 * answer requests as a Modbus server, plus a small welcome dialog whose "don't show again" choice
 * is kept in a per-user settings file. SerialSession owns one SerialPort, and every access to it
 * goes through the gate lock. Received bytes come from one of three paths: the DataReceived
 * handler when idle, the read loop inside a transaction, or the background server thread. Each
 * path reports bytes through the Traffic event and the byte counters, and reports failures through
 * ReceiveError. Open must succeed before sending, transacting or starting the server, while the
 * server is running it blocks raw sends and transactions, and Close stops the server before
 * releasing the port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows.Forms;


namespace SelnoTec
{
    /// <summary>
    /// Stores and reads a single flag deciding whether the welcome dialog appears at startup.
    /// </summary>
    internal static class WelcomeSettings
    {
        /// <summary>
        /// The per-user roaming application-data folder is resolved on every access.
        /// </summary>
        private static string SettingsPath
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // An empty folder path is turned into an IOException so that ShouldShow and
                // TrySave handle it through the same catch blocks as ordinary file errors.
                if (string.IsNullOrWhiteSpace(appData))
                    throw new IOException("AppData is unavailable.");
                return Path.Combine(appData, "Ixnebex", "CommunicationAssistant", "settings.ini");
            }
        }

        /// <summary>
        /// The whole file content, with surrounding whitespace removed, must equal the flag text,
        /// ignoring case. A null or empty file, "HideWelcome=0" or any extra lines all give false.
        /// </summary>
        internal static bool ParseSuppressed(string content)
        {
            return string.Equals((content ?? "").Trim(), "HideWelcome=1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing file or folder raises an IOException subtype, so on first run, and on any read
        /// or permission failure, the dialog is shown.
        /// </summary>
        internal static bool ShouldShow()
        {
            try { return !ParseSuppressed(File.ReadAllText(SettingsPath, Encoding.UTF8)); }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
            catch (System.Security.SecurityException) { return true; }
        }

        /// <summary>
        /// Creates the folder chain when needed and overwrites the file with UTF-8 and no
        /// byte-order mark. It returns false instead of throwing on IO, access or security errors,
        /// so a caller can ignore a failed save.
        /// </summary>
        internal static bool TrySave(bool suppressed)
        {
            try
            {
                string path = SettingsPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, suppressed ? "HideWelcome=1" : "HideWelcome=0", new UTF8Encoding(false));
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (System.Security.SecurityException) { return false; }
        }
    }

    /// <summary>
    /// Fixed-size modal dialog that shows a logo, heading, tagline, website link and the suppress
    /// checkbox. A caller reads SuppressNextLaunch once it closes.
    /// </summary>
    internal sealed class WelcomeDialog : Form
    {
        internal const string WebsiteUrl = "http://www.ixnebex.example/";

        internal const string ChineseTagline = "元亨利业致力于为中国乃至世界提供先进的消防报警产品检测设备。";

        internal const string EnglishTagline = "Ixnebex is committed to providing advanced fire alarm product testing equipment to China and the world.";

        private readonly CheckBox hideNextTime;

        /// <summary>
        /// Returns the first argument, so every label uses the zh text and the en argument is never
        /// used.
        /// </summary>
        private static string T(string zh, string en)
        {
            return zh;
        }

        /// <summary>
        /// Reflects the checkbox at the moment of reading, so it is meant to be read after
        /// ShowDialog returns.
        /// </summary>
        internal bool SuppressNextLaunch
        {
            get { return hideNextTime.Checked; }
        }

        /// <summary>
        /// The constructor argument only seeds the checkbox, so a user who had already suppressed
        /// the dialog sees the box ticked.
        /// </summary>
        internal WelcomeDialog(bool suppressed)
        {
            Text = T("关于元亨利业", "About Ixnebex");
            Font = new Font(T("Microsoft YaHei UI", "Segoe UI"), 9F);
            BackColor = Color.White;
            ForeColor = Color.FromArgb(15, 23, 42);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // Dpi scaling lets the absolute pixel positions below scale together on high-DPI
            // displays.
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(550, 290);

            PictureBox logo = new PictureBox();
            logo.Location = new Point(24, 20);
            logo.Size = new Size(195, 55);
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            // Returns null when no embedded resource has this exact name, and the code below
            // guards against that.
            Stream logoStream = typeof(WelcomeDialog).Assembly.GetManifestResourceStream("IxnebexLogo.jpg");
            // The bitmap is copied while the stream is open, so the copy outlives it. A missing
            // resource leaves the logo empty.
            try { if (logoStream != null) using (Bitmap source = new Bitmap(logoStream)) logo.Image = new Bitmap(source); }
            finally { if (logoStream != null) logoStream.Dispose(); }
            logo.AccessibleName = T("元亨利业标志", "Ixnebex logo");
            Controls.Add(logo);

            Label heading = new Label();
            heading.Text = T("欢迎使用元亨利业通讯助手", "Ixnebex Communication Assistant");
            heading.Location = new Point(232, 27);
            heading.Size = new Size(290, 43);
            heading.Font = new Font(Font.FontFamily, 11F, FontStyle.Bold);
            heading.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(heading);

            Label tagline = new Label();
            tagline.Text = T(ChineseTagline, EnglishTagline);
            tagline.Location = new Point(24, 92);
            tagline.Size = new Size(502, 70);
            tagline.Font = new Font(Font.FontFamily, 10.5F, FontStyle.Regular);
            tagline.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(tagline);

            Label learnMoreLabel = new Label();
            learnMoreLabel.Text = T("了解更多：", "Learn more:");
            learnMoreLabel.Location = new Point(24, 173);
            learnMoreLabel.Size = new Size(85, 25);
            learnMoreLabel.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(learnMoreLabel);

            LinkLabel website = new LinkLabel();
            website.Text = "www.ixnebex.example";
            website.Location = new Point(110, 173);
            website.Size = new Size(250, 25);
            website.LinkColor = Color.FromArgb(0, 91, 160);
            website.TabStop = true;
            website.TextAlign = ContentAlignment.MiddleLeft;
            // The handler ignores the link data and always opens WebsiteUrl.
            website.LinkClicked += delegate { OpenWebsite(); };
            Controls.Add(website);

            Panel divider = new Panel();
            divider.Location = new Point(24, 216);
            divider.Size = new Size(502, 1);
            divider.BackColor = Color.FromArgb(222, 228, 235);
            Controls.Add(divider);

            hideNextTime = new CheckBox();
            hideNextTime.Text = T("下次不再显示", "Don't show again");
            hideNextTime.Checked = suppressed;
            hideNextTime.Location = new Point(24, 233);
            hideNextTime.Size = new Size(215, 31);
            Controls.Add(hideNextTime);

            Button start = new Button();
            start.Text = T("开始使用", "Start using");
            start.Location = new Point(411, 230);
            start.Size = new Size(115, 35);
            start.DialogResult = DialogResult.OK;
            start.BackColor = Color.FromArgb(5, 120, 87);
            start.ForeColor = Color.White;
            start.FlatStyle = FlatStyle.Flat;
            start.FlatAppearance.BorderSize = 0;
            Controls.Add(start);

            // Both Enter and Esc trigger the start button, so every keyboard way of closing goes
            // through the same button.
            AcceptButton = start;
            CancelButton = start;
        }

        /// <summary>
        /// Shell execution hands the URL to the system's default handler. Any failure, including a
        /// missing handler, becomes an information box that shows the URL and the error text, so
        /// the dialog stays open.
        /// </summary>
        private void OpenWebsite()
        {
            try
            {
                Process.Start(new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    T("无法打开浏览器，请手动访问：", "Could not open the browser. Visit: ")
                    + Environment.NewLine + WebsiteUrl + Environment.NewLine + ex.Message,
                    T("打开网站失败", "Website could not be opened"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }

    /// <summary>
    /// Immutable snapshot of one chunk of serial traffic, with a local timestamp taken when the
    /// object is built and a direction flag.
    /// </summary>
    public sealed class SerialTrafficEventArgs : EventArgs
    {
        public readonly DateTime Time;
        public readonly bool Transmit;
        public readonly byte[] Bytes;

        public SerialTrafficEventArgs(bool transmit, byte[] bytes)
        {
            Time = DateTime.Now;
            Transmit = transmit;
            // Cloning keeps the event data fixed even if the caller later reuses or changes its
            // buffer.
            Bytes = (byte[])bytes.Clone();
        }
    }

    /// <summary>
    /// Plain settings bag that Open passes straight to the SerialPort constructor; nothing here is
    /// validated.
    /// </summary>
    public sealed class PortOptions
    {
        public string Name;
        public int BaudRate;
        public int DataBits;
        public Parity Parity;
        public StopBits StopBits;
        public bool RtsEnable;
    }

    /// <summary>
    /// Thread-safe wrapper around one SerialPort. The gate lock serializes opening, closing,
    /// writing and reading across the UI thread, the serial event thread and the server thread.
    /// </summary>
    public sealed class SerialSession : IDisposable
    {
        readonly object gate = new object();
        SerialPort port;
        Thread serverThread;
        /// <summary>
        /// Volatile because the server thread polls it outside the lock, and StopServer clears it
        /// without taking gate.
        /// </summary>
        volatile bool serverRunning;
        bool serverAscii;
        byte serverUnit;
        ModbusDataStore serverData;
        bool disposed;
        /// <summary>
        /// Running totals that are only changed through Interlocked, so the getters can read them
        /// without the lock.
        /// </summary>
        long sentBytes;
        long receivedBytes;

        public event EventHandler<SerialTrafficEventArgs> Traffic;
        /// <summary>
        /// Raised for read failures in passive mode and for any exception inside the server loop or
        /// reply path.
        /// </summary>
        public event EventHandler<Exception> ReceiveError;

        public bool IsOpen
        {
            get { lock (gate) { return port != null && port.IsOpen; } }
        }

        public long SentBytes
        {
            get { return Interlocked.Read(ref sentBytes); }
        }

        public long ReceivedBytes
        {
            get { return Interlocked.Read(ref receivedBytes); }
        }

        /// <summary>
        /// Handlers and timeouts are set up before Open, and port is assigned only after Open
        /// succeeds, so a failed open never leaves a half-configured port visible to other members.
        /// </summary>
        public void Open(PortOptions options)
        {
            if (options == null) throw new ArgumentNullException("options");
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("SerialSession");
                if (port != null && port.IsOpen) throw new InvalidOperationException("Port is already open.");
                SerialPort serial = new SerialPort(options.Name, options.BaudRate, options.Parity, options.DataBits, options.StopBits);
                serial.Handshake = Handshake.None;
                serial.RtsEnable = options.RtsEnable;
                serial.DtrEnable = false;
                // The 100 ms read timeout is the idle value that Transact, TransactAscii and the
                // server loop restore after changing it.
                serial.ReadTimeout = 100;
                serial.WriteTimeout = 2000;
                serial.ReadBufferSize = 8192;
                serial.WriteBufferSize = 4096;
                serial.DataReceived += OnDataReceived;
                try
                {
                    serial.Open();
                    port = serial;
                }
                catch
                {
                    serial.DataReceived -= OnDataReceived;
                    serial.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// StopServer runs before the lock is taken because the server thread needs gate on every
        /// loop turn. Holding gate while joining would only make the join wait out its 500 ms
        /// limit.
        /// </summary>
        public void Close()
        {
            StopServer();
            lock (gate)
            {
                if (port == null) return;
                SerialPort current = port;
                // Clearing the field before the handler is removed makes any DataReceived call
                // already in flight find null and return.
                port = null;
                current.DataReceived -= OnDataReceived;
                try { current.Close(); }
                finally { current.Dispose(); }
            }
        }

        /// <summary>
        /// Zero-length chunks change neither counter nor raise events. Several callers hold gate
        /// when this runs, so handlers run inside that lock on the caller's thread, and a handler
        /// that waits for another thread needing gate would block.
        /// </summary>
        void RaiseTraffic(bool transmit, byte[] bytes)
        {
            if (bytes.Length == 0) return;
            if (transmit) Interlocked.Add(ref sentBytes, bytes.Length);
            else Interlocked.Add(ref receivedBytes, bytes.Length);
            EventHandler<SerialTrafficEventArgs> handler = Traffic;
            if (handler != null) handler(this, new SerialTrafficEventArgs(transmit, bytes));
        }

        /// <summary>
        /// Runs on the serial port's event thread only when neither a transaction nor the server is
        /// reading. Transactions hold gate, so this handler waits until they finish, and by then
        /// the bytes are usually already consumed and count falls to zero.
        /// </summary>
        void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                byte[] bytes;
                SerialPort sourcePort;
                lock (gate)
                {
                    // The server thread reads the port itself, so this handler yields to avoid
                    // taking bytes out of its frames.
                    if (serverRunning) return;
                    sourcePort = port;
                    // The sender check ignores late events from a port that Close has already
                    // replaced or cleared.
                    if (sourcePort == null || !sourcePort.IsOpen || !object.ReferenceEquals(sender, sourcePort)) return;
                    int count = sourcePort.BytesToRead;
                    if (count <= 0) return;
                    // A read is capped at 8192 bytes to match ReadBufferSize. Any remainder
                    // arrives with a later event.
                    bytes = new byte[Math.Min(count, 8192)];
                    int actual = sourcePort.Read(bytes, 0, bytes.Length);
                    if (actual == 0) return;
                    if (actual != bytes.Length) Array.Resize(ref bytes, actual);
                    RaiseTraffic(false, bytes);
                }
            }
            catch (Exception ex)
            {
                EventHandler<Exception> handler = ReceiveError;
                if (handler != null) handler(this, ex);
            }
        }

        public void SendRaw(byte[] bytes)
        {
            // Empty input is rejected so that a send always produces at least one traffic event.
            if (bytes == null || bytes.Length == 0) throw new ArgumentException("No bytes to send.", "bytes");
            lock (gate)
            {
                EnsureOpen();
                if (serverRunning) throw new InvalidOperationException("Serial Modbus server is active.");
                port.Write(bytes, 0, bytes.Length);
                RaiseTraffic(true, bytes);
            }
        }

        void EnsureOpen()
        {
            if (port == null || !port.IsOpen) throw new InvalidOperationException("Port is not open.");
        }

        /// <summary>
        /// Gives the Modbus RTU inter-frame silence of 3.5 character times in milliseconds, fixed
        /// at 2 ms above 19200 baud. For example, 9600 baud with 8 data bits, no parity and 1 stop
        /// bit gives 10 bits, and 3500 × 10 / 9600 = 3.65, rounded up to 4 ms. At 19200 the result
        /// is 1.82, which rounds up to 2.
        /// </summary>
        static int SilentGapMilliseconds(SerialPort serial)
        {
            if (serial.BaudRate > 19200) return 2;
            double bitsPerCharacter = 1 + serial.DataBits + (serial.Parity == Parity.None ? 0 : 1) +
                (serial.StopBits == StopBits.Two ? 2 : 1);
            return Math.Max(2, (int)Math.Ceiling(3500.0 * bitsPerCharacter / serial.BaudRate));
        }

        /// <summary>
        /// Sends one RTU request and reads bytes until the response length is known and reached,
        /// then parses it. The timeout must be between 100 and 30000 ms.
        /// </summary>
        public ModbusResult Transact(ModbusRequest request, int timeoutMilliseconds)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (timeoutMilliseconds < 100 || timeoutMilliseconds > 30000) throw new ArgumentOutOfRangeException("timeoutMilliseconds");
            lock (gate)
            {
                EnsureOpen();
                if (serverRunning) throw new InvalidOperationException("Serial Modbus server is active.");
                // Old input is discarded and the line kept silent for one frame gap, so that stale
                // bytes are not taken as part of the answer and the slave sees a clean frame
                // start.
                port.DiscardInBuffer();
                Thread.Sleep(SilentGapMilliseconds(port));
                port.Write(request.Frame, 0, request.Frame.Length);
                RaiseTraffic(true, request.Frame);
                List<byte> response = new List<byte>();
                Stopwatch elapsed = Stopwatch.StartNew();
                try
                {
                    int expected = 0;
                    while (elapsed.ElapsedMilliseconds < timeoutMilliseconds)
                    {
                        int left = timeoutMilliseconds - (int)elapsed.ElapsedMilliseconds;
                        // Each read waits at most 100 ms and never longer than the time left. For
                        // example, with a 1000 ms limit and 950 ms elapsed, the next read waits 50
                        // ms.
                        port.ReadTimeout = Math.Max(1, Math.Min(100, left));
                        int value;
                        try { value = port.ReadByte(); }
                        catch (TimeoutException) { continue; }
                        // Drop idle line noise until the request address arrives.
                        if (response.Count == 0 && value != request.Slave) continue;
                        response.Add((byte)value);
                        // A second byte that is neither the request function nor its exception
                        // form (function with bit 0x80 set) means the address byte was a false
                        // match, so the search starts again.
                        if (response.Count == 2 && response[1] != request.Function && response[1] != (request.Function | 0x80))
                        {
                            response.Clear();
                            continue;
                        }
                        if (response.Count >= 2)
                        {
                            // The length is recomputed after every byte from the bytes gathered so
                            // far. Only a positive value equal to the current count completes the
                            // frame.
                            expected = ModbusRtu.ExpectedLength(request, response.ToArray(), response.Count);
                            if (expected > 0 && response.Count == expected)
                            {
                                byte[] frame = response.ToArray();
                                RaiseTraffic(false, frame);
                                // Clearing here keeps the finally block from reporting the
                                // completed frame a second time.
                                response.Clear();
                                return ModbusRtu.Parse(request, frame);
                            }
                        }
                    }
                    throw new TimeoutException("Modbus response timeout or incomplete frame.");
                }
                finally
                {
                    // On timeout or a parse exception, the partial bytes are still reported as
                    // received traffic, and the idle read timeout is restored.
                    if (response.Count > 0) RaiseTraffic(false, response.ToArray());
                    port.ReadTimeout = 100;
                }
            }
        }

        /// <summary>
        /// Same flow as Transact but over Modbus ASCII. The binary request frame is hex-encoded
        /// before writing and the reply is decoded back before parsing. No silent gap is needed
        /// because ASCII frames are delimited by characters.
        /// </summary>
        public ModbusResult TransactAscii(ModbusRequest request, int timeoutMilliseconds)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (timeoutMilliseconds < 100 || timeoutMilliseconds > 30000) throw new ArgumentOutOfRangeException("timeoutMilliseconds");
            lock (gate)
            {
                EnsureOpen();
                if (serverRunning) throw new InvalidOperationException("Serial Modbus server is active.");
                port.DiscardInBuffer();
                byte[] asciiRequest = ModbusWire.ToAscii(request.Frame);
                port.Write(asciiRequest, 0, asciiRequest.Length);
                RaiseTraffic(true, asciiRequest);
                List<byte> response = new List<byte>();
                Stopwatch elapsed = Stopwatch.StartNew();
                try
                {
                    while (elapsed.ElapsedMilliseconds < timeoutMilliseconds)
                    {
                        int left = timeoutMilliseconds - (int)elapsed.ElapsedMilliseconds;
                        port.ReadTimeout = Math.Max(1, Math.Min(100, left));
                        int value;
                        try { value = port.ReadByte(); }
                        catch (TimeoutException) { continue; }
                        // 0x3A is ':', the ASCII frame start. Anything before it is discarded.
                        if (response.Count == 0 && value != 0x3A) continue;
                        response.Add((byte)value);
                        // A frame that grows past 520 characters is rejected, so a line without a
                        // terminator cannot grow the buffer until the timeout.
                        if (response.Count > 520) throw new ModbusProtocolException("Modbus ASCII frame is too long.");
                        // A frame ends at CR (0x0D) followed by LF (0x0A). The content is not
                        // checked here, only decoded and parsed.
                        if (response.Count > 1 && response[response.Count - 2] == 0x0D && value == 0x0A)
                        {
                            byte[] frame = response.ToArray();
                            RaiseTraffic(false, frame);
                            response.Clear();
                            return ModbusRtu.Parse(request, ModbusWire.AsciiToRtu(frame));
                        }
                    }
                    throw new TimeoutException("Modbus ASCII response timeout or incomplete frame.");
                }
                finally
                {
                    if (response.Count > 0) RaiseTraffic(false, response.ToArray());
                    port.ReadTimeout = 100;
                }
            }
        }

        public bool ServerRunning
        {
            get { return serverRunning; }
        }

        /// <summary>
        /// Unit must be a unicast Modbus address from 1 to 247. The data store answers every
        /// request handled by the server thread.
        /// </summary>
        public void StartServer(bool ascii, byte unit, ModbusDataStore data)
        {
            if (unit < 1 || unit > 247) throw new ArgumentOutOfRangeException("unit");
            if (data == null) throw new ArgumentNullException("data");
            lock (gate)
            {
                EnsureOpen();
                if (serverRunning) throw new InvalidOperationException("Server is already active.");
                serverAscii = ascii;
                serverUnit = unit;
                serverData = data;
                port.DiscardInBuffer();
                // The flag is set before the thread starts so the loop condition is true on its
                // first check. A background thread does not keep the process alive on exit.
                serverRunning = true;
                serverThread = new Thread(ServerLoop);
                serverThread.IsBackground = true;
                serverThread.Name = "ALVOFEN serial Modbus server";
                serverThread.Start();
            }
        }

        /// <summary>
        /// Waits up to 500 ms for the loop to notice the cleared flag, and skips the join when
        /// called from the server thread itself, which would otherwise wait on itself. After a
        /// timed-out join the thread may still be finishing its current turn.
        /// </summary>
        public void StopServer()
        {
            serverRunning = false;
            Thread thread = serverThread;
            if (thread != null && thread != Thread.CurrentThread) thread.Join(500);
            serverThread = null;
        }

        /// <summary>
        /// Reads one byte per turn with a 10 ms timeout while holding gate only for that read, so
        /// other callers can get the lock between bytes.
        /// </summary>
        void ServerLoop()
        {
            List<byte> packet = new List<byte>();
            Stopwatch idle = Stopwatch.StartNew();
            while (serverRunning)
            {
                int value = -1;
                int gap = 4;
                try
                {
                    lock (gate)
                    {
                        if (port == null || !port.IsOpen) break;
                        gap = SilentGapMilliseconds(port);
                        port.ReadTimeout = 10;
                        try { value = port.ReadByte(); }
                        catch (TimeoutException) { }
                    }
                    if (value >= 0)
                    {
                        // In RTU mode, a byte that arrives after at least max(gap, 20) ms of
                        // silence begins a new frame. Any pending packet whose length cannot be
                        // worked out from its header is first handled as a complete frame.
                        if (!serverAscii && packet.Count > 0 && idle.ElapsedMilliseconds >= Math.Max(gap, 20) &&
                            CompleteRtuRequestLength(packet) < 0)
                        {
                            HandleServerFrame(packet.ToArray());
                            packet.Clear();
                        }
                        if (serverAscii && packet.Count == 0 && value != 0x3A) continue;
                        packet.Add((byte)value);
                        idle.Restart();
                        // ASCII requests end at CR LF; RTU requests end once the length computed
                        // from their header is reached.
                        if (serverAscii && packet.Count >= 2 && packet[packet.Count - 2] == 0x0D && value == 0x0A)
                        {
                            HandleServerFrame(packet.ToArray());
                            packet.Clear();
                        }
                        else if (!serverAscii && CompleteRtuRequestLength(packet) == packet.Count)
                        {
                            HandleServerFrame(packet.ToArray());
                            packet.Clear();
                        }
                        // Oversized input is dropped and reported, so the buffer stays bounded
                        // when no end marker or known length appears.
                        if (packet.Count > 520)
                        {
                            packet.Clear();
                            RaiseReceiveError(new ModbusProtocolException("Server frame too long."));
                        }
                    }
                    else if (packet.Count > 0 && idle.ElapsedMilliseconds >= Math.Max(gap, 30))
                    {
                        HandleServerFrame(packet.ToArray());
                        packet.Clear();
                    }
                }
                catch (Exception ex)
                {
                    RaiseReceiveError(ex);
                    packet.Clear();
                    Thread.Sleep(20);
                }
            }
            // Restores the idle read timeout that passive mode and transactions expect.
            lock (gate) { if (port != null && port.IsOpen) port.ReadTimeout = 100; }
        }

        /// <summary>
        /// Returns the full length of an RTU request, counting its 2-byte CRC, or -1 when it is
        /// still unknown. Functions 1 to 6 are always 8 bytes. Functions 15 and 16 add the byte
        /// count at index 6 to a 9-byte frame, so writing two registers (byte count 4) gives 13.
        /// Any other function returns -1 and relies on the idle timeout.
        /// </summary>
        static int CompleteRtuRequestLength(List<byte> bytes)
        {
            if (bytes.Count < 2) return -1;
            int function = bytes[1];
            if (function == 1 || function == 2 || function == 3 || function == 4 || function == 5 || function == 6)
                return 8;
            if ((function == 15 || function == 16) && bytes.Count >= 7)
                return 9 + bytes[6];
            return -1;
        }

        /// <summary>
        /// Reports the request, builds the reply from the data store using the binary form, and
        /// sends it encoded for the active mode. A null reply is not sent.
        /// </summary>
        void HandleServerFrame(byte[] bytes)
        {
            RaiseTraffic(false, bytes);
            try
            {
                byte[] binary = serverAscii ? ModbusWire.AsciiToRtu(bytes) : bytes;
                byte[] response = serverData.ReplyRtu(binary, serverUnit);
                if (response == null || !serverRunning) return;
                byte[] wire = serverAscii ? ModbusWire.ToAscii(response) : response;
                lock (gate)
                {
                    // Checks again under the lock so that a stop or close between building and
                    // sending the reply suppresses the write.
                    if (port == null || !port.IsOpen || !serverRunning) return;
                    // RTU replies wait one frame gap so the master can see where its request
                    // ended.
                    if (!serverAscii) Thread.Sleep(SilentGapMilliseconds(port));
                    port.Write(wire, 0, wire.Length);
                    RaiseTraffic(true, wire);
                }
            }
            catch (Exception ex)
            {
                RaiseReceiveError(ex);
            }
        }

        void RaiseReceiveError(Exception ex)
        {
            EventHandler<Exception> handler = ReceiveError;
            if (handler != null) handler(this, ex);
        }

        /// <summary>
        /// Repeat calls do nothing. After the first call, Open throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            Close();
            disposed = true;
        }
    }

    /// <summary>
    /// Holds a request's fields together with the encoded RTU Frame that the transaction methods
    /// actually write. The other fields are used when matching and parsing the reply.
    /// </summary>
    public sealed class ModbusRequest
    {
        public byte Slave;
        public byte Function;
        public ushort Address;
        public ushort Quantity;
        public ushort[] RegisterValues;
        public bool[] CoilValues;
        public byte[] Frame;
        /// <summary>
        /// Function codes 5, 6, 15 and 16 are the single and multiple coil and register writes.
        /// </summary>
        public bool IsWrite { get { return Function == 5 || Function == 6 || Function == 15 || Function == 16; } }
    }

    /// <summary>
    /// Parsed reply. Either Bits or Registers carries read data, depending on the function, and
    /// WrittenQuantity describes a write.
    /// </summary>
    public sealed class ModbusResult
    {
        public byte Slave;
        public byte Function;
        public ushort Address;
        public bool[] Bits;
        public ushort[] Registers;
        public ushort WrittenQuantity;
    }

    /// <summary>
    /// Raised for frames that break the Modbus framing rules, such as an ASCII frame that is too
    /// long.
    /// </summary>
    public sealed class ModbusProtocolException : Exception
    {
        public ModbusProtocolException(string message) : base(message) { }
    }
}
