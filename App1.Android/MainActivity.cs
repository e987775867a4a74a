/*
 * Hosts the Xamarin.Forms app in a landscape activity and turns string messages from shared code
 * into Android actions. OnCreate subscribes to "ble_call" and "call" before LoadApplication, so
 * messages sent while App is built are handled by openble and call. It then turns Bluetooth on,
 * loads the Forms App and stores the adapter state in api.Data.ble_check. Next it asks for
 * location permissions if either is missing, or else opens location settings when GPS is off.
 * OnRequestPermissionsResult carries that flow on once the user answers, and OnDestroy removes
 * both subscriptions.
 */
using Android;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Views;
using System;
using Xamarin.Forms;

namespace App1.Droid
{
    [Activity(Label = "Cardiolink心電圖", Icon = "@drawable/icon", Theme = "@style/MyTheme.Splash", MainLauncher = false, ConfigurationChanges = global::Android.Content.PM.ConfigChanges.ScreenSize | global::Android.Content.PM.ConfigChanges.Orientation, ScreenOrientation = Android.Content.PM.ScreenOrientation.Landscape)]

    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {

        /// <summary>
        /// Set in OnCreate; openble looks the service up again into a local of the same name, so
        /// this field is read only within OnCreate.
        /// </summary>
        private BluetoothManager _manager;

        private readonly string[] PermissionsLocation = new string[] { Manifest.Permission.AccessCoarseLocation, Manifest.Permission.AccessFineLocation };
        protected override void OnCreate(Bundle bundle)
        {
          

            MessagingCenter.Subscribe<string>(this, "ble_call", (res) =>
            {
                openble(res);
            });

            MessagingCenter.Subscribe<string>(this, "call", (res) =>
            {
                call(res);

            });

            _manager = (BluetoothManager)Android.App.Application.Context.GetSystemService("bluetooth");
            var adapter = _manager.Adapter;
            // The result of Enable is not checked here; openble("check_status") reads the adapter
            // state afterwards.
            adapter.Enable();
            base.OnCreate(bundle);

            global::Xamarin.Forms.Forms.Init(this, bundle);
            LoadApplication(new App());
            // Runs after LoadApplication so the Forms app exists when the flag is written; since
            // Enable returns before Bluetooth is on, the flag may still read false here.
            openble("check_status");


            // Counts missing location permissions; for example, coarse granted but fine denied
            // gives 1, which is enough to request both together.
            int permission = 0;
            if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.AccessCoarseLocation) != Permission.Granted)
            {
                permission++;
            }
            if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.AccessFineLocation) != Permission.Granted)
            {
                permission++;
            }

            if (permission != 0)
            {
                // Request code 0 is the only one OnRequestPermissionsResult handles; the answer
                // arrives later, so OpenSettings is called there on this path.
                ActivityCompat.RequestPermissions(
                        this,
                        PermissionsLocation,
                        0);
            }
            else
            {
                OpenSettings();
            }
        }

        protected override void OnDestroy()
        {
            MessagingCenter.Unsubscribe<string>(this, "ble_call");
            MessagingCenter.Unsubscribe<string>(this, "call");
            base.OnDestroy();
        }

        public void OpenSettings()
        {
            // Only the GPS provider is checked; if it is off, the system location settings screen
            // is opened, otherwise nothing happens.
            LocationManager locationManager = (LocationManager)global::Xamarin.Forms.Forms.Context.GetSystemService(Context.LocationService);
            bool isEnabled = locationManager.IsProviderEnabled(LocationManager.GpsProvider);
            if (!isEnabled)
            {
                Android.Content.Context context = global::Xamarin.Forms.Forms.Context;
                var gpsOptionsIntent = new Android.Content.Intent(
                        Android.Provider.Settings.ActionLocationSourceSettings);
                context.StartActivity(gpsOptionsIntent);
            }
        }


        /// <summary>
        /// Handles "call" messages; any string other than the two keywords is ignored.
        /// </summary>
        public void call(string str)
        {
            if (str == "keep_screen_on") /*保持螢幕常亮*/
            {
                // KeepScreenOn stays set on this window until a "keep_screen_off" message clears
                // it.
                Window.SetFlags(WindowManagerFlags.KeepScreenOn,
               WindowManagerFlags.KeepScreenOn);
            }

            if (str == "keep_screen_off") /*取消螢幕常亮*/
            {
                Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
            }
        }

        /// <summary>
        /// "openble" requests Bluetooth and stores IsEnabled right after, while "check_status" only
        /// stores it; any other value does nothing.
        /// </summary>
        private void openble(string type) //開啟藍芽
        {
            BluetoothManager _manager = (BluetoothManager)Android.App.Application.Context.GetSystemService("bluetooth");
            var adapter = _manager.Adapter;
            if (type == "openble")
            {
                adapter.Enable();
                api.Data.ble_check = adapter.IsEnabled;
            }
            else if (type == "check_status")
            {
                api.Data.ble_check = adapter.IsEnabled;
            }

        }

        public async override void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {


            switch (requestCode)
            {
                case 0: //得到權限
                    {
                        // Only the first result is checked, which is coarse location because
                        // PermissionsLocation lists it first.
                        if (grantResults.Length > 0 && grantResults[0] == Permission.Granted)
                        {
                            OpenSettings();
                        }
                        break;
                    }
            }

        }

    }
}
