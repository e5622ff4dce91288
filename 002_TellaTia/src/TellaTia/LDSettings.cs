using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using JaldeDex;

namespace TellaTia
{
    /// <summary>Lucid-dream stimulation settings, from the LD window to Recorder.StartRealTimeMode.</summary>
    public class LDSettings
    {
        public byte r, g, b, pwm1, pwm2, ontime, offtime, reps, vibrate, alternateEyes;
        public string soundFileName = "";
        public string peaksFileName = "";
        public string mode = "NIGHT";
        public int soundVolume;
        public int minInterval;
        public int onlyStimAfterMins;
        public bool detectSWS;
        public SWSProfile swsProfile;
    }

    /// <summary>The LED and vibration fields of UCStimulate, kept with the LD window's settings.</summary>
    [Serializable]
    public class StimulateUISettings
    {
        public byte r, g, b, pwm1, pwm2, ontime, offtime, reps, vibrate, alternateEyes;
    }

    public class MarkerRecord
    {
        public Color color;
        public double sec_x1;
        public double sec_x2;
        public string label;

        public MarkerRecord(double sec_x1, double sec_x2, Color color, string label)
        {
            this.sec_x1 = sec_x1;
            this.sec_x2 = sec_x2;
            this.color = color;
            this.label = label;
        }
    }

    /// <summary>
    /// A marker track as text: the first line is the title, the second the track colour (#AARRGGBB), then one line a
    /// marker: start second, end second, colour and label, separated by tabs.
    /// </summary>
    public class MarkerFile
    {
        public Color color;
        public string title;
        public List<MarkerRecord> markers = new List<MarkerRecord>();

        public MarkerFile(Color color, string title)
        {
            this.color = color;
            this.title = title;
        }

        public void WriteToFile(string filename)
        {
            using (StreamWriter sw = new StreamWriter(filename))
            {
                sw.WriteLine(title);
                sw.WriteLine(color.ToString());
                foreach (MarkerRecord m in markers)
                    sw.WriteLine(FormattableString.Invariant($"{m.sec_x1}\t{m.sec_x2}\t{m.color}\t{m.label}"));
            }
        }
    }
}
