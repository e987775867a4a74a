// Stand-in for Xamarin.Forms (core types: Application, Device, MessagingCenter, Color, Thickness, LayoutOptions, Command, Forms),
// Xamarin.Forms.Xaml (XamlCompilation) and Xamarin.Forms.Platform.Android (FormsAppCompatActivity).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public class Application
    {
        public static Application Current { get; set; }
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        public Page MainPage { get; set; }
        // stand-in only: the page in front (top of the navigation stack)
        public Page VisiblePage => MainPage is NavigationPage n ? n.CurrentPage : MainPage;

        public Application()
        {
            Current = this;
            if (File.Exists(PropertiesFile))
                foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PropertiesFile)))
                    Properties[kv.Key] = kv.Value;
        }

        // kept in the app's data folder, as Xamarin.Forms keeps them in the app's own storage
        static string PropertiesFile
        {
            get
            {
                var dir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (dir == "") dir = Environment.GetEnvironmentVariable("HOME") ?? ".";
                return Path.Combine(dir, "forms-properties.json");
            }
        }

        public Task SavePropertiesAsync()
        {
            // Every value is saved as its invariant-culture string, so after a restart an int or
            // bool put in Properties comes back as a string; Xamarin.Forms keeps the original
            // types.
            var d = Properties.ToDictionary(kv => kv.Key, kv => Convert.ToString(kv.Value, CultureInfo.InvariantCulture));
            File.WriteAllText(PropertiesFile, JsonSerializer.Serialize(d));
            return Task.CompletedTask;
        }
    }

    public static class Device
    {
        public const string iOS = "iOS";
        public static string RuntimePlatform => "Android";

        public static void BeginInvokeOnMainThread(Action action) =>
            global::Android.App.Application.SynchronizationContext.Post(_ => action(), null);

        public static void StartTimer(TimeSpan interval, Func<bool> callback) =>
            BeginInvokeOnMainThread(async () => { do await Task.Delay(interval); while (callback()); });
    }

    public static class MessagingCenter
    {
        static readonly List<(object subscriber, string message, Type sender, Delegate callback)> subs = new();

        /// <summary>
        /// The source argument is ignored, so the callback fires for any sender of the message; in
        /// Xamarin.Forms a non-null source limits it to that sender.
        /// </summary>
        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class
        {
            lock (subs) subs.Add((subscriber, message, typeof(TSender), callback));
        }

        public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class
        {
            lock (subs) subs.RemoveAll(s => s.subscriber == subscriber && s.message == message && s.sender == typeof(TSender));
        }

        public static void Send<TSender>(TSender sender, string message) where TSender : class
        {
            List<Delegate> l;
            lock (subs) l = subs.Where(s => s.message == message && s.sender == typeof(TSender)).Select(s => s.callback).ToList();
            foreach (Action<TSender> cb in l) cb(sender);
        }
    }

    public static class Forms
    {
        public static global::Android.Content.Context Context { get; private set; }
        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle) => Context = activity;
    }

    public struct Color
    {
        public double R, G, B, A;
        public Color(double r, double g, double b, double a) { R = r; G = g; B = b; A = a; }
        public static readonly Color White = new Color(1, 1, 1, 1), Black = new Color(0, 0, 0, 1);
        public static Color FromRgb(int r, int g, int b) => FromRgba(r, g, b, 255);
        public static Color FromRgba(int r, int g, int b, int a) => new Color(r / 255.0, g / 255.0, b / 255.0, a / 255.0);

        /// <summary>
        /// After the '#', lengths 0, 1, 2, 5 and 7 throw here and longer strings use only their
        /// first eight digits; Xamarin.Forms returns Color.Default for such input.
        /// </summary>
        public static Color FromHex(string hex)
        {
            hex = hex.TrimStart('#');
            if (hex.Length <= 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
            if (hex.Length == 6) hex = "FF" + hex;
            int v(int i) => int.Parse(hex.Substring(i, 2), NumberStyles.HexNumber);
            return FromRgba(v(2), v(4), v(6), v(0));
        }

        /// <summary>
        /// Gives #AARRGGBB, e.g. #FFFFFFFF for White; Xamarin.Forms returns a bracketed list of the
        /// components instead.
        /// </summary>
        public override string ToString() =>
            "#" + string.Concat(new[] { A, R, G, B }.Select(c => ((int)Math.Round(c * 255)).ToString("X2")));
    }

    public struct Thickness
    {
        public double Left, Top, Right, Bottom;
        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform) { }
        public Thickness(double horizontal, double vertical) : this(horizontal, vertical, horizontal, vertical) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
    }

    public struct LayoutOptions
    {
        readonly string name;
        LayoutOptions(string n) { name = n; }
        public static readonly LayoutOptions Start = new("Start"), Center = new("Center"), End = new("End"), Fill = new("Fill"),
            StartAndExpand = new("StartAndExpand"), CenterAndExpand = new("CenterAndExpand"),
            EndAndExpand = new("EndAndExpand"), FillAndExpand = new("FillAndExpand");
        public override string ToString() => name ?? "Fill";
    }

    public enum StackOrientation { Vertical, Horizontal }
    public enum TextAlignment { Start, Center, End }

    public class Command : ICommand
    {
        readonly Action execute;
        public Command(Action execute) { this.execute = execute; }
        public event EventHandler CanExecuteChanged;
        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter) => execute();
    }

    public class Constraint
    {
        /// <summary>
        /// The measure function is ignored and an empty constraint is returned, unlike
        /// Xamarin.Forms, which computes the value from the parent with it.
        /// </summary>
        public static Constraint RelativeToParent(Func<RelativeLayout, double> measure) => new Constraint();
    }
}

namespace Xamarin.Forms.Xaml
{
    public enum XamlCompilationOptions { Skip = 1, Compile = 2 }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly | AttributeTargets.Module)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        public XamlCompilationAttribute(XamlCompilationOptions options) { }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        Application app;

        protected void LoadApplication(Application application)
        {
            app = application;
            Device.BeginInvokeOnMainThread(() => application.MainPage?.SendAppearing());
        }

        // the app goes to the background: Xamarin.Forms saves Application.Properties
        protected override void OnStop()
        {
            base.OnStop();
            app?.SavePropertiesAsync();
        }
    }
}
