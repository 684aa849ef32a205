/*
 * Bridges an RDP virtual channel named "VgSerVC" to a device transport. JSON requests arriving on
 * the channel are reassembled, parsed and dispatched to handlers that call the active
 * ITransferService and write back a reply carrying the request's ContextId. A polling timer picks
 * the transport: the companion-service implementation when that Windows service is running and
 * answers a ping, otherwise BluetoothLE. Packets the transport reports are buffered for
 * CheckPackets polls, pushed to the channel at once, and drive a per-device exchange of discovery,
 * transaction-state, credential, activation and PIN messages. VirtualChannelInit must run first;
 * its Connected event then opens the channel and creates the hidden main form.
 */
using SerenityCompanion.Models.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Models;
using DorlaDex.Common.Utilities;
using SerenityVirtualChannel.Plugin.WtsApi32;
using static DorlaDex.Common.TransferService.BluetoothLE.Utility.Utils;
using DorlaDex.Loggers.SeriLog;
using Microsoft.Extensions.DependencyInjection;
using TransferService.Core.Interfaces;
using TransferService.Core.Models;

namespace SerenityVirtualChannel.Plugin
{
    /// <summary>
    /// Holds the state for one virtual channel: the native handles, the chosen transport, one
    /// record per device, and the flags that the request handlers and the transport callbacks
    /// share.
    /// </summary>
    public class Client
    {
        /// <summary>
        /// Native entry points supplied by the host. They are used to init, open and write the
        /// channel, and are kept reachable until the Terminated event.
        /// </summary>
        private readonly ChannelEntryPoints entryPoints;
        /// <summary>
        /// Kept in a field so that the delegate handed to native code stays reachable for as long
        /// as this Client does. A collected delegate would leave the native side calling into a
        /// freed thunk.
        /// </summary>
        private readonly ChannelInitEventDelegate channelInitEventDelegate;
        private readonly ChannelOpenEventDelegate channelOpenEventDelegate;

        /// <summary>
        /// Init handle, filled in through the ref argument of VirtualChannelInit.
        /// </summary>
        private IntPtr Channel;
        /// <summary>
        /// Open handle, filled in by VirtualChannelOpen during the Connected event. WriteMessage
        /// writes to it and the main form receives it.
        /// </summary>
        private int OpenChannel;
        /// <summary>
        /// Per-device records keyed by SelectedDeviceAddress. They are added after successful
        /// connects and removed by DisconnectDevice. Lookups use FirstOrDefault, so if duplicates
        /// exist the first record wins.
        /// </summary>
        private List<VirtualChannelDevice> VirtualChannelDevices { get; set; } = new List<VirtualChannelDevice>();
        /// <summary>
        /// Reassembly buffer for a chunked channel message, live from its First chunk to its Last.
        /// It is null between messages, so Middle or Last chunks without a preceding First are
        /// dropped.
        /// </summary>
        private MemoryStream memoryStream = null;

        private ServiceProvider serviceProvider;
        private ServiceCollection services;
        /// <summary>
        /// Every registered ITransferService, resolved once in the constructor. The resolver
        /// delegate searches this list by CommsType.
        /// </summary>
        private List<ITransferService> transferServices;
        /// <summary>
        /// Maps a CommsType to the registered transport that reports that type, or to null when
        /// none matches.
        /// </summary>
        public delegate ITransferService ServiceResolver(DorlaDex.Common.TransferService.Core.Enum.CommsType commsType);

        private ServiceResolver serviceResolver;
        /// <summary>
        /// Chooses the WebService or the NoSignal discovery endpoint type for every
        /// GetDiscoveryEndpoint request built in this class.
        /// </summary>
        private bool WebServiceAvailable = true;


        /// <summary>
        /// The transport currently in use. It is null until the first CheckServiceStatus pass
        /// succeeds and is swapped when the choice changes. Every device handler dereferences it.
        /// </summary>
        private ITransferService transferService;

        /// <summary>
        /// When true, ends the ScanForDevice loop early and skips its StopScanning call.
        /// ConnectAndSendDiscovery resets it to false after a successful connect.
        /// </summary>
        private bool CancelReconnect { get; set; } = false;
        /// <summary>
        /// Shared by ChangePin and VGSDeviceActivation. Each sets it to true on start, and
        /// PacketNotification clears it when an activation ack or a PIN response arrives. Because
        /// there is one flag, either reply ends both wait loops.
        /// </summary>
        private bool AwaitingVerocardResponse { get; set; } = false;
        /// <summary>
        /// Last activation ack stored by PacketNotification. VGSDeviceActivation clears it before
        /// waiting and reads its Status afterwards.
        /// </summary>
        private DeviceActivationAck ActivationResponse { get; set; } = null;
        /// <summary>
        /// Last PIN-change response stored by PacketNotification. ChangePin clears it before
        /// waiting and reads its Status afterwards.
        /// </summary>
        private ChangePINResponse ChangePinResponse { get; set; } = null;

        private List<string> listPreviousNetworkInterfaceStatus = new List<string>();

        private DorlaDex.Common.Utilities.ILogger Logger;
        private IServiceConfig serviceConfig;

        /// <summary>
        /// The transport choice made on the last completed check. While it is true,
        /// PacketNotification skips the device state machine, and ConnectToDevice calls the
        /// transport's connect even when the device already reports as connected.
        /// </summary>
        private bool useSerenityCompanion { get; set; } = false;
        /// <summary>
        /// Single-shot timer that drives CheckServiceStatus. It is restarted at the end of each
        /// check rather than firing on its own.
        /// </summary>
        private System.Timers.Timer CheckServiceStatusTimer;

        private object webServiceAvailableLock = new object();

        /// <summary>
        /// Packets reported by the transport, each stamped with UTC ticks. PacketNotification
        /// appends to it and CheckPackets reads and trims it, both under ReceivedPacketsLock.
        /// </summary>
        private List<TransferService.VirtualChannel.Models.Models.DevicePacket> ReceivedPackets = new List<TransferService.VirtualChannel.Models.Models.DevicePacket>();
        private object ReceivedPacketsLock = new object();

        /// <summary>
        /// Set by SendCommand for message types 4004 and 4002, and cleared by a credentials ack or
        /// by DisconnectDevice. While it is set, CheckServiceStatus leaves the transport untouched.
        /// </summary>
        private bool loginInProgress = false;

        /// <summary>
        /// Static, so it is shared by all Client instances. It is created when the channel opens
        /// and closed on Disconnected.
        /// </summary>
        private static frmMain main;

        /// <summary>
        /// Builds the DI container, resolves the transports, logger, config and resolver, then
        /// blocks briefly for the first transport selection. Members used by the resolver and the
        /// timer must be set before CheckServiceStatus runs at the end.
        /// </summary>
        public Client(ChannelEntryPoints entry)
        {
            entryPoints = entry;
            // Method groups are converted to delegates once here and kept in fields, so the same
            // instances are passed to native code and stay alive.
            channelInitEventDelegate = VirtualChannelInitEventProc;
            channelOpenEventDelegate = VirtualChannelOpenEvent;

            services = new ServiceCollection();

            services.AddSingleton<ILogger, Logger>();
            services.AddSingleton<IServiceConfig, ServiceConfig>();

            // Register all transferServices
            services.AddSingleton<ITransferService, DorlaDex.Common.TransferService.BluetoothLE.TransferServiceImpl>();
            // Both implementations are registered under the same interface, so GetServices returns
            // both; a plain GetService<ITransferService> would return only the last registration.
            // The resolver lambda reads transferServices when it is called, which is after the
            // field is assigned later in this constructor.
            services.AddSingleton<ITransferService, DorlaDex.Common.TransferService.SerenityCompanion.TransferServiceImpl>();

            // Register the resolver as a delegate
            services.AddSingleton(new ServiceResolver(commsType =>
                transferServices.FirstOrDefault(x => x.GetCommsType() == commsType)
            ));

            // Build the service provider
            serviceProvider = services.BuildServiceProvider();

            // Resolve instances from the service provider
            transferServices = serviceProvider.GetServices<ITransferService>().ToList();

            // Log file under the user's LocalApplicationData folder. Configure runs before any
            // other logging call in the class.
            string LogFilePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\DorlaDex Systems\\Serenity Virtual Channel Plugin\\Logs\\log.txt";
            Logger = serviceProvider.GetService<ILogger>();
            Logger.Configure(LogFilePath);

            serviceConfig = serviceProvider.GetService<IServiceConfig>();
            serviceResolver = serviceProvider.GetService<ServiceResolver>();

            // A 1000 ms interval with AutoReset off fires Elapsed once per Start.
            // CheckServiceStatus stops the timer and starts it again at its end, so the next check
            // begins about a second after the previous one finishes and timer-driven checks run
            // one after another.
            CheckServiceStatusTimer = new System.Timers.Timer(1000);
            CheckServiceStatusTimer.AutoReset = false;
            CheckServiceStatusTimer.Elapsed += CheckServiceStatusTimer_Elapsed;
            // Blocks for up to 5 s so that a transport is normally chosen before construction
            // ends. If the first check takes longer, the constructor returns with transferService
            // possibly still null; the check completes in the background and only then starts the
            // timer.
            CheckServiceStatus().Wait(5000);
        }

