using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace ValraVel
{
    // Each test runs the built programs under a terminal (script) against the stand-in report server on 127.0.0.1.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Working directory for every run, so relative names like game.log resolve here; the saved
        /// reports also go below it.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory().FullName;
        readonly string reports;
        readonly string url;
        readonly Process server;

        public JobTests()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped at once so that
            // ReportServer can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var prefix = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/bugreporter/";
            listener.Stop();
            url = prefix + "bugs2.php";
            reports = Path.Combine(dir, "reports");
            server = Process.Start(new ProcessStartInfo(Exe("ReportServer"), new[] { prefix, reports }) { RedirectStandardOutput = true });
            // Blocks until the server prints its "Listening on" line, which it writes only after
            // its listener has started, so no test posts before the server can accept.
            server.StandardOutput.ReadLine();
            File.WriteAllText(Path.Combine(dir, "game.log"), "line one\nline two\n");
            File.WriteAllText(Path.Combine(dir, "game.ini"), "[video]\nwidth=800\n");
            File.WriteAllText(Path.Combine(dir, "game.pro"), "name=Player\n");
        }

        public void Dispose()
        {
            // ReportServer loops forever, so it has to be killed.
            server.Kill();
            Directory.Delete(dir, true);
        }

        static string Exe(string name) => Path.Combine(AppContext.BaseDirectory, name);

        string Run(string command, string typed)
        {
            // `script -q -e -c` runs the command under a pseudo-terminal and returns the child's
            // exit status. The transcript goes to /dev/null. Because the input is a terminal,
            // Enter is typed as \r, and output lines end in \r\n.
            var start = new ProcessStartInfo("script", new[] { "-qec", command, "/dev/null" }) { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = dir };
            start.Environment["BUGREPORTER_URL"] = url;
            using var process = Process.Start(start);
            process.StandardInput.Write(typed);
            process.StandardInput.Close();
            // Reading starts before the wait so that a full output pipe cannot stall the child
            // while the test waits for it to exit.
            var output = process.StandardOutput.ReadToEndAsync();
            Assert.True(process.WaitForExit(60000), "timed out");
            return output.Result;
        }

        /// <summary>
        /// The report folder starts empty and the server numbers files from 1, so the first report
        /// sent is report-1.json.
        /// </summary>
        Dictionary<string, string> Report() => JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(reports, "report-1.json")));

        [Fact]
        public void BugReportSendsAllSevenFields()
        {
            var screenshot = new byte[] { 137, 80, 78, 71, 0, 255 };
            File.WriteAllBytes(Path.Combine(dir, "shot.png"), screenshot);
            // The arguments are program, description, log, ini, pro, image and mode 1. The typed
            // lines are the notes and the email, then x. The expected values show that the email
            // is appended to the description after " - ", newlines become "<br />", and the image
            // is sent as Base64.
            var output = Run(Exe("BugReporter") + " MyGame 'Game crashed' game.log game.ini game.pro shot.png 1", "my notes\ryou@example.org\rx");
            Assert.Contains("Sending bug report.", output);
            Assert.Contains("Thanks! Sending complete.", output);
            Assert.Equal(new Dictionary<string, string> {
                ["program"] = "MyGame", ["description"] = "Game crashed - you@example.org", ["notes"] = "my notes",
                ["log"] = "line one<br />line two<br />", ["ini"] = "[video]<br />width=800<br />", ["pro"] = "name=Player<br />",
                ["img"] = Convert.ToBase64String(screenshot) }, Report());
        }

        [Fact]
        public void CrashReportWithMissingIniSendsPlaceholders()
        {
            // Mode 0 with a missing ini and a missing image. The asserts expect a placeholder text
            // for the ini, an empty img, and "-" for the empty notes and email.
            var output = Run(Exe("BugReporter") + " MyGame 'Game crashed' game.log missing.ini game.pro missing.png 0", "k\r\rx");
            Assert.Contains("Application crashed.", output);
            Assert.Contains("Error: File doesn't exist in supplied .ini path : missing.ini", output);
            var report = Report();
            Assert.Equal("PROFILE .INI FILE DOESN'T EXIST!", report["ini"]);
            Assert.Equal("name=Player<br />", report["pro"]);
            Assert.Equal("-", report["notes"]);
            Assert.Equal("Game crashed - -", report["description"]);
            Assert.Equal("", report["img"]);
        }

        [Fact]
        public void OneArgumentShowsTheCrash()
        {
            var output = Run(Exe("BugReporter") + " 'Level failed to load'", "x");
            // With one argument, that argument is shown as the crash text.
            Assert.Contains("Application crashed.\r\nLevel failed to load", output);
        }

        [Fact]
        public void WrongArgumentCountIsRefused()
        {
            var output = Run(Exe("BugReporter") + " one two", "x");
            Assert.Contains("Invalid number of arguments: 2\r\n  one\r\n  two\r\nError: Exiting.", output);
            // A refused run must not post anything.
            Assert.Empty(Directory.GetFiles(reports));
        }

        [Fact]
        public void LaunchExampleWaitsForTheBugReport()
        {
            // LaunchExample gets the reporter path and the three files, and no image. The order
            // check shows that the launch call returned only after the reporter finished.
            var output = Run(Exe("LaunchExample") + " " + Exe("BugReporter") + " game.log game.ini game.pro", "from the game\rme@example.org\rx");
            Assert.Contains("Sending bug report.", output);
            Assert.True(output.IndexOf("Thanks! Sending complete.") < output.IndexOf("Bug reporter closed."));
            var report = Report();
            Assert.Equal("LaunchExample", report["program"]);
            Assert.Equal("Report from the launch example - me@example.org", report["description"]);
            Assert.Equal("from the game", report["notes"]);
        }

        [Fact]
        public void LauncherPassesTheModeAndQuotesEachArgument()
        {
            var recorder = Path.Combine(dir, "recorder");
            // The script moves into its own folder and writes every argument followed by "|". It
            // names the file after the 7th argument, the mode. Writing to a .tmp file and then
            // using mv means the final file never appears half written.
            File.WriteAllText(recorder, "#!/bin/sh\ncd \"$(dirname \"$0\")\"\nprintf '%s|' \"$@\" > mode$7.tmp && mv mode$7.tmp mode$7\n");
            File.SetUnixFileMode(recorder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            BugReporterLauncher.Launch(recorder, "My Game", "It broke", "a b.log", "a.ini", "a.pro", null, false, null);
            BugReporterLauncher.Launch(recorder, "My Game", "It said \"no\"", "a b.log", "a.ini", "saves\\", "s.png", true, null);
            // The extra true in this overload is expected to produce mode 2.
            BugReporterLauncher.Launch(recorder, "My Game", "It broke", "a b.log", "a.ini", "a.pro", null, true, true, null);
            // Only mode0 is polled for. The test then reads mode1 and mode2 without waiting, so it
            // relies on those Launch calls returning only after the script has run.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(dir, "mode0")), 10000));
            Assert.Equal("My Game|It broke|a b.log|a.ini|a.pro||0|", File.ReadAllText(Path.Combine(dir, "mode0")));
            // The space, the quotes and the trailing backslash all arrive unchanged, so each
            // argument is passed as one intact word.
            Assert.Equal("My Game|It said \"no\"|a b.log|a.ini|saves\\|s.png|1|", File.ReadAllText(Path.Combine(dir, "mode1")));
            Assert.Equal("My Game|It broke|a b.log|a.ini|a.pro||2|", File.ReadAllText(Path.Combine(dir, "mode2")));
        }
    }
}
