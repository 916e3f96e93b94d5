using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Principal;
using System.Diagnostics;

using System.Net.Sockets;

namespace BrateTor
{
    public class LKUPDATE
    {

        public const string SEWOODIR = "LKUPDATE.dll";

        /// <summary>
        /// The DLL is loaded on the first call, so a missing file fails at that call. SetLastError
        /// lets callers read the Win32 error code.
        /// </summary>
        [DllImport("LKUPDATE.dll", SetLastError = true)]
        public static extern int UpdateExeFile(string exeFileName,int version);
        
    }

    public static class AdminRelauncher
    {

        // check if the current process is running as admin and relaunch as admin if not
        public static void RelaunchIfNotAdmin()
        {
            // check if running as admin
            if (!RunningAsAdmin())
            {
                // create a new process object to run the relaunch
                ProcessStartInfo relaunch = new ProcessStartInfo();

                // set the start info
                relaunch.UseShellExecute = true;
                relaunch.WorkingDirectory = Environment.CurrentDirectory;
                relaunch.FileName = Assembly.GetEntryAssembly().CodeBase;
                // "runas" asks Windows for elevation through a UAC prompt.
                relaunch.Verb = "runas";

                // try to start process and exit this process
                try
                {
                    Process.Start(relaunch);
                    // Exits in both paths. If the prompt is declined, Process.Start throws and the
                    // app closes without running unelevated.
                    Environment.Exit(0);
                }
                catch (Exception) {
                    Environment.Exit(0);
                }
            }
        }

       private static bool RunningAsAdmin(){ return  new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);}

    }
}
