using System;
using System.Linq;
using System.Windows.Forms;
using MonoLibUsb;
using MonoLibUsb.Profile;
using System.Runtime.InteropServices;
using System.Threading;
using TalraZo;


namespace BrabeZa
{
	public class USBHIDLink : USBGeneric
	{
		public int fpshere = 0;

		DonglePlugListener dpListener;
		public bool dongle_init_error = false;

		System.Threading.Thread MonoLinuxReadThread;
		public volatile bool MonoLinuxThreadAbortFlag = false;

		public const int EVENT_DEBUG = 546;

		public int SiliconVersion = -1;

		const byte LP_CMD_REG_RD = 0x01;
		const byte LP_CMD_REG_WR = 0x02;
		const byte LP_CMD_SET_CH = 0x03;
		const byte LP_CMD_GETDATA = 0x05;
		const byte LP_CMD_SENDPACKET = 0x39;
		const byte LP_CMD_CARRIERWAVE_AMP = 0x40;
		const byte LP_CMD_CARRIERWAVE_NOAMP = 0x41;
		const byte LP_CMD_SEND_LIVE = 0x42;
		const byte LP_CMD_SET_DELAY = 0x43;
		const byte LP_CMD_BOOTLOADER = 0x44;
		const byte LP_CMD_AMPLIFIED_ACK_ON = 0x45;
		const byte LP_CMD_AMPLIFIED_ACK_OFF = 0x46;
		const byte LP_CMD_SEND_LIVE_CANCEL = 0x47;

		public byte channel = 0x00;
		public byte default_tx_channel = 0x30;
		public byte default_tx_strength = 0x07;
		byte maxtxpower = 0x07;
		byte TX_CFG_ADR_DATAMODE = 0x08;

		public const byte USB_SYNC = 0x0;
		public const byte USB_ASYNCPACKETRECEIVED = 0x1;

		public int last_rx_data_len;

		public bool transmitting = false;
		public bool receiving = false;
		public bool suspend_receiving = false;
		System.Threading.Thread rxThread;
		bool rxThread_abort = false;
		public bool was_connected = false;
		public bool is_connected = false;

		//The pressence of a syncData makes the Read function wait
		//... until the data is received, and if it is received, returns this
		volatile byte[] syncData;

		public delegate void USBEventDelegate(int eventcode, object data);
		public event USBEventDelegate usbHandler;

		public USBHIDLink(string vid, string pid, bool use_mono_linux)
			: base(vid, pid)
		{
			reportSize = 33 + 8; //reportSize
			mono_linux = use_mono_linux;

			if (mono_linux)
			{
				Log.l("Attempting to connect to dongle");

				connectIfPresent();
				is_connected = deviceReady();
				if (!is_connected)
				{
					dongle_init_error = true;
					return;
				}
				else
				{
					dongle_init_error = false;
					MonoReadDataPtr =
						Marshal.AllocHGlobal(MonoReadData.Length);
				}
			}
			else
			{
				dpListener = new DonglePlugListener();
				dpListener.plugHandler += dpListener_plugHandler;
				dongle_init_error = false;
			}
		}

		public void destroy()
		{
			if (dpListener != null)
			{
				dpListener.plugHandler -= dpListener_plugHandler;
				dpListener.destroy();
				dpListener = null;
			}
		}

		~USBHIDLink()
		{
			destroy();
		}


		void dpListener_plugHandler()
		{
			connectIfPresent();
			is_connected = deviceReady();

			if (!was_connected && is_connected && usbHandler != null)
				usbHandler(USBGeneric.EVENT_GENERIC_PLUG, null);
			if (was_connected && !is_connected && usbHandler != null)
				usbHandler(USBGeneric.EVENT_GENERIC_UNPLUG, null);

			was_connected = is_connected;
		}

		ushort WordFromBin(string val)
		{
			return Convert.ToUInt16(val, 2);
		}

