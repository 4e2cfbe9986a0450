/*
 * xUnit tests that drive DVDVideoConverter as a COM host would. Each test opens the sample DVD
 * through Sample, polls ProcessState until the open or save state ends, then checks the state, the
 * error code, the progress and the results. They cover listing titles, the error codes for bad
 * sources and outputs, the rules of title selection and conversion properties, the options a Save
 * writes to the scan log, cancelling, process priority, and the registry keys that COM
 * registration writes and removes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Handbrake.Parsing;
using Microsoft.Win32;
using NormeVio;
using Xunit;

namespace NormeVio.Tests
{
    public class DVDVideoConverterTests
    {
        #region Open and browse
        [Fact]
        public void OpenListsTheTitlesHandBrakeCliFound()
        {
            DVDVideoConverter converter = Sample.Open(Sample.Dvd);

            // Open waits while the state is 2; the test expects state 3, error 0 and progress 100
            // once the scan has finished.
            Assert.Equal(3, converter.ProcessState);
            Assert.Equal(0, converter.GetLastError());
            Assert.Equal(100, converter.GetProgress());
            Assert.Equal(2, converter.GetTitleCount());
            Title first = converter.GetTitleAt(0);
            Title second = converter.GetTitleAt(1);
            Assert.Equal(1, first.TitleNumber);
            Assert.Equal(2, second.TitleNumber);
            // The sample's titles last 12 s and 11 s, so the first one is the longest. Assert.Same
            // checks that GetLongestTitle returns that very object, not a copy.
            Assert.Equal(TimeSpan.FromSeconds(12), first.Duration);
            Assert.Equal(TimeSpan.FromSeconds(11), second.Duration);
            Assert.Equal(2, first.AudioTracks.Count);
            Assert.Equal(2, second.AudioTracks.Count);
            Assert.Single(first.Subtitles);
            Assert.Empty(second.Subtitles);
            Assert.Same(first, converter.GetLongestTitle());
            // The scan log keeps HandBrakeCLI's raw summary text.
            Assert.Contains("+ title 2:", File.ReadAllText(Sample.ScanLog));
        }

        [Fact]
        public void OpenReportsWhatStopsIt()
        {
            string folder = Sample.NewFolder();
            // A path that doesn't exist is expected to give error 7.
            Assert.Equal(7, Sample.Open(Path.Combine(folder, "missing")).GetLastError());

            Directory.CreateDirectory(Path.Combine(folder, "VIDEO_TS"));
            // A VIDEO_TS folder whose only VOB is a few bytes long is expected to fail the scan
            // with error 1.
            File.WriteAllBytes(
                Path.Combine(folder, "VIDEO_TS", "VTS_01_1.VOB"),
                new byte[] { 0x00, 0x00, 0x01, 0xE0, 0x00, 0x00, 0x18 });
            Assert.Equal(1, Sample.Open(folder).GetLastError());

            // A failed open leaves none of the last disc's titles behind.
            DVDVideoConverter reopened = Sample.Open(Sample.Dvd);
            reopened.Open(Path.Combine(folder, "missing"));
            Sample.Wait(reopened, 2);
            // After the failed open, the count reads -1 rather than 0, and no properties are
            // handed out for the old index 0.
            Assert.Equal(-1, reopened.GetTitleCount());
            Assert.Null(reopened.GetTitleConvertPropertiesAt(0));

            string text = Path.Combine(folder, "notes.txt");
            File.WriteAllText(text, "not a video");
            // A file that exists but is not a video is expected to give error 6.
            Assert.Equal(6, Sample.Open(text).GetLastError());

            string dvd = Sample.Dvd;
            // Moving HandBrakeCLI.exe aside gives error 10; finally puts it back even when the
            // assert fails, so later tests still find it.
            File.Move(Sample.HandBrakeCli, Sample.HandBrakeCli + ".off");
            try
            {
                Assert.Equal(10, Sample.Open(dvd).GetLastError());
            }
            finally
            {
                File.Move(Sample.HandBrakeCli + ".off", Sample.HandBrakeCli);
            }
        }

        [Fact]
        public void TitleSelectionTakesOnlyTheOpenedTitles()
        {
            DVDVideoConverter converter = Sample.Open(Sample.Dvd);

            converter.TitleIndex = 1;
            Assert.Same(converter.GetTitleAt(1), converter.Title);
            // With two titles, index 2 is out of range and is ignored, so the index stays at 1. An
            // index of -1 clears the selection.
            converter.TitleIndex = 2;
            Assert.Equal(1, converter.TitleIndex);
            converter.TitleIndex = -1;
            Assert.Null(converter.Title);

            converter.Title = converter.GetTitleAt(1);
            Assert.Equal(1, converter.TitleIndex);
            converter.Title = null;
            Assert.Equal(-1, converter.TitleIndex);

            converter.TitleIndex = 0;
            // A Title from another converter is refused although it has the same number: the
            // selection is cleared rather than kept at 0.
            converter.Title = Sample.Open(Sample.Dvd).GetTitleAt(0);
            Assert.Null(converter.Title);
            Assert.Equal(-1, converter.TitleIndex);

            Assert.Null(converter.GetTitleAt(2));
            Assert.Null(converter.GetTitleConvertPropertiesAt(2));
        }
        #endregion

        #region Conversion settings
        [Fact]
        public void ConvertPropertiesKeepTheirRules()
        {
            DVDVideoConverter converter = Sample.Open(Sample.Dvd);
            DVDTitleConvertProperties properties = converter.GetTitleConvertPropertiesAt(0);

            // Title 1 has two audio tracks, so only indexes 0 and 1 are valid. The second 1 is a
            // duplicate, and 2 and -1 are out of range, so the list ends as [1, 0]. Reading past
            // its end gives -1.
            properties.AudioTrackAdd(1);
            properties.AudioTrackAdd(1);
            properties.AudioTrackAdd(2);
            properties.AudioTrackAdd(-1);
            properties.AudioTrackAdd(0);
            Assert.Equal(2, properties.AudioTrackGetCount());
            Assert.Equal(0, properties.AudioTrackGetAt(1));
            Assert.Equal(-1, properties.AudioTrackGetAt(2));
            // Removing index 0 shifts the rest down, leaving [0].
            properties.AudioTrackRemoveAt(0);
            Assert.Equal(0, properties.AudioTrackGetAt(0));
            properties.AudioTrackRemoveAll();
            Assert.Equal(0, properties.AudioTrackGetCount());

            // Title 1 has one subtitle, so 0 is accepted while 1 and -2 are refused and leave 0 in
            // place.
            properties.SPTrack = 0;
            properties.SPTrack = 1;
            properties.SPTrack = -2;
            Assert.Equal(0, properties.SPTrack);
            DVDTitleConvertProperties second = converter.GetTitleConvertPropertiesAt(1);
            // Title 2 has no subtitles, so even 0 is refused and the value stays at -1.
            second.SPTrack = 0;
            Assert.Equal(-1, second.SPTrack);

            int start, end;
            // A start after the end selects all chapters. So does (0, 0), which is still given
            // back as 0 and 0.
            properties.SetChapterRange(3, 2);
            Assert.True(properties.AllChapters);
            properties.SetChapterRange(2, 3);
            properties.GetChapterRange(out start, out end);
            Assert.False(properties.AllChapters);
            Assert.Equal(new[] { 2, 3 }, new[] { start, end });
            properties.SetChapterRange(0, 0);
            properties.GetChapterRange(out start, out end);
            Assert.True(properties.AllChapters);
            Assert.Equal(new[] { 0, 0 }, new[] { start, end });

            properties.OutputFileSize = 700;
            // A negative size is refused and 700 stays.
            properties.OutputFileSize = -1;
            Assert.Equal(700, properties.OutputFileSize);
        }
        #endregion

        #region Convert, cancel and priority
        [Fact]
        public void SaveConvertsTheChosenChaptersAndTracks()
        {
            DVDVideoConverter converter = Sample.Open(Sample.Dvd);
            converter.TitleIndex = 0;
            DVDTitleConvertProperties properties = converter.GetTitleConvertPropertiesAt(0);
            // The query numbers tracks from 1: title index 0 becomes " -t 1", audio index 1
            // becomes " -a 2" and subtitle index 0 becomes " -s 1". The preset text is copied as
            // it is.
            properties.AudioTrackAdd(1);
            properties.SPTrack = 0;
            properties.SetChapterRange(1, 2);
            properties.Preset = "-e x264 -q 30";
            string output = Path.Combine(Sample.NewFolder(), "title1.mp4");

            converter.Save(output);
            Sample.Wait(converter, 4);

            // A finished Save is expected to end in state 5 with error 0.
            Assert.Equal(5, converter.ProcessState);
            Assert.Equal(0, converter.GetLastError());
            Assert.True(converter.GetProgress() > 0);
            // Single also checks that the log holds exactly one query line for this save.
            string query = File.ReadAllLines(Sample.ScanLog).Single(line => line.StartsWith("CLI Query: "));
            foreach (string option in new[] { " -t 1", " -a 2", " -s 1", " -c 1-2", " -e x264 -q 30 " })
                Assert.Contains(option, query);
            // ffprobe prints the stream types, then the duration. Chapters 1–2 of the 12 s title
            // are expected to last about 8 s.
            string[] probe = Sample.Run("ffprobe", "-v error -show_entries stream=codec_type "
                + "-show_entries format=duration -of csv=p=0 \"" + output + "\"").Split('\n');
            Assert.Equal(new[] { "video", "audio", "subtitle", "data" }, probe.Take(4));
            Assert.InRange(double.Parse(probe[4], CultureInfo.InvariantCulture), 7.5, 8.5);
        }

        [Fact]
        public void SaveReportsWhatStopsIt()
        {
            DVDVideoConverter converter = Sample.Open(Sample.Dvd);
            converter.TitleIndex = 0;
            string folder = Sample.NewFolder();

            // An output path whose folder doesn't exist is expected to give error 9.
            converter.Save(Path.Combine(folder, "missing", "title1.mp4"));
            Sample.Wait(converter, 4);
            Assert.Equal(9, converter.GetLastError());

            File.Move(Sample.HandBrakeCli, Sample.HandBrakeCli + ".off");
            try
            {
                converter.Save(Path.Combine(folder, "title1.mp4"));
                Sample.Wait(converter, 4);
                Assert.Equal(10, converter.GetLastError());
            }
            finally
            {
                File.Move(Sample.HandBrakeCli + ".off", Sample.HandBrakeCli);
            }

            // The encode log can't be written: the save ends as failed.
            converter.saveLogPath = Path.Combine(folder, "missing", "hb_encode_log.dat");
            converter.Save(Path.Combine(folder, "title1.mp4"));
            Sample.Wait(converter, 4);
            Assert.Equal(1, converter.ProcessState);
            Assert.Equal(8, converter.GetLastError());
        }

        [Fact]
        public void CancelEndsTheRunningConversion()
        {
            DVDVideoConverter converter = Sample.Open(Sample.Dvd);
            DVDTitleConvertProperties properties = converter.GetTitleConvertPropertiesAt(0);
            // 4001 is just above the 4000 MB limit, which adds " -4 " to the query, as checked
            // below.
            properties.OutputFileSize = 4001;
            Process cli = Sample.StartSlowConversion(converter, properties);

            // A second Save while the first is still encoding is refused with error 5, so only one
            // conversion runs at a time.
            converter.Save(Path.Combine(Sample.NewFolder(), "second.mp4"));
            Sample.Wait(converter, 4);
            Assert.Equal(5, converter.GetLastError());

            // Cancel sets error 3 at once. The CLI process has to exit within 10 s, and no
            // HandBrakeCLI may be left running.
            converter.Cancel();
            Assert.Equal(3, converter.GetLastError());
            Assert.True(cli.WaitForExit(10000));
            Assert.Empty(Sample.HandBrakeCliProcesses());
            // The canceled conversion's query: a target size over 4000 MB asks for a 64-bit MP4.
            Sample.WaitFor(() => Sample.ScanLogHolds(" -S 4001 -4 "));
            // The canceled conversion's thread, once it has saved the log, leaves the canceled state as it is.
            Thread.Sleep(500);
            Assert.Equal(1, converter.ProcessState);
            Assert.Equal(3, converter.GetLastError());
        }

        [Fact]
        public void ConversionsRunAtTheChosenPriority()
        {
            DVDVideoConverter converter = Sample.Open(Sample.Dvd);
            // Levels 0 to 4 are kept as set, while 7 falls back to 1.
            for (int level = 0; level <= 4; level++)
            {
                converter.ProcessorPriorityLevel = level;
                Assert.Equal(level, converter.ProcessorPriorityLevel);
            }
            converter.ProcessorPriorityLevel = 7;
            Assert.Equal(1, converter.ProcessorPriorityLevel);

            converter.ProcessorPriorityLevel = 0;
            Process cli = Sample.StartSlowConversion(converter, converter.GetTitleConvertPropertiesAt(0));
            // The level is changed after the start, yet the running process stays Idle, because
            // the priority is set only when the process is launched.
            converter.ProcessorPriorityLevel = 1;
            try
            {
                Assert.Equal(ProcessPriorityClass.Idle, cli.PriorityClass);
            }
            finally
            {
                // Waiting for the query line means the cancelled conversion's thread has finished
                // writing the log before the next test starts.
                converter.Cancel();
                Sample.WaitFor(() => Sample.ScanLogHolds("CLI Query: "));
            }
        }
        #endregion

        #region COM registration
        [Fact]
        public void RegisterClassAddsControlAndCodeBase()
        {
            // Each row pairs a class's RegisterClass with its UnregisterClass, in the same order
            // as types.
            Action<string>[][] classes =
            {
                new Action<string>[] { DVDVideoConverter.RegisterClass, DVDVideoConverter.UnregisterClass },
                new Action<string>[] { DVDTitleConvertProperties.RegisterClass, DVDTitleConvertProperties.UnregisterClass }
            };
            Type[] types = { typeof(DVDVideoConverter), typeof(DVDTitleConvertProperties) };
            for (int i = 0; i < types.Length; i++)
            {
                string clsid = "CLSID\\{" + types[i].GUID + "}";
                // The test creates InprocServer32 itself before registering, and RegisterClass is
                // expected to write CodeBase into it.
                Registry.ClassesRoot.CreateSubKey(clsid + "\\InprocServer32").Close();
                try
                {
                    classes[i][0]("HKEY_CLASSES_ROOT\\" + clsid);
                    using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(clsid))
                    {
                        Assert.NotNull(key.OpenSubKey("Control"));
                        // Registering adds a Control subkey and a CodeBase ending in
                        // "/NormeVio.dll"; unregistering removes Control.
                        Assert.EndsWith("/NormeVio.dll", (string)key.OpenSubKey("InprocServer32").GetValue("CodeBase"));
                    }

                    classes[i][1]("HKEY_CLASSES_ROOT\\" + clsid);
                    using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(clsid))
                    {
                        Assert.Null(key.OpenSubKey("Control"));
                    }
                }
                finally
                {
                    // The whole CLSID tree is deleted whether or not the asserts pass.
                    Registry.ClassesRoot.DeleteSubKeyTree(clsid);
                }
            }
        }
        #endregion
    }
}
