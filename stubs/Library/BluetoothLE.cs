// Stand-in for DorlaDex's Bluetooth LE transport (DorlaDex.Common.TransferService.BluetoothLE), which
// drives a real adapter and real VeroCards. Here both are simulated: the cards in range, whether each
// is paired, the transaction state each starts in, the adapter's address and its frame sizes come
// from ble-devices.json beside this assembly, or from the file that SERENITY_BLE_DEVICES names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Models;
using Newtonsoft.Json;
using TransferService.Core.Interfaces;
using TransferService.Core.Models;

namespace DorlaDex.Common.TransferService.BluetoothLE.Utility
{
    public static class Utils
    {
        public static string ByteArrayToString(byte[] data)
        {
            return string.Concat(data.Select(x => x.ToString("X2")));
        }
    }
}

namespace DorlaDex.Common.TransferService.BluetoothLE
{
    /// <summary>A simulated VeroCard: answers each message the way the card's protocol asks.</summary>
    public class SimulatedCard
    {
        public string Name { get; set; }
        public ulong Address { get; set; }
        public bool Paired { get; set; }
        /// <summary>5: not activated yet; 0: activated and ready.</summary>
        public int TransactionState { get; set; }

        public DeviceInfo Info()
        {
            return new DeviceInfo() { Name = Name, Address = Address };
        }

        /// <summary>The card's answer to a bare message, with its MSeq echoed, or null for none.</summary>
        public byte[] Answer(byte[] message)
        {
            MessageBase request = MessageBaseHelper.UnpackMessage<MessageBase>(message);
            switch (request.MessageType)
            {
                case MessageBase.GetDiscoveryEndpointType:
                    return Reply(request, MessageBase.GetDiscoveryEndpointAckType, 2, 4, 7);
                case MessageBase.GetDiscoveryEndpointVersionType:
                    return Reply(request, MessageBase.GetDiscoveryEndpointVersionAckType, 1, 2, 4, 7);
                case MessageBase.GetTransactionStateType:
                    return Reply(request, MessageBase.GetTransactionStateAckType, (byte)TransactionState);
                case MessageBase.VGSDeviceActivationType:
                    if (TransactionState == 5)
                    {
                        TransactionState = 0;
                        return Reply(request, MessageBase.GetDeviceActivationAckType, 0);
                    }
                    // An activated card takes the same command as the start of a PIN change.
                    return TransactionState == 0
                        ? Reply(request, MessageBase.GetChangePINResponseType, 0)
                        : Reply(request, MessageBase.GetDeviceActivationAckType, (byte)global::TransferService.Core.Enum.VeroCardResponseCodeType.InvalidState);
                case MessageBase.GetWindowsCredentialsType:
                    return Reply(request, MessageBase.GetWindowsCredentialsAckType, 0);
                case MessageBase.UnlockWindowsCredentialsType:
                    return Reply(request, MessageBase.UnlockWindowsCredentialsAckType, 0);
            }
            return null;
        }

        private static byte[] Reply(MessageBase request, int messageType, params byte[] body)
        {
            return MessageBaseHelper.PackMessage(messageType, request.MSeq, body);
        }
    }

    public class SimulatedSetup
    {
        public string AdapterAddress { get; set; }
        public int RXMaxFrameSize { get; set; }
        public int TXMaxFrameSize { get; set; }
        public List<SimulatedCard> Devices { get; set; } = new List<SimulatedCard>();
    }

    public class TransferServiceImpl : ITransferService
    {
        public const string DevicesFileVariable = "SERENITY_BLE_DEVICES";
        public const int ControlFrameLength = 7;
        private const int ConnectMilliseconds = 300;
        private const int AnswerMilliseconds = 50;

        private readonly SimulatedSetup setup;
        private readonly object stateLock = new object();
        private readonly HashSet<ulong> connected = new HashSet<ulong>();
        private readonly HashSet<ulong> connecting = new HashSet<ulong>();
        // Links that were up when the adapter went off, restored when it comes back on.
        private readonly HashSet<ulong> suspended = new HashSet<ulong>();
        private readonly List<SimulatedCard> found = new List<SimulatedCard>();
        private readonly Dictionary<ulong, List<string>> commandHistory = new Dictionary<ulong, List<string>>();
        private bool adapterOn = true;
        private bool scanning = false;
        private bool showPaired = false;
        private bool messaging = true;

        public bool IsActive { get; set; }
        public event DeviceNotificationHandler DeviceNotification;
        public event PacketNotificationHandler PacketNotification;