		public void InitRF()
		{
    		ushort regValue = 0;
    		int auto_sync_switch = 1;

			RF8935SetChannel(0x00);

			if (auto_sync_switch == 1)
				RF8935RegWrite(0x29, WordFromBin("1111100000000000"));
			else
				RF8935RegWrite(0x29, WordFromBin("1111000000000000"));

			RF8935RegWrite(0x28, WordFromBin("10000001000111"));	
			RF8935RegWrite(0x20, 0x1000);

			byte delayAfter = 0x0A;
			SendPacket_SetDelay(0x00, 0x00, delayAfter); //set delay time
			SetAckAmplification(true);

			BeginAsyncRead();
			RF8935RegRead(0x1E, out regValue);

			RF8935RegRead(0x1f, out regValue);
			byte regValue_low5bits = (byte)(regValue & 0xff);
			byte regValue_high5bits = (byte)(regValue >> 8);

			if (regValue_high5bits == 0x10 && regValue_low5bits == 0x02)
			{ //0x1002 chip
				SiliconVersion = 1;
                RF8935RegWrite(0, WordFromBin("0110111111100001")); //Data rate at 1 MHz, 100 kHz freq spacing, chan 0 @ 2402 MHz
                RF8935RegWrite(1, WordFromBin("0101011010000001"));
                RF8935RegWrite(2, WordFromBin("0110011000010111")); //Rolled off 2 FSK baseband filter, auto-calibration until synchronized
                RF8935RegWrite(4, WordFromBin("1001110011001001")); //Preamble 8 bits, sync word 32 bits, CRC 16 bits, NRZ, PN9
                RF8935RegWrite(5, WordFromBin("0110011000110111"));
                RF8935RegWrite(9, WordFromBin("0001100000100000")); //409.6 kpbs (auto speed mode 1), 1 MHz bandwidth
                RF8935RegWrite(10, WordFromBin("0111111111111101")); //3 windows for freq offset, 8 needed to search, auto PN9, clock out at 32 MHz
                RF8935RegWrite(11, WordFromBin("0000000000001000")); //Clock recovery loop close, CDR output, clock recovery constant
                RF8935RegWrite(12, WordFromBin("0000000000000000")); //Half reception range, PN9 interval on RSSI, no squelch on RSSI
                RF8935RegWrite(13, WordFromBin("0100100010111111"));
                RF8935RegWrite(22, WordFromBin("0000000011111111")); //Max timeout, RSSI 50 bits, 4 groups for good packet init, RAW mode
                RF8935RegWrite(24, WordFromBin("0000000001100111")); //Sync words
                RF8935RegWrite(25, WordFromBin("0001011001011001"));
                RF8935RegWrite(26, WordFromBin("0001100111100000"));
                RF8935RegWrite(27, WordFromBin("0001001000000000"));
                RF8935RegWrite(28, WordFromBin("0001100000000000"));
                RF8935RegWrite(33, WordFromBin("0011001010111111"));
                RF8935RegWrite(34, WordFromBin("0001000000000000")); //Extended packet length enabled
                RF8935RegWrite(35, WordFromBin("0000010100000001")); //Data whitening off, reset CRC on, tx/rx restart, pause receiving
                RF8935RegWrite(36, WordFromBin("0011010001010110"));
                RF8935RegWrite(37, WordFromBin("0101011001111000"));
                RF8935RegWrite(38, WordFromBin("0111100010101011"));
                RF8935RegWrite(39, WordFromBin("1001101011001101"));
                RF8935RegWrite(40, WordFromBin("0010000001000111"));
                RF8935RegWrite(41, WordFromBin("1111000000000000")); //Enable all power settings
                RF8935RegWrite(42, WordFromBin("1111110111111111"));
                RF8935RegWrite(43, WordFromBin("0000000000001111")); //Current level settings
                return;
			}
			if (regValue_high5bits == 0x20 && regValue_low5bits == 0x02)
			{ //0x2002 chip
				SiliconVersion = 2;
                RF8935RegWrite(0, WordFromBin("0110111111100001")); //Data rate at 1 MHz, 100 kHz freq spacing, chan 0 @ 2402 MHz
                RF8935RegWrite(2, WordFromBin("0101010100010111"));
                RF8935RegWrite(4, WordFromBin("1001110011010100"));
                RF8935RegWrite(5, WordFromBin("0110010100011111"));
                RF8935RegWrite(9, WordFromBin("0111100000100000")); //409.6 kpbs (auto speed mode 1), 1 MHz bandwidth
                RF8935RegWrite(10, WordFromBin("0111111111111101")); //3 windows for freq offset, 8 needed to search, auto PN9, clock out at 32 MHz
                RF8935RegWrite(11, WordFromBin("0000000000001000")); //Clock recovery loop close, CDR output, clock recovery constant
                RF8935RegWrite(12, WordFromBin("0000000000000000")); //Half reception range, PN9 interval on RSSI, no squelch on RSSI
                RF8935RegWrite(13, WordFromBin("0100100010111111"));
                RF8935RegWrite(22, WordFromBin("0000000011111111")); //Max timeout, RSSI 50 bits, 4 groups for good packet init, RAW mode
                RF8935RegWrite(24, WordFromBin("0000000001100111")); //Sync words
                RF8935RegWrite(25, WordFromBin("0001011001011001"));
                RF8935RegWrite(26, WordFromBin("0001101000110000"));
                RF8935RegWrite(27, WordFromBin("0001001000000000"));
                RF8935RegWrite(28, WordFromBin("0001100000000000"));
                RF8935RegWrite(33, WordFromBin("0011001010111111"));
                RF8935RegWrite(34, WordFromBin("0001000000000000")); //Extended packet length enabled
                RF8935RegWrite(35, WordFromBin("0000010100000001")); //Data whitening, reset CRC on, tx/rx restart, pause receiving
                RF8935RegWrite(36, WordFromBin("0011010001010110"));
                RF8935RegWrite(37, WordFromBin("0101011001111000"));
                RF8935RegWrite(38, WordFromBin("0111100010101011"));
                RF8935RegWrite(39, WordFromBin("1001101011001101"));
                RF8935RegWrite(40, WordFromBin("0010000001000111"));
                RF8935RegWrite(41, WordFromBin("1111000000000000")); //Enable all power settings
                RF8935RegWrite(42, WordFromBin("1111110111111111"));
                RF8935RegWrite(43, WordFromBin("0000000000001111")); //Current level settings
                RF8935RegWrite(9, WordFromBin("0111100000100000")); //409.6 kpbs(auto speed mode 1), 1 MHz bandwidth
                return;
			}
			RF8935RegWrite(9, WordFromBin("0111100000100000")); //409.6 kpbs(auto speed mode 1), 1 MHz bandwidth
		}

