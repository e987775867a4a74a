/*
 * Callback signatures for charging state, raw ECG/PPG samples, and heart rate, SpO2 and blood
 * pressure results.
 */
namespace Plugin.Selbetia.Ble.Abstractions
{
    public delegate void BatteryStatusDelegate(bool IsCharging);
    public delegate void EcgPpgDelegate(int Millisecond, int ir, int Ecg, int Ppg, int Data_count);
    public delegate void HrSpo2BpDelegate(int Sequence, bool FinalData, int Hr, int Spo2, int Sys, int Dia, bool FingerStatus);
}
