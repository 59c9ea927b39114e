/*
 * Starts an external reporter executable with seven positional arguments and, if asked, blocks
 * until it exits. The last argument packs the wait flag and the message choice into one digit. The
 * shorter overload forwards with the non-crash text flag off.
 */
using System.Diagnostics;

namespace ValraVel
{
    public static class BugReporterLauncher
    {
        public static void Launch(string exePath, string program, string description, string logPath, string iniPath, string proPath, string imagePath, bool waitForExit, System.Action<string> logger)
        {
            Launch(exePath, program, description, logPath, iniPath, proPath, imagePath, waitForExit, false, logger);
        }

        public static void Launch(string exePath, string program, string description, string logPath, string iniPath, string proPath, string imagePath, bool waitForExit, bool showErrorNonCrashedText, System.Action<string> logger)
        {
            // A null image path becomes empty so the argument list keeps all seven positions.
            imagePath = imagePath ?? "";

            using Process bugReporterProcess = new Process();
            // The last argument is "0" when not waiting, "1" when waiting, or "2" when waiting
            // with the non-crash text, so a reader of that argument sees "0" for a launch that did
            // not wait.
            bugReporterProcess.StartInfo = new ProcessStartInfo(
                exePath,
                new string[] { program, description, logPath, iniPath, proPath, imagePath, waitForExit ? (showErrorNonCrashedText ? "2" : "1") : "0" }
            );
          
            if (!waitForExit) {
                bugReporterProcess.StartInfo.UseShellExecute = false;
            }
          
            bugReporterProcess.Start();

            if (waitForExit) {
                bugReporterProcess.WaitForExit();
            }
        }
    }
}
