extern alias TellaTiaAsm;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using BrimeZo;
using Newtonsoft.Json;
using Xunit;
using Rex = TellaTiaAsm::SelreRex;

public class ViewerTests
{
    [Fact]
    public void RecordingFolderLoadsIntoSignalsInPhysicalUnits()
    {
        string folder = Path.Combine(Path.GetTempPath(), "view" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var start = new DateTime(2026, 3, 4, 22, 15, 30);
        foreach (var name in new[] { "EEG L", "dX" })
        {
            string file = Path.Combine(folder, name + ".edf");
            Rex.EDFSave.CreateEDF(file, 0, 4096, name, "g", -2.0, 2.0, "P1", start);
            using (var fs = new FileStream(file, FileMode.Append))
                Rex.EDFSave.AppendData(fs, Enumerable.Range(0, 512).Select(i => i < 256 ? 1024 : 3072).ToArray(), false);
            Rex.EDFSave.WriteEDFRecordingTime(file, 2);
        }

        var signals = RecordingFolder.ReadSignals(folder, out DateTime acquired);
        Assert.Equal(start, acquired);
        Assert.Equal(new[] { "EEG L", "dX" }, signals.Select(s => s.name).OrderBy(n => n, StringComparer.Ordinal));
        var eeg = signals.First(s => s.name == "EEG L");
        Assert.Equal(256f, eeg.sps);
        Assert.Equal(512, eeg.dSamples.Length);
        Assert.Equal(-1.0, eeg.dSamples[0], 3);
        Assert.Equal(1.0, eeg.dSamples[300], 3);
        Assert.Equal(-2.0, eeg.PhysicalMinimum.Value[0]);
        Assert.Equal(2.0, eeg.PhysicalMaximum.Value[0]);
        Assert.Equal("ZMAX", RecordingFolder.DeviceType(signals));
        signals[0].name = "a_T1";
        Assert.Equal("AIRMAX", RecordingFolder.DeviceType(signals));
    }

    [Fact]
    public void SleepMetricsOfAScoredNight()
    {
        // lights out at epoch 1, on at epoch 13: W W N1 N2 N2 W N2 N3 R R W N2 | W W
        int[] hyp = { 5, 5, 5, 1, 2, 2, 5, 2, 3, 4, 4, 5, 2, 5, 5 };
        double[] head = Enumerable.Repeat(180.0, 15).ToArray();
        head[4] = 90; head[5] = 270; head[14] = 500;
        var start = new DateTime(2026, 1, 1, 23, 0, 0);
        var m = new SelreRex.SleepMetrics(start, 1, 13, hyp, head);

        Assert.Equal(TimeSpan.FromMinutes(7.5), m.TRT);
        Assert.Equal(start.AddSeconds(30), m.TLOFF);
        Assert.Equal(TimeSpan.FromMinutes(6), m.TDT);
        Assert.Equal(start.AddSeconds(90), m.ONSETTIME);
        Assert.Equal(TimeSpan.FromMinutes(1), m.SOL);
        Assert.Equal(TimeSpan.FromMinutes(5), m.SPT);
        Assert.Equal(TimeSpan.FromMinutes(4), m.TST);
        Assert.Equal(100.0 * 4 / 6, m.SE, 6);
        Assert.Equal(TimeSpan.FromMinutes(3), m.REML);
        Assert.Equal((2, 1, 4, 1, 2), (m.SleepStages_WASO, m.SleepStages_N1, m.SleepStages_N2, m.SleepStages_N3, m.SleepStages_R));
        Assert.Equal(2, m.nAwakenings);
        Assert.Equal(7, m.nStageShifts);
        Assert.Equal((1, 1, 10, 0), (m.Position_Left, m.Position_Right, m.Position_Up, m.Position_Upright));

        var unset = new SelreRex.SleepMetrics(start, -2, -2, hyp, head);
        Assert.Equal(unset.TRT, unset.TDT);
        var awake = new SelreRex.SleepMetrics(start, 0, 15, Enumerable.Repeat(5, 15).ToArray(), head);
        Assert.Equal(TimeSpan.Zero, awake.TST);
        Assert.Equal(awake.TDT, awake.SOL);
    }

    [Fact]
    public void FastHREnvelopeGivesTheHeartRateEveryTenSeconds()
    {
        double[] ppg = Enumerable.Range(0, 60 * 256).Select(i => Math.Sin(2 * Math.PI * 1.2 * i / 256.0)).ToArray();
        var hr = HR.HR.FastHREnvelope(ppg);
        Assert.InRange(hr.b.Length, 5, 6);
        Assert.All(hr.b, bpm => Assert.InRange(bpm, 69, 75));
    }

    [Fact]
    public void ApneaDetectionFindsPausesButNotMovement()
    {
        const float sps = 25;
        var pauses = new[] { (200, 20), (400, 25), (500, 20) }; // the third one moves
        float[] airflow = Enumerable.Range(0, (int)(600 * sps)).Select(i =>
        {
            double t = i / sps;
            bool pause = pauses.Any(p => t >= p.Item1 && t < p.Item1 + p.Item2);
            return (float)((pause ? 0.05 : 1) * Math.Sin(2 * Math.PI * 0.25 * t));
        }).ToArray();
        float[] still = new float[600 * 12], moving = Enumerable.Range(0, 600 * 12).Select(i => i / 12 >= 505 && i / 12 < 515 ? (i % 2) * 0.5f : 0f).ToArray();
        var settings = new ApneaDetectorSettings();

        var events = ApneaDetection.Detect(airflow, sps, new[] { still, moving, still }, 12, settings);
        Assert.Equal(2, events.Count);
        Assert.InRange(events[0][0], 198, 202);
        Assert.InRange(events[0][1], 218, 222);
        Assert.InRange(events[1][1] - events[1][0], 23, 27);

        settings.MinLen = 30;
        Assert.Empty(ApneaDetection.Detect(airflow, sps, new[] { still }, 12, settings));
        settings = new ApneaDetectorSettings { Threshold = 5 };
        Assert.Empty(ApneaDetection.Detect(airflow, sps, new[] { still }, 12, settings));
        var zeroStep = System.Threading.Tasks.Task.Run(() => ApneaDetection.Detect(airflow, sps, new[] { still }, 12, new ApneaDetectorSettings { StepSeconds = 0 }));
        Assert.True(zeroStep.Wait(10000), "a step of 0 never ends");
        Assert.Empty(zeroStep.Result);
    }

    [Fact]
    public void ApneaSettingsRoundTripAsJsonAndOldFilesReadBelowVersionOne()
    {
        var s = new ApneaDetectorSettings { WinSeconds = 12, DipBy = 0.3, AccelThreshold = 0.2 };
        var back = JsonConvert.DeserializeObject<ApneaDetectorSettings>(JsonConvert.SerializeObject(s, Formatting.Indented));
        Assert.Equal(JsonConvert.SerializeObject(s), JsonConvert.SerializeObject(back));
        Assert.Equal(1, back.Version);
        Assert.True(JsonConvert.DeserializeObject<ApneaDetectorSettings>("{\"Version\":0,\"WinSeconds\":5}").Version < 1);
    }

    [Fact]
    public void ScoringFileRoundTripsAndRefusesForeignTypes()
    {
        string file = Path.GetTempFileName();
        ScoringFile.WriteToBinaryFile(file, new ScoringFile { hypnogram = new[] { 5, 1, 2 }, lights_out = 2, lights_on = 9, epochn = 3, ag = new[] { new[] { 1.5 } } });
        var back = ScoringFile.ReadFromBinaryFile<ScoringFile>(file);
        Assert.Equal(new[] { 5, 1, 2 }, back.hypnogram);
        Assert.Equal((2, 9, 3, 1.5), (back.lights_out, back.lights_on, back.epochn, back.ag[0][0]));

        ScoringFile.WriteToBinaryFile(file, new List<DateTime> { DateTime.Now });
        Assert.Throws<SerializationException>(() => ScoringFile.ReadFromBinaryFile<ScoringFile>(file));
    }
}
