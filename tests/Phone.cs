using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Cardiolink.Tests
{
    // Runs the phone stand-in (stubs/Phone) as a child process: commands on its standard input, what it prints kept line by line.
    public sealed class Phone : IDisposable
    {
        readonly Process process;
        readonly List<string> lines = new List<string>();
        /// <summary>
        /// Index just past the line WaitFor last returned, so a later WaitFor never matches the
        /// same line again.
        /// </summary>
        int seen;

        public Phone(string home, string wristbands = null, string location = "on", int speed = 1)
        {
            string repo = AppContext.BaseDirectory;
            // Walks up from the test binary folder until it reaches the folder holding the
            // solution file.
            while (!File.Exists(Path.Combine(repo, "Cardiolink.slnx"))) { repo = Path.GetDirectoryName(repo); }
            string config = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent.Name;
            var start = new ProcessStartInfo("dotnet", Path.Combine(repo, "stubs", "Phone", "bin", config, "net10.0", "Phone.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            // Also creates home itself, which the child process then gets as HOME.
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            start.Environment["HOME"] = home;
            start.Environment["PHONE_LOCATION"] = location;
            start.Environment["WRISTBAND_SPEED"] = speed.ToString();
            if (wristbands != null)
            {
                // The wristband list is written into home and passed by path; without it,
                // WRISTBANDS is not set at all.
                File.WriteAllText(Path.Combine(home, "wristbands.txt"), wristbands);
                start.Environment["WRISTBANDS"] = Path.Combine(home, "wristbands.txt");
            }
            process = Process.Start(start);
            // Lines are added under the lock and PulseAll wakes any Find sleeping in Monitor.Wait,
            // so a match is seen without waiting out the 200 ms.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) { lock (lines) { lines.Add(e.Data); Monitor.PulseAll(lines); } } };
            process.BeginOutputReadLine();
        }

        public static string NewHome()
        {
            return Path.Combine(Path.GetTempPath(), "cardiolink-phone-" + Guid.NewGuid().ToString("N"));
        }

        public void Send(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
        }

        // Waits for a line holding text, printed after the last one waited for; returns it.
        public string WaitFor(string text, int seconds = 60)
        {
            int at = Find(text, seen, seconds);
            seen = at + 1;
            lock (lines) { return lines[at]; }
        }

        /// <summary>
        /// Returns the index of the first line at or after from that contains text. Monitor.Wait
        /// releases the lock while sleeping so the output handler can keep adding lines. Once the
        /// time is up or the process has exited, the test fails with every line collected so far.
        /// </summary>
        int Find(string text, int from, int seconds)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            lock (lines)
            {
                while (true)
                {
                    for (int i = from; i < lines.Count; i++)
                    {
                        if (lines[i].Contains(text)) { return i; }
                    }
                    if (DateTime.Now > until || process.HasExited)
                    {
                        Assert.Fail("no '" + text + "' in:\n" + string.Join("\n", lines));
                    }
                    Monitor.Wait(lines, 200);
                }
            }
        }

        // What `show` prints of the visible page; it leaves the lines that WaitFor has still to see.
        public string Show()
        {
            int from;
            // The line count is taken before sending, so an older dump of the page cannot match.
            lock (lines) { from = lines.Count; }
            Send("show");
            // The result runs from the header up to, but not including, the [end] line.
            int head = Find("(screen kept on:", from, 30), end = Find("[end]", head, 30);
            lock (lines) { return string.Join("\n", lines.GetRange(head, end - head)); }
        }

        // Shows the page until it holds text (or, with gone, until it no longer does).
        public string ShowUntil(string text, bool gone = false, int seconds = 60)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            string page = Show();
            // The loop continues while the page is not yet in the wanted state: with gone false,
            // that means while text is missing. Each retry comes half a second later with a new
            // dump.
            while (page.Contains(text) == gone && DateTime.Now < until)
            {
                Thread.Sleep(500);
                page = Show();
            }
            Assert.True(page.Contains(text) != gone, page);
            return page;
        }

        public void Quit()
        {
            Send("quit");
            // Waits at most 30 seconds for the process to end.
            process.WaitForExit(30000);
        }

        public void Dispose()
        {
            if (!process.HasExited) { process.Kill(true); }
            process.Dispose();
        }
    }
}
