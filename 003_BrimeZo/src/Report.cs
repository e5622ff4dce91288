/*
 * Builds sleep reports for a SimpleViewer recording and converts WPF and System.Drawing images to
 * PNG bytes. Both report methods compute a head-angle envelope from the dX, dY and dZ channels.
 * They pass it, with the hypnogram and the lights-off and lights-on epochs, to
 * SelreRex.SleepMetrics, then put the metrics into [[NAME]] placeholders of a template.
 * OutputXMLReport fills an XML template embedded as a manifest resource and opens the result in
 * Notepad. OutputHTMLReport builds Google Charts JavaScript, a metrics table and base64 PNG
 * spectrograms into the report_template resource, then writes sleepreport.html into sv.path and
 * opens it.
 */
using System;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Reflection;
using System.Drawing.Imaging;
using System.Windows;
using System.Diagnostics;
using JaldeDex;
using HR;


namespace BrimeZo
{
    class Report
    {
        /// <summary>
        /// Encodes a System.Drawing image as PNG and returns the encoded bytes.
        /// </summary>
        public static byte[] CopyImageToByteArray(System.Drawing.Image theImage)
        {
            using (var memoryStream = new MemoryStream())
            {
                theImage.Save(memoryStream, ImageFormat.Png);
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// WPF counterpart: wraps the BitmapImage in a single frame and PNG-encodes it; ToArray
        /// still returns the bytes after Close, because MemoryStream keeps its buffer.
        /// </summary>
        public static byte[] CopyImageToByteArray(BitmapImage bi)
        {
            using (var memoryStream = new MemoryStream())
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bi));
                encoder.Save(memoryStream);
                memoryStream.Close();
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Round-trips a WriteableBitmap through PNG into a BitmapImage, so the result can be
        /// re-encoded by CopyImageToByteArray.
        /// </summary>
        public static BitmapImage ConvertWriteableBitmapToBitmapImage(System.Windows.Media.Imaging.WriteableBitmap wbm)
        {
            BitmapImage bmImage = new BitmapImage();
            using (MemoryStream stream = new MemoryStream())
            {
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(wbm));
                encoder.Save(stream);
                // The encoder leaves the position at the end; without the seek the decoder would
                // find no data.
                stream.Seek(0, SeekOrigin.Begin);
                bmImage.BeginInit();
                // OnLoad makes EndInit read the whole stream at once, so the image stays valid
                // after the using block disposes the stream; Freeze then makes it immutable and
                // usable from other threads.
                bmImage.CacheOption = BitmapCacheOption.OnLoad;
                bmImage.StreamSource = stream;
                bmImage.EndInit();
                bmImage.Freeze();
            }
            return bmImage;
        }

        /// <summary>
        /// Reads a text resource compiled into this assembly by its full manifest name, e.g.
        /// BrimeZo.SleepReportTemplate.xml. An unknown name makes GetManifestResourceStream return
        /// null, and the StreamReader constructor then throws ArgumentNullException.
        /// </summary>
        internal static string GetFromResources(string resourceName)
        {
            string result = null;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                using (StreamReader sr = new StreamReader(stream))
                {
                    result = sr.ReadToEnd();
                }
            }
            return result;
        }

