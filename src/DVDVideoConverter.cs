using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.IO;
using Handbrake.Functions;
using System.Globalization;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Reflection;
using Handbrake.Parsing;
using NormeVio.Properties;


namespace NormeVio
{
    //-----------------------------------------
    //
    // CDVDVideoConverter Class COM Interface declaration
    //
    //-----------------------------------------

    [Guid("E12A88D9-4145-43ec-8C94-754D80E7A412"),
 
     ClassInterface(ClassInterfaceType.AutoDual),
     ProgId("NormeVio.DVDVideoConverter")]
    public class DVDVideoConverter
    {

        #region CDVDVideoConverter fields
	    private static volatile StreamWriter streamOpenWriter = null;
	    private static int expectedTitlesCount = 0;
	    private static Process hbProc = null;
        private static volatile StreamWriter streamEncodeWriter = null;
        private static volatile int progress = 0;
        private static errorCode lastErrorCode = errorCode.NoError;
        private DVD thisDvd;
        private List<DVDTitleConvertProperties> properties;
        private string inputFile;
        private static Process hbProcOpen;
        private Title title;
        #endregion

        #region CDVDVideoConverter enums
        public int ProcessState
	    {
		    get { return (int)prState; }
	    }

        private enum errorCode
        {
            NoError = 0,
            ReadProtected = 1,
            OpenFailed = 2,
            Canceled = 3,
            LowSpace = 4,
            AlreadyEncoding = 5,
            UnrecognizedFileType = 6,
            InvalidInputPath = 7,
            SaveFailed = 8,
            InvalidOutputPath= 9,
            NoConverterFile = 10
       }

        [ComVisible(false)]
        public enum processState
        {
            Null = 1,
            Open = 2,
            OpenEnd = 3,
            Save = 4,
            SaveEnd =5
        }

        private processState prState = processState.Null;

        #endregion

        #region CDVDVideoConverter variables
        private string dvdInfoPath = System.IO.Path.Combine(

                                                 Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                                                 "AlnoZa\\FreeDVDVideoConverter_log.txt");
        private Encode cliObj = new Encode();
        [ComVisible(false)]
        public string saveLogPath =
                        System.IO.Path.Combine(
                                                System.IO.Path.GetTempPath(),
                                                "hb_encode_log.dat");
        private int titleIndex = -1;
        #endregion

        #region CDVDVideoConverter constructor
        public DVDVideoConverter()
	    {
            properties = new List<DVDTitleConvertProperties>();
	    }

