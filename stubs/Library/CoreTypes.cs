// Stand-in for DorlaDex's transfer-service core library (DorlaDex.Common.TransferService.Core and
// TransferService.Core), which cannot be had: the types and members that the plug-in uses.
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Models;

namespace DorlaDex.Common.TransferService.Core.Enum
{
    public enum CommsType { BluetoothLE, SerenityCompanion }

    public enum DeviceEndpointType { SerenityDeviceDiscoveryService = 1, AuthenticationService = 4 }

    public enum NotificationType { DeviceSessionStatusActive, DeviceSessionStatusClosed, WebServiceActive }
}

namespace DorlaDex.Common.TransferService.Core.Models
{
    public class ServiceConfig
    {
        public string TerminalServiceEndpoint { get; set; }
        public string TerminalActivateServiceEndpoint { get; set; }
    }

    public class DeviceInfo
    {
        public string Name { get; set; }
        public ulong Address { get; set; }
    }

    public class ControlFrameHeader
    {
        public DeviceEndpointType EndpointType { get; set; }
        /// <summary>Length of the message that the frames carry, without any control frame.</summary>
        public int PacketLength { get; set; }
    }

    public class Frame
    {
        public int FrameId { get; set; }
        public byte[] FrameData { get; set; }
    }

    public class Packet
    {
        public ControlFrameHeader ControlFrameHeader { get; set; }
        public List<Frame> ListFrames { get; set; } = new List<Frame>();
    }

    public class PacketReceivedArgs
    {
        public Packet Packet { get; set; }
        public ulong DeviceAddress { get; set; }
    }

    public class NotificationArgs
    {
        public NotificationType NotificationType { get; set; }
        public ulong DeviceAddress { get; set; }
    }
}

namespace TransferService.Core.Enum
{
    public enum DiscoveryEndpointType { WebService = 0, NoSignal = 1 }

    /// <summary>Transaction states that a card reports.</summary>
    public enum VeroCardAckType { Ready = 0, Complete = 1, AwaitingUser = 2, Processing = 3, Cancelled = 4, NotActivated = 5, Locked = 6 }

    public enum VeroCardResponseCodeType { Success = 0, Failed = 1, InvalidState = 2 }
}

namespace TransferService.Core.Interfaces
{
    public interface IServiceConfig
    {
    }

    public delegate void DeviceNotificationHandler(NotificationArgs e);
    public delegate void PacketNotificationHandler(PacketReceivedArgs e);

    public interface ITransferService
    {
        bool IsActive { get; set; }
        event DeviceNotificationHandler DeviceNotification;
        event PacketNotificationHandler PacketNotification;

        CommsType GetCommsType();
        Task EnableAdapter();
        Task DisableAdapter();
        Task<bool> GetAdapterStatus();
        Task<string> GetBluetoothAdapterAddress();
        Task<bool> IsBluetoothLowEnergySupported();
        void ResetAdapterStatus();
        Task StartScanning(bool clear);
        Task StopScanning();
        bool IsScanning();
        void ShowPairedDevices(bool showPairedDevices);
        Task<List<DeviceInfo>> GetAvailableDevices(bool showPairedDevices);
        Task<List<DeviceInfo>> GetPairedDevices();
        Task<List<DeviceInfo>> GetDevicesForServiceUUID();
        DeviceInfo GetDeviceInfoFromAddress(ulong deviceAddress);
        Task<bool> ConnectToDevice(ulong deviceAddress, int maxWaitSeconds, bool reconnect, CancellationToken cancellationToken, bool failOnSkipScan);
        bool IsConnected(ulong deviceAddress);
        Task<bool> IsDeviceConnected(ulong deviceAddress);
        bool IsDeviceConnecting(ulong deviceAddress);
        Task<DeviceInfo> GetConnectedDeviceInfo(ulong deviceAddress);
        Task DisconnectDevice(ulong deviceAddress);
        Packet GetPacket(DeviceEndpointType endpointType, byte[] buffer, bool validCRC);
        Task<bool> SendCommand(ulong deviceAddress, Packet packet);
        Task<bool> SendCommand(ulong deviceAddress, byte[] buffer);
        Task<bool> SendStatus(ulong deviceAddress, byte[] buffer);
        void EnableMessaging(bool enable);
        List<string> GetCommandHistory(ulong deviceAddress);
        int GetRXMaxFrameSize();
        int GetTXMaxFrameSize();
    }
}
