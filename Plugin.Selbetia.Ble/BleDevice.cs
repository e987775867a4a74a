/*
 * Drives one BLE wearable over a GATT connection held in the static Ble class. It finds the
 * device's characteristics by UUID, writes commands and the clock, reads battery, version, clock
 * and pedometer data, and turns notifications on and off. A measurement runs in two stages:
 * starting ECG/PPG or health mode only turns on finger-detection notifications, and the first
 * finger packet then turns on the raw-data or heart-rate characteristic, chosen by
 * check_finger_type. The *_f handlers take incoming packet bytes, fill byte buffers or averaging
 * lists and raise the public events; the stop calls can then save results through Database.
 * QuickInit must run before any characteristic is used, and clearing isinit forces a fresh scan of
 * Ble.gattServices.
 */
using Android.Bluetooth;
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Java.Util;
using System.Threading.Tasks;
using Plugin.Selbetia.Ble.Abstractions;

namespace Plugin.Selbetia.Ble
{
    /// <summary>
    /// One instance stands for one scanned peripheral. Every instance registers itself in
    /// Ble.allDevices, and GATT traffic goes through the single shared Ble.bluetoothGatt.
    /// </summary>
    public class BleDevice : IDev
    {
        #region about connect and other
        /// <summary>
        /// Guards QuickInit so the characteristic scan runs once. Callers set it back to false when
        /// a needed characteristic is still null, so the next QuickInit scans again.
        /// </summary>
        private Boolean isinit = false;
        /// <summary>
        /// Sample clock for the ECG/PPG stream. It grows by 5 for each six-byte sample in
        /// set_ecg_data and is zeroed when SelbetiaNotifyEcgPpg is called.
        /// </summary>
        private int EcgPpgMillisecond = 0;
        /// <summary>
        /// Counts the 11-byte health packets since health mode started. QuickHRSPO2BPEvent_f
        /// compares it with SelbetiaNotifyHealth_time to decide when the result is final.
        /// </summary>
        private int seg = 0;
        /// <summary>
        /// Final health values set when seg reaches the threshold. They stay until a stop call
        /// saves them or GetLatestMeasureData hands them out.
        /// </summary>
        private int HR_fi = 0;
        private int SPO2_fi = 0;
        private int SYS_fi = 0;
        private int DIA_fi = 0;

        /// <summary>
        /// Client-configuration descriptors are cached here on first use by Notify. StopNotify only
        /// writes to a cached descriptor, and ConnectToDevice clears the cache so it is fetched
        /// again on a new connection.
        /// </summary>
        private BluetoothGattDescriptor descriptor_rtc;
        private BluetoothGattDescriptor descriptor_finger;
        private BluetoothGattDescriptor descriptor_rawdata;
        private BluetoothGattDescriptor descriptor_hr;
        private BluetoothGattDescriptor descriptor_config;
        public bool CanConnect { get; set; } = false;
        public string Name { get; set; }
        public int Rssi { get; set; }
        public string Id { get; set; }

        // Plugin.Selbetia service Characteristic
        private BluetoothGattCharacteristic Battery;
        public BluetoothGattCharacteristic PedometerCharacteristic;

        public BluetoothGattCharacteristic RealTimeClockCharacteristic;
        private BluetoothGattCharacteristic finger;
        private BluetoothGattCharacteristic rawdata;
        private BluetoothGattCharacteristic hr;
        private BluetoothGattCharacteristic config;
        private BluetoothGattCharacteristic version;
        /// <summary>
        /// Tracks whether each notification was turned on through this object. The start paths use
        /// these flags to skip repeat enables.
        /// </summary>
        private Boolean Finger_IisNotify = false;
        private Boolean rawdata_IisNotify = false;
        private Boolean hr_IisNotify = false;
        private Boolean config_IisNotify = false;
        /// <summary>
        /// Counts finger packets since the finger trigger was last armed. Only the packet that
        /// finds it at 0 raises QuickFingerTriggerEvent and opens the data stream.
        /// </summary>
        private int check_finger = 0;
        /// <summary>
        /// 0 means no measurement is pending. It chooses which characteristic
        /// QuickFingerTriggerEvent_f turns on: rawdata for 1, hr for 3-type notify for 2.
        /// </summary>
        private int check_finger_type = 0;        //1=ecg 2=health
        private Boolean Filter = false;

        /// <summary>
        /// Valid health readings gathered during one health run. SelbetiaNotifyHealth replaces
        /// these lists each time it is called, whether starting or stopping.
        /// </summary>
        private List<Int32> HR_li = new List<Int32>();
        private List<Int32> SPO2_li = new List<Int32>();
        private List<Int32> SYS_li = new List<Int32>();
        private List<Int32> DIA_li = new List<Int32>();

        public BluetoothDevice mDevice = null;

        public event EcgPpgDelegate SelbetiaNotifyEcgPpgEvent;
        public event HrSpo2BpDelegate SelbetiaNotifyHealthEvent;
        public event BatteryStatusDelegate BatteryStatusEvent;
        /// <summary>
        /// Starts with a no-op handler, so Invoke works even when nobody has subscribed.
        /// </summary>
        public event EventHandler<Boolean> QuickFingerTriggerEvent = (b, e) => { };
        /// <summary>
        /// Set when an ECG/PPG run starts and cleared after one save. This limits each start to at
        /// most one Database.SaveSqlite_biodata call.
        /// </summary>
        private Boolean is_bio_save_data = false;

        /// <summary>
        /// Per-sample byte buffers filled by set_ecg_data. The *_hight and *_low lists hold one
        /// byte per sample each, while the *_all lists interleave high then low, two bytes per
        /// sample.
        /// </summary>
        public List<Byte> ir_hight = new List<Byte>();
        public List<Byte> ir_low = new List<Byte>();
        public List<Byte> ppg_hight = new List<Byte>();
        public List<Byte> ppg_low = new List<Byte>();
        public List<Byte> ecg_hight = new List<Byte>();
        public List<Byte> ecg_low = new List<Byte>();
        public List<Byte> ir_all = new List<Byte>();
        public List<Byte> ppg_all = new List<Byte>();
        public List<Byte> ecg_all = new List<Byte>();
        /// <summary>
        /// Running sums and sample count used to average samples between event emissions when
        /// sp_rate is not 5.
        /// </summary>
        private double count = 0, sum_ir = 0, sum_ecg = 0, sum_ppg = 0;
        private int ecg = 0, ppg = 0, ir = 0;
        /// <summary>
        /// Emission period in EcgPpgMillisecond units: 5, 10 or 20, set from SampleRateDraw. With 5
        /// every sample is emitted raw.
        /// </summary>
        public int sp_rate = 10;

