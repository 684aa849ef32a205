// Stand-in for DorlaDex's virtual channel message library (TransferService.VirtualChannel.Models),
// which cannot be had: the JSON messages of the channel, with the fields that the plug-in reads and
// sets. Each message's Type is the name of its class.
using System.Collections.Generic;
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using TransferService.VirtualChannel.Models.Enum;

namespace TransferService.VirtualChannel.Models.Enum
{
    public enum MessageType
    {
        AvailableDevicesRequest, AvailableDevicesReply,
        ChangeBluetoothStateRequest, ChangeBluetoothStateReply,
        ChangePinRequest, ChangePinReply,
        CheckPacketsRequest, CheckPacketsReply,
        ConnectRequest, ConnectReply,
        DisconnectRequest, DisconnectReply,
        EnableMessagingRequest, EnableMessagingReply,
        GetBluetoothAdapterAddressRequest, GetBluetoothAdapterAddressReply,
        GetBluetoothStateRequest, GetBluetoothStateReply,
        GetCommandHistoryRequest, GetCommandHistoryReply,
        GetConnectedDeviceInfoRequest, GetConnectedDeviceInfoReply,
        GetDeviceFromAddressRequest, GetDeviceFromAddressReply,
        GetDevicesForServiceUUIDRequest, GetDevicesForServiceUUIDReply,
        GetPacketRequest, GetPacketReply,
        GetPairedDevicesRequest, GetPairedDevicesReply,
        GetRXMaxFrameSizeRequest, GetRXMaxFrameSizeReply,
        GetTXMaxFrameSizeRequest, GetTXMaxFrameSizeReply,
        IsBluetoothLowEnergySupportedRequest, IsBluetoothLowEnergySupportedReply,
        IsConnectedRequest, IsConnectedReply,
        IsDeviceConnectedRequest, IsDeviceConnectedReply,
        IsDeviceConnectingRequest, IsDeviceConnectingReply,
        IsScanningRequest, IsScanningReply,
        PingRequest, PingResponse,
        ResetAdapterStatusRequest, ResetAdapterStatusReply,
        SendCommandRequest, SendCommandReply,
        SendStatusRequest, SendStatusReply,
        ShowPairedDevicesRequest, ShowPairedDevicesReply,
        StartScanRequest, StartScanReply,
        StopScanRequest, StopScanReply,
        VGSDeviceActivationRequest, VGSDeviceActivationReply,
    }
}

namespace TransferService.VirtualChannel.Models.Models
{
    public class VirtualChannelMessageBase
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public MessageType Type { get; set; }
        public int ContextId { get; set; }
        public bool Success { get; set; }

