using System;
using System.Text;

namespace BrabeZa
{
	/// <summary>The OpenEEG NeuroServer feed: an EDF-style header, then one "! counter channels values" line per packet.</summary>
	public class NeuroServer
	{
		int packetCounter;

		readonly EDFSignal[] signals =
		{
			new EDFSignal { label = "EEG R", transducer = "Ag/AgCl Electrode", physical_dimension = "uV", physical_minimum = "-3200", physical_maximum = "3200",
				digital_minimum = "0", digital_maximum = "65535", prefiltering = "HP:0.1Hz LP:75Hz", samples_in_data_record = "256", reserved = "" },
			new EDFSignal { label = "EEG L", transducer = "Ag/AgCl Electrode", physical_dimension = "uV", physical_minimum = "-3200", physical_maximum = "3200",
				digital_minimum = "0", digital_maximum = "65535", prefiltering = "HP:0.1Hz LP:75Hz", samples_in_data_record = "256", reserved = "" },
		};

		/// <summary>The two EEG channels (bytes 1-2 and 3-4, big-endian) of a 40 or 42 byte packet.</summary>
		public string GetNeuroServerOutput(byte[] pkt)
		{
			string line = "! " + packetCounter + " " + signals.Length + " " + (pkt[1] * 256 + pkt[2]) + " " + (pkt[3] * 256 + pkt[4]);
			packetCounter = (packetCounter + 1) % 64;
			return line;
		}

		public string GetHeaderString()
		{
			var sb = new StringBuilder();
			sb.Append(Field("0", 8)).Append(Field("", 80)).Append(Field("", 80));
			sb.Append(Field(DateTime.Now.ToString("dd.MM.yy"), 8)).Append(Field(DateTime.Now.ToString("HH.mm.ss"), 8));
			sb.Append(Field(((signals.Length + 1) * 256).ToString(), 8)).Append(Field("", 44));
			sb.Append(Field("-1", 8)).Append(Field("1", 8)).Append(Field(signals.Length.ToString(), 4));
			foreach (var s in signals) sb.Append(Field(s.label, 16));
			foreach (var s in signals) sb.Append(Field(s.transducer, 80));
			foreach (var s in signals) sb.Append(Field(s.physical_dimension, 8));
			foreach (var s in signals) sb.Append(Field(s.physical_minimum, 8));
			foreach (var s in signals) sb.Append(Field(s.physical_maximum, 8));
			foreach (var s in signals) sb.Append(Field(s.digital_minimum, 8));
			foreach (var s in signals) sb.Append(Field(s.digital_maximum, 8));
			foreach (var s in signals) sb.Append(Field(s.prefiltering, 80));
			foreach (var s in signals) sb.Append(Field(s.samples_in_data_record, 8));
			foreach (var s in signals) sb.Append(Field(s.reserved, 32));
			return sb.ToString();
		}

		static string Field(string value, int width) => value.PadRight(width).Substring(0, width);
	}
}
