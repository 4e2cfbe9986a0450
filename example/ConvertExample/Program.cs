using System;
using System.Threading;
using Handbrake.Parsing;
using NormeVio;

namespace ConvertExample
{
    // Plays the COM host's part: opens a DVD folder or a video file, lists its titles,
    // and converts the longest one with all of its audio tracks.
    // Usage: ConvertExample <DVD folder or video file> <output file> [HandBrakeCLI options for Preset]
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: ConvertExample <DVD folder or video file> <output file> [HandBrakeCLI options]");
                return 1;
            }

            DVDVideoConverter converter = new DVDVideoConverter();
            converter.Open(args[0]);
            Wait(converter, 2);
            Console.WriteLine("Open: state {0}, error {1}", converter.ProcessState, converter.GetLastError());
            if (converter.GetLastError() != 0)
                return 1;

            for (int i = 0; i < converter.GetTitleCount(); i++)
            {
                Title t = converter.GetTitleAt(i);
                Console.WriteLine("Title {0}: {1}, {2} audio track(s), {3} subtitle track(s)",
                    t.TitleNumber, t.Duration, t.AudioTracks.Count, t.Subtitles.Count);
            }

            converter.Title = converter.GetLongestTitle();
            if (converter.Title == null)
                return 1;
            DVDTitleConvertProperties properties = converter.GetTitleConvertPropertiesAt(converter.TitleIndex);
            for (int a = 0; a < converter.Title.AudioTracks.Count; a++)
                properties.AudioTrackAdd(a);
            if (args.Length > 2)
                properties.Preset = string.Join(" ", args, 2, args.Length - 2);

            Console.WriteLine("Converting title {0} to {1}", converter.Title.TitleNumber, args[1]);
            converter.Save(args[1]);
            Wait(converter, 4);
            Console.WriteLine("Save: state {0}, error {1}", converter.ProcessState, converter.GetLastError());
            return converter.GetLastError() != 0 ? 1 : 0;
        }

        // Polls as a host does, printing the progress while the converter stays in the given state.
        static void Wait(DVDVideoConverter converter, int state)
        {
            while (converter.ProcessState == state)
            {
                Console.Write("\r{0}%  ", converter.GetProgress());
                Thread.Sleep(500);
            }
            Console.WriteLine("\r{0}%  ", converter.GetProgress());
        }
    }
}
