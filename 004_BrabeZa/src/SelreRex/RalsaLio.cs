/*
 * Wraps one connected client socket as a line-based text channel that can switch to WebSocket
 * framing. StartSocketListener starts a listener thread, which starts a DataOut sender thread and
 * a 15-second timer, then loops on Receive, turns bytes into text, splits it into lines and raises
 * DataReceived per line. Outgoing text is queued by AddToOutBuffer under a lock on m_outBuf and
 * flushed by DataOut through DataTick. A received request starting with "GET" gets a WebSocket
 * handshake reply, after which both directions use frames. A zero-byte receive, a receive or send
 * failure, or StopSocketListener sets m_stopClient, which ends both threads, and marks the
 * instance for deletion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SelreRex
{
    public class RalsaLio
    {
        /// <summary>
        /// Handler shape for both events; DataReceived passes one received line as data,
        /// ClientDisconnected passes this instance as both sender and data.
        /// </summary>
        public delegate void MyEvent(object sender, object data);

        /// <summary>
        /// Raised on the listener thread, once per complete line, from ProcessClientData.
        /// </summary>
        public event MyEvent DataReceived;
        /// <summary>
        /// Raised when the peer closes or a receive or send fails; can be raised from the listener
        /// or the DataOut thread.
        /// </summary>
        public event MyEvent ClientDisconnected;

        public Socket m_clientSocket;

        /// <summary>
        /// Received text not yet ended by a line break, kept across receives so a line split over
        /// two reads is joined.
        /// </summary>
        private StringBuilder m_oneLineBuf = new StringBuilder();
        /// <summary>
        /// Pending outgoing text; AddToOutBuffer and DataTick both lock on it, so queued messages
        /// may leave in a single Send.
        /// </summary>
        private StringBuilder m_outBuf = new StringBuilder();

        public bool is_timingListener;
        /// <summary>
        /// When true, lines are still split and consumed but DataReceived is not raised.
        /// </summary>
        public bool is_neuroserver;


        /// <summary>
        /// False until the handshake reply is sent; afterwards incoming data is decoded from frames
        /// and outgoing data is framed.
        /// </summary>
        private bool WEBSOCKET_ENCODING = false;

        /// <summary>
        /// Loop condition for both the listener and DataOut threads; setting it ends both.
        /// </summary>
        private bool m_stopClient = false;
        private Thread m_clientListenerThread;
        private bool m_markedForDeletion = false;

        /// <summary>
        /// Milliseconds DataOut sleeps per pass; at 0 the sender polls m_outBuf without pausing.
        /// </summary>
        public int Write_Latency = 0;

        public bool authenticated = false;
        public bool oem_authentication_requested = false;
        public bool oem_timing_requested = false;

        /// <summary>
        /// Random value from 1000000 to 9999899 chosen in the constructor.
        /// </summary>
        public double auth_rnd;

        private DateTime m_lastReceiveDateTime;
        private DateTime m_currentReceiveDateTime;

        /// <summary>
        /// Shared by all instances; created by the first instance that sees useLog set.
        /// </summary>
        static StreamWriter logfile;

        private bool isFirstSocketclient;
        private bool useLog;

        public RalsaLio(Socket clientSocket)
        {
            byte[] rndBytes = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(rndBytes);
            }
            // The modulus is 8999900, so the remainder is 0..8999899 and the sum 1000000..9999899;
            // e.g. a raw value of 9000000 gives 100 + 1000000 = 1000100.
            auth_rnd = 1000000 + (BitConverter.ToUInt32(rndBytes, 0) % (9999900 - 1000000));
            m_clientSocket = clientSocket;

            // Only the instance that creates the shared writer sets isFirstSocketclient, so only
            // its sent data is logged; the writer truncates log.txt.
            if (useLog)
            {
                if (logfile == null)
                {
                    string path = "log.txt";
                    if (!File.Exists(path))
                    {
                        File.Create(path);
                    }
                    logfile = new StreamWriter(path, false);
                    isFirstSocketclient = true;
                }
            }
        }

        /// <summary>
        /// Runs StopSocketListener when the object is finalized so the socket and listener thread
        /// do not outlive it.
        /// </summary>
        ~RalsaLio()
        {
            StopSocketListener();
        }

        public void AddToOutBuffer(string s)
        {
            lock (m_outBuf)
            {
                // Each message is terminated with CR LF so the receiver can split the stream into
                // lines.
                m_outBuf.Append(s + (char)0x0D + (char)0x0A);
            }
        }

        /// <summary>
        /// Does nothing without a socket; the thread started here runs SocketListenerThreadStart
        /// until m_stopClient is set.
        /// </summary>
        public void StartSocketListener()
        {
            if (m_clientSocket != null)
            {
                m_clientListenerThread = new Thread(new ThreadStart(SocketListenerThreadStart));
                m_clientListenerThread.Start();
            }
        }

        private void SocketListenerThreadStart()
        {
            int size = 0;
            // Each Receive reads at most 1024 bytes and is decoded on its own; only undelimited
            // text is carried over, in m_oneLineBuf.
            byte[] byteBuffer = new byte[1024];
            m_lastReceiveDateTime = DateTime.Now;
            m_currentReceiveDateTime = DateTime.Now;

            // Calls CheckClientCommInterval after 15 seconds and every 15 seconds after, until
            // stopped when the loop ends.
            System.Threading.Timer ClientCommTimer = new System.Threading.Timer(this.CheckClientCommInterval, null, 15000, 15000);

            // The sender thread shares m_stopClient, so it ends together with this receive loop.
            Thread dataout_thread = new Thread(DataOut);
            dataout_thread.Start();

            while (!m_stopClient)
            {
                try
                {
                        // Blocks until data arrives; returns 0 when the peer closes the connection
                        // gracefully.
                        size = m_clientSocket.Receive(byteBuffer);
                    if (size == 0)//disconnected
                    {
                        m_stopClient = true;
                        m_markedForDeletion = true;
                        if (ClientDisconnected != null)
                        {
                            ClientDisconnected(this, this);
                        }
                        break;
                    }

                    m_currentReceiveDateTime = DateTime.Now;
                    ParseReceiveBuffer(byteBuffer, size);
                }
                catch (SocketException ex)
                {
                    TalraZo.Log.e("SocketException while receiving, marked for delete [" + ex.SocketErrorCode + "].", ConsoleColor.Red);
                    m_stopClient = true;
                    m_markedForDeletion = true;
                    if (ClientDisconnected != null)
                    {
                        ClientDisconnected(this, this);
                    }
                }
                catch (Exception)
                {
                    TalraZo.Log.e("Unspecified exception, marked for delete.", ConsoleColor.Red);
                    m_stopClient = true;
                    m_markedForDeletion = true;
                    if (ClientDisconnected != null)
                    {
                        ClientDisconnected(this, this);
                    }
                }
            }

            // Stops further timer callbacks once the connection is finished.
            ClientCommTimer.Change(Timeout.Infinite, Timeout.Infinite);
            ClientCommTimer = null;
        }

        /// <summary>
        /// Polls m_outBuf and flushes it through DataTick until m_stopClient is set.
        /// </summary>
        private void DataOut(object obj)
        {
            while (!m_stopClient)
            {
                if (m_outBuf.Length > 0)
                {
                    DataTick(null);
                    if (Write_Latency > 0)
                    {
                        Thread.Sleep(Write_Latency);
                    }
                }
                else
                {
                    if (Write_Latency > 0)
                    {
                        Thread.Sleep(Write_Latency);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the whole buffer under the lock and clears it, then sends outside the lock so
        /// AddToOutBuffer callers are not held up by a slow Send.
        /// </summary>
        private void DataTick(Object state)
        {
            try
            {
                int len = m_outBuf.Length;
                string data = "";
                lock (m_outBuf)
                {
                    data = m_outBuf.ToString();
                    m_outBuf.Length = 0;
                    // Resetting capacity releases the memory of a large burst instead of keeping
                    // it for later writes.
                    m_outBuf.Capacity = 0;
                }
                if (data != "")
                {

                    if (m_clientSocket != null && !m_stopClient)
                    {
                        try
                        {
                            // After the handshake all queued text goes out as one WebSocket text
                            // frame; before it, as plain ASCII.
                            Byte[] msg_bytes = WEBSOCKET_ENCODING ? GetWebsocketFrame(data) : GetBytes(data);
                            m_clientSocket.Send(msg_bytes);
                        }
                        catch (SocketException ex)
                        {
                            TalraZo.Log.e(DateTime.Now.ToLongTimeString() + " - SocketException while sending, marked for delete [" + ex.SocketErrorCode + "].", ConsoleColor.Red);
                            TalraZo.Log.e("Message: " + ex.Message, ConsoleColor.Red);
                            TalraZo.Log.e("ErrorCode: " + ex.ErrorCode, ConsoleColor.Red);
                            TalraZo.Log.e("SocketErrorCode: " + ex.SocketErrorCode, ConsoleColor.Red);
                            m_stopClient = true;
                            m_markedForDeletion = true;
                            if (ClientDisconnected != null)
                            {
                                ClientDisconnected(this, this);
                            }
                        }
                    }

                    if (useLog)
                    {
                        if (isFirstSocketclient)
                        {
                            logfile.WriteLine("<" + data + ">");
                        }
                    }
                }
            }
            catch (SocketException ex)
            {
                TalraZo.Log.e("Exception " + ex.ToString(), ConsoleColor.Red);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                TalraZo.Log.e("Exception " + ex.ToString(), ConsoleColor.Red);
            }
            catch (ObjectDisposedException ex)
            {
                TalraZo.Log.e("Exception " + ex.ToString(), ConsoleColor.Red);
            }
        }

        /// <summary>
        /// Sets the stop flag, closes the socket to unblock Receive, waits up to one second for the
        /// listener thread, then aborts it; a second call does nothing because the socket is then
        /// null.
        /// </summary>
        public void StopSocketListener()
        {
            if (m_clientSocket != null)
            {
                m_stopClient = true;
                m_clientSocket.Close();
                m_clientListenerThread.Join(1000);
                if (m_clientListenerThread.IsAlive)
                    m_clientListenerThread.Abort();

                m_clientListenerThread = null;
                m_clientSocket = null;
                m_markedForDeletion = true;
            }
        }

        public bool IsMarkedForDeletion()
        {
            return m_markedForDeletion;
        }

        /// <summary>
        /// ASCII encoding turns any non-ASCII character into '?'.
        /// </summary>
        static Byte[] GetBytes(string str)
        {
            return Encoding.ASCII.GetBytes(str);
        }

        /// <summary>
        /// Builds one unmasked server frame: 0x81 is FIN with the text opcode, then a 7-bit, 16-bit
        /// or 64-bit big-endian length; e.g. a 200-byte payload gives 0x81, 126, 0x00, 0xC8 and the
        /// payload.
        /// </summary>
        static Byte[] GetWebsocketFrame(string str)
        {
            Byte[] payload = GetBytes(str);
            var frame = new List<byte> { 0x81 };
            if (payload.Length <= 125)
                frame.Add((byte)payload.Length);
            else if (payload.Length <= 65535)
                frame.AddRange(new byte[] { 126, (byte)(payload.Length >> 8), (byte)payload.Length });
            else
            {
                frame.Add(127);
                for (int i = 7; i >= 0; i--)
                    frame.Add((byte)((long)payload.Length >> (8 * i)));
            }
            frame.AddRange(payload);
            return frame.ToArray();
        }

        /// <summary>
        /// Splits a received buffer into masked client frames and unmasks each payload; the first
        /// byte of a frame is not examined, and decoding stops at the first unmasked or incomplete
        /// frame.
        /// </summary>
        List<byte[]> decodeWebsocketFrame(byte[] bytes)
        {
            var outputParts = new List<byte[]>();
            int pos = 0;

            // A frame needs its 2 header bytes plus 4 mask bytes, so at least 7 bytes must remain
            // to start one.
            while (pos + 6 < bytes.Length)
            {
                // Subtracting 128 removes the mask bit; a negative result means the frame is not
                // masked.
                int len = bytes[pos + 1] - 128;
                if (len < 0)
                    break;
                if (len <= 125)
                {
                    // E.g. 0x81 0x83 m0 m1 m2 m3 p0 p1 p2 gives len 3, payload at pos+6, and pos
                    // advances by 9.
                    if (pos + 6 + len > bytes.Length)
                        break;
                    var mask = new byte[] { bytes[pos + 2], bytes[pos + 3], bytes[pos + 4], bytes[pos + 5] };
                    var decoded = new byte[len];
                    for (int i = 0; i < len; i++)
                    {
                        int index = pos + 6 + i;
                        decoded[i] = (byte)(bytes[index] ^ mask[i % 4]);
                    }
                    pos += 6 + len;
                    outputParts.Add(decoded);
                }
                else
                {
                    if (pos + 8 > bytes.Length)
                        break;
                    // Reads the 16-bit big-endian extended length, so the mask starts at pos+4 and
                    // the payload at pos+8.
                    len = (bytes[pos + 2] << 8) + bytes[pos + 3];
                    if (pos + 8 + len > bytes.Length)
                        break;
                    var mask = new byte[] { bytes[pos + 4], bytes[pos + 5], bytes[pos + 6], bytes[pos + 7] };
                    var decoded = new byte[len];
                    for (int i = 0; i < len; i++)
                    {
                        int index = pos + 8 + i;
                        decoded[i] = (byte)(bytes[index] ^ mask[i % 4]);
                    }
                    pos += 8 + len;
                    outputParts.Add(decoded);
                }
            }

            return outputParts;
        }

        /// <summary>
        /// Decodes one masked client frame in place and returns its payload as ASCII; e.g. second
        /// byte 0x85 gives 5 data bytes, the key at index 2 and a total length of 11.
        /// </summary>
        public static string GetDecodedData(byte[] buffer, int length)
        {
            if (length < 2 || length > buffer.Length)
                throw new Exception("The buffer length is small than the data length");

            byte b = buffer[1];
            int dataLength = 0;
            int totalLength = 0;
            int keyIndex = 0;

            // Client frames must carry the mask bit; without it there is no key to read.
            if (b < 128)
                throw new Exception("The frame is not masked");

            if (b - 128 <= 125)
            {
                dataLength = b - 128;
                keyIndex = 2;
                totalLength = dataLength + 6;
            }

            if (b - 128 == 126)
            {
                if (length < 4)
                    throw new Exception("The buffer length is small than the data length");
                // Bytes are reversed so BitConverter reads the big-endian network value on a
                // little-endian machine.
                dataLength = BitConverter.ToUInt16(new byte[] { buffer[3], buffer[2] }, 0);
                keyIndex = 4;
                totalLength = dataLength + 8;
            }

            if (b - 128 == 127)
            {
                if (length < 10)
                    throw new Exception("The buffer length is small than the data length");
                ulong longLength = BitConverter.ToUInt64(new byte[] { buffer[9], buffer[8], buffer[7], buffer[6], buffer[5], buffer[4], buffer[3], buffer[2] }, 0);
                // Caps the length so adding the 14 header bytes cannot overflow an int.
                if (longLength > (ulong)(int.MaxValue - 14))
                    throw new Exception("The buffer length is small than the data length");
                dataLength = (int)longLength;
                keyIndex = 10;
                totalLength = dataLength + 14;
            }

            if (totalLength > length)
                throw new Exception("The buffer length is small than the data length");

            byte[] key = new byte[] { buffer[keyIndex], buffer[keyIndex + 1], buffer[keyIndex + 2], buffer[keyIndex + 3] };

            int dataIndex = keyIndex + 4;
            int count = 0;
            // Unmasks the caller's buffer in place, so it holds plain text afterwards.
            for (int i = dataIndex; i < totalLength; i++)
            {
                buffer[i] = (byte)(buffer[i] ^ key[count % 4]);
                count++;
            }

            return Encoding.ASCII.GetString(buffer, dataIndex, dataLength);
        }

        /// <summary>
        /// Converts one receive into text, appends it to the pending line buffer, raises one event
        /// per complete line, then answers a WebSocket handshake if the text starts with "GET".
        /// </summary>
        private void ParseReceiveBuffer(byte[] byteBuffer, int size)
        {
            string buffer = "";

            if (WEBSOCKET_ENCODING)
            {
                foreach (byte[] part in decodeWebsocketFrame(new List<byte>(byteBuffer).GetRange(0, size).ToArray()))
                    buffer += Encoding.ASCII.GetString(part);
                // Collapses doubled backslashes so escaped sequences such as \n can be recognised
                // below.
                buffer = buffer.Replace("\\\\", "\\");
            }
            else
            {
                buffer = Encoding.ASCII.GetString(byteBuffer, 0, size);
            }
            int index = 0;

            m_oneLineBuf = m_oneLineBuf.Append(buffer);

            // Literal backslash-r and backslash-n sequences become real line breaks, so a single
            // frame can carry several lines.
            m_oneLineBuf = m_oneLineBuf.Replace("\\r", "\r");
            m_oneLineBuf = m_oneLineBuf.Replace("\\n", "\n");
            // CR becomes LF and each of the three passes roughly halves runs of LF, so CR LF and
            // up to 8 breaks in a row become one.
            m_oneLineBuf = m_oneLineBuf.Replace('\r', '\n');
            m_oneLineBuf = m_oneLineBuf.Replace("\n\n", "\n");
            m_oneLineBuf = m_oneLineBuf.Replace("\n\n", "\n");
            m_oneLineBuf = m_oneLineBuf.Replace("\n\n", "\n");

            lock (m_oneLineBuf)
            {
                do
                {
                    // Each LF-terminated line is passed on without its LF; text after the last LF
                    // stays buffered for the next receive.
                    index = m_oneLineBuf.ToString().IndexOf('\n');
                    if (index != -1)
                    {
                        ProcessClientData(m_oneLineBuf.ToString(0, index));
                        m_oneLineBuf.Remove(0, index + 1); // +1 to include LF.
                    }
                } while (index != -1);
            }

            // The check runs on this receive's text after its lines were already dispatched, so
            // the request lines also reach DataReceived.
            bool isGetMatched = Regex.IsMatch(buffer, "^GET");
            if (isGetMatched)
            {
                Regex get_key = new Regex("Sec-WebSocket-Key: (.*)");
                Match matching_get_key = get_key.Match(buffer);
                // The accept value is the Base64 SHA-1 of the client key plus the fixed GUID
                // defined by the WebSocket standard.
                string k = matching_get_key.Groups[1].Value.Trim() + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

                SHA1 sha1 = SHA1.Create();
                var has_bytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(k));
                string a = Convert.ToBase64String(has_bytes);

                string s = "HTTP/1.1 101 Switching Protocols" + "\r\n"
                    + "Connection: Upgrade" + "\r\n"
                    + "Upgrade: websocket" + "\r\n"
                    + "Sec-WebSocket-Accept: " + a + "\r\n" + "\r\n";

                Byte[] response = Encoding.UTF8.GetBytes(s);

                Console.WriteLine(s);

                // Sent directly, not through m_outBuf, so the reply goes out unframed; the flag
                // set next makes later output framed.
                m_clientSocket.Send(response, SocketFlags.None);
                WEBSOCKET_ENCODING = true;
            }
        }

        private void ProcessClientData(string oneLine)
        {
            if (!is_neuroserver)
            {
                DataReceived(this, oneLine);
            }
        }

        private void CheckClientCommInterval(Object o)
        {
        }
    }
}
