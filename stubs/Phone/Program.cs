// Stand-in for the phone: gives the app its data folder, launches the app's MainLauncher activity and is its screen and touch.
// Reads one command a line from standard input (tap NAME|TEXT, back, yes/no/BUTTON, show, shot FILE.png, wait SECONDS, quit)
// and prints what the screen shows: alerts, permission requests, system screens, pages and changes of a Label's text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Views;
using FFImageLoading.Forms;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Syncfusion.SfChart.XForms;
using Xamarin.Forms;
using FormsApp = Xamarin.Forms.Application;

static class Program
{
    record Alert(string Title, string Message, string[] Buttons, TaskCompletionSource<string> Answer);
    static readonly List<Alert> alerts = new();
    static readonly Stack<string> screens = new();

    static void Main()
    {
        var home = Environment.GetEnvironmentVariable("HOME");
        var data = Environment.GetEnvironmentVariable("PHONE_DATA");
        if (data != null || home == null || !Directory.Exists(Path.Combine(home, "Documents")))
        {
            data = Path.GetFullPath(data ?? ".phone-data");
            Directory.CreateDirectory(Path.Combine(data, "Documents"));
            Environment.SetEnvironmentVariable("HOME", data);
        }
        Run();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Run()
    {
        PhoneScreen.Print = Console.WriteLine;
        PhoneScreen.OpenScreen = action => { lock (screens) screens.Push(action); Console.WriteLine("[screen] " + action); };
        PhoneScreen.Ask = (title, message, buttons) =>
        {
            var a = new Alert(title, message, buttons, new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously));
            lock (alerts) { alerts.Add(a); if (alerts.Count == 1) PrintAlert(a); }
            return a.Answer.Task;
        };

        var launcher = Assembly.Load("App1.Android").GetTypes()
            .First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
        OnMain(() => Android.App.Application.Context.StartActivity(new Intent(Android.App.Application.Context, launcher)));

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line == "" || Answer(line)) continue;
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            if (cmd == "quit") break;
            if (cmd == "wait") Thread.Sleep(TimeSpan.FromSeconds(double.Parse(arg, CultureInfo.InvariantCulture)));
            else if (cmd == "tap") OnMain(() => Tap(arg));
            else if (cmd == "back") OnMain(Back);
            else if (cmd == "show") OnMain(Show);
            else if (cmd == "shot") OnMain(() => Shot(arg));
            else Console.WriteLine("? commands: tap NAME|TEXT, back, yes, no, show, shot FILE.png, wait SECONDS, quit");
        }
        OnMain(() => FormsApp.Current?.SavePropertiesAsync());
        Console.WriteLine("[app stopped]");
        Environment.Exit(0);
    }

    static void OnMain(Action a)
    {
        try { Android.App.Application.SynchronizationContext.Send(_ => a(), null); }
        catch (Exception e) { Console.WriteLine("[error] " + e); }
    }

    static void PrintAlert(Alert a) =>
        Console.WriteLine("[alert] " + (a.Title == "" ? "" : a.Title + ": ") + a.Message.Replace("\n", " ").Trim()
            + "  [" + string.Join(" | ", a.Buttons) + "]");

    // yes / no / a button's text (or back) answers the alert in front
    static bool Answer(string line)
    {
        Alert a;
        lock (alerts)
        {
            if (alerts.Count == 0) return false;
            a = alerts[0];
            string choice = line == "yes" ? a.Buttons[0] : line == "no" || line == "back" ? a.Buttons[^1] : a.Buttons.Contains(line) ? line : null;
            if (choice == null)
            {
                if (line.StartsWith("tap")) { Console.WriteLine("(an alert is open: answer it)"); return true; }
                return false;
            }
            alerts.RemoveAt(0);
            Console.WriteLine("→ " + choice);
            if (alerts.Count > 0) PrintAlert(alerts[0]);
            a.Answer.SetResult(choice);
        }
        return true;
    }

    /// <summary>
    /// Back closes the newest screen opened through OpenScreen before it touches the pages. Where a
    /// real phone would leave the app from the first page, this only prints a note and the app
    /// keeps running.
    /// </summary>
    static void Back()
    {
        lock (screens)
            if (screens.Count > 0) { Console.WriteLine("[screen closed] " + screens.Pop()); return; }
        if (FormsApp.Current?.MainPage is NavigationPage n && n.NavigationStack.Count > 1) n.PopAsync();
        else Console.WriteLine("(first page: back would leave the app)");
    }

    // --- the view tree of the visible page ---
    static IEnumerable<Element> All(Element e) => new[] { e }.Concat(e.LogicalChildren.SelectMany(All));
    static IEnumerable<Element> Up(Element e) { for (; e != null && !(e is Page); e = e.Parent) yield return e; }
    static bool Shown(Element e) => Up(e).All(a => !(a is VisualElement v) || v.IsVisible);

    // under a later child of a RelativeLayout (laid over it); for the eye only an opaque one hides it
    static bool Covered(Element e, bool touch) => Up(e).Any(a => a.Parent is RelativeLayout r &&
        r.Children.Skip(r.Children.IndexOf((View)a) + 1).Any(c => c.IsVisible && (touch || c.Opacity >= 1 && c.BackgroundColor.A >= 1)));

    static string File(Element e) =>
        ((e as Xamarin.Forms.Image)?.Source ?? (e as CachedImage)?.Source) is FileImageSource f ? f.File : null;

    static string Text(Element e) => (e as Label)?.Text ?? (e as Xamarin.Forms.Button)?.Text ?? File(e);

    static bool Tappable(Element e) => e is Xamarin.Forms.Button || e is Xamarin.Forms.View v && v.GestureRecognizers.Count > 0;

    /// <summary>
    /// A real screen sends a touch to whatever lies under the finger's position; here the target is
    /// picked among shown elements that no later RelativeLayout child lies over, first by x:Name
    /// and then by its text or image file. The tap then goes to the first shown tappable element
    /// inside it, else to a tappable ancestor, else to a later visible, tappable Grid sibling of it
    /// or an ancestor with the same layout options.
    /// </summary>
    static void Tap(string what)
    {
        var page = FormsApp.Current?.VisiblePage;
        if (page == null) { Console.WriteLine("(no page yet)"); return; }
        var usable = All(page).Where(e => Shown(e) && !Covered(e, true)).ToList();
        var target = usable.FirstOrDefault(e => e.StyleId == what) ?? usable.FirstOrDefault(e => Text(e) == what);
        if (target == null) { Console.WriteLine("(nothing to tap: " + what + ")"); return; }
        var hit = All(target).Skip(1).FirstOrDefault(e => Tappable(e) && Shown(e))
            ?? Up(target).FirstOrDefault(Tappable)
            ?? Up(target).Select(a => a.Parent is Grid g && a is Xamarin.Forms.View av
                    ? g.Children.Skip(g.Children.IndexOf(av) + 1).FirstOrDefault(c => c.IsVisible && Tappable(c)
                        && c.HorizontalOptions.ToString() == av.HorizontalOptions.ToString() && c.VerticalOptions.ToString() == av.VerticalOptions.ToString())
                    : null).FirstOrDefault(v => v != null);
        if (hit == null) { Console.WriteLine("(" + what + " does nothing when tapped)"); return; }
        if (hit is Xamarin.Forms.Button b) b.SendClicked();
        else foreach (var t in ((Xamarin.Forms.View)hit).GestureRecognizers.OfType<TapGestureRecognizer>().ToList()) t.SendTapped((Xamarin.Forms.View)hit);
    }

    static void Show()
    {
        var page = FormsApp.Current?.VisiblePage;
        if (page == null) { Console.WriteLine("(no page yet)"); return; }
        bool on = Activity.Current != null && (Activity.Current.Window.Flags & WindowManagerFlags.KeepScreenOn) != 0;
        Console.WriteLine("[page] " + page.GetType().Name + (string.IsNullOrEmpty(page.Title) ? "" : " \"" + page.Title + "\"")
            + "  (screen kept on: " + (on ? "yes" : "no") + ")");
        foreach (var e in page.LogicalChildren) Describe(e);
        Console.WriteLine("[end]");
    }

    static void Describe(Element e)
    {
        if (!Shown(e) || Covered(e, false)) return;
        if (e is Layout l && Tappable(l) && l.StyleId == null)
        {
            var parts = All(l).Skip(1).Where(Shown).Select(Leaf).Where(s => s != null);
            Console.WriteLine("  • " + (parts.Any() ? string.Join(" | ", parts) : "(tap area)") + Opacity(l));
            return;
        }
        var d = Leaf(e);
        if (d != null) Console.WriteLine("  " + d + Opacity(e));
        foreach (var c in e.LogicalChildren) Describe(c);
    }

    static string Opacity(Element e) => e is VisualElement v && v.Opacity != 1 ? "  (opacity " + v.Opacity + ")" : "";

    static string Leaf(Element e)
    {
        string name = e.StyleId == null ? "" : e.StyleId + ": ";
        switch (e)
        {
            case Label t: return name + t.Text;
            case Xamarin.Forms.Button b: return "[" + b.Text + "]";
            case Xamarin.Forms.ActivityIndicator a: return a.IsRunning ? name + "(spinner)" : null;
            case SKGLView g: return name + "(live trace " + (g.Snapshot() is SKImage i ? i.Width + "x" + i.Height : "not drawn") + (Tappable(g) ? ", tappable" : "") + ")";
            case SfChart c: return name + "chart: " + string.Join("; ", c.Series.Select(Series))
                + Axis(" x axis", c.PrimaryAxis) + Axis(" y axis", c.SecondaryAxis);
        }
        var f = File(e);
        return f == null ? null : name + f;
    }

    static string Axis(string label, ChartAxis a) => a is NumericalAxis n
        ? string.Format(CultureInfo.InvariantCulture, "{0} {1:0.##}..{2:0.##} zoom {3:0.###}@{4:0.###}", label, n.Minimum, n.Maximum, n.ZoomFactor, n.ZoomPosition) : "";

    static string Series(ChartSeries s)
    {
        var items = (s.ItemsSource as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
        double V(object o, string path) => Convert.ToDouble(o.GetType().GetProperty(path).GetValue(o));
        var xs = items.Select(o => V(o, s.XBindingPath)).ToList();
        var ys = items.Select(o => V(o, s.YBindingPath)).ToList();
        string r(List<double> v) => v.Count == 0 ? "-" : string.Format(CultureInfo.InvariantCulture, "{0:0.##}..{1:0.##}", v.Min(), v.Max());
        return s.GetType().Name + " " + items.Count + " points, X " + r(xs) + ", Y " + r(ys);
    }

    static void Shot(string file)
    {
        var page = FormsApp.Current?.VisiblePage;
        var view = page == null ? null : All(page).OfType<SKGLView>().FirstOrDefault();
        using var img = view?.Snapshot();
        if (img == null) { Console.WriteLine("(no frame drawn yet)"); return; }
        using var png = img.Encode(SKEncodedImageFormat.Png, 100);
        System.IO.File.WriteAllBytes(file, png.ToArray());
        Console.WriteLine("[shot] " + file + " " + img.Width + "x" + img.Height);
    }
}