        public VirtualChannelMessageBase()
        {
            System.Enum.TryParse(GetType().Name, out MessageType type);
            Type = type;
        }
    }

    public static class VirtualChannelMessageBaseHelper
    {
        /// <summary>The message of the class that the JSON's Type names (a name or its number), filled from the JSON.</summary>
        public static VirtualChannelMessageBase GetMessageFromType(string json)
        {
            MessageType type = (MessageType)System.Enum.Parse(typeof(MessageType), JObject.Parse(json).Value<string>("Type"));
            System.Type messageClass = typeof(VirtualChannelMessageBase).Assembly.GetType($"{typeof(VirtualChannelMessageBase).Namespace}.{type}");
            return (VirtualChannelMessageBase)JsonConvert.DeserializeObject(json, messageClass);
        }
    }

    public class DevicePacket
    {
        public ulong deviceAddress { get; set; }
        /// <summary>UTC ticks of the time the packet came in.</summary>
        public long added { get; set; }
        public Packet packet { get; set; }
    }

    public class AvailableDevicesRequest : VirtualChannelMessageBase { public bool showPairedDevices { get; set; } }
    public class AvailableDevicesReply : VirtualChannelMessageBase { public List<DeviceInfo> AvailableDevices { get; set; } }
    public class ChangeBluetoothStateRequest : VirtualChannelMessageBase { public bool bluetoothState { get; set; } }
    public class ChangeBluetoothStateReply : VirtualChannelMessageBase { }
    public class ChangePinRequest : VirtualChannelMessageBase { public ulong deviceAddress { get; set; } }
    public class ChangePinReply : VirtualChannelMessageBase { }
    public class CheckPacketsRequest : VirtualChannelMessageBase { public ulong deviceAddress { get; set; } public long lastRequested { get; set; } }
    public class CheckPacketsReply : VirtualChannelMessageBase { public bool connected { get; set; } public List<DevicePacket> packets { get; set; } }
    public class ConnectRequest : VirtualChannelMessageBase
    {
        public ulong deviceAddress { get; set; }
        public bool sendDiscoveryMessage { get; set; }
        public bool reconnect { get; set; }
        public int maxWaitTimeSeconds { get; set; }
        public bool failOnSkipScan { get; set; }
    }
    public class ConnectReply : VirtualChannelMessageBase { public bool Connected { get; set; } }
    public class DisconnectRequest : VirtualChannelMessageBase { public ulong deviceAddress { get; set; } }
    public class DisconnectReply : VirtualChannelMessageBase { }
    public class EnableMessagingRequest : VirtualChannelMessageBase { public bool enable { get; set; } }
    public class EnableMessagingReply : VirtualChannelMessageBase { }
    public class GetBluetoothAdapterAddressRequest : VirtualChannelMessageBase { }
    public class GetBluetoothAdapterAddressReply : VirtualChannelMessageBase { public string AdapterAddress { get; set; } }
    public class GetBluetoothStateRequest : VirtualChannelMessageBase { }
    public class GetBluetoothStateReply : VirtualChannelMessageBase { public bool bluetoothState { get; set; } }
    public class GetCommandHistoryRequest : VirtualChannelMessageBase { public ulong deviceAddress { get; set; } }
    public class GetCommandHistoryReply : VirtualChannelMessageBase { public List<string> CommandHistory { get; set; } }
    public class GetConnectedDeviceInfoRequest : VirtualChannelMessageBase { public ulong deviceAddress { get; set; } }
    public class GetConnectedDeviceInfoReply : VirtualChannelMessageBase { public DeviceInfo device { get; set; } }
    public class GetDeviceFromAddressRequest : VirtualChannelMessageBase { public ulong deviceAddress { get; set; } }
    public class GetDeviceFromAddressReply : VirtualChannelMessageBase { public DeviceInfo device { get; set; } }
    public class GetDevicesForServiceUUIDRequest : VirtualChannelMessageBase { }
    public class GetDevicesForServiceUUIDReply : VirtualChannelMessageBase { public List<DeviceInfo> availableDevices { get; set; } }
    public class GetPacketRequest : VirtualChannelMessageBase
    {
        public DeviceEndpointType endpointType { get; set; }
        public byte[] buffer { get; set; }
        public bool validCRC { get; set; }
    }
    public class GetPacketReply : VirtualChannelMessageBase { public Packet packet { get; set; } }
    public class GetPairedDevicesRequest : VirtualChannelMessageBase { }
    public class GetPairedDevicesReply : VirtualChannelMessageBase { public List<DeviceInfo> PairedDevices { get; set; } }
    public class GetRXMaxFrameSizeRequest : VirtualChannelMessageBase { }
    public class GetRXMaxFrameSizeReply : VirtualChannelMessageBase { public int OverrideRXMTULength { get; set; } }
    public class GetTXMaxFrameSizeRequest : VirtualChannelMessageBase { }
    public class GetTXMaxFrameSizeReply : VirtualChannelMessageBase { public int OverrideTXMTULength { get; set; } }
    public class IsBluetoothLowEnergySupportedRequest : VirtualChannelMessageBase { }
    public class IsBluetoothLowEnergySupportedReply : VirtualChannelMessageBase { public bool IsSupported { get; set; } }
    public class IsConnectedRequest : VirtualChannelMessageBase { public ulong deviceAddress { get; set; } }
    public class IsConnectedReply : VirtualChannelMessageBase { public bool isConnected { get; set; } }
    public class IsDeviceConnectedRequest : VirtualChannelMessageBase { public ulong deviceAddress { get; set; } }
    public class IsDeviceConnectedReply : VirtualChannelMessageBase { public bool isDeviceConnected { get; set; } }
    public class IsDeviceConnectingRequest : VirtualChannelMessageBase { public ulong deviceAddress { get; set; } }
    public class IsDeviceConnectingReply : VirtualChannelMessageBase { public bool isDeviceConnecting { get; set; } }
    public class IsScanningRequest : VirtualChannelMessageBase { }
    public class IsScanningReply : VirtualChannelMessageBase { public bool isScanning { get; set; } }
    public class PingRequest : VirtualChannelMessageBase { }
    public class PingResponse : VirtualChannelMessageBase { public string version { get; set; } }
    public class ResetAdapterStatusRequest : VirtualChannelMessageBase { }
    public class ResetAdapterStatusReply : VirtualChannelMessageBase { }
    public class SendCommandRequest : VirtualChannelMessageBase
    {
        public ulong deviceAddress { get; set; }
        /// <summary>A packet made by GetPacket; when absent, buffer holds the bare message.</summary>
        public Packet packet { get; set; }
        public byte[] buffer { get; set; }
    }
    public class SendCommandReply : VirtualChannelMessageBase { }
    public class SendStatusRequest : VirtualChannelMessageBase { public ulong deviceAddress { get; set; } public byte[] buffer { get; set; } }
    public class SendStatusReply : VirtualChannelMessageBase { }
    public class ShowPairedDevicesRequest : VirtualChannelMessageBase { public bool showPairedDevices { get; set; } }
    public class ShowPairedDevicesReply : VirtualChannelMessageBase { }
    public class StartScanRequest : VirtualChannelMessageBase { public bool ShowPairedDevices { get; set; } public bool Clear { get; set; } }
    public class StartScanReply : VirtualChannelMessageBase { }
    public class StopScanRequest : VirtualChannelMessageBase { }
    public class StopScanReply : VirtualChannelMessageBase { }
    public class VGSDeviceActivationRequest : VirtualChannelMessageBase { public ulong deviceAddress { get; set; } }
    public class VGSDeviceActivationReply : VirtualChannelMessageBase { }
}
