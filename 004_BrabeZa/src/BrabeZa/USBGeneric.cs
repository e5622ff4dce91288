using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using MonoLibUsb;

namespace BrabeZa
{
	/// <summary>A HID device found by vendor and product id: through MonoLibUsb on Linux, as a FileStream on Windows.</summary>
	public class USBGeneric
	{
		public enum USBEvent { DEVICE_ADDED = 1, DEVICE_REMOVED = 2, TIMED_ASYNC_PACKET_RECEIVED = 3 }

		public const int EVENT_GENERIC_PLUG = (int)USBEvent.DEVICE_ADDED;
		public const int EVENT_GENERIC_UNPLUG = (int)USBEvent.DEVICE_REMOVED;
		public const int EVENT_GENERIC_USBDATA_ASYNCPACKETRECEIVED = (int)USBEvent.TIMED_ASYNC_PACKET_RECEIVED;

		readonly string vid, pid;
		public int reportSize;
		public bool mono_linux;

		protected MonoUsbDeviceHandle monoHandle;
		protected IntPtr MonoReadDataPtr;
		protected byte[] MonoReadData = new byte[64];

		protected FileStream FS_read;
		protected byte[] readData = new byte[64];
		protected IAsyncResult usbReadAsyncResult;
		protected bool asyncEventsEnabled;
		protected bool pauseRead;
		public bool AttachedState;
		public bool AttachedButBroken;

		public USBGeneric(string vid, string pid)
		{
			this.vid = vid;
			this.pid = pid;
		}

		public void connectIfPresent()
		{
			if (mono_linux)
			{
				if (monoHandle != null && !monoHandle.IsInvalid)
					return;
				monoHandle = MonoUsbApi.OpenDeviceWithVidPid(new MonoUsbSessionHandle(), Convert.ToInt16(vid, 16), Convert.ToInt16(pid, 16));
				AttachedState = !monoHandle.IsInvalid && MonoUsbApi.ClaimInterface(monoHandle, 0) == 0;
				return;
			}
			string path = FindHidPath();
			AttachedState = path != null;
			AttachedButBroken = false;
			if (!AttachedState || FS_read != null)
				return;
			try
			{
				var handle = CreateFile(path, 0xC0000000, 3, IntPtr.Zero, 3, 0x40000000, IntPtr.Zero);
				FS_read = new FileStream(handle, FileAccess.ReadWrite, reportSize + 1, true);
				readData = new byte[reportSize + 1];
			}
			catch (Exception)
			{
				AttachedButBroken = true;
			}
		}

		public bool deviceReady()
		{
			return AttachedState && !AttachedButBroken;
		}

		/// <summary>Writes one output report; buf[0] is the report id, left out on Mono.</summary>
		public bool WriteDataBuffer(byte[] buf)
		{
			if (mono_linux)
			{
				if (monoHandle == null)
					return false;
				IntPtr ptr = Marshal.AllocHGlobal(buf.Length - 1);
				Marshal.Copy(buf, 1, ptr, buf.Length - 1);
				int result = MonoUsbApi.InterruptTransfer(monoHandle, 0x01, ptr, buf.Length - 1, out int written, 500);
				Marshal.FreeHGlobal(ptr);
				return result == 0;
			}
			if (FS_read == null)
				return false;
			try
			{
				FS_read.Write(buf, 0, buf.Length);
				return true;
			}
			catch (IOException)
			{
				AttachedButBroken = true;
				return false;
			}
		}

		public void BeginAsyncRead(AsyncCallback callback)
		{
			asyncEventsEnabled = true;
			if (FS_read != null && FS_read.CanRead)
				usbReadAsyncResult = FS_read.BeginRead(readData, 0, readData.Length, callback, readData);
		}

		public void StopAsyncRead()
		{
			asyncEventsEnabled = false;
		}

		protected virtual void GetInputReportData(IAsyncResult ar) { }

		/// <summary>Blocking read of one input report.</summary>
		public byte[] ReadData()
		{
			if (FS_read == null)
				return null;
			var buf = new byte[reportSize + 1];
			return FS_read.Read(buf, 0, buf.Length) == buf.Length ? buf : null;
		}

		// the first HID interface whose path names this vid and pid
		string FindHidPath()
		{
			HidD_GetHidGuid(out Guid hidGuid);
			IntPtr set = SetupDiGetClassDevs(ref hidGuid, IntPtr.Zero, IntPtr.Zero, 0x12);
			string match = ("vid_" + vid + "&pid_" + pid).ToLowerInvariant();
			var iface = new SP_DEVICE_INTERFACE_DATA { cbSize = Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA)) };
			try
			{
				for (int i = 0; SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref hidGuid, i, ref iface); i++)
				{
					SetupDiGetDeviceInterfaceDetail(set, ref iface, IntPtr.Zero, 0, out int size, IntPtr.Zero);
					IntPtr detail = Marshal.AllocHGlobal(size);
					Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
					string path = SetupDiGetDeviceInterfaceDetail(set, ref iface, detail, size, out size, IntPtr.Zero)
						? Marshal.PtrToStringAuto(detail + 4) : null;
					Marshal.FreeHGlobal(detail);
					if (path != null && path.ToLowerInvariant().Contains(match))
						return path;
				}
			}
			finally
			{
				SetupDiDestroyDeviceInfoList(set);
			}
			return null;
		}

		[StructLayout(LayoutKind.Sequential)]
		struct SP_DEVICE_INTERFACE_DATA
		{
			public int cbSize;
			public Guid InterfaceClassGuid;
			public int Flags;
			public IntPtr Reserved;
		}

		[DllImport("hid.dll")]
		static extern void HidD_GetHidGuid(out Guid hidGuid);
		[DllImport("setupapi.dll", CharSet = CharSet.Auto)]
		static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr hwndParent, int flags);
		[DllImport("setupapi.dll")]
		static extern bool SetupDiEnumDeviceInterfaces(IntPtr set, IntPtr devInfo, ref Guid classGuid, int index, ref SP_DEVICE_INTERFACE_DATA data);
		[DllImport("setupapi.dll", CharSet = CharSet.Auto)]
		static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr set, ref SP_DEVICE_INTERFACE_DATA data, IntPtr detail, int detailSize, out int requiredSize, IntPtr devInfo);
		[DllImport("setupapi.dll")]
		static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
	}

	/// <summary>Raises plugHandler every second, so that USBHIDLink notices a dongle plugged in or pulled out (Windows).</summary>
	public class DonglePlugListener
	{
		public delegate void PlugDelegate();
		public event PlugDelegate plugHandler;
		Timer timer;

		public DonglePlugListener()
		{
			timer = new Timer(_ => plugHandler?.Invoke(), null, 0, 1000);
		}

		public void destroy()
		{
			timer?.Dispose();
			timer = null;
		}
	}
}
