using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Engines bind the fixed ports 49371/49372, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EnlaceLAN.Tests
{
    /// <summary>
    /// The tests run inside host A of stubs/lan (see the README); this starts the built exe there as
    /// stubs/lan starts it, with a data folder of its own.
    /// </summary>
    static class Host
    {
        public static readonly string Stubs = Path.Combine(Root(), "stubs");

        static string Root()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "lan"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        public static string Temp()
        {
            string dir = Path.Combine(Path.GetTempPath(), "EnlaceLAN-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Address()
        {
            return Lan.Addresses().First().Address.ToString();
        }

        /// <summary>
        /// Runs EnlaceLAN.exe MODE OUT and returns what it wrote to OUT.
        /// </summary>
        public static string Run(string mode, string dataHome = null)
        {
            string output = Path.Combine(Temp(), "out.txt");
            var start = new ProcessStartInfo("mono", "\"" + typeof(Engine).Assembly.Location + "\" " + mode + " \"" + output + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = Stubs
            };
            start.EnvironmentVariables["XDG_DATA_HOME"] = dataHome ?? Temp();
            using (Process process = Process.Start(start))
                Assert.True(process.WaitForExit(180000), mode + " no terminó.");
            return File.ReadAllText(output);
        }

        /// <summary>
        /// Stand-ins started by the program write their log asynchronously.
        /// </summary>
        public static string WaitFor(string file, string text)
        {
            for (int i = 0; i < 100 && !(File.Exists(file) && File.ReadAllText(file).Contains(text)); i++) Thread.Sleep(100);
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }
    }
}
