/*
 * Per-device contract covering connect and disconnect, clock read and write, version, pedometer
 * and battery reads, and notification streams. After a Selbetia notify call starts a stream, its
 * samples arrive through the matching event rather than through the returned task, which yields
 * only a bool.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Plugin.Selbetia.Ble.Abstractions
{
    public interface IDev
    {
        string Name { get; }
        string Id { get; }
        int Rssi { get; }
        bool CanConnect { get; }

        void ConnectToDevice();
        void DisconnectDevice();
        void Dispose();

        void ReopenEcgPpg();
        void ReopenHealth();
        Task<DateTime> SelbetiaReadRealTimeClock();
        void SelbetiaWriteRealTimeClock(DateTime D);
        Task<string> SelbetiaReadDeviceVersion();
        Task<List<Data>> SelbetiaReadPedometer();
        Task<int> SelbetiaReadBattery();
        void QuickCloseNotify();
        Task<bool> SelbetiaNotifyEcgPpg(bool Notify, SampleRateDraw rate, bool IsSaveData);
        Task<bool> SelbetiaNotifyHealth(bool Notify, bool Filter, bool IsSaveData, int time);
        void SelbetiaNotifyBatteryStatus(bool Notify);

        Task<AllData> GetLatestMeasureData();

        /// <summary>
        /// Only this event uses EventHandler with a sender; the other three use custom delegates
        /// that pass just the values.
        /// </summary>
        event EventHandler<bool> QuickFingerTriggerEvent;
        event EcgPpgDelegate SelbetiaNotifyEcgPpgEvent;
        event HrSpo2BpDelegate SelbetiaNotifyHealthEvent;
        event BatteryStatusDelegate BatteryStatusEvent;
    }
}