		public void SkipNextChannel()
		{
			byte nextChannel = channel;
			nextChannel = (byte)(nextChannel+1);
			nextChannel = (byte)(nextChannel % 79);

			RF8935SetChannel(nextChannel);
		}


        void MonoLinuxReadRoutine()
        {
          while (!MonoLinuxThreadAbortFlag)
          {
			byte[] readData = new byte[(int)reportSize];

			//Do this first so that the ACK doesn't timeout. LibUsb seems to have problems with that.
			//DO NOT RETRY THIS IF IT FAILS, otherwise you'll miss your channel switching timing (shouldn't retry) and slow down the system

			IntPtr bufferPtr = Marshal.AllocHGlobal(readData.Length);
			int actuallength;
			int tryresult = 0;
			lock (readData)
			{
				int timeout = 500;
				tryresult = MonoUsbApi.InterruptTransfer(monoHandle,
                    (byte)(0x81), bufferPtr, (int)reportSize, out actuallength, timeout);
			}
            if (tryresult == 0)
            {
              if (actuallength == reportSize)
              {
				//BUFFER DOES NOT NECESSARILY CONTAIN STRING DATA!!! NEVER ASSUME string terminator
				byte[] rdata = new byte[readData.Length];
				lock (readData)
				{
				  	Marshal.Copy(bufferPtr, rdata, 0, readData.Length);
				}
				ParseDonglePacket(rdata);
              }
              else
              {
                Log.e("Actuallength only " + actuallength.ToString(), ConsoleColor.Red);
              }
            }
			else
			{
				if (tryresult != -7)
					Log.e("MonoUsbApi.InterruptTransfer ERROR", ConsoleColor.Red);
			}

			Marshal.FreeHGlobal(bufferPtr);

			Thread.Sleep(3);
          }
        }

