/*
 * Runs a Modbus TCP server that answers requests for a single unit id from a ModbusDataStore.
 * Start opens the listener and queues AcceptLoop on the thread pool. AcceptLoop hands each
 * accepted connection to its own HandlePeer work item. HandlePeer reads MBAP-framed requests,
 * forwards the unit byte and PDU to the data store, and writes back the reply. Stop clears the
 * running flag and closes the listener and every peer under the shared gate, which makes the
 * blocked accept and read calls fail and end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace SelnoTec;

public sealed class ModbusTcpServerTransport : IDisposable
{
    private readonly object gate = new object();
    private readonly List<TcpClient> peers = new List<TcpClient>();
    private TcpListener listener;
    private volatile bool running;
    private byte unit;
    private ModbusDataStore data;
    public event EventHandler<SerialTrafficEventArgs> Traffic;
    public event EventHandler<Exception> Error;
    public bool IsRunning => running;

    public void Start(string bindAddress, int port, byte unitId, ModbusDataStore bank)
    {
        if (running) throw new InvalidOperationException("Modbus TCP server already active.");
        // Unit ids outside 1–247 are rejected.
        if (unitId < 1 || unitId > 247) throw new ArgumentOutOfRangeException("unitId");
        if (bank == null) throw new ArgumentNullException("bank");
        TcpListener next = new TcpListener(TcpWire.BindAddress(bindAddress), port);
        // The pending-connection backlog is 8.
        next.Start(8);
        unit = unitId;
        data = bank;
        listener = next;
        // The running flag is set only after every field is assigned, so the accept loop never
        // sees a half-configured server.
        running = true;
        ThreadPool.QueueUserWorkItem(delegate { AcceptLoop(); });
    }

    private void AcceptLoop()
    {
        while (running)
            try
            {
                TcpClient peer = listener.AcceptTcpClient();
                peer.NoDelay = true;
                lock (gate)
                {
                    // Stop may have run while AcceptTcpClient was blocked. Checking again under
                    // the gate keeps a late peer out of the list that Stop has already cleared.
                    if (!running)
                    {
                        peer.Close();
                        break;
                    }
                    peers.Add(peer);
                }
                ThreadPool.QueueUserWorkItem(delegate { HandlePeer(peer); });
            }
            catch (SocketException) { if (!running) break; }
            catch (ObjectDisposedException) { break; }
            catch (Exception ex) { Report(ex); }
    }

    private void HandlePeer(TcpClient peer)
    {
        try
        {
            NetworkStream stream = peer.GetStream();
            // A peer that sends nothing for 30 seconds gets an IOException and is closed in the
            // finally block.
            stream.ReadTimeout = 30000;
            stream.WriteTimeout = 3000;
            while (running)
            {
                byte[] header = TcpWire.ReadExact(stream, 7);
                // The MBAP length counts the unit byte plus the PDU. For example, bytes 0x00 0x06
                // give length 6, so 5 more bytes are read and the full frame is 12 bytes.
                int length = (header[4] << 8) | header[5];
                // The protocol id must be zero. A length of 2 is the unit byte plus a function
                // code, and 254 is the unit byte plus the largest Modbus PDU.
                if (header[2] != 0 || header[3] != 0 || length < 2 || length > 254) throw new ModbusProtocolException("Invalid Modbus TCP MBAP header.");
                byte[] rest = TcpWire.ReadExact(stream, length - 1);
                byte[] requestFrame = new byte[7 + rest.Length];
                Buffer.BlockCopy(header, 0, requestFrame, 0, 7);
                Buffer.BlockCopy(rest, 0, requestFrame, 7, rest.Length);
                Emit(false, requestFrame);
                // Frames addressed to another unit are still raised as traffic but get no reply.
                if (header[6] != unit) continue;
                byte[] adu = new byte[length];
                Buffer.BlockCopy(requestFrame, 6, adu, 0, length);
                // The unit byte and PDU, starting at offset 6, are turned into an RTU-style frame
                // for the data store. A null reply sends nothing back.
                byte[] reply = data.ReplyRtu(ModbusRtu.WithCrc(adu), unit);
                if (reply == null) continue;
                byte[] response = ModbusWire.TcpReply(requestFrame, reply);
                stream.Write(response, 0, response.Length);
                Emit(true, response);
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        catch (Exception ex) { if (running) Report(ex); }
        finally
        {
            // Removal happens under the gate because Stop may be iterating the list at the same
            // time.
            lock (gate) peers.Remove(peer);
            peer.Close();
        }
    }

    public void Stop()
    {
        // Clearing the flag first makes the exceptions from the closed sockets end the loops
        // quietly instead of being reported.
        running = false;
        lock (gate)
        {
            if (listener != null) { listener.Stop(); listener = null; }
            foreach (TcpClient peer in peers) peer.Close();
            peers.Clear();
        }
    }

    private void Emit(bool tx, byte[] bytes) { EventHandler<SerialTrafficEventArgs> handler = Traffic; if (handler != null) handler(this, new SerialTrafficEventArgs(tx, bytes)); }
    private void Report(Exception ex) { EventHandler<Exception> handler = Error; if (handler != null) handler(this, ex); }
    public void Dispose() { Stop(); }
}