        public TransferServiceImpl()
        {
            string path = Environment.GetEnvironmentVariable(DevicesFileVariable);
            if (string.IsNullOrEmpty(path))
            {
                // CodeBase: the assembly's own folder, also where a test runner shadow-copies it.
                path = Path.Combine(Path.GetDirectoryName(new Uri(typeof(TransferServiceImpl).Assembly.CodeBase).LocalPath), "ble-devices.json");
            }
            setup = JsonConvert.DeserializeObject<SimulatedSetup>(File.ReadAllText(path));
        }

        public virtual CommsType GetCommsType() => CommsType.BluetoothLE;

        public Task EnableAdapter()
        {
            List<ulong> restored;
            lock (stateLock)
            {
                adapterOn = true;
                restored = suspended.ToList();
                connected.UnionWith(restored);
                suspended.Clear();
            }
            restored.ForEach(x => Notify(NotificationType.DeviceSessionStatusActive, x));
            return Task.CompletedTask;
        }

        public Task DisableAdapter()
        {
            List<ulong> closed;
            lock (stateLock)
            {
                adapterOn = false;
                scanning = false;
                closed = connected.ToList();
                suspended.UnionWith(closed);
                connected.Clear();
            }
            closed.ForEach(x => Notify(NotificationType.DeviceSessionStatusClosed, x));
            return Task.CompletedTask;
        }

        public Task<bool> GetAdapterStatus() => Task.FromResult(adapterOn);

        public Task<string> GetBluetoothAdapterAddress() => Task.FromResult(setup.AdapterAddress);

        public Task<bool> IsBluetoothLowEnergySupported() => Task.FromResult(true);

        /// <summary>Forgets what scans have found and stops scanning.</summary>
        public void ResetAdapterStatus()
        {
            lock (stateLock)
            {
                scanning = false;
                found.Clear();
            }
        }

        /// <summary>Finds the cards in range, the paired ones only while they are shown.</summary>
        public Task StartScanning(bool clear)
        {
            lock (stateLock)
            {
                if (adapterOn)
                {
                    scanning = true;
                    if (clear)
                    {
                        found.Clear();
                    }
                    found.AddRange(setup.Devices.Where(x => (showPaired || !x.Paired) && !found.Contains(x)));
                }
            }
            return Task.CompletedTask;
        }

        public Task StopScanning()
        {
            scanning = false;
            return Task.CompletedTask;
        }

        public bool IsScanning() => scanning;

        public void ShowPairedDevices(bool showPairedDevices)
        {
            showPaired = showPairedDevices;
        }

        public Task<List<DeviceInfo>> GetAvailableDevices(bool showPairedDevices)
        {
            lock (stateLock)
            {
                return Task.FromResult(InRange(found.Where(x => showPairedDevices || !x.Paired)));
            }
        }

        public Task<List<DeviceInfo>> GetPairedDevices() => Task.FromResult(InRange(setup.Devices.Where(x => x.Paired)));

        public Task<List<DeviceInfo>> GetDevicesForServiceUUID() => Task.FromResult(InRange(setup.Devices));

        public DeviceInfo GetDeviceInfoFromAddress(ulong deviceAddress) => Find(deviceAddress)?.Info();

        /// <summary>
        /// Fails for an unknown card, with the adapter off, or, with failOnSkipScan, for an unpaired
        /// card that no scan has found. The link takes a moment, during which the card is connecting.
        /// </summary>
        public async Task<bool> ConnectToDevice(ulong deviceAddress, int maxWaitSeconds, bool reconnect, CancellationToken cancellationToken, bool failOnSkipScan)
        {
            SimulatedCard card = Find(deviceAddress);
            lock (stateLock)
            {
                if (card == null || !adapterOn || (failOnSkipScan && !card.Paired && !found.Contains(card)))
                {
                    return false;
                }
                if (connected.Contains(deviceAddress))
                {
                    return true;
                }
                connecting.Add(deviceAddress);
            }

            await Task.Delay(ConnectMilliseconds);

            lock (stateLock)
            {
                connecting.Remove(deviceAddress);
                if (adapterOn)
                {
                    connected.Add(deviceAddress);
                }
                return adapterOn;
            }
        }

        public bool IsConnected(ulong deviceAddress)
        {
            lock (stateLock)
            {
                return connected.Contains(deviceAddress);
            }
        }

        public Task<bool> IsDeviceConnected(ulong deviceAddress) => Task.FromResult(IsConnected(deviceAddress));

        public bool IsDeviceConnecting(ulong deviceAddress)
        {
            lock (stateLock)
            {
                return connecting.Contains(deviceAddress);
            }
        }

        public Task<DeviceInfo> GetConnectedDeviceInfo(ulong deviceAddress) => Task.FromResult(IsConnected(deviceAddress) ? Find(deviceAddress).Info() : null);