        /// <summary>
        /// Number of health packets needed before the averaged result is final and health mode
        /// stops itself. A health start replaces it with its time argument.
        /// </summary>
        public int SelbetiaNotifyHealth_time = 7;
        #endregion
        /// <summary>
        /// Looks up the matching Android device by comparing the given id with each known device's
        /// Address. If nothing matches, mDevice stays null.
        /// </summary>
        public BleDevice(string name, string uuid, int rssi, Boolean canconnect)
        {
            Ble.allDevices.Add(this);
            Name = name;
            CanConnect = canconnect;


            Id = uuid;
            Rssi = rssi;
            foreach (BluetoothDevice BlueDevice in Ble.Devices)
            {
                if (Id == BlueDevice.Address)
                {
                    mDevice = BlueDevice;
                    break;
                }
            }
        }

        /// <summary>
        /// Scans every characteristic of every service in Ble.gattServices and keeps the first
        /// match for each UUID. The == null checks keep earlier matches from being overwritten on a
        /// rescan. config and version test the same UUID, so both end up holding the same
        /// characteristic.
        /// </summary>
        public void QuickInit()
        {
            if (isinit == true)
            {
                return;
            }
            // Set before the scan runs, so a repeated call returns at once even if the scan found
            // nothing. Callers reset the flag in that case.
            isinit = true;
            Database.deviceid = Name;
            foreach (BluetoothGattService gattService in Ble.gattServices)
            {
                foreach (BluetoothGattCharacteristic characteristic in gattService.Characteristics)
                {
                    // Matches on the lower-case string form of the UUID that Java's UUID.toString
                    // returns.
                    if (characteristic.Uuid.ToString() == "00000000-0000-1000-8000-00805f9b34f7" && RealTimeClockCharacteristic == null)
                    {
                        RealTimeClockCharacteristic = characteristic;
                    }
                    if (characteristic.Uuid.ToString() == "00000000-0000-1000-8000-00805f9b34f5" && finger == null)
                    {
                        finger = characteristic;
                    }
                    if (characteristic.Uuid.ToString() == "00000000-0000-1000-8000-00805f9b34f3" && rawdata == null)
                    {
                        rawdata = characteristic;
                    }
                    if (characteristic.Uuid.ToString() == "00000000-0000-1000-8000-00805f9b34f1" && hr == null)
                    {
                        hr = characteristic;
                    }
                    if (characteristic.Uuid.ToString() == "00000000-0000-1000-8000-00805f9b34ff" && config == null)
                    {
                        config = characteristic;
                    }
                    if (characteristic.Uuid.ToString() == "00000000-0000-1000-8000-00805f9b34ff" && version == null)
                    {
                        version = characteristic;
                    }
                    // 2a19 is the standard Battery Level characteristic, which SelbetiaReadBattery
                    // reads as a single byte.
                    if (characteristic.Uuid.ToString() == "00002a19-0000-1000-8000-00805f9b34fb" && Battery == null)
                    {
                        Battery = characteristic;
                    }

                    if (characteristic.Uuid.ToString() == "a250df79-1b6e-47d0-906d-0069e61a4a3a" && PedometerCharacteristic == null)
                    {
                        PedometerCharacteristic = characteristic;
                    }
                }
            }
        }