        public void BeginAsyncRead()
        {
          if (mono_linux)
          {
            MonoLinuxThreadAbortFlag = false;
            MonoLinuxReadThread = new System.Threading.Thread(MonoLinuxReadRoutine);
            MonoLinuxReadThread.Start();
          }
          else
          {
             base.BeginAsyncRead(GetInputReportData);
          }
        }

        //Called when the read thread finishes, so the thread can be terminated
        public new void StopAsyncRead()
		{
			base.StopAsyncRead();
			if (mono_linux)
			{
                MonoLinuxThreadAbortFlag = true;
				//See if we can sneak in an abort directly from the older thread
				MonoLinuxReadThread?.Abort();
			}
		}

		void ParseDonglePacket(byte[] readData)
		{
			int offset = 1;	//Because using MonoUsbApi we don't have a report Id anymore.
			if (mono_linux)
				offset = 0;

			byte first_byte = readData[offset];
			if (first_byte == USB_ASYNCPACKETRECEIVED)
			{
				//Copy out the data packet
				byte[] readData2 = new byte[reportSize];
				System.Buffer.BlockCopy (readData, offset+1, readData2, 0, reportSize-1);
				
				//64b "hardware ticks"
				ulong hardwaretime = ((ulong)readData[40+offset])
					+ ((ulong)readData[39+offset] * 256)
					+ ((ulong)readData[38+offset] * 256 * 256)
					+ ((ulong)readData[37+offset] * 256 * 256 * 256)
					+ ((ulong)(int)readData[36+offset] * 256 * 256 * 256 * 256)
					+ ((ulong)(int)readData[35+offset] * 256 * 256 * 256 * 256 * 256)
					+ ((ulong)(int)readData[34+offset] * 256 * 256 * 256 * 256 * 256 * 256)
					+ ((ulong)readData[33+offset] * 256 * 256 * 256 * 256 * 256 * 256 * 256);

				//The flash writer writes 0xff to the page for unprogrammed flash,
				//... so the minimum version where the potentially-all-ones version isn't an issue is 0xfe.
				//This also addresses overflow.
				byte dversion = readData[31+offset];
				byte rssi = readData[30+offset];

				TimedAsyncObject tao = new TimedAsyncObject();
				tao.hardwareTime = hardwaretime;
				tao.dongle_version = dversion; //Normally 0xff. Can be 0-254
				tao.readData = readData2;
				tao.rssi = rssi;
				tao.rawdata = (byte[])readData.Clone();

				//linux overflow
				if (mono_linux && tao.hardwareTime > 8100000000ul)
				{
					Log.e("Warning: hardwaretime. Packet discarded", ConsoleColor.Red);
					Log.e(tao.hardwareTime.ToString(), ConsoleColor.Red);
					return;
				}

				fpshere++;

				if (usbHandler != null)//why is this null sometimes?!
				{
					usbHandler(USBGeneric.EVENT_GENERIC_USBDATA_ASYNCPACKETRECEIVED,
                               tao);
				}
			}
			else if (first_byte == USB_SYNC)
			{
				//Copy out the data packet
				byte[] readData2 = new byte[reportSize];
				System.Buffer.BlockCopy (readData, offset+1, readData2, 0, reportSize-1);

				syncData = readData2;
			}
		}