        #endregion
        #region CDVDVideoConverter private methods
        #region Open methods
        private void procOpen(object state)
		{
            properties = new List<DVDTitleConvertProperties>();
            thisDvd = null;
            try
            {
                inputFile = state.ToString();

                if (inputFile.EndsWith("\\"))
                {
                    inputFile=inputFile.Remove(inputFile.Length - 1);
                }

                if(!(System.IO.Directory.Exists(inputFile)||System.IO.File.Exists(inputFile)))
                {
                    lastErrorCode = errorCode.InvalidInputPath;
                    prState = processState.OpenEnd;
                    return;
                }

                if (DVDIsProtected())
                {
                    lastErrorCode = errorCode.ReadProtected;
                    prState = processState.OpenEnd;
                    return;
                }
                
                string location;
                //Get the location
                location = Assembly.GetExecutingAssembly().Location;
                location = Path.GetDirectoryName(location);
                string hbCliPath = System.IO.Path.Combine(location, "HandBrakeCLI.exe");
                
                if (!File.Exists(hbCliPath))
                {
                    streamOpenWriter = File.AppendText(dvdInfoPath);
                    streamOpenWriter.WriteLine("\nCan not find HandBrakeCLI.exe\n");
                    streamOpenWriter.Close();
                    lastErrorCode = errorCode.NoConverterFile;
                    prState = processState.OpenEnd;
                    return;
                }
                
                bool ok = false;
                int c = 1;
                string s;
                while (!ok)
                {
                    ok = true;
                    if (File.Exists(dvdInfoPath))
                    {
                        try
                        {
                            File.Delete(dvdInfoPath);
                        }
                        catch (Exception)
                        {
                            ok = false;
                            s = "AlnoZa\\FreeDVDVideoConverter_log_" + c.ToString()+".txt";
                            c++;
                            dvdInfoPath = System.IO.Path.Combine(
                                                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                                                    s);
                        }
                    }
                }
                
                string cliInfoQuery = String.Format("-i \"{0}\" -t0 -v", inputFile);

                ProcessStartInfo p = new ProcessStartInfo(hbCliPath, cliInfoQuery)
                                     {
                                         UseShellExecute=false,
                                         RedirectStandardOutput = true,
                                         RedirectStandardError = true,
                                         CreateNoWindow = true,
                                         WindowStyle = ProcessWindowStyle.Hidden
                                     };             

                using (streamOpenWriter = new StreamWriter(File.OpenWrite(dvdInfoPath)))
                {
                    using (hbProcOpen = new Process())
                    {
                        hbProcOpen.StartInfo = p;
                        hbProcOpen.OutputDataReceived += OpenOutputHandler;
                        hbProcOpen.ErrorDataReceived += OpenErrorHandler;
                        expectedTitlesCount = 0;
                        hbProcOpen.Start();
                        hbProcOpen.BeginOutputReadLine();
                        hbProcOpen.BeginErrorReadLine();
                        hbProcOpen.WaitForExit();
                    }
                }

				if (!File.Exists(dvdInfoPath))
				{
                    throw new Exception("Unable to retrieve the DVD Info. dvdinfo.dat is missing. \n"
                            + "Expected location of dvdinfo.dat: \n" + dvdInfoPath);
				}

                using (StreamReader tr = new StreamReader(dvdInfoPath))
		        {
			        thisDvd = DVD.Parse(tr);
                    tr.Close();
		            tr.Dispose();
                }

                if (thisDvd != null)
                {
                    for (int x = 0; x < thisDvd.Titles.Count; x++)
                    {
                        properties.Add(
                            new DVDTitleConvertProperties(thisDvd.Titles[x]));
                    }
                }
		
                title = null;
                titleIndex = -1;
                hbProcOpen = null;
                prState = processState.OpenEnd;
            }
            catch (Exception)
            {
                lastErrorCode = errorCode.OpenFailed;
                prState = processState.Null;
            }
		}

