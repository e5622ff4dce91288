// Stand-in for the vendor's studio web server (devicevendor.example: ulink.php, portcheck.php, myip.php), a sign-in and
// lookup service that can't be had. It listens on loopback; a client reaches it by pointing http_proxy at it.
// It answers from the request: check_user gives the caller's address when a user name and password were sent,
// mode=upload keeps what was posted, myip.php gives the caller's address, portcheck.php tries the caller's port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public class VendorServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    public readonly List<string> Uploads = new List<string>();
    public string ProxyAddress { get; }

    public VendorServer(int port)
    {
        listener.Prefixes.Add("http://+:" + port + "/");
        listener.Start();
        ProxyAddress = "http://127.0.0.1:" + port + "/";
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = listener.GetContext(); } catch (Exception) { return; }
            var q = ctx.Request.QueryString;
            string caller = ctx.Request.RemoteEndPoint.Address.ToString(), answer = "";
            string path = ctx.Request.Url.AbsolutePath;
            if (path.EndsWith("ulink.php") && q["mode"] == "check_user")
                answer = string.IsNullOrEmpty(q["username"]) || string.IsNullOrEmpty(q["password"]) ? "" : caller;
            else if (path.EndsWith("ulink.php") && q["mode"] == "upload")
                lock (Uploads) Uploads.Add(new StreamReader(ctx.Request.InputStream).ReadToEnd());
            else if (path.EndsWith("myip.php"))
                answer = caller;
            else if (path.EndsWith("portcheck.php"))
            {
                bool open;
                try { using (new TcpClient(caller, int.Parse(q["port"]))) open = true; } catch (SocketException) { open = false; }
                answer = q["port"] + " " + (open ? "1" : "0");
            }
            using (var w = new StreamWriter(ctx.Response.OutputStream)) w.Write(answer);
        }
    }

    public void Dispose() => listener.Close();

    /// <summary>Serves on the port given until standard input closes.</summary>
    public static void Main(string[] args)
    {
        using (new VendorServer(int.Parse(args[0])))
            Console.In.ReadToEnd();
    }
}
