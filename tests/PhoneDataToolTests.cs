/*
 * Generates synthetic ECG traces and checks that com.Phone_DataTool.RunCalculate accepts a human
 * heart rate and rejects flat, too slow and too fast traces. The accepted run also checks that
 * GetSmooth_ECG returns one value per input sample and keeps each R peak in place.
 */
using System;
using Xunit;

namespace Cardiolink.Tests
{
    public class PhoneDataToolTests
    {
        // A synthetic ECG: baseline 20000 with a slow drift, P-QRS-T beats at bpm, R 3000 counts over the baseline.
        public static double[] Ecg(double bpm, double seconds, int rate)
        {
            // One sample per 1/rate seconds, so 20 s at 200 Hz gives 4000 samples.
            var d = new double[(int)(seconds * rate)];
            for (int i = 0; i < d.Length; i++)
            {
                double t = (double)i / rate, v = 20000 + 300 * Math.Sin(2 * Math.PI * 0.3 * t);
                // Beat b peaks at 0.5 + b·60/bpm seconds. For 72 bpm over 20 s, b runs up to 24,
                // which covers the whole trace; bpm 0 adds no beats.
                for (int b = 0; bpm > 0 && b < seconds * bpm / 60 + 1; b++)
                {
                    double x = t - (0.5 + b * 60 / bpm);
                    // Five Gaussians per beat, placed 0.16 s before, 0.03 s before, at, 0.03 s
                    // after and 0.25 s after the peak time. The largest, 3000 counts, is centred
                    // on the peak.
                    v += 150 * G(x + 0.16, 0.025) - 200 * G(x + 0.03, 0.01) + 3000 * G(x, 0.012) - 400 * G(x - 0.03, 0.01) + 400 * G(x - 0.25, 0.04);
                }
                d[i] = Math.Round(v);
            }
            return d;
        }

        static double G(double x, double w) { return Math.Exp(-x * x / (w * w)); }

        [Fact]
        public void EcgAtAHumanRatePassesAndItsSmoothEcgKeepsTheRPeaks()
        {
            var dt = new com.Phone_DataTool();
            Assert.NotEqual(com.Phone_DataTool.eRanStatus.Fail_NotMeetPRStandard, dt.RunCalculate(Ecg(72, 20, 200), 200, "R"));
            var smooth = dt.GetSmooth_ECG();
            Assert.Equal(4000, smooth.Length);
            for (int beat = 0; beat < 5; beat++)
            {
                // Expected R index. For example beat 1 is (0.5 + 60/72)·200 = 266.7, which rounds
                // to 267; the largest smoothed value within ±20 samples must lie within one sample
                // of it.
                int r = (int)Math.Round((0.5 + beat * 60 / 72d) * 200), top = r - 20;
                for (int i = r - 20; i <= r + 20; i++) { if (smooth[i] > smooth[top]) { top = i; } }
                Assert.InRange(top, r - 1, r + 1);
                Assert.True(smooth[top] > 1000);
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(20)]
        [InlineData(300)]
        public void FlatTooSlowAndTooFastTracesFail(double bpm)
        {
            var flat = new double[4000];
            Array.Fill(flat, 20000);
            // bpm 0 uses a constant 20000 trace with no drift, while 20 and 300 bpm use Ecg.
            var data = bpm == 0 ? flat : Ecg(bpm, 20, 200);
            Assert.Equal(com.Phone_DataTool.eRanStatus.Fail_NotMeetPRStandard, new com.Phone_DataTool().RunCalculate(data, 200, "R"));
        }
    }
}
