/*
 * Implements a Windows Forms tool with four tabs: raw serial send and receive, raw TCP client or
 * listener, a Modbus client over RTU, ASCII or TCP, and a Modbus server backed by an in-memory
 * data store. The constructor builds every control first and then subscribes to the transport
 * objects' events. Those events may arrive on other threads, so each handler formats its output
 * inside Ui, which posts it to the UI thread; there it is appended to the tab logs and to a
 * size-capped history buffer. Modbus requests are built from the form fields on the UI thread and
 * run on the thread pool. A single busy flag allows one request at a time, and the poll timer
 * reuses the same path. FunctionChanged recomputes which buttons are enabled and is called again
 * whenever the connection, transport, server or request state changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SelnoTec
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Returns its first argument unconditionally and never reads the second, so every caption
        /// and message built through it shows the first string.
        /// </summary>
        static string T(string chinese, string english) { return chinese; }

        /// <summary>
        /// Serial session used by the serial tab, by the RTU and ASCII Modbus client paths, and by
        /// the serial Modbus server. UpdateConnection and FunctionChanged both read its IsOpen and
        /// ServerRunning to decide which actions are allowed.
        /// </summary>
        readonly SerialSession session = new SerialSession();
        readonly ModbusTcpClientTransport tcpModbusClient = new ModbusTcpClientTransport();
        readonly ModbusTcpServerTransport tcpModbusServer = new ModbusTcpServerTransport();
        readonly RawTcpSession rawTcp = new RawTcpSession();
        /// <summary>
        /// One store is shared by the serial server, the TCP server and the server-tab grid.
        /// ReloadBank reads it into the grid, ApplyBank writes the grid back, and whichever server
        /// is started receives this same instance.
        /// </summary>
        readonly ModbusDataStore serverBank = new ModbusDataStore();
        /// <summary>
        /// A Forms timer raises Tick on the UI thread, so PollTick can read controls directly
        /// without marshalling.
        /// </summary>
        readonly System.Windows.Forms.Timer pollTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Accumulates every logged traffic line across tabs, always appended on the UI thread.
        /// When it passes 3,000,000 characters the oldest 500,000 are removed. The Clear view
        /// button empties it.
        /// </summary>
        readonly StringBuilder history = new StringBuilder();

        ComboBox portList, baudList, bitsList, parityList, stopList, encodingList, functionList, protocolList;
        ComboBox serverTransportList;
        ComboBox tcpRoleList;
        NumericUpDown timeoutValue, slaveValue, addressValue, quantityValue, intervalValue;
        NumericUpDown serverUnitValue, serverPortValue, bankStartValue, tcpPortValue, rawTcpPortValue;
        Button openButton, refreshButton, sendButton, executeButton, pollButton, saveButton, clearButton, aboutButton;
        Button serverStartButton, bankRefreshButton, bankApplyButton, rawTcpStartButton, rawTcpSendButton;
        CheckBox rtsCheck, hexSendCheck, showTextCheck, allowWriteCheck;
        CheckBox rawTcpHexCheck;
        TextBox sendText, valuesText;
        TextBox serverBindText, tcpHostText, rawTcpHostText, rawTcpSendText;
        RichTextBox rawLog, modbusLog, serverLog, rawTcpLog;
        DataGridView results, bankGrid;
        Label connectionState, valueHint;
        StatusStrip statusBar;
        ToolStripStatusLabel statusText, counterText;
        ToolStripButton saveCurrentLogButton;

        TabControl tabs;
        TabPage serialTab, tcpTab, modbusTab, serverTab;
        Panel topPanel;
        Panel serialConnectionPanel;
        /// <summary>
        /// busy is 0 or 1. It is set with Interlocked in ExecuteRequest and reset on a worker
        /// thread. succeeded and failed are changed only inside Ui callbacks, so only the UI thread
        /// touches them.
        /// </summary>
        int busy, succeeded, failed;
        /// <summary>
        /// Set in OnClosing. Ui and ShowWelcomeDialog check it, so callbacks queued by worker
        /// threads after closing begins do nothing.
        /// </summary>
        bool closing;
        /// <summary>
        /// Updated from transport event threads with Interlocked.Add and read with
        /// Interlocked.Read, because 64-bit reads and writes are not atomic on a 32-bit process.
        /// </summary>
        long tcpSentBytes, tcpReceivedBytes;
        static readonly Color Ink = Color.FromArgb(15, 23, 42);
        static readonly Color SoftInk = Color.FromArgb(71, 85, 105);
        static readonly Color Canvas = Color.FromArgb(248, 250, 252);
        static readonly Color Border = Color.FromArgb(222, 228, 235);
        static readonly Color Green = Color.FromArgb(5, 120, 87);
        static readonly Color Red = Color.FromArgb(185, 28, 28);

        /// <summary>
        /// BuildUi must run before RefreshPorts and UpdateConnection, because both read and change
        /// controls it creates. Transport events are wired only after that, so no handler can run
        /// against missing controls.
        /// </summary>
        public MainForm()
        {
            Text = T("quadadex 通讯助手", "Ixnebex Communication Assistant");
            Font = new Font(T("Microsoft YaHei UI", "Segoe UI"), 9.0f, FontStyle.Regular);
            BackColor = Canvas;
            ForeColor = Ink;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(800, 560);
            Size = new Size(900, 640);
            AutoScaleMode = AutoScaleMode.Dpi;
            BuildUi();
            RefreshPorts();
            UpdateConnection();
            session.Traffic += SessionTraffic;
            session.ReceiveError += SessionReceiveError;
            tcpModbusClient.Traffic += NetworkTraffic;
            tcpModbusServer.Traffic += NetworkTraffic;
            tcpModbusServer.Error += SessionReceiveError;
            rawTcp.Traffic += RawTcpTraffic;
            rawTcp.StateChanged += RawTcpState;
            rawTcp.Error += SessionReceiveError;
            pollTimer.Interval = 1000;
            pollTimer.Tick += PollTick;
            FormClosing += OnClosing;
            // Posting through Ui instead of calling directly lets the Shown handler return, so the
            // welcome dialog opens after the window has been displayed.
            Shown += delegate { if (WelcomeSettings.ShouldShow()) Ui(ShowWelcomeDialog); };
        }

        /// <summary>
        /// The small factories below give every label, combo, number box and button the same height
        /// and margins, so the flow rows line up. The colour passed to Button becomes its flat
        /// background, with white text.
        /// </summary>
        static Label Label(string text, int width)
        {
            return new Label { Text = text, AutoSize = false, Width = width, Height = 28, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 3, 4, 3) };
        }

        static ComboBox Combo(int width)
        {
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = width, Height = 28, Margin = new Padding(0, 2, 10, 2) };
        }

        static NumericUpDown Number(int width, int minimum, int maximum, int value)
        {
            return new NumericUpDown { Width = width, Minimum = minimum, Maximum = maximum, Value = value, Height = 28, Margin = new Padding(0, 2, 10, 2) };
        }

        static Button Button(string text, int width, Color color)
        {
            Button b = new Button { Text = text, Width = width, Height = 31, FlatStyle = FlatStyle.Flat, BackColor = color, ForeColor = Color.White, Margin = new Padding(5, 1, 5, 1), Cursor = Cursors.Hand };
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        /// <summary>
        /// Rows are docked to the top and keep a fixed height. Callers switch WrapContents off so
        /// that a narrow window clips controls instead of pushing them into a hidden second line.
        /// </summary>
        static FlowLayoutPanel Flow(int height)
        {
            return new FlowLayoutPanel { Dock = DockStyle.Top, Height = height, WrapContents = true, AutoScroll = false, Padding = new Padding(0, 1, 0, 0) };
        }

        /// <summary>
        /// Builds the status strip, the tab control and the shared top panel, then each tab's
        /// content. Tab change handlers are wired last, so they never fire while the tabs are still
        /// being filled.
        /// </summary>
        void BuildUi()
        {
            statusBar = new StatusStrip { SizingGrip = false, BackColor = Color.White };
            statusText = new ToolStripStatusLabel(T("未连接", "Disconnected")) { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            // Placeholder text only; UpdateCounters replaces it with the longer serial and TCP
            // layout on the first status update.
            counterText = new ToolStripStatusLabel("TX 0 B  ·  RX 0 B  ·  OK 0  ·  ERR 0");
            saveCurrentLogButton = new ToolStripButton(T("保存当前页记录", "Save current log"));
            saveCurrentLogButton.ToolTipText = T("将当前页显示的通讯记录保存为 UTF-8 文件", "Save the displayed log on this tab as a UTF-8 file");
            saveCurrentLogButton.Click += SaveLog;
            statusBar.Items.Add(statusText);
            statusBar.Items.Add(saveCurrentLogButton);
            statusBar.Items.Add(counterText);
            Controls.Add(statusBar);

            tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(18, 7) };
            serialTab = new TabPage(T("串口", "Serial")) { BackColor = Canvas };
            tcpTab = new TabPage("TCP/IP") { BackColor = Canvas };
            modbusTab = new TabPage(T("Modbus 客户端", "Modbus client")) { BackColor = Canvas };
            serverTab = new TabPage(T("Modbus 服务器", "Modbus server")) { BackColor = Canvas };
            tabs.TabPages.Add(serialTab);
            tabs.TabPages.Add(tcpTab);
            tabs.TabPages.Add(modbusTab);
            tabs.TabPages.Add(serverTab);
            tabs.SelectedIndex = 0;
            Controls.Add(tabs);

            // Holds the brand row and, below it, the serial settings. UpdateTransportChrome
            // shrinks it to 56 pixels when the serial settings are hidden.
            topPanel = new Panel { Dock = DockStyle.Top, Height = 123, BackColor = Color.White, Padding = new Padding(12, 7, 12, 4) };
            topPanel.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (Pen pen = new Pen(Border)) e.Graphics.DrawLine(pen, 0, topPanel.Height - 1, topPanel.Width, topPanel.Height - 1);
            };
            Controls.Add(topPanel);

            Panel brand = new Panel { Dock = DockStyle.Top, Height = 44 };
            topPanel.Controls.Add(brand);
            PictureBox logo = new PictureBox { Dock = DockStyle.Left, Width = 145, SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0) };
            using (Stream logoStream = typeof(MainForm).Assembly.GetManifestResourceStream("IxnebexLogo.jpg"))
            {
                // A missing logo resource leaves the picture box empty instead of failing. The image is
                // copied, so it no longer needs the stream once the stream is closed.
                if (logoStream != null) using (Bitmap source = new Bitmap(logoStream)) logo.Image = new Bitmap(source);
            }
            brand.Controls.Add(logo);
            connectionState = new Label { Text = T("● 未连接", "● Disconnected"), Dock = DockStyle.Right, Width = 112, Height = 44, TextAlign = ContentAlignment.MiddleRight, ForeColor = SoftInk };
            Panel actionPanel = new Panel { Dock = DockStyle.Right, Width = 190 };
            brand.Controls.Add(actionPanel);
            actionPanel.Controls.Add(connectionState);
            aboutButton = Button(T("关于", "About"), 70, SoftInk);
            aboutButton.Location = new Point(5, 7);
            aboutButton.Click += delegate { ShowWelcomeDialog(); };
            actionPanel.Controls.Add(aboutButton);
            Label product = new Label { Text = T("通讯助手  ·  Serial / Modbus / TCP", "Communication Assistant  ·  Serial / Modbus / TCP"), Location = new Point(154, 0), Size = new Size(510, 44), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, TextAlign = ContentAlignment.MiddleLeft, Font = new Font(Font.FontFamily, 11f, FontStyle.Bold), ForeColor = Ink };
            brand.Controls.Add(product);

            // Docked to the bottom of the top panel, so hiding it leaves only the brand row.
            // Top-docked controls added later sit above earlier ones, which is why row2 is added
            // before row1 and row1 appears on top.
            serialConnectionPanel = new Panel { Dock = DockStyle.Bottom, Height = 67 };
            topPanel.Controls.Add(serialConnectionPanel);
            FlowLayoutPanel row1 = Flow(33);
            row1.WrapContents = false;
            FlowLayoutPanel row2 = Flow(33);
            row2.WrapContents = false;
            serialConnectionPanel.Controls.Add(row2);
            serialConnectionPanel.Controls.Add(row1);

            row1.Controls.Add(Label(T("串口", "Port"), 36));
            portList = Combo(95); row1.Controls.Add(portList);
            refreshButton = Button(T("刷新", "Refresh"), 65, SoftInk); refreshButton.Click += delegate { RefreshPorts(); }; row1.Controls.Add(refreshButton);
            row1.Controls.Add(Label(T("波特率", "Baud"), 49));
            baudList = Combo(75);
            baudList.Items.AddRange(new object[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200", "230400" });
            baudList.SelectedItem = "9600"; row1.Controls.Add(baudList);
            row1.Controls.Add(Label(T("数据位", "Data"), 45));
            bitsList = Combo(42); bitsList.Items.AddRange(new object[] { "7", "8" }); bitsList.SelectedItem = "8"; row1.Controls.Add(bitsList);
            row1.Controls.Add(Label(T("校验", "Parity"), 42));
            // The items must match the System.IO.Ports.Parity member names exactly, because
            // OpenOrClose turns the selected text back into the enum with Enum.Parse.
            parityList = Combo(65); parityList.Items.AddRange(new object[] { "None", "Even", "Odd" }); parityList.SelectedItem = "Even"; row1.Controls.Add(parityList);
            row1.Controls.Add(Label(T("停止位", "Stop"), 42));
            // OpenOrClose tests only for the text "2"; any other selection means one stop bit.
            stopList = Combo(42); stopList.Items.AddRange(new object[] { "1", "2" }); stopList.SelectedItem = "1"; row1.Controls.Add(stopList);

            row2.Controls.Add(Label(T("超时 ms", "Timeout ms"), 75));
            // This timeout, in milliseconds, is also used for every Modbus transaction and for the
            // raw TCP client connect. It applies even when this row is hidden on tabs that do not
            // use serial.
            timeoutValue = Number(70, 100, 30000, 1000); row2.Controls.Add(timeoutValue);
            rtsCheck = new CheckBox { Text = "RTS", Width = 52, Height = 28, Margin = new Padding(0, 2, 5, 2) }; row2.Controls.Add(rtsCheck);
            openButton = Button(T("打开串口", "Open port"), 98, Green); openButton.Click += OpenOrClose; row2.Controls.Add(openButton);

            // The Modbus tab is built before the server tab, because UpdateServerControls, called
            // at the end of BuildServerTab, calls FunctionChanged only once protocolList exists.
            BuildSerialTab(serialTab);
            BuildModbusTab(modbusTab);
            BuildServerTab(serverTab);
            BuildTcpTab(tcpTab);
            // Polling stops whenever the user leaves the Modbus client tab, so requests are never
            // sent while their log and results are out of view.
            tabs.SelectedIndexChanged += delegate {
                if (tabs.SelectedTab != modbusTab) StopPolling();
                UpdateTransportChrome();
            };
            UpdateTransportChrome();
        }

        /// <summary>
        /// Shows the serial settings only where a serial transport is in use: always on the serial
        /// tab, never on the TCP tab, and on the two Modbus tabs unless transport index 2, Modbus
        /// TCP/IP, is selected. For example, the Modbus client tab with Modbus ASCII (index 1)
        /// shows the serial row.
        /// </summary>
        void UpdateTransportChrome()
        {
            // Returns early when called before the tab control and panels exist.
            if (tabs == null || topPanel == null || serialConnectionPanel == null) return;
            bool showSerial = tabs.SelectedTab == serialTab
                || (tabs.SelectedTab == modbusTab && protocolList != null && protocolList.SelectedIndex != 2)
                || (tabs.SelectedTab == serverTab && serverTransportList != null && serverTransportList.SelectedIndex != 2);
            serialConnectionPanel.Visible = showSerial;
            connectionState.Visible = showSerial;
            topPanel.Height = showSerial ? 123 : 56;
        }

        /// <summary>
        /// The dialog's initial checkbox state is the inverse of WelcomeSettings.ShouldShow(). The
        /// choice is saved after the dialog closes. A failed save only sets a red status message;
        /// it does not reopen the dialog.
        /// </summary>
        void ShowWelcomeDialog()
        {
            if (closing || IsDisposed) return;
            using (WelcomeDialog dialog = new WelcomeDialog(!WelcomeSettings.ShouldShow()))
            {
                dialog.ShowDialog(this);
                if (!WelcomeSettings.TrySave(dialog.SuppressNextLaunch))
                    SetStatus(T("无法保存欢迎窗口设置。", "Could not save welcome preference."), false);
            }
        }

        /// <summary>
        /// Layout is options row on top, send panel at the bottom, and the log filling the space
        /// between them.
        /// </summary>
        void BuildSerialTab(TabPage page)
        {
            Panel container = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            page.Controls.Add(container);

            FlowLayoutPanel options = Flow(35);
            options.Dock = DockStyle.Top;
            options.WrapContents = false;
            container.Controls.Add(options);
            showTextCheck = new CheckBox { Text = T("同时显示文本", "Show decoded text"), Checked = true, Width = 140, Height = 29 }; options.Controls.Add(showTextCheck);
            options.Controls.Add(Label(T("文本编码", "Encoding"), 75));
            encodingList = Combo(105); encodingList.Items.AddRange(new object[] { "UTF-8", "GBK (CP936)", "ASCII" }); encodingList.SelectedIndex = 0; options.Controls.Add(encodingList);
            saveButton = Button(T("保存日志", "Save log"), 90, Color.FromArgb(51, 65, 85)); saveButton.Click += SaveLog; options.Controls.Add(saveButton);
            // Clears the serial and Modbus client logs and the history buffer. The TCP and server
            // logs keep their text.
            clearButton = Button(T("清空显示", "Clear view"), 94, Color.FromArgb(100, 116, 139)); clearButton.Click += delegate { rawLog.Clear(); modbusLog.Clear(); history.Length = 0; }; options.Controls.Add(clearButton);

            Panel sendPanel = new Panel { Dock = DockStyle.Bottom, Height = 105, BackColor = Color.White, Padding = new Padding(7) };
            container.Controls.Add(sendPanel);
            Label sendLabel = Label(T("发送内容", "Send data"), 90); sendLabel.Dock = DockStyle.Top; sendPanel.Controls.Add(sendLabel);
            FlowLayoutPanel sendActions = Flow(32); sendActions.Dock = DockStyle.Bottom; sendActions.WrapContents = false; sendPanel.Controls.Add(sendActions);
            hexSendCheck = new CheckBox { Text = T("HEX 发送", "Send HEX"), Width = 105, Height = 29 }; sendActions.Controls.Add(hexSendCheck);
            sendActions.Controls.Add(Label(T("文本按所选编码；HEX 例：01 03 00 00 00 01 84 0A", "Text uses selected encoding; HEX: 01 03 00 00 00 01 84 0A"), 410));
            sendButton = Button(T("发送", "Send"), 90, Green); sendButton.Click += SendRaw; sendActions.Controls.Add(sendButton);
            sendText = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new Font("Consolas", 10f), BorderStyle = BorderStyle.FixedSingle };
            sendPanel.Controls.Add(sendText); sendText.BringToFront();

            // Brought to front because the Fill-docked control must lie in front of the docked
            // siblings to receive only the space they leave.
            rawLog = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.White, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 9.5f), DetectUrls = false, WordWrap = true, ScrollBars = RichTextBoxScrollBars.Vertical };
            container.Controls.Add(rawLog); rawLog.BringToFront();
        }

        /// <summary>
        /// Builds the transport, request, action and write-permission rows, the results grid and
        /// the Modbus log. The protocol index order (0 RTU, 1 ASCII, 2 TCP/IP) is relied on by
        /// ExecuteRequest, FunctionChanged, PollTick and UpdateTransportChrome.
        /// </summary>
        void BuildModbusTab(TabPage page)
        {
            Panel container = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            page.Controls.Add(container);

            Panel commandPanel = new Panel { Dock = DockStyle.Top, Height = 160, BackColor = Color.White, Padding = new Padding(7) };
            container.Controls.Add(commandPanel);

            FlowLayoutPanel transportRow = Flow(36);
            transportRow.WrapContents = false;
            transportRow.Controls.Add(Label(T("传输方式", "Transport"), 70));
            protocolList = Combo(166);
            protocolList.Items.AddRange(new object[] { "Modbus RTU", "Modbus ASCII", "Modbus TCP/IP" });
            protocolList.SelectedIndex = 0;
            // Changing transport stops any running poll, re-runs FunctionChanged so the host and
            // port boxes are enabled only for TCP, and shows or hides the serial settings row.
            protocolList.SelectedIndexChanged += delegate { StopPolling(); FunctionChanged(null, EventArgs.Empty); UpdateTransportChrome(); };
            transportRow.Controls.Add(protocolList);
            transportRow.Controls.Add(Label(T("TCP 主机", "TCP host"), 65));
            tcpHostText = new TextBox { Width = 170, Height = 27, Text = "127.0.0.1", Margin = new Padding(0, 3, 10, 2) };
            transportRow.Controls.Add(tcpHostText);
            transportRow.Controls.Add(Label(T("端口", "Port"), 36));
            tcpPortValue = Number(80, 1, 65535, 502); transportRow.Controls.Add(tcpPortValue);
            Label perRequest = Label(T("按请求连接", "Per request"), 90); perRequest.ForeColor = SoftInk; transportRow.Controls.Add(perRequest);

            FlowLayoutPanel requestRow = Flow(36);
            requestRow.WrapContents = false;
            requestRow.Controls.Add(Label(T("从站 ID", "Unit ID"), 62));
            slaveValue = Number(58, 1, 247, 1); requestRow.Controls.Add(slaveValue);
            requestRow.Controls.Add(Label(T("功能码", "Function"), 58));
            functionList = Combo(195);
            // Each item keeps the decimal function code that BuildRequest, FunctionChanged and
            // ReferencePrefix test, while the combo shows its Text. For example, the item
            // captioned "10" carries code 16.
            functionList.Items.AddRange(new object[]
            {
                new FunctionChoice(3, T("03 读保持寄存器 4x", "03 Read holding 4x")),
                new FunctionChoice(4, T("04 读输入寄存器 3x", "04 Read input 3x")),
                new FunctionChoice(1, T("01 读线圈 0x", "01 Read coils 0x")),
                new FunctionChoice(2, T("02 读离散输入 1x", "02 Read discrete inputs 1x")),
                new FunctionChoice(6, T("06 写单个寄存器 4x", "06 Write register 4x")),
                new FunctionChoice(16, T("10 写多个寄存器 4x", "10 Write registers 4x")),
                new FunctionChoice(5, T("05 写单个线圈 0x", "05 Write coil 0x")),
                new FunctionChoice(15, T("0F 写多个线圈 0x", "0F Write coils 0x"))
            });
            functionList.SelectedIndex = 0;
            functionList.SelectedIndexChanged += FunctionChanged;
            requestRow.Controls.Add(functionList);
            requestRow.Controls.Add(Label(T("起始地址", "Address"), 67));
            addressValue = Number(80, 0, 65535, 0); requestRow.Controls.Add(addressValue);
            requestRow.Controls.Add(Label(T("数量", "Count"), 45));
            // The 2000 maximum is temporary; FunctionChanged narrows it for the selected function.
            quantityValue = Number(70, 1, 2000, 10); requestRow.Controls.Add(quantityValue);
            addressValue.AccessibleDescription = T("地址从 0 开始：保持寄存器 40001 对应地址 0", "Zero-based address: holding register 40001 is address 0");

            FlowLayoutPanel actionRow = Flow(36);
            actionRow.WrapContents = false;
            actionRow.Controls.Add(Label(T("写入值", "Values"), 62));
            valuesText = new TextBox { Width = 205, Height = 27, Enabled = false, Margin = new Padding(0, 3, 7, 2) };
            actionRow.Controls.Add(valuesText);
            // Not placed in actionRow. FunctionChanged keeps its Text current and copies it into
            // valuesText.AccessibleDescription.
            valueHint = Label(T("只读功能不发送写入命令", "Read function does not write"), 1);
            executeButton = Button(T("读取一次", "Read once"), 100, Green); executeButton.Click += ExecuteClicked; actionRow.Controls.Add(executeButton);
            actionRow.Controls.Add(Label(T("轮询 ms", "Poll ms"), 66));
            intervalValue = Number(75, 200, 60000, 1000); actionRow.Controls.Add(intervalValue);
            pollButton = Button(T("开始轮询", "Start poll"), 100, Color.FromArgb(51, 65, 85)); pollButton.Click += TogglePolling; actionRow.Controls.Add(pollButton);

            FlowLayoutPanel row1 = Flow(36);
            row1.WrapContents = false;
            // Toggling this re-runs FunctionChanged, because write requests can only be executed
            // while it is checked.
            allowWriteCheck = new CheckBox { Text = T("允许写入（本次会话每次均须确认）", "Allow writes (confirm each request)"), Width = 265, Height = 29, ForeColor = Red };
            allowWriteCheck.CheckedChanged += FunctionChanged; row1.Controls.Add(allowWriteCheck);
            Label warning = Label(T("写入可能改变设备状态；调试现场设备前请核对从站、地址和值。", "Writes can change device state. Verify unit, address and values."), 470); warning.ForeColor = Red; row1.Controls.Add(warning);
            // Added in reverse of their on-screen order, because the last top-docked row takes the
            // topmost slot; transportRow ends up first.
            commandPanel.Controls.Add(row1);
            commandPanel.Controls.Add(actionRow);
            commandPanel.Controls.Add(requestRow);
            commandPanel.Controls.Add(transportRow);
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 140, Panel1MinSize = 100, Panel2MinSize = 50 };
            container.Controls.Add(split); split.BringToFront();
            results = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            results.Columns.Add("addr", T("0-based 地址", "0-based address")); results.Columns.Add("ref", T("Modbus 编号", "Modbus reference")); results.Columns.Add("decimal", T("无符号 / 状态", "Unsigned / state")); results.Columns.Add("signed", T("有符号", "Signed")); results.Columns.Add("hex", "HEX");
            split.Panel1.Controls.Add(results);
            modbusLog = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.White, ForeColor = Ink, Font = new Font("Consolas", 9f), WordWrap = true, ScrollBars = RichTextBoxScrollBars.Vertical, DetectUrls = false, BorderStyle = BorderStyle.FixedSingle };
            split.Panel2.Controls.Add(modbusLog);
            // Setting SelectedIndex to the value it already has raises no change event, so
            // FunctionChanged is called explicitly here. results now exists, so the reference
            // column header can be set.
            functionList.SelectedIndex = 0;
            FunctionChanged(null, EventArgs.Empty);
        }

        /// <summary>
        /// Lists the port names, keeping the previous selection if that port still exists and
        /// otherwise selecting the first one. A status message is shown when no port exists.
        /// </summary>
        void RefreshPorts()
        {
            string selected = portList.SelectedItem as string;
            string[] ports = SerialPort.GetPortNames();
            // Sorts by port number, not by text: COM1, COM10, COM3 become COM1, COM3, COM10.
            Array.Sort(ports, delegate(string a, string b) { return PortNumber(a).CompareTo(PortNumber(b)); });
            portList.Items.Clear(); portList.Items.AddRange(ports);
            if (selected != null && portList.Items.Contains(selected)) portList.SelectedItem = selected;
            else if (ports.Length > 0) portList.SelectedIndex = 0;
            if (ports.Length == 0) SetStatus(T("未发现串口。请检查适配器驱动和设备管理器。", "No serial ports found. Check the adapter driver and Device Manager."), false);
        }

        static int PortNumber(string name)
        {
            int value;
            // Removes every "COM" and parses the rest. "COM7" gives 7. A name whose remainder is
            // not an integer gives int.MaxValue, so it sorts after all numbered ports.
            return int.TryParse(name.Replace("COM", ""), out value) ? value : int.MaxValue;
        }

        /// <summary>
        /// Toggles the serial port. Opening reads all settings from the combos. Any parse or open
        /// failure is shown as status only, and UpdateConnection runs in every case so the controls
        /// match the real port state.
        /// </summary>
        void OpenOrClose(object sender, EventArgs e)
        {
            if (session.IsOpen)
            {
                // A running poll is stopped before the port it uses is closed.
                StopPolling();
                try { session.Close(); SetStatus(T("串口已关闭", "Serial port closed"), true); }
                catch (Exception ex) { SetStatus(T("关闭串口失败：", "Close port failed: ") + ex.Message, false); }
            }
            else
            {
                if (portList.SelectedItem == null) { SetStatus(T("请先选择串口。", "Select a port first."), false); return; }
                try
                {
                    PortOptions options = new PortOptions
                    {
                        Name = portList.SelectedItem.ToString(),
                        BaudRate = int.Parse(baudList.SelectedItem.ToString(), CultureInfo.InvariantCulture),
                        DataBits = int.Parse(bitsList.SelectedItem.ToString(), CultureInfo.InvariantCulture),
                        Parity = (Parity)Enum.Parse(typeof(Parity), parityList.SelectedItem.ToString()),
                        StopBits = stopList.SelectedItem.ToString() == "2" ? StopBits.Two : StopBits.One,
                        RtsEnable = rtsCheck.Checked
                    };
                    session.Open(options);
                    // Summary such as "COM3  9600 / 8E1": data bits, then the first letter of the
                    // parity name, then the stop bit count.
                    SetStatus(T("已连接 ", "Connected ") + options.Name + "  " + options.BaudRate + " / " + options.DataBits + options.Parity.ToString().Substring(0, 1) + (options.StopBits == StopBits.Two ? "2" : "1"), true);
                }
                catch (Exception ex) { SetStatus(T("打开串口失败：", "Open port failed: ") + ex.Message, false); }
            }
            UpdateConnection();
        }

        /// <summary>
        /// Locks the port settings while the port is open. Then FunctionChanged and
        /// UpdateServerControls re-evaluate, since Modbus execute, poll and server start all depend
        /// on session.IsOpen.
        /// </summary>
        void UpdateConnection()
        {
            bool open = session.IsOpen;
            connectionState.Text = open ? T("● 已连接", "● Connected") : T("● 未连接", "● Disconnected");
            connectionState.ForeColor = open ? Green : SoftInk;
            openButton.Text = open ? T("关闭串口", "Close port") : T("打开串口", "Open port");
            openButton.BackColor = open ? SoftInk : Green;
            portList.Enabled = baudList.Enabled = bitsList.Enabled = parityList.Enabled = stopList.Enabled = rtsCheck.Enabled = refreshButton.Enabled = !open;
            // Raw sending is blocked while the session reports a serial Modbus server running.
            sendButton.Enabled = open && !session.ServerRunning;
            FunctionChanged(null, EventArgs.Empty);
            UpdateServerControls();
        }

        /// <summary>
        /// Index 1 is code page 936 and index 2 is ASCII. Anything else, including no selection,
        /// falls back to UTF-8 without a byte order mark and without throwing on invalid bytes, so
        /// malformed input decodes to replacement characters.
        /// </summary>
        Encoding SelectedEncoding()
        {
            if (encodingList.SelectedIndex == 1) return Encoding.GetEncoding(936);
            if (encodingList.SelectedIndex == 2) return Encoding.ASCII;
            return new UTF8Encoding(false, false);
        }

        /// <summary>
        /// Converts the text to bytes on the UI thread, then sends on the thread pool so a slow
        /// write does not freeze the window. Every result is reported back through Ui.
        /// </summary>
        void SendRaw(object sender, EventArgs e)
        {
            try
            {
                byte[] data = hexSendCheck.Checked ? ModbusRtu.ParseHex(sendText.Text) : SelectedEncoding().GetBytes(sendText.Text);
                // Empty input and input that yields no bytes are both reported as invalid send
                // data, and nothing is sent.
                if (data.Length == 0) throw new FormatException(T("请输入发送内容。", "Enter data to send."));
                // Prevents a second send from being queued while this one is still in progress;
                // the finally block turns the button back on if the port is still open.
                sendButton.Enabled = false;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try { session.SendRaw(data); Ui(delegate { SetStatus(T("已发送 ", "Sent ") + data.Length + T(" 字节", " bytes"), true); }); }
                    catch (Exception ex) { Ui(delegate { SetStatus(T("发送失败：", "Send failed: ") + ex.Message, false); }); }
                    finally { Ui(delegate { sendButton.Enabled = session.IsOpen; }); }
                });
            }
            catch (Exception ex) { SetStatus(T("发送内容错误：", "Invalid send data: ") + ex.Message, false); }
        }

        /// <summary>
        /// Traffic may be raised on a non-UI thread, so all formatting and control access happens
        /// inside the posted delegate.
        /// </summary>
        void SessionTraffic(object sender, SerialTrafficEventArgs e)
        {
            Ui(delegate
            {
                // A line is a millisecond timestamp, the direction, and the bytes as hex from
                // ModbusRtu.Hex. When Show decoded text is checked, the escaped decoded text is
                // appended after a bar.
                string line = e.Time.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + (e.Transmit ? "  TX  " : "  RX  ") + ModbusRtu.Hex(e.Bytes);
                if (showTextCheck.Checked)
                {
                    string text = EscapeDecodedText(SelectedEncoding().GetString(e.Bytes));
                    line += "    | " + text;
                }
                AppendLine(rawLog, line);
                AppendLine(modbusLog, line);
                // Serial traffic goes to both the raw and the Modbus client logs. It goes to the
                // server log only while the serial server runs, so serial server exchanges appear
                // on the server tab too.
                if (session.ServerRunning && serverLog != null) AppendLine(serverLog, line);
                history.AppendLine(line);
                // Keeps history bounded. For example, at 3,000,050 characters the first 500,000
                // are removed, leaving 2,500,050.
                if (history.Length > 3000000) history.Remove(0, 500000);
                UpdateCounters();
            });
        }

        /// <summary>
        /// Also wired to the TCP server and raw TCP error events, so their failures are reported
        /// with the same receive-error prefix.
        /// </summary>
        void SessionReceiveError(object sender, Exception ex)
        {
            Ui(delegate { SetStatus(T("接收错误：", "Receive error: ") + ex.Message, false); });
        }

        /// <summary>
        /// Posts the action to the UI thread without waiting. Nothing is posted once closing has
        /// begun, after disposal, or before the window handle exists. The caught exception covers a
        /// handle destroyed between the check and BeginInvoke.
        /// </summary>
        void Ui(Action action)
        {
            if (closing || IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }

        static void AppendLine(RichTextBox box, string line)
        {
            // EscapeDecodedText changes only control characters, so lines that were already
            // escaped pass through unchanged.
            line = EscapeDecodedText(line);
            // Over 1,000,000 characters, the first 200,000 are deleted so the box does not keep
            // growing. The new line is then appended and the caret is moved to the end to keep the
            // newest traffic in view.
            if (box.TextLength > 1000000)
            {
                box.Select(0, 200000);
                if (box.SelectionLength > 0) box.SelectedText = "";
            }
            box.AppendText(line + Environment.NewLine);
            box.SelectionStart = box.TextLength;
            box.ScrollToCaret();
        }

        /// <summary>
        /// Makes received text printable on one log line. CR, LF and tab become \r, \n and \t; any
        /// other control character becomes \x and two hex digits. For example, "OK\r\n" followed by
        /// character 2 becomes OK\r\n\x02.
        /// </summary>
        internal static string EscapeDecodedText(string value)
        {
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c == '\r') sb.Append("\\r");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\t') sb.Append("\\t");
                else if (char.IsControl(c)) sb.Append("\\x" + ((int)c).ToString("X2", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Saves only the log of the selected tab, not the shared history buffer. An empty or
        /// missing log is reported and no dialog opens. Cancelling the dialog returns without a
        /// message.
        /// </summary>
        void SaveLog(object sender, EventArgs e)
        {
            RichTextBox log = CurrentLog();
            if (log == null || log.TextLength == 0)
            {
                SetStatus(T("当前页没有可保存的通讯记录。", "No communication log on this tab to save."), false);
                return;
            }

            // Any tab that is not the serial, TCP or Modbus client tab is named ModbusServer in
            // the default file name.
            string tabName = tabs.SelectedTab == serialTab ? "Serial" : tabs.SelectedTab == tcpTab ? "TCP" : tabs.SelectedTab == modbusTab ? "ModbusClient" : "ModbusServer";
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = T("UTF-8 日志 (*.log)|*.log|文本文件 (*.txt)|*.txt", "UTF-8 log (*.log)|*.log|Text file (*.txt)|*.txt");
                dialog.DefaultExt = "log";
                dialog.AddExtension = true;
                dialog.OverwritePrompt = true;
                dialog.RestoreDirectory = true;
                // The suggested name ends with the tab name and the local time to the second, so
                // repeated saves do not collide by default.
                dialog.FileName = "NordeTor_" + tabName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".log";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // A write failure is shown both in the status bar and in a message box, so it
                    // cannot be missed.
                    WriteLogFile(dialog.FileName, log.Text);
                    SetStatus(T("当前页记录已保存：", "Current log saved: ") + dialog.FileName, true);
                    statusText.ToolTipText = dialog.FileName;
                }
                catch (Exception ex)
                {
                    string message = T("保存通讯记录失败：", "Could not save communication log: ") + ex.Message;
                    SetStatus(message, false);
                    MessageBox.Show(this, message, T("保存失败", "Save failed"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Returns null only if the selected tab is none of the four.
        /// </summary>
        RichTextBox CurrentLog()
        {
            if (tabs.SelectedTab == serialTab) return rawLog;
            if (tabs.SelectedTab == tcpTab) return rawTcpLog;
            if (tabs.SelectedTab == modbusTab) return modbusLog;
            if (tabs.SelectedTab == serverTab) return serverLog;
            return null;
        }

        internal static void WriteLogFile(string path, string content)
        {
            // UTF-8 without a byte order mark. Any existing file is replaced; the dialog has
            // already asked before overwriting.
            File.WriteAllText(path, content, new UTF8Encoding(false));
        }


        /// <summary>
        /// Null when nothing is selected in the function list.
        /// </summary>
        FunctionChoice SelectedFunction { get { return functionList.SelectedItem as FunctionChoice; } }

        /// <summary>
        /// Recomputes all request-related control state from the selected function, the transport,
        /// the connection, the write permission and the busy flag. It is also called after each
        /// request completes, to re-enable Execute.
        /// </summary>
        void FunctionChanged(object sender, EventArgs e)
        {
            // Returns until the function list, the count box and the write checkbox exist, so
            // calls made while the Modbus tab is still being built do nothing.
            if (functionList == null || quantityValue == null || allowWriteCheck == null) return;
            FunctionChoice choice = SelectedFunction;
            if (choice == null) return;
            // The reference column header follows the function. For example, function 4 gives "3x"
            // and a tooltip naming 30001 as address 0.
            int prefix = ReferencePrefix((byte)choice.Code);
            results.Columns["ref"].HeaderText = prefix + "x " + T("编号", "reference");
            results.Columns["ref"].HeaderCell.ToolTipText = T("传统 Modbus 编号：", "Traditional Modbus reference: ") + Reference((byte)choice.Code, 0) + T(" 对应 0-based 地址 0。", " corresponds to zero-based address 0.");
            addressValue.AccessibleDescription = T("起始地址从 0 开始；", "Start address is zero-based; ") + Reference((byte)choice.Code, 0) + T(" 对应地址 0。", " corresponds to address 0.");
            // Codes 5, 6, 15 and 16 write; 5 and 6 write a single item, so Count is forced to 1
            // and locked.
            bool write = choice.Code == 5 || choice.Code == 6 || choice.Code == 15 || choice.Code == 16;
            bool single = choice.Code == 5 || choice.Code == 6;
            bool tcp = protocolList != null && protocolList.SelectedIndex == 2;
            if (tcpHostText != null) tcpHostText.Enabled = tcp;
            if (tcpPortValue != null) tcpPortValue.Enabled = tcp;
            // Per-function Count ceilings: 2000 for reading coils or discrete inputs, 1968 for
            // writing coils, 123 for writing registers, and 125 otherwise. Lowering Maximum below
            // the current value pulls the value down, so Count 200 becomes 123 when function 16 is
            // chosen.
            quantityValue.Maximum = choice.Code == 1 || choice.Code == 2 ? 2000 : choice.Code == 15 ? 1968 : choice.Code == 16 ? 123 : 125;
            if (single) quantityValue.Value = 1;
            quantityValue.Enabled = !single;
            valuesText.Enabled = write;
            valueHint.Text = !write ? T("只读功能不发送写入命令", "Read function does not write") : (choice.Code == 5 || choice.Code == 15 ? T("线圈值：0,1,0...", "Coil values: 0,1,0...") : T("寄存器值：0..65535，逗号分隔", "Register values: 0..65535, comma-separated"));
            if (valuesText != null) valuesText.AccessibleDescription = valueHint.Text;
            executeButton.Text = write ? T("写入", "Write") : T("读取一次", "Read once");
            executeButton.BackColor = write ? Red : Green;
            // Modbus TCP needs no open serial port. The serial transports need an open port with
            // no serial server running.
            bool canSend = tcp || (session.IsOpen && !session.ServerRunning);
            // Writes also require the Allow writes checkbox, and nothing can execute while a
            // request is in flight.
            executeButton.Enabled = canSend && (!write || allowWriteCheck.Checked) && busy == 0;
            // Polling is offered for read functions only, and choosing a write function stops any
            // poll already running.
            pollButton.Enabled = canSend && !write;
            if (write) StopPolling();
        }

        /// <summary>
        /// Splits on commas, semicolons and whitespace and drops empty pieces, so "1, 2;;3" yields
        /// 1, 2 and 3.
        /// </summary>
        static string[] Tokens(string text)
        {
            return text.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Accepts decimal or a 0x-prefixed hex value: "0x1F" gives 31. Malformed text throws
        /// FormatException, and callers range-check the parsed result.
        /// </summary>
        static int ParseValue(string text)
        {
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return int.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns the form fields into a request. Codes 1 to 4 are reads and ignore the values box.
        /// Writes parse the values box and check its count against the function. Every validation
        /// failure throws FormatException, which the callers turn into a status message.
        /// </summary>
        ModbusRequest BuildRequest()
        {
            FunctionChoice choice = SelectedFunction;
            int slave = (int)slaveValue.Value, address = (int)addressValue.Value, quantity = (int)quantityValue.Value;
            if (choice.Code <= 4) return ModbusRtu.Read(slave, choice.Code, address, quantity);
            string[] tokens = Tokens(valuesText.Text);
            if (tokens.Length == 0) throw new FormatException(T("请输入写入值。", "Enter write values."));
            if (choice.Code == 5 || choice.Code == 15)
            {
                bool[] coils = new bool[tokens.Length];
                // Each coil token must parse to exactly 0 or 1. With Count 3, "1,0,1" gives on,
                // off, on.
                for (int i = 0; i < tokens.Length; i++) { int value = ParseValue(tokens[i]); if (value != 0 && value != 1) throw new FormatException(T("线圈值只能是 0 或 1。", "Coil values must be 0 or 1.")); coils[i] = value == 1; }
                // A single-coil write needs exactly one value and ignores Count.
                if (choice.Code == 5) { if (coils.Length != 1) throw new FormatException(T("单线圈写入只能有一个值。", "Single-coil write needs one value.")); return ModbusRtu.WriteSingleCoil(slave, address, coils[0]); }
                // For a multiple-coil write, the number of values must equal Count.
                if (coils.Length != quantity) throw new FormatException(T("线圈值数量必须等于“数量”。", "Coil value count must match Count."));
                return ModbusRtu.WriteMultipleCoils(slave, address, coils);
            }
            ushort[] values = new ushort[tokens.Length];
            // Register values must fall in 0..65535, in decimal or hex; "0xFFFF" gives 65535 and
            // "-1" is rejected.
            for (int i = 0; i < tokens.Length; i++) { int value = ParseValue(tokens[i]); if (value < 0 || value > 65535) throw new FormatException(T("寄存器值必须是 0..65535。", "Register values must be 0..65535.")); values[i] = (ushort)value; }
            // A single-register write needs exactly one value; for a multiple-register write the
            // number of values must equal Count.
            if (choice.Code == 6) { if (values.Length != 1) throw new FormatException(T("单寄存器写入只能有一个值。", "Single-register write needs one value.")); return ModbusRtu.WriteSingleRegister(slave, address, values[0]); }
            if (values.Length != quantity) throw new FormatException(T("寄存器值数量必须等于“数量”。", "Register value count must match Count."));
            return ModbusRtu.WriteMultipleRegisters(slave, address, values);
        }

        /// <summary>
        /// Runs one request from the button. Serial transports require an open port. Writes need
        /// the checkbox and an explicit confirmation. Build and start errors are shown as invalid
        /// parameters.
        /// </summary>
        void ExecuteClicked(object sender, EventArgs e)
        {
            if (protocolList.SelectedIndex != 2 && !session.IsOpen) { SetStatus(T("请先打开串口。", "Open a serial port first."), false); return; }
            try
            {
                ModbusRequest request = BuildRequest();
                if (request.IsWrite)
                {
                    // Checked again here even though the button is already disabled without it.
                    if (!allowWriteCheck.Checked) { SetStatus(T("写操作未启用。", "Writes are locked."), false); return; }
                    // Any poll is stopped before a write is confirmed, so reads do not keep
                    // running alongside it.
                    StopPolling();
                    string values = request.CoilValues != null
                        ? string.Join(",", Array.ConvertAll(request.CoilValues, x => x ? "1" : "0"))
                        : string.Join(",", Array.ConvertAll(request.RegisterValues, x => x.ToString(CultureInfo.InvariantCulture)));
                    // Lists every field of the request. The function is shown in hex, so code 16
                    // appears as 10.
                    string warning = T("即将向设备写入，请逐项核对：", "About to write to a device. Check every field:") + "\n\n" +
                        T("传输：", "Transport: ") + protocolList.SelectedItem + "\n" +
                        T("从站 ID：", "Unit ID: ") + request.Slave + "\n" +
                        T("功能码：", "Function: ") + request.Function.ToString("X2") + "\n" +
                        T("起始地址（0-based）：", "Start address (0-based): ") + request.Address + "\n" +
                        T("数量：", "Count: ") + request.Quantity + "\n" +
                        T("值：", "Values: ") + values + "\n\n" +
                        T("确认发送吗？", "Send this write request?");
                    // The second button, No, is the default, so pressing Enter does not send the
                    // write.
                    if (MessageBox.Show(this, warning, T("确认 Modbus 写入", "Confirm Modbus write"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                }
                ExecuteRequest(request);
            }
            catch (Exception ex) { SetStatus(T("参数错误：", "Invalid parameters: ") + ex.Message, false); }
        }

        /// <summary>
        /// Runs one request on the thread pool. The busy flag allows only one request at a time; a
        /// second call while one is running returns without doing anything.
        /// </summary>
        void ExecuteRequest(ModbusRequest request)
        {
            // Atomically changes busy from 0 to 1. If the flag was already 1, the request is
            // dropped silently.
            if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) return;
            // All control values are read here on the UI thread, because the worker thread must
            // not touch controls.
            int timeout = (int)timeoutValue.Value;
            int transport = protocolList.SelectedIndex;
            string host = tcpHostText.Text.Trim(); int port = (int)tcpPortValue.Value;
            executeButton.Enabled = false;
            SetStatus(T("等待从站 ", "Waiting for unit ") + request.Slave + T(" 响应…", " response..."), true);
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Transport index 0 is RTU and 1 is ASCII over the serial session; anything
                    // else is Modbus TCP to the host and port read above.
                    ModbusResult result = transport == 0 ? session.Transact(request, timeout) : transport == 1 ? session.TransactAscii(request, timeout) : tcpModbusClient.Transact(host, port, request, timeout);
                    // The result is shown through Ui, so the grid and counters change only on the
                    // UI thread.
                    Ui(delegate { succeeded++; ShowResult(result); SetStatus(T("Modbus 响应正确", "Modbus response valid"), true); });
                }
                catch (Exception ex)
                {
                    // A failure is logged with a timestamp and ERR, besides being shown in the
                    // status bar.
                    Ui(delegate { failed++; SetStatus(T("Modbus 失败：", "Modbus failed: ") + ex.Message, false); AppendLine(modbusLog, DateTime.Now.ToString("HH:mm:ss.fff") + "  ERR  " + ex.Message); });
                }
                finally
                {
                    // Reset before the UI callback runs, so the next poll tick can start as soon
                    // as the worker finishes. Callbacks posted earlier run first, so the result is
                    // displayed before the buttons are re-enabled.
                    Interlocked.Exchange(ref busy, 0);
                    Ui(delegate { FunctionChanged(null, EventArgs.Empty); UpdateCounters(); });
                }
            });
        }

        /// <summary>
        /// Replaces the grid with the response: one row per bit or per register starting at the
        /// response address, or a single row with the written count for write responses.
        /// </summary>
        void ShowResult(ModbusResult result)
        {
            results.Rows.Clear();
            if (result.Bits != null)
            {
                for (int i = 0; i < result.Bits.Length; i++)
                    results.Rows.Add(result.Address + i, Reference(result.Function, result.Address + i), result.Bits[i] ? "ON (1)" : "OFF (0)", "", "");
            }
            else if (result.Registers != null)
            {
                for (int i = 0; i < result.Registers.Length; i++)
                {
                    ushort raw = result.Registers[i];
                    // A register is shown as unsigned, as signed 16-bit and as hex. For example,
                    // 0xFFFE shows as 65534, -2 and 0xFFFE.
                    results.Rows.Add(result.Address + i, Reference(result.Function, result.Address + i), raw, (short)raw, "0x" + raw.ToString("X4"));
                }
            }
            else results.Rows.Add(result.Address, Reference(result.Function, result.Address), T("已写入 ", "Wrote ") + result.WrittenQuantity + T(" 项", " items"), "", "");
        }

        /// <summary>
        /// Builds the traditional reference: the prefix digit followed by the one-based address,
        /// padded to at least four digits. Function 3 at address 0 gives 40001, function 1 at
        /// address 0 gives 00001, and address 12345 under function 3 gives 412346.
        /// </summary>
        static string Reference(byte function, int address)
        {
            int prefix = ReferencePrefix(function);
            return prefix.ToString(CultureInfo.InvariantCulture) + (address + 1).ToString("D4", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Function 4 maps to prefix 3, function 2 to 1, and functions 1, 5 and 15 to 0. Every
        /// other code, including 3, 6 and 16, maps to 4.
        /// </summary>
        static int ReferencePrefix(byte function)
        {
            switch (function) { case 4: return 3; case 2: return 1; }
            switch (function) { case 1: case 5: case 15: return 0; }
            return 4;
        }

        /// <summary>
        /// Starts or stops polling. Starting is refused for write functions and for a closed serial
        /// port. The interval is read only when polling starts, so later changes take effect after
        /// a restart.
        /// </summary>
        void TogglePolling(object sender, EventArgs e)
        {
            if (pollTimer.Enabled) { StopPolling(); return; }
            if ((protocolList.SelectedIndex != 2 && !session.IsOpen) || SelectedFunction == null || SelectedFunction.Code > 4) return;
            pollTimer.Interval = (int)intervalValue.Value;
            pollTimer.Start();
            pollButton.Text = T("停止轮询", "Stop poll");
            pollButton.BackColor = Red;
            // The first request is sent immediately instead of waiting one full interval.
            PollTick(null, EventArgs.Empty);
        }

        /// <summary>
        /// Runs on the UI thread for every timer tick. Polling stops if the serial port has closed,
        /// and a failed request build stops polling too.
        /// </summary>
        void PollTick(object sender, EventArgs e)
        {
            if (protocolList.SelectedIndex != 2 && !session.IsOpen) { StopPolling(); return; }
            // An atomic read of busy. A tick that arrives while a request is in flight is skipped,
            // not queued, so a slow device simply gets fewer polls.
            if (Interlocked.CompareExchange(ref busy, 0, 0) != 0) return;
            try { ExecuteRequest(BuildRequest()); }
            catch (Exception ex) { StopPolling(); SetStatus(T("轮询参数错误：", "Invalid poll parameters: ") + ex.Message, false); }
        }

        /// <summary>
        /// The timer is stopped first. The button is reset only if it already exists, because this
        /// runs from handlers that may fire before the Modbus tab is complete.
        /// </summary>
        void StopPolling()
        {
            pollTimer.Stop();
            if (pollButton != null) { pollButton.Text = T("开始轮询", "Start poll"); pollButton.BackColor = Color.FromArgb(51, 65, 85); }
        }

        /// <summary>
        /// good selects a green or red status, and the counters refresh with every message.
        /// </summary>
        void SetStatus(string text, bool good)
        {
            statusText.Text = text;
            statusText.ForeColor = good ? Green : Red;
            UpdateCounters();
        }

        void UpdateCounters()
        {
            // Serial totals come from the session. The TCP totals add up Modbus TCP client, Modbus
            // TCP server and raw TCP traffic in the same two fields.
            counterText.Text = "SER TX " + session.SentBytes + " B  ·  RX " + session.ReceivedBytes + " B  ·  TCP TX " + Interlocked.Read(ref tcpSentBytes) + " B  ·  RX " + Interlocked.Read(ref tcpReceivedBytes) + " B  ·  OK " + succeeded + "  ·  ERR " + failed;
        }

        /// <summary>
        /// Polling stops first. Setting closing makes Ui ignore any callback posted from now on.
        /// Each dispose sits in its own try so one failure does not skip the rest.
        /// </summary>
        void OnClosing(object sender, FormClosingEventArgs e)
        {
            StopPolling();
            closing = true;
            try { session.Dispose(); } catch { }
            try { tcpModbusServer.Dispose(); } catch { }
            try { rawTcp.Dispose(); } catch { }
        }

        /// <summary>
        /// Builds the server settings, the 32-row map grid for editing the shared data store, and
        /// the server log.
        /// </summary>
        void BuildServerTab(TabPage page)
        {
            Panel container = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            page.Controls.Add(container);
            Panel panel = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Color.White, Padding = new Padding(7) };
            container.Controls.Add(panel);

            FlowLayoutPanel row = Flow(35);
            row.WrapContents = false;
            row.Controls.Add(Label(T("传输方式", "Transport"), 72));
            serverTransportList = Combo(154);
            serverTransportList.Items.AddRange(new object[] { "Modbus RTU", "Modbus ASCII", "Modbus TCP/IP" });
            serverTransportList.SelectedIndex = 0;
            serverTransportList.SelectedIndexChanged += delegate { UpdateServerControls(); UpdateTransportChrome(); };
            row.Controls.Add(serverTransportList);
            row.Controls.Add(Label(T("单元 ID", "Unit ID"), 59));
            serverUnitValue = Number(55, 1, 247, 1); row.Controls.Add(serverUnitValue);
            row.Controls.Add(Label(T("绑定 IP", "Bind IP"), 62));
            serverBindText = new TextBox { Text = "127.0.0.1", Width = 128, Height = 27, Margin = new Padding(0, 3, 10, 2) };
            row.Controls.Add(serverBindText);
            row.Controls.Add(Label(T("端口", "Port"), 40));
            // The default bind address is the loopback address and the default port is 1502; both
            // are used only by the TCP transport.
            serverPortValue = Number(74, 1, 65535, 1502); row.Controls.Add(serverPortValue);
            serverStartButton = Button(T("启动服务器", "Start server"), 112, Green);
            serverStartButton.Click += ToggleServer;

            FlowLayoutPanel row2 = Flow(35);
            row2.WrapContents = false;
            row2.Controls.Add(serverStartButton);
            row2.Controls.Add(Label(T("映射起始地址", "Map start"), 94));
            // The highest start is 65504, so the 32-row window ends at 65504 + 31 = 65535, the
            // last valid address.
            bankStartValue = Number(78, 0, 65504, 0); row2.Controls.Add(bankStartValue);
            bankRefreshButton = Button(T("刷新映射", "Refresh map"), 103, Color.FromArgb(51, 65, 85));
            bankRefreshButton.Click += delegate { ReloadBank(); }; row2.Controls.Add(bankRefreshButton);
            bankApplyButton = Button(T("应用表格值", "Apply values"), 115, Green);
            bankApplyButton.Click += ApplyBank; row2.Controls.Add(bankApplyButton);
            Label note = Label(T("测试寄存器独立于 PLC", "Independent test registers"), 175); note.ForeColor = SoftInk; row2.Controls.Add(note);

            panel.Controls.Add(row2);
            panel.Controls.Add(row);
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 170, Panel1MinSize = 100, Panel2MinSize = 50 };
            container.Controls.Add(split); split.BringToFront();
            bankGrid = new DataGridView { Dock = DockStyle.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            bankGrid.Columns.Add("address", T("0-based 地址", "0-based address"));
            bankGrid.Columns.Add("coil", T("0x 线圈 0/1", "0x coils 0/1"));
            bankGrid.Columns.Add("discrete", T("1x 离散输入 0/1", "1x discrete inputs"));
            bankGrid.Columns.Add("holding", T("4x 保持寄存器", "4x holding reg."));
            bankGrid.Columns.Add("input", T("3x 输入寄存器", "3x input reg."));
            // Row n of the grid is address start + n in all four tables at once.
            bankGrid.Columns[0].HeaderCell.ToolTipText = T("报文地址从 0 开始；本行地址 0 对应四类数据的首项。", "PDU addresses start at 0; row 0 is the first item in each data table.");
            bankGrid.Columns[1].HeaderCell.ToolTipText = T("0x 线圈：00001 对应 0-based 地址 0。", "0x coils: reference 00001 corresponds to zero-based address 0.");
            bankGrid.Columns[2].HeaderCell.ToolTipText = T("1x 离散输入：10001 对应 0-based 地址 0。", "1x discrete inputs (0/1): reference 10001 corresponds to zero-based address 0.");
            bankGrid.Columns[3].HeaderCell.ToolTipText = T("4x 保持寄存器：40001 对应 0-based 地址 0。", "4x holding registers: reference 40001 corresponds to zero-based address 0.");
            bankGrid.Columns[4].HeaderCell.ToolTipText = T("3x 输入寄存器：30001 对应 0-based 地址 0。", "3x input registers: reference 30001 corresponds to zero-based address 0.");
            // Only the address column is fixed. The four value columns can be edited and are
            // validated by ApplyBank.
            bankGrid.Columns[0].ReadOnly = true;
            split.Panel1.Controls.Add(bankGrid);
            serverLog = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.White, Font = new Font("Consolas", 9f), WordWrap = true, ScrollBars = RichTextBoxScrollBars.Vertical, DetectUrls = false };
            split.Panel2.Controls.Add(serverLog);
            ReloadBank();
            UpdateServerControls();
        }

        /// <summary>
        /// Keeps the server controls consistent with whether either server runs. It also
        /// re-evaluates raw sending and the Modbus client, since a serial server blocks both.
        /// </summary>
        void UpdateServerControls()
        {
            if (serverTransportList == null || serverStartButton == null) return;
            bool tcp = serverTransportList.SelectedIndex == 2;
            bool running = session.ServerRunning || tcpModbusServer.IsRunning;
            // Bind address and port apply only to TCP and cannot change while a server runs.
            // Transport and unit ID are locked while either server runs.
            serverBindText.Enabled = serverPortValue.Enabled = tcp && !running;
            serverTransportList.Enabled = serverUnitValue.Enabled = !running;
            serverStartButton.Text = running ? T("停止服务器", "Stop server") : T("启动服务器", "Start server");
            serverStartButton.BackColor = running ? Red : Green;
            // Start is possible for TCP at any time, but for serial only with an open port. Stop
            // is always possible.
            serverStartButton.Enabled = running || tcp || session.IsOpen;
            if (sendButton != null) sendButton.Enabled = session.IsOpen && !session.ServerRunning;
            if (protocolList != null) FunctionChanged(null, EventArgs.Empty);
        }

        /// <summary>
        /// Stops whichever server is running, or starts the selected one with the shared data
        /// store. Failures are shown as status, and the controls are refreshed in every case.
        /// </summary>
        void ToggleServer(object sender, EventArgs e)
        {
            if (session.ServerRunning || tcpModbusServer.IsRunning)
            {
                // Both servers are told to stop without checking which one is running.
                try { session.StopServer(); tcpModbusServer.Stop(); SetStatus(T("Modbus 服务器已停止", "Modbus server stopped"), true); }
                catch (Exception ex) { SetStatus(T("停止服务器失败：", "Stop server failed: ") + ex.Message, false); }
                UpdateServerControls();
                return;
            }
            try
            {
                int transport = serverTransportList.SelectedIndex;
                // The unit box is limited to 1..247, so the cast to byte keeps the value.
                byte unit = (byte)serverUnitValue.Value;
                if (transport == 2)
                {
                    if (serverBindText.Text.Trim() == "0.0.0.0" && MessageBox.Show(this, T("0.0.0.0 会向所有网络接口开放测试寄存器，是否继续？", "0.0.0.0 exposes test registers on all network interfaces. Continue?"), T("开放网络监听", "Network exposure"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    tcpModbusServer.Start(serverBindText.Text.Trim(), (int)serverPortValue.Value, unit, serverBank);
                }
                else
                {
                    // A serial server needs the port to be open already. Transport index 1 starts
                    // it in ASCII mode and index 0 in RTU mode.
                    if (!session.IsOpen) throw new InvalidOperationException(T("请先打开串口。", "Open a serial port first."));
                    session.StartServer(transport == 1, unit, serverBank);
                }
                // Polling stops because a running serial server makes FunctionChanged disable
                // Modbus client requests.
                StopPolling();
                SetStatus(T("Modbus 服务器已启动，单元 ID ", "Modbus server started, unit ID ") + unit, true);
                AppendLine(serverLog, DateTime.Now.ToString("HH:mm:ss") + "  " + serverTransportList.SelectedItem + "  START");
            }
            catch (Exception ex) { SetStatus(T("启动服务器失败：", "Start server failed: ") + ex.Message, false); }
            UpdateServerControls();
        }

        /// <summary>
        /// Fills 32 rows from the current map start. For example, start 100 shows addresses 100 to
        /// 131. The bool passed to GetBit and GetRegister picks the table (false for coils and
        /// holding registers, true for discrete inputs and input registers), matching ApplyBank.
        /// </summary>
        void ReloadBank()
        {
            if (bankGrid == null) return;
            bankGrid.Rows.Clear();
            int start = (int)bankStartValue.Value;
            for (int i = 0; i < 32; i++)
            {
                int address = start + i;
                bankGrid.Rows.Add(address, serverBank.GetBit(address, false) ? "1" : "0", serverBank.GetBit(address, true) ? "1" : "0", serverBank.GetRegister(address, false), serverBank.GetRegister(address, true));
            }
        }

        /// <summary>
        /// Copies the grid back into the data store in two passes. Every row is parsed into arrays
        /// first, so one invalid cell stops the whole apply before the store changes.
        /// </summary>
        void ApplyBank(object sender, EventArgs e)
        {
            try
            {
                // Commits a cell that is still being edited, so its new text is included.
                bankGrid.EndEdit();
                int count = bankGrid.Rows.Count;
                bool[] coils = new bool[count];
                bool[] discrete = new bool[count];
                ushort[] holding = new ushort[count];
                ushort[] input = new ushort[count];
                for (int row = 0; row < count; row++)
                {
                    DataGridViewRow gridRow = bankGrid.Rows[row];
                    string coilText = Convert.ToString(gridRow.Cells[1].Value), discreteText = Convert.ToString(gridRow.Cells[2].Value);
                    // Bit cells must be exactly "0" or "1". The row in the error message is
                    // one-based, so the third row is reported as row 3.
                    if ((coilText != "0" && coilText != "1") || (discreteText != "0" && discreteText != "1")) throw new FormatException(T("线圈/离散输入只能填 0 或 1，行 ", "Bits must be 0 or 1, row ") + (row + 1));
                    coils[row] = coilText == "1"; discrete[row] = discreteText == "1";
                    // ushort.Parse accepts only plain decimal 0..65535; empty cells, negative
                    // values, hex and larger numbers throw.
                    holding[row] = ushort.Parse(Convert.ToString(gridRow.Cells[3].Value), CultureInfo.InvariantCulture);
                    input[row] = ushort.Parse(Convert.ToString(gridRow.Cells[4].Value), CultureInfo.InvariantCulture);
                }
                // The start is read when the values are applied. If Map start was changed without
                // refreshing, the rows are written to the new range.
                int start = (int)bankStartValue.Value;
                for (int offset = 0; offset < count; offset++)
                {
                    int address = start + offset;
                    serverBank.SetBit(address, coils[offset], false);
                    serverBank.SetBit(address, discrete[offset], true);
                    serverBank.SetRegister(address, holding[offset], false);
                    serverBank.SetRegister(address, input[offset], true);
                }
                SetStatus(T("测试寄存器已更新", "Test registers updated"), true);
            }
            catch (Exception ex) { SetStatus(T("映射表值无效：", "Invalid map value: ") + ex.Message, false); }
        }


        /// <summary>
        /// Builds the raw TCP tab. Role index 0 connects as a client and index 1 listens. The host
        /// box is the target address for the client and the bind address for the server.
        /// </summary>
        void BuildTcpTab(TabPage page)
        {
            Panel container = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            page.Controls.Add(container);
            FlowLayoutPanel row1 = Flow(37);
            row1.BackColor = Color.White;
            row1.WrapContents = false;
            container.Controls.Add(row1);
            row1.Controls.Add(Label(T("工作模式", "Mode"), 70));
            tcpRoleList = Combo(131); tcpRoleList.Items.AddRange(new object[] { T("客户端", "Client"), T("服务器端", "Server") }); tcpRoleList.SelectedIndex = 0;
            tcpRoleList.SelectedIndexChanged += delegate { UpdateRawTcpControls(); }; row1.Controls.Add(tcpRoleList);
            row1.Controls.Add(Label(T("目标/绑定 IP", "Host / bind IP"), 99));
            rawTcpHostText = new TextBox { Width = 180, Height = 27, Text = "127.0.0.1", Margin = new Padding(0, 3, 10, 2) }; row1.Controls.Add(rawTcpHostText);
            row1.Controls.Add(Label(T("端口", "Port"), 40));
            rawTcpPortValue = Number(75, 1, 65535, 9000); row1.Controls.Add(rawTcpPortValue);
            rawTcpStartButton = Button(T("连接", "Connect"), 96, Green); rawTcpStartButton.Click += ToggleRawTcp; row1.Controls.Add(rawTcpStartButton);

            Panel sendPanel = new Panel { Dock = DockStyle.Bottom, Height = 105, BackColor = Color.White, Padding = new Padding(7) };
            container.Controls.Add(sendPanel);
            Label sendLabel = Label(T("发送内容", "Send data"), 90); sendLabel.Dock = DockStyle.Top; sendPanel.Controls.Add(sendLabel);
            FlowLayoutPanel sendRow = Flow(32); sendRow.Dock = DockStyle.Bottom; sendRow.WrapContents = false; sendPanel.Controls.Add(sendRow);
            rawTcpHexCheck = new CheckBox { Text = T("HEX 发送", "Send HEX"), Width = 112, Height = 28 }; sendRow.Controls.Add(rawTcpHexCheck);
            // Text is encoded with the encoding chosen on the serial tab, through
            // SelectedEncoding.
            Label note = Label(T("文本使用串口收发页选定的编码", "Text uses Serial tab encoding"), 300); note.ForeColor = SoftInk; sendRow.Controls.Add(note);
            rawTcpSendButton = Button(T("发送", "Send"), 95, Green); rawTcpSendButton.Click += SendRawTcp; sendRow.Controls.Add(rawTcpSendButton);
            rawTcpSendText = new TextBox { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 10f) };
            sendPanel.Controls.Add(rawTcpSendText); rawTcpSendText.BringToFront();

            rawTcpLog = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.White, Font = new Font("Consolas", 9.5f), WordWrap = true, ScrollBars = RichTextBoxScrollBars.Vertical, DetectUrls = false };
            container.Controls.Add(rawTcpLog); rawTcpLog.BringToFront();
            UpdateRawTcpControls();
        }

        /// <summary>
        /// The button caption follows the role while stopped. Send is enabled only while rawTcp
        /// reports a connected peer, so RawTcpState calls this on every state change.
        /// </summary>
        void UpdateRawTcpControls()
        {
            if (tcpRoleList == null || rawTcpStartButton == null) return;
            bool running = rawTcp.IsRunning;
            tcpRoleList.Enabled = rawTcpHostText.Enabled = rawTcpPortValue.Enabled = !running;
            rawTcpStartButton.Text = running ? T("停止", "Stop") : (tcpRoleList.SelectedIndex == 1 ? T("监听", "Listen") : T("连接", "Connect"));
            rawTcpStartButton.BackColor = running ? Red : Green;
            rawTcpSendButton.Enabled = rawTcp.HasPeer;
        }

        /// <summary>
        /// Stops the session if it is running; otherwise starts a listener or a client from the
        /// current fields. The controls are refreshed whether or not the start succeeds.
        /// </summary>
        void ToggleRawTcp(object sender, EventArgs e)
        {
            if (rawTcp.IsRunning) { rawTcp.Stop(); UpdateRawTcpControls(); return; }
            try
            {
                string host = rawTcpHostText.Text.Trim(); int port = (int)rawTcpPortValue.Value;
                if (tcpRoleList.SelectedIndex == 1)
                {
                    if (host == "0.0.0.0" && MessageBox.Show(this, T("将在所有网络接口开放 TCP 监听，是否继续？", "Listen on all network interfaces?"), T("开放网络监听", "Network exposure"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    rawTcp.StartServer(host, port);
                }
                else rawTcp.StartClient(host, port, (int)timeoutValue.Value);
            }
            catch (Exception ex) { SetStatus(T("TCP 启动失败：", "TCP start failed: ") + ex.Message, false); }
            UpdateRawTcpControls();
        }

        /// <summary>
        /// Unlike the serial send, this encodes and sends on the UI thread and reports the result
        /// directly.
        /// </summary>
        void SendRawTcp(object sender, EventArgs e)
        {
            try
            {
                byte[] bytes = rawTcpHexCheck.Checked ? ModbusRtu.ParseHex(rawTcpSendText.Text) : SelectedEncoding().GetBytes(rawTcpSendText.Text);
                rawTcp.Send(bytes);
                SetStatus(T("TCP 已发送 ", "TCP sent ") + bytes.Length + T(" 字节", " bytes"), true);
            }
            catch (Exception ex) { SetStatus(T("TCP 发送失败：", "TCP send failed: ") + ex.Message, false); }
        }

        /// <summary>
        /// Handles traffic from both the Modbus TCP client and the TCP server. The byte totals are
        /// updated on the event thread before Ui, so they are counted even if the UI callback is
        /// dropped.
        /// </summary>
        void NetworkTraffic(object sender, SerialTrafficEventArgs e)
        {
            if (e.Transmit) Interlocked.Add(ref tcpSentBytes, e.Bytes.Length); else Interlocked.Add(ref tcpReceivedBytes, e.Bytes.Length);
            Ui(delegate
            {
                // Lines carry only hex, with no decoded text, unlike the raw tabs.
                string line = e.Time.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + (e.Transmit ? " TCP TX  " : " TCP RX  ") + ModbusRtu.Hex(e.Bytes);
                AppendLine(modbusLog, line);
                // All Modbus TCP traffic goes to the client log. The server log gets only traffic
                // whose sender is the TCP server instance.
                if (ReferenceEquals(sender, tcpModbusServer)) AppendLine(serverLog, line);
                history.AppendLine(line);
                if (history.Length > 3000000) history.Remove(0, 500000);
                UpdateCounters();
            });
        }

        /// <summary>
        /// Same counting and history rules as NetworkTraffic, but lines go to the raw TCP log and
        /// include decoded text when the serial tab's Show decoded text option is checked.
        /// </summary>
        void RawTcpTraffic(object sender, SerialTrafficEventArgs e)
        {
            if (e.Transmit) Interlocked.Add(ref tcpSentBytes, e.Bytes.Length); else Interlocked.Add(ref tcpReceivedBytes, e.Bytes.Length);
            Ui(delegate
            {
                string line = e.Time.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + (e.Transmit ? " TCP TX  " : " TCP RX  ") + ModbusRtu.Hex(e.Bytes);
                if (showTextCheck.Checked) line += "    | " + EscapeDecodedText(SelectedEncoding().GetString(e.Bytes));
                AppendLine(rawTcpLog, line);
                history.AppendLine(line);
                if (history.Length > 3000000) history.Remove(0, 500000);
                UpdateCounters();
            });
        }

        /// <summary>
        /// Logs each state text with a timestamp, shows it as a green status and refreshes the TCP
        /// buttons, all on the UI thread.
        /// </summary>
        void RawTcpState(object sender, string value)
        {
            Ui(delegate { AppendLine(rawTcpLog, DateTime.Now.ToString("HH:mm:ss") + "  " + value); SetStatus("TCP: " + value, true); UpdateRawTcpControls(); });
        }

        /// <summary>
        /// Combo item that pairs a function code with its caption. The combo shows ToString, so the
        /// caption is displayed while Code is used for logic.
        /// </summary>
        sealed class FunctionChoice
        {
            public readonly int Code;
            public readonly string Text;

            public FunctionChoice(int code, string text)
            {
                Code = code;
                Text = text;
            }

            public override string ToString()
            {
                return Text;
            }
        }
    }
}
