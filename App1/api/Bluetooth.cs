/*
 * Wraps one BLE adapter in static state: init creates it and starts a timer loop that, while
 * isSearchLoop is set, alternately stops and starts scanning every four seconds. While scanning is
 * on, discovered devices whose names start with one of three prefixes are added to ScanDevices on
 * the main thread, with no duplicate Id. The same loop clears isConnectLoop once the adapter
 * reports Opened. The start and stop methods do nothing until init has set bluetooth.
 */
using Plugin.Selbetia.Ble;
using Plugin.Selbetia.Ble.Abstractions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace App1.api
{
    public static class Bluetooth
    {
        public static bool is_ble_reconnect = false;
        /// <summary>
        /// Starts true, so the first loop tick with isSearchLoop set calls StopSearchDevice rather
        /// than StartSearchDevice.
        /// </summary>
        public static bool scan_started = true;
        public static IBle bluetooth = null;
        public static List<IDev> ScanDevices = new List<IDev>();
        public static IDev ConnectDevices = null;
        public static bool isSearchLoop = false;
        public static bool isConnectLoop = false;
        public static int count = 0;

        public static void init()
        {
            bluetooth = CrossBle.Createble();
            SearchLoop();
        }

        public static void StartSearchDevice()
        {
            if (bluetooth != null)
            {
                // StopSearchDevice removes this handler, so a start followed by a stop leaves it
                // attached once.
                bluetooth.OnScanDevicesIn += Bluetooth_OnScanDevicesIn;
                bluetooth.StartScanningForDevices();
            }
        }

        public static void StopSearchDevice()
        {
            if (bluetooth != null)
            {
                bluetooth.OnScanDevicesIn -= Bluetooth_OnScanDevicesIn;
                bluetooth.StopScanningForDevices();
            }
        }

        public async static void SearchLoop()
        {
            await Task.Delay(2000);

            // The callback returns whether bluetooth exists, so the timer repeats every 4000 ms
            // until bluetooth is null.
            Device.StartTimer(TimeSpan.FromMilliseconds(4000), () =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (bluetooth != null)
                    {
                        if (isSearchLoop)
                        {
                            if (scan_started)
                            {
                                StopSearchDevice();
                                scan_started = false;
                            }
                            else
                            {
                                StartSearchDevice();
                                scan_started = true;
                            }
                        }

                        if (isConnectLoop)
                        {
                            if (bluetooth.AdapterConnectStatus == AdapterConnectStatus.Opened)
                            {
                                isConnectLoop = false;
                            }
                        }
                    }
                });

                return bluetooth != null;
            });
        }

        private static void Bluetooth_OnScanDevicesIn(object sender, IDev e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // Substring throws for names shorter than two characters, and the empty catch
                    // skips such devices.
                    if (e.Name.Substring(0, 2) == "CG" || e.Name.Substring(0, 2) == "F4" || e.Name.Substring(0, 2) == "GP")
                    {
                        // A device already in the list with the same Id is not added again.
                        if (ScanDevices.Find(x => x.Id == e.Id) == null)
                        {
                            ScanDevices.Add(e);
                        }
                    }
                }
                catch { }
            });
        }
    }
}
