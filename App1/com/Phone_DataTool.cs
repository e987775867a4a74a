/*
 * Tests whether a sampled ECG holds a plausible heart rhythm. RunCalculate removes baseline drift,
 * smooths the trace, picks R peaks and checks their mean spacing, and keeps the smoothed trace for
 * GetSmooth_ECG, which is empty until the first run.
 */
namespace com
{
    /// <summary>
    /// ECG分析：去基線、平滑、找R波、檢查心率
    /// </summary>
    public class Phone_DataTool
    {
        public enum eRanStatus
        {
            Success = 0,
            Fail_NotMeetPRStandard = 1
        }

        private double[] smooth_ecg = new double[0];

        public eRanStatus RunCalculate(double[] data, int sampleRate, string peak)
        {
            int n = data.Length;
            double[] flat = new double[n];
            smooth_ecg = new double[n];
            int half = sampleRate / 2;
            double sum = 0;
            int from = 0, to = 0;
            for (int i = 0; i < n; i++)                     //去基線：減去一秒的移動平均
            {
                // Keeps a running sum over data[from..to-1], the samples within half a second on
                // either side of i, clipped to the array. At 250 Hz, i=0 averages 126 samples and
                // i=500 averages 251.
                while (to < n && to <= i + half) { sum += data[to++]; }
                while (from < i - half) { sum -= data[from++]; }
                flat[i] = data[i] - sum / (to - from);
            }
            for (int i = 0; i < n; i++)                     //平滑：前後2點平均
            {
                double s = 0;
                int c = 0;
                for (int k = i - 2; k <= i + 2; k++)
                {
                    if (k >= 0 && k < n) { s += flat[k]; c++; }
                }
                smooth_ecg[i] = s / c;
            }

            double max = 0;
            for (int i = 0; i < n; i++)
            {
                if (smooth_ecg[i] > max) { max = smooth_ecg[i]; }
            }
            // At 250 Hz this is 37 samples; a peak that close to the last accepted one is dropped,
            // even if it is higher.
            int refractory = sampleRate * 15 / 100;          //R波間至少0.15秒
            int last = -1, beats = 0;
            double rr = 0;
            for (int i = 1; i < n - 1; i++)                 //R波：超過最大值一半的區域最高點
            {
                if (max > 0 && smooth_ecg[i] > max / 2 && smooth_ecg[i] >= smooth_ecg[i - 1] && smooth_ecg[i] > smooth_ecg[i + 1])
                {
                    if (last >= 0 && i - last < refractory)
                    {
                        continue;
                    }
                    if (last >= 0)
                    {
                        rr += i - last;
                    }
                    last = i;
                    beats++;
                }
            }
            // Fewer than two peaks leaves no interval to measure. This includes empty input and a
            // trace that never rises above zero.
            if (beats < 2)
            {
                return eRanStatus.Fail_NotMeetPRStandard;
            }
            // Five peaks 200 samples apart at 250 Hz give rr 800, a mean of 200 samples, 0.8 s, or
            // 75 beats a minute.
            double second = rr / (beats - 1) / sampleRate;    //平均R-R間期(秒)
            // The accepted spacing runs from about 0.273 s to 2 s, that is, from 220 down to 30
            // beats a minute.
            if (second < 60d / 220 || second > 60d / 30)
            {
                return eRanStatus.Fail_NotMeetPRStandard;
            }
            return eRanStatus.Success;
        }

        public double[] GetSmooth_ECG()
        {
            return smooth_ecg;
        }
    }
}
