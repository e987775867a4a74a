/*
 * Checks plugin and storage rules directly, without the phone process. It feeds raw samples to a
 * BleDevice and compares the values its events report, passes a marker characteristic to
 * GattCallback, and fills the SQLite database to test date ranges, paging, sleep marking and
 * deletion. The constructor runs before each test and prepares the data folder and the shared
 * database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Bluetooth;
using Java.Util;
using Plugin.Selbetia.Ble;
using Plugin.Selbetia.Ble.Abstractions;
using Xunit;

namespace Cardiolink.Tests
{
    public class PluginRuleTests
    {
        public PluginRuleTests()
        {
            Wristbands.GiveDataFolder();
            // Database.db is static, so the database is opened only by the first test that runs.
            if (Database.db == null) { Database.InitSqlite(); }
        }

        static List<int> Drawn(SampleRateDraw rate, params int[] ecg)
        {
            var dev = new BleDevice("", "", 0, false);
            var drawn = new List<int>();
            dev.SelbetiaNotifyEcgPpgEvent += (ms, ir, e, ppg, count) => drawn.Add(e);
            dev.SelbetiaNotifyEcgPpg(false, rate, false).Wait();
            // Each sample is split into a high and a low byte, e.g. 300 gives 1 and 44, which the
            // device joins back as 1·256 + 44; samples must stay below 65536.
            foreach (int e in ecg) { dev.set_ecg_data(0, 0, 0, 0, (byte)(e / 256), (byte)(e % 256), -1); }
            return drawn;
        }

        [Fact]
        public void EcgSamplesAreAveragedBySampleRateDraw()
        {
            Assert.Equal(new[] { 100, 200, 300, 400 }, Drawn(SampleRateDraw.draw50ms, 100, 200, 300, 400));
            // The expected values show that draw100ms reports the first sample of each pair.
            Assert.Equal(new[] { 100, 300 }, Drawn(SampleRateDraw.draw100ms, 100, 200, 300, 400));
            // draw200ms reports, for each group of four, the mean of the first three:
            // (100+200+300)/3 = 200 and (500+600+700)/3 = 600; the 999s do not count.
            Assert.Equal(new[] { 200, 600 }, Drawn(SampleRateDraw.draw200ms, 100, 200, 300, 999, 500, 600, 700, 999));
        }

        static List<string> Health(int time, params int[] hr)
        {
            var dev = new BleDevice("", "", 0, false) { SelbetiaNotifyHealth_time = time };
            var events = new List<string>();
            dev.SelbetiaNotifyHealthEvent += (seq, final, h, spo2, sys, dia, finger) => events.Add(seq + (final ? " final " : " ") + h + " " + spo2 + " " + sys + " " + dia + " " + finger);
            foreach (int h in hr)
            {
                byte v = (byte)h;
                // The reading goes in bytes 7, 9 and 10 of the packet. Byte 8 is 97, or 255 when
                // the reading is 255.
                dev.QuickHRSPO2BPEvent_f(new byte[] { 0, 0, 0, 0, 0, 0, 0, v, (byte)(h == 255 ? 255 : 97), v, v });
            }
            return events;
        }

        [Fact]
        public void HealthFinalValueIsTheMeanOfUpToTheLastThreeReadings()
        {
            // The 255 reading is left out, so the mean is (70+72)/2 = 71, with SpO2 97.
            Assert.Equal("3 final 71 97 71 71 True", Health(3, 255, 70, 72).Last());
            // Only the last three of five count: (60+80+100)/3 = 80.
            Assert.Equal("5 final 80 97 80 80 True", Health(5, 60, 70, 60, 80, 100).Last());
            // When every reading is 255, the final event reports zeros.
            Assert.Equal("2 final 0 0 0 0 True", Health(2, 255, 255).Last());
            // The first event of a three-reading run starting with 255 reports the raw 255s as a
            // non-final event.
            Assert.Equal("1 255 255 255 255 False", Health(3, 255, 70).First());
        }

        [Fact]
        public void PedometerEndMarkerEndsTheReading()
        {
            Ble.IsPedometer = true;
            Ble.Pedometer = new List<Data>();
            var marker = new BluetoothGattCharacteristic(UUID.FromString("a250df79-1b6e-47d0-906d-0069e61a4a3a"), GattProperty.Read, GattPermission.Read);
            var now = DateTime.Now;
            // The value holds today's month and day in BCD and 255, 255 in bytes 8 and 9; reading
            // it must switch pedometer mode off and add no data.
            marker.SetValue(new byte[] { 0, 0, Wristbands.Bcd(now.Month), Wristbands.Bcd(now.Day), 0, 0, 0, 0, 255, 255, 0 });
            new GattCallback(null).OnCharacteristicRead(null, marker, GattStatus.Success);
            Assert.False(Ble.IsPedometer);
            Assert.Empty(Ble.Pedometer);
        }

        [Fact]
        public void DatabaseRangesLimitsDeletionAndSleeping()
        {
            // A new user id on each run keeps rows from earlier runs out of the counts.
            Database.Userid = "rules" + Guid.NewGuid().ToString("N");
            var day = new DateTime(2001, 2, 3, 10, 0, 0);
            for (int i = 0; i < 4; i++)
            {
                Database.SaveSqlite_biodata(day.AddHours(i), 0, "", new byte[] { 1 }, new byte[] { 2 }, new byte[] { 3 }, new byte[] { 4 }, new byte[] { 5 }, new byte[] { 6 }, true);
                Database.SaveSqlite_healthdata(day.AddHours(i), 0, "", "7" + i, "98", "120", "80", true);
                Database.SaveSqlite_walkdata(day.AddHours(i), 100 + i, i, "006" + i);
            }
            string uid = Database.Userid;
            // Ranges include both ends: 11:00 to 12:00 gives 2 rows, 12:00 to 17:00 gives the
            // 12:00 and 13:00 rows, and 10:00 to 12:00 gives 3 walks.
            Assert.Equal(2, Database.GetSqlite_biodata_filelist(uid, day.AddHours(1), day.AddHours(2)).Count);
            Assert.Equal(2, Database.GetSqlite_healthdata_filelist(uid, day.AddHours(2), day.AddHours(5)).Count);
            Assert.Equal(3, Database.GetSqlite_Walkdata(uid, day, day.AddHours(2)).Count);

            // Newest first, skipping 1 and taking 2: of 13:00, 12:00, 11:00 and 10:00, this gives
            // 12:00 and 11:00. The health call skips 2 and takes up to 5, which leaves HR 71 and
            // 70.
            var page = Database.GetSqlite_biodata_filelist_l(uid, 2, 1);
            Assert.Equal(new[] { day.AddHours(2), day.AddHours(1) }, page.Select(f => f.FileCreateDate));
            Assert.Equal(new[] { 71, 70 }, Database.GetSqlite_healthdata_filelist_l(uid, 5, 2).Select(f => Database.GetSqlite_healthdata(f.FileId).HR));
            // IR is joined from the fourth and fifth byte arrays saved: 1·256 + 2 = 258.
            Assert.Equal(new[] { 1 * 256 + 2 }, Database.GetSqlite_biodata(page[0].FileId).IR);

            var slept = Database.SetSleepDataToSleeping(uid, day.AddHours(1), day.AddHours(2));
            Assert.Equal(new[] { 1, 2 }, slept.Select(d => d.Quality));
            Assert.Equal(new[] { 0, 11, 12, 3 }, Database.GetSqlite_Sleepdata(uid, day, day.AddHours(3)).Select(s => s.Sleep));

            // Rows dated before the cutoff are removed, so only the 12:00 and 13:00 rows stay:
            // walks 102 and 103.
            Database.DeleteOldData(day.AddHours(2));
            Assert.Equal(2, Database.GetSqlite_biodata_filelist(uid, day, day.AddHours(5)).Count);
            Assert.Equal(2, Database.GetSqlite_healthdata_filelist(uid, day, day.AddHours(5)).Count);
            Assert.Equal(new[] { 102, 103 }, Database.GetSqlite_Walkdata(uid, day, day.AddHours(5)).Select(w => w.Walk));
        }
    }
}
