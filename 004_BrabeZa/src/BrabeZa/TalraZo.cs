/*
 * Runs a TCP server that relays packets from a USB radio dongle to socket clients. USB events
 * arrive in USBEventHandler. There each data packet is classified, its ack bytes feed the live
 * retry queue, and gaps in the packet counter are filled with reconstructed or interpolated
 * packets. Every resulting packet then goes out as a hex text line through the Broadcast methods,
 * which route by listener flags. Client commands arrive in socketListener_DataReceived, which
 * handles authentication, webcam control, radio sends and the two retriable message queues. Three
 * timers drive channel hopping, once-a-second state publishing into a memory mapped file and
 * idle-message retries, and StartServer must follow the constructor before clients can connect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using Open.Nat;
using SelreRex;
using System.Drawing;
using System.Reflection;
using Log = TalraZo.Log;

namespace BrabeZa
{
  /// <summary>
  /// Owns the USB link, the listening socket, the client list, the retry queues and the timers, so
  /// one instance serves one dongle and one TCP port.
  /// </summary>
  public class TalraZo
  {
    TalraZoOptions options;
    public int EP_Full_errors = 0;
    /// <summary>
    /// Multiplied by the packet's hardwareTime to give a millisecond figure that is only written to
    /// the log when timing is lost.
    /// </summary>
    public const double usb_clock_period_ms = 0.0106666666666667;
    /// <summary>
    /// Running sum of wall-clock gaps between data packets; divided by nsamples it gives
    /// average_ms, which is logged on timing loss.
    /// </summary>
    double tot_ms_since_last_sample = 0;
    public int CLIENT_WRITE_LATENCY;
    /// <summary>
    /// Static, so once any instance has detected the sensor the flag stays set for the whole
    /// process.
    /// </summary>
    static bool TemperXPresent = false;
    /// <summary>
    /// Static and set only when SetUploaderMode succeeds; while non-null, every emitted data packet
    /// is also handed to it, and StopServer closes and clears it.
    /// </summary>
    static Uploader uploader;
    /// <summary>
    /// Counts data packets of a valid type, including the first one, so checks for nsamples &gt; 1
    /// mean "a previous packet exists".
    /// </summary>
    private long nsamples = 0;
    /// <summary>
    /// Incremented once per second by Seconds_Timer_Tick; every tenth tick triggers a temperature
    /// and humidity broadcast.
    /// </summary>
    private int nseconds = 0;
    private LanvaTo hdv = new LanvaTo();

    /// <summary>
    /// Messages waiting for a radio ack in live mode; they are retried each time a data packet
    /// arrives and are always touched under a lock on the list itself.
    /// </summary>
    private List<RetriableMessage> LiveMessages = new List<RetriableMessage>();
    /// <summary>
    /// Messages waiting for an ack in idle mode; they are retried by MessageRetryTimer every 100 ms
    /// and removed when a 0xFD ack packet names their id.
    /// </summary>
    private List<RetriableMessage> IdleMessages = new List<RetriableMessage>();

    private System.Diagnostics.Stopwatch sw;
    private long longpacketcount = 0;
    private double average_ms = 0;
    /// <summary>
    /// Set while a timed packet is being handled; a second handler call waits on it inside
    /// packetLock, and the end of USBEventHandler clears it.
    /// </summary>
    private bool PROCESSING_PACKET = false;
    private readonly object packetLock = new object();

    public delegate void TalraZoDelegate(int fps, int fps_eeg_reconstructed, int fps_eeg_interpolated);
    public event TalraZoDelegate FPSReport;
    public delegate void PortTestHandler(int port, bool result);
    public static event PortTestHandler PortTestResult;

    private string previous_buffer_string = "";
    /// <summary>
    /// Compared with the counter in buf[0] of the next packet to find how many packets were
    /// skipped.
    /// </summary>
    private int previous_packet_counter = -1;	// first packet, always -1

    byte[] bufold = new byte[64];

    #region "TCP Server Vars"
    private int TCP_SOCKET_PORT = 8000;
    private string localIP = "";

    static bool upnp_open = false;
    private TcpListener m_server = null;                               // server - listen for connections
    private bool m_stopServer = false;                                 // flag - stops listeners
    private bool m_stopPurging = false;
    private Thread m_serverThread = null;                              // thread a - main thread
    private Thread m_purgingThread = null;                             // thread b - process disconnect
    /// <summary>
    /// Holds RalsaLio objects. It stays null until StartServer runs and becomes null again after
    /// StopAllSocketListers, which is why every broadcast first checks for null.
    /// </summary>
    private ArrayList m_socketListenersList = null;                    // list of socket listeners
    #endregion
    #region "Memory Mapped File"
    private long ms_since_last_sample = 0;
    /// <summary>
    /// The constructor opens a 10000-byte shared map under this name, and UpdateMemoryMappedFile
    /// overwrites it from offset 0 once per second.
    /// </summary>
    private string memoryMappedFileName = "TalraZo"; // Name to give to the memory mapped file
    private MemoryMappedFile mmf;
    #endregion
    #region "Dongle"
    public USBHIDLink usbhidlink;
    private PacketPreprocessor packetPreprocessor;
    private PacketUnpacker packetUnpacker;
    private NeuroServer ns;
    #endregion
    #region "Console Vars"
    public int fps = 0;
    /// <summary>
    /// True while the dongle reports version 6; it lets HELLO without an argument and TIMING
    /// authenticate a client at once.
    /// </summary>
    public bool ZMAX_TOTAL_VERSION = false;
    /// <summary>
    /// fps and its two sub-counts are per-second totals, because Seconds_Timer_Tick reports and
    /// then zeroes them.
    /// </summary>
    public int fps_eeg_reconstructed = 0;
    public int fps_eeg_interpolated = 0;
    #endregion
    public bool is_RecordingStarted = false;
    private int FHSS_currentchannel = 0;

    public const string base_server_url = "http://devicevendor.example/studio/";


    #region FHSS
    private bool FHSS_enabled = false;
    private static SelreRex.FHSS fhss;
    #endregion
    #region "Timers"
    private System.Timers.Timer FHSS_Timer;
    private System.Timers.Timer Seconds_Timer;
    private System.Timers.Timer MessageRetryTimer;
    #endregion
    #region "Constructor/Destructor"
    /// <summary> 
    /// Constructor
    /// </summary>	
    public TalraZo(USBHIDLink hl, TalraZoOptions hdso)
    {
      // The order below matters. Init needs usbhidlink and fhss, and the local IP probe must run
      // before SetUploaderMode, which sends localIP.
      options = hdso;
      sw = System.Diagnostics.Stopwatch.StartNew();

      usbhidlink = hl;
      TCP_SOCKET_PORT = hdso.TCP_SOCKET_PORT;
      CLIENT_WRITE_LATENCY = hdso.CLIENT_WRITE_LATENCY;
      fhss = new SelreRex.FHSS();
      fhss.enabled = FHSS_enabled;
      // create socket server for listening
      IPEndPoint listenerEndpoint = new IPEndPoint(IPAddress.Any, TCP_SOCKET_PORT);
      Init(listenerEndpoint);

      using (Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
      {
        try
        {
          // "connect" to Google so as to be sure to get the correct address associated with the local network
          sock.Connect(hdso.LOCAL_IP_PROBE_ADDRESS, 65530);
          IPEndPoint endPointLocal = sock.LocalEndPoint as IPEndPoint;
          localIP = endPointLocal.Address.ToString();
        }
        catch (SocketException)
        {
          // no network, localIP stays empty
        }
      }

      /* Attemps to authenticate for OEM mode */
      if (hdso.UPLOADER_USERNAME != "")
      {
        // On success the password in the shared options object is masked right after use. On
        // failure the constructor returns early, so mmf stays null, no sensor check runs and
        // webcam frames are never subscribed.
        bool uploader_authenticated = SetUploaderMode(hdso.UPLOADER_USERNAME, hdso.UPLOADER_PASSWORD, hdso.TCP_SOCKET_PORT.ToString());
        hdso.UPLOADER_PASSWORD = "****";
        if (!uploader_authenticated)
        {
          // Error Authenticating
          LastError = ServerError.UPLOADER_AUTH;
          return;
        }
      }

      // Capacity is fixed at 10000 bytes, so the serialized ServerState must fit in it.
      mmf = MemoryMappedFile.CreateOrOpen(memoryMappedFileName, 10000, MemoryMappedFileAccess.ReadWrite);

      // The sensor is only probed on Windows runtimes and only if the helper executable sits in
      // the working directory.
      if (IsRunningOnMono() == false && File.Exists("TemperX.exe"))
      {
        Log.l("TemperX logging module detected. Verifying sensor presence.");
        TemperXValues t = GetTemperX();
        if (t != null)
        {
          Log.l("TemperX sensor detected, current readings: " + t.temp.ToString() + " C " + t.hum.ToString() + "%");
          TemperXPresent = true;
        }
        else
        {
          Log.l("TemperX sensor not plugged in and will not be used.");
        }

      }
      // Every webcam frame from hdv is encoded and broadcast by Hdv_newFrame.
      hdv.newFrame += Hdv_newFrame;
      Log.l("Server started");
    }

    /// <summary>
    /// Encodes a webcam frame as JPEG at quality 50 and broadcasts it as "JPG " followed by the
    /// Base64 image, so clients get one text line per frame.
    /// </summary>
    private void Hdv_newFrame(Bitmap bmp)
    {
      byte[] imgbytes = null;
      using (MemoryStream ms = new MemoryStream())
      {
        System.Drawing.Imaging.ImageCodecInfo[] info = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders();
        System.Drawing.Imaging.ImageCodecInfo info1 = null;
        foreach (System.Drawing.Imaging.ImageCodecInfo i in info)
        {
          // No break, so if several encoders report image/jpeg the last one found is used.
          if (i.MimeType == "image/jpeg")
            info1 = i;
        }

        // Create an Encoder object based on the GUID

        // for the Quality parameter category.
        System.Drawing.Imaging.Encoder myEncoder = System.Drawing.Imaging.Encoder.Quality;

        // Create an EncoderParameters object.
        // An EncoderParameters object has an array of EncoderParameter
        // objects. In this case, there is only one
        // EncoderParameter object in the array.
        System.Drawing.Imaging.EncoderParameters myEncoderParameters = new System.Drawing.Imaging.EncoderParameters(1);

        // Save the bitmap as a JPEG file with quality level 50.
        System.Drawing.Imaging.EncoderParameter myEncoderParameter = new System.Drawing.Imaging.EncoderParameter(myEncoder, 50L);
        myEncoderParameters.Param[0] = myEncoderParameter;
        bmp.Save(ms, info1, myEncoderParameters);
        imgbytes = ms.ToArray();
        BroadcastOutput("JPG " + Convert.ToBase64String(imgbytes));
      }
    }

    /// <summary>
    /// Runs the helper executable and reads its standard output line by line. The first line whose
    /// first and third comma-separated fields both parse as numbers gives temperature and humidity;
    /// the second field is ignored.
    /// </summary>
    public TemperXValues GetTemperX()
    {
      if (File.Exists("TemperX.exe") == false)
        return null;
      TemperXValues tempv = new TemperXValues();
      Process p = new Process();

      // Setup the process start info class that defines all process launch
      // parameters
      p.StartInfo = new ProcessStartInfo()
      {
        FileName = "TemperX.exe",
        Arguments = "",
        UseShellExecute = false,
        RedirectStandardOutput = true,
        CreateNoWindow = true,
      };
      // Start the process
      p.Start();

      // Create a reader for the standard output. You also need to create a reader
      // for the standard error if you want to capture it separately
      while (!p.StandardOutput.EndOfStream)
      {
        // Read a line from the child process
        var Line = p.StandardOutput.ReadLine();
        // A "!" anywhere in the output ends the search with null, the same result as a missing
        // executable or output with no parsable line.
        if (Line.IndexOf("!") > -1)
          return null; //sensor not plugged in
        string[] str = Line.Split(',');
        double temp;
        double hum;
        if (double.TryParse(str[0], out temp) && double.TryParse(str[2], out hum))
        {
          tempv.temp = temp;
          tempv.hum = hum;
          return tempv;
        }
      }
      return null; //sensor not plugged in
    }

    /// <summary>
    /// Hashes the ASCII bytes of the input and returns the 16-byte digest as 32 uppercase hex
    /// characters; characters outside ASCII are replaced before hashing.
    /// </summary>
    public static string CreateMD5(string input)
    {
      // Use input string to calculate MD5 hash
      using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
      {
        byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
        byte[] hashBytes = md5.ComputeHash(inputBytes);

        // Convert the byte array to hexadecimal string
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        for (int i = 0; i < hashBytes.Length; i++)
        {
          sb.Append(hashBytes[i].ToString("X2"));
        }
        return sb.ToString();
      }
    }

    /// <summary>
    /// Sends the credentials, the local IP and the port as query parameters and counts any reply
    /// longer than three characters as success. That reply is logged as the global IP, and any
    /// exception, network or otherwise, yields false.
    /// </summary>
    public bool SetUploaderMode(string username, string password, string port)
    {
      try
      {
         
        WebClient wc = new WebClient();
        string webpage = "http://devicevendor.example/ulink.php?mode=check_user&username=" + Uri.EscapeDataString(username) + "&password=" + Uri.EscapeDataString(password) +
            "&localip=" + localIP + "&port=" + port;
        
        string result = wc.DownloadString(webpage);
        if (result.Length > 3)
        {
          uploader = new Uploader(username, password);
          Log.l("Uploader authentication successful, global IP: " + result);
          return true;
        }
        return false;
      }
      catch (Exception)
      {
        Log.l("Uploader cannot connect for authentication");
        return false;
      }
    }

    /// <summary>
    /// Starts one background thread per port, so results arrive out of order through
    /// PortTestResult. A reply must be exactly two space-separated tokens, and a second token of
    /// "1" means the port tested open.
    /// </summary>
    public static void Listener_TestPorts(int[] listener_ports)
    {
      foreach (var p in listener_ports)
      {
        new Thread(new ThreadStart(() =>
                {
                  Thread.CurrentThread.IsBackground = true;
                  SelreRex.WebDownload wd = new SelreRex.WebDownload(16000);
                  try
                  {
                    string res = wd.DownloadString(base_server_url + "portcheck.php?port=" + p.ToString());
                    string[] res_ex = res.Split(' ');
                    // Any other reply shape, and any WebException, raises no event, so a caller
                    // cannot tell a failed check from one still running.
                    if (res_ex.Length == 2)
                    {
                      if (res_ex[1] == "1")
                      {
                        PortTestResult?.Invoke(p, true);
                      }
                      else
                        PortTestResult?.Invoke(p, false);
                    }
                  }
                  catch (WebException)
                  {
                  }
                })).Start();
      }
    }

    /// <summary>
    /// Function to update the memory mapped file with the data of this class.
    /// </summary>
    private void UpdateMemoryMappedFile()
    {
      // Only authenticated listeners count, so connected clients that have not passed HELLO are
      // left out of nclients.
      int nclients = 0;
      if (m_socketListenersList != null)
      {
        foreach (var cl in m_socketListenersList)
        {
          if (((RalsaLio)cl).authenticated == true)
            nclients++;
        }
      }
      ServerState ss = new ServerState
      {
        port = TCP_SOCKET_PORT,
        nclients = nclients,
        fps = fps,
        fps_eeg_reconstructed = fps_eeg_reconstructed,
        fps_eeg_interpolated = fps_eeg_interpolated,
      };

      // Serialize the state
      BinaryFormatter bf = new BinaryFormatter();
      MemoryStream ms = new MemoryStream();
      // Simple assembly style leaves the version out of the type identity, so a reader built
      // against another build of ServerState can still deserialize it.
      bf.AssemblyFormat = FormatterAssemblyStyle.Simple;
      bf.Serialize(ms, ss);
      byte[] bytesToWrite = ms.ToArray();

      if (mmf != null)
      {
        using (var mmStream = mmf.CreateViewStream())
        {
          // The view covers only the serialized length; bytes beyond it keep whatever an earlier,
          // longer write left there.
          using (var accessor = mmf.CreateViewAccessor(0, bytesToWrite.Length))
          {
            accessor.WriteArray(0, bytesToWrite, 0, bytesToWrite.Length);
          }
        }
      }
    }

    /// <summary>
    /// Returns the first IPv4 address DNS lists for this host and throws when there is none; the
    /// order depends on the resolver.
    /// </summary>
    public static string GetLocalIPAddress()
    {

      foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
      {
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
          return ip.ToString();
        }
      }
      throw new Exception("No network adapters with an IPv4 address in the system!");
    }

    /// <summary>
    /// Asks the vendor server for the address it sees; a WebException gives an empty string instead
    /// of an error.
    /// </summary>
    public static string GetGlobalIPAddress()
    {
      SelreRex.WebDownload wd = new SelreRex.WebDownload(16000);
      try
      {
        var ip = wd.DownloadString(base_server_url + "myip.php");
        return ip;
      }
      catch (WebException)
      {
        return "";
      }
    }

    /// <summary>
    /// Logs every IPv4 unicast address of each interface that is up, one log line per address.
    /// </summary>
    public string ListIpAddresses()
    {
      string s = "";
      Log.l("Listening to IP addresses: ");
      foreach (NetworkInterface netInterface in NetworkInterface.GetAllNetworkInterfaces())
      {
        if (netInterface.OperationalStatus == OperationalStatus.Up)
        {
          foreach (UnicastIPAddressInformation addrInfo in netInterface.GetIPProperties().UnicastAddresses)
          {
            if (addrInfo.Address.AddressFamily == AddressFamily.InterNetwork) // IPv4  
            {
              Log.l(addrInfo.Address.ToString() + " ");
            }
          }
        }
      }
      Log.l("");
      return s;
    }
    // Class destructor
    ~TalraZo()
    {
      // Finalizers can run on any thread at any time after the object is unreachable, so this
      // cleanup has no fixed timing relative to other code.
      if (mmf != null)
        mmf.Dispose();
      StopServer();
    }
    #endregion
    #region "Server Functions"

    /// <summary>
    /// Attaches USBEventHandler to a replacement link and resets the packet counter, so the next
    /// data packet is measured as if it were the first.
    /// </summary>
    public void setNewUSBObject(USBHIDLink ul)
    {
      usbhidlink = ul;
      usbhidlink.usbHandler += new USBHIDLink.USBEventDelegate(USBEventHandler);
      // With -1 the first packet's distance is its counter plus one.
      previous_packet_counter = -1;
    }

    public ServerError LastError;
    /// <summary> 
    /// Initializes the TCPServer class
    /// </summary>	
    private void Init(IPEndPoint ipNport)
    {
      // Only the listener object is created here; it does not listen until StartServer calls
      // Start.
      ns = new NeuroServer();
      packetUnpacker = new PacketUnpacker();
      packetPreprocessor = new PacketPreprocessor();
      try
      {
        m_server = new TcpListener(ipNport);
        // The dongle may be absent at start, so RF setup runs only if it is ready; a later
        // DEVICE_ADDED event repeats InitRF.
        usbhidlink.connectIfPresent();
        if (usbhidlink.deviceReady())
        {
          usbhidlink.InitRF();
          Log.l("Silicon Version: " + usbhidlink.SiliconVersion.ToString());
        }
        usbhidlink.usbHandler += new USBHIDLink.USBEventDelegate(USBEventHandler);

        // Sets the reference time for the first packet's gap, so a packet arriving 960 ms or more
        // after start counts as a timing loss.
        fhss.lastsample_datetime = DateTime.Now;    //just a reset

        FHSS_Timer = new System.Timers.Timer(10);
        FHSS_Timer.Enabled = FHSS_enabled;
        FHSS_Timer.Elapsed += new System.Timers.ElapsedEventHandler(this.FHSStimer_Tick);
        FHSS_Timer.AutoReset = true;
        // Start sets Enabled to true, so this timer runs even when FHSS is off; FHSStimer_Tick
        // then does nothing because fhss.enabled is checked there.
        FHSS_Timer.Start();


        Seconds_Timer = new System.Timers.Timer(1000);
        Seconds_Timer.Enabled = true;
        Seconds_Timer.Elapsed += new System.Timers.ElapsedEventHandler(this.Seconds_Timer_Tick);
        Seconds_Timer.AutoReset = true;
        Seconds_Timer.Start();

        MessageRetryTimer = new System.Timers.Timer(100);
        MessageRetryTimer.Enabled = true;
        MessageRetryTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.IdleMessageRetryTimer_Tick);
        MessageRetryTimer.AutoReset = true;
        MessageRetryTimer.Start();
      }
      catch (Exception e)
      {
        m_server = null;
        LastError = ServerError.INIT_FAILED;
        Log.e("Server initialisation failed: " + e.Message, ConsoleColor.Red);
      }
    }

    /// <summary>
    /// Every 100 ms this resends idle messages that are due and drops those that have run out of
    /// retries.
    /// </summary>
    private void IdleMessageRetryTimer_Tick(object sender, System.EventArgs e)
    {
      ProcessRetriableMessages(IdleMessages, false);
    }

    private string GetDongleStatusString()
    {
      if (usbhidlink.deviceReady())
        return "_DONGLE_INSERTED";
      else
        return "_DONGLE_REMOVED";
    }

    public void BroadcastDongleState()
    {
      BroadcastOutput(GetDongleStatusString());
    }

    private void UpdateConsole()
    {
      FPSReport?.Invoke(fps, fps_eeg_reconstructed, fps_eeg_interpolated);
    }

    /// <summary>
    /// Publishes state and raises FPSReport before zeroing the counters, so both see the totals of
    /// the last second; every tenth second the temperature and humidity are also broadcast.
    /// </summary>
    private void Seconds_Timer_Tick(object sender, System.EventArgs e)
    {

      UpdateMemoryMappedFile();
      UpdateConsole();
      fps = 0;
      fps_eeg_reconstructed = 0;
      fps_eeg_interpolated = 0;
      nseconds++;

      if (nseconds % 10 == 0) // temp / hum
      {
        TemperXValues tempx = GetTemperX();
        BroadcastTempHum(tempx);
      }

    }

    /// <summary>
    /// Runs every 10 ms. When Poll reports a hop is due, the dongle skips to the next channel and
    /// clients are told the new channel.
    /// </summary>
    private void FHSStimer_Tick(object sender, System.EventArgs e)
    {
      if (fhss.enabled)
      {
        if (fhss.Poll())
        {
          usbhidlink.SkipNextChannel();
          BroadcastChannelNumber();
        }
      }
    }

    private string GetDongleChannelNumber()
    {
      // Sent as "RFCH" followed by the channel and the finding_transmitter flag, separated by
      // spaces.
      return "RFCH " + usbhidlink.channel.ToString()+" "+fhss.finding_transmitter.ToString();
    }

    private void BroadcastTempHum(TemperXValues v)
    {
      if (v != null)
        BroadcastOutput("TEMPHUM " + v.temp.ToString() + "," + v.hum.ToString());
    }

    private void BroadcastChannelNumber()
    {
      BroadcastOutput(GetDongleChannelNumber());
    }

    /// <summary>
    /// Handles all dongle events on the caller's thread. Plug-in and removal update clients, and
    /// each timed packet is decoded, gap-filled and broadcast. PROCESSING_PACKET is cleared at the
    /// end for every event code, including plug events.
    /// </summary>
    private void USBEventHandler(int eventcode, object data)
    {
      if (eventcode == (int)USBHIDLink.USBEvent.DEVICE_ADDED)
      {
        Log.l("Dongle plugged in");
        try
        {
          // Any running read is stopped and the device given 500 ms before RF is reinitialised.
          usbhidlink.StopAsyncRead();
        }
        catch (System.IO.IOException)
        {
          Log.e("IOException in StopAsyncRead.", ConsoleColor.Red);

        }
        Thread.Sleep(500);
        BroadcastDongleState();
        usbhidlink.InitRF();
        Log.l("Silicon Version: " + usbhidlink.SiliconVersion.ToString());
      }
      if (eventcode == (int)USBHIDLink.USBEvent.DEVICE_REMOVED)
      {
        Log.l("Dongle removed");
        BroadcastDongleState();
      }

      if (eventcode == (int)USBHIDLink.USBEvent.TIMED_ASYNC_PACKET_RECEIVED)
      {


        // The assignment on the next line replaces this value with microseconds since the Unix
        // epoch, which is what the TIME broadcasts format with "0".
        double ms_since_last_sample = (sw.ElapsedTicks * 1000000.0) / Stopwatch.Frequency;
        ms_since_last_sample = (DateTimeOffset.UtcNow.Ticks - 621355968000000000L) / 10.0;

        lock (packetLock)
        {
          // The wait happens while holding packetLock, so further callers block on the lock rather
          // than spinning here.
          while (PROCESSING_PACKET)
          {
            Log.l("AsyncPacketReceived, but still processing old packet.");
            Thread.Sleep(1);
          }

          PROCESSING_PACKET = true;
        }
        TimedAsyncObject tao = (TimedAsyncObject)data;

        bool previous_version = ZMAX_TOTAL_VERSION;
        // Version 6 means the full version; any other value switches it off.
        if (tao.dongle_version == 6)
          ZMAX_TOTAL_VERSION = true;
        else
          ZMAX_TOTAL_VERSION = false;

        // When the version changes, each client that asked for OEM authentication and is not yet
        // authenticated is admitted, and one that asked for timing becomes a timing listener.
        if (ZMAX_TOTAL_VERSION != previous_version)
        {
          if (m_socketListenersList != null)
            foreach (RalsaLio s in m_socketListenersList)
            { //note this break the closing of the connection
              if (s.authenticated == false && s.oem_authentication_requested)
              {
                s.authenticated = true;
                s.is_timingListener = s.oem_timing_requested;
                s.oem_authentication_requested = false;
                BroadcastDongleState();
              }
            }

        }


        #region get data from TAO

        bool isDebugPacket = false;
        ulong hardwareTime = tao.hardwareTime;
        Byte[] buf = tao.readData;
        int currentpkt = buf[0];

        // Counter values 0xFC and above are control packets; isDebugPacket keeps them out of the
        // data path and out of the counter update.
        if (buf[0] == 0xFC)  //debug packet in string??
        {
          isDebugPacket = true;
          byte[] sarr = new byte[15];
          System.Buffer.BlockCopy(buf, 1, sarr, 0, 15);
          String dscrs = System.Text.Encoding.ASCII.GetString(sarr);
          Log.l("Debug packet: " + dscrs);
        }
        else if (buf[0] == 0xFD) //ack packet
        {
          isDebugPacket = true;
          // buf[1] counts the id byte plus the payload. For example, 4 gives a 3-byte payload
          // copied from buf[3] to buf[5].
          byte payload_length = buf[1];
          byte ack_packet_id = buf[2];
          try
          {
            // A length of 0 makes the size negative and throws OverflowException; a length
            // reaching past the buffer makes Array.Copy throw ArgumentException.
            byte[] payload = new byte[(payload_length - 1)];
            Array.Copy(buf, 3, payload, 0, payload_length - 1);
            String bytestring = BitConverter.ToString(payload);
            // Only an ack for an id still queued is broadcast as IDLEMODE_ACKBYTES; unknown ids
            // are only logged.
            if (RemoveRetriableMessageById(IdleMessages, ack_packet_id) > -1)
            {
              BroadcastOutput("IDLEMODE_ACKBYTES " + ack_packet_id.ToString() + " " + bytestring);
              Log.l("IDLEMODE_ACKBYTES " + ack_packet_id + " " + bytestring);
            }
            else
              Log.l("CANT FIND IDLEMODE_ACKBYTES " + ack_packet_id + " " + bytestring);
          }
          catch (OverflowException)
          {
            Log.l("Overflow exception. Bad packet?");
            BroadcastOutput("Overflow exception. Bad packet?");
          }
          catch (ArgumentException)
          {
            Log.l("Argument exception. Bad packet?");
            BroadcastOutput("Argument exception. Bad packet?");
          }
        }
        else if (buf[0] > 0xFB)
        {
          isDebugPacket = true;
          Log.l("Strange packet received! " + BitConverter.ToString(buf));
          BroadcastOutput("Strange packet received! " + BitConverter.ToString(buf));
        }

        #endregion
        if (!isDebugPacket)
        {
          bool interpolation_done = false;
          if (packetPreprocessor.isPpbufValid() == false)
            Log.e("BUFFER INVALID!", ConsoleColor.Red);
          byte[] last_packet = packetPreprocessor.getLastPacket();

          // Maps the counter to a type in the range 1 to 9; for example, counter 12 gives type 4.
          int packettype = (buf[0] % 9) + 1;
          if (packettype >= 1 && packettype <= 9)
          {
            #region "Parse ack bytes"
            int ackbyte = (int)buf[28];
            // Bit 0x40 flags a send report, and the low six bits carry the count that is
            // broadcast.
            if ((ackbyte & 0x40) > 0)
            {
              ackbyte &= 0x3F;
              BroadcastOutput("LIVEMODE_SENTBYTES " + ackbyte.ToString());
            }
            if (packettype == 4)
            {
              // In type 4 packets the low six bits of byte 13 name a live message id that the
              // receiver acked; 0 means no ack.
              byte legacy_ackpack = (byte)((buf[13] & 0x3F));
              //received a packet ack - but not the new 64 byte packet
              if (legacy_ackpack > 0)
              {
                BroadcastOutput("LIVEMODE_ACKBYTES " + legacy_ackpack.ToString());
                lock (LiveMessages)
                {
                  if (RemoveRetriableMessageById(LiveMessages, legacy_ackpack) == -1)
                  {
                    BroadcastOutput("Strange ACK received! " + BitConverter.ToString(buf));
                  }
                }
              }
            }
            lock (LiveMessages)
            {
              // Live retries are driven by packet arrival, so without incoming data no live
              // message is resent or expired.
              ProcessRetriableMessages(LiveMessages, true);
            }

            #endregion
            // The gap uses wall-clock time between handler calls, not the hardware time.
            double ms_since_last_sample_direct = (DateTime.Now - fhss.lastsample_datetime).TotalMilliseconds;
            fhss.lastsample_datetime = DateTime.Now;

            double ms_since_last_sample_hw;
            ms_since_last_sample_hw = hardwareTime * usb_clock_period_ms;
            tot_ms_since_last_sample += ms_since_last_sample_direct;
            nsamples++;
            average_ms = tot_ms_since_last_sample / nsamples;
            string hardwareTime_string = BitConverter.ToString(BitConverter.GetBytes(hardwareTime));

            byte[] buffer = packetUnpacker.UnpackBuffer(buf);

            // Two bytes from hdv are added after the unpacked data, high byte first, so each
            // broadcast packet carries that value at its end.
            Array.Resize(ref buffer, buffer.Length + 2); //append hd processed values
            UInt16 hd = hdv.ValOut;
            buffer[buffer.Length - 2] = (byte)(hd >> 8);
            buffer[buffer.Length - 1] = (byte)(hd & 0xFF);
            int packet_distance = 0;

            // Under 960 ms the packet counter is trusted; otherwise the gap is estimated from
            // elapsed time.
            if (ms_since_last_sample_direct < 960)
            {

              if (currentpkt < previous_packet_counter)
              {	//rollover
                // Counters run below 252, so a smaller counter means a wrap. For example, previous
                // 250 and current 2 turns previous into -2 and gives a distance of 4.
                previous_packet_counter -= 252;
              }
              packet_distance = currentpkt - previous_packet_counter;
              if (packet_distance == 0)
                Log.e("PACKET DISTANCE IS 0!!!!!", ConsoleColor.Red);
            }
            else
            {
              // For the first packet after a long gap, distance stays 0 and the packet is emitted
              // once in the else branch as "D00.".
              if (nsamples > 1)  // first packet
              {
                double expected_sample_period = 3.90625;
                // For example, 1000 ms / 3.90625 rounds to 256 packets. interpolation_done then
                // makes every one of them interpolated rather than reconstructed.
                packet_distance = (int)(Math.Round(ms_since_last_sample_direct / (expected_sample_period)));
                previous_packet_counter = currentpkt - 1;
                if (currentpkt < 0)
                  currentpkt += 0xFC;
                interpolation_done = true;
                if (packet_distance == 0)
                  Log.e("PACKET DISTANCE IS 0!!!!!", ConsoleColor.Red);

                Log.e("Interpolating with time base loss! Dist: " + packet_distance.ToString(), ConsoleColor.Red);
                Log.e("ms_since_last_sample : " + ms_since_last_sample_direct.ToString(), ConsoleColor.Red);
                Log.e("ms_since_last_sample_hw : " + ms_since_last_sample_hw.ToString(), ConsoleColor.Red);
                Log.e("buffer_sample_period : " + expected_sample_period.ToString(), ConsoleColor.Red);
                Log.e("hardwareTime : " + hardwareTime.ToString(), ConsoleColor.Red);
                Log.e("average ms : " + average_ms.ToString(), ConsoleColor.Red);
                BroadcastOutput("TIMING LOSS!!!\r\n");
              }
            }

            // 153600 packets at 3.90625 ms each is 600 seconds. Distances that large skip gap
            // filling and are emitted once in the else branch.
            const int no_data_packet_dist = 153600;
            if (packet_distance >= no_data_packet_dist) //about 10 min
            {
              BroadcastOutput("RECEIVER_GONE");
              Log.e("No data in over 10 minutes. Broadcasting RECEIVER_GONE", ConsoleColor.Red);
            }

            if (packet_distance > 1 && packet_distance < no_data_packet_dist)	//interpolation
            {
              // On the first packet this branch emits nothing, so a first packet whose counter
              // implies a gap is not broadcast.
              if (nsamples > 1)		//ignore the first packet since we don't have a previous one to interpolate with
              {
                if (packet_distance > options.LOG_PACKET_INTERPOLATION_GREATER_THAN)
                  Log.w("Interpolation - " + (packet_distance - 1) + " packets", ConsoleColor.Red);

                int local_packet_counter = 1;

                // For an ordinary counter gap the last seven slots are rebuilt from the current
                // packet. The final slot is a copy, and slots d-2 to d-7 call fillEEGBuffer with
                // indexes 5 down to 0. Earlier slots are interpolated between last_packet and the
                // current buffer. For example, distance 3 gives indexes 4 and 5, then the copy.
                for (int i = 0; i < packet_distance; i++)
                {

                  byte[] buf2 = new byte[buffer.Length];

                  Array.Copy(buffer, buf2, buffer.Length);

                  // This unpacks the raw packet buf, not the unpacked buffer, and it is recomputed
                  // on every iteration.
                  int[,] unpacked_eeg = packetUnpacker.UnpackEEGData(buf);
                  if (i == (packet_distance - 1) && interpolation_done == false)
                  {
                    buf2[0] = 0x0A; //reconstructed
                  }
                  else if (i == (packet_distance - 2) && interpolation_done == false)
                  {
                    buf2 = packetPreprocessor.fillEEGBuffer(buffer, 5, unpacked_eeg);
                    buf2[0] = 0x0A; //reconstructed
                  }
                  else if (i == (packet_distance - 3) && interpolation_done == false)
                  {
                    buf2 = packetPreprocessor.fillEEGBuffer(buffer, 4, unpacked_eeg);
                    buf2[0] = 0x0A; //reconstructed
                  }
                  else if (i == (packet_distance - 4) && interpolation_done == false)
                  {
                    buf2 = packetPreprocessor.fillEEGBuffer(buffer, 3, unpacked_eeg);
                    buf2[0] = 0x0A; //reconstructed
                  }
                  else if (i == (packet_distance - 5) && interpolation_done == false)
                  {
                    buf2 = packetPreprocessor.fillEEGBuffer(buffer, 2, unpacked_eeg);
                    buf2[0] = 0x0A; //reconstructed
                  }
                  else if (i == (packet_distance - 6) && interpolation_done == false)
                  {
                    buf2 = packetPreprocessor.fillEEGBuffer(buffer, 1, unpacked_eeg);
                    buf2[0] = 0x0A; //reconstructed
                  }
                  else if (i == (packet_distance - 7) && interpolation_done == false)
                  {
                    buf2 = packetPreprocessor.fillEEGBuffer(buffer, 0, unpacked_eeg);
                    buf2[0] = 0x0A; //reconstructed
                  }
                  else
                  {
                    buf2 = packetPreprocessor.interpolate(last_packet, buffer, i, packet_distance);
                    buf2[0] = 0x0B; //interpolated
                  }

                  if (buf2[0] == 0x0A)
                    fps_eeg_reconstructed++;
                  if (buf2[0] == 0x0B)
                    fps_eeg_interpolated++;
                  fps++;
                  String s1 = BitConverter.ToString(buf2);
                  // local_packet_counter is never changed, so every gap-filled line starts with
                  // "D01.".
                  String s2 = "D" + local_packet_counter.ToString("X2") + "." + s1;

                  if (uploader != null)
                    uploader.Packet(buf2);

                  longpacketcount++;
                  // Each 512th emitted packet sends a TIME line; BroadcastTiming drops it unless
                  // recording has started.
                  if (longpacketcount % 512 == 0)
                    BroadcastTiming("TIME " + longpacketcount.ToString() + " " + ms_since_last_sample.ToString("0"));

                  BroadcastOutput(s2);
                  BroadcastNeuroServerOutput(ns.GetNeuroServerOutput(buf2));
                }
              }
            }
            else
            {
              fps++;
              // Only this single-packet path calls pushPacket, so packets emitted through gap
              // filling are not pushed.
              packetPreprocessor.pushPacket(buffer);

              String s1 = BitConverter.ToString(buffer);
              // The prefix is the distance in two hex digits, so a normal packet is "D01."
              // followed by the dashed hex bytes.
              String s2 = "D" + packet_distance.ToString("X2") + "." + s1;
              if (uploader != null)
                uploader.Packet(buffer);

              longpacketcount++;
              if (longpacketcount % 512 == 0)
                BroadcastTiming("TIME " + longpacketcount.ToString() + " " + ms_since_last_sample.ToString("0"));
              BroadcastOutput(s2);
              BroadcastNeuroServerOutput(ns.GetNeuroServerOutput(buffer));
            }
            String lastbuf = BitConverter.ToString(buffer);
            previous_buffer_string = lastbuf;
          }
          else
            Log.e("Strange packet type received: " + packettype.ToString(), ConsoleColor.Red);

          // Also runs for the first packet and after timing loss, so the next distance is always
          // measured from this packet.
          previous_packet_counter = currentpkt; //always update this no matter what packet type
          bufold = buf;
        }

      }
      PROCESSING_PACKET = false;
    }

    /// <summary>
    /// The new latency becomes the default for clients accepted later and is also applied to every
    /// current one; the client list must exist, so StartServer must have run.
    /// </summary>
    public void SetClientLatency(int i)
    {
      CLIENT_WRITE_LATENCY = i;
      foreach (RalsaLio s in m_socketListenersList)
      {
        s.Write_Latency = i;
      }
    }
    /// <summary>
    /// Sends to authenticated clients that are neither NeuroServer nor timing listeners.
    /// Unauthenticated clients receive nothing from here.
    /// </summary>
    private void BroadcastOutput(string s)
    {
      if (m_socketListenersList == null)
        return;
      try
      {
        foreach (RalsaLio socketlistener in m_socketListenersList)
        {
          if (socketlistener.authenticated && !socketlistener.is_neuroserver && !socketlistener.is_timingListener)
            socketlistener.AddToOutBuffer(s);
        }
      }
      catch (System.InvalidOperationException exIO)
      {
        Log.e(exIO.ToString(), ConsoleColor.Red);
        Log.l("Listeners: " + m_socketListenersList.Count.ToString());
      }
    }


    /// <summary>
    /// Only authenticated NeuroServer sockets get these lines, which hold the NeuroServer form of
    /// each emitted packet.
    /// </summary>
    private void BroadcastNeuroServerOutput(string s)
    {
      if (m_socketListenersList == null)
        return;
      try
      {
        foreach (RalsaLio socketlistener in m_socketListenersList)
        {
          if (socketlistener.authenticated && socketlistener.is_neuroserver)
            socketlistener.AddToOutBuffer(s);
        }
      }
      catch (System.InvalidOperationException exIO)
      {
        Log.e(exIO.ToString(), ConsoleColor.Red);
        Log.l("Listeners: " + m_socketListenersList.Count.ToString());
      }
    }

    /// <summary>
    /// Timing lines reach only authenticated timing listeners, and only between STARTREC and
    /// STOPREC.
    /// </summary>
    private void BroadcastTiming(string s)
    {
      if (!is_RecordingStarted)
        return;

      if (m_socketListenersList == null)
        return;
      try
      {
        foreach (RalsaLio socketlistener in m_socketListenersList)
        {
          if (socketlistener.authenticated && socketlistener.is_timingListener)
            socketlistener.AddToOutBuffer(s);
        }

      }
      catch (System.InvalidOperationException exIO)
      {
        Log.e(exIO.ToString(), ConsoleColor.Red);
        Log.l("Listeners: " + m_socketListenersList.Count.ToString());
      }
    }

    /// <summary>
    /// Copies the UTF-16 code units as they lie in memory, two bytes per character in machine byte
    /// order, with no encoding step.
    /// </summary>
    static byte[] GetBytes(string str)
    {
      byte[] bytes = new byte[str.Length * sizeof(char)];
      System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
      return bytes;
    }
    /// <summary>
    /// Detects the Mono runtime by its runtime type; webcam commands need it absent and the
    /// timezone command needs it present.
    /// </summary>
    public static bool IsRunningOnMono()
    {
      return Type.GetType("Mono.Runtime") != null;
    }

    /// <summary>
    /// Dials out to a client instead of waiting for one; the client list must exist, so StartServer
    /// must have run. Non-NeuroServer targets refuse loopback and this host's probed address. False
    /// means refused, timed out or failed to connect.
    /// </summary>
    public bool AddOutboundSocket(string ipaddress, int port, bool isneuroserver)
    {
      if (isneuroserver == false)
      {
        if (ipaddress == "127.0.0.1" || ipaddress == localIP)
          return false;
      }

      //add another client
      Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

      try
      {
        IAsyncResult result = clientSocket.BeginConnect(ipaddress, port, null, null);
        // Waits at most 5 seconds; Connected is then checked instead of the wait result.
        result.AsyncWaitHandle.WaitOne(5000, true);
        if (clientSocket.Connected)
        {
          clientSocket.EndConnect(result);
        }
        else
        {
          // NOTE, MUST CLOSE THE SOCKET
          clientSocket.Close();
          return false;
        }

      }
      catch (SocketException)
      {
        return false;
      }
      clientSocket.NoDelay = true;
      RalsaLio socketListener = new RalsaLio(clientSocket);

      socketListener.Write_Latency = CLIENT_WRITE_LATENCY;
      socketListener.is_neuroserver = isneuroserver;
      socketListener.DataReceived += new RalsaLio.MyEvent(socketListener_DataReceived);
      // Outbound sockets trigger an immediate purge when they disconnect; accepted sockets rely
      // only on the purging thread.
      socketListener.ClientDisconnected += new RalsaLio.MyEvent(socketListener_ClientDisconnected);

      lock (m_socketListenersList)
      {
        m_socketListenersList.Add(socketListener);
      }

      socketListener.StartSocketListener();

      // A NeuroServer peer is trusted at once and sent its header. Other peers receive a greeting
      // and the auth_rnd challenge, which they must answer with HELLO before any data reaches
      // them.
      if (isneuroserver)
      {
        socketListener.authenticated = true;
        socketListener.AddToOutBuffer("eeg");
        socketListener.AddToOutBuffer("setheader " + ns.GetHeaderString());
      }
      else
      {
        socketListener.AddToOutBuffer("HELLO");
        socketListener.AddToOutBuffer("TalraZo v" + GetVersion() + "." + socketListener.auth_rnd.ToString());
        socketListener.AddToOutBuffer(GetDongleStatusString());
        socketListener.AddToOutBuffer(GetDongleChannelNumber());
      }

      return true;
    }

    public static string GetVersion()
    {
      return Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }

    private void socketListener_ClientDisconnected(object sender, object data)
    {
      PurgeNow();
    }

    /// <summary>
    /// Creates the client list, starts listening and starts the accept and purging threads. It
    /// returns false only when the port cannot be bound. Without a listener from Init it still
    /// returns true and only enables the timers.
    /// </summary>
    public bool StartServer()
    {
      if (m_server != null) // if we created a proper TCPServer from Init();
      {
        // initiate new list
        m_socketListenersList = new ArrayList();

        // try to start
        try
        {
          m_server.Start();

          // start main thread, so start reading for incomming connections
          m_serverThread = new Thread(new ThreadStart(ServerThreadStart));
          m_serverThread.Start();
        }
        catch (SocketException)
        {
          LastError = ServerError.CANNOT_BIND_PORT;
          return false;
        }

        // start "purger" thread to automaticly close and remove unused sockets
        m_purgingThread = new Thread(new ThreadStart(PurgingThreadStart));
        m_purgingThread.Priority = ThreadPriority.Lowest;
        m_purgingThread.Start();
      }
      if (Seconds_Timer != null)
        Seconds_Timer.Enabled = true;
      if (FHSS_Timer != null)
        FHSS_Timer.Enabled = true;

      return true;
    }


    /// <summary> 
    /// Stops the server instance
    /// </summary>	
    public void StopServer()
    {
      if (uploader != null)
      {
        uploader.Close();
        uploader = null;
      }
      usbhidlink.StopAsyncRead();
      // Delegates compare by target and method, so the new delegate removes the handler added in
      // Init or setNewUSBObject.
      usbhidlink.usbHandler -= new USBHIDLink.USBEventDelegate(USBEventHandler);
      if (MessageRetryTimer != null)
        MessageRetryTimer.Enabled = false;
      if (Seconds_Timer != null)
        Seconds_Timer.Enabled = false;
      if (FHSS_Timer != null)
        FHSS_Timer.Enabled = false;

      ClearUPnP();
      if (m_server != null)
      {
        // stop main thread, process thread and disconnect sockets
        m_stopServer = true;
        // Stopping the listener makes the blocked AcceptSocket throw, which ends the accept loop.
        m_server.Stop();
        if (m_serverThread != null)
        {
          m_serverThread.Join(500); // (1)
          if (m_serverThread.IsAlive)
          {
            m_serverThread.Abort();
          }
        }
        m_serverThread = null;

        // and stop "purger" thread
        m_stopPurging = true;
        if (m_purgingThread != null)
        {
          m_purgingThread.Join(500); // (2)
          if (m_purgingThread.IsAlive)
          {
            m_purgingThread.Abort();
          }
        }
        m_purgingThread = null;
        m_server = null;

        StopAllSocketListers();
      }
    }

    /// <summary> 
    /// Stops all external socket connections
    /// </summary>	
    private void StopAllSocketListers()
    {
      // Once every listener is stopped the list becomes null, which makes all later broadcasts
      // return at once.
      if (m_socketListenersList == null)
        return;
      foreach (RalsaLio socketListener in m_socketListenersList)
      {
        socketListener.StopSocketListener();
      }
      m_socketListenersList.Clear();
      m_socketListenersList = null;
      Log.l("Stopped All SocketListers.");
    }

    /// <summary> 
    /// Listens for new incomming socket connection
    /// this function is threaded.
    /// </summary>	
    private void ServerThreadStart()
    {
      RalsaLio listener = null;

      // loop until close is called
      while (!m_stopServer)
      {
        try
        {
          // pending for new connections
          // will only continue when new connection pending
          // puts the new connection in a listener instance
          Socket clientSocket = m_server.AcceptSocket();
          clientSocket.NoDelay = true;
          listener = new RalsaLio(clientSocket);
          listener.Write_Latency = CLIENT_WRITE_LATENCY;
          // create new SocketClientListener instance and subscribe
          listener.DataReceived += new RalsaLio.MyEvent(socketListener_DataReceived);

          // add the listener to the list
          Log.l(DateTime.Now.ToLongTimeString() + " - Client connected.");
          lock (m_socketListenersList)
          {
            m_socketListenersList.Add(listener);
          }
          Log.l(m_socketListenersList.Count.ToString() + " client(s) now connected.");
          // start the listener
          listener.StartSocketListener();
          listener.AddToOutBuffer("TalraZo v" + GetVersion() + "." + listener.auth_rnd.ToString());
          listener.AddToOutBuffer(GetDongleStatusString());
          listener.AddToOutBuffer(GetDongleChannelNumber());
        }
        catch (SocketException)
        {
          // loop stopped cause someone called Stop();
          m_stopServer = true;
        }
      }

      // Reached only after a SocketException, which in this loop also covers one from a single
      // failed accept.
      Thread.Sleep(250);
    }

    /// <summary>
    /// Appends without checking for an existing id, so duplicates can coexist. Callers of the live
    /// list hold its lock; the idle list is added to without one.
    /// </summary>
    public void AddRetriableMessage(List<RetriableMessage> msgs, byte retries, byte id, Int32 retry_ms, Int32 burst, byte[] buffer)
    {
      RetriableMessage msg = new RetriableMessage();
      msg.retries = retries;
      msg.id = id;
      msg.retry_ms = retry_ms;
      msg.payload = buffer;
      msg.burst = burst;

      msgs.Add(msg);
    }

    /// <summary>
    /// Removes only the last message with the id and returns its former index, or -1 when none
    /// matches. Ack handling relies on that -1 to tell known acks from unknown ones.
    /// </summary>
    public int RemoveRetriableMessageById(List<RetriableMessage> msgs, byte id)
    {
      lock (msgs)
      {
        int index = -1;
        for (int i = 0; i < msgs.Count; i++)
        {
          if (msgs[i].id == id)
            index = i;
        }
        if (index > -1)
        {
          msgs.RemoveAt(index);
          return index;
        }
        else
          return -1;
      }
    }

    /// <summary>
    /// Sends each message whose retries remain and whose retry_ms has passed since its last send,
    /// then removes expired ones with a NACK broadcast. For example, retries 2 and retry_ms 100
    /// send at t, send again at t+100 and then leave retries at 0. The first pass more than 100 ms
    /// later sets -1, and the message is then dropped with a NACK.
    /// </summary>
    public void ProcessRetriableMessages(List<RetriableMessage> msg, bool livemode)
    {
      for (int i = 0; i < msg.Count; i++)
      {
        RetriableMessage m = msg[i];
        bool allowsend = false;
        if (m.retries > 0)
        {
          allowsend = true;

          if (m.lastsend.HasValue)
          {
            TimeSpan ts = DateTime.Now.Subtract(m.lastsend.Value);
            if (ts.TotalMilliseconds < m.retry_ms)
              allowsend = false;
          }
        }
        else
        {
          // A message that reaches 0 is marked for removal only after one more retry_ms has
          // passed, which gives the final send time to be acked.
          if (!m.lastsend.HasValue || DateTime.Now.Subtract(m.lastsend.Value).TotalMilliseconds > m.retry_ms)
          {
            m.retries = -1; //some weird bugfix, try to empty lost messages
          }
        }

        if (allowsend)
        {
          m.retries--;
          m.lastsend = DateTime.Now;
          if (livemode)
          {
            // Live sends go through the live-mode call once per retry; idle sends may repeat in a
            // burst.
            usbhidlink.LiveMode_SendPacket((byte)m.id, (byte)m.payload.Length, m.payload);
            BroadcastOutput("LIVEMODE_TRYSENDBYTES " + m.id.ToString() + " " + m.retries.ToString());
            Log.l("LIVEMODE_TRYSENDBYTES " + m.id.ToString() + " " + m.retries.ToString());
          }
          else
          {
            BroadcastOutput("IDLEMODE_TRYSENDBYTES " + m.id.ToString() + " " + m.retries.ToString());
            Log.l("IDLEMODE_TRYSENDBYTES " + m.id.ToString() + " " + m.retries.ToString());
            bool success = false;
            if (m.burst == 0)
              success = usbhidlink.SendPacket((byte)m.id, (byte)m.payload.Length, m.payload);
            else
            {
              success = true;
              for (int q = 0; q < m.burst; q++)
              {//send the packet burst number of times
                // After the first failure the && skips further sends but the 50 ms pauses still
                // run; success is true only if every send succeeded.
                success = success && usbhidlink.SendPacket((byte)m.id, (byte)m.payload.Length, m.payload);
                Thread.Sleep(50);
              }
            }
            if (success)
              BroadcastOutput("IDLEMODE_SENTBYTES " + m.id.ToString());
          }
        }
      }
      // Walks backwards so RemoveAt does not shift entries still to be checked.
      lock (msg)
        for (int i = msg.Count - 1; i >= 0; i--)
        {
          RetriableMessage m = msg[i];
          if (m.retries == -1)
          {
            if (livemode)
            {
              string bc = "LIVEMODE_NACKBYTES " + m.id.ToString();
              BroadcastOutput(bc);
              Log.l(bc.ToString());
            }
            else
            {
              string bc = "IDLEMODE_NACKBYTES " + m.id.ToString();
              BroadcastOutput(bc);
              Log.l(bc.ToString());

            }
            msg.RemoveAt(i);
          }
        }
    }

    /// <summary>
    /// Parses dash-separated hex pairs, the format BitConverter.ToString writes. For example,
    /// "0A-FF" gives {0x0A, 0xFF}; a pair that is not hex throws.
    /// </summary>
    public static byte[] HexToBytes(string the_string)
    {
      char delimiter = '-';

      // Get the bytes.
      string[] byte_strings = the_string.Split(delimiter);
      byte[] bytes = new byte[byte_strings.Length];
      for (int i = 0; i < byte_strings.Length; i++)
      {
        bytes[i] = Convert.ToByte(byte_strings[i], 16);
      }
      return bytes;
    }
    /// <summary> 
    /// Catches incomming strings
    /// </summary>	
    private void socketListener_DataReceived(object sender, object o)
    {
      var data = (string)o;

      String bufferString = data;
      string empty = "";
      String strippedBuffer = bufferString.Replace("\r\n", empty).Replace("\n", empty).Replace("\r", empty);
      string dbg = strippedBuffer;
      if (dbg.StartsWith("HELLO"))
      {
      }
      else
        Log.l("Client says: " + dbg);

      char[] space_delimiter = { ' ' }; //note dd1 is used to check count and size

      // "WWW" is a shorthand replaced by a complete WEBCAM_INIT command before splitting.
      if (strippedBuffer == "WWW")
        strippedBuffer = "WEBCAM_INIT USB2.0 PC CAMERA_640,480,30_10";

      var dd1 = strippedBuffer.Split(space_delimiter);
      RalsaLio sck = (RalsaLio)sender;
      if (dd1[0] == "BYE")
      {
        sck.StopSocketListener();
      }

      /************* TIMING LISTENER ***************/

      if (dd1[0] == "STARTREC")
      {
        longpacketcount = 0;
        is_RecordingStarted = true;
        BroadcastTiming("STARTREC");
      }
      if (dd1[0] == "STOPREC")
      {
        BroadcastTiming("STOPREC");
        is_RecordingStarted = false;
        longpacketcount = 0;
      }
      if (dd1[0] == "TIMING")
      {
        if (ZMAX_TOTAL_VERSION)
        {
          sck.authenticated = true;
          sck.is_timingListener = true;
        }
        else
          sck.oem_authentication_requested = sck.oem_timing_requested = true;
      }

      /************* AUTHENTICATION *************/

      if (dd1[0] == "HELLO")
      {
        if (dd1.Length > 1)
        {
          double r = sck.auth_rnd;
          // The expected answer is computed from the client's auth_rnd by this formula and
          // truncated to int. The reply must match that integer's decimal text exactly.
          r = Math.Abs(Math.Tan((r - 80224) * r) * sck.auth_rnd);
          int r2 = (int)r;
          if (dd1[1] == r2.ToString())
          {
            sck.authenticated = true;
            BroadcastDongleState();
          }
        }
        else if (ZMAX_TOTAL_VERSION)
        {
          sck.authenticated = true;
          BroadcastDongleState();
        }
        else
          sck.oem_authentication_requested = true;
      }
      if (!sck.authenticated)
        return;

      /************** VIDEO *************/
      if (dd1[0] == "WEBCAMS" && !IsRunningOnMono())
      {
        var l = hdv.GetCameraList();
        if (l != null)
          foreach (var item in l)
          {
            BroadcastOutput("_WEBCAM " + item);
          }
      }
      if (dd1[0] == "WEBCAM_RESP_GAIN" && !IsRunningOnMono())
      {
        hdv.gain = int.Parse(dd1[1]);
      }
      if (dd1[0] == "WEBCAM_RES" && !IsRunningOnMono())
      {
        // 11 is the length of "WEBCAM_RES " including its space, so the rest is the camera name,
        // which may contain spaces.
        var str = strippedBuffer.Substring(11);
        var l = hdv.GetResolutions(str);
        foreach (var item in l)
        {
          BroadcastOutput("_WEBCAMRES " + item);
        }
      }
      if (dd1[0] == "WEBCAM_STOP" && !IsRunningOnMono())
      {
        hdv.StopWebcam();
        BroadcastOutput("_WEBCAMSTOP OK");
      }
      if (dd1[0] == "WEBCAM_INIT" && !IsRunningOnMono())
      {
        // Skips "WEBCAM_INIT " (12 characters). The rest is split on '_' into name, format,
        // resolution, frame rate and a restart flag, where 1 means restart.
        var str = strippedBuffer.Substring(12);
        string camname = str.Split('_')[0];
        string camformat = str.Split('_')[1];
        string camres = str.Split('_')[2];
        int fps = short.Parse(str.Split('_')[3]);
        int restart = short.Parse(str.Split('_')[4]);
        if (hdv.InitWebcam(camname, camformat, camres, fps, restart == 1))
          BroadcastOutput("_WEBCAMINIT OK");
        else
          BroadcastOutput("_WEBCAMINIT FAILURE");
      }
      /************** RPI **************/
      if (dd1[0] == "RPI_SETTIMEZONE" && IsRunningOnMono())
      { //user must have given no password 
        Log.l("Timezone write request, " + dd1[1]);
        // Only letters, digits and _ + - / may appear, so the argument cannot add further words to
        // the command line.
        if (Regex.IsMatch(dd1[1], @"^[A-Za-z0-9_+\-/]+$"))
        {
          string str = "timedatectl set-timezone " + dd1[1];
          System.Diagnostics.Process.Start("sudo", str);
          // The 400 ms pause lets the system change land before the cached zone data is dropped
          // and the new zone is logged.
          Thread.Sleep(400);
          TimeZoneInfo.ClearCachedData();
          Log.l("Timezone: " + TimeZoneInfo.Local.DisplayName);
        }
      }
      /*********************************/

      if (dd1[0] == "DIALOUT")
      {
        string ipaddress = dd1[1];
        string port = dd1[2];
        // This is the client's address and the next one is the address of this end of the socket,
        // so dialling out is allowed only when the client connects from this host's own address.
        string local_ipaddress = sck.m_clientSocket.RemoteEndPoint.ToString().Split(':')[0];
        string remote_ipaddress = sck.m_clientSocket.LocalEndPoint.ToString().Split(':')[0];
        if (local_ipaddress == remote_ipaddress)
        {
          //secuirty on for now...
          if (AddOutboundSocket(ipaddress, int.Parse(port), false))
            Log.l("DIALOUT_OK");
          else
            Log.l("DIALOUT_FAIL");
        }
        else
          Log.e("Error, you must be connected locally to dial out.", ConsoleColor.Red);
      }
      if (dd1[0] == "CHANNELSEND")
      {
        // Arguments are channel, packet id, repeat count and dash-hex payload. The radio is
        // switched, the packet sent the given number of times 20 ms apart, and the original
        // channel restored.
        byte ch = byte.Parse(dd1[1]);
        byte packetid = byte.Parse(dd1[2]);
        byte rept = byte.Parse(dd1[3]);
        byte[] payload = HexToBytes(dd1[4]);
        byte orig_ch = usbhidlink.channel;
        usbhidlink.RF8935SetChannel(ch);
        for (int i = 0; i < rept; i++)
        {
          usbhidlink.SendPacket((byte)packetid, (byte)payload.Length, payload);
          Thread.Sleep(20);
        }
        usbhidlink.RF8935SetChannel(orig_ch);
      }

      if (dd1[0] == "IDLEMODE_SENDBYTES")
      {
        byte retries = byte.Parse(dd1[1]);
        byte id = byte.Parse(dd1[2]);
        // short.Parse caps retry_ms and burst at 32767. The pass run right after queuing makes the
        // first send happen immediately instead of on the next 100 ms tick.
        Int32 retry_ms = short.Parse(dd1[3]);
        Int32 burst = short.Parse(dd1[4]);
        byte[] payload = HexToBytes(dd1[5]);
        AddRetriableMessage(IdleMessages, retries, id, retry_ms, burst, payload);
        ProcessRetriableMessages(IdleMessages, false);
      }
      if (dd1[0] == "IDLEMODE_STOPRETRY")
      {
        byte id = byte.Parse(dd1[1]);
        RemoveRetriableMessageById(IdleMessages, id);
        ProcessRetriableMessages(IdleMessages, false);
      }

      if (dd1[0] == "LIVEMODE_SENDBYTES")
      {
        byte retries = byte.Parse(dd1[1]);
        byte id = byte.Parse(dd1[2]);
        Int32 retry_ms = short.Parse(dd1[3]);
        // Live messages take no burst argument; the lock covers queuing and the first send so
        // packet arrival cannot process the list in between.
        byte[] payload = HexToBytes(dd1[4]);
        lock (LiveMessages)
        {
          AddRetriableMessage(LiveMessages, retries, id, retry_ms, 0, payload);
          ProcessRetriableMessages(LiveMessages, true);
        }
      }
      if (dd1[0] == "LIVEMODE_CANCELSEND")
      {
        lock (LiveMessages)
        {
          // Drops every queued live message without NACK broadcasts and also cancels the send in
          // progress on the dongle.
          LiveMessages.Clear();
        }
        usbhidlink.Cancel_LiveMode_SendPacket();
      }
      if (dd1[0] == "LIVEMODE_STOPRETRY")
      {
        byte id = byte.Parse(dd1[1]);
        usbhidlink.Cancel_LiveMode_SendPacket();
        lock (LiveMessages)
        {
          RemoveRetriableMessageById(LiveMessages, id);
          ProcessRetriableMessages(LiveMessages, true);
        }
      }

      if (dd1[0] == "QUERYDONGLE")
      {
        BroadcastDongleState();
      }
      if (dd1[0] == "BOOTLOADER")
      {
        Log.l("Bootloader mode\r\n");
        usbhidlink.BootloaderMode();
        Log.l("Bootloader mode\r\n");
      }

    }
    /// <summary>
    /// Stops each client marked for deletion and removes it from the list after the enumeration,
    /// since removing inside a foreach would throw. Once purging is stopped it does nothing, so
    /// disconnects during shutdown are left to StopAllSocketListers.
    /// </summary>
    private void PurgeNow()
    {
      if (!m_stopPurging)
      {
        // disconnected clients have to be removed from the list
        // but cannot do this from inside the enumeration, so do delte them here.
        ArrayList removeList = new ArrayList();
        lock (m_socketListenersList)
        {
          foreach (RalsaLio socketListener in m_socketListenersList)
          {
            if (socketListener.IsMarkedForDeletion())
            {
              removeList.Add(socketListener);
              socketListener.StopSocketListener();
            }
          }

          for (int i = 0; i < removeList.Count; i++)
          {
            Log.l(DateTime.Now.ToLongTimeString() + " - Removed client in deleteList.");

            m_socketListenersList.Remove(removeList[i]);
            Log.l(m_socketListenersList.Count.ToString() + " client(s) now connected.");
          }
        }
        removeList = null;
      }

    }
    /// <summary>
    /// Kills all external socket connections that marked for deletion, (thread (b))
    /// </summary>
    private void PurgingThreadStart()
    {
      // kills all external socket connections that marked for deletion
      while (!m_stopPurging)
      {
        PurgeNow();
        Thread.Sleep(250);
      }
    }
    #endregion

    #region "UPnP Functions"
    /// <summary>
    /// Runs only after OpenUPnP. It looks for a router within 1 second and deletes every mapping
    /// whose description contains the tag that OpenUPnP writes.
    /// </summary>
    static internal void ClearUPnP()
    {
      if (!upnp_open)
        return;

      NatDiscoverer discoverer = new NatDiscoverer();
      var cts = new CancellationTokenSource();
      cts.CancelAfter(1000);
      NatDevice device = null;
      StringBuilder sb = new StringBuilder();
      discoverer.DiscoverDeviceAsync(PortMapper.Upnp, cts)
          .ContinueWith(tt =>
          {
            device = tt.Result;
            Log.l(device.ToString());
            return device.GetAllMappingsAsync();
          })
      .ContinueWith(ttt =>
      {
        var allmaps = ttt.Result.Result;
        foreach (var map in allmaps)
        {
          if (map.Description.Contains("TelnerixServer"))
          {
            // Deletions are started but not awaited, so the method returns before the router has
            // removed them.
            device.DeletePortMapAsync(map);
          }
        }
        cts.Cancel();
      });
    }

    /// <summary>
    /// Maps each public port in ports to the private port p over TCP under a shared description
    /// tag. Ports are parsed as Int16, so values above 32767 throw inside the continuation.
    /// </summary>
    static internal void OpenUPnP(int p, string[] ports)
    {                                                     //Port number for exposed service
      NatDiscoverer discoverer = new NatDiscoverer();
      var cts = new CancellationTokenSource();
      cts.CancelAfter(1000);
      // Set before discovery finishes, so ClearUPnP will try to clean up even if no device
      // answers.
      upnp_open = true;
      NatDevice device = null;
      StringBuilder sb = new StringBuilder();
      discoverer.DiscoverDeviceAsync(PortMapper.Upnp, cts)
          .ContinueWith(tt =>
          {
            device = tt.Result;
            Log.l(device.ToString());
            return device.GetAllMappingsAsync();
          })
      .ContinueWith(ttt =>
      {
        foreach (var pt in ports)
        {
          Mapping m = new Mapping(Open.Nat.Protocol.Tcp, p, Int16.Parse(pt), "TelnerixServer");
          device.CreatePortMapAsync(m);
        }
        cts.Cancel();
      });

    }
    #endregion
  }
}
