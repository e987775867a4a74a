/*
 * Android implementation of IBle built on a ScanCallback: it runs LE scans, connects one GATT
 * client, turns characteristic reads into awaitable tasks, polls a pedometer's clock on a timer
 * and forwards stored-record queries to Database. Most state is static, so every Ble instance,
 * GattCallback and GattCharacteristicHandler sees the same gatt connection, service list, device
 * lists and pending reads. The constructor must run before the static members are used, since it
 * sets the adapter, the shared _gattCallback and the SQLite store, and GattCharacteristicHandler
 * needs gattServices to be non-null before it is created.
 */
using System;
using Android.Content;
using Android.Bluetooth;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Selbetia.Ble.Abstractions;
using Android.Bluetooth.LE;
using Java.Util;
using Android.OS;
using Android.Runtime;

namespace Plugin.Selbetia.Ble
{
    /// <summary>
    /// Being its own ScanCallback, this object is what StartScan and StopScan receive, so
    /// OnScanResult and OnScanFailed below get the scan results.
    /// </summary>
    public class Ble : ScanCallback, IBle
    {

        /// <summary>
        /// Shared across instances; each constructor sets it from the system BluetoothManager, and
        /// the static ConnectToDeviceAsync relies on it.
        /// </summary>
        protected static BluetoothAdapter bleAdapter;
        protected BluetoothManager bleManager;
        /// <summary>
        /// Raw devices seen by the current scan, kept to one per address by OnScanResult; each scan
        /// start replaces the list.
        /// </summary>
        public static List<BluetoothDevice> Devices = new List<BluetoothDevice>();
        public bool isScanning
        {
            get; set;
        }

        public static GattCallback _gattCallback;
        public static BluetoothGatt bluetoothGatt = null;
        protected BluetoothLeScanner bleScanner;
        public static byte[] data;
        /// <summary>
        /// Pending characteristic reads keyed by UUID string, guarded by locking the dictionary
        /// itself in Read and ReadDone.
        /// </summary>
        public static Dictionary<string, TaskCompletionSource<byte[]>> reads = new Dictionary<string, TaskCompletionSource<byte[]>>();
        public static IList<BluetoothGattService> gattServices = null;
        public static List<GattCharacteristicHandler> allCharacteristic = new List<GattCharacteristicHandler>();
        public static BleDevice NotifyingDevice = null;
        public static List<BleDevice> NotifyingDevices = new List<BleDevice>();
        public static List<BleDevice> allDevices = new List<BleDevice>();

        public static int record_interval = 10;
        public static List<Data> Pedometer = new List<Data>();
        public static string Check_Sqlite_walkdata_string = "";
        public static string Check_Sqlite_sleepdata_string = "";
        public static bool IsPedometer = false;
        public static BleDevice PedometerDevice = null;

        /// <summary>
        /// Instance view of the static status, so every Ble object reports the same connection
        /// state.
        /// </summary>
        public AdapterConnectStatus AdapterConnectStatus
        {
            get { return IAdapterConnectStatus; }
        }

        public static AdapterConnectStatus IAdapterConnectStatus { get; set; }

        /// <summary>
        /// Passes straight through to Database.Userid, so the value is shared by all instances.
        /// </summary>
        public string UserId { get { return Database.Userid; } set { Database.Userid = value; } }

        public string BleLog { get { return log; } set { log = value; } }


        /// <summary>
        /// Resolves the adapter from the application context, creates the shared GattCallback bound
        /// to this instance, hooks and starts the 6-second timer, then opens SQLite.
        /// </summary>
        public Ble()
        {
            Context context = global::Android.App.Application.Context;
            bleManager = (BluetoothManager)context.GetSystemService("bluetooth");
            bleAdapter = bleManager.Adapter;
            _gattCallback = new GattCallback(this);
            bleScanner = bleAdapter.BluetoothLeScanner;
            IAdapterConnectStatus = AdapterConnectStatus.Disconnect;
            // Clears any earlier connection reference so ConnectToDeviceAsync and DisconnectDevice
            // start with no gatt.
            Ble.bluetoothGatt = null;
            Ble.timer.Elapsed += delegate (object sender, System.Timers.ElapsedEventArgs e)
            {
                Ble.HandleTimer();
            };
            Ble.timer.Start();
            Database.InitSqlite();
        }

