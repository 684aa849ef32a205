using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;
using static SerenityVirtualChannel.Plugin.Tests.Session;

namespace SerenityVirtualChannel.Plugin.Tests
{
    public class JobTests
    {
        [Fact]
        public void ConnectedOpensTheChannelWithAHiddenFormAndDisconnectedClosesIt()
        {
            // The name given here reaches the plug-in as the Connected event's data and comes back
            // as the hidden form's caption; the form is taken as the last one in
            // Application.OpenForms, so the test assumes no other form opened after it.
            Session session = new Session("alice");
            Assert.True(session.Host.ChannelOpen);
            Form form = Application.OpenForms.Cast<Form>().Last();
            Assert.Equal("alice", form.Text);
            Assert.False(form.Visible);

            // Closing the form by hand must neither remove it nor close the channel; only the
            // session's Disconnected event does both, as the lines below check.
            form.Close();
            Assert.Contains(form, Application.OpenForms.Cast<Form>());
            Assert.True(session.Host.ChannelOpen);

            session.Host.Disconnected();
            Assert.False(session.Host.ChannelOpen);
            Assert.DoesNotContain(form, Application.OpenForms.Cast<Form>());
            session.Host.Terminated();
        }

        [Fact]
        public void ARequestInSeveralChunksIsAnsweredOnce()
        {
            Session session = new Session();
            int replies = 0;
            session.Host.Written += json => replies++;
            int contextId = NextContextId();
            // The 4000-character padding makes the JSON longer than 4000 bytes, so Host.Send cuts
            // it at offsets 0, 1600 and 3200 into three chunks, the first flagged First and the
            // last Last; the plug-in has to join them into one request, and the padding field has
            // no property on PingRequest.
            session.Host.Send(new JObject { ["Type"] = "PingRequest", ["ContextId"] = contextId, ["padding"] = new string('x', 4000) }.ToString());

            Assert.NotNull(session.Host.WaitForReply(contextId, TimeSpan.FromSeconds(10)));
            // The pause gives any extra reply, one per chunk for instance, time to be written
            // before replies is counted.
            Thread.Sleep(1000);
            Assert.Equal(1, replies);
        }

        [Fact]
        public void PingIsAnswered()
        {
            Session session = new Session();
            // The answer's Type is PingResponse, the one message pair in MessageType whose answer
            // does not end in Reply.
            session.Host.Send("{\"Type\":\"PingRequest\",\"ContextId\":7}");
            JObject reply = session.Host.WaitForReply(7, TimeSpan.FromSeconds(10));
            Assert.Equal("PingResponse", (string)reply["Type"]);
            Assert.True((bool)reply["Success"]);
        }

        [Fact]
        public void AdapterStateAddressAndLowEnergySupport()
        {
            Session session = new Session();
            Assert.True((bool)session.Ask("GetBluetoothStateRequest")["bluetoothState"]);
            Assert.Equal("00:1A:7D:DA:71:13", (string)session.Ask("GetBluetoothAdapterAddressRequest")["AdapterAddress"]);
            Assert.True((bool)session.Ask("IsBluetoothLowEnergySupportedRequest")["IsSupported"]);

            // The state set here is kept by the plug-in for later requests of the same session, as
            // the read-back on the next line shows.
            session.Ask("ChangeBluetoothStateRequest", new { bluetoothState = false });
            Assert.False((bool)session.Ask("GetBluetoothStateRequest")["bluetoothState"]);
        }

