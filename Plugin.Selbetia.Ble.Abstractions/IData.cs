/*
 * Plain field-only data holders returned by IBle queries: timestamped sleep and walk values,
 * health readings, raw bio-signal arrays, and file list entries keyed by FileId.
 */
using System;

namespace Plugin.Selbetia.Ble.Abstractions
{
    public class SleepData
    {
        public int Sleep;
        public DateTime DateTime;
    }

    public class WalkData
    {
        public int Walk;
        public DateTime DateTime;
    }

    public class HealthData
    {
        public int HR;
        public int SP02;
        public int SYS;
        public int DIA;
        public DateTime CreatTime;
    }

    /// <summary>
    /// Keeps each signal as separate high and low byte arrays, whereas BioData holds one int array
    /// per signal.
    /// </summary>
    public class BioData_byte
    {
        public byte[] ir_h;
        public byte[] ir_l;
        public byte[] ppg_h;
        public byte[] ppg_l;
        public byte[] ecg_h;
        public byte[] ecg_l;
        public DateTime CreatTime;
    }
    public class BioData
    {
        public int[] IR;
        public int[] PPG;
        public int[] ECG;
        public DateTime CreatTime;
    }
    /// <summary>
    /// BioDataFileList and HealthDataFileList have identical fields but are distinct types, so one
    /// cannot be passed where the other is expected.
    /// </summary>
    public class BioDataFileList
    {
        public int FileId;
        public DateTime FileCreateDate;
    }
    public class HealthDataFileList
    {
        public int FileId;
        public DateTime FileCreateDate;
    }
}