        /// <summary>
        /// Registers one channel definition with the host and reports failure with a message box.
        /// Success means only that registration worked; the channel is opened later, when the host
        /// raises Connected in VirtualChannelInitEventProc.
        /// </summary>
        public bool VirtualChannelInit()
        {
            ChannelDef[] channel = new ChannelDef[1];
            channel[0] = new ChannelDef();
            // The same name is passed to VirtualChannelOpen on Connected, so the two must stay
            // identical.
            channel[0].name = "VgSerVC";

            var ret = entryPoints.VirtualChannelInit(ref Channel, channel, 1, 1, channelInitEventDelegate);
            if (ret != ChannelReturnCodes.Ok)
            {
                MessageBox.Show("SerenityVirtualChannel.Plugin: RDP Virtual channel Init Failed.\n" + ret.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Host callback for session-level events. Connected opens the channel and sets up the
        /// form, Disconnected closes the form, and Terminated is the last point at which the native
        /// callbacks are kept alive.
        /// </summary>
        private void VirtualChannelInitEventProc(IntPtr initHandle, ChannelEvents Event, byte[] data, int dataLength)
        {
            switch (Event)
            {
                case ChannelEvents.Connected:
                    this.Logger.Debug("ChannelEvents.Connected");
                    // Opens the channel by name, binding data and write events to
                    // VirtualChannelOpenEvent, and stores the open handle in OpenChannel.
                    var ret = entryPoints.VirtualChannelOpen(initHandle, ref OpenChannel, "VgSerVC", channelOpenEventDelegate);
                    if (ret != ChannelReturnCodes.Ok)
                    {
                        MessageBox.Show("SerenityVirtualChannel.Plugin: Open of RDP virtual channel failed.\n" + ret.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        // Show followed by Hide creates the form's window handle without leaving
                        // it visible. The Invoke call on Disconnected needs that handle to exist.
                        main = new frmMain(entryPoints, OpenChannel);
                        main.Show();
                        main.Hide();

                        // The event data is decoded as UTF-16 and cut at the first null character.
                        // For example, the bytes of "ab\0" yield "ab". The data must contain a
                        // null character, because IndexOf returns -1 otherwise and Substring(0,
                        // -1) throws.
                        string username = Encoding.Unicode.GetString(data);
                        username = username.Substring(0, username.IndexOf('\0'));
                        main.Text = $"{username}";
                    }
                    break;

                case ChannelEvents.V1Connected:
                    this.Logger.Debug("ChannelEvents.V1Connected");
                    // Only reported to the user; the channel is not opened for this event.
                    MessageBox.Show("SerenityVirtualChannel.Plugin: Connecting to a non Windows 2000 Terminal Server.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;

                case ChannelEvents.Disconnected:
                    this.Logger.Debug("ChannelEvents.Disconnected");
                    if (main != null)
                    {
                        main.RealClosing = true;
                        // Invoke runs Close on the form's UI thread and blocks until it completes.
                        // The inner null check reads the static field again on that thread.
                        main.Invoke((EventHandler)delegate { if (main != null) { main.Close(); }; });

                        // Keeps the form reachable up to this point, then forces a collection and
                        // waits for finalizers to run.
                        GC.KeepAlive(main);
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                    break;

                case ChannelEvents.Terminated:
                    this.Logger.Debug("ChannelEvents.Terminated");

                    // Terminated is the final callback, so the delegates and entry points are kept
                    // reachable until here before a forced collection and finalizer pass.
                    GC.KeepAlive(channelInitEventDelegate);
                    GC.KeepAlive(channelOpenEventDelegate);
                    GC.KeepAlive(entryPoints);
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    break;
            }
        }

        /// <summary>
        /// Data events carry one chunk of a message. The chunks are stitched together in
        /// memoryStream and each complete message goes to MessageReceived. Write events only
        /// release pData.
        /// </summary>
        public void VirtualChannelOpenEvent(int openHandle, ChannelEvents Event, IntPtr pData, int dataLength, uint totalLength, ChannelFlags dataFlags)
        {
            switch (Event)
            {
                case ChannelEvents.DataReceived:
                    this.Logger.Debug($"VirtualChannelOpenEvent DataReceived");

                    // Copies dataLength bytes, which is the size of this chunk. totalLength, the
                    // size of the whole message, is not used.
                    byte[] data = new byte[dataLength];
                    Marshal.Copy(pData, data, 0, dataLength);

                    // Masking with Only keeps just the first-chunk and last-chunk bits, as defined
                    // by the RDP virtual channel flags. Each chunk therefore lands in exactly one
                    // of the four cases below.
                    switch (dataFlags & ChannelFlags.Only)
                    {
                        // A single chunk holds the whole message, so it is handled at once without
                        // buffering.
                        case ChannelFlags.Only:
                            {
                                MessageReceived(data);
                            }
                            break;

                        case ChannelFlags.First:
                            // Starts a fresh buffer and discards any unfinished earlier one. For
                            // example, First(100 bytes), Middle(100) and Last(40) produce one
                            // 240-byte stream.
                            memoryStream = new MemoryStream();
                            memoryStream.Write(data, 0, data.Length);
                            break;

                        case ChannelFlags.Middle:
                            if (memoryStream != null)
                            {
                                memoryStream.Write(data, 0, data.Length);
                            }
                            break;

                        case ChannelFlags.Last:
                            if (memoryStream != null)
                            {
                                memoryStream.Write(data, 0, data.Length);
                                // Rewinds the stream so the reader starts at byte 0.
                                // MessageReceived disposes the stream, and the field is cleared so
                                // the next message must begin with a First chunk.
                                memoryStream.Position = 0;
                                MessageReceived(memoryStream);
                                memoryStream = null;
                            }
                            break;
                    }
                    break;

                // For write events, pData is the user data given with the write rather than
                // received bytes, so both write cases only release it with FreeHGlobal.
                case ChannelEvents.WriteCanceled:
                    this.Logger.Debug($"VirtualChannelOpenEvent WriteCanceled");
                    Marshal.FreeHGlobal(pData);
                    break;

                case ChannelEvents.WriteComplete:
                    this.Logger.Debug($"VirtualChannelOpenEvent WriteComplete");
                    Marshal.FreeHGlobal(pData);
                    break;
            }
        }

        /// <summary>
        /// Wraps a single-chunk message in a stream. The stream overload disposes it, and the outer
        /// using disposes it again harmlessly.
        /// </summary>
        public void MessageReceived(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                MessageReceived(stream);
            }
        }

        /// <summary>
        /// Decodes the whole stream as UTF-8 JSON text and takes ownership of the stream, disposing
        /// it. Both callers pass a stream positioned at 0, which is why reading stream.Length bytes
        /// returns all of it.
        /// </summary>
        public void MessageReceived(MemoryStream stream)
        {
            this.Logger.Debug($"MessageReceived { stream.Length } bytes");
            string jsonString;
            using (stream)
            {
                using (var streamReader = new BinaryReader(stream, System.Text.Encoding.UTF8))
                {
                    // Reads the whole stream as the JSON body. Unlike the four-byte length prefix
                    // that WriteMessage adds on output, nothing is stripped from incoming data.
                    var receiveData = streamReader.ReadBytes((int)stream.Length);
                    jsonString = System.Text.Encoding.UTF8.GetString(receiveData);
                }
                MessageReceived(jsonString);
            }
        }

        /// <summary>
        /// GetMessageFromType returns the concrete request type, and the switch hands it to the
        /// matching handler. Types not listed here are ignored and get no reply. Every handler is
        /// async void, so this returns before they finish; replies can therefore go out in a
        /// different order from the requests, and the peer matches them by ContextId.
        /// </summary>
        public async void MessageReceived(string jsonString)
        {
            var message = TransferService.VirtualChannel.Models.Models.VirtualChannelMessageBaseHelper.GetMessageFromType(jsonString);

            this.Logger.Debug($"MessageReceived type {message.Type} contextId {message.ContextId}");
            switch (message.Type)
            {
                case TransferService.VirtualChannel.Models.Enum.MessageType.AvailableDevicesRequest:
                    GetAvailableDevices(message as TransferService.VirtualChannel.Models.Models.AvailableDevicesRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.ChangeBluetoothStateRequest:
                    ChangeBluetoothState(message as TransferService.VirtualChannel.Models.Models.ChangeBluetoothStateRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.GetDeviceFromAddressRequest:
                    GetDeviceFromAddress(message as TransferService.VirtualChannel.Models.Models.GetDeviceFromAddressRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.GetCommandHistoryRequest:
                    GetCommandHistory(message as TransferService.VirtualChannel.Models.Models.GetCommandHistoryRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.ChangePinRequest:
                    ChangePin(message as TransferService.VirtualChannel.Models.Models.ChangePinRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.CheckPacketsRequest:
                    CheckPackets(message as TransferService.VirtualChannel.Models.Models.CheckPacketsRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.ConnectRequest:
                    ConnectToDevice(message as TransferService.VirtualChannel.Models.Models.ConnectRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.DisconnectRequest:
                    DisconnectDevice(message as TransferService.VirtualChannel.Models.Models.DisconnectRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.EnableMessagingRequest:
                    EnableMessaging(message as TransferService.VirtualChannel.Models.Models.EnableMessagingRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.GetBluetoothAdapterAddressRequest:
                    GetBluetoothAdapterAddress(message as TransferService.VirtualChannel.Models.Models.GetBluetoothAdapterAddressRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.GetBluetoothStateRequest:
                    GetBluetoothState(message as TransferService.VirtualChannel.Models.Models.GetBluetoothStateRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.GetConnectedDeviceInfoRequest:
                    GetConnectedDeviceInfo(message as TransferService.VirtualChannel.Models.Models.GetConnectedDeviceInfoRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.GetDevicesForServiceUUIDRequest:
                    GetDevicesForServiceUUID(message as TransferService.VirtualChannel.Models.Models.GetDevicesForServiceUUIDRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.GetPacketRequest:
                    GetPacket(message as TransferService.VirtualChannel.Models.Models.GetPacketRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.GetPairedDevicesRequest:
                    GetPairedDevices(message as TransferService.VirtualChannel.Models.Models.GetPairedDevicesRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.GetRXMaxFrameSizeRequest:
                    GetRXMaxFrameSize(message as TransferService.VirtualChannel.Models.Models.GetRXMaxFrameSizeRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.GetTXMaxFrameSizeRequest:
                    GetTXMaxFrameSize(message as TransferService.VirtualChannel.Models.Models.GetTXMaxFrameSizeRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.IsBluetoothLowEnergySupportedRequest:
                    IsBluetoothLowEnergySupported(message as TransferService.VirtualChannel.Models.Models.IsBluetoothLowEnergySupportedRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.IsConnectedRequest:
                    IsConnected(message as TransferService.VirtualChannel.Models.Models.IsConnectedRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.IsDeviceConnectedRequest:
                    IsDeviceConnected(message as TransferService.VirtualChannel.Models.Models.IsDeviceConnectedRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.IsDeviceConnectingRequest:
                    IsDeviceConnecting(message as TransferService.VirtualChannel.Models.Models.IsDeviceConnectingRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.IsScanningRequest:
                    IsScanning(message as TransferService.VirtualChannel.Models.Models.IsScanningRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.PingRequest:
                    Ping(message as TransferService.VirtualChannel.Models.Models.PingRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.ResetAdapterStatusRequest:
                    ResetAdapterStatus(message as TransferService.VirtualChannel.Models.Models.ResetAdapterStatusRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.StartScanRequest:
                    StartScanning(message as TransferService.VirtualChannel.Models.Models.StartScanRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.StopScanRequest:
                    StopScanning(message as TransferService.VirtualChannel.Models.Models.StopScanRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.SendCommandRequest:
                    SendCommand(message as TransferService.VirtualChannel.Models.Models.SendCommandRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.SendStatusRequest:
                    SendStatus(message as TransferService.VirtualChannel.Models.Models.SendStatusRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.ShowPairedDevicesRequest:
                    ShowPairedDevices(message as TransferService.VirtualChannel.Models.Models.ShowPairedDevicesRequest);
                    break;

                case TransferService.VirtualChannel.Models.Enum.MessageType.VGSDeviceActivationRequest:
                    VGSDeviceActivation(message as TransferService.VirtualChannel.Models.Models.VGSDeviceActivationRequest);
                    break;
            }
        }

        /// <summary>
        /// Serializes the message to JSON, frames it with a length prefix and writes it to the open
        /// channel. Returns true only when the host accepts the write; errors are logged rather
        /// than thrown.
        /// </summary>
        public bool WriteMessage<T>(T message)
        {
            byte[] data = null;

            try
            {
                using (var stream = new MemoryStream())
                {
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(message);
                    var jsonArray = Encoding.UTF8.GetBytes(json);

                    using (var writer = new BinaryWriter(stream))
                    {
                        // BinaryWriter.Write(byte[]) writes the raw bytes with no length of its
                        // own, so the stream holds exactly the UTF-8 JSON.
                        writer.Write(jsonArray);
                    }
                    data = stream.ToArray();
                }
                var dataList = new List<byte>(data);
                // Prefixes the body with its byte count as a four-byte int in the machine's byte
                // order. For example, a 10-byte JSON body becomes a 14-byte packet starting 0A 00
                // 00 00 on a little-endian machine.
                byte[] packetSize = BitConverter.GetBytes(dataList.Count);
                dataList.InsertRange(0, packetSize);
                data = dataList.ToArray();

                // Logs a hex dump of the whole framed packet. Both casts assume T derives from
                // VirtualChannelMessageBase; for any other type the member access on null throws,
                // the catch logs it, and nothing is written.
                this.Logger.Debug($"WriteMessage type {(message as TransferService.VirtualChannel.Models.Models.VirtualChannelMessageBase).Type} contextId {(message as TransferService.VirtualChannel.Models.Models.VirtualChannelMessageBase).ContextId} data.length {data.Length} data {ByteArrayToString(data)}");

                ChannelReturnCodes ret = ChannelReturnCodes.NullData;
                if (data != null)
                {
                    // Writes the whole frame in one call with null user data.
                    ret = entryPoints.VirtualChannelWrite(OpenChannel, data, (uint)data.Length, null);
                }

                if (ret != ChannelReturnCodes.Ok)
                {
                    this.Logger.Error($"WriteMessage Error ret {ret}");
                }

                return ret == ChannelReturnCodes.Ok;
            }
            catch (Exception ex)
            {
                this.Logger.Error($"WriteMessage Error {ex}");
                return false;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. The task is discarded because the check restarts the timer
        /// itself when it ends.
        /// </summary>
        private void CheckServiceStatusTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _ = CheckServiceStatus();
        }

        /// <summary>
        /// Chooses the companion-service transport or the BluetoothLE transport and rewires the
        /// event handlers when that choice changes. The timer is stopped for the length of each
        /// pass and started again at its end.
        /// </summary>
        private async Task CheckServiceStatus()
        {
            CheckServiceStatusTimer.Stop();

            // This local shadows the property of the same name. The property holds the previous
            // pass's choice for the comparisons below and is updated at the end.
            bool useSerenityCompanion = false;

            // While a login is in progress the whole check is skipped, so the transport cannot
            // change in the middle of a credential exchange. The timer is still restarted.
            if (!loginInProgress)
            {
                // True only when the service status string equals "Running".
                useSerenityCompanion = DorlaDex.Common.Utilities.ServiceHelper.GetServiceStatus(Constants.SerenityCompanionServiceName) == "Running";
                // The companion service is pinged only when it newly shows as running. If the ping
                // fails or throws, the companion transport is not selected on this pass.
                if (useSerenityCompanion && !this.useSerenityCompanion)
                {
                    // calling serenity companion api
                    try
                    {
                        HttpUtils httpUtils = new HttpUtils(Logger);
                        httpUtils.SetTimeout(Constants.HttpClientTimeoutSeconds);
                        httpUtils.SetApiEndpoint(Constants.SerenityCompanionBaseUri);

                        PingResponse response = await httpUtils.HttpGet<PingResponse>("serenity/ping");
                        // A null response counts as a failed ping.
                        useSerenityCompanion = response != null ? response.Success : false;
                    }
                    catch (Exception ex)
                    {
                        Logger.Info(ex);
                        useSerenityCompanion = false;
                    }
                }

                // The transport is swapped only when none has been chosen yet or the choice has
                // changed. For example, if the previous choice was BluetoothLE and the service now
                // runs and the ping succeeds, it switches to the companion. If the companion was
                // in use and the service still runs, the ping is skipped and nothing changes. If
                // the service has stopped, it switches to BluetoothLE.
                if (transferService == null || useSerenityCompanion != this.useSerenityCompanion)
                {
                    try
                    {
                        if (transferService != null)
                        {
                            // The old transport is deactivated and unsubscribed before it is
                            // dropped, so its notifications stop reaching this Client.
                            transferService.IsActive = false;
                            transferService.DeviceNotification -= DeviceNotification;
                            transferService.PacketNotification -= PacketNotification;

                            transferService = null;
                        }

                        DorlaDex.Common.TransferService.Core.Enum.CommsType commsType = useSerenityCompanion ? DorlaDex.Common.TransferService.Core.Enum.CommsType.SerenityCompanion : DorlaDex.Common.TransferService.Core.Enum.CommsType.BluetoothLE;

                        // If no registered transport matches, the resolver returns null and
                        // setting IsActive throws. The catch logs the error and leaves
                        // transferService null, so the next pass tries again.
                        transferService = serviceResolver(commsType);
                        transferService.IsActive = true;

                        Logger.Info($"CheckServiceStatus useSerenityCompanion {useSerenityCompanion}");

                        transferService.DeviceNotification += DeviceNotification;
                        transferService.PacketNotification += PacketNotification;
                    }
                    catch (Exception ex)
                    {
                        Logger.Info(ex);
                    }
                }

                // Stored even when the swap above failed. The null transferService still forces
                // another attempt on the next pass.
                this.useSerenityCompanion = useSerenityCompanion;
            }

            // Restarted on every path, including the path where a login skipped the check.
            CheckServiceStatusTimer.Start();
        }

        /// <summary>
        /// Success reflects whether any devices were found, so an empty list comes back with
        /// Success false.
        /// </summary>
        private async void GetAvailableDevices(TransferService.VirtualChannel.Models.Models.AvailableDevicesRequest request)
        {
            var response = await transferService.GetAvailableDevices(request.showPairedDevices);

            var message = new TransferService.VirtualChannel.Models.Models.AvailableDevicesReply() { ContextId = request.ContextId, AvailableDevices = response.ToList(), Success = response.Count > 0 };
            WriteMessage(message);
        }

        /// <summary>
        /// Awaits the enable or disable call, then replies with Success true without checking the
        /// adapter state.
        /// </summary>
        private async void ChangeBluetoothState(TransferService.VirtualChannel.Models.Models.ChangeBluetoothStateRequest request)
        {
            if (request.bluetoothState)
            {
                await transferService.EnableAdapter();
            }
            else
            {
                await transferService.DisableAdapter();
            }

            var message = new TransferService.VirtualChannel.Models.Models.ChangeBluetoothStateReply() { ContextId = request.ContextId, Success = true };
            WriteMessage(message);
        }

        /// <summary>
        /// A synchronous lookup in the transport. Success is true when a device is known for the
        /// address.
        /// </summary>
        private async void GetDeviceFromAddress(TransferService.VirtualChannel.Models.Models.GetDeviceFromAddressRequest request)
        {
            var response = transferService.GetDeviceInfoFromAddress(request.deviceAddress);

            var message = new TransferService.VirtualChannel.Models.Models.GetDeviceFromAddressReply() { ContextId = request.ContextId, device = response, Success = response != null };
            WriteMessage(message);
        }

        /// <summary>
        /// The history is returned as the transport gives it, and Success is always true.
        /// </summary>
        private async void GetCommandHistory(TransferService.VirtualChannel.Models.Models.GetCommandHistoryRequest request)
        {
            var response = transferService.GetCommandHistory(request.deviceAddress);

            var message = new TransferService.VirtualChannel.Models.Models.GetCommandHistoryReply() { ContextId = request.ContextId, CommandHistory = response, Success = true };
            WriteMessage(message);
        }

        /// <summary>
        /// Waits up to about 120 s for the device to become ready, sends one AuthenticationService
        /// packet, then waits for PacketNotification to store a ChangePinResponse and clear
        /// AwaitingVerocardResponse. The reply's Success is true only when a response arrived with
        /// Status 0.
        /// </summary>
        private async void ChangePin(TransferService.VirtualChannel.Models.Models.ChangePinRequest request)
        {
            AwaitingVerocardResponse = true;
            ChangePinResponse = null;

            bool packetSent = false;
            bool connected = false;

            int awaitCounter = 0;
            int maxWaitCountSeconds = 120;
            // Each pass waits 1000 ms, so 120 passes take at least 120 s plus the time spent on
            // connection checks. A response, or another request clearing the shared flag, ends the
            // loop earlier.
            while (AwaitingVerocardResponse && awaitCounter < maxWaitCountSeconds)
            {
                // IsDeviceConnected is called only when the transport knows the address; otherwise
                // the device counts as not connected.
                connected = transferService.GetDeviceInfoFromAddress(request.deviceAddress) != null ? await transferService.IsDeviceConnected(request.deviceAddress) : false;

                // The packet goes out once, on the first pass where a device record with
                // TransactionAckStatus 0 exists and the device is connected. Until then the loop
                // keeps polling, and PacketNotification updates TransactionAckStatus.
                if (VirtualChannelDevices.FirstOrDefault(x => x.SelectedDeviceAddress == request.deviceAddress && x.TransactionAckStatus == 0) != null && connected && !packetSent)
                {
                    byte[] sendData = TransferService.Core.Models.SerenityMessage.CreateVGSDeviceActivation(true);
                    Packet packet = transferService.GetPacket(DeviceEndpointType.AuthenticationService, sendData, true);
                    await transferService.SendCommand(request.deviceAddress, packet);
                    packetSent = true;
                }

                awaitCounter++;
                await Task.Delay(1000);
            }

            // If no reply came within the wait, the request is answered as failed.
            TransferService.VirtualChannel.Models.Models.ChangePinReply message = new TransferService.VirtualChannel.Models.Models.ChangePinReply() { ContextId = request.ContextId, Success = false };
            if (ChangePinResponse != null)
            {
                message = new TransferService.VirtualChannel.Models.Models.ChangePinReply() { ContextId = request.ContextId, Success = ChangePinResponse.Status == 0 };
            }
            WriteMessage(message);
        }

        /// <summary>
        /// Returns the buffered packets for one device that are newer than the caller's marker,
        /// along with the device's current connection state.
        /// </summary>
        private async void CheckPackets(TransferService.VirtualChannel.Models.Models.CheckPacketsRequest request)
        {
            List<TransferService.VirtualChannel.Models.Models.DevicePacket> packets = new List<TransferService.VirtualChannel.Models.Models.DevicePacket>();

            lock (ReceivedPacketsLock)
            {
                // Compares UTC ticks strictly, so a packet whose added value equals lastRequested
                // is not returned again.
                packets = ReceivedPackets.Where(x => x.added > request.lastRequested && x.deviceAddress == request.deviceAddress).ToList();
                // Entries are appended in arrival order, so index 0 is the oldest. At most one
                // entry is removed per call; for example, 105 entries become 104.
                if (ReceivedPackets.Count > 100)
                {
                    ReceivedPackets.RemoveAt(0);
                }
            }

            DeviceInfo device = transferService.GetDeviceInfoFromAddress(request.deviceAddress);

            // The && short-circuits, so IsDeviceConnected is called only when the transport knows
            // the device. Success is always true.
            var message = new TransferService.VirtualChannel.Models.Models.CheckPacketsReply() { ContextId = request.ContextId, connected = device != null && await transferService.IsDeviceConnected(request.deviceAddress), packets = packets, Success = true };
            WriteMessage(message);
        }

        /// <summary>
        /// Connects, or reuses an existing device session, creates the tracking record, starts its
        /// timers and sends a GetDiscoveryEndpoint request. The ack for that request is handled in
        /// PacketNotification. Returns false without creating a record or sending anything when the
        /// connect fails.
        /// </summary>
        public async Task<bool> ConnectAndSendDiscovery(string deviceName, ulong deviceAddress, bool reconnect)
        {
            CancellationTokenSource cts = new CancellationTokenSource();
            CancellationToken cancellationToken = cts.Token;

            bool deviceSession = false;
            VirtualChannelDevice virtualChannelDevice = VirtualChannelDevices.FirstOrDefault(x => x.SelectedDeviceAddress == deviceAddress);
            if (virtualChannelDevice != null)
            {
                // A record already marked DeviceSession skips the transport connect and counts as
                // connected.
                if (virtualChannelDevice.DeviceSession)
                {
                    deviceSession = true;
                }
            }

            bool initializedSuccessfully = false;
            if (!deviceSession)
            {
                // Arguments follow the same order as in the ConnectToDevice handler: a 30-second
                // maximum wait, the reconnect flag, the token, and true for failOnSkipScan.
                initializedSuccessfully = await transferService.ConnectToDevice(deviceAddress, 30, reconnect, cancellationToken, true);
            }
            else
            {
                initializedSuccessfully = true;
            }

            if (initializedSuccessfully)
            {
                CancelReconnect = false;
                {
                    // Looked up again because the record may have been added or removed while the
                    // connect was being awaited.
                    virtualChannelDevice = VirtualChannelDevices.FirstOrDefault(x => x.SelectedDeviceAddress == deviceAddress);
                    if (virtualChannelDevice == null)
                    {
                        // IsAssisted turns on the follow-up transaction-state requests in
                        // PacketNotification. DeviceSession makes later calls skip the transport
                        // connect.
                        virtualChannelDevice = new VirtualChannelDevice(Logger) { SelectedDeviceAddress = deviceAddress, SelectedDeviceName = deviceName, IsAssisted = true, DeviceSession = true };
                        virtualChannelDevice.DeviceDisconnect += DeviceDisconnectNotification;
                        virtualChannelDevice.RetryDiscovery += RetryDiscoveryNotification;
                        virtualChannelDevice.RetryTransactionState += RetryTransactionStateNotification;
                        VirtualChannelDevices.Add(virtualChannelDevice);
                    }
                }

                if (virtualChannelDevice != null)
                {
                    // The retry count restarts at zero. The start timestamps feed the durations
                    // that PacketNotification logs for assisted devices.
                    virtualChannelDevice.discoveryEndpointTries = 0;
                    virtualChannelDevice.getDiscoveryEndpointTimer.Start();
                    virtualChannelDevice.getDiscoveryEndpointTimerStarted = DateTime.Now;
                    virtualChannelDevice.activityCheckTimer.Start();
                    virtualChannelDevice.lastActivityDate = DateTime.Now;
                }

                // The discovery request carries WebService or NoSignal depending on
                // WebServiceAvailable.
                var discoveryEndpointType = WebServiceAvailable ? TransferService.Core.Enum.DiscoveryEndpointType.WebService : TransferService.Core.Enum.DiscoveryEndpointType.NoSignal;
                Packet packet = transferService.GetPacket(DeviceEndpointType.SerenityDeviceDiscoveryService, TransferService.Core.Models.SerenityMessage.CreateGetDiscoveryEndpoint((int)discoveryEndpointType), true);
                await transferService.SendCommand(deviceAddress, packet);
            }

            return initializedSuccessfully;
        }

        /// <summary>
        /// Handles a connect request in one of two modes. With sendDiscoveryMessage it finds the
        /// device, through the transport or a scan, and runs ConnectAndSendDiscovery. Otherwise it
        /// calls the transport's connect and tracks the device. The reply reports the final
        /// connection state in both Connected and Success.
        /// </summary>
        private async void ConnectToDevice(TransferService.VirtualChannel.Models.Models.ConnectRequest request)
        {
            CancellationTokenSource cts = new CancellationTokenSource();
            CancellationToken cancellationToken = cts.Token;

            bool connected = false;

            // An address of 0 is treated as missing; the reply then reports not connected.
            if (request.deviceAddress > 0)
            {
                connected = await transferService.IsDeviceConnected(request.deviceAddress);
                if (request.sendDiscoveryMessage)
                {
                    DeviceInfo deviceInfo = null;
                    if (connected)
                    {
                        deviceInfo = await transferService.GetConnectedDeviceInfo(request.deviceAddress);
                    }
                    else
                    {
                        // A device that is not connected is looked for by scanning for up to about
                        // 60 s.
                        deviceInfo = await ScanForDevice(request.deviceAddress);
                    }

                    if (deviceInfo != null)
                    {
                        bool connectAndSendDiscoveryResult = await ConnectAndSendDiscovery(deviceInfo.Name, request.deviceAddress, request.reconnect);
                        if (!connectAndSendDiscoveryResult)
                        {
                            // A failed connect or discovery removes any record and asks the
                            // transport to disconnect.
                            DisconnectDevice(request.deviceAddress);
                        }
                        // If the device was neither connected nor found by the scan, connected
                        // keeps the value from IsDeviceConnected.
                        connected = connectAndSendDiscoveryResult;
                    }
                }
                else if (!connected || useSerenityCompanion)
                {
                    // Reached when no discovery was requested and either the device is not
                    // connected or the companion transport is in use. On BluetoothLE with the
                    // device already connected, no connect call is made and the reply reports
                    // connected.
                    connected = await transferService.ConnectToDevice(request.deviceAddress, request.maxWaitTimeSeconds, request.reconnect, cancellationToken, request.failOnSkipScan);
                    if (connected)
                    {
                        VirtualChannelDevice virtualChannelDevice = VirtualChannelDevices.FirstOrDefault(x => x.SelectedDeviceAddress == request.deviceAddress);
                        if (virtualChannelDevice == null)
                        {
                            //new device
                            DeviceInfo vcDevice = await transferService.GetConnectedDeviceInfo(request.deviceAddress);
                            if (vcDevice != null)
                            {
                                // Unlike the record created in ConnectAndSendDiscovery, this one
                                // does not set IsAssisted or DeviceSession.
                                virtualChannelDevice = new VirtualChannelDevice(Logger) { SelectedDeviceAddress = request.deviceAddress, SelectedDeviceName = vcDevice.Name };
                                virtualChannelDevice.DeviceDisconnect += DeviceDisconnectNotification;
                                virtualChannelDevice.RetryDiscovery += RetryDiscoveryNotification;
                                virtualChannelDevice.RetryTransactionState += RetryTransactionStateNotification;
                                VirtualChannelDevices.Add(virtualChannelDevice);
                            }
                        }

                        if (virtualChannelDevice != null)
                        {
                            // Only the activity timer starts here; no discovery request is sent on
                            // this path.
                            virtualChannelDevice.activityCheckTimer.Start();
                            virtualChannelDevice.lastActivityDate = DateTime.Now;
                        }
                    }
                }
            }
            else
            {
                Logger.Error($"ConnectToDevice failed as veroCardItem was null");
            }

            var message = new TransferService.VirtualChannel.Models.Models.ConnectReply() { ContextId = request.ContextId, Connected = connected, Success = connected };
            WriteMessage(message);
        }

        /// <summary>
        /// Polls the transport's device list once a second until the address appears, about 60 s
        /// pass, or CancelReconnect is set. Returns the matching device, or null when it is not
        /// found or an error occurs.
        /// </summary>
        private async Task<DeviceInfo> ScanForDevice(ulong deviceAddress)
        {
            DeviceInfo deviceInfo = null;
            try
            {
                int ScanSeconds = 0;
                int MaxScanSeconds = 60;

                // Passes true for the same Clear argument that StartScan requests carry.
                await transferService.StartScanning(true);
                while (true)
                {
                    // Passes false for showPairedDevices, so only the list the scan produces is
                    // searched.
                    deviceInfo = (await transferService.GetAvailableDevices(false)).FirstOrDefault(x => x.Address == deviceAddress);
                    // If the device appears on the third poll, two delays have passed and
                    // ScanSeconds is 2. If it never appears, the loop ends after 60 delays.
                    if (deviceInfo != null || CancelReconnect)
                    {
                        break;
                    }
                    await Task.Delay(1000);
                    ScanSeconds++;
                    if (ScanSeconds >= MaxScanSeconds || CancelReconnect)
                        break;
                };

                // When CancelReconnect is set, the scan is left running.
                if (!CancelReconnect)
                {
                    Logger.Info($"Scanned devices for {ScanSeconds}s");
                    await transferService.StopScanning();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and whatever was found before the error is returned, which is
                // null if the error came before a match.
                Logger.Error(ex);
            }

            return deviceInfo;
        }

        /// <summary>
        /// Raised by a device record; the device is disconnected and untracked.
        /// </summary>
        private void DeviceDisconnectNotification(ulong deviceAddress)
        {
            DisconnectDevice(deviceAddress);
        }

        /// <summary>
        /// Raised by a device record to request another discovery attempt. The timer is restarted
        /// and the request is sent again, switching to the CreateGetDiscoveryEndpoint1000 message
        /// once the retry count passes a threshold.
        /// </summary>
        private async void RetryDiscoveryNotification(ulong deviceAddress)
        {
            bool moreRetries = false;
            VirtualChannelDevice virtualChannelDevice = VirtualChannelDevices.FirstOrDefault(x => x.SelectedDeviceAddress == deviceAddress);
            if (virtualChannelDevice != null)
            {
                virtualChannelDevice.getDiscoveryEndpointTimer.Start();
                virtualChannelDevice.getDiscoveryEndpointTimerStarted = DateTime.Now;
                // The threshold is 10 when rejoining a session and 3 otherwise. For example, with
                // RejoiningSession false and discoveryEndpointTries at 4, moreRetries is true. The
                // count is not changed here.
                moreRetries = virtualChannelDevice.RejoiningSession ? virtualChannelDevice.discoveryEndpointTries > 10 : virtualChannelDevice.discoveryEndpointTries > 3;
            }

            // When no record exists, moreRetries stays false and the standard discovery request is
            // still sent.
            var discoveryEndpointType = WebServiceAvailable ? TransferService.Core.Enum.DiscoveryEndpointType.WebService : TransferService.Core.Enum.DiscoveryEndpointType.NoSignal;
            Packet packet = transferService.GetPacket(DeviceEndpointType.SerenityDeviceDiscoveryService, TransferService.Core.Models.SerenityMessage.CreateGetDiscoveryEndpoint((int)discoveryEndpointType), true);

            if (moreRetries)
            {
                packet = transferService.GetPacket(DeviceEndpointType.SerenityDeviceDiscoveryService, TransferService.Core.Models.SerenityMessage.CreateGetDiscoveryEndpoint1000((int)discoveryEndpointType), true);
            }

            await transferService.SendCommand(deviceAddress, packet);
        }

        /// <summary>
        /// Raised by a device record to request another transaction-state query. The timer restarts
        /// only when a record exists, and the query is sent either way.
        /// </summary>
        private async void RetryTransactionStateNotification(ulong deviceAddress)
        {
            VirtualChannelDevice virtualChannelDevice = VirtualChannelDevices.FirstOrDefault(x => x.SelectedDeviceAddress == deviceAddress);
            if (virtualChannelDevice != null)
            {
                virtualChannelDevice.getTransactionStateTimer.Start();
                virtualChannelDevice.getTransactionStateTimerStarted = DateTime.Now;
            }

            Packet packet = transferService.GetPacket(DeviceEndpointType.AuthenticationService, TransferService.Core.Models.SerenityMessage.CreateGetTransactionState(), true);
            await transferService.SendCommand(deviceAddress, packet);
        }

        /// <summary>
        /// The synchronous part of DisconnectDevice(ulong), the record cleanup, runs before its
        /// first await, so the records are already removed when this reply is written. Success is
        /// always true.
        /// </summary>
        private async void DisconnectDevice(TransferService.VirtualChannel.Models.Models.DisconnectRequest request)
        {
            DisconnectDevice(request.deviceAddress);

            var message = new TransferService.VirtualChannel.Models.Models.DisconnectReply() { ContextId = request.ContextId, Success = true };
            WriteMessage(message);
        }

        /// <summary>
        /// Asks the transport to disconnect without waiting, cleans up and detaches every record
        /// for the address, removes them, and clears loginInProgress.
        /// </summary>
        private async void DisconnectDevice(ulong deviceAddress)
        {
            // The transport's disconnect task is discarded, so the cleanup below does not wait for
            // it.
            _ = transferService.DisconnectDevice(deviceAddress);

            // ToList takes a snapshot, so each record is cleaned up and unhooked before RemoveAll
            // changes the list.
            VirtualChannelDevices.Where(x => x.SelectedDeviceAddress == deviceAddress).ToList().ForEach(x =>
            {
                x.Cleanup();
                x.DeviceDisconnect -= DeviceDisconnectNotification;
                x.RetryDiscovery -= RetryDiscoveryNotification;
                x.RetryTransactionState -= RetryTransactionStateNotification;
            });
            VirtualChannelDevices.RemoveAll(x => x.SelectedDeviceAddress == deviceAddress);

            // Clearing the flag lets CheckServiceStatus change the transport again.
            loginInProgress = false;

            await Task.Delay(2000);
        }

        /// <summary>
        /// Forwards the flag to the transport and replies with Success true.
        /// </summary>
        private async void EnableMessaging(TransferService.VirtualChannel.Models.Models.EnableMessagingRequest request)
        {
            transferService.EnableMessaging(request.enable);

            var message = new TransferService.VirtualChannel.Models.Models.EnableMessagingReply() { ContextId = request.ContextId, Success = true };
            WriteMessage(message);
        }

        /// <summary>
        /// Success is true only for a non-empty address string.
        /// </summary>
        private async void GetBluetoothAdapterAddress(TransferService.VirtualChannel.Models.Models.GetBluetoothAdapterAddressRequest request)
        {
            var response = await transferService.GetBluetoothAdapterAddress();

            var message = new TransferService.VirtualChannel.Models.Models.GetBluetoothAdapterAddressReply() { ContextId = request.ContextId, AdapterAddress = response, Success = !string.IsNullOrEmpty(response) };
            WriteMessage(message);
        }

        /// <summary>
        /// The adapter status is returned as reported, and Success is always true.
        /// </summary>
        private async void GetBluetoothState(TransferService.VirtualChannel.Models.Models.GetBluetoothStateRequest request)
        {
            var response = await transferService.GetAdapterStatus();

            var message = new TransferService.VirtualChannel.Models.Models.GetBluetoothStateReply() { ContextId = request.ContextId, bluetoothState = response, Success = true };
            WriteMessage(message);
        }

        /// <summary>
        /// Success is true when the transport returns device info.
        /// </summary>
        private async void GetConnectedDeviceInfo(TransferService.VirtualChannel.Models.Models.GetConnectedDeviceInfoRequest request)
        {
            var response = await transferService.GetConnectedDeviceInfo(request.deviceAddress);

            var message = new TransferService.VirtualChannel.Models.Models.GetConnectedDeviceInfoReply() { ContextId = request.ContextId, device = response, Success = response != null };
            WriteMessage(message);
        }

        /// <summary>
        /// Success is always true, even for an empty result.
        /// </summary>
        private async void GetDevicesForServiceUUID(TransferService.VirtualChannel.Models.Models.GetDevicesForServiceUUIDRequest request)
        {
            var response = await transferService.GetDevicesForServiceUUID();

            var message = new TransferService.VirtualChannel.Models.Models.GetDevicesForServiceUUIDReply() { ContextId = request.ContextId, availableDevices = response, Success = true };
            WriteMessage(message);
        }

        /// <summary>
        /// Builds a transport packet from the request's endpoint type, buffer and CRC flag. Success
        /// is true when a packet is produced.
        /// </summary>
        private async void GetPacket(TransferService.VirtualChannel.Models.Models.GetPacketRequest request)
        {
            var response = transferService.GetPacket(request.endpointType, request.buffer, request.validCRC);

            var message = new TransferService.VirtualChannel.Models.Models.GetPacketReply() { ContextId = request.ContextId, packet = response, Success = response != null };
            WriteMessage(message);
        }

        /// <summary>
        /// With a null result, PairedDevices is null and the lifted comparison null &gt; 0 is
        /// false, so Success is false. An empty list also gives false.
        /// </summary>
        private async void GetPairedDevices(TransferService.VirtualChannel.Models.Models.GetPairedDevicesRequest request)
        {
            var response = await transferService.GetPairedDevices();

            var message = new TransferService.VirtualChannel.Models.Models.GetPairedDevicesReply() { ContextId = request.ContextId, PairedDevices = response?.ToList(), Success = response?.Count > 0 };
            WriteMessage(message);
        }

        /// <summary>
        /// The transport's receive frame size is returned with Success true.
        /// </summary>
        private async void GetRXMaxFrameSize(TransferService.VirtualChannel.Models.Models.GetRXMaxFrameSizeRequest request)
        {
            var response = transferService.GetRXMaxFrameSize();

            var message = new TransferService.VirtualChannel.Models.Models.GetRXMaxFrameSizeReply() { ContextId = request.ContextId, OverrideRXMTULength = response, Success = true };
            WriteMessage(message);
        }

        /// <summary>
        /// The transport's transmit frame size is returned with Success true.
        /// </summary>
        private async void GetTXMaxFrameSize(TransferService.VirtualChannel.Models.Models.GetTXMaxFrameSizeRequest request)
        {
            var response = transferService.GetTXMaxFrameSize();

            var message = new TransferService.VirtualChannel.Models.Models.GetTXMaxFrameSizeReply() { ContextId = request.ContextId, OverrideTXMTULength = response, Success = true };
            WriteMessage(message);
        }

        /// <summary>
        /// Success mirrors IsSupported, so an unsupported adapter is reported as a failure.
        /// </summary>
        private async void IsBluetoothLowEnergySupported(TransferService.VirtualChannel.Models.Models.IsBluetoothLowEnergySupportedRequest request)
        {
            var response = await transferService.IsBluetoothLowEnergySupported();

            var message = new TransferService.VirtualChannel.Models.Models.IsBluetoothLowEnergySupportedReply() { ContextId = request.ContextId, IsSupported = response, Success = response };
            WriteMessage(message);
        }

        /// <summary>
        /// Success mirrors isConnected, so a disconnected device is reported as a failure.
        /// </summary>
        private async void IsConnected(TransferService.VirtualChannel.Models.Models.IsConnectedRequest request)
        {
            var response = transferService.IsConnected(request.deviceAddress);

            var message = new TransferService.VirtualChannel.Models.Models.IsConnectedReply() { ContextId = request.ContextId, isConnected = response, Success = response };
            WriteMessage(message);
        }

        /// <summary>
        /// Unlike IsConnected, Success is always true and the state travels only in
        /// isDeviceConnected.
        /// </summary>
        private async void IsDeviceConnected(TransferService.VirtualChannel.Models.Models.IsDeviceConnectedRequest request)
        {
            var response = await transferService.IsDeviceConnected(request.deviceAddress);

            var message = new TransferService.VirtualChannel.Models.Models.IsDeviceConnectedReply() { ContextId = request.ContextId, isDeviceConnected = response, Success = true };
            WriteMessage(message);
        }

        /// <summary>
        /// Synchronous transport query; Success is always true.
        /// </summary>
        private async void IsDeviceConnecting(TransferService.VirtualChannel.Models.Models.IsDeviceConnectingRequest request)
        {
            var response = transferService.IsDeviceConnecting(request.deviceAddress);

            var message = new TransferService.VirtualChannel.Models.Models.IsDeviceConnectingReply() { ContextId = request.ContextId, isDeviceConnecting = response, Success = true };
            WriteMessage(message);
        }

        /// <summary>
        /// Synchronous transport query; Success is always true.
        /// </summary>
        private async void IsScanning(TransferService.VirtualChannel.Models.Models.IsScanningRequest request)
        {
            var response = transferService.IsScanning();

            var message = new TransferService.VirtualChannel.Models.Models.IsScanningReply() { ContextId = request.ContextId, isScanning = response, Success = true };
            WriteMessage(message);
        }

        /// <summary>
        /// Answers without touching the transport, so it works even while transferService is null.
        /// </summary>
        private async void Ping(TransferService.VirtualChannel.Models.Models.PingRequest request)
        {
            var message = new TransferService.VirtualChannel.Models.Models.PingResponse() { ContextId = request.ContextId, version = "", Success = true };
            WriteMessage(message);
        }

        /// <summary>
        /// Resets through the transport and replies with Success true.
        /// </summary>
        private async void ResetAdapterStatus(TransferService.VirtualChannel.Models.Models.ResetAdapterStatusRequest request)
        {
            transferService.ResetAdapterStatus();

            var message = new TransferService.VirtualChannel.Models.Models.ResetAdapterStatusReply() { ContextId = request.ContextId, Success = true };
            WriteMessage(message);
        }

        /// <summary>
        /// The StartScanning task is not awaited, so the reply reports Success true before the scan
        /// has started.
        /// </summary>
        private async void StartScanning(TransferService.VirtualChannel.Models.Models.StartScanRequest request)
        {
            transferService.ShowPairedDevices(request.ShowPairedDevices);
            transferService.StartScanning(request.Clear);

            var message = new TransferService.VirtualChannel.Models.Models.StartScanReply() { ContextId = request.ContextId, Success = true };
            WriteMessage(message);
        }

        /// <summary>
        /// The StopScanning task is not awaited, and the reply reports Success true either way.
        /// </summary>
        private async void StopScanning(TransferService.VirtualChannel.Models.Models.StopScanRequest request)
        {
            transferService.StopScanning();

            var message = new TransferService.VirtualChannel.Models.Models.StopScanReply() { ContextId = request.ContextId, Success = true };
            WriteMessage(message);
        }

        /// <summary>
        /// Reads the outgoing message's type to set loginInProgress, then forwards the packet or
        /// the raw buffer to the device if it is connected. Success reports whether anything was
        /// sent.
        /// </summary>
        private async void SendCommand(TransferService.VirtualChannel.Models.Models.SendCommandRequest request)
        {
            TransferService.Core.Models.MessageBase packetOut = null;
            if (request.packet != null)
            {
                // Frames are ordered by FrameId and concatenated, and the first 7 bytes are
                // skipped before unpacking. The buffer path unpacks the whole buffer. The result
                // is used only for its MessageType.
                packetOut = TransferService.Core.Models.MessageBaseHelper.UnpackMessage<TransferService.Core.Models.MessageBase>(request.packet.ListFrames.OrderBy(x => x.FrameId).SelectMany(x => x.FrameData).Skip(7).ToArray());
            }
            else
            {
                packetOut = TransferService.Core.Models.MessageBaseHelper.UnpackMessage<TransferService.Core.Models.MessageBase>(request.buffer);
            }
            // These two message types mark the start of a login, which pauses transport switching
            // until a credentials ack or a disconnect clears the flag.
            if (packetOut.MessageType == 4004 || packetOut.MessageType == 4002)
            {
                loginInProgress = true;
            }

            bool packetSent = false;
            // A device the transport does not know counts as not connected, without calling
            // IsDeviceConnected.
            bool connected = transferService.GetDeviceInfoFromAddress(request.deviceAddress) != null ? await transferService.IsDeviceConnected(request.deviceAddress) : false;

            if (connected)
            {
                if (request.packet != null)
                {
                    // The packet or buffer is sent exactly as the peer supplied it; the unpacked
                    // copy is not what goes out.
                    await transferService.SendCommand(request.deviceAddress, request.packet);
                }
                else
                {
                    await transferService.SendCommand(request.deviceAddress, request.buffer);
                }
                packetSent = true;
            }
            else
            {
                Logger.Info($"Device not connected");
            }

            var message = new TransferService.VirtualChannel.Models.Models.SendCommandReply() { ContextId = request.ContextId, Success = packetSent };
            WriteMessage(message);
        }

        /// <summary>
        /// Sends the status buffer only to a known, connected device. Success reports whether it
        /// was sent.
        /// </summary>
        private async void SendStatus(TransferService.VirtualChannel.Models.Models.SendStatusRequest request)
        {
            bool packetSent = false;
            bool connected = transferService.GetDeviceInfoFromAddress(request.deviceAddress) != null ? await transferService.IsDeviceConnected(request.deviceAddress) : false;
            if (connected)
            {
                await transferService.SendStatus(request.deviceAddress, request.buffer);
                packetSent = true;
            }

            var message = new TransferService.VirtualChannel.Models.Models.SendStatusReply() { ContextId = request.ContextId, Success = packetSent };
            WriteMessage(message);
        }

        /// <summary>
        /// Forwards the setting and replies with Success true.
        /// </summary>
        private async void ShowPairedDevices(TransferService.VirtualChannel.Models.Models.ShowPairedDevicesRequest request)
        {
            transferService.ShowPairedDevices(request.showPairedDevices);

            var message = new TransferService.VirtualChannel.Models.Models.ShowPairedDevicesReply() { ContextId = request.ContextId, Success = true };
            WriteMessage(message);
        }

        /// <summary>
        /// Follows the same wait-send-wait pattern as ChangePin, but sends only once the device
        /// record shows TransactionAckStatus 5, and reads ActivationResponse. It shares
        /// AwaitingVerocardResponse with ChangePin.
        /// </summary>
        private async void VGSDeviceActivation(TransferService.VirtualChannel.Models.Models.VGSDeviceActivationRequest request)
        {
            AwaitingVerocardResponse = true;
            ActivationResponse = null;

            bool packetSent = false;
            bool connected = false;

            int awaitCounter = 0;
            int maxWaitCountSeconds = 120;
            while (AwaitingVerocardResponse && awaitCounter < maxWaitCountSeconds)
            {
                connected = transferService.GetDeviceInfoFromAddress(request.deviceAddress) != null ? await transferService.IsDeviceConnected(request.deviceAddress) : false;

                // The packet goes out once, after PacketNotification has set TransactionAckStatus
                // to 5 for this device and the device is connected.
                if (VirtualChannelDevices.FirstOrDefault(x => x.SelectedDeviceAddress == request.deviceAddress && x.TransactionAckStatus == 5) != null && connected && !packetSent)
                {
                    byte[] sendData = TransferService.Core.Models.SerenityMessage.CreateVGSDeviceActivation(true);
                    Packet packet = transferService.GetPacket(DeviceEndpointType.AuthenticationService, sendData, true);
                    await transferService.SendCommand(request.deviceAddress, packet);
                    packetSent = true;
                }

                awaitCounter++;
                await Task.Delay(1000);
            }

            // If no ack arrives within the wait, the reply reports failure.
            TransferService.VirtualChannel.Models.Models.VGSDeviceActivationReply message = new TransferService.VirtualChannel.Models.Models.VGSDeviceActivationReply() { ContextId = request.ContextId, Success = false };
            if (ActivationResponse != null)
            {
                message = new TransferService.VirtualChannel.Models.Models.VGSDeviceActivationReply() { ContextId = request.ContextId, Success = ActivationResponse.Status == 0 };
            }
            WriteMessage(message);
        }

        /// <summary>
        /// Handles every packet the transport reports. Each packet is buffered and pushed to the
        /// channel, and then, for tracked devices on the non-companion transport, the reply is
        /// matched to the next step of the device exchange.
        /// </summary>
        private async void PacketNotification(PacketReceivedArgs e)
        {
            Packet packet = e.Packet;
            ulong deviceAddress = e.DeviceAddress;

            List<byte> deviceMessageData = null;
            TransferService.Core.Models.MessageBase messageBase = null;
            if (packet != null)
            {
                // Frames are ordered by FrameId and joined, and only PacketLength bytes are kept,
                // which drops trailing bytes in the last frame. For example, two 20-byte frames
                // with PacketLength 33 yield 33 bytes.
                deviceMessageData = packet.ListFrames.OrderBy(x => x.FrameId).SelectMany(x => x.FrameData).Take((int)packet.ControlFrameHeader.PacketLength).ToList();
                messageBase = TransferService.Core.Models.MessageBaseHelper.UnpackMessage<TransferService.Core.Models.MessageBase>(deviceMessageData.ToArray());

                TransferService.VirtualChannel.Models.Models.DevicePacket devicePacket = new TransferService.VirtualChannel.Models.Models.DevicePacket() { deviceAddress = deviceAddress, added = DateTime.UtcNow.Ticks, packet = packet };
                lock (ReceivedPacketsLock) { ReceivedPackets.Add(devicePacket); }
                // ContextId -1 marks this as an unsolicited push rather than a reply to a
                // CheckPackets request. The same packet also stays in ReceivedPackets for later
                // polls.
                TransferService.VirtualChannel.Models.Models.CheckPacketsReply message = new TransferService.VirtualChannel.Models.Models.CheckPacketsReply() { ContextId = -1, connected = true, packets = new List<TransferService.VirtualChannel.Models.Models.DevicePacket>() { devicePacket }, Success = true };
                WriteMessage(message);
            }

            VirtualChannelDevice virtualChannelDevice = VirtualChannelDevices.FirstOrDefault(x => x.SelectedDeviceAddress == deviceAddress);

            // Device exchange logic runs only for tracked devices while the BluetoothLE transport
            // is active. Any packet from such a device refreshes its activity timestamp.
            if (virtualChannelDevice != null && !useSerenityCompanion)
            {
                virtualChannelDevice.lastActivityDate = DateTime.Now;

                // A null packet gives a null endpoint type, which matches no case.
                switch (packet?.ControlFrameHeader?.EndpointType)
                {
                    case DeviceEndpointType.AuthenticationService:
                        Logger.Info($"Message Type: {messageBase?.MessageType}");
                        // Authentication replies are acted on only when MSeq equals the current
                        // MessageSequenceNumber.
                        if (messageBase != null && messageBase.MSeq == TransferService.Core.Models.MessageBaseHelper.MessageSequenceNumber)
                        {
                                switch (messageBase.MessageType)
                                {
                                    case TransferService.Core.Models.MessageBase.GetTransactionStateAckType:
                                        TransferService.Core.Models.GetTransactionStateAck getTransactionStateAck = TransferService.Core.Models.MessageBaseHelper.UnpackMessage<TransferService.Core.Models.GetTransactionStateAck>(deviceMessageData.ToArray());

                                        // Stops the retry timer, logs the round-trip time for
                                        // assisted devices, and stores the status that the
                                        // ChangePin and VGSDeviceActivation loops wait for.
                                        virtualChannelDevice.getTransactionStateTimer.Stop();
                                        string message = $"Get Transaction State Status: {(TransferService.Core.Enum.VeroCardAckType)getTransactionStateAck.Status}";
                                        if (virtualChannelDevice.IsAssisted)
                                        {
                                            double duration = (DateTime.Now - virtualChannelDevice.getTransactionStateTimerStarted).TotalMilliseconds;
                                            message = $"{message} in {duration}ms";
                                        }
                                        Logger.Info(message);
                                        virtualChannelDevice.TransactionAckStatus = getTransactionStateAck.Status;

                                        // Statuses 0, 1, 4, 5 and 6 end the polling. Any other
                                        // status makes an assisted device ask again after one
                                        // second.
                                        switch (getTransactionStateAck.Status)
                                        {
                                            case 0:
                                            case 1:
                                            case 4:
                                            case 5:
                                            case 6:
                                                break;

                                            default:
                                                if (virtualChannelDevice.IsAssisted)
                                                {
                                                    await Task.Delay(1000);
                                                    virtualChannelDevice.getTransactionStateTimer.Start();
                                                    virtualChannelDevice.getTransactionStateTimerStarted = DateTime.Now;
                                                    Packet transactionStatePacket = transferService.GetPacket(DeviceEndpointType.AuthenticationService, TransferService.Core.Models.SerenityMessage.CreateGetTransactionState(), true);
                                                    await transferService.SendCommand(deviceAddress, transactionStatePacket);
                                                }
                                                break;
                                        }
                                        break;

                                    case TransferService.Core.Models.MessageBase.GetWindowsCredentialsAckType:
                                    case TransferService.Core.Models.MessageBase.UnlockWindowsCredentialsAckType:
                                        TransferService.Core.Models.GetWindowsCredentialsResponse getWindowsCredentialsAck = TransferService.Core.Models.MessageBaseHelper.UnpackMessage<TransferService.Core.Models.GetWindowsCredentialsResponse>(deviceMessageData.ToArray());
                                        // Statuses 11, 13 and 10 all lead to a transaction-state
                                        // query one second later. Other statuses send nothing.
                                        if (getWindowsCredentialsAck.Status == 11 || getWindowsCredentialsAck.Status == 13)
                                        {
                                            await Task.Delay(1000);
                                            virtualChannelDevice.getTransactionStateTimer.Start();
                                            virtualChannelDevice.getTransactionStateTimerStarted = DateTime.Now;
                                            Packet transactionStatePacket = transferService.GetPacket(DeviceEndpointType.AuthenticationService, TransferService.Core.Models.SerenityMessage.CreateGetTransactionState(), true);
                                            await transferService.SendCommand(deviceAddress, transactionStatePacket);
                                        }
                                        else if (getWindowsCredentialsAck.Status == 10)
                                        {
                                            await Task.Delay(1000);
                                            virtualChannelDevice.getTransactionStateTimer.Start();
                                            virtualChannelDevice.getTransactionStateTimerStarted = DateTime.Now;
                                            Packet transactionStatePacket = transferService.GetPacket(DeviceEndpointType.AuthenticationService, TransferService.Core.Models.SerenityMessage.CreateGetTransactionState(), true);
                                            await transferService.SendCommand(deviceAddress, transactionStatePacket);
                                        }
                                        // Any credentials ack ends the login, whatever its status,
                                        // so transport switching resumes.
                                        loginInProgress = false;
                                        break;

                                    case TransferService.Core.Models.MessageBase.GetDeviceActivationAckType:

                                        // Stores the ack and its status, and clearing
                                        // AwaitingVerocardResponse ends the VGSDeviceActivation
                                        // wait loop (and any ChangePin wait running at the same
                                        // time).
                                        DeviceActivationAck deviceActivationAck = TransferService.Core.Models.MessageBaseHelper.UnpackMessage<TransferService.Core.Models.DeviceActivationAck>(deviceMessageData.ToArray());
                                        virtualChannelDevice.TransactionAckStatus = deviceActivationAck.Status;
                                        ActivationResponse = deviceActivationAck;
                                        if (deviceActivationAck.Status != 0)
                                        {
                                            Logger.Error($"{nameof(DeviceActivationAck)} {Convert.ToString((TransferService.Core.Enum.VeroCardResponseCodeType)deviceActivationAck.Status)}");
                                        }
                                        AwaitingVerocardResponse = false;
                                        break;

                                    case TransferService.Core.Models.MessageBase.GetChangePINResponseType:

                                        // Stores the response and clears the shared wait flag,
                                        // ending the ChangePin loop.
                                        ChangePINResponse changePINResponse = TransferService.Core.Models.MessageBaseHelper.UnpackMessage<TransferService.Core.Models.ChangePINResponse>(deviceMessageData.ToArray());
                                        ChangePinResponse = changePINResponse;

                                        if (changePINResponse.Status != 0)
                                        {
                                            Logger.Error($"{nameof(ChangePINResponse)} {Convert.ToString((TransferService.Core.Enum.VeroCardResponseCodeType)changePINResponse.Status)}");
                                        }
                                        AwaitingVerocardResponse = false;
                                        break;
                                }
                        }
                        else
                        {
                            // A mismatch is logged only when the packet carried a positive
                            // sequence number; unmatched packets are otherwise ignored.
                            if (messageBase?.MSeq > 0)
                            {
                                Logger.Error($"Sequence number does not match, expected {TransferService.Core.Models.MessageBaseHelper.MessageSequenceNumber} but got {messageBase.MSeq}");
                            }
                        }
                        break;

                    // Discovery replies are handled whenever messageBase parsed; there is no
                    // sequence check on this endpoint.
                    case DeviceEndpointType.SerenityDeviceDiscoveryService:
                        Logger.Info($"Message Type: {messageBase?.MessageType}");
                        if (messageBase != null)
                        {
                            switch (messageBase.MessageType)
                                {
                                    case TransferService.Core.Models.MessageBase.GetDiscoveryEndpointAckType:
                                        TransferService.Core.Models.GetDiscoveryEndpointAck getDiscoveryEndpointAck = TransferService.Core.Models.MessageBaseHelper.UnpackMessage<TransferService.Core.Models.GetDiscoveryEndpointAck>(deviceMessageData.ToArray());

                                        // The ack stops the discovery retry timer, and assisted
                                        // devices log the time since the request was sent.
                                        virtualChannelDevice.getDiscoveryEndpointTimer.Stop();
                                        string message = $"Get Discovery Endpoint";
                                        if (virtualChannelDevice.IsAssisted)
                                        {
                                            double duration = (DateTime.Now - virtualChannelDevice.getDiscoveryEndpointTimerStarted).TotalMilliseconds;
                                            message = $"{message}: {duration}ms";
                                        }
                                        Logger.Info(message);
                                        if (getDiscoveryEndpointAck != null)
                                        {
                                            List<int> listEndpoints = getDiscoveryEndpointAck.GetListEndpoints(deviceMessageData.ToArray());

                                            // Only when the endpoint list holds both 4 and 7, and
                                            // the device is assisted with a negative
                                            // TransactionAckStatus, does a transaction-state query
                                            // follow.
                                            if (listEndpoints.Contains(4) && listEndpoints.Contains(7))
                                            {
                                                if (virtualChannelDevice.TransactionAckStatus < 0 && virtualChannelDevice.IsAssisted)
                                                {
                                                    virtualChannelDevice.getTransactionStateTimer.Start();
                                                    virtualChannelDevice.getTransactionStateTimerStarted = DateTime.Now;
                                                    Packet transactionStatePacket = transferService.GetPacket(DeviceEndpointType.AuthenticationService, TransferService.Core.Models.SerenityMessage.CreateGetTransactionState(), true);
                                                    await transferService.SendCommand(deviceAddress, transactionStatePacket);
                                                }
                                            }
                                        }

                                        break;

                                    // The versioned ack is handled the same way as the plain
                                    // discovery ack.
                                    case TransferService.Core.Models.MessageBase.GetDiscoveryEndpointVersionAckType:
                                        TransferService.Core.Models.GetDiscoveryEndpointVersionAck getDiscoveryEndpointVersionAck = TransferService.Core.Models.MessageBaseHelper.UnpackMessage<TransferService.Core.Models.GetDiscoveryEndpointVersionAck>(deviceMessageData.ToArray());

                                        virtualChannelDevice.getDiscoveryEndpointTimer.Stop();
                                        string versionMessage = $"Get Discovery Endpoint with Version";
                                        if (virtualChannelDevice.IsAssisted)
                                        {
                                            double duration = (DateTime.Now - virtualChannelDevice.getDiscoveryEndpointTimerStarted).TotalMilliseconds;
                                            versionMessage = $"{versionMessage}: {duration}ms";
                                        }
                                        Logger.Info(versionMessage);
                                        if (getDiscoveryEndpointVersionAck != null)
                                        {
                                            List<int> listEndpoints = getDiscoveryEndpointVersionAck.GetListEndpoints(deviceMessageData.ToArray());

                                            if (listEndpoints.Contains(4) && listEndpoints.Contains(7))
                                            {
                                                if (virtualChannelDevice.TransactionAckStatus < 0 && virtualChannelDevice.IsAssisted)
                                                {
                                                    virtualChannelDevice.getTransactionStateTimer.Start();
                                                    virtualChannelDevice.getTransactionStateTimerStarted = DateTime.Now;
                                                    Packet transactionStatePacket = transferService.GetPacket(DeviceEndpointType.AuthenticationService, TransferService.Core.Models.SerenityMessage.CreateGetTransactionState(), true);
                                                    await transferService.SendCommand(deviceAddress, transactionStatePacket);
                                                }
                                            }
                                        }

                                        break;
                                }
                            }
                        else
                        {
                            // Reached when messageBase is null, so the logged MSeq is empty.
                            Logger.Error($"Sequence number does not match, expected {TransferService.Core.Models.MessageBaseHelper.MessageSequenceNumber} but got {messageBase?.MSeq}");
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Reacts to session and web-service notifications for tracked devices; notifications for
        /// untracked addresses are ignored.
        /// </summary>
        private async void DeviceNotification(NotificationArgs e)
        {
            NotificationType notificationType = e.NotificationType;
            ulong deviceAddress = e.DeviceAddress;

            VirtualChannelDevice virtualChannelDevice = VirtualChannelDevices.FirstOrDefault(x => x.SelectedDeviceAddress == deviceAddress);
            if (virtualChannelDevice != null)
            {
                switch (notificationType)
                {
                    case NotificationType.DeviceSessionStatusActive:
                        Logger.Debug("NotificationType.DeviceSessionStatusActive");

                        // An active session restarts discovery only if the device reports as
                        // connected. RejoiningSession raises the retry threshold in
                        // RetryDiscoveryNotification to 10.
                        bool connected = await transferService.IsDeviceConnected(deviceAddress);

                        Logger.Debug($"connected {connected}");
                        if (connected)
                        {
                            virtualChannelDevice.getDiscoveryEndpointTimer.Start();
                            virtualChannelDevice.getDiscoveryEndpointTimerStarted = DateTime.Now;
                            virtualChannelDevice.RejoiningSession = true;
                            virtualChannelDevice.IsConnected = true;
                            var discoveryEndpointType = WebServiceAvailable ? TransferService.Core.Enum.DiscoveryEndpointType.WebService : TransferService.Core.Enum.DiscoveryEndpointType.NoSignal;
                            Packet packet = transferService.GetPacket(DeviceEndpointType.SerenityDeviceDiscoveryService, TransferService.Core.Models.SerenityMessage.CreateGetDiscoveryEndpoint((int)discoveryEndpointType), true);
                            await transferService.SendCommand(deviceAddress, packet);
                        }
                        break;

                    case NotificationType.DeviceSessionStatusClosed:
                        // A closed session stops discovery retries and marks the record as
                        // disconnected.
                        virtualChannelDevice.getDiscoveryEndpointTimer.Stop();
                        virtualChannelDevice.RejoiningSession = false;
                        virtualChannelDevice.IsConnected = false;
                        break;

                    case NotificationType.WebServiceActive:
                        // Only the connection flag is set; no request is sent.
                        virtualChannelDevice.IsConnected = true;
                        break;
                }
            }
        }
    }
}
