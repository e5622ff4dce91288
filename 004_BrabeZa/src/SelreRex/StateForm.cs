/*
 * Holds a serializable snapshot of server status. It also holds a binder that resolves any
 * serialized type name in the executing assembly and throws unless the result is ServerState, and
 * a WebClient whose requests get a settable timeout, 60000 ms by default.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.Net;
using System.Windows.Forms;
using SelreRex;
using System.Security.Cryptography;

namespace SelreRex
{
    [Serializable]
    public class ServerState
    {
        public DateTime timestamp = DateTime.Now;
        public int port;
        public int nclients;
        public int fps;
        public int fps_eeg_reconstructed, fps_eeg_interpolated;
        public ServerState()
        { }
    }

    class BindChanger : System.Runtime.Serialization.SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            string exeAssembly = System.Reflection.Assembly.GetExecutingAssembly().FullName;
            // The assembly name from the stream is ignored, so a type missing from this
            // executable, or any other type, fails the check.
            Type t = Type.GetType(String.Format("{0}, {1}", typeName, exeAssembly));
            if (t != typeof(ServerState))
                throw new System.Runtime.Serialization.SerializationException("Unexpected type in the server state: " + typeName);
            return t;
        }
    }

    public class WebDownload : WebClient
    {
        public int Timeout { get; set; }

        public WebDownload() : this(60000) { }

        public WebDownload(int timeout)
        {
            this.Timeout = timeout;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            if (request != null)
            {
                request.Timeout = this.Timeout;
            }
            return request;
        }
    }
}
