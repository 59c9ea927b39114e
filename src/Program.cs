/*
 * Console bug reporter with two modes: one argument prints it as crash text and waits, while seven
 * arguments build and send a report. In report mode it reads the log, ini and pro files as text,
 * base64-encodes an optional screenshot, asks for notes and an email, and posts all of it as a
 * form. Any exception is caught and printed with the first stack frame's method, line and column.
 * Every path ends waiting for a key.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Specialized;
using System.Diagnostics;

namespace ValraVel
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // Single-argument mode only shows the given text; nothing is read or sent.
                if (args.Length == 1)
                {
                    Console.WriteLine("Application crashed.");
                    Console.WriteLine(args[0]);
                    System.Threading.Thread.Sleep(500);
                    Console.WriteLine("Press any key to continue..");
                    Console.ReadKey();
                    return;
                }
                else if (args.Length != 7)
                {
                    // Any count other than one or seven lists the arguments and stops without
                    // sending.
                    Console.WriteLine("Invalid number of arguments: " + args.Length);
                    foreach (var arg in args)
                    {
                        Console.WriteLine("  " + arg);
                    }

                    WriteError("Exiting.");
                    return;
                }

                // "0" counts as a crash, "1" is a plain bug report and "2" is a non-crash error
                // with its own heading.
                bool crashed = args[6] == "0";

                if (crashed)
                {
                    Console.WriteLine("Application crashed.");
                    Console.WriteLine("We'd love to receive a crash report.");
                }
                else
                {
                    bool showErrorNonCrashedText = args[6] == "2";
                    if (showErrorNonCrashedText)
                        Console.WriteLine("A non-crashing error occurred. We'd love to receive a bug report:");
                    else
                        Console.WriteLine("Sending bug report.");
                }

                var program = args[0];
                var description = args[1];
                var logPath = args[2];
                string log;
                // A missing file does not stop the report: placeholder text is sent instead, after
                // WriteError waits for a key.
                if (!File.Exists(logPath))
                {
                    WriteError("File doesn't exist in supplied log path : " + logPath);
                    log = "LOG FILE DOESN'T EXIST!";
                }
                else
                    log = htmlFormat(logPath);

                var iniPath = args[3];
                string ini;
                if (!File.Exists(iniPath))
                {
                    WriteError("File doesn't exist in supplied .ini path : " + iniPath);
                    ini = "PROFILE .INI FILE DOESN'T EXIST!";
                }
                else
                    ini = htmlFormat(iniPath);

                var proPath = args[4];
                string pro;
                if (!File.Exists(proPath))
                {
                    WriteError("File doesn't exist in supplied .pro path : " + proPath);
                    pro = "PROFILE .PRO FILE DOESN'T EXIST!";
                }
                else
                    pro = htmlFormat(proPath);

                var imgPath = args[5];
                string img;
                // The screenshot is optional; without it the img field is sent empty, and that
                // empty value selects the shorter summary message below.
                if (!File.Exists(imgPath))
                {
                    img = "";
                }
                else
                {
                    var data = File.ReadAllBytes(imgPath);
                    img = Convert.ToBase64String(data);
                }
                if (img != "")
                    Console.WriteLine("The report contains a screenshot and the log and profile data located at '" + Path.GetDirectoryName(logPath) + "'.");
                else
                    Console.WriteLine("The report contains the log and profile data located at '" + Path.GetDirectoryName(logPath) + "'.");

                var wClient = new WebClient();
                // The capacity is only an initial size; seven fields are added later.
                var formData = new NameValueCollection(5);

                Console.WriteLine();
                Console.WriteLine("##################################################################");
                Console.WriteLine();
                Console.WriteLine("Please write here any notes that might come useful.\nPress ENTER to finish.\n");

                string notes = Console.ReadLine();

                // An empty line becomes "-", and so does null, which ReadLine returns at end of
                // input.
                if(string.IsNullOrEmpty(notes)){
                    notes = "-";
                }

                Console.WriteLine();
                Console.WriteLine("Please write here your email address if you'd like us to contact you for more information.\nPress ENTER to finish and send the report.\n");

                string email = Console.ReadLine();

                if(string.IsNullOrEmpty(email)){
                    email = "-";
                }

                formData.Add("program", program);
                // The email is appended to the description, not sent as its own field, e.g. "desc
                // - -" when no email was given.
                formData.Add("description", description + " - " + email);
                formData.Add("notes", notes);
                formData.Add("log", log);
                formData.Add("ini", ini);
                formData.Add("pro", pro);
                formData.Add("img", img);
                Console.WriteLine();
                Console.WriteLine("##################################################################");
                Console.WriteLine();
                Console.WriteLine("Sending report. Please wait.");

                // BUGREPORTER_URL, when set, overrides the built-in address; the upload blocks
                // until the server answers, and any failure goes to the catch block.
                wClient.UploadValues(new Uri(Environment.GetEnvironmentVariable("BUGREPORTER_URL") ?? "http://crashreports.example/bugreporter/bugs2.php"), formData);
                // Only the non-crash message tells the user to go back to the game.
                if (crashed)
                    Console.WriteLine("\n\nThanks! Sending complete.\nPress any key to continue...");
                else
                    Console.WriteLine("\n\nThanks! Sending complete.\nRETURN TO THE GAME BY RESTORING IT FROM THE TASKBAR.\nPress any key to continue..");
                Console.ReadKey();
            }
            catch (Exception e)
            {
                Console.WriteLine("  An exception occured in " + e.Source);
                Console.WriteLine("  StackTrace:\n " + e.StackTrace);
                Console.WriteLine();

                // Passing true asks for file and line data; frame 0 is where the exception was
                // thrown, and line and column read 0 without debug symbols.
                StackTrace st = new StackTrace(e, true);

                Console.WriteLine("  On method: " + st.GetFrame(0).GetMethod().Name);
                Console.WriteLine("  On line: " + st.GetFrame(0).GetFileLineNumber());
                Console.WriteLine("  On column: " + st.GetFrame(0).GetFileColumnNumber());

                Console.WriteLine("  Exception message: " + e.Message);
                Console.WriteLine("Press any key to continue..");
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Each error pauses for a key, so every missing file costs the user one keypress.
        /// </summary>
        static void WriteError(string errorMessage)
        {
            Console.WriteLine("Error: " + errorMessage);
            Console.WriteLine("Press any key to continue..");
            Console.ReadKey();
        }

        /// <summary>
        /// Reads a copy in a temp file, deletes the copy, then turns each Environment.NewLine into
        /// "&lt;br /&gt;"; on Windows "a\r\nb" becomes "a&lt;br /&gt;b", while a lone "\n" is left
        /// unchanged.
        /// </summary>
        static string htmlFormat(string filePath)
        {
            var tempFile = Path.GetTempFileName();
            File.Copy(filePath, tempFile, true);
            var text = File.ReadAllText(tempFile);
            File.Delete(tempFile);
            return text.Replace(Environment.NewLine, "<br />");
        }
    }
}
