// Stand-in for the Remote Desktop client (mstsc.exe), which loads the plug-in: the client's part of a
// static virtual channel and no more. Its entry points register channels, open and close them, and
// take what the plug-in writes; its events tell the plug-in of the session and hand it data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SerenityVirtualChannel.Plugin.WtsApi32;

namespace RdpHost
{
    public class Host
    {
        public const int ChunkLength = 1600;
        public const int OpenHandle = 1;

        private readonly IntPtr initHandle = new IntPtr(1);
        private readonly List<string> channelNames = new List<string>();
        private readonly List<JObject> written = new List<JObject>();
        private ChannelInitEventDelegate initEvent;
        private ChannelOpenEventDelegate openEvent;

        public ChannelEntryPoints EntryPoints;
        public bool ChannelOpen { get; private set; }

        /// <summary>Raised with each message the plug-in writes: its JSON, length prefix removed.</summary>
        public event Action<string> Written;

        public Host()
        {
            EntryPoints = new ChannelEntryPoints()
            {
                ProtocolVersion = 1,
                VirtualChannelInit = Init,
                VirtualChannelOpen = Open,
                VirtualChannelClose = Close,
                VirtualChannelWrite = Write,
            };
            EntryPoints.Size = (uint)Marshal.SizeOf(EntryPoints);
        }

        public void Connected(string userName)
        {
            byte[] data = Encoding.Unicode.GetBytes(userName + "\0");
            initEvent(initHandle, ChannelEvents.Connected, data, data.Length);
        }

        public void Disconnected() => initEvent(initHandle, ChannelEvents.Disconnected, null, 0);

        public void Terminated() => initEvent(initHandle, ChannelEvents.Terminated, null, 0);

        /// <summary>Hands a message to the plug-in in chunks of at most ChunkLength bytes.</summary>
        public void Send(string json)
        {
            byte[] data = Encoding.UTF8.GetBytes(json);
            for (int offset = 0; offset < data.Length; offset += ChunkLength)
            {
                ChannelFlags flags = (offset == 0 ? ChannelFlags.First : ChannelFlags.Middle) | (offset + ChunkLength >= data.Length ? ChannelFlags.Last : ChannelFlags.Middle);
                SendChunk(data.Skip(offset).Take(ChunkLength).ToArray(), (uint)data.Length, flags);
            }
        }

        public void SendChunk(byte[] chunk, uint totalLength, ChannelFlags flags)
        {
            IntPtr pData = Marshal.AllocHGlobal(chunk.Length);
            try
            {
                Marshal.Copy(chunk, 0, pData, chunk.Length);
                // Data comes on a channel thread, never on the thread that raised Connected.
                Task.Run(() => openEvent(OpenHandle, ChannelEvents.DataReceived, pData, chunk.Length, totalLength, flags)).Wait();
            }
            finally
            {
                Marshal.FreeHGlobal(pData);
            }
        }

        /// <summary>The first message written that matches, waiting up to the limit; null when none came.</summary>
        public JObject WaitFor(Func<JObject, bool> match, TimeSpan limit)
        {
            DateTime end = DateTime.UtcNow + limit;
            lock (written)
            {
                JObject found;
                while ((found = written.FirstOrDefault(match)) == null && DateTime.UtcNow < end)
                {
                    Monitor.Wait(written, end - DateTime.UtcNow);
                }
                return found;
            }
        }

        public JObject WaitForReply(int contextId, TimeSpan limit) => WaitFor(x => (int)x["ContextId"] == contextId, limit);

        private ChannelReturnCodes Init(ref IntPtr handle, ChannelDef[] channels, int channelCount, int versionRequested, ChannelInitEventDelegate channelInitEventProc)
        {
            if (initEvent != null)
            {
                return ChannelReturnCodes.AlreadyInitialized;
            }
            channelNames.AddRange(channels.Take(channelCount).Select(x => x.name));
            initEvent = channelInitEventProc;
            handle = initHandle;
            return ChannelReturnCodes.Ok;
        }

        private ChannelReturnCodes Open(IntPtr handle, ref int openHandle, string channelName, ChannelOpenEventDelegate channelOpenEventProc)
        {
            if (handle != initHandle)
            {
                return ChannelReturnCodes.BadInitHandle;
            }
            if (!channelNames.Contains(channelName))
            {
                return ChannelReturnCodes.UnknownChannelName;
            }
            if (ChannelOpen)
            {
                return ChannelReturnCodes.AlreadyOpen;
            }
            openEvent = channelOpenEventProc;
            openHandle = OpenHandle;
            ChannelOpen = true;
            return ChannelReturnCodes.Ok;
        }

        private ChannelReturnCodes Close(int openHandle)
        {
            if (openHandle != OpenHandle)
            {
                return ChannelReturnCodes.BadChannelHandle;
            }
            if (!ChannelOpen)
            {
                return ChannelReturnCodes.NotOpen;
            }
            ChannelOpen = false;
            return ChannelReturnCodes.Ok;
        }

        /// <summary>Takes a message (4-byte little-endian length, then JSON) and answers WriteComplete.</summary>
        private ChannelReturnCodes Write(int openHandle, byte[] data, uint dataLength, byte[] userData)
        {
            if (openHandle != OpenHandle)
            {
                return ChannelReturnCodes.BadChannelHandle;
            }
            if (!ChannelOpen)
            {
                return ChannelReturnCodes.NotOpen;
            }
            if (data == null)
            {
                return ChannelReturnCodes.NullData;
            }
            if (dataLength == 0)
            {
                return ChannelReturnCodes.ZeroLength;
            }
            string json = Encoding.UTF8.GetString(data, 4, BitConverter.ToInt32(data, 0));
            lock (written)
            {
                written.Add(JObject.Parse(json));
                Written?.Invoke(json);
                Monitor.PulseAll(written);
            }
            // The plug-in passes no user data, so there is nothing to hand back.
            openEvent(openHandle, ChannelEvents.WriteComplete, IntPtr.Zero, 0, 0, ChannelFlags.Only);
            return ChannelReturnCodes.Ok;
        }
    }
}
