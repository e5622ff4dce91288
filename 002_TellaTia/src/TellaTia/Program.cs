using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SelreRex;

namespace TellaTia
{
    /// <summary>The recorder's command-line host: prints the recorder's events and runs one typed command a line.</summary>
    public static class Program
    {
        static LDUISettings ldUISettings; // the LD window's fields at its last OK

        [STAThread]
        public static void Main(string[] args)
        {
            Recorder rec = new Recorder();
            List<int> remEpochs = new List<int>();
            Dictionary<Recorder.alert, bool> alerts = new Dictionary<Recorder.alert, bool>();

            rec.log += s => Console.WriteLine("log: " + s);
            rec.LocalServerConnected += (up, port) => Console.WriteLine("local server " + (up ? "up on port " + port : "down"));
            rec.DialerConnected += o => Console.WriteLine("connected");
            rec.DialerDisconnected += o => Console.WriteLine("disconnected");
            rec.DialerConnectFailed += o => Console.WriteLine("connect failed");
            rec.ListenerConnected += o => Console.WriteLine("server dialled in");
            rec.ListenerAuthenticated += o => Console.WriteLine("server authenticated");
            rec.DongleInserted += o => Console.WriteLine("dongle inserted");
            rec.DongleRemoved += o => Console.WriteLine("dongle removed");
            rec.ReceiverGone += o => Console.WriteLine("receiver gone");
            rec.AckReceived += o => Console.WriteLine("ack");
            rec.NackReceived += o => Console.WriteLine("nack");
            rec.Alert += (code, on) =>
            {
                lock (alerts)
                {
                    if (alerts.TryGetValue(code, out bool was) && was == on) return;
                    alerts[code] = on;
                }
                Console.WriteLine("alert " + code + (on ? " on" : " off"));
            };
            rec.ReadFileProgress += o => Console.WriteLine(o);
            rec.SDConversionProgress += o => Console.WriteLine("converted " + o + "%");
            rec.ReceivedSlotN += o => { Console.WriteLine("SD slot " + o); rec.AcceptSlotN(true); };
            rec.ReceivedSlotError += o => Console.WriteLine("SD slot error " + o);
            rec.NewEpochReceived += ed => { if (ed.isREM) remEpochs.Add(ed.epochN); };
            rec.PlaySound += (file, volume) => Console.WriteLine("play " + file + " at " + volume + "%");
            rec.LDStimulationSent += o => Console.WriteLine("stimulation sent");
            rec.RemoteWebcamEntry += s => Console.WriteLine("webcam " + s);
            rec.RemoteWebcamResolutionEntry += s => Console.WriteLine("resolution " + s);
            rec.newVideoFrame += jpg => Console.WriteLine("frame " + jpg.Length + " bytes");
            rec.PortTestResult += (port, open) => Console.WriteLine("port " + port + (open ? " open" : " closed"));
            RetriableMessage.CallBack reply = (ack, bytes, dbg) => Console.WriteLine((ack ? "acknowledged: " : "not acknowledged: ") + dbg);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] a = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (a.Length == 0) continue;
                try
                {
                    switch (a[0])
                    {
                        case "dial": rec.DialIP(a[1], int.Parse(a[2])); break;
                        case "local": rec.DialLocalIP(); break;
                        case "listen": rec.StartListener(int.Parse(a[1]), new[] { int.Parse(a[1]) }, a.Length > 2 && a[2] == "nat"); break;
                        case "ports": rec.Listener_TestPorts(); break;
                        case "ip": Console.WriteLine("local " + rec.GetLocalIP() + ", global " + rec.GetGlobalIP()); break;
                        case "record":
                            // StartRecording marks the recorder as recording before it opens the files
                            if (!Directory.Exists(a[1])) Console.WriteLine("record: no folder " + a[1]);
                            else rec.StartRecording(a[1], a.Length > 2 ? a[2] : "");
                            break;
                        case "stop": rec.StopRecording(); Console.WriteLine("stopped, " + rec.totalsamples + " samples"); break;
                        case "copy": rec.SaveCopy(a[1]); break;
                        case "convert":
                            // the conversion writes through the recording's buffers and files, on a thread of its own
                            if (rec.recording) Console.WriteLine("convert: a recording is running; stop it first");
                            else if (!File.Exists(a[1]) || !Directory.Exists(a[2])) Console.WriteLine("convert: no file " + a[1] + " or no folder " + a[2]);
                            else rec.ConvertSDFile(a[1], a[2], DateTime.Now);
                            break;
                        case "sdrecord": rec.StartSDRecording(); break;
                        case "replay": rec.ReadFile(a[1]); break;
                        case "markers": Console.WriteLine(rec.WriteMarkers_LD(remEpochs, a[1]) + " markers"); break;
                        case "peaks": Console.WriteLine(rec.WriteREMReferencePeaks(a[1]) + " peaks"); break;
                        case "realtime": RealTime(rec, reply); break;
                        case "stoprealtime": rec.StopRealTimeMode(); break;
                        case "sunrise": rec.StartSunrise(DateTime.Now.AddMinutes(double.Parse(a[1], CultureInfo.InvariantCulture)), int.Parse(a[2])); break;
                        case "stopsunrise": rec.StopSunrise(); break;
                        case "webcams": rec.QueryRemoteWebcams(); break;
                        case "video": rec.StartVideoCapture(a[1]); break;
                        case "stopvideo": rec.StopVideoCapture(); break;
                        case "flash": rec.rmc.LiveMode_FlashLEDS(255, 0, 0, 255, 0, 0, 1, 0, 2, 2, 5, 0, 0, reply); break;
                        case "vibrate": rec.rmc.LiveMode_Vibrate(a.Length > 1 ? byte.Parse(a[1]) : (byte)1, reply); break;
                        case "quit": rec.StopRecording(); return;
                        default: Console.WriteLine("unknown command " + a[0]); break;
                    }
                }
                catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is OverflowException || e is ArgumentOutOfRangeException)
                {
                    Console.WriteLine("usage: see README");
                }
                catch (IOException e) // a file typed wrong, or WPF missing (markers, realtime)
                {
                    Console.WriteLine(a[0] + ": " + e.Message);
                }
            }
            rec.StopRecording();
        }

        // WPF: only loaded when the command is given, so the other commands run where WPF does not.
        static void RealTime(Recorder rec, RetriableMessage.CallBack reply)
        {
            LD ld = new LD();
            ld.SetUISettings(ldUISettings);
            ld.TestStim += o =>
            {
                UCStimulate uc = (UCStimulate)o;
                uc.UIToValues();
                rec.rmc.LiveMode_FlashLEDS(uc.r, uc.g, uc.b, uc.r, uc.g, uc.b, uc.pwm1, uc.pwm2, uc.ontime, uc.offtime, uc.reps, uc.vibrate, uc.alternateEyes, reply);
            };
            if (ld.ShowDialog() == true)
            {
                ldUISettings = ld.GetUISettings();
                Console.WriteLine(rec.StartRealTimeMode(ld.GetSettings()) ? "REM detection on" : "no REM reference peaks");
            }
        }
    }
}
