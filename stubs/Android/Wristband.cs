// Stand-in only (no Android counterpart): the simulated BLE wristbands that answer behind Android.Bluetooth.
// Settings: the file named by env WRISTBANDS, else wristbands.txt next to this assembly; one device a line
// ('#' starts a comment):  name address bpm spo2 sys dia battery charging finger steps firmware
// A line with only name and address is a device that only advertises (connecting to it fails).
// WRISTBAND_SPEED (default 1): the raw stream and the health notifications run that many times faster than real time.
// Every value sent is computed from the device's line and its own clock (the phone's clock + the offset last written).
// GATT, as the plugin speaks it:
//   ..34f7 clock (read/write): 7 BCD bytes 20 yy MM dd HH mm ss; a write sets the clock.
//   ..34ff config (read/write/notify): reads and notifications give the status: 5a a5 battery 0 0 0 fwMajor fwMinor
//          charging interval(min); a write of 5a a5 (the version command) also rewinds the pedometer records; b4 4b..: accepted.
//   2a19 battery (read): 1 byte.  a250df79.. pedometer (read): the next record, 11 bytes: 20 yy MM dd HH mm (BCD, record time),
//          index (2 bytes, time = now - index*interval), steps (2 bytes), sleep quality; last an end marker (index 0, steps ffff).
//   ..34f5 finger (notify): 01 after 1 s and then every 2 s, if finger is 1.
//   ..34f1 health (notify): 11 bytes each second: seq, seq, HH mm ss (BCD), 0, 0, HR, SpO2, SYS, DIA (the first two all 255).
//   ..34f3 raw (notify): 19-byte packets, three samples (ir, ppg, ecg, 2 bytes each, big-endian) and a packet counter, 200 samples/s.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Java.Util;

namespace Android.Bluetooth
{
    internal sealed class Wristband
    {
        const string Tail = "-0000-1000-8000-00805f9b34";
        const string Health = "00000000" + Tail + "f1", Raw = "00000000" + Tail + "f3", Finger = "00000000" + Tail + "f5",
            Clock = "00000000" + Tail + "f7", Config = "00000000" + Tail + "ff", Battery = "00002a19" + Tail + "fb",
            Pedometer = "a250df79-1b6e-47d0-906d-0069e61a4a3a", Cccd = "00002902" + Tail + "fb";
        const int Interval = 10;

        static readonly double Speed = double.TryParse(Environment.GetEnvironmentVariable("WRISTBAND_SPEED"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double s) && s > 0 ? s : 1;
        internal static readonly List<Wristband> All = Load();

        readonly int number, bpm, spo2, sys, dia, battery, steps;
        readonly bool hasGatt, charging, finger;
        readonly byte major, minor;
        TimeSpan offset;
        List<byte[]> records;
        int cursor;
        internal readonly BluetoothDevice Device;
        internal volatile BluetoothGatt Link;

        static List<Wristband> Load()
        {
            string file = Environment.GetEnvironmentVariable("WRISTBANDS");
            if (string.IsNullOrEmpty(file))
            {
                string dir = Path.GetDirectoryName(typeof(Wristband).Assembly.Location);
                file = Path.Combine(string.IsNullOrEmpty(dir) ? AppContext.BaseDirectory : dir, "wristbands.txt");
            }
            var list = new List<Wristband>();
            foreach (string line in File.ReadAllLines(file))
            {
                string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length >= 2 && !f[0].StartsWith("#")) list.Add(new Wristband(f, list.Count));
            }
            return list;
        }

        Wristband(string[] f, int number)
        {
            this.number = number;
            Device = new BluetoothDevice(this, f[0], f[1]);
            hasGatt = f.Length >= 11;
            if (!hasGatt) return;
            int I(int i) => int.Parse(f[i], CultureInfo.InvariantCulture);
            bpm = I(2); spo2 = I(3); sys = I(4); dia = I(5); battery = I(6); charging = I(7) != 0; finger = I(8) != 0; steps = I(9);
            string[] v = f[10].Split('.');
            major = byte.Parse(v[0], CultureInfo.InvariantCulture);
            minor = v.Length > 1 ? byte.Parse(v[1], CultureInfo.InvariantCulture) : (byte)0;
        }

        DateTime Now => DateTime.Now + offset;

        internal int Rssi() => -50 - 8 * number + (int)Math.Round(3 * Math.Sin(Now.TimeOfDay.TotalSeconds / 3 + number));

        internal static void Connect(Wristband band, BluetoothGatt gatt)
        {
            lock (All)
            {
                if (band == null || !band.hasGatt || band.Link != null)
                {
                    gatt.State(GattStatus.Failure, ProfileState.Disconnected, 1000);
                    return;
                }
                band.Link = gatt;
                gatt.Offered = band.Services();
                gatt.Live = true;
            }
            gatt.State(GattStatus.Success, ProfileState.Connecting, 50);
            gatt.State(GattStatus.Success, ProfileState.Connected, 300);
        }