		protected override void GetInputReportData(IAsyncResult ar)
		{
			if (!asyncEventsEnabled)
				return;

			if (FS_read == null)
			{
				Log.e("FS_read == null in GetInputReportData -> EndRead", ConsoleColor.Red);
				return;
			}
			try
			{
				FS_read.EndRead(ar);
			}
			catch (System.IO.IOException)
			{
				Log.e("IOException in GetInputReportData -> EndRead", ConsoleColor.Red);
				return;
			}
			catch (System.InvalidOperationException)
			{
				Log.e("InvalidOperationException in GetInputReportData -> EndRead", ConsoleColor.Red);
				return;
			}
			catch (System.ArgumentException)
			{
				Log.e("ArgumentException in GetInputReportData -> EndRead", ConsoleColor.Red);
				return;
			}

			if (ar.IsCompleted && AttachedState && !AttachedButBroken)
			{
				ParseDonglePacket(readData);
			}

			// Call ReadFile asynchronously...
			if (FS_read != null && FS_read.CanRead)
			{
				pauseRead = false;
				if (pauseRead)
				{
					System.Threading.Thread.Sleep(120);
					pauseRead = false;
				}

				try
				{
					usbReadAsyncResult = FS_read.BeginRead(readData, 0, readData.Length, GetInputReportData, readData);
				}
				catch (ObjectDisposedException) { Log.e("Object disposed Exception in BeginRead", ConsoleColor.Red); }
			}
		}

		/**send packet*/
		public bool SendPacket(byte id,byte len,byte[] inbuf)
		{
			byte[] outBuffer = new byte[reportSize+1];

			for(uint i=0;i<reportSize+1;i++)
				outBuffer[i]=0xff;
			outBuffer[0]=0x00;
			outBuffer[1]=LP_CMD_SENDPACKET;

			outBuffer[2] = id;
			outBuffer[3] = len;

			for (int i = 0; i < len; i++)
				outBuffer[4 + i] = inbuf[i];

			return WriteDataBuffer(outBuffer);
		}

		public bool SendCarrierWave(byte len, byte[] inbuf,bool amplify)
		{
			byte[] outBuffer = new byte[reportSize + 1];

			for (uint i = 0; i < reportSize + 1; i++)
				outBuffer[i] = 0xff;
			outBuffer[0] = 0x00;
			if (amplify)
			{
			    outBuffer[1] = LP_CMD_CARRIERWAVE_AMP;
			}
			else
			{
			    outBuffer[1] = LP_CMD_CARRIERWAVE_NOAMP;
			}
			outBuffer[2] = len;

			for (int i = 0; i < len; i++)
			    outBuffer[3 + i] = inbuf[i];

			return WriteDataBuffer(outBuffer);
		}

		public bool SendPacket_SetDelay(byte delay1, byte delay2, byte delayafter)
		{
			byte[] outBuffer = new byte[reportSize+1];

			for(uint i=0;i<reportSize+1;i++)
				outBuffer[i]=0xff;
			outBuffer[0]=0x00;
			outBuffer[1]=LP_CMD_SET_DELAY;

			outBuffer[2] = delay1;
			outBuffer[3] = delay2;
			outBuffer[4] = delayafter;

			return WriteDataBuffer(outBuffer);
		}

		public bool BootloaderMode()
		{
			byte[] outBuffer = new byte[reportSize+1];

			for(uint i=0;i<reportSize+1;i++)
				outBuffer[i]=0xff;
			outBuffer[0]=0x00;
			outBuffer[1]=LP_CMD_BOOTLOADER;

			return WriteDataBuffer(outBuffer);
		}

		public bool SetAckAmplification(bool b)
		{
			byte[] outBuffer = new byte[reportSize+1];

			for(uint i=0;i<reportSize+1;i++)
				outBuffer[i]=0xff;
			outBuffer[0]=0x00;
			if (b)
			{
				outBuffer[1]=LP_CMD_AMPLIFIED_ACK_ON;
			}
			else
			{
				outBuffer[1]=LP_CMD_AMPLIFIED_ACK_OFF;
			}
			return WriteDataBuffer(outBuffer);
		}