        /// <summary>
        /// Both events start with an empty handler, so raising them with no subscribers does not
        /// throw.
        /// </summary>
        public event EventHandler<IDev> OnScanDevicesIn = (b, e) => { };
        public event EventHandler<AdapterConnectStatus> AdapterStatusChange = (b, e) => { };

        /// <summary>
        /// The Database call runs synchronously inside this async method; its result or exception
        /// is wrapped in the returned task, and the same holds for the query methods below.
        /// </summary>
        public async Task<List<BioDataFileList>> GetBioDataFileList(string uid, DateTime start, DateTime end)
        {
            return Database.GetSqlite_biodata_filelist(uid, start, end);
        }

        public async Task<List<BioDataFileList>> GetBioDataFileListlimit(string uid, int Limit, int Offset)
        {
            return Database.GetSqlite_biodata_filelist_l(uid, Limit, Offset);
        }

        public async Task<List<HealthDataFileList>> GetHealthDataFileList(string uid, DateTime start, DateTime end)
        {
            return Database.GetSqlite_healthdata_filelist(uid, start, end);
        }

        public async Task<List<HealthDataFileList>> GetHealthDataFileListlimit(string uid, int Limit, int Offset)
        {
            return Database.GetSqlite_healthdata_filelist_l(uid, Limit, Offset);
        }


        public async Task<List<Data>> SetSleepDataToSleeping(string uid, DateTime start, DateTime end)
        {
            return Database.SetSleepDataToSleeping(uid, start, end);
        }


        public async Task<List<WalkData>> GetWalkDataFile(string uid, DateTime start, DateTime end)
        {
            return Database.GetSqlite_Walkdata(uid, start, end);
        }

        public async Task<List<SleepData>> GetSleepDataFile(string uid, DateTime start, DateTime end)
        {
            return Database.GetSqlite_Sleepdata(uid, start, end);
        }

        public async Task<BioData> GetBioData(int id)
        {
            return Database.GetSqlite_biodata(id);
        }

        public async Task<BioData_byte> GetBioData_byte(int id)
        {
            return Database.GetSqlite_biodata_byte(id);
        }

        public async Task<HealthData> GetHealthData(int id)
        {
            return Database.GetSqlite_healthdata(id);
        }

        public void DeleteOldData(DateTime d)
        {
            Database.DeleteOldData(d);
        }


        /// <summary>
        /// Ticks every 6000 ms; HandleTimer acts on a tick only when timer_wait is true, a
        /// pedometer device is set and ECG is not open.
        /// </summary>
        public static System.Timers.Timer timer = new System.Timers.Timer(6000);
        public static bool timer_wait = false;
        public static bool is_ecg_open = false;

        private static void HandleTimer()
        {
            if (Ble.PedometerDevice != null && timer_wait && !is_ecg_open) {
                Ble.PedometerDevice.TimerReadRTC();
            }
        }

        /// <summary>
        /// Waits 6 s before applying the change, then starts or stops the timer and records b;
        /// being async void, it returns to the caller at the first await and cannot be awaited.
        /// </summary>
        public static async void timer_wait_change(bool b) {
            await Task.Delay(6000);
            if (b)
            {
                Ble.timer.Start();
            }
            else {
                Ble.timer.Stop(); 
            }
            Ble.timer_wait = b;
        }

        /// <summary>
        /// Stops scanning, drops the connection and replaces the shared lists with new empty ones;
        /// code still holding the old list objects keeps their old contents.
        /// </summary>
        public void Dispose()
        {
            this.StopScanningForDevices();
            if (Ble.bluetoothGatt != null)
            {
                Ble.DisconnectDevice();
            }
            Ble.IAdapterConnectStatus = AdapterConnectStatus.Disconnect;
            
            Ble.gattServices = null;
            Ble.data = null;
            Ble.Devices = new List<BluetoothDevice>();
            Ble.allCharacteristic = new List<GattCharacteristicHandler>();
            Ble.NotifyingDevices = new List<BleDevice>();
            Ble.NotifyingDevice = null;
            Ble.allDevices = new List<BleDevice>();
        }
        /// <summary>
        /// Maps code 1, 2 or 3 to Connected, Connecting or Disconnect and raises
        /// AdapterStatusChange; any other code raises nothing, and the stored IAdapterConnectStatus
        /// is not changed here.
        /// </summary>
        public void GattCallback(int type){
            if (type == 1) { AdapterStatusChange(this, AdapterConnectStatus.Connected); }
            if (type == 2) { AdapterStatusChange(this, AdapterConnectStatus.Connecting); }
            if (type == 3) { AdapterStatusChange(this, AdapterConnectStatus.Disconnect); }
        } 