        internal void Drop(BluetoothGatt gatt, bool tell)
        {
            lock (All)
            {
                if (Link != gatt) return;
                Link = null;
                gatt.Live = false;
            }
            foreach (var c in gatt.Offered.SelectMany(s => s.Characteristics)) c.Remote = false;
            if (tell) gatt.State(GattStatus.Success, ProfileState.Disconnected, 50);
        }

        List<BluetoothGattService> Services()
        {
            BluetoothGattService Service(string uuid, params (string uuid, GattProperty p)[] chars)
            {
                var service = new BluetoothGattService(UUID.FromString(uuid));
                foreach (var (u, p) in chars)
                {
                    var c = new BluetoothGattCharacteristic(UUID.FromString(u), p,
                        ((p & GattProperty.Read) != 0 ? GattPermission.Read : 0) | ((p & GattProperty.Write) != 0 ? GattPermission.Write : 0));
                    if ((p & GattProperty.Notify) != 0) c.Descriptors.Add(new BluetoothGattDescriptor(UUID.FromString(Cccd), c));
                    service.Characteristics.Add(c);
                }
                return service;
            }
            GattProperty r = GattProperty.Read, w = GattProperty.Write, n = GattProperty.Notify;
            return new List<BluetoothGattService>
            {
                Service("00000000" + Tail + "f0", (Health, n), (Raw, n), (Finger, n), (Clock, r | w), (Config, r | w | n)),
                Service("0000180f" + Tail + "fb", (Battery, r)),
                Service("a250df78-1b6e-47d0-906d-0069e61a4a3a", (Pedometer, r)),
            };
        }

        static byte B(int v) => (byte)(v / 10 * 16 + v % 10);
        static int D(byte b) => (b >> 4) * 10 + (b & 15);
        static byte[] Bcd(DateTime t) => new[] { B(t.Year / 100), B(t.Year % 100), B(t.Month), B(t.Day), B(t.Hour), B(t.Minute), B(t.Second) };

        byte[] Status() => new byte[] { 0x5a, 0xa5, (byte)battery, 0, 0, 0, major, minor, (byte)(charging ? 1 : 0), Interval };

        internal byte[] Read(string uuid)
        {
            switch (uuid)
            {
                case Clock: return Bcd(Now);
                case Config: return Status();
                case Battery: return new[] { (byte)battery };
                case Pedometer:
                    lock (this)
                    {
                        if (cursor == 0) records = Records();
                        byte[] record = records[cursor];
                        cursor = (cursor + 1) % records.Count;
                        return record;
                    }
                default: return null;
            }
        }

        internal void Write(string uuid, byte[] v)
        {
            if (uuid == Clock && v != null && v.Length >= 7)
            {
                try
                {
                    var t = new DateTime(D(v[0]) * 100 + D(v[1]), D(v[2]), D(v[3]), D(v[4]), D(v[5]), D(v[6]));
                    offset = TimeSpan.FromSeconds(Math.Ceiling((t - DateTime.Now).TotalSeconds));
                }
                catch (ArgumentException) { }
            }
            if (uuid == Config && v != null && v.Length >= 2 && v[0] == 0x5a && v[1] == 0xa5) lock (this) cursor = 0;
        }

        // Today's records: at most 12, spread over the intervals since midnight (oldest first), the steps split among them.
        List<byte[]> Records()
        {
            DateTime now = Now;
            int m = (int)(now - now.Date).TotalMinutes / Interval, count = Math.Min(12, m);
            var index = new List<int>();
            for (int j = 0; j < count; j++)
            {
                int i = m - (count > 1 ? j * (m - 1) / (count - 1) : 0);
                index.Add((i & 255) == 0 ? i - 1 : i);
            }
            int Weight(DateTime t) => t.Hour < 7 ? 1 : 2 + (t.Hour * 7 + t.Minute / Interval) % 5;
            int total = index.Sum(i => Weight(now.AddMinutes(-i * Interval))), left = steps;
            var list = new List<byte[]>();
            for (int j = 0; j < count; j++)
            {
                DateTime t = now.AddMinutes(-index[j] * Interval);
                int s = j == count - 1 ? left : steps * Weight(t) / total;
                left -= s;
                list.Add(Record(t, index[j], Math.Min(s, 0xfffe), t.Hour < 7 ? 1 + t.Minute / Interval % 3 : 0));
            }
            list.Add(Record(now, 0, 0xffff, 0));
            return list;
        }

