/*
 * Builds Modbus RTU request frames, checks and decodes the replies to them, and converts between
 * bytes and hex text, all without serial I/O. Each builder checks the slave and address ranges,
 * collects slave, function and big-endian fields in a list, and passes them to WithCrc, which
 * appends the CRC low byte first. The returned ModbusRequest keeps the frame together with the
 * slave, function, address and quantity that ExpectedLength and Parse later compare a response
 * against. A reader calls ExpectedLength on the first received bytes to learn how many bytes to
 * wait for, then hands the complete frame to Parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SelnoTec
{
    /// <summary>Modbus RTU PDU and CRC helper, independent from serial I/O.</summary>
    public static class ModbusRtu
    {
        /// <summary>
        /// Computes the Modbus CRC-16 over the first count bytes: seed 0xFFFF, reflected polynomial
        /// 0xA001, least significant bit first.
        /// </summary>
        public static ushort Crc(byte[] bytes,int count)
        {
            // count may equal bytes.Length but not exceed it, so callers can checksum a prefix
            // that leaves out the two trailing CRC bytes.
            if(bytes==null||count<0||count>bytes.Length)throw new ArgumentOutOfRangeException("count");
            ushort crc=0xFFFF;
            for(int i=0;i<count;i++)
            {
                crc^=bytes[i];
                // Each byte is shifted out over eight rounds; when the bit leaving on the right is
                // 1, the register is XORed with the reflected polynomial.
                for(int j=0;j<8;j++)crc=(ushort)((crc&1)!=0?(crc>>1)^0xA001:crc>>1);
            }
            return crc;
        }

        public static byte[] WithCrc(byte[] payload)
        {
            if(payload==null)throw new ArgumentNullException("payload");
            byte[] frame=new byte[payload.Length+2];
            Buffer.BlockCopy(payload,0,frame,0,payload.Length);
            ushort crc=Crc(payload,payload.Length);
            // RTU sends the CRC low byte first, the reverse of the big-endian data fields, so a
            // CRC of 0x1234 ends the frame with 0x34, 0x12.
            frame[frame.Length-2]=(byte)crc;
            frame[frame.Length-1]=(byte)(crc>>8);
            return frame;
        }

        static void CheckAddress(int slave,int address)
        {
            if(slave<1||slave>247)throw new ArgumentOutOfRangeException("slave","Slave ID must be 1..247; broadcast is disabled.");
            if(address<0||address>65535)throw new ArgumentOutOfRangeException("address");
        }

        static void CheckSpan(int address,int quantity,int max)
        {
            // The long sum keeps the end check exact: address 65500 with quantity 40 gives 65540,
            // which runs past the last address 65535 and is rejected.
            if(quantity<1||quantity>max||(long)address+quantity>65536L)throw new ArgumentOutOfRangeException("quantity","Quantity or address range is outside Modbus limits.");
        }

        static void PutWord(List<byte> data,int value)
        {
            // Writes the high byte first, as Modbus fields are big-endian; only the low 16 bits of
            // value are kept.
            data.Add((byte)(value>>8));data.Add((byte)value);
        }

        static ushort Word(byte hi,byte lo) { return (ushort)((hi<<8)|lo); }

        public static ModbusRequest Read(int slave,int function,int address,int quantity)
        {
            CheckAddress(slave,address);
            if(function<1||function>4)throw new ArgumentOutOfRangeException("function");
            // Functions 1 and 2 read bits and allow up to 2000; functions 3 and 4 read 16-bit
            // registers and allow up to 125.
            CheckSpan(address,quantity,function<=2?2000:125);
            List<byte> data=new List<byte>();data.Add((byte)slave);data.Add((byte)function);
            PutWord(data,address);PutWord(data,quantity);
            return new ModbusRequest{Slave=(byte)slave,Function=(byte)function,Address=(ushort)address,Quantity=(ushort)quantity,
                Frame=WithCrc(data.ToArray())};
        }

        public static ModbusRequest WriteSingleCoil(int slave,int address,bool value)
        {
            CheckAddress(slave,address);
            // The coil state goes in the value field as 0xFF00 for on and 0x0000 for off.
            List<byte> data=new List<byte>();data.Add((byte)slave);data.Add(5);PutWord(data,address);PutWord(data,value?0xFF00:0);
            return new ModbusRequest{Slave=(byte)slave,Function=5,Address=(ushort)address,Quantity=1,CoilValues=new bool[]{value},Frame=WithCrc(data.ToArray())};
        }

        public static ModbusRequest WriteSingleRegister(int slave,int address,ushort value)
        {
            CheckAddress(slave,address);
            List<byte> data=new List<byte>();data.Add((byte)slave);data.Add(6);PutWord(data,address);PutWord(data,value);
            return new ModbusRequest{Slave=(byte)slave,Function=6,Address=(ushort)address,Quantity=1,RegisterValues=new ushort[]{value},Frame=WithCrc(data.ToArray())};
        }

        public static ModbusRequest WriteMultipleCoils(int slave,int address,bool[] values)
        {
            CheckAddress(slave,address);if(values==null)throw new ArgumentNullException("values");CheckSpan(address,values.Length,1968);
            // Coils are packed eight per byte, rounding up, so 10 coils need 2 bytes.
            int bytes=(values.Length+7)/8;
            List<byte> data=new List<byte>();data.Add((byte)slave);data.Add(15);PutWord(data,address);PutWord(data,values.Length);data.Add((byte)bytes);
            for(int i=0;i<bytes;i++)data.Add(0);
            // Packed bytes start at index 7, after slave, function, address, quantity and byte
            // count; coil i sets bit i%8 of byte i/8, so coil 9 is bit 1 of data[8].
            for(int i=0;i<values.Length;i++)if(values[i])data[7+i/8]=(byte)(data[7+i/8]|(1<<(i%8)));
            return new ModbusRequest{Slave=(byte)slave,Function=15,Address=(ushort)address,Quantity=(ushort)values.Length,
                CoilValues=(bool[])values.Clone(),Frame=WithCrc(data.ToArray())};
        }

        public static ModbusRequest WriteMultipleRegisters(int slave,int address,ushort[] values)
        {
            CheckAddress(slave,address);if(values==null)throw new ArgumentNullException("values");CheckSpan(address,values.Length,123);
            // Two bytes per register; the 123 limit keeps the count at most 246, so it fits the
            // single count byte.
            List<byte> data=new List<byte>();data.Add((byte)slave);data.Add(16);PutWord(data,address);PutWord(data,values.Length);data.Add((byte)(values.Length*2));
            for(int i=0;i<values.Length;i++)PutWord(data,values[i]);
            return new ModbusRequest{Slave=(byte)slave,Function=16,Address=(ushort)address,Quantity=(ushort)values.Length,
                RegisterValues=(ushort[])values.Clone(),Frame=WithCrc(data.ToArray())};
        }

        /// <summary>Returns the complete response length, or 0 if more bytes are needed.</summary>
        public static int ExpectedLength(ModbusRequest request,byte[] prefix,int count)
        {
            if(request==null||prefix==null||count<2)throw new ArgumentException("Response prefix is incomplete.");
            if(prefix[0]!=request.Slave)throw new ModbusProtocolException("Slave ID does not match request.");
            // An exception reply is slave, function with the high bit set, exception code and CRC,
            // so it is counted as 5 bytes whatever the request was.
            if(prefix[1]==(request.Function|0x80))return 5;
            if(prefix[1]!=request.Function)throw new ModbusProtocolException("Function code does not match request.");
            // Function codes 5 and above are answered with an 8-byte echo: slave, function,
            // address, value or quantity, and CRC.
            if(request.Function>=5)return 8;
            // Read replies carry their byte count in the third byte, so until it arrives the
            // caller is told to keep reading.
            if(count<3)return 0;
            int expected=request.Function<=2?(request.Quantity+7)/8:request.Quantity*2;
            if(prefix[2]!=expected)throw new ModbusProtocolException("Response byte count does not match request.");
            // Slave, function, count byte and CRC add 5; reading 10 registers expects a count of
            // 20 and a 25-byte frame.
            return 5+prefix[2];
        }

        public static ModbusResult Parse(ModbusRequest request,byte[] frame)
        {
            if(request==null||frame==null||frame.Length<5)throw new ModbusProtocolException("Response is too short.");
            // The CRC is checked over all but the last two bytes before any other field is
            // trusted.
            ushort crc=Crc(frame,frame.Length-2);
            if(frame[frame.Length-2]!=(byte)crc||frame[frame.Length-1]!=(byte)(crc>>8))throw new ModbusProtocolException("CRC mismatch.");
            // Passing the full length reuses the slave, function and byte-count checks; a frame
            // with extra or missing bytes fails the comparison below.
            int expectedLength=ExpectedLength(request,frame,frame.Length);
            if(expectedLength!=frame.Length)throw new ModbusProtocolException("Response length mismatch.");
            if(frame[1]==(request.Function|0x80))throw new ModbusProtocolException("Device exception 0x"+frame[2].ToString("X2",CultureInfo.InvariantCulture)+": "+ExceptionText(frame[2]));
            // WrittenQuantity is copied from the request for every function, reads included.
            ModbusResult result=new ModbusResult{Slave=request.Slave,Function=request.Function,Address=request.Address,WrittenQuantity=request.Quantity};
            if(request.Function<=2){
                result.Bits=new bool[request.Quantity];
                // Bits are unpacked least significant first from the data after the count byte,
                // the same layout used when packing coils.
                for(int i=0;i<request.Quantity;i++)result.Bits[i]=(frame[3+(i/8)]&(1<<(i%8)))!=0;
            } else if(request.Function<=4){
                result.Registers=new ushort[request.Quantity];
                for(int i=0;i<request.Quantity;i++)result.Registers[i]=Word(frame[3+2*i],frame[4+2*i]);
            } else {
                // Bytes 2 to 5 hold the address and the value or quantity, and the echo must match
                // the request frame there byte for byte.
                for(int i=2;i<6;i++)if(frame[i]!=request.Frame[i])throw new ModbusProtocolException("Write echo does not match request.");
            }
            return result;
        }

        public static string ExceptionText(byte code)
        {
            switch(code){case 1:return "Illegal function";case 2:return "Illegal data address";case 3:return "Illegal data value";
                case 4:return "Slave device failure";case 5:return "Acknowledge";case 6:return "Slave device busy";
                case 8:return "Memory parity error";case 10:return "Gateway path unavailable";case 11:return "Gateway target did not respond";
                default:return "Unknown exception";}
        }

        public static string Hex(byte[] bytes)
        {
            // Produces uppercase pairs separated by spaces, such as 01 03 00 0A; null gives an
            // empty string.
            return bytes==null?"":BitConverter.ToString(bytes).Replace('-', ' ');
        }

        public static byte[] ParseHex(string text)
        {
            if(text==null)throw new ArgumentNullException("text");
            // Whitespace, commas, dashes and colons are dropped, so the common separated hex
            // layouts all parse.
            string cleaned="";foreach(char c in text)if(!char.IsWhiteSpace(c)&&c!=','&&c!='-'&&c!=':')cleaned+=c;
            if(cleaned.Length==0||(cleaned.Length&1)!=0)throw new FormatException("HEX must contain pairs of digits.");
            byte[] bytes=new byte[cleaned.Length/2];
            // Each pair becomes one byte; a non-hex character makes byte.Parse throw
            // FormatException.
            for(int i=0;i<bytes.Length;i++)bytes[i]=byte.Parse(cleaned.Substring(i*2,2),NumberStyles.HexNumber,CultureInfo.InvariantCulture);
            return bytes;
        }
    }
}