        public Task DisconnectDevice(ulong deviceAddress)
        {
            lock (stateLock)
            {
                connected.Remove(deviceAddress);
                suspended.Remove(deviceAddress);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The control frame (endpoint type, message length as 16-bit little-endian, CRC-32 of the
        /// message or zeros), then the message, split into frames of the TX frame size.
        /// </summary>
        public Packet GetPacket(DeviceEndpointType endpointType, byte[] buffer, bool validCRC)
        {
            if (buffer == null || buffer.Length == 0)
            {
                return null;
            }
            byte[] controlFrame = new byte[ControlFrameLength];
            controlFrame[0] = (byte)endpointType;
            controlFrame[1] = (byte)buffer.Length;
            controlFrame[2] = (byte)(buffer.Length >> 8);
            if (validCRC)
            {
                BitConverter.GetBytes(System.IO.Hashing.Crc32.HashToUInt32(buffer)).CopyTo(controlFrame, 3);
            }
            return MakePacket(endpointType, controlFrame.Concat(buffer).ToArray(), buffer.Length, setup.TXMaxFrameSize);
        }

        public Task<bool> SendCommand(ulong deviceAddress, Packet packet)
        {
            byte[] data = packet.ListFrames.OrderBy(x => x.FrameId).SelectMany(x => x.FrameData).ToArray();
            return Task.FromResult(Send(deviceAddress, data, data.Skip(ControlFrameLength).ToArray()));
        }

        public Task<bool> SendCommand(ulong deviceAddress, byte[] buffer) => Task.FromResult(Send(deviceAddress, buffer, buffer));

        public Task<bool> SendStatus(ulong deviceAddress, byte[] buffer) => Task.FromResult(Send(deviceAddress, buffer, null));

        public void EnableMessaging(bool enable)
        {
            messaging = enable;
        }

        public List<string> GetCommandHistory(ulong deviceAddress)
        {
            lock (stateLock)
            {
                return commandHistory.TryGetValue(deviceAddress, out List<string> history) ? history.ToList() : new List<string>();
            }
        }

        public int GetRXMaxFrameSize() => setup.RXMaxFrameSize;

        public int GetTXMaxFrameSize() => setup.TXMaxFrameSize;

        private SimulatedCard Find(ulong deviceAddress) => setup.Devices.FirstOrDefault(x => x.Address == deviceAddress);

        private List<DeviceInfo> InRange(IEnumerable<SimulatedCard> cards) => adapterOn ? cards.Select(x => x.Info()).ToList() : new List<DeviceInfo>();

        /// <summary>
        /// Records what goes out to a connected card and hands the message to it; its answer comes
        /// back a moment later on another thread, unless messaging is off.
        /// </summary>
        private bool Send(ulong deviceAddress, byte[] sent, byte[] message)
        {
            lock (stateLock)
            {
                if (!connected.Contains(deviceAddress))
                {
                    return false;
                }
                if (!commandHistory.ContainsKey(deviceAddress))
                {
                    commandHistory[deviceAddress] = new List<string>();
                }
                commandHistory[deviceAddress].Add(Utility.Utils.ByteArrayToString(sent));
            }

            byte[] answer = message == null ? null : Find(deviceAddress).Answer(message);
            if (answer != null)
            {
                Task.Run(async () =>
                {
                    await Task.Delay(AnswerMilliseconds);
                    if (messaging && IsActive && IsConnected(deviceAddress))
                    {
                        int messageType = MessageBaseHelper.UnpackMessage<MessageBase>(answer).MessageType;
                        DeviceEndpointType endpointType = messageType == MessageBase.GetDiscoveryEndpointAckType || messageType == MessageBase.GetDiscoveryEndpointVersionAckType ? DeviceEndpointType.SerenityDeviceDiscoveryService : DeviceEndpointType.AuthenticationService;
                        PacketNotification?.Invoke(new PacketReceivedArgs() { Packet = MakePacket(endpointType, answer, answer.Length, setup.RXMaxFrameSize), DeviceAddress = deviceAddress });
                    }
                });
            }
            return true;
        }

        private void Notify(NotificationType notificationType, ulong deviceAddress)
        {
            if (IsActive)
            {
                DeviceNotification?.Invoke(new NotificationArgs() { NotificationType = notificationType, DeviceAddress = deviceAddress });
            }
        }

        private static Packet MakePacket(DeviceEndpointType endpointType, byte[] data, int packetLength, int frameSize)
        {
            Packet packet = new Packet() { ControlFrameHeader = new ControlFrameHeader() { EndpointType = endpointType, PacketLength = packetLength } };
            for (int i = 0; i * frameSize < data.Length; i++)
            {
                packet.ListFrames.Add(new Frame() { FrameId = i, FrameData = data.Skip(i * frameSize).Take(frameSize).ToArray() });
            }
            return packet;
        }
    }
}
