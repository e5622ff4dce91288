/*
 * Accepts TCP connections on a chosen port and hands each one to the Connected event. Start blocks
 * the calling thread in its accept loop until Stop clears acceptClients and stops the listener.
 * Only the most recently accepted client is kept for IsConnected and Stop.
 */
using System.Net;
using System.Net.Sockets;
using System;
using System.Net.NetworkInformation;
using System.Linq;

namespace SelreRex
{
    public class SocketListener
    {
        public delegate void ConnectedHandler(TcpClient a);

        public event ConnectedHandler Connected;

        public TcpListener server;
        public int port = 8000;

        public bool acceptClients;

        TcpClient client;

        public SocketListener()
        {
        }

        public void SetPort(int zport)
        {
            port = zport;
        }

        /// <summary>
        /// Poll reports the socket as readable both when data is waiting and when the peer has
        /// closed. A zero-byte Peek tells these apart without consuming data.
        /// </summary>
        public bool IsConnected()
        {
            //returns true if connected, false if not
            if (client == null)
                return false;

            if (client.Client.Poll(0, SelectMode.SelectRead))
            {
                byte[] buff = new byte[1];
                try
                {
                    if (client.Client.Receive(buff, SocketFlags.Peek) == 0)
                    {
                        //Client disconnected
                        return false;
                    }
                }
                catch (SocketException)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Takes the first IPv4 gateway of an interface that is up and strips its last
        /// dot-separated part. It returns the first unicast address of any interface whose text
        /// contains that prefix, or "?" when nothing matches. The gateway query gives the same
        /// result on every pass of the outer loop.
        /// </summary>
        public string getLocalIP()
        {
            string localip = "?";

            foreach (NetworkInterface nics in NetworkInterface.GetAllNetworkInterfaces())
            {
                var gateway = (from nic in NetworkInterface.GetAllNetworkInterfaces()
                               from prop in nic.GetIPProperties().GatewayAddresses
                               where nic.OperationalStatus == OperationalStatus.Up
                               where prop.Address.AddressFamily == AddressFamily.InterNetwork
                               select prop.Address.ToString()).FirstOrDefault();

                if (gateway != null)
                {
                    foreach (UnicastIPAddressInformation r in nics.GetIPProperties().UnicastAddresses)
                    {
                        if (r.Address.ToString().Contains(gateway.Remove(gateway.LastIndexOf("."))))
                        { //local ipv4 addr, not localhost
                            if (localip == "?")
                                localip = r.Address.ToString();
                        }
                    }
                }

            }

            return localip;
        }

        public void Start()
        {
            string localip = getLocalIP();

            // Falls back to listening on all addresses when no local address was found.
            server = new TcpListener(localip == "?" ? IPAddress.Any : IPAddress.Parse(localip), port);

            server.Start();

            acceptClients = true;
            while (acceptClients)
            {
                try
                {
                    // AcceptTcpClient blocks. Stop makes it throw a SocketException, which is
                    // swallowed, and the loop then exits because acceptClients is false.
                    client = server.AcceptTcpClient();
                    Connected(client);
                }
                catch (SocketException e)
                {
                }
            }
        }

        public void Stop()
        {
            acceptClients = false;

            if (server != null)
                server.Stop();

            if (client != null)
            {
                client.Close();

                client = null;
            }
        }
    }
}
