/*
 * Converts RTU frames to and from Modbus ASCII and Modbus TCP, answers RTU requests from an
 * in-memory register image, and carries out TCP client transactions. The conversions pivot on the
 * RTU frame: ASCII and TCP input loses its own check or header and is re-wrapped with a fresh CRC,
 * so ModbusRtu.Parse can decode it. ModbusDataStore guards four 65536-entry tables with one lock
 * that also spans each ReplyRtu call. ModbusTcpClientTransport opens a connection per request
 * through TcpWire, sends a TCP frame with an incrementing transaction ID, reads the header and
 * body, raises Traffic for both directions and parses the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SelnoTec
{
    public static class ModbusWire
    {
        static ushort Word(byte hi,byte lo){ return (ushort)((hi<<8)|lo); }

        public static byte Lrc(byte[] bytes,int count)
        {
            if(bytes==null||count<0||count>bytes.Length)throw new ArgumentOutOfRangeException("count");
            int sum=0;
            for(int i=0;i<count;i++)sum=(sum+bytes[i])&0xFF;
            // The LRC is the two's complement of the 8-bit sum, so adding it to the sum gives
            // zero; bytes 01 03 sum to 4 and give 0xFC.
            return (byte)(-sum);
        }

        public static byte[] ToAscii(byte[] rtuFrame)
        {
            if(rtuFrame==null||rtuFrame.Length<4)throw new ArgumentException("Invalid RTU frame.","rtuFrame");
            // The two CRC bytes are dropped because ASCII carries an LRC instead.
            byte[] pdu=new byte[rtuFrame.Length-2];
            Buffer.BlockCopy(rtuFrame,0,pdu,0,pdu.Length);
            byte lrc=Lrc(pdu,pdu.Length);
            // The frame is a colon, then payload and LRC as uppercase hex with no spaces, then CR
            // LF.
            string text=":"+ModbusRtu.Hex(pdu).Replace(" ","")+lrc.ToString("X2",CultureInfo.InvariantCulture)+"\r\n";
            return Encoding.ASCII.GetBytes(text);
        }

        public static byte[] AsciiToRtu(byte[] asciiFrame)
        {
            // Nine bytes is the minimum: a colon, six hex digits for slave, function and LRC, then
            // CR and LF.
            if(asciiFrame==null||asciiFrame.Length<9||asciiFrame[0]!=0x3A||asciiFrame[asciiFrame.Length-2]!=13||asciiFrame[asciiFrame.Length-1]!=10)
                throw new ModbusProtocolException("Invalid Modbus ASCII start or CRLF ending.");
            // Counts the characters between the leading colon and the trailing CRLF.
            int hexLength=asciiFrame.Length-3;
            if((hexLength&1)!=0)throw new ModbusProtocolException("Modbus ASCII has an odd HEX digit count.");
            byte[] data;
            try{data=ModbusRtu.ParseHex(Encoding.ASCII.GetString(asciiFrame,1,hexLength));}
            catch(Exception ex){throw new ModbusProtocolException("Invalid Modbus ASCII HEX: "+ex.Message);}
            // The last decoded byte is the LRC of the bytes before it, and at least slave,
            // function and LRC must be present.
            if(data.Length<3||Lrc(data,data.Length-1)!=data[data.Length-1])throw new ModbusProtocolException("Modbus ASCII LRC mismatch.");
            byte[] pdu=new byte[data.Length-1];
            Buffer.BlockCopy(data,0,pdu,0,pdu.Length);
            // The LRC is replaced with a CRC, so the result goes through the RTU parser unchanged.
            return ModbusRtu.WithCrc(pdu);
        }

        public static byte[] ToTcp(byte[] rtuFrame,ushort transactionId)
        {
            if(rtuFrame==null||rtuFrame.Length<4)throw new ArgumentException("Invalid RTU frame.","rtuFrame");
            int pduLength=rtuFrame.Length-2;
            // The TCP length field counts unit ID plus PDU; the 254 ceiling keeps the whole frame
            // within 260 bytes.
            if(pduLength>254)throw new ModbusProtocolException("Modbus TCP PDU is too large.");
            byte[] tcp=new byte[6+pduLength];
            // Bytes 2 and 3, the protocol ID, stay zero from array creation; the length is
            // big-endian and the slave byte is copied in as the unit ID.
            tcp[0]=(byte)(transactionId>>8);tcp[1]=(byte)transactionId;tcp[4]=(byte)(pduLength>>8);tcp[5]=(byte)pduLength;
            Buffer.BlockCopy(rtuFrame,0,tcp,6,pduLength);
            return tcp;
        }

        public static byte[] TcpToRtu(byte[] tcpFrame,ushort transactionId,byte unitId)
        {
            if(tcpFrame==null||tcpFrame.Length<9)throw new ModbusProtocolException("Modbus TCP ADU is too short.");
            if(Word(tcpFrame[0],tcpFrame[1])!=transactionId)throw new ModbusProtocolException("Transaction ID does not match.");
            if(tcpFrame[2]!=0||tcpFrame[3]!=0)throw new ModbusProtocolException("Protocol ID is not zero.");
            int length=Word(tcpFrame[4],tcpFrame[5]);
            // Length 3 is the shortest body accepted: unit ID, function and one byte; the length
            // must also match the bytes actually received.
            if(length<3||length>254||tcpFrame.Length!=length+6)throw new ModbusProtocolException("Invalid Modbus TCP length.");
            // The unit ID must equal the expected slave, just as the RTU slave byte is checked.
            if(tcpFrame[6]!=unitId)throw new ModbusProtocolException("Unit ID does not match.");
            byte[] pdu=new byte[length];
            Buffer.BlockCopy(tcpFrame,6,pdu,0,length);
            return ModbusRtu.WithCrc(pdu);
        }

        public static byte[] TcpReply(byte[] request,byte[] responseRtu)
        {
            if(request==null||request.Length<7)throw new ArgumentException("Invalid request.","request");
            // Reuses the request's transaction ID so the client can pair the reply; the request's
            // other header fields are not read.
            ushort id=(ushort)((request[0]<<8)|request[1]);
            return ToTcp(responseRtu,id);
        }
    }

    /// <summary>Thread-safe register/bit image.</summary>
    public sealed class ModbusDataStore
    {
        private readonly object gate=new object();
        /// <summary>
        /// Each table covers the full 16-bit address space, so any address that passes CheckAddress
        /// indexes it directly.
        /// </summary>
        private readonly bool[] coils=new bool[65536],inputs=new bool[65536];
        private readonly ushort[] holding=new ushort[65536],inputRegisters=new ushort[65536];

        public void SetRegister(int address,ushort value,bool isInput)
        {
            CheckAddress(address);
            // One lock guards all four tables, so readers and writers on different threads do not
            // interleave.
            lock(gate)
            {
                if(isInput)inputRegisters[address]=value;
                else holding[address]=value;
            }
        }

        public ushort GetRegister(int address,bool isInput)
        {
            CheckAddress(address);
            lock(gate)
            {
                return isInput?inputRegisters[address]:holding[address];
            }
        }

        public void SetBit(int address,bool value,bool isInput)
        {
            CheckAddress(address);
            lock(gate)
            {
                if(isInput)inputs[address]=value;
                else coils[address]=value;
            }
        }

        public bool GetBit(int address,bool isInput)
        {
            CheckAddress(address);
            lock(gate)
            {
                return isInput?inputs[address]:coils[address];
            }
        }

        static void CheckAddress(int address)
        {
            if(address<0||address>65535)throw new ArgumentOutOfRangeException("address");
        }

        static int Word(byte[] frame,int offset){ return (frame[offset]<<8)|frame[offset+1]; }
        static void PutWord(List<byte> bytes,int value)
        {
            bytes.Add((byte)(value>>8));bytes.Add((byte)value);
        }

        public byte[] ReplyRtu(byte[] request,byte expectedUnit)
        {
            // A null return means no reply at all: the frame is too short, its CRC is wrong, or it
            // is addressed to another unit.
            if(request==null||request.Length<4)return null;
            ushort crc=ModbusRtu.Crc(request,request.Length-2);
            if(request[request.Length-2]!=(byte)crc||request[request.Length-1]!=(byte)(crc>>8))return null;
            if(request[0]!=expectedUnit)return null;
            byte function=request[1];
            // A frame with a valid CRC but fewer than eight bytes gets exception code 3.
            if(request.Length<8)return Exception(expectedUnit,function,3);
            // For functions 5 and 6 the second word is the value to write, not a quantity.
            int address=Word(request,2),quantity=Word(request,4);
            List<byte> response=new List<byte>();response.Add(expectedUnit);response.Add(function);
            // Holding the lock for the whole request makes a multi-register read or write look
            // atomic to other callers.
            lock(gate)
            {
                // The limits are 2000 bits read, 125 registers read, 1968 coils written and 123
                // registers written, and they are applied only to functions 1 to 4, 15 and 16.
                int maxQuantity=function<=2?2000:function<=4?125:function==15?1968:123;
                if((function>=1&&function<=4)||function==15||function==16)
                {
                    if(quantity<1||quantity>maxQuantity)return Exception(expectedUnit,function,3);
                    // A range that overruns the address space is reported as code 2, while a bad
                    // quantity is code 3.
                    if((long)address+quantity>65536L)return Exception(expectedUnit,function,2);
                }
                switch(function)
                {
                    case 1:case 2:
                        if(request.Length!=8)return Exception(expectedUnit,function,3);
                        response.Add((byte)((quantity+7)/8));
                        for(int i=0;i<(quantity+7)/8;i++)response.Add(0);
                        // Bits are packed least significant first into the bytes after the count;
                        // reading 10 coils gives count 2, with coil 8 in bit 0 of the second data
                        // byte.
                        for(int i=0;i<quantity;i++)if((function==1?coils:inputs)[address+i])
                                response[3+(i/8)]=(byte)(response[3+(i/8)]|(1<<(i%8)));
                        break;
                    case 3:case 4:
                        if(request.Length!=8)return Exception(expectedUnit,function,3);
                        response.Add((byte)(quantity*2));
                        for(int i=0;i<quantity;i++)PutWord(response,(function==3?holding:inputRegisters)[address+i]);
                        break;
                    case 5:
                        // Only 0x0000 and 0xFF00 are accepted for a single coil; any other value
                        // gets code 3.
                        if(request.Length!=8||(quantity!=0&&quantity!=0xFF00))return Exception(expectedUnit,function,3);
                        coils[address]=quantity==0xFF00;
                        // Write replies echo the address and the value or quantity bytes from the
                        // request.
                        for(int i=2;i<6;i++)response.Add(request[i]);
                        break;
                    case 6:
                        if(request.Length!=8)return Exception(expectedUnit,function,3);
                        holding[address]=(ushort)quantity;
                        for(int i=2;i<6;i++)response.Add(request[i]);
                        break;
                    case 15:case 16:
                        if(request.Length<9)return Exception(expectedUnit,function,3);
                        // request[6] must equal the byte count that the quantity implies, and 9
                        // plus that count covers slave, function, address, quantity, count byte
                        // and CRC.
                        int declared=function==15?(quantity+7)/8:quantity*2;
                        if(request[6]!=declared||request.Length!=9+declared)return Exception(expectedUnit,function,3);
                        for(int i=0;i<quantity;i++)
                        {
                            if(function==15)coils[address+i]=(request[7+(i/8)]&(1<<(i%8)))!=0;
                            else holding[address+i]=(ushort)Word(request,7+i*2);
                        }
                        for(int i=2;i<6;i++)response.Add(request[i]);
                        break;
                    // Any other function code gets exception 1, illegal function.
                    default: return Exception(expectedUnit,function,1);
                }
            }
            return ModbusRtu.WithCrc(response.ToArray());
        }

        static byte[] Exception(byte unit,byte function,byte code)
        {
            // Exception replies set the high bit of the function code and carry a one-byte code.
            return ModbusRtu.WithCrc(new byte[]{unit,(byte)(function|0x80),code});
        }
    }

    public static class TcpWire
    {
        public static TcpClient Connect(string host,int port,int timeout)
        {
            if(string.IsNullOrWhiteSpace(host))throw new ArgumentException("Host is required.");
            if(port<1||port>65535)throw new ArgumentOutOfRangeException("port");
            TcpClient tcp=new TcpClient();
            try{
                // BeginConnect plus a wait on its handle gives the connect a timeout in
                // milliseconds.
                IAsyncResult wait=tcp.BeginConnect(host.Trim(),port,null,null);
                using(wait.AsyncWaitHandle)
                {
                    if(!wait.AsyncWaitHandle.WaitOne(timeout))throw new TimeoutException("TCP connect timeout.");
                    tcp.EndConnect(wait);
                }
                // NoDelay sends each small Modbus frame at once instead of holding it to combine
                // with later data.
                tcp.NoDelay=true;
                return tcp;
            }catch{tcp.Close();throw;}
        }

        public static byte[] ReadExact(System.IO.Stream stream,int count)
        {
            byte[] data=new byte[count];int offset=0;
            // Stream.Read may return fewer bytes than asked for, so reading loops until count is
            // reached; a return of zero means the peer closed.
            while(offset<count)
            {
                int n=stream.Read(data,offset,count-offset);
                if(n<=0)throw new System.IO.EndOfStreamException("TCP peer closed connection.");
                offset+=n;
            }
            return data;
        }

        public static System.Net.IPAddress BindAddress(string text)
        {
            System.Net.IPAddress address;
            // Only IPv4 literals are accepted; host names and IPv6 addresses raise
            // FormatException.
            if(!System.Net.IPAddress.TryParse(text,out address)||address.AddressFamily!=AddressFamily.InterNetwork)
                throw new FormatException("Bind address must be an IPv4 address, e.g. 127.0.0.1 or 0.0.0.0.");
            return address;
        }
    }

    public sealed class ModbusTcpClientTransport
    {
        /// <summary>
        /// Incremented atomically, so concurrent Transact calls get distinct IDs.
        /// </summary>
        int nextTransaction;
        public event EventHandler<SerialTrafficEventArgs> Traffic;

        public ModbusResult Transact(string host,int port,ModbusRequest request,int timeout)
        {
            if(request==null)throw new ArgumentNullException("request");
            if(timeout<100||timeout>30000)throw new ArgumentOutOfRangeException("timeout");
            // The cast wraps the counter into 16 bits, so a count of 65536 gives ID 0.
            ushort id=unchecked((ushort)Interlocked.Increment(ref nextTransaction));
            // Each transaction opens and disposes of its own connection.
            using(TcpClient tcp=TcpWire.Connect(host,port,timeout))
            {
                NetworkStream stream=tcp.GetStream();
                stream.ReadTimeout=stream.WriteTimeout=timeout;
                byte[] tx=ModbusWire.ToTcp(request.Frame,id);
                stream.Write(tx,0,tx.Length);Emit(true,tx);
                // Seven bytes hold the six-byte header plus the unit ID, which the length field
                // already counts, so length-1 bytes remain.
                byte[] mbap=TcpWire.ReadExact(stream,7);
                int length=(mbap[4]<<8)|mbap[5];
                if(length<3||length>254)throw new ModbusProtocolException("Invalid Modbus TCP length.");
                byte[] rest=TcpWire.ReadExact(stream,length-1);
                byte[] rx=new byte[mbap.Length+rest.Length];
                Buffer.BlockCopy(mbap,0,rx,0,mbap.Length);Buffer.BlockCopy(rest,0,rx,mbap.Length,rest.Length);
                Emit(false,rx);
                // TcpToRtu checks the header against the sent ID and the slave, then re-wraps the
                // PDU with a CRC so Parse checks it like an RTU reply.
                return ModbusRtu.Parse(request,ModbusWire.TcpToRtu(rx,id,request.Slave));
            }
        }

        void Emit(bool tx,byte[] data)
        {
            // Copying the delegate first means the null check and the call use the same handler
            // list even if subscribers change in between.
            EventHandler<SerialTrafficEventArgs> handler=Traffic;
            if(handler!=null)handler(this,new SerialTrafficEventArgs(tx,data));
        }
    }
}
