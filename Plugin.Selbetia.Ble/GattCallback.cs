/*
 * Receives Android GATT callbacks and pushes their results into static Ble state. Connection
 * changes are reported through _parent.GattCallback as 1 for connected, 2 for connecting and 3 for
 * disconnected. A disconnect also completes pending reads with null, clears handlers and the
 * notifying device, and closes the gatt. A successful read first completes the pending read for
 * its UUID. It then either stores the bytes in Ble.data or, in pedometer mode, saves one record
 * and requests the next until an end record arrives. Notifications go to each handler with a
 * matching UUID and to NotifyingDevice's event methods.
 */
using System;
using System.Threading;

using Plugin.Selbetia.Ble.Abstractions;
using Android.Bluetooth;
using Android.Runtime;
using System.Collections.Generic;
using System.Globalization;

namespace Plugin.Selbetia.Ble
{
    public class GattCallback : BluetoothGattCallback {
		protected Ble _parent;
        /// <summary>
        /// Time of the previous raw-data notification, used to measure the gap to the next one; it
        /// starts at construction time.
        /// </summary>
        DateTime old = DateTime.Now;
        /// <param name="parent">Creator of this class</param>
        public GattCallback(Ble parent) {
            _parent = parent;
        }
       
        /// <param name="gatt">Gatt.</param>
        /// <param name="status">Status.</param>
        /// <param name="newState">New state.</param>
        public override void OnConnectionStateChange(BluetoothGatt gatt, [GeneratedEnum] GattStatus status, [GeneratedEnum] ProfileState newState)
        {
		
            base.OnConnectionStateChange(gatt, status, newState);
            switch (newState)
            {
                case ProfileState.Disconnected:


                    Ble.IAdapterConnectStatus = AdapterConnectStatus.STATE_DISCONNECTED;
                    Console.WriteLine("斷線成功");
                    Ble.allCharacteristic.Clear();
                    // Copies the keys first so the loop does not enumerate the live dictionary
                    // while each waiting read is completed with null, the same value a failed read
                    // passes.
                    lock (Ble.reads) { foreach (string uuid in new List<string>(Ble.reads.Keys)) { Ble.ReadDone(uuid, null); } }

                    Ble.timer_wait_change(false);
                    Ble.allCharacteristic = new List<GattCharacteristicHandler>();
                    Ble.NotifyingDevices.Clear();
                    Ble.NotifyingDevices = new List<BleDevice>();
                    Ble.NotifyingDevice = null;

                    this._parent.GattCallback(3); //ON DISCONECT 動作
                    gatt.Close();
                    break;
                case ProfileState.Connecting:
                    Console.WriteLine("連接成功");
                    this._parent.GattCallback(2);
                    break;
                case ProfileState.Connected:
                    Ble.IAdapterConnectStatus = AdapterConnectStatus.STATE_CONNECTED;
                    // Blocks this callback thread for 150 ms before asking for services; the
                    // results arrive later in OnServicesDiscovered.
                    Thread.Sleep(150);
                    gatt.DiscoverServices();

                    Ble.timer_wait_change(true);
                   
                    Console.WriteLine("連接成功");
                   this._parent.GattCallback(1);
                    break;
                case ProfileState.Disconnecting:
                    break;
            }
		}
        public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
        {
            base.OnServicesDiscovered(gatt, status);

            // Stores the services whatever the status is.
            Ble.gattServices = gatt.Services;
        }
        public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [GeneratedEnum] GattStatus status)
        {
            // The pending read is completed before any parsing, with null when the read did not
            // succeed.
            Ble.ReadDone(characteristic.Uuid.ToString(), status == GattStatus.Success ? characteristic.GetValue() : null);
            if (status == GattStatus.Success)
            {
                byte[] data_temp = characteristic.GetValue();
                if (Ble.IsPedometer)
                {

                    // BitConverter.ToString yields uppercase hex pairs joined by dashes, so
                    // pedometerinfo[i] is the two-digit text of byte i.
                    string[] pedometerinfo = BitConverter.ToString(data_temp).Split('-');

                    if (data_temp.Length >= 10)
                    {
                        int quality = 0;
                        string walk_byte = pedometerinfo[8] + pedometerinfo[9];
                        string index_byte = pedometerinfo[6] + pedometerinfo[7];

                        // Step and index are big-endian 16-bit values from bytes 8-9 and 6-7;
                        // bytes 0x01 0x2C give "012C", that is 300.
                        int step = int.Parse(walk_byte, System.Globalization.NumberStyles.HexNumber);
                        int index = int.Parse(index_byte, System.Globalization.NumberStyles.HexNumber);

                        // Index counts record intervals back from now; index 3 with a
                        // record_interval of 10 gives a time 30 minutes ago.
                        DateTime date = DateTime.Now.AddMinutes(-index * Ble.record_interval);

                        if (data_temp.Length >= 11)
                        {
                            quality = data_temp[10];
                        }
                        
                        // Bytes 2 and 3 are compared as hex text with today's two-digit month and
                        // day, so month 11 must be stored as 0x11 to match. A record from another
                        // day is not saved, and the next one is requested.
                        if (pedometerinfo[2] != System.DateTime.Now.ToString("MM") || pedometerinfo[3] != System.DateTime.Now.ToString("dd"))
                        {
                            Ble.bluetoothGatt.ReadCharacteristic(Ble.PedometerDevice.PedometerCharacteristic);
                        }
                        else if (255 == data_temp[8] && data_temp[9] == 255 && (data_temp[6] == 0 || data_temp[7] == 0))
                        {
                            Ble.IsPedometer = false;
                        }
                        else
                        {
                            Database.SaveSqlite_walkdata(date, step, quality, walk_byte);
                            // Each saved record is appended to both check strings as a comma, the
                            // yyyyMMddHHmmss time and the value, and is added to Ble.Pedometer
                            // before the next record is requested.
                            Ble.Check_Sqlite_sleepdata_string = Ble.Check_Sqlite_sleepdata_string + "," + date.ToString("yyyyMMddHHmmss") + quality;
                            Ble.Check_Sqlite_walkdata_string = Ble.Check_Sqlite_walkdata_string +"," + date.ToString("yyyyMMddHHmmss") + walk_byte;
                            Ble.Pedometer.Add(new Data { DateTime=date, Step=step, Quality =quality, Step_byte = walk_byte   }) ;
                            Ble.bluetoothGatt.ReadCharacteristic(Ble.PedometerDevice.PedometerCharacteristic);
                        }

                       
                    }
                    else
                    {
                        // A record shorter than 10 bytes is skipped, and reading continues.
                        Ble.bluetoothGatt.ReadCharacteristic(Ble.PedometerDevice.PedometerCharacteristic);
                    }

                }
                else
                {
                    // Outside pedometer mode the raw bytes are left in Ble.data.
                    Ble.data = data_temp;
                }
            }
        }
        public void onCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [GeneratedEnum] GattStatus status)
        {
        }
        public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
        {
            // Loops over a copy, so the pass is unaffected if allCharacteristic is changed or
            // replaced meanwhile, as happens on disconnect.
            foreach (GattCharacteristicHandler handler in new List<GattCharacteristicHandler>(Ble.allCharacteristic))
            {
                if (handler.Uuid == characteristic.Uuid.ToString()) { handler.Notifycall(characteristic.GetValue()); }
            }
            if (Ble.NotifyingDevice !=null)
            {
                // Each branch below also requires the gatt's device address to equal
                // NotifyingDevice.Id, so notifications from another connection reach only the UUID
                // handlers above.
                if (Ble.NotifyingDevice.Id == gatt.Device.Address  && characteristic.Uuid.ToString() == "00000000-0000-1000-8000-00805f9b34f5") {

                    byte[] data = characteristic.GetValue();
                    Ble.NotifyingDevice.QuickFingerTriggerEvent_f(data);
                }
                if (Ble.NotifyingDevice.Id == gatt.Device.Address && characteristic.Uuid.ToString() == "00000000-0000-1000-8000-00805f9b34f3")//raw data
                {
                    // Accumulates the gaps between raw notifications; once the total reaches 1000
                    // ms both the count and the total reset, so with notifications every 250 ms
                    // they reset on the fourth.
                    TimeSpan d = DateTime.Now.Subtract(old);
                    Ble.raw_data_count++;
                    Ble.raw_data_ms += (int)d.TotalMilliseconds;
                    if (Ble.raw_data_ms >= 1000)
                    {
                        Ble.raw_data_ms = 0;
                        Ble.raw_data_count = 0;
                    }
                    old = DateTime.Now;
                    byte[] data = characteristic.GetValue();
                    Ble.NotifyingDevice.QuickRawDataEvent_f(data);

                }
                if (Ble.NotifyingDevice.Id == gatt.Device.Address  && characteristic.Uuid.ToString() == "00000000-0000-1000-8000-00805f9b34f1")//HRSPO2BP
                {
                    byte[] data = characteristic.GetValue();
                    Ble.NotifyingDevice.QuickHRSPO2BPEvent_f(data);
                }

                if (Ble.NotifyingDevice.Id == gatt.Device.Address  && characteristic.Uuid.ToString() == "00000000-0000-1000-8000-00805f9b34ff")//quickconfig
                {
                   byte[]  data = characteristic.GetValue();
                    Ble.NotifyingDevice.QuickConfigEvent_f(data);
                }
            }
        }
    }
}
