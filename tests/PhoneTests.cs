using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace Cardiolink.Tests
{
    // The app's jobs, run from the phone stand-in as a user would.
    public class PhoneTests
    {
        /// <summary>
        /// Edits made with Replace must match exactly one place: " 72 98" and " 0 1 1200" appear
        /// only in the CG-0001 line. MiBand-3 has only a name and an address.
        /// </summary>
        const string Bands = "CG-0001 C0:FF:EE:00:00:01 72 98 118 76 87 0 1 1200 2.7\nGP-0002 C0:FF:EE:00:00:02 64 97 124 81 42 1 1 3500 2.5\nMiBand-3 F0:0D:00:00:00:03\n";

        static Phone Start(string home, string wristbands = Bands, string location = "on", int speed = 1)
        {
            var phone = new Phone(home, wristbands, location, speed);
            // Every run first shows a permission alert; answering yes and waiting for the granted
            // line leaves the app on its main page.
            phone.WaitFor("[alert] 權限");
            phone.Send("yes");
            phone.WaitFor("→ 允許");
            return phone;
        }

        [Fact]
        public void StartAsksForLocationOpensItsSettingsAndShowsNotConnected()
        {
            // With location "off" the app opens the location settings screen; back returns to the
            // main page, which must show 未連接.
            using (var phone = Start(Phone.NewHome(), Bands, "off"))
            {
                phone.WaitFor("[screen] android.settings.LOCATION_SOURCE_SETTINGS");
                phone.Send("back");
                Assert.Contains("connected_txt: 未連接", phone.Show());
            }
        }

        [Fact]
        public void MeasurementTimeSurvivesARestart()
        {
            string home = Phone.NewHome();
            using (var phone = Start(home))
            {
                Assert.Contains("time1: b120a.png", phone.Show());
                phone.Send("tap time2");
                phone.ShowUntil("time2: b360a.png");
                phone.Quit();
            }
            // The second run reuses the same home, so the choice saved by the first run must come
            // back: time2 selected and time1 showing its other image.
            using (var phone = Start(home))
            {
                var page = phone.Show();
                Assert.Contains("time2: b360a.png", page);
                Assert.Contains("time1: b120b.png", page);
            }
        }

        [Fact]
        public void ChoosingAWristbandListsOnlyWristbands()
        {
            using (var phone = Start(Phone.NewHome()))
            {
                phone.Send("tap 選擇手環");
                phone.WaitFor("[page] connect");
                var page = phone.ShowUntil("GP-0002");
                Assert.Contains("CG-0001", page);
                Assert.DoesNotContain("MiBand", page);
                // Tapping the button again with no wristband chosen must give the 請選擇手環 alert
                // instead of leaving the page.
                phone.Send("tap 選擇手環");
                phone.WaitFor("[alert] 請選擇手環");
            }
        }

        [Fact]
        public void AboutOpensAndBackReturns()
        {
            using (var phone = Start(Phone.NewHome()))
            {
                phone.Send("tap 關於");
                phone.WaitFor("[page] info");
                Assert.Contains("範例醫材股份有限公司", phone.Show());
                phone.Send("back");
                phone.WaitFor("[page] MainPage");
            }
        }

        static Phone Measure(string wristbands = Bands, int speed = 1)
        {
            var phone = Start(Phone.NewHome(), wristbands, "on", speed);
            phone.Send("tap str_btn");
            phone.WaitFor("[page] connect");
            phone.ShowUntil("CG-0001");
            phone.Send("tap CG-0001");
            phone.ShowUntil("Bind_checkbox.png");
            phone.Send("tap 選擇手環");
            phone.WaitFor("[page] MainPage");
            phone.WaitFor("配對成功");
            phone.WaitFor("開始量測");
            return phone;
        }

        [Fact]
        public void MeasurementEndsInTheResultChart()
        {
            using (var phone = Measure(Bands, 10))
            {
                phone.WaitFor("ECG量測中");
                phone.WaitFor("剩餘時間:");
                Assert.Contains("(screen kept on: yes)", phone.Show());
                phone.WaitFor("量測完成");
                var page = phone.ShowUntil("FastLineSeries");
                Assert.Contains("量測結果", page);
                Assert.DoesNotContain("FastLineSeries 0 points", page);
                Assert.Contains("(screen kept on: no)", page);
                // The time axis reaches the trace's last point.
                var x = Regex.Match(page, @"X 0\.\.([\d.]+),.* x axis 0\.\.([\d.]+) ");
                Assert.True(double.Parse(x.Groups[2].Value, CultureInfo.InvariantCulture) >= double.Parse(x.Groups[1].Value, CultureInfo.InvariantCulture), page);
                phone.Send("tap MasterPage_Back.png");
                // Back hides the result chart, and tapping chart_ecg brings it back.
                phone.ShowUntil("量測結果", gone: true);
                phone.Send("tap chart_ecg");
                phone.ShowUntil("量測結果");
            }
        }

        [Fact]
        public void AFlatEcgEndsInAFailureNotTheChart()
        {
            // Replacing " 72 98" with " 0 98" changes only CG-0001's line, which makes its trace
            // flat.
            using (var phone = Measure(Bands.Replace(" 72 98", " 0 98"), 10))
            {
                phone.WaitFor("量測完成");
                phone.WaitFor("量測失敗，請重新量測");
                Assert.DoesNotContain("量測結果", phone.Show());
            }
        }

        [Fact]
        public void TappingStartWhileMeasuringCancels()
        {
            using (var phone = Measure())
            {
                phone.WaitFor("ECG量測中");
                phone.Send("tap str_btn");
                phone.WaitFor("取消量測，請選擇下個量測裝置");
                // After cancelling, the app asks through an alert titled 詢問.
                phone.WaitFor("[alert] 詢問");
            }
        }

        [Fact]
        public void NoFingerCancelsTheMeasurement()
        {
            using (var phone = Measure(Bands.Replace(" 0 1 1200", " 0 0 1200")))
            {
                // Waits 90 s instead of the default 60 s.
                phone.WaitFor("未偵測到手指，取消量測，請重新連接手環", 90);
            }
        }
    }
}
