/*
 * Runs a raw byte session over TCP with at most one peer, either by connecting out or by listening
 * for one incoming connection. StartClient and StartServer both set the running flag and start a
 * background receive thread. In server mode, that thread starts only after AcceptLoop takes a
 * peer. ReceiveLoop raises each received chunk as traffic, Send writes under the gate, and Stop
 * closes the listener and the peer. The client field is shared by every thread and is read and
 * written only under the gate.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace SelnoTec;

public sealed class RawTcpSession : IDisposable
{
    private readonly object gate = new object();
    private TcpListener listener;
    private TcpClient client;
    private volatile bool running;
    private Thread acceptThread;
    private Thread receiveThread;
    public event EventHandler<SerialTrafficEventArgs> Traffic;
    public event EventHandler<string> StateChanged;
    public event EventHandler<Exception> Error;
    public bool IsRunning => running;
    /// <summary>
    /// Connected reflects the last socket operation, so a peer that has gone away may still read as
    /// connected until a read or write fails.
    /// </summary>
    public bool HasPeer { get { lock (gate) return client != null && client.Connected; } }

    public void StartClient(string host, int port, int timeout)
    {
        if (running) throw new InvalidOperationException("TCP session already active.");
        TcpClient next = TcpWire.Connect(host, port, timeout);
        lock (gate) { client = next; running = true; }
        Notify("Connected: " + next.Client.RemoteEndPoint);
        receiveThread = new Thread(ReceiveLoop) { IsBackground = true, Name = "ALVOFEN TCP receive" };
        receiveThread.Start();
    }

    public void StartServer(string bindAddress, int port)
    {
        if (running) throw new InvalidOperationException("TCP session already active.");
        TcpListener next = new TcpListener(TcpWire.BindAddress(bindAddress), port);
        // The pending-connection backlog is 2.
        next.Start(2);
        lock (gate) { listener = next; running = true; }
        Notify("Listening: " + next.LocalEndpoint);
        acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "ALVOFEN TCP accept" };
        acceptThread.Start();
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
                    if (!running)
                    {
                        peer.Close();
                        break;
                    }
                    // Only one peer is served at a time, and extra connections are closed at once.
                    // After the current peer's receive loop ends and clears the field, the next
                    // incoming connection is accepted.
                    if (client != null) { peer.Close(); continue; }
                    client = peer;
                }
                Notify("Peer: " + peer.Client.RemoteEndPoint);
                receiveThread = new Thread(ReceiveLoop) { IsBackground = true, Name = "ALVOFEN TCP receive" };
                receiveThread.Start();
            }
            catch (SocketException)
            {
                // While running, an accept failure is only announced and the loop keeps accepting.
                if (running) Notify("TCP accept failed.");
            }
            catch (ObjectDisposedException) { break; }
            catch (Exception ex) { Report(ex); }
    }

    private void ReceiveLoop()
    {
        TcpClient current; lock (gate) current = client;
        // Stop may already have cleared the field; then there is nothing to read.
        if (current == null) return;
        try
        {
            NetworkStream stream = current.GetStream();
            byte[] buffer = new byte[4096];
            while (running)
            {
                int received = stream.Read(buffer, 0, buffer.Length);
                // A read that returns zero means the remote side closed the connection, so the
                // loop ends normally.
                if (received == 0) break;
                // Each chunk is copied because the 4096-byte buffer is reused by the next read.
                byte[] bytes = new byte[received];
                Buffer.BlockCopy(buffer, 0, bytes, 0, received);
                Emit(false, bytes);
            }
        }
        catch (IOException ex) { if (running) Report(ex); }
        catch (ObjectDisposedException) { }
        finally
        {
            // The field is cleared only if it still holds this connection, so a newer peer taken
            // by AcceptLoop is left in place.
            lock (gate) if (object.ReferenceEquals(client, current)) client = null;
            current.Close();
            // After Stop, no disconnect notice is raised. In client mode, running stays true, so
            // HasPeer turns false and Send throws until Stop is called.
            if (running) Notify("Peer disconnected.");
        }
    }

    public void Send(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) throw new ArgumentException("No bytes to send.", "bytes");
        lock (gate)
        {
            if (client == null || !running) throw new InvalidOperationException("No TCP peer connected.");
            // Writing under the gate keeps concurrent sends from interleaving and stops Stop from
            // closing the client mid-write.
            client.GetStream().Write(bytes, 0, bytes.Length);
        }
        // Traffic is raised outside the lock so that handlers do not run while the gate is held.
        Emit(true, bytes);
    }

    public void Stop()
    {
        running = false;
        lock (gate)
        {
            if (listener != null) { listener.Stop(); listener = null; }
            if (client != null) { client.Close(); client = null; }
        }
        // "Stopped." is raised even when nothing was running.
        Notify("Stopped.");
    }

    private void Emit(bool tx, byte[] bytes) { EventHandler<SerialTrafficEventArgs> handler = Traffic; if (handler != null) handler(this, new SerialTrafficEventArgs(tx, bytes)); }
    private void Notify(string value) { EventHandler<string> handler = StateChanged; if (handler != null) handler(this, value); }
    /// <summary>
    /// Events are raised on whichever thread hit the condition, often a background or pool thread.
    /// </summary>
    private void Report(Exception ex) { EventHandler<Exception> handler = Error; if (handler != null) handler(this, ex); }
    public void Dispose() { Stop(); }
}
