using System;
using System.Linq;
using System.Text;
using System.Threading;
using DorlaDex.Loggers.SeriLog;
using SerenityVirtualChannel.Plugin.WtsApi32;
using Xunit;
using static SerenityVirtualChannel.Plugin.Tests.Session;

namespace SerenityVirtualChannel.Plugin.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ChunksWithoutAFirstAreIgnoredAndANewFirstDropsAnUnfinishedMessage()
        {
            Session session = new Session();
            // Each call builds a fresh byte array for one context id, so Take(10) and Skip(10)
            // split the same message into its first ten bytes and the rest.
            byte[] Ping(int contextId) => Encoding.UTF8.GetBytes($"{{\"Type\":\"PingRequest\",\"ContextId\":{contextId}}}");
            int orphan = NextContextId(), dropped = NextContextId(), whole = NextContextId();

            // The orphan's chunks start with Middle, so the message never had a First chunk and
            // must not produce a reply.
            session.Host.SendChunk(Ping(orphan).Take(10).ToArray(), 30, ChannelFlags.Middle);
            session.Host.SendChunk(Ping(orphan).Skip(10).ToArray(), 30, ChannelFlags.Last);
            // The dropped message gets only its First chunk; the next First chunk for the whole
            // message must discard it.
            session.Host.SendChunk(Ping(dropped).Take(10).ToArray(), 30, ChannelFlags.First);
            session.Host.SendChunk(Ping(whole).Take(10).ToArray(), 30, ChannelFlags.First);
            session.Host.SendChunk(Ping(whole).Skip(10).ToArray(), 30, ChannelFlags.Last);

            Assert.NotNull(session.Host.WaitForReply(whole, TimeSpan.FromSeconds(10)));
            // A one-second window in which neither discarded message may produce any reply.
            Assert.Null(session.Host.WaitFor(x => (int)x["ContextId"] == orphan || (int)x["ContextId"] == dropped, TimeSpan.FromSeconds(1)));
        }

        [Fact]
        public void DiscoveryIsRetriedUpToTheMaximumThenTheDeviceIsDisconnected()
        {
            // The retry limit of 2 and the 20 ms interval keep the test short.
            VirtualChannelDevice device = new VirtualChannelDevice(new Logger()) { SelectedDeviceAddress = 9, maxDiscoveryEndpointTries = 2 };
            device.getDiscoveryEndpointTimer.Interval = 20;
            int retries = 0;
            ManualResetEventSlim disconnected = new ManualResetEventSlim();
            // Each retry restarts the timer, so with a limit of 2 the handler should run exactly
            // twice before DeviceDisconnect fires.
            device.RetryDiscovery += address => { retries++; device.getDiscoveryEndpointTimer.Start(); };
            device.DeviceDisconnect += address => disconnected.Set();

            device.getDiscoveryEndpointTimer.Start();
            Assert.True(disconnected.Wait(5000));
            Assert.Equal(2, retries);
        }

        [Fact]
        public void DiscoverySwitchesToTheVersionedFormAfterThreeUnansweredTries()
        {
            Session session = new Session();
            // With messaging disabled, discovery frames go unanswered, which is what drives the
            // switch.
            session.Ask("EnableMessagingRequest", new { enable = false });
            session.Ask("ConnectRequest", new { deviceAddress = UnpairedCard, sendDiscoveryMessage = true });
            // History entries are the sent frames in hex: the 7-byte control frame, then the message type.
            Func<string[]> sentTypes = () => session.Ask("GetCommandHistoryRequest", new { deviceAddress = UnpairedCard })["CommandHistory"].Select(x => ((string)x).Substring(14, 4)).ToArray();

            // The plug-in has up to 20 seconds to send the versioned form, EA03.
            Eventually(() => sentTypes().Contains("EA03"), 20);
            // The first five sent frames are expected to be four E803 frames followed by one EA03.
            Assert.Equal(new[] { "E803", "E803", "E803", "E803", "EA03" }, sentTypes().Take(5));

            session.Ask("EnableMessagingRequest", new { enable = true });
            // Once messaging is enabled again, an A00F frame must appear in the history.
            Eventually(() => sentTypes().Contains("A00F"));
            session.Ask("DisconnectRequest", new { deviceAddress = UnpairedCard });
        }

        [Fact]
        public void NoTransportSwitchWhileALoginIsInProgress()
        {
            Session session = new Session();
            session.Ask("ConnectRequest", new { deviceAddress = PairedCard });
            session.Ask("EnableMessagingRequest", new { enable = false });
            session.Ask("SendCommandRequest", new { deviceAddress = PairedCard, buffer = new byte[] { 0xA2, 0x0F, 0, 0 } });
            // Counts the sent frames recorded for the paired card.
            Func<int> bluetoothLEHistory = () => session.Ask("GetCommandHistoryRequest", new { deviceAddress = PairedCard })["CommandHistory"].Count();

            var companion = StartCompanion();
            try
            {
                Thread.Sleep(5000);
                Assert.Equal(1, bluetoothLEHistory());
                session.Ask("DisconnectRequest", new { deviceAddress = PairedCard });
                // Disconnecting the card must empty its history.
                Eventually(() => bluetoothLEHistory() == 0);
            }
            finally
            {
                Stop(companion);
            }
        }

        [Fact]
        public void RequestsForCardsThatAreNotThereFail()
        {
            Session session = new Session();
            // Address 0 is not a card, so the connect must fail.
            Assert.False((bool)session.Ask("ConnectRequest", new { deviceAddress = 0, sendDiscoveryMessage = true })["Success"]);
            Assert.False((bool)session.Ask("IsScanningRequest")["isScanning"]);
            // No ConnectRequest was sent for UnpairedCard in this test, so sending to it must
            // fail.
            Assert.False((bool)session.Ask("SendCommandRequest", new { deviceAddress = UnpairedCard, buffer = new byte[] { 0xA0, 0x0F, 0, 0 } })["Success"]);
        }
    }
}