		public bool LiveMode_SendPacket(byte id,byte len,byte[] inbuf)
		{
			byte[] outBuffer = new byte[reportSize+1];

			for(uint i=0;i<reportSize+1;i++)
				outBuffer[i]=0xff;
			outBuffer[0]=0x00;
			outBuffer[1]=LP_CMD_SEND_LIVE;

			outBuffer[2] = id;
			outBuffer[3] = len;

			for (int i = 0; i < len; i++)
				outBuffer[4 + i] = inbuf[i];

			return WriteDataBuffer(outBuffer);
		}

		public bool Cancel_LiveMode_SendPacket()
		{
			byte[] outBuffer = new byte[reportSize+1];

			for(uint i=0;i<reportSize+1;i++)
				outBuffer[i]=0xff;
			outBuffer[0]=0x00;
			outBuffer[1]=LP_CMD_SEND_LIVE_CANCEL;

			return WriteDataBuffer(outBuffer);
		}

		public bool RF8935RegWrite(byte addr, ushort val)
		{
			byte[] outBuffer = new byte[reportSize+1];

			for(uint i=0;i<reportSize+1;i++)
				outBuffer[i]=0xff;
			outBuffer[0]=0x00;
			outBuffer[1]=LP_CMD_REG_WR;
			outBuffer[2]=addr;
			outBuffer[3]=(byte)(val >> 8);
			outBuffer[4]=(byte)(val & 0xff);

			return WriteDataBuffer(outBuffer);
		}

		public bool RF8935SetChannel(byte val)
		{
			if (val > 78)
				val = 78;

			byte[] outBuffer = new byte[reportSize+1];

			for(uint i=0;i<reportSize+1;i++)
				outBuffer[i]=0xff;
			outBuffer[0]=0x00;
			outBuffer[1]=LP_CMD_SET_CH;
			outBuffer[2]=val;

			channel = val;
			return WriteDataBuffer(outBuffer);
		}

		//Returns nonzero if an error occured with the USB communication
		public uint RF8935RegBlockingRead(byte addr, out ushort regValue)
		{
			byte[] readData = null;
			byte[] outBuffer = new byte[reportSize+1];

			for(uint i=0;i<reportSize+1;i++)
				outBuffer[i]=0xff;
			outBuffer[0]=0x00;
			outBuffer[1]=LP_CMD_REG_RD;
			outBuffer[2]=addr;
			regValue = 0;
			if(!WriteDataBuffer(outBuffer))
				return (uint)Marshal.GetLastWin32Error();

			readData = ReadData();
			if (readData != null)
			{
				regValue = readData[3];
				regValue = (ushort)((readData[2] << 8) + readData[3]);
				return 0;
			}
			return 0xff;
		}

		public uint RF8935RegRead(byte addr, out ushort regValue)
		{
			int timeout = 300;
			byte[] outBuffer = new byte[reportSize + 1];

			for (uint i = 0; i < reportSize + 1; i++)
				outBuffer[i] = 0xff;
			outBuffer[0] = 0x00;
			outBuffer[1] = LP_CMD_REG_RD;
			outBuffer[2] = addr;
			regValue = 0;
			if (!WriteDataBuffer(outBuffer))
				return (uint)Marshal.GetLastWin32Error();
			while (syncData == null)
			{
				timeout--;
				Thread.Sleep(1);
				if (timeout == 0)
					return 0x100;
			}

			regValue = (ushort)((syncData[0] << 8) + syncData[1]);
			syncData = null;

			return 0;
		}

		public void Disconnect()
		{
			rxThread_abort = true;
			if (rxThread != null)
			{
				rxThread.Abort();
				rxThread.Join();
			}
		}
	}
} // namespace
