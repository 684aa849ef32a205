// Stand-in for the Remote Desktop client (mstsc.exe): starts the plug-in the way the client does, then
// plays the remote app's part from standard input, one JSON request a line, and prints each message
// the plug-in writes, one JSON a line.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SerenityVirtualChannel.Plugin;
using SerenityVirtualChannel.Plugin.WtsApi32;

namespace RdpHost
{
    public static class Program
    {
        /// <summary>args[0]: seconds to wait for each reply (default 150).</summary>
        [STAThread]
        public static int Main(string[] args)
        {
            TimeSpan limit = TimeSpan.FromSeconds(args.Length > 0 ? int.Parse(args[0]) : 150);
            Host host = new Host();
            host.Written += json => Console.WriteLine(json);

            ChannelEntryPoints entry = host.EntryPoints;
            if (!VirtualChannel.VirtualChannelEntry(ref entry))
            {
                return 1;
            }

            List<int> unanswered = new List<int>();
            System.Windows.Forms.Timer start = new System.Windows.Forms.Timer() { Interval = 1 };
            start.Tick += (sender, e) =>
            {
                start.Stop();
                SynchronizationContext ui = SynchronizationContext.Current;
                host.Connected(Environment.UserName);
                new Thread(() =>
                {
                    string line;
                    while ((line = Console.In.ReadLine()) != null)
                    {
                        if (line.Trim().Length == 0)
                        {
                            continue;
                        }
                        // The remote app sends its next request once this one is answered.
                        int contextId = (int)JObject.Parse(line)["ContextId"];
                        host.Send(line);
                        if (host.WaitForReply(contextId, limit) == null)
                        {
                            unanswered.Add(contextId);
                        }
                    }
                    host.Disconnected();
                    host.Terminated();
                    ui.Post(x => Application.ExitThread(), null);
                }) { IsBackground = true }.Start();
            };
            start.Start();
            Application.Run();

            unanswered.ForEach(x => Console.Error.WriteLine($"no reply for ContextId {x}"));
            return host.ChannelOpen || unanswered.Count > 0 ? 1 : 0;
        }
    }
}
