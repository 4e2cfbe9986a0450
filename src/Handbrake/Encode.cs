using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using NormeVio;
using NormeVio.Properties;

namespace Handbrake.Functions
{
    //-----------------------------------------
    //
    // Runs the HandBrakeCLI.exe that lies beside NormeVio.dll for a conversion
    //
    //-----------------------------------------
    public class Encode
    {
        #region Encode methods
        public Process runCli(object s, string query)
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
            hbProc.OutputDataReceived += DVDVideoConverter.SaveOutputHandler;
            hbProc.ErrorDataReceived += DVDVideoConverter.SaveErrorHandler;
            hbProc.Start();

            try
            {
                switch (Settings.Default.processPriority)
                {
                    case ("Low"):
                        hbProc.PriorityClass = ProcessPriorityClass.Idle;
                        break;
                    case ("Normal"):
                        hbProc.PriorityClass = ProcessPriorityClass.Normal;
                        break;
                    case ("Above Normal"):
                        hbProc.PriorityClass = ProcessPriorityClass.AboveNormal;
                        break;
                    case ("High"):
                        hbProc.PriorityClass = ProcessPriorityClass.High;
                        break;
                    case ("Realtime"):
                        hbProc.PriorityClass = ProcessPriorityClass.RealTime;
                        break;
                }
            }
            catch (Exception)
            {
                // The process has already exited: there is nothing left to set.
            }
            return hbProc;
        }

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
