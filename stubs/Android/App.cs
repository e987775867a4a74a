// Stand-in for Mono.Android (Android.App, Android.Content, Android.Content.PM, Android.OS, Android.Views, Android.Runtime,
// Android.Locations, Android.Provider, Android.Manifest) and Android Support v4 (ContextCompat, ActivityCompat):
// the application context and its main thread, activities, window flags, runtime permissions and location.
// Written from what the project's files call; PhoneScreen is a stand-in-only hook for the phone program.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.OS;
using Android.Views;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    public static class PhoneScreen
    {
        public static Func<string, string, string[], Task<string>> Ask = (title, message, buttons) => Task.FromResult(buttons[0]);
        public static Action<string> Print = Console.WriteLine;
        public static Action<string> OpenScreen = action => Print("[screen] " + action);
    }

    sealed class MainThread : System.Threading.SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback, object)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
        readonly Thread thread;

        public MainThread()
        {
            thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var (d, state) in queue.GetConsumingEnumerable())
                {
                    try { d(state); }
                    catch (Exception e) { Console.Error.WriteLine("[main thread] " + e); }
                }
            }) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public override void Post(SendOrPostCallback d, object state) => queue.Add((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == thread) { d(state); return; }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(_ => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } }, null);
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public override System.Threading.SynchronizationContext CreateCopy() => this;
    }

    public class Application : Context
    {
        static readonly Application app = new Application();
        static MainThread main;

        public static Context Context => app;

        public static System.Threading.SynchronizationContext SynchronizationContext => LazyInitializer.EnsureInitialized(ref main);
    }

    public class Activity : Context
    {
        public static Activity Current { get; private set; }
        public Window Window { get; } = new Window();

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnResume() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        /// <summary>
        /// Does nothing here, unlike Android, where Finish closes the activity.
        /// </summary>
        public virtual void Finish() { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }

        /// <summary>
        /// Unlike Android, no OnStart or OnPause runs. The new activity is created and resumed
        /// first, and then the previous one gets only OnStop and is never destroyed.
        /// </summary>
        internal static void Launch(Type type)
        {
            var activity = (Activity)Activator.CreateInstance(type);
            activity.OnCreate(null);
            activity.OnResume();
            var previous = Current;
            Current = activity;
            previous?.OnStop();
        }
    }
}

namespace Android.Content
{
    public abstract class Context
    {
        public const string LocationService = "location";
        public const string BluetoothService = "bluetooth";
        static readonly BluetoothManager bluetooth = new BluetoothManager();
        static readonly LocationManager location = new LocationManager();

        public virtual object GetSystemService(string name) => name == BluetoothService ? bluetooth : name == LocationService ? (object)location : null;

        /// <summary>
        /// An intent with only an action is not resolved to any screen here, unlike Android; it is
        /// only passed to PhoneScreen.OpenScreen.
        /// </summary>
        public virtual void StartActivity(Intent intent)
        {
            if (intent.ActivityType == null) { Android.App.PhoneScreen.OpenScreen(intent.Action); return; }
            Android.App.Application.SynchronizationContext.Post(_ => Android.App.Activity.Launch(intent.ActivityType), null);
        }
    }

    public class Intent
    {
        public Intent(string action) { Action = action; }
        public Intent(Context packageContext, Type type) { ActivityType = type; }
        public string Action { get; }
        internal Type ActivityType { get; }
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }

    [Flags]
    public enum ConfigChanges { Orientation = 128, ScreenSize = 1024 }

    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }
}

namespace Android.OS
{
    public class Bundle { }
}

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags { KeepScreenOn = 128 }

    public class Window
    {
        public WindowManagerFlags Flags { get; private set; }
        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) { Flags = (Flags & ~mask) | (flags & mask); }
        public void ClearFlags(WindowManagerFlags flags) { Flags &= ~flags; }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}

namespace Android.Locations
{
    public class LocationManager
    {
        public const string GpsProvider = "gps";
        /// <summary>
        /// Ignores the provider name, unlike Android. Every provider counts as enabled unless the
        /// PHONE_LOCATION variable is off.
        /// </summary>
        public bool IsProviderEnabled(string provider) =>
            !string.Equals(Environment.GetEnvironmentVariable("PHONE_LOCATION"), "off", StringComparison.OrdinalIgnoreCase);
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
    }
}

namespace Android.Support.V4.Content
{
    public static class ContextCompat
    {
        /// <summary>
        /// Grants come only from a RequestPermissions answer given in this process, unlike Android,
        /// where a granted permission persists.
        /// </summary>
        public static Permission CheckSelfPermission(Context context, string permission) =>
            Android.Support.V4.App.ActivityCompat.IsGranted(permission) ? Permission.Granted : Permission.Denied;
    }
}

namespace Android.Support.V4.App
{
    public static class ActivityCompat
    {
        static readonly HashSet<string> granted = new HashSet<string>();

        internal static bool IsGranted(string permission) { lock (granted) return granted.Contains(permission); }

        public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode)
        {
            Android.App.Application.SynchronizationContext.Post(async _ =>
            {
                string answer = await Android.App.PhoneScreen.Ask("權限", "允許「Cardiolink心電圖」存取這個裝置的位置資訊嗎？", new[] { "允許", "拒絕" });
                bool yes = answer == "允許";
                var results = new Permission[permissions.Length];
                for (int i = 0; i < permissions.Length; i++)
                {
                    results[i] = yes ? Permission.Granted : Permission.Denied;
                    if (yes) lock (granted) granted.Add(permissions[i]);
                }
                activity.OnRequestPermissionsResult(requestCode, permissions, results);
            }, null);
        }
    }
}
