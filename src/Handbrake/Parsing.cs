/*
 * Turns HandBrakeCLI's scan summary, read line by line, into a DVD holding one Title for each "+
 * title N:" line. Each Title gets its duration and the numbers of its audio and subtitle tracks.
 * Nesting is told only by exact indentation: titles start at column 0, title properties after two
 * spaces, and tracks after four. A current title and a current section name carry over from line
 * to line, so each track line lands in the last title and section seen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Handbrake.Parsing
{
    //-----------------------------------------
    //
    // The titles of a source, read from the summary that HandBrakeCLI prints after a scan:
    //
    // + title 1:
    //   + duration: 00:00:12
    //   + audio tracks:
    //     + 1, English (AC3) (1.0 ch) ...
    //   + subtitle tracks:
    //     + 1, English (4:3) [VOBSUB]
    //
    //-----------------------------------------
    public class DVD
    {
        #region DVD fields
        private List<Title> titles = new List<Title>();
        #endregion

        #region DVD public properties
        public List<Title> Titles
        {
            get
            {
                return titles;
            }
        }
        #endregion

        #region DVD methods
        /// <summary>
        /// Reads until the stream ends and leaves it open. Empty input gives a DVD with no titles,
        /// and lines before the first title line are skipped.
        /// </summary>
        public static DVD Parse(StreamReader output)
        {
            DVD dvd = new DVD();
            Title title = null;
            string section = null;
            string line;
            while ((line = output.ReadLine()) != null)
            {
                Match m = Regex.Match(line, @"^\+ title (\d+):");
                if (m.Success)
                {
                    // int.Parse throws on a number too big for an int, and nothing here catches
                    // it.
                    title = new Title(int.Parse(m.Groups[1].Value));
                    dvd.titles.Add(title);
                    continue;
                }
                if (title == null)
                    continue;

                // For example, "  + duration: 00:00:12" gives 0 h, 0 min, 12 s. No continue
                // follows, so the section match below also takes this line and sets the section to
                // "duration", which adds no tracks.
                m = Regex.Match(line, @"^  \+ duration: (\d+):(\d+):(\d+)");
                if (m.Success)
                {
                    title.Duration = new TimeSpan(
                                        int.Parse(m.Groups[1].Value),
                                        int.Parse(m.Groups[2].Value),
                                        int.Parse(m.Groups[3].Value));
                }

                // "  + audio tracks:", "  + subtitle tracks:", "  + chapters:" ... open a section
                m = Regex.Match(line, @"^  \+ (\w+)");
                // \w+ stops at the first space, so "  + audio tracks:" yields "audio" and "  +
                // subtitle tracks:" yields "subtitle". The section holds until the next two-space
                // line, even across a new title line.
                if (m.Success)
                {
                    section = m.Groups[1].Value;
                    continue;
                }

                // Only four-space lines of the form "N, " count. For example, "    + 1, English
                // (AC3) ..." adds track 1 to the current title while the section is "audio"; track
                // lines under any other section are passed over.
                m = Regex.Match(line, @"^    \+ (\d+), ");
                if (m.Success)
                {
                    int trackNumber = int.Parse(m.Groups[1].Value);
                    if (section == "audio")
                        title.AudioTracks.Add(new AudioTrack(trackNumber));
                    else if (section == "subtitle")
                        title.Subtitles.Add(new Subtitle(trackNumber));
                }
            }
            return dvd;
        }
        #endregion
    }

    /// <summary>
    /// The number is fixed at construction, and Duration stays zero until a duration line sets it.
    /// The track lists are handed out as they are, so a caller adding to them changes the title
    /// itself.
    /// </summary>
    public class Title
    {
        #region Title fields
        private int titleNumber;
        private TimeSpan duration;
        private List<AudioTrack> audioTracks = new List<AudioTrack>();
        private List<Subtitle> subtitles = new List<Subtitle>();
        #endregion

        #region Title constructor
        public Title(int number)
        {
            titleNumber = number;
        }
        #endregion

        #region Title public properties
        public int TitleNumber
        {
            get
            {
                return titleNumber;
            }
        }

        public TimeSpan Duration
        {
            get
            {
                return duration;
            }
            set
            {
                duration = value;
            }
        }

        public List<AudioTrack> AudioTracks
        {
            get
            {
                return audioTracks;
            }
        }

        public List<Subtitle> Subtitles
        {
            get
            {
                return subtitles;
            }
        }
        #endregion
    }

    /// <summary>
    /// Holds only the number HandBrakeCLI printed for the track, not its position in the title's
    /// list.
    /// </summary>
    public class AudioTrack
    {
        private int trackNumber;

        public AudioTrack(int number)
        {
            trackNumber = number;
        }

        public int TrackNumber
        {
            get
            {
                return trackNumber;
            }
        }
    }

    /// <summary>
    /// Holds only the subtitle number from the summary line, like AudioTrack.
    /// </summary>
    public class Subtitle
    {
        private int trackNumber;

        public Subtitle(int number)
        {
            trackNumber = number;
        }

        public int TrackNumber
        {
            get
            {
                return trackNumber;
            }
        }
    }
}
