using System;
using System.Net.Sockets;

namespace SelreRex
{
    public static class SocketExtensions
    {
        public static bool IsConnected_New(this Socket socket)
        {
            if (socket.Poll(0, SelectMode.SelectRead))
            {
                byte[] buff = new byte[1];
                try
                {
                    if (socket.Receive(buff, SocketFlags.Peek) == 0)
                        return false;
                }
                catch (SocketException)
                {
                    return false;
                }
            }
            return true;
        }

        public static void SetSocketKeepAliveValues(this Socket socket, int timeMs, int intervalMs)
        {
            byte[] values = new byte[12];
            BitConverter.GetBytes(1).CopyTo(values, 0);
            BitConverter.GetBytes(timeMs).CopyTo(values, 4);
            BitConverter.GetBytes(intervalMs).CopyTo(values, 8);
            socket.IOControl(IOControlCode.KeepAliveValues, values, null);
        }
    }
}