        private bool DVDIsProtected()
        {
            if (File.Exists(inputFile))
                return false;

            string vts_replace=inputFile;
            if (Directory.Exists(Path.Combine(inputFile, "VIDEO_TS")))
                vts_replace = Path.Combine(inputFile, "VIDEO_TS");

            for (int i = 1; i < 100;i++)
            {
                string vts_n = Path.Combine(vts_replace, "VTS_" + (i / 10).ToString() + (i % 10).ToString() + "_1.VOB");
                if (File.Exists(vts_n))
                {
                    try
                    {
                        FileStream source = File.OpenRead(vts_n); // vts file
                        if (source.CanRead)
                        {
                            int stream = 0;
                            try
                            {
                                for (int large_block_counter = 0; large_block_counter < 524288; large_block_counter++)
                                {
                                    int byteValue = source.ReadByte();
                                    switch (byteValue)
                                    {
                                        case 0: // 0x00
                                            stream = stream <= 1 ? stream + 1 : 1;
                                            break;
                                        case 1: // 0x01
                                            stream = stream == 2 ? 3 : 0;
                                            break;
                                        case 0xE0: // 0xE0
                                            stream = stream == 3 ? 4 : 0;
                                            break;
                                        default:
                                            stream = 0;
                                            break;
                                    }
                                    if (stream == 4)
                                    {
                                        source.ReadByte();
                                        source.ReadByte();
                                        large_block_counter += 3;
                                        if ((source.ReadByte() & 0x18) != 0)
                                        {
                                            source.Close();
                                            return true;
                                        }
                                    }
                                }
                                source.Close();
                            }
                            catch (NotSupportedException)
                            {
                                source.Close();
                                return true;
                            }
                            catch (IOException)
                            {
                                source.Close();
                                return true;
                            }
                        }
                        else
                        {
                            source.Close();
                            return true;
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

		private static void OpenOutputHandler(Object sendingProcess,
        DataReceivedEventArgs outLine)
		{
            // Collect the output.
            if (!String.IsNullOrEmpty(outLine.Data))
            {
                string strOut = outLine.Data;

                lock (streamOpenWriter)
                {
                    streamOpenWriter.WriteLine(strOut);
                }

                if (strOut.Contains("dvd: ifoOpen failed"))
                {
                    lastErrorCode = errorCode.OpenFailed;
                    return;
                }

                string[] info_words = strOut.Split(new char[] { ' ' });

                if (strOut.Contains("scan: DVD has ") && strOut.EndsWith(" title(s)"))
                {
                    int.TryParse(
                        info_words[info_words.Length - 2],
                        out expectedTitlesCount);
                    progress = 0;
                    return;
                }
                if (strOut.Contains("scan: scanning title "))
                {
                    int curTitleNum = 0;
                    int.TryParse(
                        info_words[info_words.Length - 1],
                        out curTitleNum);
                    if (expectedTitlesCount != 0)
                        progress = (int)(((double)curTitleNum - 1) / expectedTitlesCount * 100);
                    else
                        progress = 0;
                    return;
                }

                if (strOut.EndsWith("scan: unrecognized file type"))
                {
                    progress = 100;
                    lastErrorCode = errorCode.UnrecognizedFileType;
                    return;
                }

                if (strOut.Contains("libhb: scan thread found ")
                    && strOut.EndsWith(" valid title(s)"))
                {
                    int count = 0;
                    int.TryParse(
                        info_words[info_words.Length - 3],
                        out count);
                    progress = 100;
                    if ((count == 0) && (lastErrorCode != errorCode.UnrecognizedFileType))
                    {
                        lastErrorCode = errorCode.OpenFailed;
                    }
                    return; 
                }
            }
		}

		private static void OpenErrorHandler(Object sendingProcess,
        DataReceivedEventArgs outLine)
		{
            // Collect the output.
            if (!String.IsNullOrEmpty(outLine.Data))
            {
                string strOut = outLine.Data;

                lock (streamOpenWriter)
                {
                    streamOpenWriter.WriteLine(strOut);
                }

                if (strOut.Contains("dvd: ifoOpen failed"))
                {
                    lastErrorCode = errorCode.OpenFailed;
                    return;
                }

                string[] info_words = strOut.Split(new char[] { ' ' });

                if (strOut.Contains("scan: DVD has ") && strOut.EndsWith(" title(s)"))
                {
                    int.TryParse(
                        info_words[info_words.Length - 2],
                        out expectedTitlesCount);
                   progress = 0;
                    return;
                }

                if (strOut.Contains("scan: scanning title "))
                {
                    int curTitleNum = 0;
                    int.TryParse(
                        info_words[info_words.Length - 1],
                        out curTitleNum);
                    if (expectedTitlesCount != 0)
                        progress = (int)(((double)curTitleNum - 1) / expectedTitlesCount * 100);
                    else
                        progress = 0;
                    return;
                }

                if (strOut.EndsWith("scan: unrecognized file type"))
                {
                    progress = 100;
                    lastErrorCode = errorCode.UnrecognizedFileType;
                    return;
                }

                if (strOut.Contains("libhb: scan thread found ")
                    && strOut.EndsWith(" valid title(s)"))
                {
                    int count = 0;
                    int.TryParse(
                        info_words[info_words.Length - 3],
                        out count);
                    progress = 100;
                    if ((count == 0) && (lastErrorCode != errorCode.UnrecognizedFileType))
                    {
                        lastErrorCode = errorCode.OpenFailed;
                    }
                    return; 
                }
            }
        }

        #endregion

        #region Save methods

        private void procSave(object state)
		{
            try
            {
                string location;
                //Get the location
                location = Assembly.GetExecutingAssembly().Location;
                location = Path.GetDirectoryName(location);
                string hbCliPath = System.IO.Path.Combine(location, "HandBrakeCLI.exe");

                if (!File.Exists(hbCliPath))
                {
                    streamOpenWriter = File.AppendText(dvdInfoPath);
                    streamOpenWriter.WriteLine("\nCan not find HandbrakeCLI.exe\n");
                    streamOpenWriter.Close();
                    lastErrorCode = errorCode.NoConverterFile;
                    prState = processState.SaveEnd;
                    return;
                }
                
                if (hbProc != null)
                {
                    lastErrorCode = errorCode.AlreadyEncoding;
                    prState = processState.Null;
                    return;
                }

                string outFile = (string)state;
                string cliQuery = GenerateSaveQuery(outFile);

                if (!Directory.Exists(Path.GetDirectoryName(outFile)))
                {
                    lastErrorCode = errorCode.InvalidOutputPath;
                    prState = processState.Null;
                    return;
                }

                bool ok = false;
                int c = 1;

                while (!ok)
                {
                    ok = true;
                    if (File.Exists(saveLogPath))
                    {
                        try
                        {
                            File.Delete(saveLogPath);
                        }
                        catch (Exception)
                        {
                            ok = false;

                            string s = "hb_encode_log_" + c.ToString() + ".dat";
                            c++;
                            saveLogPath =
                                System.IO.Path.Combine(
                                                        System.IO.Path.GetTempPath(),
                                                        s);
                        }
                    }
                }

                using (streamEncodeWriter = new StreamWriter(File.OpenWrite(saveLogPath)))
                {
                    hbProc = cliObj.runCli(this,cliQuery);
                    hbProc.BeginOutputReadLine();
                    hbProc.BeginErrorReadLine();
                    hbProc.WaitForExit();
                }

                hbProc = null;

                cliObj.addCLIQueryToLog(cliQuery, saveLogPath);
                saveLog();

                if (lastErrorCode != errorCode.Canceled)
                {
                    cliObj.afterEncodeAction();

                    prState = processState.SaveEnd;
                }
            }
            catch (Exception ex)
            {
                streamOpenWriter = File.AppendText(dvdInfoPath);
                streamOpenWriter.WriteLine(ex.ToString());
                streamOpenWriter.Close();
                lastErrorCode = errorCode.SaveFailed;
                prState = processState.Null;
            }
		}

        private void saveLog()
        {
            StreamReader logReader = new StreamReader(
                File.Open(saveLogPath, FileMode.Open, FileAccess.Read));
            string logInfo = logReader.ReadToEnd();
            logReader.Close();

            StreamWriter logWriter = new StreamWriter(
                File.Open(dvdInfoPath, FileMode.Append, FileAccess.Write));
            logWriter.WriteLine(logInfo);
            logWriter.Flush();
            logWriter.Close();
        }

		[ComVisible(false)]
        public static void SaveOutputHandler(Object sendingProcess,
        DataReceivedEventArgs outLine)
		{
            // Collect the output.
            if (!String.IsNullOrEmpty(outLine.Data))
            {
                string strOut = outLine.Data;
                if (strOut.StartsWith("Encoding: task "))
                {
                    string[] sz = strOut.Split(new char[] { ' ' });

                    int numTask = 0;
                    int.TryParse(sz[4].Remove(sz[4].Length-1,1), out numTask);

                    int curTask = 1;
                    int.TryParse(sz[2], out curTask);

                    double curSubTask = 0;
                    CultureInfo invC = new System.Globalization.CultureInfo("en-US");
                    double.TryParse(sz[5], NumberStyles.Float, invC.NumberFormat, out curSubTask);

                    progress = (int)((( curTask- 1+ (curSubTask / 100)) / (numTask)) * 100);
                    return;
                }
            }
		}

		[ComVisible(false)]
        public static void SaveErrorHandler(Object sendingProcess,
        DataReceivedEventArgs outLine)
		{
            // Collect the output.
            if (!String.IsNullOrEmpty(outLine.Data))
            {
                string strOut = outLine.Data;
                
                streamEncodeWriter.WriteLine(strOut);

                if (strOut.Equals("ERROR: dvd: ifoOpen failed"))
                {
                    lastErrorCode = errorCode.OpenFailed;
                    return;
                }
                if ((strOut.Contains("Failed to write to output file, disk full?")) ||
                    (strOut.Contains("Failed to write frame to output file, Disk Full?")) ||
                    (strOut.Contains("Failed to flush the last frame and close the output file, Disk Full?")) ||
                    (strOut.Contains("Could not create output file, Disk Full?")))
                {
                    lastErrorCode = errorCode.LowSpace;
                    return;
                }

                if ((strOut.Contains("faacEncSetConfiguration failed")) ||
                    (strOut.Contains("faacEncGetDecoderSpecificInfo failed")) ||
                    (strOut.Contains("encvorbis: vorbis_encode_setup_managed failed.")) ||
                    (strOut.Contains("encvorbis: vorbis_encode_ctl( ratemanage2_set ) OR vorbis_encode_setup_init failed.")) ||
                    (strOut.Contains("muxmkv: Unknown video codec:")) ||
                    (strOut.Contains("muxmkv: Unknown audio codec:")) ||
                    (strOut.Contains("muxmp4.c: MP4Create failed!")) ||
                    (strOut.Contains("muxmp4.c: MP4SetTimeScale failed!")) ||
                    (strOut.Contains("muxmp4.c: MP4AddVideoTrack failed!")) ||
                    (strOut.Contains("muxmp4.c: MP4SetTrackESConfiguration failed!")) ||
                    (strOut.Contains("muxogm: unhandled video codec")) ||
                    (strOut.Contains("Invalid input codec:")) ||
                    (strOut.Contains("Invalid audio codec:")) ||
                    (strOut.Contains("Failure to initialise thread ")))
                {
                    lastErrorCode = errorCode.SaveFailed;
                    return;
                }
            }
		}

        #endregion

        private string GenerateSaveQuery(string outputFile)
		{
            string query = "-o \""
                                + outputFile
                + "\" -i \""
                                 + inputFile
                + "\" -v";

			if (title != null)
			{
				DVDTitleConvertProperties prop = properties[TitleIndex];
				query += " " + prop.Preset + " ";

				if (prop.OutputFileSize > 0)
				{
					query += " -S " + prop.OutputFileSize.ToString();

                    if (prop.OutputFileSize > 4000)
                    {
                        query += " -4";
                    }

				}
				if (prop.SPTrack != -1)
				{
					query += " -s " + (title.Subtitles[prop.SPTrack].TrackNumber).ToString();
				}

                query += " -a ";

                if (prop.AudioTrackGetCount() > 0)
				{
                    for (int a = 0; a < prop.AudioTrackGetCount(); a++)
                    {
                        query += (title.AudioTracks[prop.AudioTrackGetAt(a)].TrackNumber).ToString() + ',';
                    }
				    query = query.Remove(query.Length-1);
                }
                else
                {
                    query += "\"none\"";
                }
				
                query += " -t " + (title.TitleNumber).ToString();

                if (!prop.AllChapters)
                {
                    int startChapter, endChapter;
                    prop.GetChapterRange(
                                        out startChapter,
                                        out endChapter);
                    query += " -c " + startChapter.ToString();
                    if (startChapter != endChapter)
                    {
                        query += "-" + endChapter.ToString();
                    }
                }
			}
			return query;
		}
        #endregion

        #region CDVDVideoConverter public methods
        public void
			Open(string Path)
			{
                lastErrorCode = errorCode.NoError;
				prState = processState.Open;
				progress = 0;
				System.Threading.ThreadPool.QueueUserWorkItem(
					new WaitCallback(procOpen),
					Path);
			}

		public void
			Save(string FileName)
			{
				lastErrorCode = errorCode.NoError;
				prState = processState.Save;
                progress = 0;
                System.Threading.ThreadPool.QueueUserWorkItem(
					new WaitCallback(procSave),
					FileName);
			}

		public int GetProgress()
		{
			return progress;
		}

		public void Cancel()
		{
			try
			{
                hbProc.CancelOutputRead();
                hbProc.CancelErrorRead();
                hbProc.Refresh();
				if (!hbProc.HasExited)
				{
					hbProc.Kill();
				}

				hbProc = null;

                lastErrorCode = errorCode.Canceled;

                prState = processState.Null;
			}
			catch (Exception) { }
		}

		public int GetTitleCount()
		{
			if (thisDvd == null)
                return -1;

            return thisDvd.Titles.Count;
		}

		public Title GetTitleAt(int Index)
		{
            if ( thisDvd == null || Index < 0 || thisDvd.Titles.Count <= Index)
                return null;

            return thisDvd.Titles[Index];
		}

        public Title GetLongestTitle()
        {
            Title longT = null;
            if (thisDvd != null)
            {
                if (thisDvd.Titles.Count > 0)
                {
                    longT = thisDvd.Titles[0];

                    for (int i = 1; i < thisDvd.Titles.Count;i++ )
                    {
                        if (thisDvd.Titles[i].Duration > longT.Duration)
                            longT = thisDvd.Titles[i];
                    }
                }
            }
            return longT;
        }

        public int TitleIndex
		{
			get 
			{
                    return titleIndex; 
			}
			set
			{
				if (thisDvd != null)
				{
					if (value == -1)
					{
						title = null;
                        titleIndex = -1;
						return;
					}
                    if ((value >= 0) && thisDvd.Titles.Count > value)
                    {
                        title = thisDvd.Titles[value];
                        titleIndex = value;
                    }
				}
			}
        }

        public Title Title
        {
            get
            {
                return title;
            }
            set
            {
                if (thisDvd != null)
                {
                    if (value == null)
                    {
                        title = null;
                        titleIndex = -1;
                        return;
                    }

                    for (int i = 0; i < thisDvd.Titles.Count; i++)
                    {
                        if (thisDvd.Titles[i] == value)
                        {
                            title = value;
                            titleIndex = i;
                            return;
                        }
                    }
                    title = null;
                    titleIndex = -1;
                }
            }
        }

        public DVDTitleConvertProperties GetTitleConvertPropertiesAt(int Index)
        {
            if ((Index >= 0) && (thisDvd != null)  && (thisDvd.Titles.Count > Index))
                return properties[Index];
            return null;
        }

        public int GetLastError()
        {
            return (int)lastErrorCode;
        }

        public int ProcessorPriorityLevel
        {
            get
            {
                switch (Settings.Default.processPriority)
                {
                    case ("Low"):
                        {
                            return 0;
                        }
                    case ("Normal"):
                        {
                            return 1;
                        }
                    case ("Above Normal"):
                        {
                            return 2;
                        }
                    case ("High"):
                        {
                            return 3;
                        }
                    case ("Realtime"):
                        {
                            return 4;
                        }
                    default:
                        {
                            return 2;
                        }
                }
            }
            set
            {
                switch (value)
                {
                    case (0):
                        {
                            Settings.Default.processPriority = "Low";
                            break;
                        }
                    case (1):
                        {
                            Settings.Default.processPriority = "Normal";
                            break;
                        }
                    case (2):
                        {
                            Settings.Default.processPriority = "Above Normal";
                            break;
                        }
                    case (3):
                        {
                            Settings.Default.processPriority = "High";
                            break;
                        }
                    case (4):
                        {
                            Settings.Default.processPriority = "Realtime";
                            break;
                        }
                    default:
                        {
                            Settings.Default.processPriority = "Normal";
                            break;
                        }
                }
            }
        }

        #endregion
        #region ComRegister
        [ComRegisterFunction]
        public static void RegisterClass(string key)
        {
            // Strip off HKEY_CLASSES_ROOT\ from the passed key as I don't need it
            StringBuilder sb = new StringBuilder(key);
            sb.Replace(@"HKEY_CLASSES_ROOT\", "");

            // Open the CLSID\{guid} key for write access
            RegistryKey k = Registry.ClassesRoot.OpenSubKey(sb.ToString(), true);

            // And create the 'Control' key -
            // this allows it to show up in the ActiveX control container
            RegistryKey ctrl = k.CreateSubKey("Control");
            ctrl.Close();

            // Next create the CodeBase entry - needed if not string named and GACced.
            RegistryKey inprocServer32 = k.OpenSubKey("InprocServer32", true);
            inprocServer32.SetValue("CodeBase", Assembly.GetExecutingAssembly().CodeBase);
            inprocServer32.Close();

            // Finally close the main key
            k.Close();
        }
        [ComUnregisterFunction]
        public static void UnregisterClass(string key)
        {
            StringBuilder sb = new StringBuilder(key);
            sb.Replace(@"HKEY_CLASSES_ROOT\", "");

            RegistryKey k = Registry.ClassesRoot.OpenSubKey(sb.ToString(), true);
            k.DeleteSubKey("Control", false);
            RegistryKey inprocServer32 = k.OpenSubKey("InprocServer32", true);
            inprocServer32.DeleteValue("CodeBase", false);
            inprocServer32.Close();
            k.Close();
        }
        #endregion

        #region COM+ defined methods
        [ComVisible(false)]
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        [ComVisible(false)]
        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        [ComVisible(false)]
        public override string ToString()
        {
            return base.ToString();
        }
        #endregion
    }

    //-----------------------------------------
    //
    // DVDTitleConvertProperties Class COM Interface declaration
    //
    //-----------------------------------------

    [Guid("9B236D98-D0B2-4932-9B9B-60F6C8991C6C")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("NormeVio.DVDTitleConvertProperties")]
    public class DVDTitleConvertProperties
    {
        #region DVDTitleConvertProperties fields
        [ComVisible(false)] 
		public Title title;
        private string preset = "Normal";
        private int outputFileSize;
        private List<int> trackIndexes;
        private int spTrack = -1;
        private int startChapter;
        private int endChapter;
        private bool allChapters = true;
        #endregion
        #region DVDTitleConvertProperties methods
        public DVDTitleConvertProperties(Title t)
        {
            title = t;
            trackIndexes = new List<int>();
        }
        #endregion
        #region DVDTitleConvertProperties public properties
        public string Preset
        {
            get
            {
                return preset;
            }
            set
            {
                preset = value;
            }
        }

        public int OutputFileSize
        {
            get
            {
                return outputFileSize;
            }
            set
            {
                if (value >= 0)
                {
                    outputFileSize = value;
                }
            }
        }

		public void AudioTrackAdd(int nIndex)
		{
            if (!(trackIndexes.Contains(nIndex)) && (nIndex >= 0) && 
                (title != null) && (title.AudioTracks.Count > nIndex))
			{
				trackIndexes.Add(nIndex);
			}
		}
		public int AudioTrackGetAt(int Index)
		{
            if ((trackIndexes.Count > Index) && (Index >= 0))
            {
                return trackIndexes[Index];
            }
            return -1;
        }
		public void AudioTrackRemoveAt(int Index)
		{
            if ((trackIndexes.Count > Index) && (Index >= 0))
            {
                trackIndexes.RemoveAt(Index);
            }
		}
		public void AudioTrackRemoveAll()
		{
			trackIndexes.Clear();
		}
		public int AudioTrackGetCount()
		{
			return trackIndexes.Count;
		}

        public int SPTrack
		{
			get
			{
				return spTrack;
			}
            set
            {
                if ((title != null) && (title.Subtitles.Count > value)  && (value >= -1))
                {
                    spTrack = value;
                }
            }
        }
        public bool AllChapters
        {
            get
            {
                return allChapters;
            }
            set
            {
                allChapters = value;
                if (value)
				{
                    startChapter = 0;
                    endChapter = 0;
				}
            }
        }

		public void SetChapterRange(int Start,int End)
		{
            if ((Start>0)&&(End>0)&&(Start<=End))
			{
                allChapters = false;
                startChapter = Start;
                endChapter = End;
			}
            else if((Start == 0)&&(End == 0))
            {
                startChapter = 0;
                endChapter = 0;
                allChapters = true;
            }
		}

        public void GetChapterRange(out int Start, out int End)
		{
            Start = startChapter;
            End = endChapter;
		}
        #endregion
        #region Com+ defined methods
        [ComRegisterFunction]
        public static void RegisterClass(string key)
        {
            System.Console.WriteLine("Register BRARENIA!");
            // Strip off HKEY_CLASSES_ROOT\ from the passed key as I don't need it
            StringBuilder sb = new StringBuilder(key);
            sb.Replace(@"HKEY_CLASSES_ROOT\", "");

            // Open the CLSID\{guid} key for write access
            RegistryKey k = Registry.ClassesRoot.OpenSubKey(sb.ToString(), true);

            // And create the 'Control' key -
            // this allows it to show up in the ActiveX control container
            RegistryKey ctrl = k.CreateSubKey("Control");
            ctrl.Close();

            // Next create the CodeBase entry - needed if not string named and GACced.
            RegistryKey inprocServer32 = k.OpenSubKey("InprocServer32", true);
            inprocServer32.SetValue("CodeBase", Assembly.GetExecutingAssembly().CodeBase);
            inprocServer32.Close();

            // Finally close the main key
            k.Close();
        }

        [ComUnregisterFunction]
        public static void UnregisterClass(string key)
        {
            StringBuilder sb = new StringBuilder(key);
            sb.Replace(@"HKEY_CLASSES_ROOT\", "");

            // Open HKCR\CLSID\{guid} for write access
            RegistryKey k = Registry.ClassesRoot.OpenSubKey(sb.ToString(), true);

            // Delete the 'Control' key, but don't throw an exception if it does not exist
            k.DeleteSubKey("Control", false);

            // Next open up InprocServer32
            RegistryKey inprocServer32 = k.OpenSubKey("InprocServer32", true);

            // And delete the CodeBase value, again not throwing if missing
            inprocServer32.DeleteValue("CodeBase", false);
            inprocServer32.Close();

            // Finally close the main key
            k.Close();
        }

        [ComVisible(false)]
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        [ComVisible(false)]
        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        [ComVisible(false)]
        public override string ToString()
        {
            return base.ToString();
        }
        #endregion
    }
}
