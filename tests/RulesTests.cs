/*
 * Checks the Modbus framing helpers, the data store's replies, the form's write-value checks and
 * the welcome-setting parser. Frames are written as hex strings and turned into bytes by ParseHex,
 * and WithCrc appends the RTU checksum so replies can be built by hand. Each case checks either
 * the exact bytes produced or the exact exception type or message.
 */
using System;
using System.Linq;
using Xunit;

namespace SelnoTec.Tests
{
    /// <summary>The framing rules, limits and error paths the jobs rest on.</summary>
    public class RulesTests
    {
        static byte[] Hex(string text) { return ModbusRtu.ParseHex(text); }

        [Fact]
        public void Rtu_CrcOfAKnownFrame_GoesLowByteFirst()
        {
            // The CRC of 01 03 00 00 00 01 is 0x0A84, appended low byte first as 84 0A.
            Assert.Equal(0x0A84, ModbusRtu.Crc(Hex("01 03 00 00 00 01"), 6));
            Assert.Equal(Hex("01 03 00 00 00 01 84 0A"), ModbusRtu.Read(1, 3, 0, 1).Frame);
            // Ten coils with 0 and 9 set pack into byte count 02 and data 01 02: bit 0 of the
            // first byte and bit 1 of the second.
            Assert.Equal(Hex("01 0F 00 00 00 0A 02 01 02"), ModbusRtu.WriteMultipleCoils(1, 0, Enumerable.Range(0, 10).Select(i => i == 0 || i == 9).ToArray()).Frame.Take(9));
        }

