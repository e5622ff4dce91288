namespace JaldeDex
{
    /// <summary>
    /// The feature files a recording keeps in its ext folder, one number per line: key, file name, track name,
    /// description and track colour ("" for the default).
    /// </summary>
    public static class HypFeatures
    {
        public static readonly string[,] info =
        {
            { "spindles", "spindenv.txt", "SPINDLES", "Sleep spindle envelope", "#FF4FC3F7" },
            { "kc", "kc.txt", "KC", "K-complexes", "#FFFFB74D" },
            { "deltas", "deltas.txt", "DELTAS", "Delta waves", "#FF9575CD" },
            { "sems", "sems.txt", "SEMS", "Slow eye movements", "#FF81C784" },
            { "rems", "rems.txt", "REMS", "Rapid eye movements", "#FFE57373" },
            { "blinks", "blinks.txt", "BLINKS", "Blinks", "" },
            { "movmap", "movmap.txt", "MOVEMENT", "Body movement", "#FFFFF176" },
            { "poschg", "poschg.txt", "POSCHG", "Position changes", "" },
            { "hr_red", "hr_red.txt", "HR_R", "Heart rate from the red PPG (BPM)", "#FFE53935" },
            { "hr_ir", "hr_ir.txt", "HR_IR", "Heart rate from the infrared PPG (BPM)", "#FFAB47BC" },
            { "sweat", "sweat.txt", "SWEAT", "Sweat artifacts", "" },
            { "clip_l", "clip_l.txt", "CLIP_L", "Clipping, left EEG", "" },
            { "clip_r", "clip_r.txt", "CLIP_R", "Clipping, right EEG", "" },
            { "art_emg_l", "art_emg_l.txt", "ART_EMG_L", "EMG artifacts, left", "" },
            { "art_emg_r", "art_emg_r.txt", "ART_EMG_R", "EMG artifacts, right", "" },
            { "art_xyz_l", "art_xyz_l.txt", "ART_XYZ_L", "Movement artifacts, left", "" },
            { "art_xyz_r", "art_xyz_r.txt", "ART_XYZ_R", "Movement artifacts, right", "" },
            { "art_eeg_l", "art_eeg_l.txt", "ART_EEG_L", "EEG artifacts, left", "" },
            { "art_eeg_r", "art_eeg_r.txt", "ART_EEG_R", "EEG artifacts, right", "" },
            { "rfgaps", "rfgaps.txt", "RFGAPS", "Radio gaps", "" },
            { "headpos", "headpos.txt", "HEAD", "Head position (degrees)", "#FF64B5F6" },
            { "light", "light.txt", "LIGHT", "Light", "#FFC4C443" },
            { "spo2", "spo2.txt", "SPO2", "Oxygen saturation (%)", "#FFEF5350" },
            { "bodytemp", "bodytemp.txt", "BODYTEMP", "Body temperature (C)", "#FFFF8A65" },
        };
    }
}