        static byte[] Record(DateTime t, int index, int steps, int quality)
        {
            byte[] b = Bcd(t);
            return new[] { b[0], b[1], b[2], b[3], b[4], b[5], (byte)(index >> 8), (byte)index, (byte)(steps >> 8), (byte)steps, (byte)quality };
        }

        // A 0x2902 write: starts the characteristic's stream on enable; each stream checks, at every send, that it is still on.
        internal void Subscribe(BluetoothGatt gatt, BluetoothGattCharacteristic c, bool on)
        {
            if (c.Remote == on) return;
            c.Remote = on;
            if (!on) return;
            int generation = ++c.Generation;
            bool Running() => gatt.Live && c.Remote && c.Generation == generation;
            void Send(byte[] value) => gatt.Post(() =>
            {
                if (!Running() || !c.Local) return;
                c.SetValue(value);
                gatt.Callback.OnCharacteristicChanged(gatt, c);
            });
            Func<Task> stream = c.Uuid.ToString() switch
            {
                Finger => async () =>
                {
                    if (!finger) return;
                    for (int wait = 1000; ; wait = 2000)
                    {
                        await Task.Delay(wait);
                        if (!Running()) return;
                        Send(new byte[] { 1 });
                    }
                },
                Config => async () =>
                {
                    for (int wait = 200; ; wait = 5000)
                    {
                        await Task.Delay(wait);
                        if (!Running()) return;
                        Send(Status());
                    }
                },
                Health => async () =>
                {
                    for (int k = 0; ; k++)
                    {
                        await Task.Delay((int)(1000 / Speed));
                        if (!Running()) return;
                        Send(HealthPacket(k));
                    }
                },
                Raw => async () =>
                {
                    var clock = Stopwatch.StartNew();
                    long n = 0;
                    int packet = 0;
                    while (Running())
                    {
                        for (long due = (long)(clock.Elapsed.TotalSeconds * 200 * Speed); n + 3 <= due; packet++)
                        {
                            var p = new byte[19];
                            for (int i = 0; i < 3; i++, n++) Sample(n / 200.0, p, i * 6);
                            p[18] = (byte)packet;
                            Send(p);
                        }
                        await Task.Delay(20);
                    }
                },
                _ => () => Task.CompletedTask,
            };
            Task.Run(stream);
        }

        byte[] HealthPacket(int k)
        {
            DateTime t = Now;
            byte[] b = Bcd(t);
            var p = new byte[] { (byte)(k >> 8), (byte)k, b[4], b[5], b[6], 0, 0, 255, 255, 255, 255 };
            if (k < 2) return p;
            if (bpm == 0) { p[7] = p[8] = p[9] = p[10] = 0; return p; }
            double x = t.TimeOfDay.TotalSeconds;
            byte Value(double v) => (byte)Math.Max(0, Math.Min(254, Math.Round(v)));
            p[7] = Value(bpm + 2 * Math.Sin(x / 7));
            p[8] = Value(Math.Min(100, spo2 + Math.Sin(x / 11)));
            p[9] = Value(sys + 3 * Math.Sin(x / 13));
            p[10] = Value(dia + 2 * Math.Sin(x / 17));
            return p;
        }

        static double Wave(double d, double at, double width, double height) => height * Math.Exp(-(d - at) * (d - at) / (2 * width * width));

        // One sample at t seconds into the stream: P-QRS-T beats at bpm (R +3000 over 20000), PPG (red) and IR pulses whose
        // AC/DC ratio follows the SpO2; all flat when bpm is 0.
        void Sample(double t, byte[] p, int o)
        {
            double ecg = 20000, ppg = 30000, ir = 45000;
            if (bpm > 0)
            {
                double period = 60.0 / bpm, ratio = Math.Max(0.1, (110 - spo2) / 25.0), breath = Math.Sin(2 * Math.PI * 0.2 * t);
                long beat = (long)Math.Floor(t / period);
                ecg += 150 * breath;
                ppg += 100 * breath;
                ir += 150 * breath;
                for (long k = beat - 2; k <= beat + 1; k++)
                {
                    double d = t - (k + 0.5) * period;
                    ecg += Wave(d, -0.17, 0.025, 180) + Wave(d, -0.03, 0.01, -350) + Wave(d, 0, 0.012, 3000)
                        + Wave(d, 0.03, 0.012, -700) + Wave(d, 0.26, 0.045, 550);
                    double pulse = Wave(d, 0.22, 0.07, 1) + Wave(d, 0.45, 0.06, 0.35);
                    ir += 1500 * pulse;
                    ppg += 1000 * ratio * pulse;
                }
            }
            foreach (double v in new[] { ir, ppg, ecg })
            {
                int x = (int)Math.Max(0, Math.Min(65535, Math.Round(v)));
                p[o++] = (byte)(x >> 8);
                p[o++] = (byte)x;
            }
        }
    }
}
