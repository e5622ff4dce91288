using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace BrabeZa
{
	/// <summary>Uploader mode: the packets it is given are sent once a second, with the user's credentials, to the vendor's server.</summary>
	public class Uploader
	{
		const string upload_url = "http://devicevendor.example/ulink.php?mode=upload";
		readonly string username, password;
		readonly List<byte[]> packets = new List<byte[]>();
		Timer timer;

		public Uploader(string username, string password)
		{
			this.username = username;
			this.password = password;
			timer = new Timer(_ => Send(), null, 1000, 1000);
		}

		public void Packet(byte[] pkt)
		{
			lock (packets)
				packets.Add((byte[])pkt.Clone());
		}

		void Send()
		{
			string body;
			lock (packets)
			{
				if (packets.Count == 0)
					return;
				body = string.Join("\n", packets.ConvertAll(p => BitConverter.ToString(p)));
				packets.Clear();
			}
			try
			{
				using (var wc = new WebClient())
					wc.UploadString(upload_url + "&username=" + Uri.EscapeDataString(username) + "&password=" + Uri.EscapeDataString(password), body);
			}
			catch (WebException e)
			{
				global::TalraZo.Log.e("Upload failed: " + e.Message, ConsoleColor.Red);
			}
		}

		public void Close()
		{
			timer?.Dispose();
			timer = null;
			Send();
		}
	}
}