        public static void OutputXMLReport(SimpleViewer sv)
        {
            // One head-angle value per epoch from the three axis channels, sized by
            // GetTotEpochs(30); the device type and a fixed sensor name are passed along.
            double[] headAngle = Misc.GetHeadAngleEnvelope(sv.GetTotEpochs(30),
                                    sv.GetEDFSignal("dX").dSamples,
                                    sv.GetEDFSignal("dY").dSamples,
                                    sv.GetEDFSignal("dZ").dSamples,
                                    sv.deviceType,
                                    "SC7A20");
            // Lights-off and lights-on are passed one lower than the values stored in the viewer.
            SelreRex.SleepMetrics m = new SelreRex.SleepMetrics(sv.acquisitiondatetime, sv.lights_out - 1, sv.lights_on - 1, sv.hypnogram, headAngle);

            string outputFile = sv.path + "\\sleepreport.xml";

            string baseHtmlContent = GetFromResources("BrimeZo.SleepReportTemplate.xml");

            baseHtmlContent = baseHtmlContent.Replace("[[EDFStart]]", sv.acquisitiondatetime.ToString("yyyy/MM/dd") + " " + sv.acquisitiondatetime.ToString("T"));
            // The end time is derived from the start plus total recording time, e.g. a 22:00:00
            // start plus 480 min gives 06:00:00.
            DateTime eD = sv.acquisitiondatetime.Add(m.TRT);
            baseHtmlContent = baseHtmlContent.Replace("[[EDFEnd]]", eD.ToString("yyyy/MM/dd") + " " + eD.ToString("T"));

            // The whole hypnogram is written as one comma-separated list of stage codes, e.g.
            // 5,5,1,2,2. Each Replace swaps every occurrence of its token.
            baseHtmlContent = baseHtmlContent.Replace("[[Hypnogram]]", string.Join(",", sv.hypnogram));
            baseHtmlContent = baseHtmlContent.Replace("[[NSS]]", m.nStageShifts.ToString());
            baseHtmlContent = baseHtmlContent.Replace("[[NA]]", m.nAwakenings.ToString());
            baseHtmlContent = baseHtmlContent.Replace("[[REML]]", m.REML.TotalMinutes.ToString("N1") + " min.");
            baseHtmlContent = baseHtmlContent.Replace("[[TLOFF]]", m.TLOFF.ToString("T"));
            baseHtmlContent = baseHtmlContent.Replace("[[TLON]]", m.TLON.ToString("T"));
            baseHtmlContent = baseHtmlContent.Replace("[[ONSETTIME]]", m.ONSETTIME.ToString("T"));
            baseHtmlContent = baseHtmlContent.Replace("[[TDT]]", m.TDT.TotalMinutes.ToString("N1") + " min.");
            baseHtmlContent = baseHtmlContent.Replace("[[SPT]]", m.SPT.TotalMinutes.ToString("N1") + " min.");
            baseHtmlContent = baseHtmlContent.Replace("[[TST]]", m.TST.TotalMinutes.ToString("N1") + " min.");
            baseHtmlContent = baseHtmlContent.Replace("[[SE]]", m.SE.ToString("N2"));
            baseHtmlContent = baseHtmlContent.Replace("[[SOL]]", m.SOL.TotalMinutes.ToString("N1") + " min.");
            baseHtmlContent = baseHtmlContent.Replace("[[TRT]]", m.TRT.TotalMinutes.ToString("N1") + " min.");
                                                                  
            // write file
            File.WriteAllText(outputFile, baseHtmlContent);

            // Opens the written XML in Notepad; Process.Start returns without waiting for Notepad
            // to close.
            Process.Start("notepad.exe", outputFile);
        }
        public static void OutputHTMLReport(SimpleViewer sv, string patientID)
        {
            // nEpochs bounds most chart loops below, so sv.hypnogram must hold at least this many
            // entries.
            int nEpochs = sv.GetTotEpochs(30);
            double[] headAngle = Misc.GetHeadAngleEnvelope(nEpochs,
                                    sv.GetEDFSignal("dX").dSamples,
                                    sv.GetEDFSignal("dY").dSamples,
                                    sv.GetEDFSignal("dZ").dSamples,
                                    sv.deviceType,
                                    "SC7A20");
            SelreRex.SleepMetrics m = new SelreRex.SleepMetrics(sv.acquisitiondatetime, sv.lights_out - 1, sv.lights_on - 1, sv.hypnogram, headAngle);

            // Heart-rate envelope from the OXY_IR_AC channel after float-to-double conversion; its
            // b array gets its own chart, with its own length and tick spacing.
            HREnvelope hr = HR.HR.FastHREnvelope(Misc.FloatToDouble( sv.GetEDFSignal("OXY_IR_AC").dSamples));

            string outputFile = sv.path + "\\sleepreport.html";
            // This template comes from the project's Resources class rather than the manifest
            // resource that the XML report uses, and it must contain the [[*]] and [[**]] markers
            // filled at the end.
            string baseHtmlContent = BrimeZo.Properties.Resources.report_template;

            // d collects the JavaScript for every chart: an arrayToDataTable call, an options
            // object and a draw call into the div with the matching id that d2 declares.
            string d = "";
            d += "var data1 = google.visualization.arrayToDataTable([\n";
            d += " ['Epoch',  'Stage', 'Stage'],\n";
            // Indexed by stage code: code 2 plots at 20 as N2, code 4 at 40 as R and code 5 at 50
            // as W. A code outside 0-5 throws IndexOutOfRangeException.
            int[] stageLevels = { 0, 30, 20, 10, 40, 50 };
            string[] stagenames = { "", "N1", "N2", "N3", "R", "W" };
            for (int i = 0; i < nEpochs; i++)
            {
                int stage = sv.hypnogram[i];
                int stageLevel = 0;
                stageLevel = stageLevels[stage];
                // The second column is 0 only on stage-4 epochs and NaN elsewhere, so that series,
                // drawn 5 wide in the second colour, shows only on those epochs.
                string extraStage = "NaN";
                if (stage == 4)
                    extraStage = "0";
                d += " [" + i + ", " + stageLevel + ", "+extraStage+"]";
                // A comma goes only between rows, so the JavaScript array ends without a trailing
                // comma.
                if (i < nEpochs - 1)
                    d += ", \n";
            }
            d += " ]);\n";
            d += "var options1 = {\n";
            d += "series: {0: { lineWidth: 1 }, 1: { lineWidth: 5 }},\n";
            d += "title: 'Hypnogram',\n";
            d += "enableInteractivity: 'false',legend:{position:'none'},\n";
            string s = "";
            for (int i = 0; i < stageLevels.Length; i++)
            {
                // Pairs each level with its stage name, so the y axis reads N3, N2, N1, R, W from
                // 10 upward instead of showing numbers.
                s += "{v:" + stageLevels[i] + ", f:'" + stagenames[i] + "'}, ";
            }
            d += "vAxis: { ticks:[" + s + "]},\n";
            d += "isStacked: true,\n";
            d += "colors: ['#E49307','#E40007'],\n";
            s = "";
            DateTime tempDT = sv.acquisitiondatetime;
            // One tick per 120 epochs, each labelled an hour after the last: epoch 0 shows the
            // start time, 120 shows start + 60 min and 240 shows start + 120 min.
            for (int i = 0; i < nEpochs; i += 120)
            {
                s += "{v:" + i + ", f:'" + tempDT.ToString("t") + "'}, "; tempDT = tempDT.AddMinutes(60);
            }
            d += "hAxis: {    ticks: [ " + s + " ] }";
            d += " };\n";
            d += "var chart1 = new google.visualization.SteppedAreaChart(document.getElementById('chart_div1'));\n";
            d += "chart1.draw(data1, options1);\n";

            d += "var data1b = google.visualization.arrayToDataTable([\n";
            d += " ['Epoch',  'Stage'],\n";
            for (int i = 0; i < hr.b.Length; i++)
            {
                // Invariant culture writes decimals with a dot, as JavaScript needs; a comma
                // decimal would split the value into two row cells.
                d += " [" + i + ", " + hr.b[i].ToString(System.Globalization.CultureInfo.InvariantCulture) + "]";
                if (i < hr.b.Length - 1)
                    d += ", \n";
            }
            d += " ]);\n";
            d += "var options1b = {\n";
            d += "title: 'Heart rate (BPM)',\n";
            d += "enableInteractivity: 'false',legend:{position:'none'},\n";
            d += "isStacked: true,\n";
            d += "colors: ['#E493e7'],\n";
            s = "";
            tempDT = sv.acquisitiondatetime;
            // The heart-rate axis gets a tick every 360 points per hour instead of 120, e.g. point
            // 720 is labelled start + 120 min.
            for (int i = 0; i < hr.b.Length; i += 360)
            {
                s += "{v:" + i + ", f:'" + tempDT.ToString("t") + "'}, "; tempDT = tempDT.AddMinutes(60);
            }
            d += "hAxis: {    ticks: [ " + s + " ] }";
            d += " };\n";
            d += "var chart1b = new google.visualization.SteppedAreaChart(document.getElementById('chart_div1b'));\n";
            d += "chart1b.draw(data1b, options1b);\n";

            d += "var data2 = google.visualization.arrayToDataTable([\n";
            d += " ['Epoch',  'Head pos'],\n";
            for (int i = 0; i < headAngle.Length; i++)
            {
                // Rows here are numbered from 1, whereas the other time charts start at 0.
                d += " [" + (i + 1) + ", " + headAngle[i].ToString(System.Globalization.CultureInfo.InvariantCulture) + "]";
                if (i < nEpochs - 1)
                    d += ", \n";
            }
            d += " ]);\n";
            d += "var options2 = {\n";
            d += "title: 'Head position',\n";
            d += "enableInteractivity: 'false',legend:{position:'none'},\n";
            s = "";
            // Fixed angle labels: 90 Left, 180 Face Up, 270 Right and 500 Upright.
            d += "vAxis: {  ticks:[" + "{v:90, f:'Left'}" + "," + "{v:180, f:'Face Up'}" + "," + "{v:270, f:'Right'}" + "," + "{v:500, f: 'Upright'}" + "]},\n";
            d += "isStacked: true,\n";
            d += "colors: ['#0793E4'],\n";
            s = "";
            tempDT = sv.acquisitiondatetime;
            for (int i = 0; i < nEpochs; i += 120)
            {
                s += "{v:" + i + ", f:'" + tempDT.ToString("t") + "'}, "; tempDT = tempDT.AddMinutes(60);
            }
            d += "hAxis: {   ticks: [ " + s + " ] }";
            d += " };\n";
            d += "var chart2 = new google.visualization.SteppedAreaChart(document.getElementById('chart_div2'));\n";
            d += "chart2.draw(data2, options2);\n";

            d += "var data3 = google.visualization.arrayToDataTable([\n";
            d += " ['Epoch',  'Arousals'],\n";

            // Epoch getters take i + 1 while the chart row is i, and the loop stops at nEpochs -
            // 1, so one row fewer than nEpochs is written.
            for (int i = 0; i < nEpochs - 1; i++)
            {
                int epoch = i + 1;
                double arousal = sv.GetEpochMovement(epoch);
                d += " [" + i + ", " + arousal.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]";
                if (i < nEpochs - 1)
                    d += ", \n";
            }
            d += " ]);\n";
            d += "var options3 = {\n";
            d += "title: 'Arousals',\n";
            d += "enableInteractivity: 'false',legend:{position:'none'},\n";
            s = "";
            // The arousal axis is fixed at 0-5 whatever the data holds; larger values fall outside
            // the view.
            d += "vAxis: {viewWindow:" + "{max:5, min:0}},\n";
            d += "isStacked: true,\n";
            d += "colors: ['#07E493'],\n";
            s = "";
            tempDT = sv.acquisitiondatetime;
            for (int i = 0; i < nEpochs; i += 120)
            {
                s += "{v:" + i + ", f:'" + tempDT.ToString("t") + "'}, "; tempDT = tempDT.AddMinutes(60);
            }
            d += "hAxis: {    ticks: [ " + s + " ] }";
            d += " };\n";
            d += "var chart3 = new google.visualization.SteppedAreaChart(document.getElementById('chart_div3'));\n";
            d += "chart3.draw(data3, options3);\n";
            
