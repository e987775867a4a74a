// Stand-in for Mono.Android's Android.Bluetooth, Android.Bluetooth.LE and Java.Util.UUID: the phone's BLE stack
// (adapter, LE scan, GATT client) talking to the simulated wristbands of Wristband.cs.
// Every callback arrives on a thread-pool thread; the callbacks of one BluetoothGatt come one at a time, in order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth.LE;
using Android.Content;
using Android.Runtime;
using Java.Util;

namespace Java.Util
{
    public sealed class UUID
    {
        readonly string text;
        UUID(string text) { this.text = text.ToLowerInvariant(); }
        /// <summary>
        /// Accepts any string here, unlike Java, which throws on text that is not in UUID form.
        /// </summary>
        public static UUID FromString(string name) => new UUID(name);
        public override string ToString() => text;
        public override bool Equals(object obj) => obj is UUID u && u.text == text;
        public override int GetHashCode() => text.GetHashCode();
    }
}

namespace Android.Bluetooth
{
    public enum GattStatus { Success = 0, Failure = 257 }
    public enum ProfileState { Disconnected = 0, Connecting = 1, Connected = 2, Disconnecting = 3 }
    public enum ProfileType { Gatt = 7, GattServer = 8 }
    public enum BluetoothTransports { Auto = 0, Bredr = 1, Le = 2 }
    [Flags] public enum GattProperty { Read = 2, WriteNoResponse = 4, Write = 8, Notify = 16 }
    [Flags] public enum GattPermission { Read = 1, Write = 16 }

    public class BluetoothManager
    {
        public BluetoothAdapter Adapter { get; } = new BluetoothAdapter();

        // Gatt: the wristbands this phone is connected to as a client; GattServer: none, the app runs no GATT server.
        public IList<BluetoothDevice> GetConnectedDevices(ProfileType profile) =>
            Wristband.All.Where(w => w.Link != null && profile == ProfileType.Gatt).Select(w => w.Device).ToList();
    }

    public class BluetoothAdapter
    {
        internal BluetoothAdapter() { }
        public bool IsEnabled { get; private set; }
        /// <summary>
        /// Turns the adapter on at once, unlike Android, where Enable only starts the switch and
        /// IsEnabled becomes true later.
        /// </summary>
        public bool Enable() { IsEnabled = true; return true; }
        readonly BluetoothLeScanner scanner = new BluetoothLeScanner();
        public BluetoothLeScanner BluetoothLeScanner => IsEnabled ? scanner : null;

        /// <summary>
        /// Accepts any address and upper-cases it, unlike Android, which throws on an address that
        /// is not valid upper-case hex.
        /// </summary>
        public BluetoothDevice GetRemoteDevice(string address) =>
            Wristband.All.FirstOrDefault(w => w.Device.Address == address.ToUpperInvariant())?.Device ?? new BluetoothDevice(null, null, address);
    }

    public class BluetoothDevice
    {
        internal readonly Wristband Band;
        internal BluetoothDevice(Wristband band, string name, string address) { Band = band; Name = name; Address = address.ToUpperInvariant(); }
        public string Name { get; }
        public string Address { get; }

