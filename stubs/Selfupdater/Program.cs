// Stand-in for "Launcher Selfupdater.exe", the separate program that replaces the launcher's exe
// (not part of this project). Launcher_Updater.StartUpdate starts it as:
//   "Launcher Selfupdater.exe" <launcher process id> "<launcher exe path>" "<download URL>"
// It waits for the launcher to end, downloads the new exe to <exe>.new, moves the old one to
// <exe>.old and the new one into its place, and starts it; the launcher removes *.old at its
// next start.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace Stubs
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: \"Launcher Selfupdater.exe\" <process id> <launcher exe> <download URL>");
                return 1;
            }

            WaitForExit(int.Parse(args[0]));

            string launcherPath = args[1];
            string newPath = launcherPath + ".new";
            string oldPath = launcherPath + ".old";
            using (WebClient client = new WebClient())
            {
                client.DownloadFile(args[2], newPath);
            }

            if (File.Exists(oldPath))
            {
                File.Delete(oldPath);
            }
            File.Move(launcherPath, oldPath);
            File.Move(newPath, launcherPath);

            Process.Start(new ProcessStartInfo(launcherPath) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(launcherPath) });
            return 0;
        }

        private static void WaitForExit(int processId)
        {
            try
            {
                using (Process launcher = Process.GetProcessById(processId))
                {
                    launcher.WaitForExit();
                }
            }
            catch (ArgumentException)
            {
                // The launcher has already ended.
            }
        }
    }
}
