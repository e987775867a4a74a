/*
 * Tests the plugin's scanning, connecting, clock, battery, ECG, health, pedometer and
 * characteristic calls against simulated wristbands, using the data folder and settings that
 * Wristbands sets up. xUnit builds a new instance for each test, but the IBle is static, so the
 * plugin is created and Bluetooth enabled only once per process, while each instance gets a fresh
 * UserId. Each test calls Connect first, which scans for CG, connects, waits for services and
 * initialises the device. DisposeAsync then disconnects it. Waits are done by polling with Until,
 * never by events alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Bluetooth;
using Java.Util;
using Plugin.Selbetia.Ble;
using Plugin.Selbetia.Ble.Abstractions;
using Xunit;

namespace Cardiolink.Tests
{
    // The plugin's jobs, through its public calls, against the wristbands of Wristbands.Settings.
    public class PluginTests : IAsyncLifetime
    {
        /// <summary>
        /// Address of the wristband every test connects to; the first test asserts its name is
        /// CG-0100.
        /// </summary>
        const string CG = "C0:FF:EE:00:01:00";
        static IBle ble;
        /// <summary>
        /// Set by each test from Connect so that DisposeAsync can disconnect it.
        /// </summary>
        IDev dev;

        public PluginTests()
        {
            // GiveDataFolder returns early after its first call, so the environment is set only
            // once, and before the plugin is created below.
            Wristbands.GiveDataFolder();
            if (ble == null)
            {
                ble = CrossBle.Createble();
                // Bluetooth is turned on after the plugin was made, as on a phone where it was off.
                ((BluetoothManager)Android.App.Application.Context.GetSystemService("bluetooth")).Adapter.Enable();
            }
            // A new UserId per test instance means file lists filtered by ble.UserId only see this
            // test's saved data, which is why the later tests can assert a single file.
            ble.UserId = "plugin" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Polls every 100 ms for up to seconds * 10 checks: the default 20 gives 200 checks, about
        /// 20 s. The final Assert fails the test on timeout instead of throwing, and it still
        /// passes if the condition turns true on the last check.
        /// </summary>
        static async Task Until(Func<bool> done, int seconds = 20)
        {
            for (int i = 0; i < seconds * 10 && !done(); i++) { await Task.Delay(100); }
            Assert.True(done());
        }

        async Task<IDev> Connect()
        {
            var d = await ble.GetKnownDevices(CG, 10);
            ble.StopScanningForDevices();
            d.ConnectToDevice();
            // Connected status alone is not enough, since it can be reported before the static
            // gattServices list is filled.
            await Until(() => ble.AdapterConnectStatus == AdapterConnectStatus.Connected && Ble.gattServices != null);
            // Ble.timer may read the clock before the services are found, leaving BleDevice uninitialised until its next call.
            if (((BleDevice)d).RealTimeClockCharacteristic == null) { await d.SelbetiaReadRealTimeClock(); }
            ((BleDevice)d).QuickInit();
            await Task.Delay(500);
            return d;
        }

        /// <summary>
        /// Nothing to prepare here; setup is done in the constructor and in Connect.
        /// </summary>
        public Task InitializeAsync() { return Task.CompletedTask; }

        public async Task DisposeAsync()
        {
            // The test may already be disconnected or may have failed before connecting; skipping
            // those cases avoids a 20 s wait for a Disconnect status.
            if (dev != null && ble.AdapterConnectStatus == AdapterConnectStatus.Connected)
            {
                dev.DisconnectDevice();
                await Until(() => ble.AdapterConnectStatus == AdapterConnectStatus.Disconnect);
            }
        }

        [Fact]
        public async Task ScanConnectDisconnectAndConnectAgain()
        {
            // The set drops repeated scan results, so a count of 3 means three distinct name and
            // address pairs. Both handlers lock because callbacks may arrive on other threads.
            var seen = new HashSet<string>();
            var statuses = new List<AdapterConnectStatus>();
            EventHandler<IDev> scanned = (s, d) => { lock (seen) { seen.Add(d.Name + " " + d.Id); } };
            ble.OnScanDevicesIn += scanned;
            // Records every adapter status change, so the reconnect below can be checked for a
            // Disconnect and two Connected entries.
            ble.AdapterStatusChange += (s, e) => { lock (statuses) { statuses.Add(e); } };
            ble.StartScanningForDevices();
            await Until(() => { lock (seen) { return seen.Count == 3; } });
            ble.StopScanningForDevices();
            ble.OnScanDevicesIn -= scanned;
            Assert.Contains("GP-0200 C0:FF:EE:00:02:00", seen);

            dev = await Connect();
            Assert.Equal("CG-0100", dev.Name);
            // ShowConnectedDevices gives the connected device here and null once it has
            // disconnected.
            Assert.Equal(CG, ble.ShowConnectedDevices().Id);
            dev.DisconnectDevice();
            await Until(() => ble.AdapterConnectStatus == AdapterConnectStatus.Disconnect);
            Assert.Null(ble.ShowConnectedDevices());

            // Reconnects with the same IDev object, without a new scan.
            dev.ConnectToDevice();
            await Until(() => ble.AdapterConnectStatus == AdapterConnectStatus.Connected);
            // Two Connected entries come from the first connect and this reconnect.
            await Until(() => { lock (statuses) { return statuses.Count(s => s == AdapterConnectStatus.Connected) >= 2; } });
            Assert.Contains(AdapterConnectStatus.Disconnect, statuses);
        }

        [Fact]
        public async Task ClockVersionBatteryAndCharging()
        {
            dev = await Connect();
            var charging = new List<bool>();
            dev.BatteryStatusEvent += c => { lock (charging) { charging.Add(c); } };
            dev.SelbetiaNotifyBatteryStatus(true);
            // A fixed time; the wristband's clock keeps running, so the read must fall within 10 s
            // after it (InRange includes both bounds).
            var written = new DateTime(2024, 3, 5, 6, 7, 8);
            dev.SelbetiaWriteRealTimeClock(written);
            await Task.Delay(1000);
            var clock = await dev.SelbetiaReadRealTimeClock();
            Assert.InRange(clock, written, written.AddSeconds(10));
            Assert.Equal("3.4", await dev.SelbetiaReadDeviceVersion());
            Assert.Equal(55, await dev.SelbetiaReadBattery());
            // The charging event may arrive after the reads, so it is polled for.
            await Until(() => { lock (charging) { return charging.Count > 0; } });
            Assert.True(charging[0]);
            dev.SelbetiaNotifyBatteryStatus(false);

            // A call made before the services were found (as Ble.timer's may be) does not keep the next clock write from its retry.
            dev.DisconnectDevice();
            await Until(() => ble.AdapterConnectStatus == AdapterConnectStatus.Disconnect);
            dev.ConnectToDevice();
            // Called right after ConnectToDevice, before services are found, it must throw.
            Assert.ThrowsAny<Exception>(() => ((BleDevice)dev).QuickInit());
            await Until(() => ble.AdapterConnectStatus == AdapterConnectStatus.Connected && Ble.gattServices != null);
            // Writing a year later lets the read tell this write apart from the earlier one.
            dev.SelbetiaWriteRealTimeClock(written.AddYears(1));
            await Task.Delay(1000);
            Assert.InRange(await dev.SelbetiaReadRealTimeClock(), written.AddYears(1), written.AddYears(1).AddSeconds(10));
        }

        [Fact]
        public async Task EcgStreamIsSavedAndReadBack()
        {
            dev = await Connect();
            int events = 0;
            bool finger = false;
            dev.QuickFingerTriggerEvent += (s, f) => finger = f;
            dev.SelbetiaNotifyEcgPpgEvent += (ms, ir, ecg, ppg, count) => events++;
            // True means the stream was started.
            Assert.True(await dev.SelbetiaNotifyEcgPpg(true, SampleRateDraw.draw100ms, true));
            await Until(() => events > 200);
            Assert.True(finger);
            var latest = await dev.GetLatestMeasureData();
            Assert.True(latest.ecg_hight.Length >= 2 * 200);
            Assert.Equal(2 * latest.ecg_hight.Length, latest.ecg_all.Length);
            await Task.Delay(2000);
            Assert.True(await dev.SelbetiaNotifyEcgPpg(false, SampleRateDraw.draw100ms, true));

            // The range from midnight today to a minute ahead covers a file saved just now.
            var files = await ble.GetBioDataFileList(ble.UserId, DateTime.Today, DateTime.Now.AddMinutes(1));
            Assert.Single(files);
            // The limited list with count 1 and offset 0 must start with that same file.
            Assert.Equal(files[0].FileId, (await ble.GetBioDataFileListlimit(ble.UserId, 1, 0))[0].FileId);
            var bio = await ble.GetBioData(files[0].FileId);
            var bytes = await ble.GetBioData_byte(files[0].FileId);
            Assert.True(bio.ECG.Length > 400);
            // Each stored value is high byte * 256 + low byte; for example ecg_h 3 and ecg_l 232
            // give 1000.
            Assert.Equal(bio.ECG[10], bytes.ecg_h[10] * 256 + bytes.ecg_l[10]);
            int beats = 0, top = bio.ECG.Max(), bottom = bio.ECG.Min();
            Assert.True(top - bottom > 2000);
            for (int i = 1; i < bio.ECG.Length; i++)
            {
                // Counts upward crossings of the midpoint; with top 3000 and bottom 500 the
                // integer midpoint is 1750.
                if (bio.ECG[i] > (top + bottom) / 2 && bio.ECG[i - 1] <= (top + bottom) / 2) { beats++; }
            }
            // About one beat per 200 samples: 1000 samples allow 4 to 6 beats.
            Assert.InRange(beats, bio.ECG.Length / 200 - 1, bio.ECG.Length / 200 + 1);
        }

        [Fact]
        public async Task HealthMeasurementIsSavedAndReadBack()
        {
            dev = await Connect();
            var final = new TaskCompletionSource<int[]>();
            // Only the event with last set completes the task; TrySetResult ignores any later
            // ones.
            dev.SelbetiaNotifyHealthEvent += (seq, last, hr, spo2, sys, dia, finger) => { if (last) { final.TrySetResult(new[] { hr, spo2, sys, dia }); } };
            Assert.True(await dev.SelbetiaNotifyHealth(true, false, true, 4));
            // WaitAsync throws a TimeoutException if no final result comes within 30 s.
            var values = await final.Task.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.InRange(values[0], 57, 63);
            Assert.InRange(values[2], 118, 124);
            await Task.Delay(2000);
            await dev.SelbetiaNotifyHealth(false, false, true, 0);

            var files = await ble.GetHealthDataFileList(ble.UserId, DateTime.Today, DateTime.Now.AddMinutes(1));
            // Assert.Single both checks there is one file and returns it.
            var saved = await ble.GetHealthData(Assert.Single(files).FileId);
            Assert.InRange(saved.HR, 57, 63);
            Assert.InRange(saved.DIA, 76, 82);
            Assert.Equal(files[0].FileId, (await ble.GetHealthDataFileListlimit(ble.UserId, 1, 0))[0].FileId);
        }

        [Fact]
        public async Task PedometerIsReadIntoTheWalkTable()
        {
            dev = await Connect();
            var records = await dev.SelbetiaReadPedometer();
            Assert.Equal(900, records.Sum(r => r.Step));
            var walk = await ble.GetWalkDataFile(ble.UserId, DateTime.Today, DateTime.Now.AddMinutes(1));
            Assert.Equal(900, walk.Sum(w => w.Walk));
            var sleep = await ble.GetSleepDataFile(ble.UserId, DateTime.Today, DateTime.Now.AddMinutes(1));
            var marked = await ble.SetSleepDataToSleeping(ble.UserId, DateTime.Today, DateTime.Now.AddMinutes(1));
            // SetSleepDataToSleeping returns qualities equal to the sleep values before marking;
            // afterwards each stored Sleep value is 10 higher.
            Assert.Equal(sleep.Select(s => s.Sleep), marked.Select(d => d.Quality));
            Assert.Equal(sleep.Select(s => s.Sleep + 10), (await ble.GetSleepDataFile(ble.UserId, DateTime.Today, DateTime.Now.AddMinutes(1))).Select(s => s.Sleep));

            // A record of another day is skipped and the reading goes on to the end marker.
            Ble.Pedometer = new List<Data>();
            // Clearing the static list and raising the flag, then passing a built characteristic
            // straight to _gattCallback, imitates a pedometer read without the device sending it.
            Ble.IsPedometer = true;
            var yesterday = DateTime.Now.AddDays(-1);
            var other = new BluetoothGattCharacteristic(UUID.FromString("a250df79-1b6e-47d0-906d-0069e61a4a3a"), GattProperty.Read, GattPermission.Read);
            other.SetValue(new byte[] { 0x20, 0, Wristbands.Bcd(yesterday.Month), Wristbands.Bcd(yesterday.Day), 0, 0, 0, 1, 0x10, 0xE1, 0 });
            Ble._gattCallback.OnCharacteristicRead(Ble.bluetoothGatt, other, GattStatus.Success);
            // IsPedometer turns false when the reading has finished.
            await Until(() => !Ble.IsPedometer);
            // The total stays at the device's 900, so the injected record added no steps.
            Assert.Equal(900, Ble.Pedometer.Sum(r => r.Step));

            // A record whose index has a zero low byte is kept, not taken for the end marker.
            Ble.Pedometer = new List<Data>();
            Ble.IsPedometer = true;
            other.SetValue(new byte[] { 0x20, 0, Wristbands.Bcd(DateTime.Now.Month), Wristbands.Bcd(DateTime.Now.Day), 0, 0, 1, 0, 0, 0x10, 0 });
            Ble._gattCallback.OnCharacteristicRead(Ble.bluetoothGatt, other, GattStatus.Success);
            await Until(() => !Ble.IsPedometer);
            // 916 is more than the device's 900, so the injected record was counted.
            Assert.Equal(916, Ble.Pedometer.Sum(r => r.Step));

            // A cutoff a minute ahead covers everything saved today, so the walk table must come
            // back empty.
            ble.DeleteOldData(DateTime.Now.AddMinutes(1));
            Assert.Empty(await ble.GetWalkDataFile(ble.UserId, DateTime.Today, DateTime.Now.AddMinutes(1)));
        }

        [Fact]
        public async Task CharacteristicHandlerReadsWritesAndNotifies()
        {
            dev = await Connect();
            var clock = new GattCharacteristicHandler("00000000-0000-1000-8000-00805f9b34f7");
            clock.Write(new byte[] { 0x20, 0x25, 0x11, 0x12, 0x13, 0x14, 0x15 });
            // Gives the write time to reach the wristband before it is read back.
            await Task.Delay(300);
            // Two reads at once each get their own characteristic's value.
            var read = await Task.WhenAll(clock.ReadCallBack(), new GattCharacteristicHandler("00002a19-0000-1000-8000-00805f9b34fb").ReadCallBack());
            // Only the first six bytes are compared with what was written.
            Assert.Equal(new byte[] { 0x20, 0x25, 0x11, 0x12, 0x13, 0x14 }, read[0].Take(6));
            Assert.Equal(new byte[] { 55 }, read[1]);

            var config = new GattCharacteristicHandler("00000000-0000-1000-8000-00805f9b34ff");
            var notified = new TaskCompletionSource<byte[]>();
            config.NotifyEvent += (s, value) => notified.TrySetResult(value);
            config.Notify();
            // isNotify is already set as soon as Notify returns.
            Assert.True(config.isNotify);
            // Waits up to 20 s for the first notified value.
            var status = await notified.Task.WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Equal(1, status[8]);
            config.StopNotify();
        }
    }
}
