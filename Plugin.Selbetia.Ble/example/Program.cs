// The plugin's one short example: scan, connect, read, measure and read back the saved history of a wristband.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Selbetia.Ble;
using Plugin.Selbetia.Ble.Abstractions;

namespace Example
{
    class Program
    {
        static async Task Main(string[] args)
        {
            // Gives the process a fresh HOME under the temp folder, with a Documents subfolder
            // already created.
            string home = Path.Combine(Path.GetTempPath(), "cardiolink-example");
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            Environment.SetEnvironmentVariable("HOME", home);

            IBle ble = CrossBle.Createble();
            // The phone's Bluetooth is off until an app turns it on, as the app's MainActivity does.
            ((Android.Bluetooth.BluetoothManager)Android.App.Application.Context.GetSystemService("bluetooth")).Adapter.Enable();
            // Handlers are attached before scanning starts. The stub scanner reports each
            // advertising band about every 0.5 s, so the 1.5 s wait sees each band about three
            // times.
            ble.OnScanDevicesIn += (s, d) => Console.WriteLine("seen " + d.Name + " " + d.Id + " rssi " + d.Rssi);
            ble.AdapterStatusChange += (s, e) => Console.WriteLine("status " + e);
            ble.StartScanningForDevices();
            await Task.Delay(1500);
            ble.StopScanningForDevices();

            // The first command-line argument chooses the wristband's address; without it a fixed
            // address is used.
            string address = args.Length > 0 ? args[0] : "C0:FF:EE:00:00:01";
            IDev dev = await ble.GetKnownDevices(address, 5);
            Console.WriteLine("known device: " + dev.Name + " " + dev.Id);
            dev.ConnectToDevice();
            // Polls every 200 ms for at most 100 rounds, so it gives up after about 20 s.
            for (int i = 0; i < 100 && ble.AdapterConnectStatus != AdapterConnectStatus.Connected; i++) { await Task.Delay(200); }
            if (ble.AdapterConnectStatus != AdapterConnectStatus.Connected)
            {
                Console.WriteLine("not connected: " + ble.AdapterConnectStatus);
                ble.Dispose();
                return;
            }
            await Task.Delay(1000);
            Console.WriteLine("connected device: " + ble.ShowConnectedDevices()?.Name);

            // Sets the band's clock to the phone's time, then waits a second before reading it
            // back.
            dev.SelbetiaWriteRealTimeClock(DateTime.Now);
            await Task.Delay(1000);
            Console.WriteLine("clock: " + await dev.SelbetiaReadRealTimeClock());
            Console.WriteLine("firmware: " + await dev.SelbetiaReadDeviceVersion());
            Console.WriteLine("battery: " + await dev.SelbetiaReadBattery() + "%");
            // The handler is attached before battery notifications are switched on, and they are
            // switched off again after 1.5 s.
            dev.BatteryStatusEvent += c => Console.WriteLine("charging: " + c);
            dev.SelbetiaNotifyBatteryStatus(true);
            await Task.Delay(1500);
            dev.SelbetiaNotifyBatteryStatus(false);

            var walk = await dev.SelbetiaReadPedometer();
            int steps = 0;
            foreach (var w in walk) { steps += w.Step; }
            Console.WriteLine("pedometer: " + walk.Count + " records, " + steps + " steps");

            // Completes when a packet flagged final arrives. TrySetResult stops a second final
            // packet from throwing.
            var health = new TaskCompletionSource<bool>();
            dev.SelbetiaNotifyHealthEvent += (seq, final, hr, spo2, sys, dia, finger) =>
            {
                Console.WriteLine("health " + seq + (final ? " final" : "") + ": HR " + hr + " SpO2 " + spo2 + " BP " + sys + "/" + dia + (finger ? "" : " (no finger)"));
                if (final) { health.TrySetResult(true); }
            };
            await dev.SelbetiaNotifyHealth(true, false, false, 4);
            // WhenAny caps the wait at 30 s and does not throw on timeout, so the run goes on
            // either way.
            await Task.WhenAny(health.Task, Task.Delay(30000));
            await Task.Delay(2000);
            await dev.SelbetiaNotifyHealth(false, false, true, 0);
            await Task.Delay(2000);

            int events = 0;
            // Only counts ECG/PPG events; the total is printed after about six seconds of
            // streaming.
            dev.SelbetiaNotifyEcgPpgEvent += (ms, ir, ecg, ppg, count) => events++;
            dev.QuickFingerTriggerEvent += (s, f) => Console.WriteLine("finger detected");
            await dev.SelbetiaNotifyEcgPpg(true, SampleRateDraw.draw100ms, true);
            await Task.Delay(6000);
            var latest = await dev.GetLatestMeasureData();
            Console.WriteLine("ECG events: " + events + ", latest measure data: " + latest.ecg_hight.Length + " ECG samples, " + latest.ppg_hight.Length + " PPG, " + latest.ir_hight.Length + " IR");
            await Task.Delay(2000);
            await dev.SelbetiaNotifyEcgPpg(false, SampleRateDraw.draw100ms, true);

            // The range runs from midnight to one minute past now.
            DateTime from = DateTime.Today, to = DateTime.Now.AddMinutes(1);
            var bio = await ble.GetBioDataFileList("", from, to);
            Console.WriteLine("ECG files today: " + bio.Count + ", last 5: " + (await ble.GetBioDataFileListlimit("", 5, 0)).Count);
            // Only the last entry in the list is opened, both as samples and as raw bytes.
            if (bio.Count > 0)
            {
                var b = await ble.GetBioData(bio[bio.Count - 1].FileId);
                var bb = await ble.GetBioData_byte(bio[bio.Count - 1].FileId);
                Console.WriteLine("ECG file " + bio[bio.Count - 1].FileId + ": " + b.ECG.Length + " samples, ECG " + b.ECG.Min() + ".." + b.ECG.Max() + ", " + bb.ecg_h.Length + " bytes each");
            }
            var hl = await ble.GetHealthDataFileList("", from, to);
            Console.WriteLine("health files today: " + hl.Count);
            if (hl.Count > 0)
            {
                var h = await ble.GetHealthData(hl[hl.Count - 1].FileId);
                Console.WriteLine("health file " + hl[hl.Count - 1].FileId + ": HR " + h.HR + " SpO2 " + h.SP02 + " BP " + h.SYS + "/" + h.DIA);
            }
            Console.WriteLine("walk records today: " + (await ble.GetWalkDataFile("", from, to)).Count + ", sleep records: " + (await ble.GetSleepDataFile("", from, to)).Count);

            // Waits a second after disconnecting before printing the status.
            dev.DisconnectDevice();
            await Task.Delay(1000);
            Console.WriteLine("status after disconnect: " + ble.AdapterConnectStatus);
            ble.Dispose();
        }
    }
}
