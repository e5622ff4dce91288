/*
 * Turns a stream of sensor packets into live signals, alerts and EDF files. Packets arrive as hex
 * text lines on an AsyncClient socket (dialed, or handed over by SocketListener), or are read from
 * a memory-card dump on a background thread; ProcessDataPacket decodes each one into 1280-sample
 * buffers indexed by pos and feeds om. When pos wraps, the raw buffers are appended to 19 EDF
 * streams (always for card data, only while recording for live data), and live data also runs
 * through Analyze, which raises Alert events. Epoch events coming back from om can trigger LED and
 * sound stimulation under the settings given to StartRealTimeMode, which must run first so
 * ld_settings and LD_stimEpochs exist. Two thread-pool timers poll the local server's shared
 * memory every 100 ms and, each second, report packet rates, re-request acquisition, reconnect the
 * dialer and step the sunrise LED ramp; StartRecording or ConvertSDFile must create the output
 * streams before any flush.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Threading;
using JaldeDex;
using System.Net.NetworkInformation;

using SelreRex;
using System.IO.MemoryMappedFiles;
using System.Runtime.Serialization.Formatters.Binary;
using Open.Nat;
using System.Threading.Tasks;
using System.Reflection;

namespace TellaTia
{
	public class Recorder
	{

                /// <summary>
                /// Shared by the log event and by the two webcam reply events, which receive the
                /// text after their line prefix.
                /// </summary>
                public delegate void StringHandler(string logstr);
		/// <summary>
		/// Raised for om's own log lines and for rejected or malformed packet lines from the
		/// socket.
		/// </summary>
		public event StringHandler log;
                /// <summary>
                /// Gets the remainder of a "_WEBCAM " line, i.e. everything after the 8-character
                /// prefix.
                /// </summary>
                public event StringHandler RemoteWebcamEntry;
                /// <summary>
                /// Gets the remainder of a "_WEBCAMRES " line, after its 11-character prefix.
                /// </summary>
                public event StringHandler RemoteWebcamResolutionEntry;

                public const string base_server_url = "http://recorder.example/studio/";
                public OnlineMath om;
                /// <summary>
                /// Raised from TimerTenth_tick only when the polled local-server status flips,
                /// together with the port read from shared memory.
                /// </summary>
                public delegate void LocalServerConnectionHandler(bool isConnected, int portn);
                public event LocalServerConnectionHandler LocalServerConnected;
                /// <summary>
                /// butnum is 1, 2 or 3; the event fires only on a change of that button's state.
                /// </summary>
                public delegate void ButtonHandler(int butnum, bool isPressed);
                public event ButtonHandler ZMaxButton;
                public delegate void TempHumHandler(double temp, double hum);
                /// <summary>
                /// Values are 0 when the corresponding TEMPHUM field does not parse.
                /// </summary>
                public event TempHumHandler TempHumReceived;
                public delegate void EpochHandler(EpochData epochData);
                /// <summary>
                /// Forwarded after the stimulation decision, so handlers already see
                /// stimulationSent set on the epoch.
                /// </summary>
                public event EpochHandler NewEpochReceived;
                public delegate void SecondHandler(int secpos, double dx, double dy, double dz, 
                                                   double nasal_range_l, double nasal_range_r);
                public event SecondHandler NewSecondReceived;
		public delegate void PlaySoundHandler(string soundFileName, int volume);
                /// <summary>
                /// Raised only when a REM stimulation fires and the settings name a sound file.
                /// </summary>
                public event PlaySoundHandler PlaySound;
                public delegate void ImageHandler(byte[] b);
                /// <summary>
                /// Receives the base64-decoded bytes of a "JPG " line; lines that fail to decode
                /// are dropped silently.
                /// </summary>
                public event ImageHandler newVideoFrame;
                public delegate void GenericHandler(object o);
                public event GenericHandler ReadFileProgress; // receives a string
                /// <summary>
                /// Receives the EpochData of the stimulated epoch, and only when the settings ask
                /// for at least one repetition.
                /// </summary>
                public event GenericHandler LDStimulationSent;
                public event GenericHandler DialerConnected;
                public event GenericHandler DialerDisconnected;
                public event GenericHandler DialerConnectFailed;
                public event GenericHandler ListenerConnected;
                public event GenericHandler ListenerAuthenticated;
                /// <summary>
                /// Receives a double percentage during card conversion and a final 100.0 once the
                /// files are finalized.
                /// </summary>
                public event GenericHandler SDConversionProgress;
                public event GenericHandler DongleInserted;
                public event GenericHandler DongleRemoved;
                /// <summary>
                /// Ack and Nack fire when the line merely contains the marker text, not only when
                /// it starts with it.
                /// </summary>
                public event GenericHandler AckReceived;
                public event GenericHandler NackReceived;
                public event GenericHandler ReceiverGone;
                public event GenericHandler DebugInfo;
                /// <summary>
                /// Slot number string from the device after IdleMode_GetSlot; the caller answers
                /// through AcceptSlotN.
                /// </summary>
                public event GenericHandler ReceivedSlotN;
                /// <summary>
                /// Receives the error code; the same failure also ends the SD-recording hand-over
                /// state.
                /// </summary>
                public event GenericHandler ReceivedSlotError;

		public delegate void DataHandler(double eegl, double eegr);
		/// <summary>
		/// Raised once per accepted live packet with left EEG first, then right, both in
		/// microvolts.
		/// </summary>
		public event DataHandler Data;
		
		public delegate void FPSHandler(int total, int reconstructed, int interpolated);
		/// <summary>
		/// Raised once per second with counts accumulated since the previous tick.
		/// </summary>
		public event FPSHandler FPSReport;
		
                public delegate void AlertHandler(alert alertcode, bool onoff);
                /// <summary>
                /// onoff true raises the condition and false clears it; Analyze sends every
                /// EEG-quality code on each call, in one state or the other.
                /// </summary>
                public event AlertHandler Alert;

		/// <summary>
		/// Left and Right are summary codes that Analyze sets whenever any per-channel check (rail,
		/// HF, flat, sweat, heart) marks that side noisy.
		/// </summary>
		public enum alert {Network, Dongle, Signal, Battery, FileCompromised, Heart,
		                   LF, Left, L_HF, L_rail, L_flat,
		                   Right, R_HF, R_rail, R_flat,
		                   Resp};

                public delegate void PortTestHandler(int port, bool result);
                /// <summary>
                /// Raised per port by Listener_TestPorts from a background thread.
                /// </summary>
                public event PortTestHandler PortTestResult;
              
		/// <summary>
		/// Updated for every line starting with 'D', even when the packet in it is then rejected.
		/// </summary>
		public DateTime LastRadioPacketTimeStamp;
                public RetriableMessageClient rmc;
                public NatDevice natDevice;
                
                /// <summary>
                /// Full-scale microvolt span that ScaleEEG spreads over 65536 counts.
                /// </summary>
                public const double EEG_uvrange = 3952.0;
		/// <summary>
		/// Packets of type 1 to 11 accepted since the last one-second tick; StartSDRecording waits
		/// for this to read 0 to confirm idle mode.
		/// </summary>
		int fps;
		/// <summary>
		/// Counts low-rate seconds; it is not cleared by good seconds, so acquisition is
		/// re-requested on every second low-rate second overall.
		/// </summary>
		int nofps_grace;
		/// <summary>
		/// Type-10 packets per second; the matching interpolated counter below counts type-11
		/// packets even when they are discarded.
		/// </summary>
		int fps_eeg_reconstructed;
		int fps_eeg_interpolated;
		/// <summary>
		/// Until the first full packet is decoded, type-11 packets are dropped and live mode seeds
		/// the display buffers with that packet's values.
		/// </summary>
		bool firstGoodPacket_received = false;
		/// <summary>
		/// Write index into the 1280-sample buffers, wrapped to 0 after each flush; both the socket
		/// thread and the card-conversion thread advance it.
		/// </summary>
		int pos;
		
		/// <summary>
		/// Microvolt EEG at the same index as the raw buffers; Analyze runs right at the wrap, so
		/// it always sees 1280 samples in arrival order.
		/// </summary>
		public double[] eegr = new double[1280];
		public double[] eegl = new double[1280];
		/// <summary>
		/// Accelerometer values in g, written at pos just like the EEG arrays.
		/// </summary>
		public double[] x    = new double[1280];
		public double[] y    = new double[1280];
		public double[] z    = new double[1280];
		
		/// <summary>
		/// Shift registers: each packet writes the newest value to the last element, and in live
		/// mode after the first packet everything moves left by one.
		/// </summary>
		public double[] oxy_ir_ac = new double[7680];	// 30 seconds
		public double[] oxy_r_ac = new double[7680];
		public double[] nasal_l = new double[7680];
		public double[] nasal_r = new double[7680];
		public double[] nasal_v = new double[7680];			
                /// <summary>
                /// Same shift-register scheme as the oxygen and nasal arrays, but only 1280 samples
                /// long.
                /// </summary>
                public double[] noise = new double[1280];
		
		/// <summary>
		/// Raw 16-bit packet values, flushed verbatim to the EDF files by SaveProgress.
		/// </summary>
		int[] i_eegr = new int[1280];
		int[] i_eegl = new int[1280];
		int[] i_x    = new int[1280];
		int[] i_y    = new int[1280];
		int[] i_z    = new int[1280];
		
		/// <summary>
		/// Raw optical channels saved per block; only the AC pair is also mirrored into the
		/// 30-second shift registers.
		/// </summary>
		int[] i_oxy_ir_ac = new int[1280];
		int[] i_oxy_r_ac = new int[1280];
		
                int[] i_oxy_ir_dc = new int[1280];
		int[] i_oxy_r_dc = new int[1280];
		int[] i_oxy_dark_dc = new int[1280];
		int[] i_oxy_dark_ac = new int[1280];

		/// <summary>
		/// Raw nasal channels; the V channel is stored already shifted by 32768, so it is signed.
		/// </summary>
		int[] i_nasal_l = new int[1280];
		int[] i_nasal_r = new int[1280];
		int[] i_nasal_v = new int[1280]; 
		int[] i_noise = new int[1280];
		/// <summary>
		/// RSSI holds the radio byte for ordinary packets, 255 for reconstructed and 512 for
		/// interpolated ones.
		/// </summary>
		int[] i_light = new int[1280];
		int[] i_batt = new int[1280];
		int[] i_rssi = new int[1280];
		int[] i_bodytemp = new int[1280];
		
		/// <summary>
		/// A socket packet carries two extra bytes (40 and 41) for the nasal V channel; card
		/// packets stop at 40 bytes.
		/// </summary>
		const int TALRAZO_PACKET_LENGTH = 42;
		const int SDCARD_PACKET_LENGTH = 40;
		
		FilterWeights eegFilter = FilterBuilder.BPF_0_1to40_0();

		const int save_bufsize = 1280;
		const int display_bufsize = 1280; 
		
		/// <summary>
		/// Returned by StopRecording and cleared by StartRecording.
		/// </summary>
		bool server_down_during_recording = false;
		/// <summary>
		/// While true, TimerSecond_tick neither raises the Signal alert nor asks for RF
		/// acquisition, so the device can stay idle during the hand-over to card recording.
		/// </summary>
		bool entering_sd_recording_mode = false;

         

		/// <summary>
		/// Accepted packets since StartRecording, written next to a timestamp in zmaxsync.txt at
		/// start and stop.
		/// </summary>
		public long totalsamples = 0;
		public bool recording = false;
		public bool readingFile = false;
		/// <summary>
		/// Sum of the positions of all 19 streams, recomputed after each flush.
		/// </summary>
		public long recordingSize;
		/// <summary>
		/// Parallel arrays: index i is the same channel in both, with the order fixed by
		/// InitOutputFiles and relied on by SaveProgress.
		/// </summary>
		FileStream[] filestreams;
		string[] filenames;
		
		/// <summary>
		/// Only CONNECTIONMODE_DIALER lets TimerSecond_tick reconnect automatically; StopListener
		/// sets it to 0.
		/// </summary>
		public int connectionMode;
		public const int CONNECTIONMODE_DIALER = 1;
		public const int CONNECTIONMODE_LISTENER = 2;
		/// <summary>
		/// External ports set by StartListener; empty until then, so Listener_TestPorts does
		/// nothing before it.
		/// </summary>
		int[] listener_ports = new int[] {};
		
		/// <summary>
		/// Used for both directions: it dials out itself, or takes over the socket accepted by
		/// socketListener.
		/// </summary>
		AsyncClient socketClient;
                SocketListener socketListener;

                /// <summary>
                /// Epoch numbers that received a stimulation; created anew by StartRealTimeMode and
                /// read by WriteMarkers_LD.
                /// </summary>
                public List<int> LD_stimEpochs;
                LDSettings ld_settings;

                DateTime recordingStartTime;
                /// <summary>
                /// Epoch of the most recent stimulation, reset to 0 by StartRecording and ReadFile,
                /// used for the minimum-interval rule.
                /// </summary>
                int ldLastStimEpoch;
         
		/// <summary>
		/// Set by GetServerStatus from the shared-memory probe; the port defaults to 8000 until a
		/// probe succeeds.
		/// </summary>
		public bool localServerStatus = false;
		public int localServerPort = 8000;
		
		/// <summary>
		/// Gates the whole stimulation branch in Om_NewEpochReceived.
		/// </summary>
		public bool REM_Detection_In_Progress = false;
                public bool SWS_Detection_In_Progress = false;
		                    
		public const string PleaseStartServer = 
@"To record from your local computer, just start the server.";
		
                public const string ServerFound = 
@"Hurray, we found a local server! Click the connect button to start acquiring data.";

                /// <summary>
                /// Updated from every decoded packet by SetBodyTemp, SetLightLevel and
                /// SetBatteryVoltage.
                /// </summary>
                public double bodyTemp = 0;
		public double lightLevel = 0;
		public double batteryVoltage = 0;
                public double BPM = 0;
		public double nasalmax = 0;
                public string recordingPath = "";

		/// <summary>
		/// Last seen button states, compared against each packet to detect presses and releases.
		/// </summary>
		public bool button1;
		public bool button2;
		public bool button3;
                /// <summary>
                /// Cleared while the dialer is connected so the 100 ms timer stops probing shared
                /// memory.
                /// </summary>
                bool LocalServerNotificationsEnabled = true;
		public bool sd_conversion_in_progress = false;
		/// <summary>
		/// Serializes live packet processing with the pos reset at the start of a card conversion.
		/// </summary>
		readonly object packetLock = new object();

		public bool sunrise_in_progress = false;
		bool sunrise_shutdown = false;
		/// <summary>
		/// Time at which the LED ramp begins, given as the alarm time to StartSunrise.
		/// </summary>
		DateTime sunriseStart;
		/// <summary>
		/// A duration of 0 makes ProcessSunrise end the ramp on the first tick after the start
		/// time.
		/// </summary>
		int sunriseDuration = 0; //in minutes

		/// <summary>
		/// Last number parsed from the server greeting, used to compute the HELLO reply.
		/// </summary>
		double server_auth_rnd;
		
                /// <summary>
                /// Wires om, the socket client and the slot callback before anything can arrive;
                /// both timers first fire after one second. Unless running as a command line, it
                /// also searches for a UPnP gateway for up to 5 seconds and deletes its unexpired
                /// port mappings whose description contains the searched text, as those created by
                /// StartListener do.
                /// </summary>
                public Recorder(bool runascommandline = false)
		{
			om = new OnlineMath();
			LastRadioPacketTimeStamp = DateTime.Now;
                        om.log += Om_log;
			om.NewEpochReceived += Om_NewEpochReceived;
			om.NewSecondReceived += Om_NewSecondReceived;
			
			// Thread-pool timers: their callbacks run concurrently with socket callbacks and with
			// each other.
			TimerTenth  = new System.Threading.Timer(this.TimerTenth_tick,  null, 1000, 100);
			TimerSecond = new System.Threading.Timer(this.TimerSecond_tick, null, 1000, 1000);
			
			// Default target is the local server on port 8000; DialIP retargets it.
			socketClient = new AsyncClient("127.0.0.1", "8000");
                        socketClient.Disconnected += Dialer_disconnected;
			socketClient.Connected += Dialer_connected;
                        socketClient.MessageReceived += AsyncClient_MessageReceived;
                        socketClient.ConnectFailed += Dialer_ConnectFailed;
    
                        socketListener = new SocketListener();
                        socketListener.Connected += SocketListener_Connected; 
			
                        rmc = new RetriableMessageClient();
                        // ReceivedSlotResult is a static event, so this subscribes at class level
                        // rather than on rmc.
                        RetriableMessageClient.ReceivedSlotResult += ReceivedSlotResult_callback;
                        rmc.SetClientObject(socketClient);
			// rmc sends through socketClient, so the client has to be assigned before this first
			// query.
			rmc.QueryDongleStatus();

                        // port map cleanup
                        if (runascommandline == false)
                        {
                                NatDiscoverer discoverer = new NatDiscoverer();
                                CancellationTokenSource cts = new CancellationTokenSource();
                                cts.CancelAfter(5000);
                                List<NatDevice> _devices = new List<NatDevice>();
                                StringBuilder locationsFound = new StringBuilder();

                                // Any discovery failure leaves natDevice null and mappings null;
                                // Unwrap then yields a canceled task, and reading task.Result
                                // below throws inside the try, so cleanup is skipped quietly.
                                discoverer.DiscoverDeviceAsync(PortMapper.Upnp, cts). ContinueWith(tt => {
                                        try
                                        {
                                                natDevice = tt.Result;
                                        }
                                        catch (Exception) { }

                                        Task<IEnumerable<Mapping>> mappings = null;
                                        try
                                        {
                                                if (natDevice != null)
                                                        mappings = natDevice.GetAllMappingsAsync();
                                        }
                                        catch (Exception) { }

                                        return mappings;
                                }
                                ).Unwrap().
                                ContinueWith(task => {

                                        try
                                        {
                                                foreach (var map in task.Result)
                                                {
                                                        // Deletions are started without awaiting, so the
                                                        // constructor never blocks on the gateway.
                                                        if (map.IsExpired() == false && map.Description.Contains("Telnerix"))
                                                                natDevice.DeletePortMapAsync(map);
                                                }
                                        }
                                        catch (Exception) { }

                                });
                        }
                }
		
		/// <summary>
		/// Relays om's per-second summary unchanged.
		/// </summary>
		void Om_NewSecondReceived(int secpos, double dx, double dy, double dz,
                                double nasal_range_l, double nasal_range_r)
		{
			if (NewSecondReceived != null)
				NewSecondReceived(secpos, dx, dy, dz, nasal_range_l, nasal_range_r);
		}
		/// <summary>
		/// Relays om's log lines to this class's log subscribers.
		/// </summary>
		void Om_log(string logstr)
		{
			if (log != null)
				log(logstr);
        }
		/// <summary>
		/// Epochs are 30 s, so epochN / 2 is minutes. With onlyStimAfterMins 60 and minInterval 10,
		/// the first stimulation can come at epoch 120; after a stimulation at 120, epoch 139 gives
		/// (139-120)/2 = 9 and is skipped, and epoch 140 gives 10 and fires. ld_settings is only
		/// read here after StartRealTimeMode has set it together with REM_Detection_In_Progress.
		/// </summary>
		void Om_NewEpochReceived(EpochData epochData)
		{
			if (REM_Detection_In_Progress)
                                if (epochData.isREM)
                                {
                                        if ((epochData.epochN / 2 >= ld_settings.onlyStimAfterMins)
                                            && ((epochData.epochN - ldLastStimEpoch) / 2 >= ld_settings.minInterval))
                                        {
                                                if (ld_settings.soundFileName != "")
                                                        if (PlaySound != null)
                                                                PlaySound(ld_settings.soundFileName, ld_settings.soundVolume);

                                                // Both eyes get the same colour triple.
                                                rmc.LiveMode_FlashLEDS(ld_settings.r, ld_settings.g, ld_settings.b,
                                                        ld_settings.r, ld_settings.g, ld_settings.b,
                                                        ld_settings.pwm1, ld_settings.pwm2, ld_settings.ontime, ld_settings.offtime, ld_settings.reps,
                                                        ld_settings.vibrate, ld_settings.alternateEyes,
                                                        null);
                                                // Recorded before the epoch is forwarded, so the
                                                // next interval check and WriteMarkers_LD both see
                                                // this stimulation.
                                                ldLastStimEpoch = epochData.epochN;
                                                epochData.stimulationSent = true;
                                                LD_stimEpochs.Add(epochData.epochN);
                                                if (LDStimulationSent != null && ld_settings.reps > 0)
                                                        LDStimulationSent(epochData);
                                        }
                                }

                        if (NewEpochReceived != null)
				NewEpochReceived(epochData);
		}
                /// <summary>
                /// Resumes shared-memory polling so the UI can notice when the local server is
                /// back.
                /// </summary>
                void Dialer_disconnected(AsyncClient a)
                {
			StartLocalServerNotifications();

                        Trace.WriteLine("Dialer_disconnected");
                        if (DialerDisconnected != null)
				DialerDisconnected(null);
		}

                public int GetEpochN()
                {
                        return om.epochn;
                }

		/// <summary>
		/// A failure ends the hand-over to card recording; a success passes the slot to the UI,
		/// which must then call AcceptSlotN.
		/// </summary>
		void ReceivedSlotResult_callback(bool success, string errorcode, string slotn)
		{
			if (success == false)
			{
				if (ReceivedSlotError != null)
					ReceivedSlotError(errorcode);
				entering_sd_recording_mode = false;
			}
			else
			{
				if (ReceivedSlotN != null)
					ReceivedSlotN(slotn);	
			}
		}
		
		/// <summary>
		/// Accepting starts card recording on the device; declining clears the hand-over flag so
		/// the once-a-second signal supervision resumes.
		/// </summary>
		public void AcceptSlotN(bool accepted)
		{
			if (accepted)
				rmc.IdleMode_BeginSDRecord();
			else
				entering_sd_recording_mode = false;
		}

		void Dialer_ConnectFailed(AsyncClient a)
		{
                        if (DialerConnectFailed != null)
				DialerConnectFailed(null);
		}

		/// <summary>
		/// Data bytes after the 512-byte header are divided by 256 and by 2, matching 2-byte
		/// samples at 256 per second. Example: position 1,024,512 gives (1,024,000 / 256) / 2 =
		/// 2000 seconds. Once the stream is closed CanSeek is false, so the length of "EEG L.edf"
		/// in recordingPath is used instead.
		/// </summary>
		int GetTotalRecordedSeconds()
		{
			return (int)((((filestreams != null && filestreams[0].CanSeek ? filestreams[0].Position : new FileInfo(Path.Combine(recordingPath, "EEG L.edf")).Length) - 512) / 256) / 2);
		}
		/// <summary>
		/// The duration is read before closing, while Position is still available; every header
		/// then gets that same duration, and card conversions also stamp the given creation and
		/// write time.
		/// </summary>
		void FinalizeFiles(DateTime? creationDate)
		{
			int recordedSeconds = GetTotalRecordedSeconds();

			for (int i=0; i<filestreams.Length; i++)
				filestreams[i].Close();

			for (int i=0; i<filestreams.Length; i++)
			{
				SelreRex.EDFSave.WriteEDFRecordingTime(filenames[i], recordedSeconds);
				if (creationDate.HasValue)
				{
					File.SetCreationTime(filenames[i], creationDate.Value);
                                        File.SetLastWriteTime(filenames[i], creationDate.Value);
                                        
				}
			}
		}
		
		/// <summary>
		/// Order: tell the server to stop, append the stop timestamp (microseconds since the Unix
		/// epoch) and sample count, reset om, then close and finalize the files. Returns false when
		/// no recording was running.
		/// </summary>
		public bool StopRecording()
		{
			if (recording)
			{	
				socketClient.Send("STOPREC" + "\r\n", false);
                     
                File.AppendAllText(Path.Combine(recordingPath, "zmaxsync.txt"), 
                                  ((DateTimeOffset.UtcNow.Ticks - 621355968000000000L) / 10).ToString() + "\n" + totalsamples.ToString() + "\n");

                om.Restart();
				recording = false;
				FinalizeFiles(null);
				return server_down_during_recording;
			}
			return false;
		}

		/// <summary>
		/// Live packets are ignored while sd_conversion_in_progress is true, and pos is reset under
		/// packetLock so a live packet already being processed finishes first. The conversion then
		/// runs on a background thread and takes over filenames and filestreams through
		/// InitOutputFiles, so it shares them with any live recording.
		/// </summary>
		public void ConvertSDFile(string src, string dest, DateTime creationDate)
		{
			sd_conversion_in_progress = true;
			lock (packetLock) this.pos = 0; // after any live packet in progress
			new System.Threading.Thread(new ThreadStart(
				delegate
				{
					// Creates the 19 output files in dest; every block flush in ProcessDataPacket
					// goes to these streams since livemode is false.
					InitOutputFiles(dest, "Z-Max memory card", creationDate);
					
					PacketUnpacker pu = new PacketUnpacker();
					PacketPreprocessor ppp = new PacketPreprocessor();

					Thread.CurrentThread.IsBackground = true;
					
					int index;
					int last_index = -10;
					byte[] packet = new byte[32];
					int total_irqerrors = 0;
					int max_irqerr = 0;

					int sdtype=0;
					// Any path containing ".bin" is read as plain 40-byte packets; everything else
					// as 16-byte blocks.
					if (src.IndexOf(".bin") > -1)
						sdtype = 1;

					if (sdtype == 1)
					{
						using(BinaryReader b = new BinaryReader(File.Open(src,FileMode.Open)))
						{
							// Trailing bytes that do not fill a whole 40-byte packet are ignored;
							// the loop variable pos here is local, not the buffer index.
							long totalpackets = b.BaseStream.Length / 40;
							for (long pos=0; pos < totalpackets; pos++)
							{
								byte[] buf = b.ReadBytes(40);
								ProcessDataPacket(buf, false);
							}
						}
					}
					if (sdtype == 0)
					{
						using(BinaryReader b = new BinaryReader(File.Open(src,FileMode.Open)))
						{				
							// Default upper bound of 18,432,000 blocks when the file carries no
							// usable header.
							int v = 60*60*5*256 * 4;
							
							for (int i = 0; i < v; i++)
							{						
							    try
							    {
								byte[] buf;
							    	buf = b.ReadBytes(16);
								if (buf.Length < 16) break;

								if (i == 0)
								{
									// A header block starts with five ASCII bytes that must be a
									// prefix of the fixed tag, followed by a byte equal to 1.
									string asInString = System.Text.Encoding.ASCII.GetString(buf, 0, buf.Length); 
							    		string magic = asInString.Substring(0, 5);
    
							    		if ("TELNERIX".StartsWith(magic) && buf[5] == 1)
									{
										// Bytes 6 to 9 are a big-endian count; the bound becomes
										// (count - 1) * 32 blocks, e.g. count 1001 gives 32,000.
										int plen = (int)buf[9] + (int)buf[8]*256 + (int)buf[7]*256*256 + (int)buf[6]*256*256*256;
										if (plen > 0) v = (plen - 1 )* 32;
										
										// Skips the rest of the 512-byte header (16 already read
										// plus 496) and reads the first data block, whose index
										// byte seeds last_index.
										b.ReadBytes(496);
										buf = b.ReadBytes(16);
                                                                                last_index = buf[0];
								    	}
								}
								
								// Each 16-byte block is unpacked into a full packet before it is
								// counted or stored.
								packet = pu.UnpackBuffer(buf);
								ppp.pushPacket(packet);
								
								// Block indices cycle through 0 to 251.
								index = buf[0] % 252;
							
							        // A block whose first 11 bytes are all zero sets the bound to
							        // the current iteration, so the loop stops after this block.
							        if (buf[0] == 0 && buf[1] == 0 && buf[2] == 0 && buf[3] == 0 && buf[4] == 0 && buf[5] == 0 && buf[6] == 0 && buf[7] == 0 && buf[8] == 0 && buf[9] == 0 && buf[10] == 0)
    							        {
									v = i;
							    	        }
								// Index 253 marks a status block; its byte 14 is added to the
								// interrupt-error totals.
								if (buf[0] == 253)
								{
							            	total_irqerrors += buf[14];
						            		max_irqerr = Math.Max(max_irqerr, buf[14]);
							            }
							    	else if (i > 0)
							    	{	
									int delta;

									// Gap length on the 252-step cycle. Example: last 250 and
									// index 2 gives 2 - 250 + 251 = 3 missing blocks (251, 0, 1);
									// consecutive 251 then 0 gives 0. Each missing block is filled
									// by repeating the current packet so the timeline keeps its
									// length.
									if (index > last_index)
										delta = index - last_index - 1;
									else
										delta = index - last_index + 251;

									last_index = index;

								        for (int j=0; j<delta; j++)
									        ProcessDataPacket(packet, false /*not live mode*/ );
								}
								ProcessDataPacket(packet, false /*not live mode*/ );

								if (i%15360 == 0)
								{
									// Integer division happens before the conversion to double,
									// e.g. i 15,360 of 32,000 reports 48.
									double percent = i * 100 / v;
									if (SDConversionProgress != null)
										SDConversionProgress(percent);
							    	}
							    }
							    catch (EndOfStreamException e)
							    {

							    }
							}
						}
					}

					// Finalizes with the supplied creation date, reports 100 and only then lets
					// live packets through again.
					FinalizeFiles(creationDate);
					if (SDConversionProgress != null)
						SDConversionProgress(100.0);

					sd_conversion_in_progress = false;
				})).Start();

		}

		/// <summary>
		/// Bits 7, 6 and 5 of the button byte are buttons 1 to 3; e.g. 0xA0 means buttons 1 and 3
		/// are down. Events fire only on a change, but the stored states are updated even without
		/// subscribers.
		/// </summary>
		private void ProcessButtons(byte b)
		{
			bool butt1 = (b & 0x80) != 0;
			bool butt2 = (b & 0x40) != 0;
			bool butt3 = (b & 0x20) != 0;
			
			if (ZMaxButton != null)
			{
				if (butt1 != button1) ZMaxButton(1, butt1);
				if (butt2 != button2) ZMaxButton(2, butt2);
				if (butt3 != button3) ZMaxButton(3, butt3);
			}
			
			button1 = butt1; button2 = butt2; button3 = butt3;
		}

                /// <summary>
                /// One "epoch, tag" line per entry with CRLF endings, overwriting the file; an
                /// empty array writes an empty file.
                /// </summary>
                public void WriteMarkers(string filename, int[] epochs, string tag)
                {
                      string outStr = "";
                      for (int i=0; i<epochs.Length; i++)
                      {
                          outStr += epochs[i] + ", " + tag + "\r\n";
                      }

                      File.WriteAllText(filename, outStr);
                }

                /// <summary>
                /// Serializes the reference peak list with BinaryFormatter and returns how many
                /// were written; with no peaks no file is touched and 0 is returned.
                /// </summary>
                public int WriteREMReferencePeaks(string filename)
                {
                        if (om.rem.REM_referencePeaks.Count > 0)
                        {
                                using (Stream stream = File.Open(filename, FileMode.Create))
                                {
                                        var bformatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                                        bformatter.Serialize(stream, om.rem.REM_referencePeaks);
                                }
                                return om.rem.REM_referencePeaks.Count;
                        }
                        return 0;
                }

                /// <summary>
                /// Epochs are numbered from 1 and span 30 s each: epoch 3 covers 60 to 89.999 s and
                /// its stimulation marker sits at 90 s. A stimulated epoch gets both markers but
                /// counts once. With no markers any existing file is deleted; an empty REM list
                /// returns 0 without touching the file. LD_stimEpochs must already exist.
                /// </summary>
                public int WriteMarkers_LD(List<int> REM_epochs, string filename)
                {
                        int markers = 0;

                        if (REM_epochs.Count == 0)
                                return 0;
                        int ep_end = REM_epochs.Max();
                        if (LD_stimEpochs.Count > 0)
                                ep_end = Math.Max(ep_end, LD_stimEpochs.Max());
                        
                        MarkerFile mf = new MarkerFile(Color.FromRgb(128, 0, 128), "REM detection results");	
                        for (int i=1; i<=ep_end; i++)
                        {
                          double start = (i - 1) * 30;
                          double end = i * 30 - 0.001;
                          double stim = i * 30;
                          
                          if (LD_stimEpochs.IndexOf(i) > -1)
                          {
                                  mf.markers.Add(new MarkerRecord(start, end, Color.FromRgb(200, 0, 200), "REM detection"));
                                  mf.markers.Add(new MarkerRecord(stim, stim, Color.FromRgb(255, 0, 255), "Stimulation"));
                                  markers ++;
                          }
                          else
                                  if (REM_epochs.IndexOf(i) > -1)
                                  {
                                          mf.markers.Add(new MarkerRecord(start, end, Color.FromRgb(200, 0, 200), "REM detection"));
                                          markers ++;
                                  }
                        }
                        if (markers > 0)
                                mf.WriteToFile(filename);
                        else
                        {
                                if (File.Exists(filename))
                                        File.Delete(filename);
                        }
                        return markers;
                }

		/// <summary>
		/// Replays a saved recording through om from its EDF files, with progress text along the
		/// way. The nasal V input is all zeros, and every array is indexed by the length of the
		/// right EEG signal, so the files must hold equally long signals.
		/// </summary>
		public void ReadFile(string folder)
		{
			om.Restart();
			this.recordingPath = folder;
			ldLastStimEpoch = 0;

			readingFile = true;
			if (ReadFileProgress != null)
				ReadFileProgress("Reading files 1/7");

			double[] edfeegr  = TelnerixEDF.ReadSingleSignal(Path.Combine(folder, "EEG R.edf"));
			if (ReadFileProgress != null)
				ReadFileProgress("Reading files 2/7");

			double[] edfeegl  = TelnerixEDF.ReadSingleSignal(Path.Combine(folder, "EEG L.edf"));
			if (ReadFileProgress != null)
				ReadFileProgress("Reading files 3/7");
			
			double[] edfx     = TelnerixEDF.ReadSingleSignal(Path.Combine(folder, "dX.edf"));
			if (ReadFileProgress != null)
				ReadFileProgress("Reading files 4/7");
				
			double[] edfy     = TelnerixEDF.ReadSingleSignal(Path.Combine(folder, "dY.edf"));
			if (ReadFileProgress != null)
				ReadFileProgress("Reading files 5/7");
				
			double[] edfz      = TelnerixEDF.ReadSingleSignal(Path.Combine(folder, "dZ.edf"));		
			if (ReadFileProgress != null)
				ReadFileProgress("Reading files 6/7");		
				
			double[] edfNASALL = TelnerixEDF.ReadSingleSignal(Path.Combine(folder, "NASAL L.edf"));
			if (ReadFileProgress != null)
				ReadFileProgress("Reading files 7/7");

			double[] edfNASALR = TelnerixEDF.ReadSingleSignal(Path.Combine(folder, "NASAL R.edf"));
			double[] edfNASALV = new double[edfNASALR.Length];

			for (int i=0; i < edfeegr.Length; i++)
			{
				if (om.DataIn(edfeegr[i], edfeegl[i], edfx[i], edfy[i], edfz[i], edfNASALL[i], edfNASALR[i], edfNASALV[i]))
				{
					// Progress is only reported for samples where DataIn returns true and the
					// percentage is even.
					long progress = ((long)i * 100) / edfeegr.Length;
					if (progress % 2 == 0)
						if (ReadFileProgress != null)					
							ReadFileProgress("Parsing files: " + progress + "%");
				}
			}			
			if (ReadFileProgress != null)					
				ReadFileProgress("Operation completed.");

			readingFile = false;
		}
		
		/// <summary>
		/// Accepts only 40-byte card packets and 42-byte socket packets. Every field is a
		/// big-endian 16-bit pair; raw values go into the integer buffers at pos, scaled values
		/// into the display buffers and om. When pos passes the last index, live data is saved only
		/// while recording and then analyzed, card data is always saved, and pos returns to 0.
		/// </summary>
		void ProcessDataPacket(byte[] buf, bool livemode)
		{
			if (buf.Length != TALRAZO_PACKET_LENGTH && buf.Length != SDCARD_PACKET_LENGTH)
			{
                                log("((buf.Length != TALRAZO_PACKET_LENGTH) && (buf.Length != SDCARD_PACKET_LENGTH))");
				return;
			}
			
			// The button byte is read before the type check, so button events fire even for
			// packets that are later discarded.
			ProcessButtons(buf[39]);
			
			int packettype = buf[0];

			if (packettype == 10)
				fps_eeg_reconstructed ++;
			
			if (packettype == 11)
			{
				fps_eeg_interpolated ++;

				// Interpolated packets are ignored until a real packet has set up the buffers.
				if (!firstGoodPacket_received)
					return;
			}
			
			if (packettype >= 1 && packettype <= 11)
			{
				if (buf.Length > 30)
				{
					fps ++;
					totalsamples ++;
					
					int _eegr,_eegl,_accx,_accy,_accz,
					_oxy_ir_ac, _oxy_r_ac, _nasal_v,
					_oxy_ir_dc, _oxy_r_dc, _oxy_dark_dc, _oxy_dark_ac,
					_nasal_r, _nasal_l, _light, _noise, _batt, _rssi, _bodytemp;

					_eegr      = buf[1] * 256 + buf[2];
					_eegl      = buf[3] * 256 + buf[4];
		
					_accx      = buf[5] * 256 + buf[6];
					_accy      = buf[7] * 256 + buf[8];
					_accz      = buf[9] * 256 + buf[10];
					
					_oxy_ir_ac   = buf[27] * 256 + buf[28];
					_oxy_r_ac   = buf[25] * 256 + buf[26];
					
					_oxy_ir_dc    = buf[17] * 256 + buf[18];
					_oxy_r_dc   = buf[15] * 256 + buf[16];
					_oxy_dark_dc  = buf[32] * 256 + buf[33];
					_oxy_dark_ac = buf[34] * 256 + buf[35];
					
					_nasal_l   = buf[11] * 256 + buf[12];
					_nasal_r   = buf[13] * 256 + buf[14];

                                        // Card packets carry no V channel, so after the 32768
                                        // offset they store -32768.
                                        _nasal_v = (buf.Length > SDCARD_PACKET_LENGTH) ? (buf[40]*256 + buf[41]) : 0;
					_nasal_v = _nasal_v - 32768;
					_light     = buf[21] * 256 + buf[22];
					_batt      = buf[23] * 256 + buf[24];
					_noise     = buf[19] * 256 + buf[20];
					_bodytemp  = buf[36] * 256 + buf[37];
					
					// Marks reconstructed (255) and interpolated (512) samples in the RSSI channel
					// so they can be told apart in the saved file.
					_rssi = (packettype == 10) ? 255 : buf[29];
					if (packettype == 11) _rssi = 512;
					
					i_eegr[this.pos] = _eegr;
					i_eegl[this.pos] = _eegl;
					i_x[this.pos]    = _accx;
					i_y[this.pos]    = _accy;
					i_z[this.pos]	 = _accz;
					
					i_oxy_ir_ac[this.pos]   = _oxy_ir_ac;
					i_oxy_r_ac[this.pos] = _oxy_r_ac;
					
					i_oxy_ir_dc[this.pos]    = _oxy_ir_dc;
					i_oxy_r_dc[this.pos]  = _oxy_r_dc;
					i_oxy_dark_dc[this.pos]  = _oxy_dark_dc;
					i_oxy_dark_ac[this.pos]  = _oxy_dark_ac;
					
                                        i_nasal_l[this.pos] = _nasal_l;
					i_nasal_r[this.pos] = _nasal_r;
					i_nasal_v[this.pos] = _nasal_v;
					
					i_noise[this.pos]   = _noise;
					
					i_light[this.pos]  = _light;
					i_batt[this.pos]   = _batt;
					i_bodytemp[this.pos]  = _bodytemp;
					i_rssi[this.pos]     = _rssi;

					SetBatteryVoltage(_batt);
					SetLightLevel(_light);
					SetBodyTemp(_bodytemp);

					double eeg_uvolts_r = ScaleEEG(_eegr);
					double eeg_uvolts_l = ScaleEEG(_eegl);

					double accx = ScaleAccel(_accx);
					double accy = ScaleAccel(_accy);
					double accz = ScaleAccel(_accz);
					
					x[this.pos] = accx;
					y[this.pos] = accy;
					z[this.pos] = accz;
					
					// Only the newest shift-register element is written here; live mode then
					// shifts the arrays, card mode does not.
					oxy_ir_ac[oxy_ir_ac.Length - 1] = _oxy_ir_ac;
					oxy_r_ac[oxy_r_ac.Length - 1] = _oxy_r_ac;
					
                                        nasal_l[nasal_l.Length - 1] = _nasal_l;
					nasal_r[nasal_r.Length - 1] = _nasal_r;
					nasal_v[nasal_v.Length - 1] = _nasal_v;

                                        noise[noise.Length - 1] = _noise;
					
					if (livemode)
					{	
						// On the first live packet every slot is filled with this packet's values,
						// so displays and filters start from a level signal instead of zeros.
						if (!firstGoodPacket_received)
						{
					    		for (int i1=0; i1 < 1280; i1 ++)
					    			{
							x[i1] = x[this.pos];
							y[i1] = y[this.pos];
							z[i1] = z[this.pos];
							i_nasal_r[i1] = _nasal_r;
							i_nasal_l[i1] = _nasal_l;
							i_nasal_v[i1] = _nasal_v;
							nasal_r[i1] = _nasal_r;
							nasal_l[i1] = _nasal_l;
							nasal_v[i1] = _nasal_v;
							i_oxy_dark_ac[i1] = _oxy_dark_ac;
							i_oxy_r_ac[i1] = _oxy_r_ac;
							i_oxy_ir_ac[i1] = _oxy_ir_ac;
							
							
					    		}								
						}
                        			else
						{
					    		// Shifts left by one so the element written above stays newest on
					    		// the next packet; nasal and noise shift the same way.
					    		for (int i1=0; i1 < oxy_ir_ac.Length-1; i1++)
					    		{
							oxy_ir_ac[i1] = oxy_ir_ac[i1+1];
					    		oxy_r_ac[i1] = oxy_r_ac[i1+1];
					    		}

							for (int i1 = 0; i1 < nasal_l.Length - 1; i1++)
					    		{
								nasal_l[i1] = nasal_l[i1 + 1];
								nasal_r[i1] = nasal_r[i1 + 1];
								nasal_v[i1] = nasal_v[i1 + 1];
						}

                                                for (int i1 = 0; i1 < noise.Length - 1; i1++)
                                                {
                                                        noise[i1] = noise[i1 + 1];
                                                }

                                        }
						
                                                if (Data != null)
							Data(ScaleEEG(_eegl), ScaleEEG(_eegr));
					}
					
					eegr[this.pos] = eeg_uvolts_r;
					eegl[this.pos] = eeg_uvolts_l;

                                        // The nasal values go to om as raw counts, while EEG and
                                        // acceleration go in scaled.
                                        om.DataIn(eeg_uvolts_r, eeg_uvolts_l, accx, accy, accz, _nasal_l, _nasal_r, _nasal_v);
					
					firstGoodPacket_received = true;
				}
				
				// Advances for every type 1 to 11 packet that got this far.
				this.pos ++;
				if (this.pos > i_eegr.Length - 1)
				{
					if (livemode == true)
					{
						if (this.recording == true)
							SaveProgress();

						Analyze();
					}
					
					if (livemode == false)
						SaveProgress();
					
					this.pos = 0;
				}
			}
		}
		
		
		/// <summary>
		/// Each message may hold several lines; every non-empty line is checked against all
		/// prefixes in turn. Only a valid 'D' data line sets okPacket, so every other line,
		/// including recognized commands, is also passed to the bad-packet log. The final Receive
		/// re-arms the client; without it no further messages arrive.
		/// </summary>
		void AsyncClient_MessageReceived(AsyncClient a, string msg)
		{
                        string[] splitted_packet = msg.Split(new string[] { "\r\n", "\r", "\n", "\n\r" }, StringSplitOptions.None);
			
			foreach (string cmd in splitted_packet)
			{
		                bool okPacket = false;

				if (cmd != "")
				{
					if (cmd.StartsWith("TalraZo v"))
					{
                                                // The server greeting ends in a number after its
                                                // last dot; the reply is |tan((n - 80224) * n) * n|
                                                // truncated to an int and sent as "HELLO <value>".
                                                string[] splitted = cmd.Split('.');
                                                server_auth_rnd = Double.Parse(splitted[splitted.Length - 1]);
						
						double z_rnd = server_auth_rnd;
						z_rnd = Math.Abs(Math.Tan((z_rnd - 80224)* z_rnd) * server_auth_rnd);
						int z = (int)z_rnd;
						
						socketClient.Send("HELLO " + z + "\n", false);
					}
					
					if (cmd.StartsWith("HELLO"))
					{
						if (ListenerAuthenticated != null)
							ListenerAuthenticated(null);
					}
					
					if (cmd.StartsWith("TEMPHUM"))
					{
						// Expected form is "TEMPHUM <temp>,<hum>".
						string[] splitted = cmd.Split(' ');
						string[] nums = splitted[1].Split(',');
						
						double temp = 0;
						double hum = 0;
						Double.TryParse(nums[0], out temp);
						Double.TryParse(nums[1], out hum);
						
						if (TempHumReceived != null)
							TempHumReceived(temp, hum);
					}
				
                                        if (cmd.StartsWith("_WEBCAM "))
                                        {
                                                if (RemoteWebcamEntry != null)
                                                        RemoteWebcamEntry(cmd.Substring(8));
                                        }

                                        if (cmd.StartsWith("_WEBCAMRES "))
                                        {
                                                if (RemoteWebcamResolutionEntry != null)
                                                        RemoteWebcamResolutionEntry(cmd.Substring(11));
                                        }

                                        if (cmd.StartsWith("_DONGLE_INSERTED"))
                                        {
                                                if (DongleInserted != null)
                                                        DongleInserted(null);
                                                if (Alert != null)
                                                        Alert(Recorder.alert.Dongle, false);
                                        }

                                        if (cmd.Contains("MODE_ACKBYTES")) if (AckReceived != null) AckReceived(null);

                                        if (cmd.Contains("MODE_NACKBYTES")) if (NackReceived != null) NackReceived(null);
                                        
                                        if (cmd.StartsWith("_DONGLE_REMOVED"))
                                        {
                                                if (DongleRemoved != null)
                                                        DongleRemoved(null);
                                                if (Alert != null)
                                                        Alert(Recorder.alert.Dongle, true);
                                        }
                                        
                                        if (cmd.StartsWith("RECEIVER_GONE"))
                                        {
                                                if (ReceiverGone != null)
                                                        ReceiverGone(null);
                                                if (Alert != null)
                                                        Alert(Recorder.alert.FileCompromised, true);
                                        }
                                        
                                        if (!cmd.StartsWith("DEBUG:"))
					{
                                                // "JPG " lines hold a base64 image.
                                                if (cmd.StartsWith("JPG "))
                                                {
							string imgstr = cmd.Substring(4);
							try
							{
								byte[] jpgArray = Convert.FromBase64String(imgstr);
							        if (newVideoFrame != null)
                        					        newVideoFrame(jpgArray);
							}
							catch (Exception e)
							{

							}
												}
						else if (cmd[0] == 'D')
						{
							LastRadioPacketTimeStamp = DateTime.Now;
							
							// Data lines look like "D<prefix>.<hex bytes separated by '-'>"; only
							// the part after the first dot is decoded.
							string[] spl = cmd.Substring(1).Split('.');
							if (spl.Length > 1)
							{
								byte[] ddd = HexToBytes(spl[1]);
	
								if (ddd.Length > 0)
								{
									int packettype = (int)ddd[0];

									// Only 42-byte packets with a known type are used, and they
									// are dropped while a card conversion owns the buffers.
									if (packettype >= 1 && packettype <= 11 && ddd.Length == TALRAZO_PACKET_LENGTH)
									{
										okPacket = true;
										lock (packetLock)
											if (!sd_conversion_in_progress)
												ProcessDataPacket(ddd, true);
									}
								}
								else
								{
                                                                        if (log != null) log(" > blank data packet! > " + cmd);
								}
							}
							else
							{
                                                                if (log != null) log(" > 'D' packet can't be split! > " + cmd);
							}
						}
		
					}
					if (!okPacket)
                                                if (log != null) log(" > bad data packet! > " + cmd);		
				}
			}

                        a.Receive();
		}
		


		/// <summary>
		/// Inverts the 10-bit reading and maps it to 0 to 255 with gain: light 900 gives 124/1024 *
		/// 510 = 61.8, then (61.8 - 40) * 3 = 65.3; light 512 gives 255 before clamping, (255 - 40)
		/// * 3 = 645, clamped to 255.
		/// </summary>
		void SetLightLevel(int light)
		{
			double v = (double)(1024-light) / 1024.0;
			
			v *= 2*255;
			v = (v-40) * 3;
			
			v = Math.Min(255, v);
			v = Math.Max(0, v);
			
			lightLevel = v;
		}
		/// <summary>
		/// Analyze raises the Battery alert when this drops below 3.6 V.
		/// </summary>
		double last_vbat = 0;

		/// <summary>
		/// Maps 10 bits onto 0 to 6.6 V, e.g. 600 gives 3.87 V.
		/// </summary>
		void SetBatteryVoltage(int vbat)
		{
			double vvv = ((double)vbat / 1024.0) * 6.6;
			last_vbat = vvv;
			batteryVoltage = vvv;
		}
		
		/// <summary>
		/// Centers at 32768: 32768 gives 0 µV, 0 gives -1976 µV and 65535 about +1976 µV.
		/// </summary>
		double ScaleEEG(int x)
		{
			return ((double)x - 32768.0) * EEG_uvrange / 65536;
		}

		/// <summary>
		/// 0 maps to -2 g, 2048 to 0 g and 4096 to +2 g.
		/// </summary>
		double ScaleAccel(int x)
		{
			return x * 4.0 / 4096.0 - 2.0;
		}

		/// <summary>
		/// Converts counts to volts on a 3.3 V scale, then linearly to °C; 324 counts gives 1.0441
		/// V, which is about 15.0 °C.
		/// </summary>
		void SetBodyTemp(int t)
		{
			double volts = t / 1024.0 * 3.3;
			bodyTemp = 15.0 + (volts - 1.0446) / 0.0565537333333333;
		}

		/// <summary>
		/// Skips leading NaNs; the count handed to SubArray is one less than what remains from the
		/// first valid index. An empty or all-NaN array yields null.
		/// </summary>
		double[] TrimNANs(double[] oxy)
		{
			for (int i=0; i < oxy.Length; i++)
			{
				if (!double.IsNaN(oxy[i]))
						return Arrays.SubArray(oxy, i, oxy.Length - i - 1);
			}
			return null;
		}
		
		/// <summary>
		/// Runs only at a live buffer wrap, on the socket thread, over the last 1280 samples. Heart
		/// rate comes from the optical IR buffer once it holds more than 1280 valid samples. The
		/// EEG checks send each per-channel alert on or off, and the Left and Right summaries
		/// collect which side any check marked noisy.
		/// </summary>
		void Analyze()
		{
			bool has_noise_l = false;
			bool has_noise_r = false;

			double[] trimmed_oxyir_ac = TrimNANs(this.oxy_ir_ac);
			
			if (trimmed_oxyir_ac != null)
			{
				if (trimmed_oxyir_ac.Length > 5 * 256)
				{
					var hr_res = HR.GetHRFromCombFilter(trimmed_oxyir_ac);
                                        this.BPM = hr_res.BPM;
				}
				
			}
			
			// Both channels are centered, Hamming-windowed and summed; the 0.1 to 40 Hz sum feeds
			// the sweat and heart-artifact checks.
			double[] sweat_l = Misc.CenterAtZero(eegl);
			double[] sweat_r = Misc.CenterAtZero(eegr);
			double[] sweat_l_h = Misc.multiply(sweat_l, FFT.hamming_periodic(sweat_l.Length));
			double[] sweat_r_h = Misc.multiply(sweat_r, FFT.hamming_periodic(sweat_r.Length));
			double[] sweat = Misc.add(sweat_l_h, sweat_r_h);
			
			
			sweat = FilterBuilder.ProcessZeroPhase(FilterBuilder.BPF_0_1to40_0(), sweat);
			
			if (IsSweat(sweat))
			{
				has_noise_l = true;
				has_noise_r = true;

				if (Alert != null)
					Alert(alert.LF, true);
			}
			else
				if (Alert != null)
					Alert(alert.LF, false);
			
			var hre = HR.GetHRFromCombFilter(sweat);
			
			// A strong comb-filter rhythm in the EEG sum marks only the left side noisy.
			if (hre.strength > 0.25)
			{
				has_noise_l = true;
				
				if (Alert != null) Alert(alert.Heart, true);
			}
			else
				if (Alert != null) Alert(alert.Heart, false);
			
			if (last_vbat < 3.6)
			{
				if (Alert != null) Alert(alert.Battery, true);
			}
			else
				if (Alert != null) Alert(alert.Battery, false);
			
			//medfilt1
			var eegl_medfilt1 = Misc.Medfilt1(eegl, 8);
			var eegr_medfilt1 = Misc.Medfilt1(eegr, 8);
			
			// High-frequency noise means the raw peak-to-peak height exceeds that of an 8-point
			// median-filtered copy by more than 200 µV.
			if (Misc.GetSignalHeight(eegl) > 200 + Misc.GetSignalHeight(eegl_medfilt1))
			{
			  has_noise_l = true;
				if (Alert != null) Alert(alert.L_HF, true);
			}
			else
				if (Alert != null) Alert(alert.L_HF, false);
			
			if (Misc.GetSignalHeight(eegr) > 200 + Misc.GetSignalHeight(eegr_medfilt1))
			{
			    has_noise_r = true;
				if (Alert != null) Alert(alert.R_HF, true);
			}
			else
				if (Alert != null) Alert(alert.R_HF, false);
			
			if (Misc.GetSignalMax(eegl) > 7700 || Misc.GetSignalMin(eegl) < -7700)
			{
				has_noise_l = true;
				if (Alert != null) Alert(alert.L_rail, true);
			}
			else
				if (Alert != null) Alert(alert.L_rail, false);
			
			if (Misc.GetSignalMax(eegr) > 7700 || Misc.GetSignalMin(eegr) < -7700)
			{
				has_noise_r = true;
				if (Alert != null) Alert(alert.R_rail, true);
			}
			else
				if (Alert != null) Alert(alert.R_rail, false);
			
			// The 2 to 4 Hz band of the windowed channels is used for the flat-line check; a
			// height under 20 counts as flat.
			sweat_l_h = FilterBuilder.ProcessZeroPhase(FilterBuilder.BPF_2to4(), sweat_l_h);
			sweat_r_h = FilterBuilder.ProcessZeroPhase(FilterBuilder.BPF_2to4(), sweat_r_h);
			
			double ef_l = Misc.GetSignalHeight(sweat_l_h);
			double ef_r = Misc.GetSignalHeight(sweat_r_h);
			
			if (ef_l < 20)
			{
				has_noise_l = true;
				if (Alert != null) Alert(alert.L_flat, true);
			}
			else
				if (Alert != null) Alert(alert.L_flat, false);


			if (ef_r < 20)
			{
			    has_noise_r = true;
				if (Alert != null) Alert(alert.R_flat, true);
			}
			else
				if (Alert != null) Alert(alert.R_flat, false);
			
			
			// hasnoise indicators
			
			
			if (has_noise_r)
			{
				if (Alert != null) Alert(alert.Right, true);
			}
			else
				if (Alert != null) Alert(alert.Right, false);
			
			if (has_noise_l)
			{
				if (Alert != null) Alert(alert.Left, true);
			}
			else
				if (Alert != null) Alert(alert.Left, false);
		}
		
		/// <summary>
		/// Copies every top-level file of the current recording and of its ext folder, rewriting
		/// the duration in each copied EDF header so a copy taken mid-recording is readable. The
		/// destination ext folder is emptied first; the source ext folder is created if missing so
		/// listing it cannot fail. Does nothing when no recording path is set.
		/// </summary>
		public void SaveCopy(string savepathname)
		{						
			if (string.IsNullOrEmpty(recordingPath)) return;
                    
			Directory.CreateDirectory(savepathname);
			
			string fromname = recordingPath;
			int recordedSeconds = GetTotalRecordedSeconds();
			
			var toJoin = Directory.GetFiles(fromname);
			foreach (var orig in toJoin)
			{
				var dest = Path.Combine(savepathname, Path.GetFileName(orig));
				File.Copy(orig, dest, true /*overwrite*/);
				if (dest.EndsWith(".edf")) SelreRex.EDFSave.WriteEDFRecordingTime(dest, recordedSeconds);
			}

			Directory.CreateDirectory(Path.Combine(savepathname, "ext"));
			DirectoryInfo directory = new DirectoryInfo(Path.Combine(savepathname, "ext"));
			foreach (FileInfo file in directory.GetFiles()) file.Delete();
			Directory.CreateDirectory(Path.Combine(fromname, "ext"));
			var toJoin2 = Directory.GetFiles(Path.Combine(fromname, "ext"));
			foreach (var orig in toJoin2)
			{
				var dest = Path.Combine(savepathname, "ext", Path.GetFileName(orig));
				File.Copy(orig, dest, true /*overwrite*/);
				if (dest.EndsWith(".edf")) SelreRex.EDFSave.WriteEDFRecordingTime(dest, recordedSeconds);
			}
		} 
		
		/// <summary>
		/// Sets the hand-over flag first so the one-second timer does not restart acquisition.
		/// Then, on a background thread, up to five times: ask for idle mode, wait a second, and
		/// accept once the per-second packet count reads 0. Success requests a slot, whose answer
		/// comes back through ReceivedSlotResult_callback.
		/// </summary>
		public void StartSDRecording()
		{
			this.entering_sd_recording_mode = true;

			new Thread(new ThreadStart(
				delegate
				{
					Thread.CurrentThread.IsBackground = true;
					
					bool ok = false;
					
					for (int retr=1; retr < 6 && ok == false; retr++)
					{
						rmc.LiveMode_GoToIdle();
						Thread.Sleep(1000);
						// fps is reset on every timer tick, so 0 here means no packet arrived
						// during the last tick period.
						if (this.fps == 0)
						{
							ok = true;
                                                        rmc.LiveMode_Dongle_CancelSend();
						}
					}

					if (!ok)
						SDRecord_IdleModeFailed();
					else
						SDRecord_IdleModeOK();

				})).Start();

		}	
		
		void SDRecord_IdleModeFailed()
		{
			entering_sd_recording_mode = false;
		}
		
		void SDRecord_IdleModeOK()
		{
			rmc.IdleMode_GetSlot();
		}
		
		/// <summary>
		/// Counters, om and pos are reset before the files are created, so the first flush holds
		/// 1280 fresh samples. The files must exist before STARTREC is sent, because packets may
		/// arrive right after it. The sync file starts with microseconds since the Unix epoch and a
		/// sample count of 0.
		/// </summary>
		public void StartRecording(string path, string patientid)
		{
			this.recordingStartTime = DateTime.Now;
			ldLastStimEpoch = 0;
                        
			this.recordingSize = 0;
			totalsamples = 0;
			recording = true;
			recordingPath = path;
			this.server_down_during_recording = false;
			
			this.om.Restart();
			this.pos = 0;
			
			InitOutputFiles(path, patientid, DateTime.Now);
			
			socketClient.Send("STARTREC" + "\r\n", false);
                        File.WriteAllText(Path.Combine(path, "zmaxsync.txt"),
                                 ((DateTimeOffset.UtcNow.Ticks - 621355968000000000L) / 10).ToString() + "\n" + totalsamples.ToString() + "\n");
		}
		
		/// <summary>
		/// Creates 19 EDF headers, each with its digital range, label, unit and physical range, and
		/// opens each file in append mode so samples land after its header. The index order here
		/// must match SaveProgress.
		/// </summary>
		void InitOutputFiles(string path, string patientid, DateTime creationDate)
		{
			this.filenames = new string[19];
			this.filenames[0]  = Path.Combine(path, "EEG L.edf");
			this.filenames[1]  = Path.Combine(path, "EEG R.edf");
			this.filenames[2]  = Path.Combine(path, "dX.edf");
			this.filenames[3]  = Path.Combine(path, "dY.edf");
			this.filenames[4]  = Path.Combine(path, "dZ.edf");
			this.filenames[5]  = Path.Combine(path, "OXY_R_AC.edf");
			this.filenames[6]  = Path.Combine(path, "OXY_R_DC.edf");
			this.filenames[7]  = Path.Combine(path, "OXY_IR_AC.edf");
			this.filenames[8]  = Path.Combine(path, "OXY_IR_DC.edf");
			this.filenames[9]  = Path.Combine(path, "OXY_DARK_AC.edf");
			this.filenames[10] = Path.Combine(path, "OXY_DARK_DC.edf");
			this.filenames[11] = Path.Combine(path, "LIGHT.edf");
			this.filenames[12] = Path.Combine(path, "NOISE.edf");
			this.filenames[13] = Path.Combine(path, "NASAL L.edf");
			this.filenames[14] = Path.Combine(path, "NASAL R.edf");
			this.filenames[15] = Path.Combine(path, "BATT.edf");
			this.filenames[16] = Path.Combine(path, "BODY TEMP.edf");
			this.filenames[17] = Path.Combine(path, "RSSI.edf");
			this.filenames[18] = Path.Combine(path, "NASAL V.edf");
			
			this.filestreams  = new FileStream[19];
			
			SelreRex.EDFSave.CreateEDF(filenames[0],  -8192,  8192, "EEG L",     "uV",   -494.0, 494.0, patientid, creationDate); filestreams[0] = new FileStream(filenames[0],  FileMode.Append);
			SelreRex.EDFSave.CreateEDF(filenames[1],  -8192,  8192, "EEG R",     "uV",   -494.0, 494.0, patientid, creationDate); filestreams[1] = new FileStream(filenames[1],  FileMode.Append);
			SelreRex.EDFSave.CreateEDF(filenames[2],      0,  4096, "dX",        "g",      -2.0,   2.0, patientid, creationDate); filestreams[2] = new FileStream(filenames[2],  FileMode.Append);
			SelreRex.EDFSave.CreateEDF(filenames[3],      0,  4096, "dY",        "g",      -2.0,   2.0, patientid, creationDate); filestreams[3] = new FileStream(filenames[3],  FileMode.Append);
			SelreRex.EDFSave.CreateEDF(filenames[4],      0,  4096, "dZ",        "g",      -2.0,   2.0, patientid, creationDate); filestreams[4] = new FileStream(filenames[4],  FileMode.Append);
			
			SelreRex.EDFSave.CreateEDF(filenames[5],      0,  1024, "OXY_R_AC",    "none",        0,  1024, patientid, creationDate); filestreams[5] = new FileStream(filenames[5],  FileMode.Append);
			SelreRex.EDFSave.CreateEDF(filenames[6],      0,  1024, "OXY_R_DC",    "none",        0,  1024, patientid, creationDate); filestreams[6] = new FileStream(filenames[6],  FileMode.Append);
			SelreRex.EDFSave.CreateEDF(filenames[7],      0,  1024, "OXY_IR_AC",   "none",        0,  1024, patientid, creationDate); filestreams[7] = new FileStream(filenames[7],  FileMode.Append);
			SelreRex.EDFSave.CreateEDF(filenames[8],      0,  1024, "OXY_IR_DC",   "none",        0,  1024, patientid, creationDate); filestreams[8] = new FileStream(filenames[8],  FileMode.Append);
			SelreRex.EDFSave.CreateEDF(filenames[9],      0,  1024, "OXY_DARK_AC", "none",        0,  1024, patientid, creationDate); filestreams[9] = new FileStream(filenames[9],  FileMode.Append);
			SelreRex.EDFSave.CreateEDF(filenames[10],     0,  1024, "OXY_DARK_DC", "none",        0,  1024, patientid, creationDate); filestreams[10] = new FileStream(filenames[10],FileMode.Append);

			SelreRex.EDFSave.CreateEDF(filenames[11],     0,  1024, "LIGHT",     "none",      0,  1024, patientid, creationDate); filestreams[11] = new FileStream(filenames[11],FileMode.Append);
			SelreRex.EDFSave.CreateEDF(filenames[12],     0,  1024, "NOISE",     "none",      0,  1024, patientid, creationDate); filestreams[12] = new FileStream(filenames[12],FileMode.Append);
			SelreRex.EDFSave.CreateEDF(filenames[13],     0,  1024, "NASAL L",   "none",      0,  1024, patientid, creationDate); filestreams[13] = new FileStream(filenames[13],FileMode.Append);
			SelreRex.EDFSave.CreateEDF(filenames[14],     0,  1024, "NASAL R",   "none",      0,  1024, patientid, creationDate); filestreams[14] = new FileStream(filenames[14],FileMode.Append);
			
			SelreRex.EDFSave.CreateEDF(filenames[15],     0,  1024, "BATT",      "V",       0, 6.6, patientid, creationDate); filestreams[15] = new FileStream(filenames[15],FileMode.Append);
			SelreRex.EDFSave.CreateEDF(filenames[16],     0,  1024, "BODY TEMP", "C",       9.3787, 52.29, patientid, creationDate); filestreams[16] = new FileStream(filenames[16],FileMode.Append);
			SelreRex.EDFSave.CreateEDF(filenames[17],     0,  1024, "RSSI",      "none", 0, 1024, patientid, creationDate); filestreams[17] = new FileStream(filenames[17],FileMode.Append);
			SelreRex.EDFSave.CreateEDF(filenames[18],     0,  65536, "NASAL V",  "none", -32768, 32768, patientid, creationDate); filestreams[18] = new FileStream(filenames[18],FileMode.Append);

		}
				
		/// <summary>
		/// Compares the mean magnitude below 1 Hz with that of the 1 to 2 Hz band: 60 against 15
		/// gives a ratio of 4, which counts as sweat. The low band must also exceed 50, so a quiet
		/// signal never qualifies.
		/// </summary>
		bool IsSweat(double[] eegl)
		{
			var lpf = Misc.Abs(FilterBuilder.ProcessZeroPhase(FilterBuilder.LPF_1(), eegl));
			var bpf = Misc.Abs(FilterBuilder.ProcessZeroPhase(FilterBuilder.BPF_1to2(), eegl));
			
			double mean_lpf = Misc.meanOfSegment(lpf);
			double mean_bpf = Misc.meanOfSegment(bpf);
			
			if (mean_lpf / mean_bpf > 3 && mean_lpf > 50)
                                return true;
			
			return false;
		}
		
		/// <summary>
		/// Writes the whole 1280-sample buffers regardless of pos, so it is only called at a wrap;
		/// the two EEG channels pass true and every other channel false.
		/// </summary>
		void SaveProgress()
		{
			SelreRex.EDFSave.AppendData(filestreams[0],  i_eegl, true);
			SelreRex.EDFSave.AppendData(filestreams[1],  i_eegr, true);
			SelreRex.EDFSave.AppendData(filestreams[2],  i_x, false);
			SelreRex.EDFSave.AppendData(filestreams[3],  i_y, false);
			SelreRex.EDFSave.AppendData(filestreams[4],  i_z, false);
			
			SelreRex.EDFSave.AppendData(filestreams[5],  i_oxy_r_ac,   false);
			SelreRex.EDFSave.AppendData(filestreams[6],  i_oxy_r_dc,   false);
			SelreRex.EDFSave.AppendData(filestreams[7],  i_oxy_ir_ac,  false);
			SelreRex.EDFSave.AppendData(filestreams[8],  i_oxy_ir_dc,  false);
			SelreRex.EDFSave.AppendData(filestreams[9],  i_oxy_dark_ac,false);
			SelreRex.EDFSave.AppendData(filestreams[10], i_oxy_dark_dc,false);

			SelreRex.EDFSave.AppendData(filestreams[11], i_light, false);
			SelreRex.EDFSave.AppendData(filestreams[12], i_noise, false);
			SelreRex.EDFSave.AppendData(filestreams[13], i_nasal_l, false);
			SelreRex.EDFSave.AppendData(filestreams[14], i_nasal_r, false);
			
			SelreRex.EDFSave.AppendData(filestreams[15], i_batt, false);
			SelreRex.EDFSave.AppendData(filestreams[16], i_bodytemp, false);
			SelreRex.EDFSave.AppendData(filestreams[17], i_rssi, false);
			SelreRex.EDFSave.AppendData(filestreams[18], i_nasal_v, false);
                        
			recordingSize = 0;
			for (int i=0; i<19; i++)
				recordingSize += this.filestreams[i].Position;			
		}
		
		/// <summary>
		/// Null gives null; otherwise a clone is band-pass filtered from 0.1 to 60 Hz.
		/// </summary>
		public double[] FilterEEG(double[] eeg)
		{
			if (eeg == null) return null;
            double[] trimmedeeg = (double[])eeg.Clone();
            return FilterBuilder.ProcessZeroPhase(FilterBuilder.BPF_0_1to60_0(), trimmedeeg );
		}

        /// <summary>
        /// Subtracts the minimum of a 20-sample smoothed copy, putting the smoothed floor at zero.
        /// </summary>
        public double[] ProcessNoise(double[] noise)
        {
            return Misc.subtract(noise, JaldeDex.Misc.GetSignalMin(JaldeDex.Misc.Smooth(noise, 20)));
        }

		/// <summary>
		/// Returns null for null input, all-NaN input or 50 or fewer valid samples. Otherwise it
		/// stitches the signal, turns NaNs into zeros and shrinks it by 6; a 7679-sample signal
		/// becomes 1279. With lpf true the 0.1 to 60 Hz filtered version is returned, otherwise the
		/// unfiltered one, both centered at zero.
		/// </summary>
		public double[] ProcessRESP(double[] re, bool lpf, bool isleftch)
		{
			if (re == null) return null;

			int ratio = 6;

			double[] sig255 = (double[])re.Clone();
			sig255 = TrimNANs(sig255);
			if (sig255 == null) return null;
			
			if (sig255.Length > 50)
			{
				sig255 = Misc.PPG_Stitcher(sig255);
                sig255 = Misc.NansToZeros(sig255);

				double[] mega255 = FilterBuilder.ProcessZeroPhase(FilterBuilder.BPF_0_1to60_0(), sig255);
				double[] mega5 = Misc.Shrink(mega255, mega255.Length / ratio);
				mega5 = Misc.CenterAtZero(mega5);
				
				if (lpf) return mega5;

				sig255 = Misc.Shrink(sig255, sig255.Length / ratio);
				sig255 = Misc.CenterAtZero(sig255);
				
				return sig255;
			}
			
			return null;
		}

        /// <summary>
        /// Centers the axis at zero, then band-pass filters it from 0.1 to 60 Hz.
        /// </summary>
        public double[] FilterXYZ(double[] re)
        {
            re = Misc.CenterAtZero(re);
            return FilterBuilder.ProcessZeroPhase(FilterBuilder.BPF_0_1to60_0(), re);
        }
		
		/// <summary>
		/// Uses at most the last 10 s (2560 samples): from 7679 valid samples it starts at 5119
		/// with a count of 2559. The signal is stitched and centered; with lpf true it is also
		/// filtered from 0.5 to 10 Hz after NaNs become zeros. Null, all-NaN or short input gives
		/// null.
		/// </summary>
		public double[] ProcessOxy(double[] oxy_ir_ac, bool lpf)
		{
			if (oxy_ir_ac == null) return null;
			double[] sig255 = (double[])oxy_ir_ac.Clone();
			sig255 = TrimNANs(sig255);
			
			if (sig255 == null) return null;
			
			if (sig255.Length > 50)
			{
				int takeforbpm = unchecked(10 * 256);
				takeforbpm = Math.Min(takeforbpm, sig255.Length);
				sig255 = Arrays.SubArray(sig255, sig255.Length - takeforbpm, takeforbpm - 1);
				
				var oxiwavecentered = Misc.CenterAtZero(Misc.PPG_Stitcher(sig255));
				
				if (lpf)
				{
					oxiwavecentered = FilterBuilder.ProcessZeroPhase(FilterBuilder.BPF_0_5to10(), Misc.NansToZeros(oxiwavecentered));
					
					return oxiwavecentered;
				}
				else
				{
					return oxiwavecentered;
				}
			}
			
			return null;
		}
		
		/// <summary>
		/// Replies come back as "_WEBCAM " lines and raise RemoteWebcamEntry.
		/// </summary>
		public void QueryRemoteWebcams()
		{
                        if (socketClient != null)
                                socketClient.Send("WEBCAMS\n", false);
		}
		
		/// <summary>
		/// Replies come back as "_WEBCAMRES " lines.
		/// </summary>
		public void QueryRemoteWebcamResolutions(string wcn)
		{
			if (socketClient != null)
				socketClient.Send("WEBCAM_RES " + wcn + "\n", false);
		}
		
		public void StartVideoCapture(string wcn)
		{
			if (socketClient != null)
				socketClient.Send("WEBCAM_INIT " + wcn + "\n", false);
		}
		
		public void StopVideoCapture()
		{
			if (socketClient != null)
				socketClient.Send("WEBCAM_STOP\n", false);
		}

		public List<Peak> GetREMReferencePeaks()
		{
			return this.om.rem.REM_referencePeaks;
		}
		
		/// <summary>
		/// Stops shared-memory polling, enables automatic reconnects from the one-second timer and
		/// starts the receive loop.
		/// </summary>
		void Dialer_connected(AsyncClient a)
		{
                        PauseLocalServerNotifications();
                        previouslyConnected = true;

                        socketClient.Receive();
                        if (DialerConnected != null)
				DialerConnected(null);
		}
        
        /// <summary>
        /// Starts one background thread per listener port; a two-part reply whose second part is
        /// "1" reports open, any other two-part reply reports closed, and other replies or web
        /// errors report nothing.
        /// </summary>
        public void Listener_TestPorts()
        {
            foreach (int port in listener_ports)
            {
					int capture_port = port;

					new Thread(new ThreadStart(
					delegate
					{
						Thread.CurrentThread.IsBackground = true;

						
						WebDownload client = new WebDownload(16000);
						try
						{
							string[] x = client.DownloadString(Recorder.base_server_url + "portcheck.php?port=" + capture_port).Split(' ');
							if (x.Length == 2)
							if (x[1] == "1")
							{
								if (PortTestResult != null)
									PortTestResult(capture_port, true);
							}
							else
							{
								if (PortTestResult != null)
									PortTestResult(capture_port, false);
							}
						}
						catch (WebException e)
						{

						}
					})).Start();
            }
        }

		/// <summary>
		/// With mapnat, each listed port is mapped on the gateway to mainport, but only if
		/// discovery found a device, and the requests are not awaited. The listener is then
		/// restarted on mainport on the thread pool.
		/// </summary>
		public void StartListener(int mainport, int[] ports, bool mapnat)
		{
			listener_ports = ports;
                        if (mapnat)
                        {
                                foreach (int port in listener_ports)
                                {
                                var mapping = new Mapping(Protocol.Tcp, mainport, port, "TelnerixRecord");
                                if (natDevice != null)
                                        natDevice.CreatePortMapAsync(mapping);
                                }
                        }

                        connectionMode = CONNECTIONMODE_LISTENER;

                        socketListener.Stop();
                        socketListener.SetPort(mainport);
                        Task.Run(new Action(socketListener.Start));
		}
		
		/// <summary>
		/// Clearing connectionMode first keeps the one-second timer from reconnecting while the
		/// client is being stopped.
		/// </summary>
		public void StopListener()
		{
			connectionMode = 0;
			socketClient.FlushReceive();
			socketClient.StopClient();
                        socketListener.Stop();
		}

        /// <summary>
        /// Gives the accepted socket to socketClient, so listener connections use the same message
        /// parsing and sending as dialed ones.
        /// </summary>
        private void SocketListener_Connected(System.Net.Sockets.TcpClient tcpclient)
        {
            socketClient.socketObj = tcpclient.Client;
            socketClient.FlushReceive();
            socketClient.Receive();
            if (ListenerConnected != null)
                ListenerConnected(null);
        }
		
		public void DialLocalIP()
		{
			DialIP("127.0.0.1", localServerPort);
		}
		
		/// <summary>
		/// Stops any current connection, points the client at the new address and starts it.
		/// </summary>
		public void DialIP(string ip, int port)
		{
			connectionMode = CONNECTIONMODE_DIALER;
			
			if (socketClient != null)
			{
				socketClient.StopClient();
				socketClient.ip = ip;
				socketClient.port = port.ToString();

				socketClient.StartClient();
			}
			else
			{
				socketClient.ip = ip;
				socketClient.port = port.ToString();

				socketClient.StartClient();
			}
		}
		
		/// <summary>
		/// Parses dash-separated hex, e.g. "0A-FF-10" gives {10, 255, 16}; one bad part makes the
		/// whole result empty, which the caller logs as a blank data packet.
		/// </summary>
		public static byte[] HexToBytes(string the_string)
		{
			char c = '-';

			string[] strArray = the_string.Split(c);
			byte[] buff = new byte[strArray.Length];

			for(int i = 0; i < strArray.Length; i++)
			{
				try
				{
					buff[i] = Convert.ToByte(strArray[i], 16);
				}
				catch (Exception e)
				{
					return new byte[] {};
				}
			}

			return buff;
		} 
		
		public string GetDateTime()
		{
			return DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
		}
		
		/// <summary>
		/// Set on the first successful dial so that later drops trigger ReconnectDialer.
		/// </summary>
		bool previouslyConnected = false;

		System.Threading.Timer TimerTenth;
		System.Threading.Timer TimerSecond;
                
                public string GetLocalIP()
                {
                        string iplocal = "?";

                        IEnumerable<string> possibleAddresses =
                            NetworkInterface.GetAllNetworkInterfaces()
                                .Where(nics => nics.OperationalStatus == 
                                        OperationalStatus.Up)
                                .SelectMany(nics => nics.GetIPProperties().GatewayAddresses, (nics, props) => new { nics, props })
                                .Where(a=>a.props.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                .Select(a => a.props.Address.ToString());

                        var relevantip = possibleAddresses.FirstOrDefault();

                        if (relevantip != null)
                        {
                                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                                {
                                        foreach (UnicastIPAddressInformation ip in nic.GetIPProperties().UnicastAddresses)
                                        {
                                                if (ip.Address.ToString().Contains(relevantip.Remove(relevantip.LastIndexOf("."))))
                                                {
                                                        if (iplocal == "?") iplocal = ip.Address.ToString();
                                                }
                                        }
                                }
                        }
                        return iplocal;
                }

		/// <summary>
		/// Returns the response body as text, or "" on a web error.
		/// </summary>
		public string GetGlobalIP()
		{
			WebDownload client = new WebDownload(16000);
			try
			{
				return client.DownloadString(Recorder.base_server_url + "myip.php");
			}
			catch (WebException e)
			{
				return "";
			}		
		}
		
		public void StartLocalServerNotifications()
		{
                        LocalServerNotificationsEnabled = true;
		}

                 public void PauseLocalServerNotifications()
                {
                        LocalServerNotificationsEnabled = false;
                }
                 
                /// <summary>
                /// Reports and resets the per-second counters, checks the signal (more than 10
                /// packets counts as good) unless the card hand-over is running, reconnects a
                /// dropped dialer, and steps the sunrise ramp.
                /// </summary>
                private void TimerSecond_tick(Object state)
                {
                        if (FPSReport != null)
				FPSReport(fps, fps_eeg_reconstructed, fps_eeg_interpolated);
			
                        if (entering_sd_recording_mode == false)
			{
                                if (fps > 10)
					{if (Alert != null) Alert(alert.Signal, false);}//OK
				else
				{
					if (Alert != null) Alert(alert.Signal, true); //alert
					nofps_grace ++;
                                        if (nofps_grace > 1)
                                        {
						this.rmc.IdleMode_StartRFAcquisition();
						nofps_grace = 0;
                                        }
				}
			}
			
                        // Reconnects only if a dial once succeeded, dial mode is still selected
                        // and no attempt is already under way.
                        if (previouslyConnected && this.connectionMode == CONNECTIONMODE_DIALER && !this.socketClient.IsConnected() && this.socketClient.isConnecting == false)
			{
				ReconnectDialer();
			}

			fps = 0;
			fps_eeg_reconstructed = 0;
			fps_eeg_interpolated = 0;

                        ProcessSunrise();
		}
                
                /// <summary>
                /// The next tick switches the LEDs off, and every tick after that repeats it until
                /// StartSunrise clears the flag.
                /// </summary>
                public void StopSunrise()
                {
 		        sunrise_shutdown = true;
		}
		
                /// <summary>
                /// Ramps LED intensity from 0 to 255 linearly between the start time and start +
                /// duration: with a 10-minute duration, 300 s in gives 300 * 255 / 600 = 127. Past
                /// the duration the ramp ends without changing the LEDs.
                /// </summary>
                void ProcessSunrise()
                {
			if (sunrise_shutdown == true)
			{
				sunrise_in_progress = false;
				rmc.LiveMode_SetLEDS(0,0,0,0,0,0, 0, 0, null);
				return;
			}
			
			if (sunrise_in_progress == true)
			{
				if (DateTime.Compare(DateTime.Now, sunriseStart) > 0)
				{
					var substraction_result = DateTime.Now.Subtract(sunriseStart);
					if (substraction_result.TotalMinutes > sunriseDuration)
					{
						sunrise_in_progress = false;
						return;
					}
					
					double secondsPast = substraction_result.TotalSeconds;
					int totalseconds = sunriseDuration * 60;
					byte from0to255 = (byte)((secondsPast * 255) / totalseconds);
					if (from0to255 != sunrise_lastval)
						rmc.LiveMode_SetLEDS(2,2,2,2,2,2, from0to255, 0, null);
				}
			}
                }
		
		private byte sunrise_lastval = 0;
		
		/// <summary>
		/// NAP mode needs the reference peaks file and returns false, with nothing enabled, if
		/// loading fails. The minute setting is doubled into 30-second epochs. Each call starts a
		/// fresh stimulation list and replaces ld_settings.
		/// </summary>
		public bool StartRealTimeMode(LDSettings lds)
		{
                        if (lds.mode == "NAP")
                        {
                                if (om.rem.LoadRemPeaks(lds.peaksFileName) == false)
                                        return false;

                                om.rem.SetNapMode(true, lds.onlyStimAfterMins * 2);
                        }
                        else om.rem.SetNapMode(false, lds.onlyStimAfterMins * 2);


			LD_stimEpochs = new List<int>();
			om.rem_detection_enabled = true;

                        ld_settings = lds;
			REM_Detection_In_Progress = true;

                        if (lds.detectSWS)
                        {
                                SWS_Detection_In_Progress = true;
                                om.sws_detection_enabled = true;
                                om.swsProfile = lds.swsProfile;
                        }
                        else
                        {
                                SWS_Detection_In_Progress = false;
                                om.sws_detection_enabled = false;
                        }

                        return true;
		}

                /// <summary>
                /// Stops REM-triggered stimulation and turns off both detections in om.
                /// </summary>
                public void StopRealTimeMode()
		{
			REM_Detection_In_Progress = false;
			om.rem_detection_enabled = false;
                        om.sws_detection_enabled = false;
		}
		
		/// <summary>
		/// The ramp begins at alarmtime; LEDs are set to level 0 right away so later ticks only
		/// raise the intensity.
		/// </summary>
		public void StartSunrise(DateTime alarmtime, int duration)
		{
			sunrise_shutdown = false;
			sunrise_lastval = 0;
			sunrise_in_progress = true;
			sunriseDuration = duration;
			sunriseStart = alarmtime;
			rmc.LiveMode_SetLEDS(2,2,2,2,2,2, 0, 0, null);
		}
		
		/// <summary>
		/// Starts the client on a background thread so the timer callback is not held up by the
		/// connection attempt.
		/// </summary>
		void ReconnectDialer()
		{
                        Trace.WriteLine("RECONNECTDIALER");
			if (this.socketClient.isConnecting) return;
			
			if (this.socketClient.IsConnected()) this.socketClient.StopClient();
			
			new Thread(new ThreadStart(
				delegate
				{
					Thread.CurrentThread.IsBackground = true;

                                        Trace.WriteLine("Background StartClient");
					this.socketClient.StartClient();
				})).Start();
		}
		
		/// <summary>
		/// Every 100 ms, while enabled, probes the local server and raises LocalServerConnected
		/// only on a change. Independently it raises Resp whenever both nasal ranges are below 20.
		/// </summary>
		void TimerTenth_tick(Object state)
		{
                        if (LocalServerNotificationsEnabled)
			{
				bool prevstatus = localServerStatus; GetServerStatus();

			        if (localServerStatus != prevstatus)
					if (LocalServerConnected != null) LocalServerConnected(localServerStatus, localServerPort);
			}

                        nasalmax = Math.Max(om.nasal_range_r, om.nasal_range_l);

			if (nasalmax < 20) { if (Alert != null) Alert(alert.Resp, true); }
			else { if (Alert != null) Alert(alert.Resp, false); }

		}
		
		/// <summary>
		/// Opening the named memory-mapped file succeeds only while the server publishes its state;
		/// the whole view is deserialized into ServerState through a custom binder to read its
		/// port. Any failure, including a missing map, counts as server down.
		/// </summary>
		void GetServerStatus()
		{
			try
			{
		        MemoryMappedFile memory_mapped_file = MemoryMappedFile.OpenExisting("TalraZo");
			using (MemoryMappedViewAccessor accessor = memory_mapped_file.CreateViewAccessor())
			{
				byte[] bytes = new byte[accessor.Capacity];
                                accessor.ReadArray<byte>(0, bytes, 0, bytes.Length);
				BinaryFormatter deserializer = new BinaryFormatter(); 
                        	deserializer.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
				deserializer.Binder = new BindChanger();
				MemoryStream ms = new MemoryStream(bytes);
				ServerState state = (ServerState)deserializer.Deserialize( ms );
				localServerPort = state.port;
			}
			memory_mapped_file.Dispose();
                                localServerStatus = true;
			}
                        catch (Exception e)
			{
                                localServerStatus = false;   
                        }
		}
	}
}