        [Fact]
        public void ScanAndDeviceLists()
        {
            Session session = new Session();
            session.Ask("StartScanRequest", new { ShowPairedDevices = false, Clear = true });
            Assert.True((bool)session.Ask("IsScanningRequest")["isScanning"]);
            // Although showPairedDevices is true, the available list holds only the unpaired card,
            // while GetPairedDevices gives only the paired one and the service UUID list counts
            // two devices.
            Assert.Equal(new[] { UnpairedCard }, session.Ask("AvailableDevicesRequest", new { showPairedDevices = true })["AvailableDevices"].Select(x => (ulong)x["Address"]));
            Assert.Equal(new[] { PairedCard }, session.Ask("GetPairedDevicesRequest")["PairedDevices"].Select(x => (ulong)x["Address"]));
            Assert.Equal(2, session.Ask("GetDevicesForServiceUUIDRequest")["availableDevices"].Count());
            Assert.Equal("VeroCard 3344", (string)session.Ask("GetDeviceFromAddressRequest", new { deviceAddress = PairedCard })["device"]["Name"]);

            session.Ask("StopScanRequest");
            Assert.False((bool)session.Ask("IsScanningRequest")["isScanning"]);
        }

        [Fact]
        public void ConnectIsConnectedDeviceInfoAndDisconnect()
        {
            Session session = new Session();
            // Send returns without waiting, so the connect is still pending when
            // IsDeviceConnecting is asked; the plug-in must answer other requests while a connect
            // is outstanding.
            int connect = session.Send("ConnectRequest", new { deviceAddress = PairedCard, maxWaitTimeSeconds = 5, failOnSkipScan = true });
            Assert.True((bool)session.Ask("IsDeviceConnectingRequest", new { deviceAddress = PairedCard })["isDeviceConnecting"]);
            Assert.True((bool)session.Host.WaitForReply(connect, TimeSpan.FromSeconds(10))["Connected"]);

            Assert.True((bool)session.Ask("IsConnectedRequest", new { deviceAddress = PairedCard })["isConnected"]);
            Assert.True((bool)session.Ask("IsDeviceConnectedRequest", new { deviceAddress = PairedCard })["isDeviceConnected"]);
            Assert.Equal("VeroCard 3344", (string)session.Ask("GetConnectedDeviceInfoRequest", new { deviceAddress = PairedCard })["device"]["Name"]);

            session.Ask("DisconnectRequest", new { deviceAddress = PairedCard });
            // After DisconnectRequest the link reads as down at once, with no waiting.
            Assert.False((bool)session.Ask("IsDeviceConnectedRequest", new { deviceAddress = PairedCard })["isDeviceConnected"]);
        }

        [Fact]
        public void ActivationAfterConnectWithDiscovery()
        {
            Session session = new Session();
            Assert.True((bool)session.Ask("ConnectRequest", new { deviceAddress = UnpairedCard, sendDiscoveryMessage = true })["Connected"]);
            // A PIN change waits for an activated card; the activation's ack ends that wait unanswered.
            int changePin = session.Send("ChangePinRequest", new { deviceAddress = UnpairedCard });
            Assert.True((bool)session.Ask("VGSDeviceActivationRequest", new { deviceAddress = UnpairedCard })["Success"]);
            // The pending PIN change is still answered within ten seconds, but with Success false;
            // had no answer come, WaitForReply would give null and indexing it would throw.
            Assert.False((bool)session.Host.WaitForReply(changePin, TimeSpan.FromSeconds(10))["Success"]);
            session.Ask("DisconnectRequest", new { deviceAddress = UnpairedCard });
        }

