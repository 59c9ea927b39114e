using System;

namespace ValraVel
{
    // Plays the game's part: LaunchExample REPORTER LOG INI PRO [IMAGE]
    class LaunchExample
    {
        static void Main(string[] args)
        {
            BugReporterLauncher.Launch(args[0], "LaunchExample", "Report from the launch example", args[1], args[2], args[3], args.Length > 4 ? args[4] : null, true, Console.WriteLine);
            Console.WriteLine("Bug reporter closed.");
        }
    }
}
