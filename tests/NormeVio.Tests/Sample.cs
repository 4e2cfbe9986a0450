using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NormeVio;
using Xunit;

// DVDVideoConverter keeps its state in static fields: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NormeVio.Tests
{
    // The sample DVD of make-dvd.sh, made once a run, and the host's polling.
    static class Sample
    {
        static readonly string root = Path.Combine(Path.GetTempPath(), "NormeVio.Tests");
        static readonly Lazy<string> dvd = new Lazy<string>(MakeDvd);
        static int folders;

        static Sample()
        {
            // Open and Save run on the thread pool beside the test runner's own threads, and a Save
            // blocks one until HandBrakeCLI ends: let Mono's pool start more threads without delay.
            ThreadPool.SetMinThreads(8, 8);
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }

        public static string Dvd
        {
            get { return dvd.Value; }
        }

        public static string ScanLog
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "AlnoZa", "FreeDVDVideoConverter_log.txt");
            }
        }

        // The scan log once the converter has let go of it.
        public static bool ScanLogHolds(string text)
        {
            try
            {
                return File.ReadAllText(ScanLog).Contains(text);
            }
            catch (IOException)
            {
                return false;
            }
        }

        public static string HandBrakeCli
        {
            get
            {
                return Path.Combine(
                    Path.GetDirectoryName(typeof(DVDVideoConverter).Assembly.Location), "HandBrakeCLI.exe");
            }
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(root, "case" + Interlocked.Increment(ref folders));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static DVDVideoConverter Open(string path)
        {
            DVDVideoConverter converter = new DVDVideoConverter();
            converter.Open(path);
            Wait(converter, 2);
            return converter;
        }

        // Polls as a host does while the converter stays in the given state.
        public static void Wait(DVDVideoConverter converter, int state)
        {
            WaitFor(() => converter.ProcessState != state);
        }

        public static void WaitFor(Func<bool> done)
        {
            for (int i = 0; !done(); i++)
            {
                Assert.True(i < 1200, "timed out");
                Thread.Sleep(100);
            }
        }

        // Starts a slow conversion of title 1 and returns the HandBrakeCLI that encodes it.
        public static Process StartSlowConversion(DVDVideoConverter converter, DVDTitleConvertProperties properties)
        {
            converter.TitleIndex = 0;
            properties.Preset = "-e x264 --encoder-preset placebo --custom-anamorphic -w 3840 -l 3072";
            converter.Save(Path.Combine(NewFolder(), "slow.mp4"));
            WaitFor(() => converter.GetProgress() > 0);
            return HandBrakeCliProcesses().Single();
        }

        public static Process[] HandBrakeCliProcesses()
        {
            return Process.GetProcesses().Where(p => p.ProcessName.EndsWith("HandBrakeCLI")).ToArray();
        }

        public static string Run(string file, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, arguments)
                                     {
                                         UseShellExecute = false,
                                         RedirectStandardOutput = true
                                     };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        static string MakeDvd()
        {
            string folder = Path.Combine(root, "dvd");
            Run("sh", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "make-dvd.sh") + "\" \"" + folder + "\"");
            return folder;
        }
    }
}
