/*
 * Wraps one GATT characteristic named by a UUID string, found by searching the static
 * Ble.gattServices and driven through the shared Ble.bluetoothGatt. Reads go through Ble.Read and
 * its shared completion table; enabling notifications adds the handler to Ble.allCharacteristic,
 * and Notifycall raises NotifyEvent with the bytes it is given. While the characteristic is
 * unresolved, read, write and notify retry the lookup and otherwise do nothing.
 */
using System;
using Android.Bluetooth;
using System.Threading.Tasks;
using Java.Util;
using System.Linq;


namespace Plugin.Selbetia.Ble
{
    public class GattCharacteristicHandler
    {

        public string Uuid { get { return IUuid; } }
        private string IUuid { get; set; }
        public bool isNotify { get { return IisNotify; } }
        private bool IisNotify { get; set; }
        /// <summary>
        /// Starts with an empty handler so Notifycall never hits a null delegate.
        /// </summary>
        public event EventHandler<byte[]> NotifyEvent = (b, e) => { };
        public delegate void StringHandler(string s);
        public delegate void printString(string s);

        private BluetoothGattDescriptor descriptor;
        protected BluetoothGattCharacteristic characteristic;
        /// <summary>
        /// Find runs at once, so Ble.gattServices must already be non-null; an unknown UUID leaves
        /// characteristic null until a later lookup succeeds.
        /// </summary>
        public GattCharacteristicHandler(string uuid)
        {
            IisNotify = false;
            IUuid = uuid;
            this.Find();
        }

        /// <summary>
        /// CanRead, CanWrite and CanNotify test the property bit mask directly and do not call
        /// Find, so they need a resolved characteristic.
        /// </summary>
        public bool CanRead()
        {
            if ((characteristic.Properties & GattProperty.Read) == 0)
            {
                return false;
            }
            return true;
        }

        public bool CanWrite()
        {
            if ((characteristic.Properties & GattProperty.Write) == 0)
            {
                return false;
            }
            return true;
        }

        public bool CanNotify()
        {
            if ((characteristic.Properties & GattProperty.Notify) == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compares against the Java UUID string form, which is lowercase and hyphenated, so the
        /// stored UUID must use that form; if several services hold the same UUID, the last match
        /// is kept.
        /// </summary>
        private void Find()
        {
            foreach (BluetoothGattService bluetoothGattService in Ble.gattServices)
            {
                foreach (BluetoothGattCharacteristic bluetoothGattCharacteristic in bluetoothGattService.Characteristics)
                {
                    if (bluetoothGattCharacteristic.Uuid.ToString() == this.IUuid)
                    {
                        this.characteristic = bluetoothGattCharacteristic;
                    }
                }
            }
        }


        /// <summary>
        /// Clearing characteristic makes the next read, write or notify look it up again.
        /// </summary>
        public void Dispose()
        {
            if (descriptor != null) { this.StopNotify(); }
            IisNotify = false;
            characteristic = null;
            GC.SuppressFinalize(this);
        }

        public async Task<byte[]> ReadCallBack()
        {
                if (characteristic == null)
                {
                    Find();
                }

                if (characteristic != null)
                {
                // Clears the shared Ble.data before each read.
                Ble.data = null;
                    return await Ble.Read(characteristic);
                }
                return null;
        }


        public void Write(byte[] bytes)
        {
            if (characteristic == null)
            {
                Find();
            }

            if (characteristic != null)
            {
                characteristic.SetValue(bytes);
                // The result of WriteCharacteristic is not checked, so a refused write goes
                // unreported.
                Ble.bluetoothGatt.WriteCharacteristic(characteristic);
            }

        }

        public void Notify()
        {
            if (characteristic == null)
            {
                Find();
            }
            if (characteristic != null)
            {
                // Local notification is enabled on every call, but the descriptor check makes
                // registration and the descriptor write happen only once until StopNotify.
                Ble.bluetoothGatt.SetCharacteristicNotification(characteristic, true);
                if (descriptor == null)
                {
                    IisNotify = true;
                    Ble.allCharacteristic.Add(this);
                    this.descriptor = characteristic.GetDescriptor(UUID.FromString("00002902-0000-1000-8000-00805f9b34fb"));
                    this.descriptor.SetValue(BluetoothGattDescriptor.EnableNotificationValue.ToArray<byte>());
                    Ble.bluetoothGatt.WriteDescriptor(this.descriptor);
                }
            }
        }

        public void StopNotify()
        {
            if (this.descriptor != null)
            {
                if (Ble.allCharacteristic.Contains(this))
                {
                    Ble.allCharacteristic.Remove(this);
                }
                IisNotify = false;
                // Looks the descriptor up again on the characteristic, writes the disable value,
                // then disposes and clears it so Notify can register afresh.
                this.descriptor = characteristic.GetDescriptor(UUID.FromString(
                    "00002902-0000-1000-8000-00805f9b34fb"));
                this.descriptor.SetValue(BluetoothGattDescriptor.DisableNotificationValue.ToArray<byte>());
                Ble.bluetoothGatt.WriteDescriptor(this.descriptor);
                this.descriptor.Dispose();
                this.descriptor = null;
            }
        }

        public void Notifycall(byte[] s)
        {

            NotifyEvent(this, s);
            
        }
    }
}
