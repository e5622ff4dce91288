/*
 * Plain data holders with no behaviour of their own. RetriableMessage carries an id and payload
 * together with a retry count, a burst count, a retry interval and the time it was last sent.
 * TemperXValues pairs a temperature with a humidity. EDFSignal keeps every signal header field as
 * a string, so nothing here parses or checks numbers. TalraZoOptions gathers the settings, and its
 * constructor fills in a default for each one.
 */
using System;
using System.Configuration.Install;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Xml.Serialization;
using System.Collections.Concurrent;

using Makaretu.Dns;

using LibUsbDotNet;
using LibUsbDotNet.Main;

using Open.Nat;

using AForge.Video;
using AForge.Video.DirectShow;
 
using TalraZo;
using System.Reflection.Emit;

namespace BrabeZa
{
    public class RetriableMessage
    {
        public byte id;
        public int retries;
        public byte[] payload;
        public int burst;
        /// <summary>
        /// Retry interval in milliseconds, 1000 unless a caller sets it.
        /// </summary>
        public int retry_ms = 1000;
        /// <summary>
        /// Nullable, so it stays null until something records a send time.
        /// </summary>
        public DateTime? lastsend;
    }

    public class TemperXValues
    {
        public double temp;
        public double hum;
    }

    public class EDFSignal
    {
        public string label;
        public string transducer;
        public string physical_dimension;
        public string physical_minimum;
        public string physical_maximum;
        public string digital_minimum;
        public string digital_maximum;
        public string prefiltering;
        public string samples_in_data_record;
        public string reserved;
    }

    public class TalraZoOptions
    {
        public int TCP_SOCKET_PORT { get; set; } //TCP port where data will be available. default is 8000
        public int CLIENT_WRITE_LATENCY { get; set; }
        public string UPLOADER_USERNAME { get; set; }
        public string UPLOADER_PASSWORD{ get; set; }
        public int NO_LOG { get; set; } //set to 1 to disable logging
        public int LOG_PACKET_INTERPOLATION_GREATER_THAN{ get; set; }
        public string DONGLE_VID { get; set; }
        public string DONGLE_PID { get; set; }
        public string LOCAL_IP_PROBE_ADDRESS { get; set; } //the local IP is the one a UDP socket to this address is bound to

        /// <summary>
        /// A caller that creates an instance and sets only some properties keeps these defaults for
        /// the rest, for example port 8000 and logging on (NO_LOG 0).
        /// </summary>
        public TalraZoOptions()
        {
            this.TCP_SOCKET_PORT = 8000;
            this.CLIENT_WRITE_LATENCY = 0;
            this.UPLOADER_USERNAME = "";
            this.UPLOADER_PASSWORD = "";
            this.NO_LOG = 0;
            this.LOG_PACKET_INTERPOLATION_GREATER_THAN = 100000;
            this.DONGLE_VID = "04D8";
            this.DONGLE_PID = "003F";
            this.LOCAL_IP_PROBE_ADDRESS = "8.8.8.8";
        }
    }
}
