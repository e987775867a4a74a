using System;
using System.IO;

namespace Cardiolink.Tests
{
    // The in-process tests' data folder and wristband settings file.
    static class Wristbands
    {
        public const string Settings = "CG-0100 C0:FF:EE:00:01:00 60 96 121 79 55 1 1 900 3.4\nGP-0200 C0:FF:EE:00:02:00 80 95 130 85 40 0 0 100 2.1\nOther-1 F0:0D:00:00:01:00\n";
        /// <summary>
        /// Keeps the folder and environment to one per process, shared by every in-process test.
        /// </summary>
        static bool given;

        public static void GiveDataFolder()
        {
            if (given) { return; }
            string home = Path.Combine(Path.GetTempPath(), "cardiolink-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            File.WriteAllText(Path.Combine(home, "wristbands.txt"), Settings);
            // Set on this process so the plugin reads the same HOME and WRISTBANDS as the tests.
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("WRISTBANDS", Path.Combine(home, "wristbands.txt"));
            Environment.SetEnvironmentVariable("WRISTBAND_SPEED", "5");
            given = true;
        }

        // A month or day as the wristband sends it: its decimal digits as hex digits.
        public static byte Bcd(int v) { return (byte)(v / 10 * 16 + v % 10); }
    }
}
