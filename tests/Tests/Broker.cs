// Shared test helpers: the local broker's settings, fresh names and a polling wait.
using System;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Test helpers for the local broker. Name appends eight hex digits of a new GUID to a prefix,
    /// so every run gets its own exchanges and queues. Until polls a condition every 50 ms and
    /// checks it once more after the deadline, so a condition that turns true during the last sleep
    /// still counts. TempFolder creates a fresh folder under the system temp path; nothing here
    /// deletes it.
    /// </summary>
    static class Broker
    {
        public const string Host = "localhost";
        public const string User = "guest";
        public const string Password = "guest";
        public const int Port = 5672;

        public static string Name(string prefix)
        {
            return prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public static bool Until(Func<bool> condition, int milliseconds = 20000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                if (condition()) return true;
                Thread.Sleep(50);
            }
            return condition();
        }

        public static string TempFolder()
        {
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Name("t"));
            System.IO.Directory.CreateDirectory(path);
            return path;
        }
    }
}
