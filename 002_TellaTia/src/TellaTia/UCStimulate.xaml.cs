using System.Windows.Controls;

namespace TellaTia
{
    /// <summary>LED colour, PWM, timing, repetitions and vibration of a stimulation, as the bytes rmc sends.</summary>
    public partial class UCStimulate : UserControl
    {
        public byte r, g, b, pwm1, pwm2, ontime, offtime, reps, vibrate, alternateEyes;

        public UCStimulate()
        {
            InitializeComponent();
            UIToValues();
        }

        static byte Parse(TextBox t, byte old)
        {
            return byte.TryParse(t.Text, out byte v) ? v : old;
        }

        public void UIToValues()
        {
            r = Parse(textR, r); g = Parse(textG, g); b = Parse(textB, b);
            pwm1 = Parse(textPwm1, pwm1); pwm2 = Parse(textPwm2, pwm2);
            ontime = Parse(textOnTime, ontime); offtime = Parse(textOffTime, offtime);
            reps = Parse(textReps, reps); vibrate = Parse(textVibrate, vibrate);
            alternateEyes = (byte)(checkAlternateEyes.IsChecked == true ? 1 : 0);
        }

        public StimulateUISettings GetUISettings()
        {
            UIToValues();
            return new StimulateUISettings { r = r, g = g, b = b, pwm1 = pwm1, pwm2 = pwm2, ontime = ontime, offtime = offtime,
                                             reps = reps, vibrate = vibrate, alternateEyes = alternateEyes };
        }

        public void SetUISettings(StimulateUISettings s)
        {
            if (s == null) return;
            textR.Text = s.r.ToString(); textG.Text = s.g.ToString(); textB.Text = s.b.ToString();
            textPwm1.Text = s.pwm1.ToString(); textPwm2.Text = s.pwm2.ToString();
            textOnTime.Text = s.ontime.ToString(); textOffTime.Text = s.offtime.ToString();
            textReps.Text = s.reps.ToString(); textVibrate.Text = s.vibrate.ToString();
            checkAlternateEyes.IsChecked = s.alternateEyes != 0;
            UIToValues();
        }
    }
}
