// Stand-in for the report server (bugreporter/bugs2.php on the real web host, which can't be had here).
// Each POST to PREFIX + "bugs2.php" has its form fields saved as one JSON object in a new FOLDER/report-N.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Web;

namespace ValraVel
{
    class ReportServer
    {
        static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8077/bugreporter/";
            var folder = args.Length > 1 ? args[1] : "reports";
            Directory.CreateDirectory(folder);

            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            var address = new Uri(prefix + "bugs2.php");
            Console.WriteLine("Listening on " + address);

            var options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true };
            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                if (request.HttpMethod == "POST" && request.Url.AbsolutePath == address.AbsolutePath)
                {
                    string body;
                    using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                        body = reader.ReadToEnd();
                    var form = HttpUtility.ParseQueryString(body);
                    var report = new Dictionary<string, string>();
                    foreach (string key in form.AllKeys)
                        report[key] = form[key];

                    string path;
                    int n = 0;
                    do
                        path = Path.Combine(folder, "report-" + ++n + ".json");
                    while (File.Exists(path));
                    File.WriteAllText(path, JsonSerializer.Serialize(report, options));
                    Console.WriteLine(path);
                    context.Response.StatusCode = 200;
                }
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }
    }
}