            d += "var data3b = google.visualization.arrayToDataTable([\n";
            d += " ['Epoch',  'Noise'],\n";
            // Only entries 0 to nEpochs - 2 are filled. The last entry stays 0 and lies outside
            // the range given to Misc.minOfSegment, whose result is subtracted from the series
            // before plotting.
            double[] noise = new double[nEpochs];
            for (int i = 0; i < nEpochs - 1; i++)
                noise[i] = sv.GetEpochNoise(i + 1);
            noise = Misc.subtract(noise, Misc.minOfSegment(noise, 0, nEpochs - 2));
            for (int i = 0; i < nEpochs - 1; i++)
            {
                d += " [" + i + ", " + noise[i].ToString(System.Globalization.CultureInfo.InvariantCulture) + "]";
                if (i < nEpochs - 1)
                    d += ", \n";
            }
            d += " ]);\n";
            d += "var options3b = {\n";
            d += "title: 'Sound',\n";
            d += "enableInteractivity: 'false',legend:{position:'none'},\n";
            s = "";
            d += "isStacked: true,\n";
            d += "colors: ['#c0c0c0'],\n";
            s = "";
            tempDT = sv.acquisitiondatetime;
            for (int i = 0; i < nEpochs; i += 120)
            {
                s += "{v:" + i + ", f:'" + tempDT.ToString("t") + "'}, "; tempDT = tempDT.AddMinutes(60);
            }
            d += "hAxis: {    ticks: [ " + s + " ] }";
            d += " };\n";
            d += "var chart3b = new google.visualization.SteppedAreaChart(document.getElementById('chart_div3b'));\n";
            d += "chart3b.draw(data3b, options3b);\n";

