/*
 * Runs a TCP server that accepts any number of connections and reads each one on its own
 * background thread, cutting the byte stream into messages that end with AEProtocol.Eot. The
 * accept thread adds each socket to a shared list, and a socket's index in that list is the id
 * that callers pass to SendData, CloseConnection and GetSenderMachinename. Each complete message
 * is stored in DataReceived and OnReceived is raised under one lock, so handlers from different
 * connections never run at the same time. StartListening must come first; StopListening ends the
 * accept loop and closes every open socket, which in turn ends their reading threads.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Microsoft.HomeServer.HomeServerConsoleTab.AutoExit
{
    /// <summary>
    /// TCP listener of the tray client. Each connection is read until AEProtocol.Eot; then
    /// DataReceived holds that message and OnReceived fires. A connection's id is its position
    /// among the open ones.
    /// </summary>
    public class AEReceiver
    {
        public delegate void ConnectionDelegateEventHandler(Socket socket);
        public delegate void ErrorDelegateEventHandler(string message, Socket socket, int code);
        public delegate void ListenDelegateEventHandler();

        public event ConnectionDelegateEventHandler OnConnect;
        public event ConnectionDelegateEventHandler OnDisconnect;
        public event ConnectionDelegateEventHandler OnReceived;
        public event ConnectionDelegateEventHandler OnSent;
        public event ErrorDelegateEventHandler OnError;
        public event ListenDelegateEventHandler OnStartListening;

        /// <summary>
        /// Set just before OnReceived is raised and shared by all connections, so it holds the
        /// current message only while that handler runs; it includes the prefix and the trailing
        /// Eot.
        /// </summary>
        public string DataReceived;
        public string DataSent;

        private const string module = "aereceiver";
        private readonly int port;
        private TcpListener listener;
        /// <summary>
        /// Ids are positions in this list, so removing a socket shifts the ids of the later ones:
        /// with ids 0, 1 and 2 open, closing 0 makes the former 1 become 0.
        /// </summary>
        private readonly List<Socket> connections = new List<Socket>();
        /// <summary>
        /// Held while DataReceived is written and OnReceived runs, so a second connection's message
        /// cannot overwrite the field before the first handler has read it.
        /// </summary>
        private readonly object receiveLock = new object();

        public AEReceiver(int port)
        {
            this.port = port;
        }

        public bool StartListening()
        {
            try
            {
                // Listens on every local interface; a port already in use makes Start throw, which
                // is reported through OnError and gives false.
                listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                Thread t = new Thread(_Accept);
                t.IsBackground = true;
                // The listener is handed to the thread as its state, and the thread accepts until
                // that listener is stopped.
                t.Start(listener);
                if (OnStartListening != null)
                    OnStartListening();
                return true;
            }
            catch (Exception ex)
            {
                _Error(ex, null);
                return false;
            }
        }

        public bool StopListening()
        {
            try
            {
                // Stopping the listener makes the blocked AcceptSocket throw, which ends _Accept;
                // before any StartListening, listener is null and the exception is reported and
                // gives false.
                listener.Stop();
                lock (connections)
                {
                    // Sockets are closed while the lock is held and the list is cleared before it
                    // is released, so a reading thread whose Receive fails waits on GetSenderId
                    // and then sees -1 and reports no error.
                    foreach (Socket socket in connections)
                        socket.Close();
                    connections.Clear();
                }
                return true;
            }
            catch (Exception ex)
            {
                _Error(ex, null);
                return false;
            }
        }

        /// <summary>
        /// Gives -1 for a socket that is no longer in the list.
        /// </summary>
        public int GetSenderId(Socket socket)
        {
            lock (connections)
                return connections.IndexOf(socket);
        }

        public string GetSenderMachinename(int id)
        {
            // The id must be open: an out-of-range id yields null from _GetConnection, and this
            // line then throws.
            return ((IPEndPoint)_GetConnection(id).RemoteEndPoint).Address.ToString();
        }

        public void SendData(int id, string text)
        {
            Socket socket = _GetConnection(id);
            // Sends the text as it is, with no framing added, so it has to be built with
            // AEProtocol.Compose to end in Eot.
            socket.Send(Encoding.UTF8.GetBytes(text));
            DataSent = text;
            if (OnSent != null)
                OnSent(socket);
        }

        public void CloseConnection(int id)
        {
            Socket socket = _GetConnection(id);
            if (socket != null)
            {
                // Removed from the list before closing, so the reading thread's catch finds id -1
                // and raises no OnError for a close asked for here.
                _Remove(socket);
                socket.Close();
            }
        }

        private Socket _GetConnection(int id)
        {
            // Out-of-range ids, negative ones included, give null rather than throwing.
            lock (connections)
                return (id >= 0 && id < connections.Count) ? connections[id] : null;
        }

        private void _Accept(object state)
        {
            TcpListener current = (TcpListener)state;
            try
            {
                while (true)
                {
                    Socket socket = current.AcceptSocket();
                    // Added before OnConnect is raised, so a handler can already ask for the
                    // socket's id.
                    lock (connections)
                        connections.Add(socket);
                    Utility.WriteToLog(LogType.Debug, module, "Accept", "Connection accepted");
                    if (OnConnect != null)
                        OnConnect(socket);
                    // One background thread per connection; being background threads, they do not
                    // keep the process alive.
                    Thread t = new Thread(_Read);
                    t.IsBackground = true;
                    t.Start(socket);
                }
            }
            catch (Exception ex)
            {
                // Stop closes the listener, which ends AcceptSocket with an exception.
                Utility.WriteToLog(LogType.Debug, module, "Accept", "Listener stopped:" + ex.Message);
            }
        }

        private void _Read(object state)
        {
            Socket socket = (Socket)state;
            StringBuilder pending = new StringBuilder();
            // A Decoder keeps an incomplete UTF-8 sequence split across two Receive calls and
            // finishes it with the next bytes, which Encoding.GetString per chunk would not.
            Decoder decoder = Encoding.UTF8.GetDecoder();
            byte[] buffer = new byte[4096];
            char[] chars = new char[4096];
            try
            {
                int count;
                // Receive gives 0 once the peer closes its side, which ends the loop without an
                // error.
                while ((count = socket.Receive(buffer)) > 0)
                {
                    pending.Append(chars, 0, decoder.GetChars(buffer, 0, count, chars, 0));
                    int end;
                    // Inner loop because one chunk can hold several messages; text after the last
                    // Eot stays pending, so for "<Msg>1<Sep>x<Eot><Act>1" the first message is
                    // raised and "<Act>1" waits for more bytes.
                    while ((end = pending.ToString().IndexOf(AEProtocol.Eot)) >= 0)
                    {
                        string message = pending.ToString(0, end + AEProtocol.Eot.Length);
                        pending.Remove(0, message.Length);
                        lock (receiveLock)
                        {
                            DataReceived = message;
                            if (OnReceived != null)
                                OnReceived(socket);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only sockets still in the list report an error; one closed by CloseConnection or
                // StopListening ends quietly.
                if (GetSenderId(socket) >= 0)
                    _Error(ex, socket);
            }
            // Raised before removal, so the handler can still get the socket's id.
            if (OnDisconnect != null)
                OnDisconnect(socket);
            _Remove(socket);
            socket.Close();
        }

        private void _Remove(Socket socket)
        {
            lock (connections)
                connections.Remove(socket);
        }

        private void _Error(Exception ex, Socket socket)
        {
            // ErrorCode is passed only for socket failures; any other exception reports code 0.
            SocketException se = ex as SocketException;
            Utility.WriteToLog(LogType.Error, module, "Error", ex.Message);
            if (OnError != null)
                OnError(ex.Message, socket, se != null ? se.ErrorCode : 0);
        }
    }
}