        /// <summary>
        /// Address filter for OnScanResult; an empty string lets every result through.
        /// </summary>
        private string KnownDevice = "";
        /// <summary>
        /// Sets the filter before the isScanning check, so a call during a running scan narrows
        /// that scan to DeviceId without restarting it. Enable is requested when the adapter is
        /// off; the scan uses no filters, low-latency mode and a fresh Devices list.
        /// </summary>
        public void StartScanningKnownDevices(string DeviceId)
        {
            KnownDevice = DeviceId;
            if (!bleAdapter.IsEnabled)
            {
                bleAdapter.Enable();
            }
            if (this.isScanning)
            {
                return;
            }
            this.isScanning = true;
            Ble.Devices = new List<BluetoothDevice>();
            ScanSettings.Builder builder = new ScanSettings.Builder();
            builder.SetScanMode(ScanMode.LowLatency);
            ScanSettings settings = builder.Build();
            List<ScanFilter> filters = new List<ScanFilter>();
            bleScanner = bleAdapter.BluetoothLeScanner;
            bleScanner.StartScan(filters, settings, this);
        }
        /// <summary>
        /// 開始掃描所有裝置
        /// </summary>
        public void StartScanningForDevices()
        {
            // Clearing the filter comes first, so a running known-device scan widens to all
            // devices even though the early return skips a restart.
            KnownDevice = "";
            if (this.isScanning)
            {
                return;
            }
            this.isScanning = true;
            Ble.Devices = new List<BluetoothDevice>();
            ScanSettings.Builder builder = new ScanSettings.Builder();
            builder.SetScanMode(ScanMode.LowLatency);
            ScanSettings settings = builder.Build();
            List<ScanFilter> filters = new List<ScanFilter>();
            bleScanner = bleAdapter.BluetoothLeScanner;
            bleScanner.StartScan(filters, settings, this);
        }
        /// <summary>
        /// 停止掃描裝置
        /// </summary>
        public void StopScanningForDevices()
        {
            // Resets the flag and the filter so the next start call is not short-circuited.
            this.isScanning = false;
            KnownDevice = "";
            bleScanner = bleAdapter.BluetoothLeScanner;
            bleScanner.StopScan(this);
        }
        /// <summary>
        /// 取得偵測列表內裝置
        /// </summary>
        public async Task<IDev> GetKnownDevices(string DeviceId,int ConnectingSecond)
        {
            // Checks allDevices, not the raw Devices list, once per second for ConnectingSecond
            // seconds, and a value of zero or below becomes one check. Example: ConnectingSecond 3
            // with the device appearing after 1.5 s returns it on the second check at about 2 s.
            // The scan keeps running either way.
            this.StartScanningKnownDevices(DeviceId);
            if (ConnectingSecond <= 0) { ConnectingSecond = 1; }
            for (int i = 0; i < ConnectingSecond; i++)
            {
                await Task.Delay(1000);
                foreach (BleDevice dDevice in Ble.allDevices)
                {
                    if (dDevice.Id == DeviceId)
                    {
                        return dDevice;
                    }
                }
            }
            // On timeout a placeholder with empty name and address, zero signal strength and false
            // last argument comes back instead of null.
            return new BleDevice("", "", 0, false);

        }
        /// <summary>
        /// 偵測時回傳
        /// </summary>
        public override void OnScanResult([GeneratedEnum] ScanCallbackType callbackType, ScanResult result)
        {
            // During a known-device scan, results from any other address are dropped before
            // anything is recorded or raised.
            if (KnownDevice != "")
            {
                if (result.Device.Address != KnownDevice)
                {
                    return;
                }
            }

            base.OnScanResult(callbackType, result);
            // Devices keeps one entry per address, but the event below fires for every result,
            // repeats included, with the current RSSI.
            if (!DeviceExistsInDiscoveredList(result.Device))
            {
                Devices.Add(result.Device);
            }

            this.OnScanDevicesIn(this, new BleDevice(result.Device.Name, result.Device.Address, result.Rssi, true));
        }
        /// <summary>
        /// 開啟時發生錯誤
        /// </summary>
        public override void OnScanFailed([GeneratedEnum] ScanFailure errorCode)
        {
            // Clearing the flag lets a later start call try again; the failure code is not passed
            // on.
            this.isScanning = false;
        }

