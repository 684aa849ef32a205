using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using RdpHost;
using SerenityVirtualChannel.Plugin;
using SerenityVirtualChannel.Plugin.WtsApi32;
using Xunit;

// The plug-in keeps static state (its form, the message sequence number, the log, the registry).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SerenityVirtualChannel.Plugin.Tests
{
    /// <summary>The plug-in started by the Remote Desktop client stand-in, as the program joins it.</summary>
    public class Session
    {
        public const ulong UnpairedCard = 190070690681122;
        public const ulong PairedCard = 190070690689860;
        public static readonly string LogFile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\DorlaDex Systems\\Serenity Virtual Channel Plugin\\Logs\\log.txt";
        /// <summary>
        /// Shared by all sessions and incremented with Interlocked, so context ids never repeat
        /// across tests.
        /// </summary>
        private static int lastContextId = 0;

        public readonly Host Host = new Host();

        public Session(string userName = "tester")
        {
            ChannelEntryPoints entry = Host.EntryPoints;
            // The entry points are passed by ref, and registration must succeed before the host
            // reports the user as connected.
            Assert.True(VirtualChannel.VirtualChannelEntry(ref entry));
            Host.Connected(userName);
        }

        public static int NextContextId() => Interlocked.Increment(ref lastContextId);

        public JObject Ask(string type, object fields = null)
        {
            int contextId = Send(type, fields);
            JObject reply = Host.WaitForReply(contextId, TimeSpan.FromSeconds(30));
            Assert.NotNull(reply);
            return reply;
        }

        public int Send(string type, object fields = null)
        {
            // Null fields give an empty request. Type and ContextId are set afterwards, so they
            // replace any fields with the same names.
            JObject request = fields == null ? new JObject() : JObject.FromObject(fields);
            request["Type"] = type;
            request["ContextId"] = NextContextId();
            Host.Send(request.ToString());
            return (int)request["ContextId"];
        }

        public static void Eventually(Func<bool> condition, int seconds = 15)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            // Polls every 200 ms until the condition holds or the deadline passes.
            while (!condition() && DateTime.UtcNow < end)
            {
                Thread.Sleep(200);
            }
            // Checks once more, so a condition that turns true at the deadline still passes, and a
            // timeout fails the test.
            Assert.True(condition());
        }

        public static string ReadLog()
        {
            // FileShare.ReadWrite lets the log be read while the plug-in still has it open for
            // writing.
            using (var reader = new StreamReader(new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>The Companion service stand-in, running until its standard input is closed.</summary>
        public static Process StartCompanion()
        {
            // Runs the CompanionService assembly under mono. Its CodeBase URI is turned into a
            // quoted local path, and standard input is redirected so Stop can end the process.
            return Process.Start(new ProcessStartInfo("mono", $"\"{new Uri(typeof(CompanionService.Program).Assembly.CodeBase).LocalPath}\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        }

        public static void Stop(Process companion)
        {
            companion.StandardInput.Close();
            Assert.True(companion.WaitForExit(10000));
        }
    }
}
