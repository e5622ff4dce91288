/*
 * Maintains a reconnecting TCP client that exchanges text. StartClient connects synchronously,
 * waiting up to 5 seconds, and on success enables a one-second timer. Each tick checks
 * IsConnected, raises Disconnected once when a live connection is lost, and calls StartClient
 * again while not connected. Receive arms one asynchronous read, and ReceiveCallback reassembles
 * lines split across reads and raises MessageReceived; Receive must then be called again. Send
 * starts an asynchronous write, raises Echo at once, and raises MessageSubmitted when the write
 * completes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SelreRex
{
    public class AsyncClient : IDisposable
    {
        public delegate void MessageSubmittedHandler(AsyncClient a, bool close);
        public delegate void ConnectionEventHandler(AsyncClient a);
        public delegate void GenericStringHandler(AsyncClient a, string msg);
        public delegate void debugHandler(AsyncClient a, string msg);

        public event ConnectionEventHandler Connected;
        public event ConnectionEventHandler ConnectFailed;
        public event ConnectionEventHandler Disconnected;
        public event ConnectionEventHandler ReceiveError;
        public event GenericStringHandler MessageReceived;
        public event GenericStringHandler Echo;
        public static event MessageSubmittedHandler MessageSubmitted;
        public event debugHandler debugString;

        /// <summary>
        /// Both are kept as strings. StartClient parses port with int.Parse outside its try block,
        /// so a non-numeric port throws to its caller.
        /// </summary>
        public string ip = "127.0.0.1";
        public string port = "8000";

        public Socket socketObj = null;
        public ManualResetEvent connected = new ManualResetEvent(false);
        public ManualResetEvent sent = new ManualResetEvent(false);
        public ManualResetEvent received = new ManualResetEvent(false);

        private bool close;
        public bool receiving = false;
        private System.Timers.Timer timer1;
        /// <summary>
        /// True from a successful connect until the loss is handled, so Disconnected fires once per
        /// lost connection rather than on every tick.
        /// </summary>
        private bool dnWasConnected;
        /// <summary>
        /// Guards StartClient against re-entry while a connect attempt is blocking, e.g. when a
        /// tick arrives during the 5-second wait.
        /// </summary>
        public bool isConnecting;

        /// <summary>
        /// Holds the tail of the last read when that read did not end with a line break.
        /// ReceiveCallback prepends it to the next read.
        /// </summary>
        private string last_truncated_string = "";
        private string last_received_rawstring = "";

        public AsyncClient(string _ip, string _port)
        {
            ip = _ip;
            port = _port;

            timer1 = new System.Timers.Timer(1000);
            timer1.Elapsed += new ElapsedEventHandler(timer1_Tick);
            timer1.Enabled = false;
        }

        /// <summary>
        /// Runs on a thread-pool thread every 1000 ms. The Enabled check drops ticks that were
        /// already queued when the timer was switched off. Once enabled, the timer keeps calling
        /// StartClient every second after failed attempts until StopClient, RestartClient or
        /// Dispose disables it.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (!timer1.Enabled)
                return;

            bool connected = IsConnected();

            if (!connected && dnWasConnected)
            {
                try
                {
                    socketObj.Disconnect(false);
                    socketObj.Close();
                    socketObj = null;
                }
                catch (NullReferenceException)
                {
                    trace("Nullreferenceexception in timer1_tick");
                }
                catch (SocketException)
                {
                    socketObj.Close();
                    socketObj = null;
                }

                Disconnected(this);

                dnWasConnected = false;
            }

            if (!connected && !isConnecting)
            {
                StartClient();
            }
        }

        /// <summary>
        /// Stops reconnection first, so no tick restarts the socket being torn down. A connected
        /// socket gets a 300 ms pause before Disconnect. Disconnected is raised even when no socket
        /// existed.
        /// </summary>
        public void StopClient()
        {
            timer1.Enabled = false;

            if (socketObj != null)
            {
                if (socketObj.Connected)
                {
                    Thread.Sleep(300);

                    try
                    {
                        socketObj.Disconnect(false);
                        socketObj.Close();
                    }
                    catch (SocketException se)
                    {
                        string socketerror = se.SocketErrorCode.ToString();
                    }
                    catch (NullReferenceException nre)
                    {

                    }
                }
                else
                {
                    socketObj.Close();
                }
                socketObj = null;
            }

            if (Disconnected != null)
                Disconnected(this);

            dnWasConnected = false;
        }

        //user button pressed. we need to close and open with the new ip
        public void RestartClient(string _ip, string _port)
        {
            // The timer is disabled and the method waits 1000 ms, one tick interval, before ip and
            // port change. Reconnecting is left to the re-enabled timer, whose next tick finds no
            // socket and calls StartClient with the new address.
            timer1.Enabled = false;

            Thread.Sleep(1000);

            ip = _ip;
            port = _port;

            try
            {
                if (socketObj != null)
                {
                    socketObj.Disconnect(false);
                    socketObj.Close();
                }
            }
            catch (SocketException se)
            {
                string socketerror = se.SocketErrorCode.ToString();
            }

            socketObj = null;

            //fire disconnect event
            Disconnected(this);

            dnWasConnected = false;

            timer1.Enabled = true;
        }

        private void trace(string s)
        {
            if (debugString != null)
                debugString(this, s);
        }

        /// <summary>
        /// Blocks the caller for up to 5000 ms on the connect wait handle, then checks Connected.
        /// Connected or ConnectFailed is raised on this same thread, and each outcome of the try
        /// block clears isConnecting.
        /// </summary>
        public void StartClient()
        {
            if (isConnecting)
                return;

            receiving = false;

            trace("StartClient invoked");
            isConnecting = true;

            IPHostEntry ipHostInfo = Dns.GetHostEntry(string.Empty);
            IPAddress ipAddress = IPAddress.Parse(ip);
            IPEndPoint remoteEP = new IPEndPoint(ipAddress, int.Parse(port));

            try
            {
                if (socketObj != null)
                {
                    trace("socketObj was not null!");
                }

                // Create a socket
                socketObj = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                socketObj.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                socketObj.SetSocketKeepAliveValues(2000, 1000);

                 socketObj.BeginConnect(remoteEP, new AsyncCallback(OnConnectCallback), socketObj).AsyncWaitHandle.WaitOne(5000, true);

                if (!socketObj.Connected)
                {
                    //close the socket if it is still alive  
                    socketObj.Close();
                    socketObj = null;

                    //tell the gui that thread has finished
                    ConnectFailed(this);

                    isConnecting = false;
                }
                else
                {
                    dnWasConnected = true;

                    //tell the gui that thread has finished
                    Connected(this);

                    isConnecting = false;

                    timer1.Enabled = true;
                }

            }
            catch (SocketException se)
            {
                string socketerror = se.SocketErrorCode.ToString();

                if (socketObj != null)
                    socketObj.Close();
                socketObj = null;

                ConnectFailed(this);

                isConnecting = false;
            }
            catch (NullReferenceException nre)
            {
                if (socketObj != null)
                    socketObj.Close();
                socketObj = null;

                if (ConnectFailed != null)
                    ConnectFailed(this);

                isConnecting = false;
            }

        }

        public bool IsConnected()
        {
            if (socketObj == null)
                return false;

            return socketObj.IsConnected_New();
        }

        /// <summary>
        /// Uses the socket passed as async state, not the field, so it completes the attempt it was
        /// started for even if the field has since been replaced or nulled. Failures are swallowed;
        /// StartClient learns the outcome from socketObj.Connected.
        /// </summary>
        private void OnConnectCallback(IAsyncResult result)
        {
            Socket socketObj = (Socket)result.AsyncState;
            try
            {
                // Complete the connection.
                socketObj.EndConnect(result);

                connected.Set();
            }
            catch (SocketException socketception)
            {
            }
            catch (ObjectDisposedException ode)
            {
            }
        }

        /// <summary>
        /// Only one read may be outstanding. receiving is cleared at the start of ReceiveCallback,
        /// so the next Receive has to come after that callback runs. Each call allocates a fresh
        /// StateObject with a 1 MiB buffer.
        /// </summary>
        public void Receive()
        {
            if (receiving)
            {
                trace("Already receiving! Can't receive");
                return;
            }

            StateObject state = new StateObject();

            if (socketObj != null)
            {
                receiving = true;

                state.listener = socketObj;
                state.listener.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReceiveCallback), state);
            }
            else
            {
                trace("Listener is null! can't Receive()");
            }
        }

        /// <summary>
        /// In effect this resets the receiving flag and discards any carried-over partial line. The
        /// StringBuilder it clears belongs to a new StateObject, not to a read in progress.
        /// </summary>
        public void FlushReceive()
        {
            if (receiving)
            {
                receiving = false;
            }

            StateObject state = new StateObject();

            if (socketObj != null)
            {
                state.sb.Clear();
                last_truncated_string = "";
            }
        }

        private void ReceiveCallback(IAsyncResult result)
        {
            receiving = false;

            StateObject state = (StateObject)result.AsyncState;

            try
            {
                // Read data from the remote device.
                int read = state.listener.EndReceive(result);

                if (read > 0)
                {
                    string str = Encoding.UTF8.GetString(state.buffer, 0, read);

                    last_received_rawstring = str;

                    //Problem: large receives may not contain the full string. e.g. "\r\nLong received bytes \r\n" might end up 
                    //with "\r\nLong recei" and "ved bytes \r\n".

                    //Check the last character ended with \n or \r
                    bool not_cr_or_lf_terminated = false;

                    // A read is treated as cut off mid-line unless its last character is CR, LF or
                    // NUL.
                    if (str[str.Length - 1] != '\n' && str[str.Length - 1] != '\r' && str[str.Length - 1] != '\0')
                        not_cr_or_lf_terminated = true;

                    string[] crlf = { "\r\n", "\r", "\n", "\n\r" };

                    string[] lines = str.Split(crlf, StringSplitOptions.None);

                    // Example: a read "A", CRLF, "BC" splits into "A" and "BC". "A" is passed on
                    // after any earlier tail, and "BC" becomes the new tail. If the next read is
                    // "D" plus CRLF, the tail is prepended, giving "BCD". A read with no line
                    // break at all passes nothing on and grows the tail.
                    if (not_cr_or_lf_terminated)
                    {
                        //Last part was cutoff so take it out now.
                        string term = lines[lines.Length - 1];

                        List<string> sublines = new List<string>(lines);
                        sublines.RemoveAt(lines.Length - 1);

                        //Remove the part that will be taken out later.
                        string[] stub = sublines.ToArray();

                        //put truncated string before the first possible whole command
                        str = lines.Length > 1 ? last_truncated_string + String.Join("\n", stub) : "";

                        //Store the ending string for next time
                        last_truncated_string = lines.Length > 1 ? term : last_truncated_string + term;
                    }
                    else
                    {
                        str = last_truncated_string + str;

                        last_truncated_string = "";
                    }

                    // A CRLF is appended to every chunk, so the accumulated text ends on a line
                    // break even when str is empty.
                    state.sb.Append(str + "\r\n");
                }

                // A completely full buffer of 1048576 bytes is taken to mean more data is queued,
                // so reading continues into the same state and StringBuilder. Any shorter read
                // delivers the accumulated text through MessageReceived and ends this receive
                // cycle.
                if (read == StateObject.BufferSize)
                {
                    state.listener.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReceiveCallback), state);
                }
                else
                {
                    //Pass all of the data to main.
                    string tab = state.sb.ToString();

                    if (MessageReceived != null)
                        MessageReceived(this, tab);

                    state.sb = new StringBuilder();

                    //ready to accept the next event
                    received.Set();
                }
            }
            catch (SocketException se)
            {
                trace("SocketException in receivecallback");

                string socketerror = se.SocketErrorCode.ToString();
                if (ReceiveError != null)
                    ReceiveError(this);
            }
            catch (ObjectDisposedException ode)
            {
                trace("ObjectDisposedException in receivecallback");
            }
        }

        /// <summary>
        /// Returns false without sending when not connected. The close flag is stored in a field
        /// and reported through MessageSubmitted when the write completes. Echo fires immediately
        /// with the message, before the write has finished.
        /// </summary>
        public bool Send(string msg, bool close)
        {
            trace("SEND");

            if (!IsConnected())
            {
                return false;
            }

            byte[] byteData = UTF8Encoding.UTF8.GetBytes(msg);
            this.close = close;
            socketObj.BeginSend(byteData, 0, byteData.Length, 0, new AsyncCallback(SendCallback), socketObj);

            if (Echo != null)
                Echo(this, msg);

            return true;
        }

        /// <summary>
        /// MessageSubmitted is raised and sent is set whether or not EndSend succeeded.
        /// </summary>
        private void SendCallback(IAsyncResult result)
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket listener = (Socket)result.AsyncState;

                // Complete sending the data to the remote device.
                int bytesSent = listener.EndSend(result);
            }
            catch (SocketException se)
            {
                string socketerror = se.SocketErrorCode.ToString();
            }
            catch (ObjectDisposedException ode)
            {
            }

            if (MessageSubmitted != null)
                MessageSubmitted(this, close);

            sent.Set();
        }

        private void Close()
        {
            try
            {
                trace("CLOSE");
                if (IsConnected())
                {
                    socketObj.Shutdown(SocketShutdown.Both);
                    socketObj.Close();
                }
            }
            catch (SocketException se)
            {
                string socketerror = se.SocketErrorCode.ToString();
            }
        }

        /// <summary>
        /// Stops the reconnect timer before closing the wait handles and the socket, so no further
        /// ticks start a reconnect during teardown.
        /// </summary>
        public void Dispose()
        {
            timer1.Enabled = false;
            timer1.Dispose();
            connected.Close();
            sent.Close();
            received.Close();
            Close();
        }
    }

    /// <summary>
    /// Per-read state: the socket being read, a 1048576-byte buffer, and the StringBuilder that
    /// gathers text across consecutive full-buffer reads.
    /// </summary>
    internal class StateObject
    {
        int id = 0;
        public Socket listener = null;
        public const int BufferSize = 1048576;
        public byte[] buffer = new byte[BufferSize];
        public StringBuilder sb = new StringBuilder();
        bool close = false;

        public StateObject()
        { }

        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        public bool Close
        {
            get { return close; }
            set { close = value; }
        }
    }
}