            d += "var data4 = google.visualization.arrayToDataTable([\n";
            d += " ['Epoch',  'Light'],\n";
            for (int i = 0; i < nEpochs - 1; i++)
            {
                int epoch = i + 1;
                double light = sv.GetEpochLight(epoch);
                d += " [" + i + ", " + light.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]";
                if (i < nEpochs - 1)
                    d += ", \n";
            }
            d += " ]);\n";
            d += "var options4 = {\n";
            d += "title: 'Light',\n";
            d += "enableInteractivity: 'false',legend:{position:'none'},\n";
            s = "";
            // The light axis is fixed at 0-1024.
            d += "vAxis: {viewWindow:" + "{max:1024, min:0}},\n";
            d += "isStacked: true,\n";
            d += "colors: ['#C4C443'],\n";
            s = "";
            tempDT = sv.acquisitiondatetime;
            for (int i = 0; i < nEpochs; i += 120)
            {
                s += "{v:" + i + ", f:'" + tempDT.ToString("t") + "'}, "; tempDT = tempDT.AddMinutes(60);
            }
            d += "hAxis: {    ticks: [ " + s + " ] }";
            d += " };\n";
            d += "var chart4 = new google.visualization.SteppedAreaChart(document.getElementById('chart_div4'));\n";
            d += "chart4.draw(data4, options4);\n";

            string extraHTML = "";
            // extraHTML is the metrics table; its placeholders are filled further down, after the
            // pie charts have been added to d.
            extraHTML += "<h3 style='font-family:arial'>Record date: " + sv.acquisitiondatetime.ToString("F") + "</h3>";
            extraHTML += "<h3 style='font-family:arial'>Participant: " + patientID + "</h3>";
            extraHTML += "<table align='center' style='margin-bottom:50px;margin-top:30px;width:80%;border:1px solid black;font-family:verdana;font-size:12px;background-color:#ffffdd;' cellspacing=10>";
            extraHTML += "<tr><td><b>Time at lights off:</b><td /><td>[[TLOFF]]<td /><td><b>Sleep Onset</b><td /><td>[[ONSETTIME]]<td />";
            extraHTML += "<tr><td><b>Time at lights on:</b><td /><td>[[TLON]]<td /><td><b>Number of Stage Shifts</b><td /><td>[[NSS]] <td />";
            extraHTML += "<tr><td><b>Total Dark Time (TDT):</b><td /><td>[[TDT]]<td /><td><b>Number of Awakenings</b><td /><td>[[NA]]<td />";
            extraHTML += "<tr><td><b>Total Recording Time (TRT):</b><td /><td>[[TRT]]<td /><td><td /><td><td />";
            extraHTML += "<tr><td><b>Sleep Period Time (SPT):</b><td /><td>[[SPT]]<td /><td><td /><td><td />";
            extraHTML += "<tr><td><b>Total Sleep Time (TST):</b><td /><td>[[TST]]<td /><td><b>REM Latency</b> <td /><td>[[REML]]<td />";
            // SOL goes in here as [[SL]], not the [[SOL]] of the XML template, and the Replace
            // below must use the same token.
            extraHTML += "<tr><td><b>Sleep Efficiency(SE):</b><td /><td>[[SE]]<td /><td><b>Sleep Onset Latency (SOL)</b><td /><td>[[SL]]<td />";
            extraHTML += "</table> ";

            // Size shared by the three pie charts, which float side by side.
            string graphWidth = "550";
            string graphHeight = "300";

            d += "var data5 = google.visualization.arrayToDataTable([";
            d += " ['Stage', '%'],";
            // Each label shows the count halved as minutes, e.g. 90 gives 45.0 min., while the
            // slice value is the raw count; \\n in C# puts \n into the JavaScript string to break
            // the label.
            d += "['WASO\\n(" + ((float)m.SleepStages_WASO / 2).ToString("N1") + " min.)', " + m.SleepStages_WASO.ToString() + "],";
            d += "['N1\\n(" + ((float)m.SleepStages_N1 / 2).ToString("N1") + " min.)', " + m.SleepStages_N1.ToString() + "],";
            d += "['N2\\n(" + ((float)m.SleepStages_N2 / 2).ToString("N1") + "  min.)', " + m.SleepStages_N2.ToString() + "],";
            d += "['N3\\n(" + ((float)m.SleepStages_N3 / 2).ToString("N1") + " min.)', " + m.SleepStages_N3.ToString() + "],";
            d += "['REM\\n(" + ((float)m.SleepStages_R / 2).ToString("N1") + " min.)', " + m.SleepStages_R.ToString() + "]";
            d += " ]);";
            d += "var options5 = {";
            // Slices 1 to 4 are pulled out from the pie, and slice 0 stays in place.
            d += "pieSliceText:'none', pieSliceTextStyle:{bold:true},titleTextStyle:{fontSize:19}, slices: {1: { offset: 0.1},2: { offset: 0.1},3: { offset: 0.1},4: { offset: 0.1}},";
            d += "fontSize:13, width:" + graphWidth + ",  height:" + graphHeight + ",title: 'Sleep Stages',is3D:false,legend:{position:'labeled', textStyle:{bold:true} },";
            d += "colors: [ '#c8009b', '#ffc800','#00b4ff','#1f52c8', '#ff0000']";
            d += "};";
            d += "var chart5 = new google.visualization.PieChart(document.getElementById('chart_div5'));";
            d += "chart5.draw(data5, options5);";

            d += "var data6 = google.visualization.arrayToDataTable([";
            d += " ['Stage', '%'],";
            d += "['WAKE\\n(" + ((float)m.SleepWake_W / 2).ToString("N1") + " min.)', " + m.SleepWake_W.ToString() + "],";
            d += "['SLEEP\\n(" + ((float)m.SleepWake_S / 2).ToString("N1") + " min.)', " + m.SleepWake_S.ToString() + "]";
            d += " ]);";
            d += "var options6 = {";
            d += "pieSliceText:'none', pieSliceTextStyle:{bold:true},titleTextStyle:{fontSize:19}, slices: {1: { offset: 0.1},2: { offset: 0.1},3: { offset: 0.1},4: { offset: 0.1}},";
            d += "fontSize:13,width:" + graphWidth + ",  height:" + graphHeight + ",title: 'Sleep/Wake (after onset)',is3D:false,legend:{position:'labeled', textStyle:{bold:true} },";
            d += " colors: [ '#c8009b',   '#00b4ff' ]";
            d += "};";
            d += "var chart6 = new google.visualization.PieChart(document.getElementById('chart_div6'));";
            d += "chart6.draw(data6, options6);";

            d += "var data7 = google.visualization.arrayToDataTable([";
            d += " ['Position', 'Epochs'],";
            d += "['Left\\n(" + ((float)m.Position_Left / 2).ToString("N1") + " min.)', " + m.Position_Left.ToString() + "],";
            d += "['Right\\n(" + ((float)m.Position_Right / 2).ToString("N1") + " min.)', " + m.Position_Right.ToString() + "],";
            d += "['Face up\\n(" + ((float)m.Position_Up / 2).ToString("N1") + " min.)', " + m.Position_Up.ToString() + "],";
            d += "['Upright\\n(" + ((float)m.Position_Upright / 2).ToString("N1") + " min.)', " + m.Position_Upright.ToString() + "]";
            d += " ]);";
            d += "var options7 = {";
            d += "pieSliceText:'none', pieSliceTextStyle:{bold:true},titleTextStyle:{fontSize:19}, slices: {1: { offset: 0.1},2: { offset: 0.1},3: { offset: 0.1},4: { offset: 0.1}},";
            d += "fontSize:13,width:" + graphWidth + ",  height:" + graphHeight + ",title: 'Position', is3D:false,legend:{position:'labeled', textStyle:{bold:true} },";
            d += " colors: [  '#52ac96','#1fa0c8','#81cc33', '#ffd800']";
            d += "};";
            d += "var chart7 = new google.visualization.PieChart(document.getElementById('chart_div7'));";
            d += "chart7.draw(data7, options7);";

            // These replacements must run before extraHTML is joined with d2 and inserted into the
            // template.
            extraHTML = extraHTML.Replace("[[NSS]]", m.nStageShifts.ToString());
            extraHTML = extraHTML.Replace("[[NA]]", m.nAwakenings.ToString());
            extraHTML = extraHTML.Replace("[[REML]]", m.REML.TotalMinutes.ToString("N1") + " min.");
            extraHTML = extraHTML.Replace("[[TLOFF]]", m.TLOFF.ToString("T"));
            extraHTML = extraHTML.Replace("[[TLON]]", m.TLON.ToString("T"));
            extraHTML = extraHTML.Replace("[[ONSETTIME]]", m.ONSETTIME.ToString("T"));
            extraHTML = extraHTML.Replace("[[TDT]]", m.TDT.TotalMinutes.ToString("N1") + " min.");
            extraHTML = extraHTML.Replace("[[SPT]]", m.SPT.TotalMinutes.ToString("N1") + " min.");
            extraHTML = extraHTML.Replace("[[TST]]", m.TST.TotalMinutes.ToString("N1") + " min.");
            extraHTML = extraHTML.Replace("[[SE]]", m.SE.ToString("N2"));
            extraHTML = extraHTML.Replace("[[SL]]", m.SOL.TotalMinutes.ToString("N1") + " min.");
            extraHTML = extraHTML.Replace("[[TRT]]", m.TRT.TotalMinutes.ToString("N1") + " min.");

            string d2 = "";
            d2 += "<p style='margin-left:118px;font-family:arial;font-size:14px;font-weight:bold;'>Spectrograms:</p>";
            // Each spectrogram is PNG-encoded twice (WriteableBitmap to BitmapImage, then to
            // bytes) and embedded as a base64 data URI, so the HTML needs no separate image files.
            d2 += "<center><div id='img_div' width=100% style='margin-bottom:20px; height:150px; align:center; page-break-inside: avoid;'><img style='border:1px solid black;' width=80% height=100% src='data:image/png;base64,"
            + System.Convert.ToBase64String(Report.CopyImageToByteArray(Report.ConvertWriteableBitmapToBitmapImage(sv.spectrogramViewer.bann_grid))) + "'></div></center>";
            d2 += "<center><div id='img_div' width=100% style='margin-bottom:20px; height:150px; align:center; page-break-inside: avoid;'><img style='border:1px solid black;' width=80% height=100% src='data:image/png;base64,"
            + System.Convert.ToBase64String(Report.CopyImageToByteArray(Report.ConvertWriteableBitmapToBitmapImage(sv.spectrogramViewer.bag))) + "'></div></center>";

            // Each chart script in d draws into the div whose id matches here.
            d2 += "<div id='chart_div1' width=100% style= 'align:center; page-break-inside: avoid;'></div>";
            d2 += "<div id='chart_div1b' width=100% style= 'align:center; page-break-inside: avoid;'></div>";
            d2 += "<div id='chart_div2' width=100% style= 'align:center; page-break-inside: avoid;'></div>";
            d2 += "<div id='chart_div3' width=100%  style= 'align:center; page-break-inside: avoid;'></div>";
            d2 += "<div id='chart_div3b' width=100%  style= 'align:center; page-break-inside: avoid;'></div>";
            d2 += "<div id='chart_div4' width=100%  style= 'align:center; page-break-inside: avoid;'></div>";
            d2 += "<div id='chart_div5'   style= 'float:left;  page-break-inside: avoid;' ></div>";
            d2 += "<div id='chart_div6'    style= 'float:left;  page-break-inside: avoid;' ></div>";
            d2 += "<div id='chart_div7'   style= 'float:left;  page-break-inside: avoid;' ></div>";

            // Scripts go into [[*]] and the visible content into [[**]].
            baseHtmlContent = baseHtmlContent.Replace("[[*]]", d);
            baseHtmlContent = baseHtmlContent.Replace("[[**]]", extraHTML + d2);

            // write file
            File.WriteAllText(outputFile, baseHtmlContent);

            Process.Start(outputFile);
        }
    }
}
