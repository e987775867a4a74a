/*
 * Adapter-level contract that scans for devices, reports each result as an IDev through
 * OnScanDevicesIn, and exposes adapter connection state both as a property and through
 * AdapterStatusChange. It also queries stored measurements for a user id, returning file lists
 * whose FileId values feed the per-file getters.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Plugin.Selbetia.Ble.Abstractions
{
    public interface IBle
    {
        bool isScanning { get; }
        string BleLog { get; set; }
        Task<IDev> GetKnownDevices(string DeviceId, int ConnectingSecond);
        void StartScanningKnownDevices(string DeviceId);
        void StartScanningForDevices();
        void StopScanningForDevices();
        IDev ShowConnectedDevices();

        /// <summary>
        /// Declared directly rather than through IDisposable, so a using statement cannot be
        /// applied to an IBle reference.
        /// </summary>
        void Dispose();

        event EventHandler<IDev> OnScanDevicesIn;
        event EventHandler<AdapterConnectStatus> AdapterStatusChange;
        AdapterConnectStatus AdapterConnectStatus { get; }
        string UserId { get; set; }
        void DeleteOldData(DateTime d);

        /// <summary>
        /// File lists come in two forms: filtered by start and end dates, or paged with Limit and
        /// Offset in the ...limit variants.
        /// </summary>
        Task<List<BioDataFileList>> GetBioDataFileList(string uid, DateTime start, DateTime end);
        Task<List<HealthDataFileList>> GetHealthDataFileList(string uid, DateTime start, DateTime end);
        Task<List<BioDataFileList>> GetBioDataFileListlimit(string uid, int Limit, int Offset);
        Task<List<HealthDataFileList>> GetHealthDataFileListlimit(string uid, int Limit, int Offset);
        Task<List<WalkData>> GetWalkDataFile(string uid, DateTime start, DateTime end);
        Task<List<SleepData>> GetSleepDataFile(string uid, DateTime start, DateTime end);
        Task<List<Data>> SetSleepDataToSleeping(string uid, DateTime start, DateTime end);
        /// <summary>
        /// FileId comes from a BioDataFileList entry; GetHealthData takes one from
        /// HealthDataFileList.
        /// </summary>
        Task<BioData_byte> GetBioData_byte(int FileId);
        Task<BioData> GetBioData(int FileId);
        Task<HealthData> GetHealthData(int FileId);
    }
}