        #region ble method
        /// <summary>
        /// Pulls pedometer records into the shared Ble.Pedometer list. It first sets the device
        /// clock to now, starts the read and fetches the version, then polls once a second. The
        /// polling stops early when nothing has arrived by the fourth second or when
        /// Ble.IsPedometer is cleared. The longest wait is 100 polls of one second each.
        /// </summary>
        public async Task<List<Data>> SelbetiaReadPedometer()
        {
            try
            {
                QuickInit();
                if (PedometerCharacteristic != null)
                {
                    // A transfer is already running, so this call returns an empty list and leaves
                    // the running transfer to fill Ble.Pedometer.
                    if (Ble.IsPedometer)
                    {
                        return new List<Data>();
                    }
                    // This is async void and cannot be awaited. The 500 ms delay gives the clock
                    // write time before the read goes out on the same GATT connection.
                    SelbetiaWriteRealTimeClock(DateTime.Now);
                    await Task.Delay(500);

                    Ble.bluetoothGatt.ReadCharacteristic(PedometerCharacteristic);
                    // The version read may also update Ble.record_interval from byte 9.
                    await SelbetiaReadDeviceVersion();
                    Ble.PedometerDevice = this;

                    Ble.Check_Sqlite_walkdata_string = "";
                    Ble.Check_Sqlite_sleepdata_string = "";
                    Ble.IsPedometer = true;
                    Ble.Pedometer = new List<Data>();
                    // Example: at i = 3, four seconds in, an empty Pedometer list ends the loop.
                    // The RTC is re-read at i = 0, 6, 12 and so on.
                    for (int i = 0; i < 100; i++)
                    {
                        await Task.Delay(1000);
                        if (i % 6 == 0)
                        {
                            TimerReadRTC();
                        }
                        if ((i > 2 && Ble.Pedometer.Count == 0) || !Ble.IsPedometer)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // The pedometer characteristic is missing, so the next QuickInit scans again.
                    // The method then returns Ble.Pedometer as it currently stands.
                    isinit = false;
                }
            }
            catch (Exception ec)
            {
                return new List<Data>();
            }
            return Ble.Pedometer;
        }
        /// <summary>
        /// Prepares a new connection. Each cached characteristic, cached descriptor and the shared
        /// service list is dropped so QuickInit and Notify look them up again for the new GATT
        /// session, and then the connect is handed to Ble.
        /// </summary>
        public void ConnectToDevice()
        {
            if (CanConnect == false)
            {
                return;
            }
            Ble.PedometerDevice = this;
            isinit = false;
            Ble.gattServices = null;

            descriptor_rtc = null;
            descriptor_finger = null;
            descriptor_rawdata = null;
            descriptor_hr = null;
            descriptor_config = null;


            Battery = null;
            PedometerCharacteristic = null;
            RealTimeClockCharacteristic = null;
            finger = null;
            rawdata = null;
            hr = null;
            config = null;
            version = null;

            Ble.ConnectToDeviceAsync(mDevice);
        }
        /// <summary>
        /// Reads a decimal-looking text as hexadecimal, so each pair of digits lands in one nibble
        /// pair. Example: "59" becomes 0x59 (89), and "12" becomes 0x12. Text that does not parse,
        /// or a value over 255, gives 0.
        /// </summary>
        public Byte string_to_byte(string time)
        {
            try
            {
                return Convert.ToByte(Convert.ToInt32(time, 16));
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Sends the clock as seven bytes: century, year within century, month, day, hour, minute,
        /// second. Each byte is encoded by string_to_byte, so the hex digits read the same as the
        /// decimal field. SelbetiaReadRealTimeClock reverses this.
        /// </summary>
        public async void SelbetiaWriteRealTimeClock(DateTime D)
        {
            try
            {
                if (CanConnect == false)
                {
                    return;
                }
                QuickInit();
                // Rescans once after 500 ms in case the services were not ready on the first scan.
                if (RealTimeClockCharacteristic == null)
                {
                    await Task.Delay(500);
                    isinit = false;
                    QuickInit();
                }

                if (RealTimeClockCharacteristic != null)
                {
                    var time = D.ToString("yyyy:MM:dd:HH:mm:ss").Split(':');
                    // The four-digit year is split into its first two and last two digits so each
                    // pair fits one byte.
                    var year = time[0].Substring(0, 2);
                    var year1 = time[0].Substring(2);
                    Byte[] values = { string_to_byte(year), string_to_byte(year1), string_to_byte(time[1]), string_to_byte(time[2]), string_to_byte(time[3]), string_to_byte(time[4]), string_to_byte(time[5]) };

                    RealTimeClockCharacteristic.SetValue(values);
                    Ble.bluetoothGatt.WriteCharacteristic(RealTimeClockCharacteristic);
                }
            }
            catch (Exception ec)
            {

            }
        }
        /// <summary>
        /// Writes the fixed two-byte command shown below to the given characteristic.
        /// SelbetiaReadDeviceVersion calls it on the version characteristic before reading it.
        /// </summary>
        public async void Write(BluetoothGattCharacteristic characteristic)
        {
            try
            {
                if (CanConnect == false)
                {
                    return;
                }
                QuickInit();
                if (characteristic == null)
                {
                    await Task.Delay(500);
                    isinit = false;
                    QuickInit();
                }



                Byte[] value = { 0x5a, 0xA5 };

                characteristic.SetValue(value);
                Ble.bluetoothGatt.WriteCharacteristic(characteristic);
            }
            catch (Exception ec)
            {

            }
        }
        /// <summary>
        /// Returns the level byte when the read gives exactly one byte, and 0 otherwise. A missing
        /// characteristic leaves data null, so it too ends in the catch and returns 0.
        /// </summary>
        public async Task<int> SelbetiaReadBattery()
        {
            try
            {
                if (CanConnect == false)
                {
                    return 0;
                }
                QuickInit();
                // Starts as a finished task holding null, so the await below works on both
                // branches.
                Task<byte[]> read = Task.FromResult<byte[]>(null);
                if (Battery != null)
                {
                    // Ble.Read takes the value through the shared Ble.data slot, which is cleared
                    // first.
                    Ble.data = null;
                    read = Ble.Read(Battery);
                }
                else
                {
                    isinit = false;
                }

                var data = await read;
                if (data.Length == 1)
                {
                    return data[0];
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception ec)
            {
                return 0;
            }
        }
        /// <summary>
        /// Sends the command write, waits 500 ms because Write cannot be awaited, then reads the
        /// characteristic back. Bytes 6 and 7 become the version text. Example: bytes 1 and 12 give
        /// "1.12". Replies of 7 bytes or fewer, and any failure, give "".
        /// </summary>
        public async Task<String> SelbetiaReadDeviceVersion()
        {
            try
            {
                if (CanConnect == false)
                {
                    return "";
                }
                QuickInit();
                Write(version);
                await Task.Delay(500);
                QuickInit();
                Task<byte[]> read = Task.FromResult<byte[]>(null);
                if (version != null)
                {
                    Ble.data = null;
                    read = Ble.Read(version);
                }
                else
                {
                    isinit = false;
                }

                var data = await read;
                // A non-zero byte 9 replaces Ble.record_interval. A zero leaves the shared value
                // unchanged.
                if (data.Length > 9)
                {
                    if (data[9] > 0)
                    {
                        Ble.record_interval = data[9];
                    }
                }
                if (data.Length > 7)
                {
                    return data[6] + "." + data[7];
                }
                else
                {
                    return "";
                }
            }
            catch (Exception ec)
            {
                return "";
            }
        }
        /// <summary>
        /// Starts an RTC read without waiting for its value. The start paths and the pedometer loop
        /// call it.
        /// </summary>
        public void TimerReadRTC()
        {
            QuickInit();
            if (RealTimeClockCharacteristic != null)
            {
                Ble.bluetoothGatt.ReadCharacteristic(RealTimeClockCharacteristic);
            }
            else
            {
                isinit = false;
            }
        }
        /// <summary>
        /// Rebuilds the time from the seven bytes written by SelbetiaWriteRealTimeClock. Each byte
        /// is printed as two hex digits, so 0x12 becomes "12" and is read as 12. Bytes 0 and 1 are
        /// joined into the year. Any other length, or a failed parse, gives DateTime.Now.
        /// </summary>
        public async Task<DateTime> SelbetiaReadRealTimeClock()
        {
            try
            {
                QuickInit();
                Task<byte[]> read = Task.FromResult<byte[]>(null);
                if (RealTimeClockCharacteristic != null)
                {
                    Ble.data = null;
                    read = Ble.Read(RealTimeClockCharacteristic);
                }
                else
                {
                    isinit = false;
                }

                var data = await read;
                if (data.Length == 7)
                {
                    String[] strArr = BitConverter.ToString(data).Split('-');

                    var dt = DateTime.ParseExact(strArr[3] + "/" + strArr[2] + "/" + strArr[0] + strArr[1] + " " + strArr[4] + ":" + strArr[5] + ":" + strArr[6]
                        , "dd/MM/yyyy HH:mm:ss", null);
                    return dt;
                }
                else
                {
                    return DateTime.Now;
                }
            }
            catch (Exception ec)
            {
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Same as QuickFingerTriggerNotify(false); it turns off finger-detection notifications.
        /// </summary>
        public void QuickCloseNotify()
        {
            QuickFingerTriggerNotify(false);
        }

        /// <summary>
        /// Turns finger-detection notifications on (n true) or off (n false). Enabling is skipped
        /// when Finger_IisNotify already says on. Disabling writes disable, enable, disable, each
        /// after Notify or StopNotify's 400 ms delay. Because StopNotify skips a descriptor that
        /// was never cached, the middle Notify makes sure the final StopNotify really writes a
        /// disable.
        /// </summary>
        public async void QuickFingerTriggerNotify(Boolean n)
        {
            if (CanConnect == false)
            {
                return;
            }
            QuickInit();
            if (finger == null)
            {
                await Task.Delay(500);
                isinit = false;
                QuickInit();
            }
            if (finger != null)
            {
                if (n)
                {
                    if (Finger_IisNotify == false)
                    {
                        await Notify(finger, 1);
                        Ble.is_ecg_open = false;
                        Finger_IisNotify = true;
                    }
                }
                else
                {
                    await StopNotify(finger, 1);
                    await Notify(finger, 1);
                    await StopNotify(finger, 1);
                    Ble.is_ecg_open = false;
                    Finger_IisNotify = false;
                }
            }
        }
        /// <summary>
        /// With n true it clears the sample buffers and arms the finger trigger in mode 1; the raw
        /// stream itself is turned on later by QuickFingerTriggerEvent_f. With n false it turns off
        /// the raw stream and finger trigger, logs the pending messages, and saves the buffered
        /// samples once if all three have data and issavedata is true. It returns false when the
        /// device cannot connect or rawdata is missing.
        /// </summary>
        public async Task<Boolean> SelbetiaNotifyEcgPpg(Boolean n, SampleRateDraw rate, Boolean issavedata)
        {
            try
            {
                // sp_rate is set before the CanConnect check, so even a call that fails changes
                // the averaging period for later samples.
                if (rate == SampleRateDraw.draw200ms)
                {
                    sp_rate = 20;
                }
                if (rate == SampleRateDraw.draw100ms)
                {
                    sp_rate = 10;
                }
                if (rate == SampleRateDraw.draw50ms)
                {
                    sp_rate = 5;
                }
                if (CanConnect == false)
                {
                    return false;
                }
                EcgPpgMillisecond = 0;
                QuickInit();
                if (rawdata != null)
                {
                    if (n == true)
                    {
                        // When the raw stream is already marked on, this branch is skipped and the
                        // method falls through to return false.
                        if (rawdata_IisNotify == false)
                        {
                            TimerReadRTC();
                            Ble.is_ecg_open = true;
                            ir_hight.Clear();
                            ir_low.Clear();
                            ppg_hight.Clear();
                            ppg_low.Clear();
                            ecg_hight.Clear();
                            ecg_low.Clear();
                            ir_all.Clear();
                            ppg_all.Clear();
                            ecg_all.Clear();

                            // Each buffer is both cleared and replaced, so any list a caller is
                            // still holding ends up empty too.
                            ir_hight = new List<byte>();
                            ir_low = new List<byte>();
                            ppg_hight = new List<byte>();
                            ppg_low = new List<byte>();
                            ecg_hight = new List<byte>();
                            ecg_low = new List<byte>();
                            ir_all = new List<byte>();
                            ppg_all = new List<byte>();
                            ecg_all = new List<byte>();

                            Ble.PendingMessages = new List<String>();
                            Ble.raw_data_count = 0;
                            Ble.raw_data_ms = 0;
                            Ble.log = Ble.log + DateTime.Now.ToString("HH:mm:ss") + "----進入ecg量測----\n";
                            // Finger notifications already on means another measurement owns the
                            // trigger. The buffers have already been reset, but no new run starts.
                            if (Finger_IisNotify == true)
                            {
                                return false;
                            }
                            else
                            {
                                check_finger_type = 1;                             //1=生理訊號   2=健康訊號
                                check_finger = 0;                                   //檔邊幾輪要量測
                                is_bio_save_data = true;
                                QuickFingerTriggerNotify(true);
                            }
                            return true;
                        }
                    }
                    else
                    {
                        // check_finger_type 0 makes any later finger packet only increase the
                        // counter without opening a stream.
                        TimerReadRTC();
                        Ble.is_ecg_open = true;
                        check_finger_type = 0;                             //1=生理訊號   2=健康訊號
                        check_finger = 0;
                        await StopNotify(rawdata, 2);
                        rawdata_IisNotify = false;

                        await Task.Delay(500);
                        QuickFingerTriggerNotify(false);
                        String content = String.Join(",", Ble.PendingMessages.ToArray());
                        Ble.log = Ble.log + content;
                        if (ir_hight.Count > 0 && ppg_hight.Count > 0 && ecg_hight.Count > 0 && is_bio_save_data == true && issavedata)
                        {
                            is_bio_save_data = false;
                            // The arrays are copied before the lists are cleared below, so the
                            // saved data is not affected by the reset.
                            var new_ir_hight = ir_hight.ToArray();
                            var new_ir_low = ir_low.ToArray();
                            var new_ppg_hight = ppg_hight.ToArray();
                            var new_ppg_low = ppg_low.ToArray();
                            var new_ecg_hight = ecg_hight.ToArray();
                            var new_ecg_low = ecg_low.ToArray();
                            Database.SaveSqlite_biodata(DateTime.Now, 0, "", new_ir_hight, new_ir_low, new_ppg_hight, new_ppg_low, new_ecg_hight, new_ecg_low, true);

                            ir_hight.Clear();
                            ir_low.Clear();
                            ppg_hight.Clear();
                            ppg_low.Clear();
                            ecg_hight.Clear();
                            ecg_low.Clear();
                            ir_all.Clear();
                            ppg_all.Clear();
                            ecg_all.Clear();

                            ir_all = new List<byte>();
                            ppg_all = new List<byte>();
                            ecg_all = new List<byte>();

                            ir_hight = new List<byte>();
                            ir_low = new List<byte>();
                            ppg_hight = new List<byte>();
                            ppg_low = new List<byte>();
                            ecg_hight = new List<byte>();
                            ecg_low = new List<byte>();
                        }
                        return true;
                    }
                }
                else
                {
                    isinit = false;
                }
                return false;
            }
            catch (Exception ec)
            {
                return false;
            }
        }
        /// <summary>
        /// Always writes the fixed 10-byte config command first and waits 500 ms, then resets the
        /// averaging lists. With n true it arms the finger trigger in mode 2 and stores time as the
        /// packet threshold. With n false it turns off hr and the finger trigger, then saves the
        /// four final values when seg reached the threshold, all are non-zero and issavedata is
        /// true. The f argument only sets Filter.
        /// </summary>
        public async Task<Boolean> SelbetiaNotifyHealth(Boolean n,Boolean f, Boolean issavedata,int time)
        {
            try
            {
                if (CanConnect == false)
                {
                    return false;
                }
                QuickInit();

                var configValue = new byte[] { 0xb4, 0x4b, 0x82, 0x50, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                // config is not null-checked here. If it was not found, the exception is caught
                // and the method returns false.
                config.SetValue(configValue);
                Ble.bluetoothGatt.WriteCharacteristic(config);
                await Task.Delay(500);
                HR_li = new List<Int32>();
                SPO2_li = new List<Int32>();
                SYS_li = new List<Int32>();
                DIA_li = new List<Int32>();
                Filter = false;
                if (hr != null)
                {
                    if (n == true)
                    {
                        if (hr_IisNotify == false)
                        {
                            TimerReadRTC();
                            Ble.is_ecg_open = true;
                            // Finger notifications already on block a new health run. The same
                            // guard exists in the ECG/PPG start.
                            if (Finger_IisNotify == true)
                            {
                                return false;
                            }
                            else
                            {
                                seg = 0;
                                HR_fi = 0;
                                SPO2_fi = 0;
                                SYS_fi = 0;
                                DIA_fi = 0;
                                check_finger_type = 2;                             //1=生理訊號   2=健康訊號
                                check_finger = 0;                                   //檔邊幾輪要量測
                                Filter = f;
                                Ble.log = Ble.log + DateTime.Now.ToString("HH:mm:ss") + "----進入健康量測----\n";
                                SelbetiaNotifyHealth_time = time;
                                QuickFingerTriggerNotify(true);
                            }
                            return true;
                        }
                    }
                    else
                    {
                        TimerReadRTC();
                        Ble.is_ecg_open = true;
                        check_finger_type = 0;                             //1=生理訊號   2=健康訊號
                        check_finger = 0;
                        await StopNotify(hr, 3);
                        hr_IisNotify = false;

                        // Waits 1000 ms here, against 500 ms on the ECG/PPG stop path, before the
                        // finger trigger is closed.
                        await Task.Delay(1000);
                        QuickFingerTriggerNotify(false);

                        // The automatic stop from QuickHRSPO2BPEvent_f passes issavedata false and
                        // keeps seg and the final values, so a later stop call with issavedata
                        // true can still save them.
                        if (seg >= SelbetiaNotifyHealth_time && HR_fi != 0 && SPO2_fi != 0 && SYS_fi != 0 && DIA_fi != 0 && issavedata)
                        {
                            Database.SaveSqlite_healthdata(DateTime.Now, 0, "", HR_fi.ToString(), SPO2_fi.ToString(), SYS_fi.ToString(), DIA_fi.ToString(), true);
                            seg = 0;
                            HR_fi = 0;
                            SPO2_fi = 0;
                            SYS_fi = 0;
                            DIA_fi = 0;
                        }
                        return true;
                    }
                }
                else
                {
                    isinit = false;
                }
                return false;
            }
            catch (Exception ec)
            {
                return false;
            }
        }
        //配置
        public async void SelbetiaNotifyBatteryStatus(Boolean n)
        {
            if (CanConnect == false)
            {
                return;
            }
            QuickInit();
            if (config == null)
            {
                await Task.Delay(500);
                isinit = false;
                QuickInit();
            }
            if (config != null)
            {
                if (n == true)
                {
                    if (config_IisNotify == false)
                    {
                        await Notify(config, 4);
                        config_IisNotify = true;
                    }
                }
                else
                {
                    await StopNotify(config, 4);
                    config_IisNotify = false;
                }
            }
        }
        #endregion
        #region Notify
        /// <summary>
        /// Waits 400 ms, registers this device as the notifying one, then turns on notification
        /// locally and writes the enable value into the characteristic's 2902 client-configuration
        /// descriptor. type picks the slot: 1 finger, 2 rawdata, 3 hr, 4 config; any other value
        /// only registers the device. Once a slot's descriptor is cached, the Characteristic
        /// argument is no longer used for that slot.
        /// </summary>
        public async Task Notify(BluetoothGattCharacteristic Characteristic, int type)
        {
            await Task.Delay(400);
            Ble.NotifyingDevice = this;
            // The Contains check keeps NotifyingDevices free of duplicates when notifications are
            // enabled more than once.
            if (Ble.NotifyingDevices.Contains(this) == false)
            {
                Ble.NotifyingDevices.Add(this);
            }
            if (type == 1)
            {
                Ble.bluetoothGatt.SetCharacteristicNotification(Characteristic, true);
                bool status = true;
                if (descriptor_finger == null)
                {
                    descriptor_finger = Characteristic.GetDescriptor(UUID.FromString("00002902-0000-1000-8000-00805f9b34fb"));
                    descriptor_finger.SetValue(BluetoothGattDescriptor.EnableNotificationValue.ToArray());
                    status = Ble.bluetoothGatt.WriteDescriptor(descriptor_finger);
                }
                else
                {
                    descriptor_finger.SetValue(BluetoothGattDescriptor.EnableNotificationValue.ToArray());
                    status = Ble.bluetoothGatt.WriteDescriptor(descriptor_finger);
                }
                Ble.log = Ble.log + DateTime.Now.ToString("HH:mm:ss") + " [發送]紅光(O)" + status.ToString() + "\n";
            }
            else if (type == 2)
            {
                Ble.bluetoothGatt.SetCharacteristicNotification(Characteristic, true);
                bool status = true;
                if (descriptor_rawdata == null)
                {
                    descriptor_rawdata = Characteristic.GetDescriptor(UUID.FromString("00002902-0000-1000-8000-00805f9b34fb"));
                    descriptor_rawdata.SetValue(BluetoothGattDescriptor.EnableNotificationValue.ToArray());
                    status = Ble.bluetoothGatt.WriteDescriptor(descriptor_rawdata);
                }
                else
                {
                    descriptor_rawdata.SetValue(BluetoothGattDescriptor.EnableNotificationValue.ToArray());
                    status = Ble.bluetoothGatt.WriteDescriptor(descriptor_rawdata);
                }
                Ble.log = Ble.log + DateTime.Now.ToString("HH:mm:ss") + " [發送]ecg量測(O)" + status.ToString() + "\n";

                // Type 2 also sets Ble.is_ecg_open, which the other types do not touch.
                Ble.is_ecg_open = true;
            }
            else if (type == 3)
            {
                Ble.bluetoothGatt.SetCharacteristicNotification(Characteristic, true);
                bool status = true;
                if (descriptor_hr == null)
                {
                    descriptor_hr = Characteristic.GetDescriptor(UUID.FromString("00002902-0000-1000-8000-00805f9b34fb"));
                    descriptor_hr.SetValue(BluetoothGattDescriptor.EnableNotificationValue.ToArray());
                    status = Ble.bluetoothGatt.WriteDescriptor(descriptor_hr);
                }
                else
                {
                    descriptor_hr.SetValue(BluetoothGattDescriptor.EnableNotificationValue.ToArray());
                    status = Ble.bluetoothGatt.WriteDescriptor(descriptor_hr);
                }
                Ble.log = Ble.log + DateTime.Now.ToString("HH:mm:ss") + " [發送]健康量測(O)" + status.ToString() + "\n";
            }
            else if (type == 4)
            {
                Ble.bluetoothGatt.SetCharacteristicNotification(Characteristic, true);
                if (descriptor_config == null)
                {
                    descriptor_config = Characteristic.GetDescriptor(UUID.FromString("00002902-0000-1000-8000-00805f9b34fb"));
                    descriptor_config.SetValue(BluetoothGattDescriptor.EnableNotificationValue.ToArray());
                    Ble.bluetoothGatt.WriteDescriptor(descriptor_config);
                }
                else
                {
                    descriptor_config.SetValue(BluetoothGattDescriptor.EnableNotificationValue.ToArray());
                    Ble.bluetoothGatt.WriteDescriptor(descriptor_config);
                }
            }
        }
        /// <summary>
        /// Waits 400 ms, then writes the disable value to the cached descriptor for the slot. type
        /// uses the same codes as Notify. Nothing is sent if that slot was never enabled on this
        /// connection. The local SetCharacteristicNotification is left as it is.
        /// </summary>
        public async Task StopNotify(BluetoothGattCharacteristic Characteristic, int type)
        {
            await Task.Delay(400);
            if (type == 1)
            {
                if (descriptor_finger != null)
                {
                    descriptor_finger.SetValue(BluetoothGattDescriptor.DisableNotificationValue.ToArray());
                    bool status = Ble.bluetoothGatt.WriteDescriptor(descriptor_finger);
                    Ble.log = Ble.log + DateTime.Now.ToString("HH:mm:ss") + " [發送]紅光(X)" + status.ToString() + "\n";
                }
            }
            else if (type == 2)
            {
                if (descriptor_rawdata != null)
                {
                    descriptor_rawdata.SetValue(BluetoothGattDescriptor.DisableNotificationValue.ToArray());
                    bool status = Ble.bluetoothGatt.WriteDescriptor(descriptor_rawdata);
                    Ble.log = Ble.log + DateTime.Now.ToString("HH:mm:ss") + " [發送]ecg量測(X)" + status.ToString() + "\n";
                }
            }
            else if (type == 3)
            {
                if (descriptor_hr != null)
                {
                    descriptor_hr.SetValue(BluetoothGattDescriptor.DisableNotificationValue.ToArray());
                    bool status = Ble.bluetoothGatt.WriteDescriptor(descriptor_hr);
                    Ble.log = Ble.log + DateTime.Now.ToString("HH:mm:ss") + " [發送]健康量測(X)" + status.ToString() + "\n";
                }
            }
            else if (type == 4)
            {
                if (descriptor_config != null)
                {
                    descriptor_config.SetValue(BluetoothGattDescriptor.DisableNotificationValue.ToArray());
                    Ble.bluetoothGatt.WriteDescriptor(descriptor_config);
                }
            }
        }
        #endregion
        #region 接收callback


        /// <summary>
        /// Handles a finger-detection packet; the content of s is not read. Only the first packet
        /// after arming (check_finger 0) raises QuickFingerTriggerEvent and, in mode 1 or 2, turns
        /// on the rawdata or hr stream. Later packets only increase the counter.
        /// </summary>
        public async void QuickFingerTriggerEvent_f(byte[] s)                         //finger
        {
            if (check_finger == 0)
            {
                QuickFingerTriggerEvent.Invoke(this, true);
            }
            if (check_finger == 0)
            {
                Ble.log = Ble.log + DateTime.Now.ToString("HH:mm:ss") + " [接收]偵測到手指" + check_finger_type + check_finger + "\n";
            }

            if (check_finger_type == 1 && check_finger == 0)
            {
                if (rawdata != null)
                {
                    Ble.is_ecg_open = true;
                    // The counter is increased before the await, so packets arriving during
                    // Notify's 400 ms delay see a non-zero count and do not turn the stream on a
                    // second time.
                    check_finger++;
                    await Notify(rawdata, 2);
                    rawdata_IisNotify = true;
                }
            }
            if (check_finger_type == 2 && check_finger == 0)
            {
                if (hr != null)
                {
                    Ble.is_ecg_open = true;
                    check_finger++;
                    await Notify(hr, 3);
                    hr_IisNotify = true;
                }
            }
            // Runs on every packet, so an armed start moves the counter to 2. With mode 0, or when
            // the characteristic is missing, it moves from 0 to 1.
            check_finger++;
        }
        /// <summary>
        /// Takes the buffered samples and final health values, then resets everything, so a second
        /// call right after returns empty arrays and zeros. It has no await and finishes
        /// synchronously.
        /// </summary>
        public async Task<AllData> GetLatestMeasureData()
        {
            AllData All_Data = new AllData();

            All_Data.DateTime = DateTime.Now;
            All_Data.ir_hight = ir_hight.ToArray();
            All_Data.ir_low = ir_low.ToArray();
            All_Data.ppg_hight = ppg_hight.ToArray();
            All_Data.ppg_low = ppg_low.ToArray();
            All_Data.ecg_hight = ecg_hight.ToArray();
            All_Data.ecg_low = ecg_low.ToArray();
            All_Data.ir_all = ir_all.ToArray();
            All_Data.ppg_all = ppg_all.ToArray();
            All_Data.ecg_all = ecg_all.ToArray();
            All_Data.HR = HR_fi;
            All_Data.SPO2 = SPO2_fi;
            All_Data.SYS = SYS_fi;
            All_Data.DIA = DIA_fi;

            ir_hight.Clear();
            ir_low.Clear();
            ppg_hight.Clear();
            ppg_low.Clear();
            ecg_hight.Clear();
            ecg_low.Clear();
            ir_all.Clear();
            ppg_all.Clear();
            ecg_all.Clear();

            ir_all = new List<byte>();
            ppg_all = new List<byte>();
            ecg_all = new List<byte>();

            ir_hight = new List<byte>();
            ir_low = new List<byte>();
            ppg_hight = new List<byte>();
            ppg_low = new List<byte>();
            ecg_hight = new List<byte>();
            ecg_low = new List<byte>();

            HR_fi = 0;
            SPO2_fi = 0;
            SYS_fi = 0;
            DIA_fi = 0;
            return All_Data;
        }
        /// <summary>
        /// Adds one sample and decides whether to raise SelbetiaNotifyEcgPpgEvent. Each value is
        /// high*256+low; for example, 0x01 and 0x2C give 300. With sp_rate 5 every sample is
        /// emitted. Otherwise samples are summed until EcgPpgMillisecond is a multiple of sp_rate,
        /// and at that point the average of the earlier samples is emitted and the sums reset. The
        /// sample that lands on the multiple is not added to any average.
        /// </summary>
        public void set_ecg_data(byte _ir_hight, byte _ir_low, byte _ppg_hight, byte _ppg_low, byte _ecg_hight, byte _ecg_low, int data_count)
        {
            try
            {
                EcgPpgMillisecond += 5;
                ir = _ir_hight * 256 + _ir_low;
                ecg = _ecg_hight * 256 + _ecg_low;
                ppg = _ppg_hight * 256 + _ppg_low;
                ir_all.Add(_ir_hight);
                ir_all.Add(_ir_low);
                ppg_all.Add(_ppg_hight);
                ppg_all.Add(_ppg_low);
                ecg_all.Add(_ecg_hight);
                ecg_all.Add(_ecg_low);

                ir_hight.Add(_ir_hight);
                ir_low.Add(_ir_low);
                ppg_hight.Add(_ppg_hight);
                ppg_low.Add(_ppg_low);
                ecg_hight.Add(_ecg_hight);
                ecg_low.Add(_ecg_low);
                if (sp_rate == 5)
                {
                    // A missing subscriber makes this Invoke throw, and the catch below drops the
                    // sample's event; the bytes are already buffered above.
                    SelbetiaNotifyEcgPpgEvent.Invoke(EcgPpgMillisecond, ir, ecg, ppg, data_count);
                }
                else if (EcgPpgMillisecond % sp_rate == 0)
                {
                    // Example with sp_rate 20: the samples at 5, 10 and 15 are summed (count 3),
                    // and at 20 their average goes out. With sp_rate 10 each emission holds the
                    // one sample before it.
                    SelbetiaNotifyEcgPpgEvent.Invoke(EcgPpgMillisecond, Convert.ToInt32(sum_ir / count), Convert.ToInt32(sum_ecg / count), Convert.ToInt32(sum_ppg / count), data_count);
                    sum_ir = 0;
                    sum_ecg = 0;
                    sum_ppg = 0;
                    count = 0;
                }
                else
                {
                    sum_ir = sum_ir + ir;
                    sum_ecg = sum_ecg + ecg;
                    sum_ppg = sum_ppg + ppg;
                    count = count + 1;
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// A packet of 19 bytes or more holds three six-byte samples, with byte 18 as a count given
        /// only to the third. A 6-byte packet holds one sample. Other lengths are ignored, and
        /// bytes after index 18 are not read.
        /// </summary>
        public void QuickRawDataEvent_f(byte[] result)
        {
            if (result.Length >= 19)
            {
                set_ecg_data(result[0], result[1], result[2], result[3], result[4], result[5], -1);
                set_ecg_data(result[6], result[7], result[8], result[9], result[10], result[11], -1);
                set_ecg_data(result[12], result[13], result[14], result[15], result[16], result[17], result[18]);
            }
            if (result.Length == 6)
            {
                set_ecg_data(result[0], result[1], result[2], result[3], result[4], result[5], -1);
            }
        }

        /// <summary>
        /// Handles 11-byte health packets; bytes 7 to 10 are the four readings, kept only when all
        /// are between 1 and 254. Before the threshold, each packet is passed on as-is, and the
        /// last event argument is false only when bytes 9 and 10 are both 255. At the threshold,
        /// the final values are averaged, a final event is raised, and in mode 2 health mode stops
        /// itself without saving.
        /// </summary>
        public void QuickHRSPO2BPEvent_f(byte[] s)                            //血氧+血壓
        {
            try
            {
                if (s.Length == 11)
                {
                    seg = seg + 1;
                    if (s[7] > 0 && s[7] < 255 && s[8] > 0 && s[8] < 255 && s[9] > 0 && s[9] < 255 && s[10] > 0 && s[10] < 255)
                    {
                        HR_li.Add(s[7]);
                        SPO2_li.Add(s[8]);
                        SYS_li.Add(s[9]);
                        DIA_li.Add(s[10]);
                    }

                    if (seg >= SelbetiaNotifyHealth_time)
                    {
                        // With one to three readings, all of them are averaged using integer
                        // division. Example: 70 and 71 give 141/2 = 70.
                        if (HR_li.Count > 0 && HR_li.Count <= 3)
                        {
                            HR_fi = HR_li.Sum() / HR_li.Count;
                            SPO2_fi = SPO2_li.Sum() / SPO2_li.Count;
                            SYS_fi = SYS_li.Sum() / SYS_li.Count;
                            DIA_fi = DIA_li.Sum() / DIA_li.Count;
                        }
                        else if (HR_li.Count == 0)
                        {
                            HR_fi = 0;
                            SPO2_fi = 0;
                            SYS_fi = 0;
                            DIA_fi = 0;
                        }
                        else if (HR_li.Count > 3)
                        {
                            HR_fi = (HR_li[HR_li.Count - 1] + HR_li[HR_li.Count - 2] + HR_li[HR_li.Count - 3]) / 3;
                            SPO2_fi = (SPO2_li[SPO2_li.Count - 1] + SPO2_li[SPO2_li.Count - 2] + SPO2_li[SPO2_li.Count - 3]) / 3;
                            SYS_fi = (SYS_li[SYS_li.Count - 1] + SYS_li[SYS_li.Count - 2] + SYS_li[SYS_li.Count - 3]) / 3;
                            DIA_fi = (DIA_li[DIA_li.Count - 1] + DIA_li[DIA_li.Count - 2] + DIA_li[DIA_li.Count - 3]) / 3;
                        }
                        SelbetiaNotifyHealthEvent.Invoke(seg, true, HR_fi, SPO2_fi, SYS_fi, DIA_fi, true);

                        // SelbetiaNotifyHealth sets the mode back to 0, so later packets past the
                        // threshold still raise the final event but do not stop health mode again.
                        // The call is not awaited.
                        if (check_finger_type == 2)
                        {
                            SelbetiaNotifyHealth(false, true, false, 0);
                        }
                    }
                    else if (s[9] == 255 && s[10] == 255)
                    {
                        SelbetiaNotifyHealthEvent.Invoke(seg, false, s[7], s[8], s[9], s[10], false);
                    }
                    else
                    {
                        SelbetiaNotifyHealthEvent.Invoke(seg, false, s[7], s[8], s[9], s[10], true);
                    }
                }
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Only 10-byte config packets are handled. Byte 8 equal to 1 raises BatteryStatusEvent
        /// with true, and any other value raises it with false.
        /// </summary>
        public void QuickConfigEvent_f(byte[] s)
        {
            if (s.Length == 10)
            {
                if (s[8] == 1)
                {
                    BatteryStatusEvent.Invoke(true);
                }
                else
                {
                    BatteryStatusEvent.Invoke(false);
                }
            }
        }
        #endregion


        /// <summary>
        /// Clears the shared pedometer state, including IsPedometer, which also ends a running
        /// SelbetiaReadPedometer poll loop at its next check. It then asks Ble to drop the
        /// connection.
        /// </summary>
        public void DisconnectDevice()
        {
            isinit = false;
            Ble.Pedometer = new List<Data>();
            Ble.IsPedometer = false;
            Ble.PedometerDevice = null;
            Ble.DisconnectDevice();
        }
        /// <summary>
        /// Does the same as DisconnectDevice and also removes this device from the notifying
        /// registry. Unlike DisconnectDevice, it leaves isinit as it is.
        /// </summary>
        public void Dispose()
        {

            Ble.NotifyingDevice = null;
            if (Ble.NotifyingDevices.Contains(this))
            {
                Ble.NotifyingDevices.Remove(this);
            }
            Ble.Pedometer = new List<Data>();
            Ble.IsPedometer = false;
            Ble.PedometerDevice = null;
            Ble.DisconnectDevice();

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Restarts the ECG/PPG cycle: it returns to mode 1 with the counter at 0, turns off the
        /// raw stream, closes the finger trigger, waits, and arms the trigger again.
        /// QuickFingerTriggerNotify is not awaited, so its close sequence (about 1.2 s of delays)
        /// runs within the 1500 ms wait.
        /// </summary>
        public async void ReopenEcgPpg()
        {
            Ble.log = Ble.log + DateTime.Now.ToString("HH:mm:ss") + " [發送]reopen ecg" + check_finger + "\n";
            check_finger_type = 1;
            check_finger = 0;
            Ble.is_ecg_open = true;
            await StopNotify(rawdata, 2);
            QuickFingerTriggerNotify(false);
            await Task.Delay(1500);
            QuickFingerTriggerNotify(true);


        }
        /// <summary>
        /// The health version of ReopenEcgPpg. It returns to mode 2 and turns off the hr stream, so
        /// the next finger packet turns hr back on.
        /// </summary>
        public async void ReopenHealth()
        {
            Ble.log = Ble.log + DateTime.Now.ToString("HH:mm:ss") + " [發送]reopen health" + check_finger + "\n";
            check_finger_type = 2;
            check_finger = 0;
            Ble.is_ecg_open = true;
            await StopNotify(hr, 3);
            QuickFingerTriggerNotify(false);
            await Task.Delay(1500);
            QuickFingerTriggerNotify(true);
        }
    }
}
