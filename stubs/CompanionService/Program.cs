// Stand-in for the Serenity Companion service, a local Windows service with an HTTP API: while it runs,
// its pid file makes ServiceHelper report it "Running", and it answers GET serenity/ping at
// Constants.SerenityCompanionBaseUri with {"Success":true}. It ends at the end of standard input or
// on Ctrl+C, and removes its pid file.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using DorlaDex.Common.Utilities;

namespace CompanionService
{
    public static class Program
    {
        public static void Main()
        {
            string pidFile = ServiceHelper.PidFilePath(Constants.SerenityCompanionServiceName);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(Constants.SerenityCompanionBaseUri);
            listener.Start();
            File.WriteAllText(pidFile, Process.GetCurrentProcess().Id.ToString());

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() => { Console.In.ReadToEnd(); stop.Set(); }) { IsBackground = true }.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    bool ping = context.Request.HttpMethod == "GET" && context.Request.Url.AbsolutePath == "/serenity/ping";
                    byte[] body = Encoding.UTF8.GetBytes(ping ? "{\"Success\":true}" : "");
                    context.Response.StatusCode = ping ? 200 : 404;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();

            Console.WriteLine($"Serenity Companion stand-in listening at {Constants.SerenityCompanionBaseUri}; Ctrl+C or end of input stops it.");
            stop.WaitOne();
            File.Delete(pidFile);
        }
    }
}