        [Fact]
        public void Rtu_BuildersKeepModbusLimits()
        {
            // Units 0 and 248 are out of range, function 5 is not a read, and 126 registers exceed
            // the limit of 125.
            Assert.Throws<ArgumentOutOfRangeException>(() => ModbusRtu.Read(0, 3, 0, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => ModbusRtu.Read(248, 3, 0, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => ModbusRtu.Read(1, 5, 0, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => ModbusRtu.Read(1, 3, 0, 126));
            // Bit reads allow up to 2000.
            Assert.Equal(2000, ModbusRtu.Read(1, 1, 0, 2000).Quantity);
            Assert.Throws<ArgumentOutOfRangeException>(() => ModbusRtu.Read(1, 1, 0, 2001));
            // Address 65535 with one item fits; two items would run past 65535.
            Assert.Equal(65535, ModbusRtu.Read(1, 3, 65535, 1).Address);
            Assert.Throws<ArgumentOutOfRangeException>(() => ModbusRtu.Read(1, 3, 65535, 2));
            // Write limits: at most 1968 coils or 123 registers, and at least one.
            Assert.Throws<ArgumentOutOfRangeException>(() => ModbusRtu.WriteMultipleCoils(1, 0, new bool[1969]));
            Assert.Throws<ArgumentOutOfRangeException>(() => ModbusRtu.WriteMultipleRegisters(1, 0, new ushort[124]));
            Assert.Throws<ArgumentOutOfRangeException>(() => ModbusRtu.WriteMultipleRegisters(1, 0, new ushort[0]));
        }

        [Fact]
        public void Rtu_ExpectedLength_FollowsTheReplyKind()
        {
            ModbusRequest read = ModbusRtu.Read(1, 3, 0, 10);
            // Two bytes are not enough to know the length, so 0 asks for more.
            Assert.Equal(0, ModbusRtu.ExpectedLength(read, Hex("01 03"), 2));
            // Byte count 0x14 = 20 for 10 registers: 3 header + 20 data + 2 CRC = 25.
            Assert.Equal(25, ModbusRtu.ExpectedLength(read, Hex("01 03 14"), 3));
            // An exception reply is unit, function, code and CRC: 5 bytes.
            Assert.Equal(5, ModbusRtu.ExpectedLength(read, Hex("01 83"), 2));
            // A single-register write is echoed in 8 bytes.
            Assert.Equal(8, ModbusRtu.ExpectedLength(ModbusRtu.WriteSingleRegister(1, 0, 5), Hex("01 06"), 2));
            // 10 coils need 2 data bytes: 3 + 2 + 2 = 7.
            Assert.Equal(7, ModbusRtu.ExpectedLength(ModbusRtu.Read(1, 1, 0, 10), Hex("01 01 02"), 3));
            // Byte count 0x12 = 18 does not match the 20 expected; in the next two, 02 is the
            // wrong unit and 04 the wrong function.
            Assert.Throws<ModbusProtocolException>(() => ModbusRtu.ExpectedLength(read, Hex("01 03 12"), 3));
            Assert.Throws<ModbusProtocolException>(() => ModbusRtu.ExpectedLength(read, Hex("02 03"), 2));
            Assert.Throws<ModbusProtocolException>(() => ModbusRtu.ExpectedLength(read, Hex("01 04"), 2));
        }

        [Fact]
        public void Rtu_Parse_RejectsBadRepliesAndReportsDeviceExceptions()
        {
            ModbusRequest read = ModbusRtu.Read(1, 3, 0, 1);
            // 0x04D2 is 1234.
            Assert.Equal(new ushort[] { 0x04D2 }, ModbusRtu.Parse(read, ModbusRtu.WithCrc(Hex("01 03 02 04 D2"))).Registers);
            byte[] corrupt = ModbusRtu.WithCrc(Hex("01 03 02 04 D2"));
            // Flipping a data bit after the CRC was added makes the check fail.
            corrupt[4] ^= 1;
            Assert.Equal("CRC mismatch.", Assert.Throws<ModbusProtocolException>(() => ModbusRtu.Parse(read, corrupt)).Message);
            Assert.Equal("Device exception 0x02: Illegal data address", Assert.Throws<ModbusProtocolException>(() => ModbusRtu.Parse(read, ModbusRtu.WithCrc(Hex("01 83 02")))).Message);
            ModbusRequest write = ModbusRtu.WriteSingleRegister(1, 0, 5);
            // The echo carries 6 where 5 was written.
            Assert.Equal("Write echo does not match request.", Assert.Throws<ModbusProtocolException>(() => ModbusRtu.Parse(write, ModbusRtu.WithCrc(Hex("01 06 00 00 00 06")))).Message);
            // 0x09 is 1001 in binary, read LSB first as true, false, false, true.
            Assert.Equal(new[] { true, false, false, true }, ModbusRtu.Parse(ModbusRtu.Read(1, 1, 0, 4), ModbusRtu.WithCrc(Hex("01 01 01 09"))).Bits);
        }

        [Fact]
        public void Ascii_FramesWithLrc_AndRejectsBadFrames()
        {
            // LRC is the two's complement of the byte sum: 01 + 03 = 4, and 0x100 - 4 = 0xFC.
            Assert.Equal(0xFC, ModbusWire.Lrc(Hex("01 03"), 2));
            byte[] ascii = ModbusWire.ToAscii(ModbusRtu.Read(1, 3, 0, 1).Frame);
            // The frame's bytes sum to 5, so its LRC is FB.
            Assert.Equal(":010300000001FB\r\n", System.Text.Encoding.ASCII.GetString(ascii));
            Assert.Equal(ModbusRtu.Read(1, 3, 0, 1).Frame, ModbusWire.AsciiToRtu(ascii));
            // Rejected in turn: no colon, CR and LF swapped, a digit missing, a wrong LRC, and a
            // non-hex character.
            foreach (string bad in new[] { "010300000001FB\r\n", ":010300000001FB\n\r", ":010300000001F\r\n", ":010300000001FC\r\n", ":0103000000G1FB\r\n" })
                Assert.Throws<ModbusProtocolException>(() => ModbusWire.AsciiToRtu(System.Text.Encoding.ASCII.GetBytes(bad)));
        }

        [Fact]
        public void Tcp_ChecksTransactionProtocolLengthAndUnit()
        {
            byte[] request = ModbusWire.ToTcp(ModbusRtu.Read(1, 3, 0, 1).Frame, 0x1234);
            // Header: transaction 0x1234, protocol 0, length 6 for the unit byte plus 5 PDU bytes,
            // then the frame without its CRC.
            Assert.Equal(Hex("12 34 00 00 00 06 01 03 00 00 00 01"), request);
            byte[] reply = ModbusWire.TcpReply(request, ModbusRtu.WithCrc(Hex("01 03 02 04 D2")));
            // TcpToRtu drops the header and gives back the RTU frame with its CRC.
            Assert.Equal(ModbusRtu.WithCrc(Hex("01 03 02 04 D2")), ModbusWire.TcpToRtu(reply, 0x1234, 1));
            Assert.Equal("Transaction ID does not match.", Assert.Throws<ModbusProtocolException>(() => ModbusWire.TcpToRtu(reply, 0x1235, 1)).Message);
            Assert.Equal("Unit ID does not match.", Assert.Throws<ModbusProtocolException>(() => ModbusWire.TcpToRtu(reply, 0x1234, 2)).Message);
            // Sets the low byte of the protocol ID.
            byte[] protocol = (byte[])reply.Clone(); protocol[3] = 1;
            Assert.Equal("Protocol ID is not zero.", Assert.Throws<ModbusProtocolException>(() => ModbusWire.TcpToRtu(protocol, 0x1234, 1)).Message);
            // Dropping the last byte leaves the length field disagreeing with the bytes present.
            Assert.Equal("Invalid Modbus TCP length.", Assert.Throws<ModbusProtocolException>(() => ModbusWire.TcpToRtu(reply.Take(reply.Length - 1).ToArray(), 0x1234, 1)).Message);
        }

        [Fact]
        public void Store_RepliesWithExceptionsOrSilence()
        {
            ModbusDataStore bank = new ModbusDataStore();
            // Function 07 gets exception 01; reading 2 registers from FFFF gets 02; 0x7E = 126
            // registers gets 03; a single-coil value of 0x1234 gets 03.
            Assert.Equal(ModbusRtu.WithCrc(Hex("01 87 01")), bank.ReplyRtu(ModbusRtu.WithCrc(Hex("01 07 00 00 00 01")), 1));
            Assert.Equal(ModbusRtu.WithCrc(Hex("01 83 02")), bank.ReplyRtu(ModbusRtu.WithCrc(Hex("01 03 FF FF 00 02")), 1));
            Assert.Equal(ModbusRtu.WithCrc(Hex("01 83 03")), bank.ReplyRtu(ModbusRtu.WithCrc(Hex("01 03 00 00 00 7E")), 1));
            Assert.Equal(ModbusRtu.WithCrc(Hex("01 85 03")), bank.ReplyRtu(ModbusRtu.WithCrc(Hex("01 05 00 00 12 34")), 1));
            byte[] corrupt = ModbusRtu.Read(1, 3, 0, 1).Frame;
            corrupt[7] ^= 1;
            // A bad CRC or another unit gets no reply at all.
            Assert.Null(bank.ReplyRtu(corrupt, 1));
            Assert.Null(bank.ReplyRtu(ModbusRtu.Read(2, 3, 0, 1).Frame, 1));
        }

        [Fact]
        public void Store_PacksCoilsLsbFirst_AndWritesEachTable()
        {
            ModbusDataStore bank = new ModbusDataStore();
            bank.ReplyRtu(ModbusRtu.WriteMultipleCoils(1, 0, new[] { true, false, true, false, false, false, false, false, false, true }).Frame, 1);
            // Coils 0, 2 and 9 read back as 05 (bits 0 and 2) and 02 (coil 9 is bit 1 of the
            // second byte).
            Assert.Equal(ModbusRtu.WithCrc(Hex("01 01 02 05 02")), bank.ReplyRtu(ModbusRtu.Read(1, 1, 0, 10).Frame, 1));
            bank.ReplyRtu(ModbusRtu.WriteSingleCoil(1, 20, true).Frame, 1);
            bank.ReplyRtu(ModbusRtu.WriteSingleRegister(1, 3, 0xBEEF).Frame, 1);
            // SetBit with true writes the table that function 2 reads: bit 7 of 8 gives 0x80.
            bank.SetBit(7, true, true);
            // The single-coil write at 20 and the register write at 3 land in the false tables.
            Assert.True(bank.GetBit(20, false));
            Assert.Equal(0xBEEF, bank.GetRegister(3, false));
            Assert.Equal(ModbusRtu.WithCrc(Hex("01 02 01 80")), bank.ReplyRtu(ModbusRtu.Read(1, 2, 0, 8).Frame, 1));
        }

        [Theory]
        [InlineData(5, 3, "1,2", "参数错误：寄存器值数量必须等于“数量”。")]
        [InlineData(7, 2, "0,2", "参数错误：线圈值只能是 0 或 1。")]
        [InlineData(4, 1, "70000", "参数错误：寄存器值必须是 0..65535。")]
        [InlineData(4, 1, " ", "参数错误：请输入写入值。")]
        public void Form_RejectsBadWriteValuesInTheStatusBar(int function, int count, string values, string status)
        {
            using FormDriver ui = new FormDriver();
            // Each case fails value checking before any request, so the status shows the error and
            // no confirmation dialog opens.
            ui.Set("protocolList", 2);
            ui.Set("functionList", function);
            ui.Set("quantityValue", count);
            ui.Set("valuesText", values);
            ui.Set("allowWriteCheck", true);
            ui.Click("modbusTab", "executeButton");
            Assert.Equal(status, ui.Status);
            Assert.Null(ui.Dialog());
        }

        [Fact]
        public void Welcome_OnlyAWholeHideLineSuppresses()
        {
            // Leading space and lower case still count; value 0 does not, and neither does text
            // with a second line.
            Assert.True(WelcomeSettings.ParseSuppressed(" hidewelcome=1\r\n"));
            Assert.False(WelcomeSettings.ParseSuppressed("HideWelcome=0"));
            Assert.False(WelcomeSettings.ParseSuppressed("HideWelcome=1\nOther=2"));
        }
    }
}