        protected bool DeviceExistsInDiscoveredList(BluetoothDevice device)
        {
            foreach (BluetoothDevice otherDevice in Ble.Devices)
            {
                if (device.Address == otherDevice.Address)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Acts only from Disconnect; setting Connecting before the 500 ms delay makes an
        /// overlapping call see Connecting and skip a second ConnectGatt. autoConnect is false, the
        /// transport is LE, and connection events go to the shared _gattCallback.
        /// </summary>
        public static async Task ConnectToDeviceAsync(BluetoothDevice device)
        {
            if (IAdapterConnectStatus == AdapterConnectStatus.Disconnect)
            {

                BluetoothDevice bluetoothDevice = Ble.bleAdapter.GetRemoteDevice(device.Address);
                IAdapterConnectStatus = AdapterConnectStatus.Connecting;
                await Task.Delay(500);
                Ble.bluetoothGatt = device.ConnectGatt
                   (
                       global::Android.App.Application.Context,
                       false,
                       Ble._gattCallback,
                       BluetoothTransports.Le
                    );
                IAdapterConnectStatus = AdapterConnectStatus.Connecting;
            }
        }
        /// <summary>
        /// Returns at once when there is no gatt; only a Connecting status is reset here, and a
        /// Connected status is left unchanged by this method.
        /// </summary>
        public static void DisconnectDevice()
        {
            if (Ble.bluetoothGatt == null)
            {
                return;
            }

            if (Ble.bluetoothGatt.Connect())
            {
                Ble.bluetoothGatt.Disconnect();
                if (Ble.IAdapterConnectStatus == AdapterConnectStatus.Connecting)
                {
                    Ble.IAdapterConnectStatus = AdapterConnectStatus.Disconnect;
                }

            }
        }

        /// <summary>
        /// 讀取特徵值，等到這個特徵值的回傳
        /// </summary>
        public static Task<byte[]> Read(BluetoothGattCharacteristic characteristic)
        {
            string uuid = characteristic.Uuid.ToString();
            TaskCompletionSource<byte[]> read;
            // Concurrent reads of the same UUID share one completion source, so both awaiters get
            // the value from a single ReadDone; RunContinuationsAsynchronously keeps awaiting code
            // off the thread that calls ReadDone.
            lock (reads)
            {
                if (!reads.TryGetValue(uuid, out read))
                {
                    read = reads[uuid] = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                }
            }
            // If the request is refused, the task completes at once with null instead of waiting;
            // bluetoothGatt must be set before calling.
            if (!Ble.bluetoothGatt.ReadCharacteristic(characteristic))
            {
                ReadDone(uuid, null);
            }
            return read.Task;
        }

        /// <summary>
        /// Removes the pending entry under the lock and completes it outside; an unknown UUID is
        /// ignored, and TrySetResult makes a second completion harmless.
        /// </summary>
        public static void ReadDone(string uuid, byte[] value)
        {
            TaskCompletionSource<byte[]> read;
            lock (reads)
            {
                if (reads.TryGetValue(uuid, out read)) { reads.Remove(uuid); }
            }
            if (read != null) { read.TrySetResult(value); }
        }

        /// <summary>
        /// Matches GATT-connected addresses against allDevices; with several matches the last one
        /// wins, and null comes back when none match.
        /// </summary>
        public IDev ShowConnectedDevices()
        {
            BleDevice o = null;
            var connectDevices = this.bleManager.GetConnectedDevices(ProfileType.Gatt);
            for (int i = 0; i < connectDevices.Count; i++)
            {
                for (int j = 0; j < Ble.allDevices.Count; j++)
                {
                    if (Ble.allDevices[j].Id == connectDevices[i].Address)
                    {
                        o = Ble.allDevices[j];
                    }
                }
            }
            return o;
        }

        public static string StatusText;
        public static string log = "";

        public static List<string> PendingMessages = new List<string>();
        public static int raw_data_count = 0;

        public static int raw_data_ms = 0;

    }
}
