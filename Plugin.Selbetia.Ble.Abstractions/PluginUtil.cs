/*
 * Result types in the global namespace: Data pairs a timestamp with step, quality and a string
 * form, and is returned by the pedometer read and the sleep update query; AllData bundles one
 * latest measurement.
 */
using System;

public class Data
{
    public DateTime DateTime;
    public int Step;
    public int Quality;
    public string Step_byte;
}

public class AllData
{
    /// <summary>
    /// DateTime is a public field while the other members are auto-properties, so tools that read
    /// only properties skip it.
    /// </summary>
    public DateTime DateTime;
    public byte[] ir_all { get; set; }
    public byte[] ppg_all { get; set; }
    public byte[] ecg_all { get; set; }
    public byte[] ir_hight { get; set; }
    public byte[] ir_low { get; set; }
    public byte[] ppg_hight { get; set; }
    public byte[] ppg_low { get; set; }
    public byte[] ecg_hight { get; set; }
    public byte[] ecg_low { get; set; }
    public int HR { get; set; }
    public int SPO2 { get; set; }
    public int SYS { get; set; }
    public int DIA { get; set; }
}
