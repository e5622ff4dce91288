using SelreRex;
using System;
using System.Net.Sockets;
using System.Windows.Forms;
using System.IO.Pipes;
using System.Runtime.Serialization.Formatters.Binary;

namespace SelreRex
{
    /* Frequency Hopping Spread Spectrum (FHSS) works by running this TalraZo
     * on each wireless receiver on a COM port of the server local computer to
     * which all the dongles are attached by USB Type-A extension cables.  The
     * read the radio link, of each COM port, using a thread of this class.  A
     * class instance checks whether it's seen the right sort of data recently.
     * This allows all but the active dongle/COM-port genuinely receiving the
     * data to switch itself into a low-power mode to only check perdiodically
     * for incoming data.  This also implicitly handles different devices
     * hopping onto different channels without any need for an external
     * synchronisation or allocation method - each dongle instance knows where
     * it is receiving data and which are dead radio links. */
    class FHSS
    {
        public bool enabled;

        public DateTime lastsample_datetime;

        public DateTime findtransmitterstart_datetime;
        public bool finding_transmitter;
        public const int max_silence_ms = 100;

        public FHSS()
        {
        }

        /* start looking for the transmitter */
        /* */
        /* call this for dead radio links to look for new transmitters */
        public void FindTransmitterStart()
        {
            /* listen for a new transmitter to find live data */
           finding_transmitter = true;
           findtransmitterstart_datetime = DateTime.Now;
        }

        /* run this whenever there is something it might be helpful to find live data for */
        /* */
        /* returns "true" to refuse/ignore data input when looking for a transmitter, or else accept the data unquestioningly. */
        public bool Poll()
        {
            DateTime now_datetime = DateTime.Now;
            long msec_last_sample;
            msec_last_sample = (now_datetime.Ticks - lastsample_datetime.Ticks);
            msec_last_sample /= TimeSpan.TicksPerMillisecond;
           
           if (enabled)
           {
               if (finding_transmitter)
               {
                   /* accept whatever packet comes next to go live */
                   /* if the transmitter started after us */
                   if (lastsample_datetime.Ticks > findtransmitterstart_datetime.Ticks)
                   {
                       finding_transmitter = false;
                   }
                   else
                   {
                       /* don't send data */
                       return true;
                   }
               }
               else
               {
                   /* when not finding transmitters, maybe this is
                   * data for a dead radio link? Start the transmitter
                   * discovery cycle to find out - because there may
                   * be more than one transmitter broadcasting in the
                   * same area to different receivers, it&s not enough
                   * to detect a trickle of packets, we need to check
                   * for a noticeable cut-off in packets. Unless we
                   * receive nothing for a while, this receiver
                   * should carry on receiving */
                   if ( msec_last_sample > max_silence_ms  )
                   {
                       FindTransmitterStart();
                   }
               }
           }
            return false;
        }
    }
}