        public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback, BluetoothTransports transport)
        {
            var gatt = new BluetoothGatt(this, callback);
            Wristband.Connect(Band, gatt);
            return gatt;
        }
    }

    public abstract class BluetoothGattCallback
    {
        public virtual void OnConnectionStateChange(BluetoothGatt gatt, [GeneratedEnum] GattStatus status, [GeneratedEnum] ProfileState newState) { }
        public virtual void OnServicesDiscovered(BluetoothGatt gatt, [GeneratedEnum] GattStatus status) { }
        public virtual void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [GeneratedEnum] GattStatus status) { }
        public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic) { }
    }

    public class BluetoothGatt
    {
        internal readonly BluetoothGattCallback Callback;
        internal volatile bool Live;
        internal List<BluetoothGattService> Offered = new List<BluetoothGattService>();
        Task tail = Task.CompletedTask;
        volatile bool closed;

        internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback) { Device = device; Callback = callback; }

        public BluetoothDevice Device { get; }
        public IList<BluetoothGattService> Services { get; private set; } = new List<BluetoothGattService>();

        // Runs a callback on the thread pool after the ones posted before it (and after delayMs), unless closed by then.
        internal void Post(Action action, int delayMs = 0)
        {
            lock (this)
                tail = tail.ContinueWith(async _ =>
                {
                    if (delayMs > 0) await Task.Delay(delayMs);
                    if (closed) return;
                    try { action(); }
                    catch (Exception e) { Console.Error.WriteLine("[ble] callback threw: " + e); }
                }, TaskScheduler.Default).Unwrap();
        }

        internal void State(GattStatus status, ProfileState state, int delayMs) => Post(() => Callback.OnConnectionStateChange(this, status, state), delayMs);

        internal BluetoothGattCharacteristic Own(BluetoothGattCharacteristic c) =>
            c == null ? null : Offered.SelectMany(s => s.Characteristics).FirstOrDefault(o => o.Uuid.Equals(c.Uuid));

        /// <summary>
        /// Does nothing here, unlike Android, where Connect reconnects a dropped link.
        /// </summary>
        public bool Connect() => true;

        public void Disconnect() { if (Live) Device.Band.Drop(this, true); }

        public void Close() { closed = true; if (Live) Device.Band.Drop(this, false); }

        public bool DiscoverServices()
        {
            if (!Live) return false;
            Post(() => { Services = Offered; Callback.OnServicesDiscovered(this, GattStatus.Success); }, 20);
            return true;
        }

        /// <summary>
        /// Operations are queued without limit here, unlike Android, which rejects a new GATT
        /// operation while one is still pending.
        /// </summary>
        public bool ReadCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            if (!Live || characteristic == null) return false;
            Post(() =>
            {
                if (!Live) return;
                byte[] value = Device.Band.Read(characteristic.Uuid.ToString());
                if (value != null) characteristic.SetValue(value);
                Callback.OnCharacteristicRead(this, characteristic, value != null ? GattStatus.Success : GattStatus.Failure);
            }, 15);
            return true;
        }

        /// <summary>
        /// No write callback follows, unlike Android's OnCharacteristicWrite.
        /// </summary>
        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            if (!Live || characteristic == null) return false;
            byte[] value = characteristic.GetValue()?.ToArray();
            Post(() => { if (Live) Device.Band.Write(characteristic.Uuid.ToString(), value); }, 15);
            return true;
        }

        /// <summary>
        /// No OnDescriptorWrite callback follows, unlike Android.
        /// </summary>
        public bool WriteDescriptor(BluetoothGattDescriptor descriptor)
        {
            if (!Live || descriptor == null) return false;
            byte[] value = descriptor.GetValue();
            bool on = value != null && value.Length > 0 && (value[0] & 1) != 0;
            var own = Own(descriptor.Characteristic);
            Post(() => { if (Live && own != null) Device.Band.Subscribe(this, own, on); }, 15);
            return true;
        }

        public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable)
        {
            var own = Own(characteristic);
            if (own != null) own.Local = enable;
            return own != null;
        }
    }

    public class BluetoothGattService
    {
        internal BluetoothGattService(UUID uuid) { Uuid = uuid; }
        public UUID Uuid { get; }
        public IList<BluetoothGattCharacteristic> Characteristics { get; } = new List<BluetoothGattCharacteristic>();
    }

    public class BluetoothGattCharacteristic
    {
        byte[] value;
        internal volatile bool Local, Remote;
        internal volatile int Generation;
        internal readonly List<BluetoothGattDescriptor> Descriptors = new List<BluetoothGattDescriptor>();

        public BluetoothGattCharacteristic(UUID uuid, GattProperty properties, GattPermission permissions)
        {
            Uuid = uuid; Properties = properties; Permissions = permissions;
        }

        public UUID Uuid { get; }
        public GattProperty Properties { get; }
        public GattPermission Permissions { get; }
        public byte[] GetValue() => value;
        public bool SetValue(byte[] value) { this.value = value; return true; }
        public BluetoothGattDescriptor GetDescriptor(UUID uuid) => Descriptors.FirstOrDefault(d => d.Uuid.Equals(uuid));
    }

    public class BluetoothGattDescriptor
    {
        byte[] value;
        internal BluetoothGattDescriptor(UUID uuid, BluetoothGattCharacteristic characteristic) { Uuid = uuid; Characteristic = characteristic; }

        public static IList<byte> EnableNotificationValue { get; } = Array.AsReadOnly(new byte[] { 1, 0 });
        public static IList<byte> DisableNotificationValue { get; } = Array.AsReadOnly(new byte[] { 0, 0 });

        public UUID Uuid { get; }
        public BluetoothGattCharacteristic Characteristic { get; }
        public byte[] GetValue() => value;
        public bool SetValue(byte[] value) { this.value = value; return true; }
        public void Dispose() { }
    }
}

namespace Android.Bluetooth.LE
{
    public enum ScanMode { LowPower = 0, Balanced = 1, LowLatency = 2 }
    public enum ScanCallbackType { AllMatches = 1 }
    public enum ScanFailure { AlreadyStarted = 1 }

    public class ScanFilter { }

    public class ScanSettings
    {
        public ScanMode ScanMode { get; private set; }

        public class Builder
        {
            ScanMode mode;
            public Builder SetScanMode(ScanMode scanMode) { mode = scanMode; return this; }
            public ScanSettings Build() => new ScanSettings { ScanMode = mode };
        }
    }

    public class ScanResult
    {
        internal ScanResult(BluetoothDevice device, int rssi) { Device = device; Rssi = rssi; }
        public BluetoothDevice Device { get; }
        public int Rssi { get; }
    }

    public abstract class ScanCallback
    {
        public virtual void OnScanResult([GeneratedEnum] ScanCallbackType callbackType, ScanResult result) { }
        public virtual void OnScanFailed([GeneratedEnum] ScanFailure errorCode) { }
    }

    // Each scan reports every advertising device (the wristbands not connected) about every 0.5 s.
    public class BluetoothLeScanner
    {
        readonly Dictionary<ScanCallback, CancellationTokenSource> scans = new Dictionary<ScanCallback, CancellationTokenSource>();

        internal BluetoothLeScanner() { }

        /// <summary>
        /// Filters and settings are ignored here. A second start with the same callback is silently
        /// skipped, whereas Android reports OnScanFailed with AlreadyStarted.
        /// </summary>
        public void StartScan(IList<ScanFilter> filters, ScanSettings settings, ScanCallback callback)
        {
            var stop = new CancellationTokenSource();
            lock (scans)
            {
                if (scans.ContainsKey(callback)) return;
                scans[callback] = stop;
            }
            Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested)
                {
                    foreach (var band in Wristband.All)
                    {
                        if (stop.IsCancellationRequested || band.Link != null) continue;
                        try { callback.OnScanResult(ScanCallbackType.AllMatches, new ScanResult(band.Device, band.Rssi())); }
                        catch (Exception e) { Console.Error.WriteLine("[ble] scan callback threw: " + e); }
                    }
                    try { await Task.Delay(500, stop.Token); } catch (OperationCanceledException) { }
                }
            });
        }

        public void StopScan(ScanCallback callback)
        {
            lock (scans)
            {
                if (scans.Remove(callback, out var stop)) stop.Cancel();
            }
        }
    }
}
