/*
 * Launcher activity shown first with its own splash theme. Each time it resumes, it waits 200 ms,
 * starts MainActivity and finishes itself. It also finishes whenever it is stopped.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace App1.Droid
{

    [Activity(Label = "Cardiolink心電圖", Icon = "@drawable/icon", Theme = "@style/MyTheme.Splash2", MainLauncher = true, ConfigurationChanges = global::Android.Content.PM.ConfigChanges.ScreenSize | global::Android.Content.PM.ConfigChanges.Orientation, ScreenOrientation = Android.Content.PM.ScreenOrientation.Landscape)]
    public class Splash : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
        }

        private async void StartMainActivity()
        {

            // Waits without blocking the UI thread; OnResume returns at once and this method
            // continues afterwards.
            await Task.Delay(200);
            StartActivity(new Intent(Android.App.Application.Context, typeof(MainActivity)));
            Finish();
        }

        protected override void OnResume()
        {
            base.OnResume();
            //OnCreate()是Activity第一次被創建時調用的方法
            //OnResume()是當Activity結束或進程重新返回到這個Activity的時候被調用的
            //所以，當啟動一個Activity的時候，就會調用onCreate()
            //而當啟動另外一個Activity返回到這個Activity，或者這個進程被關掉重新啟動，進入這個Activity時會調用OnResume()

            StartMainActivity();
        }

        protected override void OnStop()
        {
            base.OnStop();
            // Finishing on stop means that going back from MainActivity does not return to the
            // splash screen.
            Finish();
        }

    }
}
