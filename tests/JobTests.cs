/*
 * Runs end-to-end jobs through MainForm's own controls: serial open and send, Modbus client reads
 * and confirmed writes over RTU, ASCII and TCP, polling, the serial and TCP Modbus servers, the
 * register map, the raw TCP client and server, and saving the log. Each test builds a FormDriver,
 * sets controls by field name, clicks buttons and then checks the status bar, a log or a grid. The
 * other party runs on the test side: a raw SerialPort or SerialSession on the peer end, a
 * TcpListener, a TcpClient or a Modbus TCP server. Each TCP test uses its own port, 15020 to
 * 15024.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace SelnoTec.Tests
{
    /// <summary>
    /// One test a job of ../shared/JOBS.md, driven through MainForm's own controls. The serial jobs
    /// run over the stand-in pair /dev/ttyUSB90 - /dev/ttyUSB91 (stubs/serial-pair.sh).
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The form always opens FormEnd and the test side uses PeerEnd, so bytes written on one
        /// come out of the other.
        /// </summary>
        const string FormEnd = "/dev/ttyUSB90", PeerEnd = "/dev/ttyUSB91";

        /// <summary>
        /// Opens the peer end at 9600 8E1 and answers as Modbus unit 1 from bank; ascii selects
        /// ASCII framing instead of RTU.
        /// </summary>
        internal static SerialSession Device(bool ascii, ModbusDataStore bank)
        {
            SerialSession device = new SerialSession();
            device.Open(new PortOptions { Name = PeerEnd, BaudRate = 9600, DataBits = 8, Parity = Parity.Even, StopBits = StopBits.One });
            device.StartServer(ascii, 1, bank);
            return device;
        }

        internal static SerialPort Peer()
        {
            // Raw port with SerialPort's default framing; the 3 s timeout makes a missing reply
            // fail the read instead of hanging.
            SerialPort peer = new SerialPort(PeerEnd, 9600) { ReadTimeout = 3000 };
            peer.Open();
            return peer;
        }

        internal static byte[] Read(Stream stream, int count)
        {
            // Same 3 s limit as the serial peer, so ReadExact fails instead of waiting forever
            // when fewer than count bytes arrive.
            stream.ReadTimeout = 3000;
            return TcpWire.ReadExact(stream, count);
        }

        [Fact]
        public void Start_ShowsFourTabs_AndKeepsTheWelcomeChoice()
        {
            using FormDriver ui = new FormDriver(welcome: true);
            Assert.Equal(new[] { "串口", "TCP/IP", "Modbus 客户端", "Modbus 服务器" }, ui.On(() => ui.Get<TabControl>("tabs").TabPages.Cast<TabPage>().Select(p => p.Text).ToArray()));
            Assert.True(FormDriver.WaitFor(() => ui.Dialog() is WelcomeDialog));
            // The welcome dialog holds exactly one checkbox; Single fails if that changes.
            ui.Do(() => FormDriver.Find<CheckBox>(ui.Dialog()).Single().Checked = true);
            ui.Answer("开始使用");
            // Ticking the box and answering stores the suppressed choice, which ShouldShow then
            // reports.
            Assert.True(FormDriver.WaitFor(() => !WelcomeSettings.ShouldShow()));

            // A second form built after that choice must not open any dialog within 1.5 s.
            MainForm next = ui.On(() => { MainForm form = new MainForm(); form.Show(); return form; });
            Assert.False(FormDriver.WaitFor(() => ui.Dialog() != null, 1500));
            ui.Do(() => next.Close());

            // Posted because the about button opens the welcome dialog modally; its box shows
            // ticked, matching the saved choice.
            ui.Post(() => ui.Get<Button>("aboutButton").PerformClick());
            Assert.True(FormDriver.WaitFor(() => ui.Dialog() is WelcomeDialog));
            Assert.True(ui.On(() => FormDriver.Find<CheckBox>(ui.Dialog()).Single().Checked));
            ui.Answer("开始使用");
        }

        [Fact]
        public void SerialPort_OpensWithItsSettings_AndCloses()
        {
            using FormDriver ui = new FormDriver();
            ui.Click("serialTab", "refreshButton");
            // Refresh must list the form's end of the pair.
            Assert.Contains(FormEnd, ui.On(() => ui.Get<ComboBox>("portList").Items.Cast<string>().ToArray()));
            ui.Set("rtsCheck", true);
            ui.OpenPort(FormEnd, "Even");
            // The status shows port, baud rate and then data bits, parity letter and stop bits:
            // 8E1 is 8 data bits, even parity, one stop bit.
            Assert.Equal("已连接 /dev/ttyUSB90  9600 / 8E1", ui.Status);
            Assert.Equal("关闭串口", ui.Text("openButton"));
            // The same button toggles: a second click closes the port and its text switches back.
            ui.Click("serialTab", "openButton");
            Assert.Equal("串口已关闭", ui.Status);
            Assert.Equal("打开串口", ui.Text("openButton"));
        }

        [Fact]
        public void SerialSend_HexAndGbkText_ReachTheOtherEnd()
        {
            using SerialPort peer = Peer();
            using FormDriver ui = new FormDriver();
            ui.OpenPort(FormEnd, "None");
            // In hex mode "01 02 03" goes out as three raw bytes.
            ui.Set("hexSendCheck", true);
            ui.Set("sendText", "01 02 03");
            ui.Click("serialTab", "sendButton");
            Assert.Equal(new byte[] { 1, 2, 3 }, Read(peer.BaseStream, 3));
            ui.WaitStatus("已发送 3 字节");

            // The next send waits until the send button is enabled again.
            Assert.True(FormDriver.WaitFor(() => ui.On(() => ui.Get<Button>("sendButton").Enabled)));
            ui.Set("hexSendCheck", false);
            // Encoding index 1 turns 中 into the two GBK bytes D6 D0.
            ui.Set("encodingList", 1);
            ui.Set("sendText", "中");
            ui.Click("serialTab", "sendButton");
            Assert.Equal(new byte[] { 0xD6, 0xD0 }, Read(peer.BaseStream, 2));
            // The log line shows direction, the hex bytes and, after the bar, the decoded text.
            Assert.True(FormDriver.WaitFor(() => ui.Text("rawLog").Contains("TX  D6 D0    | 中")));
            // The counter totals both sends: 3 + 2 = 5 bytes.
            Assert.Contains("SER TX 5 B", ui.On(() => ui.Get<ToolStripStatusLabel>("counterText").Text));
        }

        /// <summary>
        /// Transport 0 is RTU, whose read of 2 registers from unit 1 ends with CRC C4 0B; transport
        /// 1 is ASCII: the same six bytes as hex characters after a colon, then LRC FA (0x100 minus
        /// the byte sum 6), then CR LF.
        /// </summary>
        [Theory]
        [InlineData(0, "TX  01 03 00 00 00 02 C4 0B")]
        [InlineData(1, "TX  3A 30 31 30 33 30 30 30 30 30 30 30 32 46 41 0D 0A")]
        public void ModbusSerialClient_ReadsAndConfirmedWrite(int transport, string sent)
        {
            ModbusDataStore bank = new ModbusDataStore();
            // Holding register 0 (false table) is 1234 and register 1 stays 0, giving the two rows
            // checked below.
            bank.SetRegister(0, 1234, false);
            using SerialSession device = Device(transport == 1, bank);
            using FormDriver ui = new FormDriver();
            ui.OpenPort(FormEnd, "Even");
            ui.Set("protocolList", transport);
            // Quantity 2 with the form's default function, unit and address produces the request
            // in sent.
            ui.Set("quantityValue", 2);
            ui.Click("modbusTab", "executeButton");
            ui.WaitStatus("Modbus 响应正确");
            Assert.Equal(new[] { "1234", "0" }, ui.Column("results", 2));
            Assert.Contains(sent, ui.Text("modbusLog"));

            // Function index 5 with two values writes registers 0 and 1, as the bank check at the
            // end shows.
            ui.Set("functionList", 5);
            ui.Set("valuesText", "7,8");
            // Writes stay disabled until allowWriteCheck is ticked.
            Assert.False(ui.On(() => ui.Get<Button>("executeButton").Enabled));
            ui.Set("allowWriteCheck", true);
            // Posted because execute opens a modal confirmation, answered with Yes.
            ui.Post(() => ui.Get<Button>("executeButton").PerformClick());
            ui.Answer("Yes");
            // succeeded has counted the read and then the write, so 2 means the confirmed write
            // went through.
            Assert.True(FormDriver.WaitFor(() => ui.On(() => ui.Get<int>("succeeded")) == 2), ui.Status);
            Assert.Equal(new ushort[] { 7, 8 }, new[] { bank.GetRegister(0, false), bank.GetRegister(1, false) });
        }

        [Fact]
        public void ModbusClient_ReportsTimeoutAndDeviceException()
        {
            using SerialPort peer = Peer();
            using FormDriver ui = new FormDriver();
            ui.OpenPort(FormEnd, "Even");
            ui.Set("slaveValue", 2);
            ui.Click("modbusTab", "executeButton");
            // Nothing answers, so the form's default request (function 3, address 0, 10 registers)
            // arrives as 8 bytes and then times out.
            Assert.Equal(ModbusRtu.Read(2, 3, 0, 10).Frame, Read(peer.BaseStream, 8));
            ui.WaitStatus("Modbus 失败：Modbus response timeout or incomplete frame.");

            ui.Set("slaveValue", 1);
            ui.Click("modbusTab", "executeButton");
            Assert.Equal(ModbusRtu.Read(1, 3, 0, 10).Frame, Read(peer.BaseStream, 8));
            // Exception reply: 0x83 is function 3 with the high bit set, and code 2 is illegal
            // data address.
            byte[] reply = ModbusRtu.WithCrc(new byte[] { 1, 0x83, 2 });
            peer.Write(reply, 0, reply.Length);
            ui.WaitStatus("Modbus 失败：Device exception 0x02: Illegal data address");
        }

        [Fact]
        public void ModbusTcpClient_ReadsCoils()
        {
            ModbusDataStore bank = new ModbusDataStore();
            // Coil 3 is set (false selects the coil table), so the fourth of four coils reads ON.
            bank.SetBit(3, true, false);
            using ModbusTcpServerTransport server = new ModbusTcpServerTransport();
            server.Start("127.0.0.1", 15020, 1, bank);
            using FormDriver ui = new FormDriver();
            // Protocol index 2 is Modbus TCP, aimed at the server on 15020.
            ui.Set("protocolList", 2);
            ui.Set("tcpPortValue", 15020);
            ui.Set("timeoutValue", 5000);
            ui.Set("functionList", 2);
            ui.Set("quantityValue", 4);
            ui.Click("modbusTab", "executeButton");
            ui.WaitStatus("Modbus 响应正确", 10000);
            Assert.Equal(new[] { "OFF (0)", "OFF (0)", "OFF (0)", "ON (1)" }, ui.Column("results", 2));
            // The address column shows offset 3 as 00004, one above the zero-based address.
            Assert.Equal("00004", ui.Column("results", 1)[3]);
        }

        [Fact]
        public void Polling_RepeatsReads_AndStopsOnWriteTabAndTransport()
        {
            using ModbusTcpServerTransport server = new ModbusTcpServerTransport();
            server.Start("127.0.0.1", 15024, 1, new ModbusDataStore());
            using FormDriver ui = new FormDriver();
            ui.Set("protocolList", 2);
            ui.Set("tcpPortValue", 15024);
            ui.Set("timeoutValue", 5000);
            // 200 ms between polls, so three successes fit well inside the 10 s wait.
            ui.Set("intervalValue", 200);
            // Fetched once here; its Enabled is later read on the UI thread.
            Timer timer = ui.Get<Timer>("pollTimer");
            ui.Click("modbusTab", "pollButton");
            Assert.True(FormDriver.WaitFor(() => ui.On(() => ui.Get<int>("succeeded")) >= 3, 10000));
            Assert.Equal("停止轮询", ui.Text("pollButton"));

            // Choosing a write function stops the timer.
            ui.Set("functionList", 4);
            Assert.False(ui.On(() => timer.Enabled));
            ui.Set("functionList", 0);
            ui.Click("modbusTab", "pollButton");
            // Leaving the Modbus tab stops polling too.
            ui.Tab("serialTab");
            Assert.False(ui.On(() => timer.Enabled));
            ui.Click("modbusTab", "pollButton");
            // Changing the transport stops polling and puts the button text back.
            ui.Set("protocolList", 0);
            Assert.False(ui.On(() => timer.Enabled));
            Assert.Equal("开始轮询", ui.Text("pollButton"));
        }

        [Fact]
        public void SerialServer_AnswersFromTheMap()
        {
            using FormDriver ui = new FormDriver();
            // true selects the table that function 4 reads, as the client request below shows.
            ui.Get<ModbusDataStore>("serverBank").SetRegister(5, 4321, true);
            ui.OpenPort(FormEnd, "Even");
            ui.Click("serverTab", "serverStartButton");
            Assert.Equal("Modbus 服务器已启动，单元 ID 1", ui.Status);
            using SerialSession client = new SerialSession();
            client.Open(new PortOptions { Name = PeerEnd, BaudRate = 9600, DataBits = 8, Parity = Parity.Even, StopBits = StopBits.One });
            // The test side sends from the peer end with the form's 8E1 settings and expects 4321
            // back.
            Assert.Equal(new ushort[] { 4321 }, client.Transact(ModbusRtu.Read(1, 4, 5, 1), 2000).Registers);
            Assert.True(FormDriver.WaitFor(() => ui.Text("serverLog").Contains("RX  01 04 00 05 00 01")));
            // A second click stops the server.
            ui.Click("serverTab", "serverStartButton");
            Assert.Equal("Modbus 服务器已停止", ui.Status);
        }

        [Fact]
        public void TcpServer_ServesWritesAndReads()
        {
            using FormDriver ui = new FormDriver();
            // Transport index 2 serves Modbus TCP on port 15021.
            ui.Set("serverTransportList", 2);
            ui.Set("serverPortValue", 15021);
            ui.Click("serverTab", "serverStartButton");
            Assert.Equal("Modbus 服务器已启动，单元 ID 1", ui.Status);
            ModbusTcpClientTransport client = new ModbusTcpClientTransport();
            // Writes 7 and 8 to holding registers 10 and 11, then reads them back through the
            // form's server.
            client.Transact("127.0.0.1", 15021, ModbusRtu.WriteMultipleRegisters(1, 10, new ushort[] { 7, 8 }), 10000);
            Assert.Equal(new ushort[] { 7, 8 }, client.Transact("127.0.0.1", 15021, ModbusRtu.Read(1, 3, 10, 2), 10000).Registers);
            Assert.True(FormDriver.WaitFor(() => ui.Text("serverLog").Contains("TCP RX")));
            ui.Click("serverTab", "serverStartButton");
            // IsRunning is read straight from the private field after the stop.
            Assert.False(ui.Get<ModbusTcpServerTransport>("tcpModbusServer").IsRunning);
        }

        [Fact]
        public void RegisterMap_AppliesAllFourTables_OrNothing()
        {
            using FormDriver ui = new FormDriver();
            ModbusDataStore bank = ui.Get<ModbusDataStore>("serverBank");
            ui.Set("bankStartValue", 100);
            ui.Click("serverTab", "bankRefreshButton");
            Assert.Equal("100", ui.Column("bankGrid", 0)[0]);
            // The map lists 32 rows, starting at address 100.
            Assert.Equal(32, ui.Column("bankGrid", 0).Length);
            // Cells 1 to 4 go to coil, discrete input, holding register and input register, as the
            // asserts below read back.
            ui.Do(() => { DataGridViewRow row = ui.Get<DataGridView>("bankGrid").Rows[0]; row.Cells[1].Value = "1"; row.Cells[2].Value = "1"; row.Cells[3].Value = "1234"; row.Cells[4].Value = "4321"; });
            ui.Click("serverTab", "bankApplyButton");
            Assert.Equal("测试寄存器已更新", ui.Status);
            Assert.True(bank.GetBit(100, false) && bank.GetBit(100, true));
            Assert.Equal(1234, bank.GetRegister(100, false));
            Assert.Equal(4321, bank.GetRegister(100, true));

            // Row 0 gets a valid 9 but row 1 gets coil value 2; the error names row 2 (one-based)
            // and register 100 keeps 1234, so nothing is applied.
            ui.Do(() => { DataGridViewRow row = ui.Get<DataGridView>("bankGrid").Rows[0]; row.Cells[3].Value = "9"; ui.Get<DataGridView>("bankGrid").Rows[1].Cells[1].Value = "2"; });
            ui.Click("serverTab", "bankApplyButton");
            Assert.StartsWith("映射表值无效：线圈/离散输入只能填 0 或 1，行 2", ui.Status);
            Assert.Equal(1234, bank.GetRegister(100, false));
        }

        [Fact]
        public void RawTcpClient_SendsAndReceives()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 15022);
            listener.Start();
            try
            {
                using FormDriver ui = new FormDriver();
                ui.Set("rawTcpPortValue", 15022);
                ui.Click("tcpTab", "rawTcpStartButton");
                // Pending turns true once the form's connect is queued on the listener.
                Assert.True(FormDriver.WaitFor(() => listener.Pending()));
                using TcpClient peer = listener.AcceptTcpClient();
                // The button text switches once the session is connected.
                Assert.True(FormDriver.WaitFor(() => ui.Text("rawTcpStartButton") == "停止"));
                ui.Set("rawTcpSendText", "hello");
                ui.Click("tcpTab", "rawTcpSendButton");
                Assert.Equal("hello", Encoding.ASCII.GetString(Read(peer.GetStream(), 5)));
                peer.GetStream().Write(new byte[] { 0x68, 0x69 }, 0, 2);
                // The peer's 68 69 is logged both as hex and as the text hi.
                Assert.True(FormDriver.WaitFor(() => ui.Text("rawTcpLog").Contains("TCP RX  68 69    | hi")));
                ui.Click("tcpTab", "rawTcpStartButton");
                Assert.Equal("连接", ui.Text("rawTcpStartButton"));
                // A stop straight after a connect: the new receive thread must end quietly.
                int failures = 0; UnhandledExceptionEventHandler count = (o, e) => failures++;
                AppDomain.CurrentDomain.UnhandledException += count;
                using RawTcpSession quick = new RawTcpSession();
                // Ten connect-then-stop rounds straight away; each queued connection is accepted
                // and closed.
                for (int i = 0; i < 10; i++) { quick.StartClient("127.0.0.1", 15022, 3000); quick.Stop(); listener.AcceptTcpClient().Close(); }
                // An exception on a receive thread would raise UnhandledException; none may come
                // within 0.5 s.
                Assert.False(FormDriver.WaitFor(() => failures > 0, 500));
                AppDomain.CurrentDomain.UnhandledException -= count;
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void RawTcpServer_ServesOnePeerAtATime()
        {
            using FormDriver ui = new FormDriver();
            // Role index 1 makes the form listen on 15023.
            ui.Set("tcpRoleList", 1);
            ui.Set("rawTcpPortValue", 15023);
            ui.Click("tcpTab", "rawTcpStartButton");
            using TcpClient peer = new TcpClient("127.0.0.1", 15023);
            // Send is enabled once the first peer is accepted.
            Assert.True(FormDriver.WaitFor(() => ui.On(() => ui.Get<Button>("rawTcpSendButton").Enabled)));
            using TcpClient second = new TcpClient("127.0.0.1", 15023);
            second.GetStream().ReadTimeout = 3000;
            // The second peer reads 0 bytes, meaning its connection was closed while the first is
            // being served.
            Assert.Equal(0, second.GetStream().Read(new byte[1], 0, 1));

            // Hex mode sends AA BB as two bytes.
            ui.Set("rawTcpHexCheck", true);
            ui.Set("rawTcpSendText", "AA BB");
            ui.Click("tcpTab", "rawTcpSendButton");
            Assert.Equal(new byte[] { 0xAA, 0xBB }, Read(peer.GetStream(), 2));
            peer.GetStream().Write(new byte[] { 0x6F, 0x6B }, 0, 2);
            Assert.True(FormDriver.WaitFor(() => ui.Text("rawTcpLog").Contains("TCP RX  6F 6B    | ok")));
            ui.Click("tcpTab", "rawTcpStartButton");
        }

        [Fact]
        public void SaveLog_WritesUtf8_AndClearEmptiesTheView()
        {
            // A fresh temporary path, deleted in the finally block below.
            string path = Path.Combine(Path.GetTempPath(), "ca-test-" + Guid.NewGuid().ToString("N") + ".log");
            using FormDriver ui = new FormDriver();
            // A log line with a non-ASCII character, so the file's encoding shows in its bytes.
            ui.Do(() => ui.Get<RichTextBox>("rawLog").AppendText("12:00:00.000  TX  D6 D0    | 中"));
            ui.Tab("serialTab");
            // Posted because save opens a modal file dialog.
            ui.Post(() => ui.Get<Button>("saveButton").PerformClick());
            Assert.True(FormDriver.WaitFor(() => ui.Dialog() != null));
            // The file name box is found by the default name it starts with and replaced with the
            // full path.
            ui.Do(() => FormDriver.Find<ComboBox>(ui.Dialog()).First(c => c.Text.StartsWith("NordeTor_Serial_")).Text = path);
            ui.Answer("Save");
            try
            {
                ui.WaitStatus("当前页记录已保存：" + path);
                // UTF8.GetBytes adds no BOM, so the file must hold exactly the text bytes.
                Assert.Equal(Encoding.UTF8.GetBytes("12:00:00.000  TX  D6 D0    | 中"), File.ReadAllBytes(path));
            }
            finally { File.Delete(path); }

            ui.Click("serialTab", "clearButton");
            Assert.Equal("", ui.Text("rawLog"));
            // With the log empty, save reports there is nothing to save instead of opening a
            // dialog, which would block this Invoke-based click.
            ui.Click("serialTab", "saveButton");
            Assert.Equal("当前页没有可保存的通讯记录。", ui.Status);
        }
    }
}
