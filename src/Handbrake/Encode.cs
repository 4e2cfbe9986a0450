/*
 * Starts the HandBrakeCLI.exe found in the executing assembly's directory with a given query. The
 * process runs hidden, with both output streams routed to DVDVideoConverter's static handlers, and
 * its priority is set from the converter's level once it has started. A separate helper writes the
 * query in front of a log file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using NormeVio;

namespace Handbrake.Functions
{
    //-----------------------------------------
    //
    // Runs the HandBrakeCLI.exe that lies beside NormeVio.dll for a conversion
    //
    //-----------------------------------------
    public class Encode
    {
        #region Encode fields
        // By ProcessorPriorityLevel: 0 Low ... 4 Realtime
        private static readonly ProcessPriorityClass[] priorityClasses =
        {
            ProcessPriorityClass.Idle,
            ProcessPriorityClass.Normal,
            ProcessPriorityClass.AboveNormal,
            ProcessPriorityClass.High,
            ProcessPriorityClass.RealTime
        };
        #endregion

        #region Encode methods
        /// <summary>
        /// Returns the started process; the caller owns it and must wait for it or stop it. The
        /// query is passed as one argument string, so any quoting of paths inside it must already
        /// be there.
        /// </summary>
        public Process runCli(DVDVideoConverter converter, string query)
        {
            string location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Process hbProc = new Process();
            hbProc.StartInfo = new ProcessStartInfo(Path.Combine(location, "HandBrakeCLI.exe"), query)
                               {
                                   UseShellExecute = false,
                                   RedirectStandardOutput = true,
                                   RedirectStandardError = true,
                                   CreateNoWindow = true,
                                   WindowStyle = ProcessWindowStyle.Hidden
                               };
            // Redirecting needs UseShellExecute false. The handlers are static, so the same two
            // methods receive the lines of every converter's process.
            hbProc.OutputDataReceived += DVDVideoConverter.SaveOutputHandler;
            hbProc.ErrorDataReceived += DVDVideoConverter.SaveErrorHandler;
            hbProc.Start();

            // Priority can only be set on a started process. Any exception from the table lookup
            // or the setter is caught, so the process is returned whether or not the priority
            // took. The level is read once here, so changing it later leaves a running conversion
            // as it is.
            try
            {
                // ProcessorPriorityLevel reads Settings.Default.processPriority
                hbProc.PriorityClass = priorityClasses[converter.ProcessorPriorityLevel];
            }
            catch (Exception)
            {
                // The process has already exited: there is nothing left to set.
            }
            return hbProc;
        }

        /// <summary>
        /// Reads the whole log and writes it back with one "CLI Query: " line in front. For
        /// example, a log holding "scan" and the query "-t 1" become "CLI Query: -t 1", a newline,
        /// then "scan". Exceptions from a missing or locked file are not caught here.
        /// </summary>
        public void addCLIQueryToLog(string query, string logPath)
        {
            string log = File.ReadAllText(logPath);
            File.WriteAllText(logPath, "CLI Query: " + query + Environment.NewLine + log);
        }

        public void afterEncodeAction()
        {
            // No setting or caller names an action after a conversion: nothing to do.
        }
        #endregion
    }
}