        [Fact]
        public void ChangePinOnAnActivatedCard()
        {
            // The devices file replaces the device list with one device at address 77 and frame
            // sizes of 20 in both directions.
            string devices = Path.GetTempFileName();
            File.WriteAllText(devices, "{\"RXMaxFrameSize\":20,\"TXMaxFrameSize\":20,\"Devices\":[{\"Name\":\"Activated\",\"Address\":77,\"TransactionState\":0}]}");
            Environment.SetEnvironmentVariable("SERENITY_BLE_DEVICES", devices);
            Session session = new Session();
            // The variable is cleared right after the Session is built, so the plug-in has to read
            // the file while the session starts, and the tests that follow get the usual devices
            // again.
            Environment.SetEnvironmentVariable("SERENITY_BLE_DEVICES", null);

            Assert.True((bool)session.Ask("ConnectRequest", new { deviceAddress = 77, sendDiscoveryMessage = true })["Connected"]);
            // An activated card is not activated again; the PIN change's answer ends that wait unanswered.
            int activation = session.Send("VGSDeviceActivationRequest", new { deviceAddress = 77 });
            Assert.True((bool)session.Ask("ChangePinRequest", new { deviceAddress = 77 })["Success"]);
            // Here the roles swap: the activation is the request left waiting, and its answer
            // carries Success false.
            Assert.False((bool)session.Host.WaitForReply(activation, TimeSpan.FromSeconds(10))["Success"]);
            session.Ask("DisconnectRequest", new { deviceAddress = 77 });
        }

        [Fact]
        public void PacketFramingCommandsHistoryFrameSizesAndMessagingOff()
        {
            Session session = new Session();
            // Receive and send sizes differ here, 20 and 16 bytes, and the 16 matches the length
            // of the first frame checked below.
            Assert.Equal(20, (int)session.Ask("GetRXMaxFrameSizeRequest")["OverrideRXMTULength"]);
            Assert.Equal(16, (int)session.Ask("GetTXMaxFrameSizeRequest")["OverrideTXMTULength"]);

            byte[] transactionState = { 0xA0, 0x0F, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
            JToken packet = session.Ask("GetPacketRequest", new { endpointType = 4, buffer = transactionState, validCRC = true })["packet"];
            // PacketLength is the length of the bare buffer, 14 bytes, not of the framed result.
            Assert.Equal(transactionState.Length, (int)packet["ControlFrameHeader"]["PacketLength"]);
            byte[][] frames = packet["ListFrames"].Select(x => (byte[])x["FrameData"]).ToArray();
            // The frames total 16 + 5 = 21 bytes; taking away the seven bytes checked at the front
            // of the first frame leaves 21 − 7 = 14, the buffer's length.
            Assert.Equal(new[] { 16, 5 }, frames.Select(x => x.Length));
            // The first frame starts with the endpointType sent, 4, then 14 and 0, the same 14 as
            // PacketLength.
            Assert.Equal(new byte[] { 4, 14, 0 }, frames[0].Take(3));
            // BitConverter.GetBytes gives the four bytes of this constant in the machine's byte
            // order, which is little-endian on x86 and x64 Windows.
            Assert.Equal(BitConverter.GetBytes(0x7E7604C5u), frames[0].Skip(3).Take(4));

            session.Ask("ConnectRequest", new { deviceAddress = PairedCard });
            // The packet token from GetPacketReply is passed back unchanged, so this
            // SendCommandRequest carries a framed packet rather than a bare buffer.
            Assert.True((bool)session.Ask("SendCommandRequest", new { deviceAddress = PairedCard, packet })["Success"]);
            Assert.NotNull(session.Host.WaitFor(x => (int)x["ContextId"] == -1, TimeSpan.FromSeconds(5)));
            Assert.True((bool)session.Ask("SendStatusRequest", new { deviceAddress = PairedCard, buffer = new byte[] { 0xAB } })["Success"]);
            // The history holds the command as the uppercase hex of all its frames joined, then
            // the status byte as "AB", in the order they were sent.
            Assert.Equal(new[] { string.Concat(frames.SelectMany(x => x).Select(x => x.ToString("X2"))), "AB" }, session.Ask("GetCommandHistoryRequest", new { deviceAddress = PairedCard })["CommandHistory"].Select(x => (string)x));

            session.Ask("EnableMessagingRequest", new { enable = false });
            int pushes = 0;
            // The counter is hooked up only after messaging is off, so the push from the earlier
            // command, already waited for above, is not counted.
            session.Host.Written += json => pushes += json.Contains("\"ContextId\":-1") ? 1 : 0;
            session.Ask("SendCommandRequest", new { deviceAddress = PairedCard, buffer = transactionState });
            // The pause gives a push time to arrive; none may come while messaging is off.
            Thread.Sleep(1000);
            Assert.Equal(0, pushes);
        }

        [Fact]
        public void CardPacketsArePushedAndKeptForCheckPackets()
        {
            Session session = new Session();
            session.Ask("ConnectRequest", new { deviceAddress = PairedCard });
            session.Ask("SendCommandRequest", new { deviceAddress = PairedCard, buffer = new byte[] { 0xA0, 0x0F, 0, 0 } });
            // Single makes the test fail unless the push carries exactly one packet.
            JToken pushed = session.Host.WaitFor(x => (int)x["ContextId"] == -1, TimeSpan.FromSeconds(5))["packets"].Single();

            JToken kept = session.Ask("CheckPacketsRequest", new { deviceAddress = PairedCard, lastRequested = 0 })["packets"].Single();
            Assert.True(JToken.DeepEquals(pushed, kept));
            // Passing the kept packet's own added ticks as lastRequested returns nothing, while
            // lastRequested 0 returned it, so only packets added strictly after lastRequested come
            // back.
            Assert.Empty(session.Ask("CheckPacketsRequest", new { deviceAddress = PairedCard, lastRequested = (long)kept["added"] })["packets"]);
        }

        [Fact]
        public void TransportSwitchesToTheCompanionAndBack()
        {
            Session session = new Session();
            session.Ask("ConnectRequest", new { deviceAddress = PairedCard });
            Func<bool> linkedOverBluetoothLE = () => (bool)session.Ask("IsDeviceConnectedRequest", new { deviceAddress = PairedCard })["isDeviceConnected"];
            Assert.True(linkedOverBluetoothLE());

            // The companion is stopped in finally, so it ends even when an assertion inside the
            // try fails.
            var companion = StartCompanion();
            try
            {
                // While the companion runs, the device stops reporting a Bluetooth LE link, and
                // the log shows the plug-in checking for the companion; the switch is checked
                // through Eventually rather than at once.
                Eventually(() => !linkedOverBluetoothLE());
                Assert.Contains("CheckServiceStatus useSerenityCompanion True", ReadLog());
            }
            finally
            {
                Stop(companion);
            }
            // Once the companion is stopped, the link over Bluetooth LE has to come back, again
            // checked through Eventually.
            Eventually(linkedOverBluetoothLE);
        }

        [Fact]
        public void ServiceConfigReadsTheRegistry()
        {
            const string subKey = "SOFTWARE\\DorlaDex Systems\\Serenity Virtual Channel";
            // Writing under HKEY_LOCAL_MACHINE needs a process with administrator rights; the key
            // is deleted in finally whatever the outcome.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(subKey))
            {
                key.SetValue("TerminalServiceInfo", "http://ping.test/");
                key.SetValue("TerminalServiceEndpoint", "http://terminal.test/");
                key.SetValue("ActivateServiceEndpoint", "http://activate.test/");
            }
            try
            {
                // The value names differ from the property names: TerminalServiceInfo feeds
                // PingEndpoint and ActivateServiceEndpoint feeds TerminalActivateServiceEndpoint.
                ServiceConfig config = new ServiceConfig();
                Assert.Equal("http://ping.test/", config.PingEndpoint);
                Assert.Equal("http://terminal.test/", config.TerminalServiceEndpoint);
                Assert.Equal("http://activate.test/", config.TerminalActivateServiceEndpoint);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(subKey);
            }
        }

        [Fact]
        public void RequestsAreLogged()
        {
            Session session = new Session();
            // The reply carries the ContextId the Session chose, which is then looked for in the
            // line the plug-in logs when the request arrives.
            int contextId = (int)session.Ask("PingRequest")["ContextId"];
            Assert.Contains($"MessageReceived type PingRequest contextId {contextId}", ReadLog());
        }
    }
}
