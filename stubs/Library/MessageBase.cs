// Stand-in for the card protocol messages of DorlaDex's transfer-service core library
// (TransferService.Core.Models), which cannot be had. The layout below is this stand-in's own.
//
// Message byte layout, used for packing (SerenityMessage), unpacking (MessageBaseHelper) and by the
// simulated card:
//   bytes 0-1  MessageType, unsigned 16-bit little-endian
//   bytes 2-3  MSeq, unsigned 16-bit little-endian; an answer echoes the MSeq of its request
//   bytes 4-   body:
//     GetDiscoveryEndpoint, GetDiscoveryEndpointVersion   [discovery endpoint type]
//     VGSDeviceActivation                                [1 = activate]
//     GetTransactionState, GetWindowsCredentials (4002),
//     UnlockWindowsCredentials (4004)                    nothing
//     GetDiscoveryEndpointAck                            [count] [endpoint] x count
//     GetDiscoveryEndpointVersionAck                     [version] [count] [endpoint] x count
//     every other ack                                    [status]
using System.Collections.Generic;
using System.Linq;

namespace TransferService.Core.Models
{
    public class MessageBase
    {
        public const int GetDiscoveryEndpointType = 1000;
        public const int GetDiscoveryEndpointAckType = 1001;
        public const int GetDiscoveryEndpointVersionType = 1002;
        public const int GetDiscoveryEndpointVersionAckType = 1003;
        public const int GetTransactionStateType = 4000;
        public const int GetTransactionStateAckType = 4001;
        public const int GetWindowsCredentialsType = 4002;
        public const int GetWindowsCredentialsAckType = 4003;
        public const int UnlockWindowsCredentialsType = 4004;
        public const int UnlockWindowsCredentialsAckType = 4005;
        public const int VGSDeviceActivationType = 4006;
        public const int GetDeviceActivationAckType = 4007;
        public const int GetChangePINResponseType = 4009;

        public const int BodyOffset = 4;

        public int MessageType { get; set; }
        public int MSeq { get; set; }

        protected internal virtual void Unpack(byte[] data)
        {
            MessageType = data[0] | data[1] << 8;
            MSeq = data[2] | data[3] << 8;
        }
    }

    public abstract class StatusMessage : MessageBase
    {
        public int Status { get; set; }

        protected internal override void Unpack(byte[] data)
        {
            base.Unpack(data);
            Status = data[BodyOffset];
        }
    }

    public class GetTransactionStateAck : StatusMessage { }
    public class GetWindowsCredentialsResponse : StatusMessage { }
    public class DeviceActivationAck : StatusMessage { }
    public class ChangePINResponse : StatusMessage { }

    public class GetDiscoveryEndpointAck : MessageBase
    {
        protected virtual int CountOffset => BodyOffset;

        public List<int> GetListEndpoints(byte[] data)
        {
            return data.Skip(CountOffset + 1).Take(data[CountOffset]).Select(x => (int)x).ToList();
        }
    }

    public class GetDiscoveryEndpointVersionAck : GetDiscoveryEndpointAck
    {
        protected override int CountOffset => BodyOffset + 1;
    }

    public static class MessageBaseHelper
    {
        private static readonly object sequenceLock = new object();

        /// <summary>MSeq of the last message that SerenityMessage created.</summary>
        public static int MessageSequenceNumber { get; private set; }

        public static T UnpackMessage<T>(byte[] data) where T : MessageBase, new()
        {
            T message = new T();
            message.Unpack(data);
            return message;
        }

        public static byte[] PackMessage(int messageType, int mSeq, params byte[] body)
        {
            return new[] { (byte)messageType, (byte)(messageType >> 8), (byte)mSeq, (byte)(mSeq >> 8) }.Concat(body).ToArray();
        }

        internal static int NextSequenceNumber()
        {
            lock (sequenceLock)
            {
                // 1 to 65535, so a sequenced message never carries 0.
                MessageSequenceNumber = MessageSequenceNumber % 0xFFFF + 1;
                return MessageSequenceNumber;
            }
        }
    }

    public static class SerenityMessage
    {
        public static byte[] CreateGetDiscoveryEndpoint(int discoveryEndpointType)
        {
            return Create(MessageBase.GetDiscoveryEndpointType, (byte)discoveryEndpointType);
        }

        public static byte[] CreateGetDiscoveryEndpoint1000(int discoveryEndpointType)
        {
            return Create(MessageBase.GetDiscoveryEndpointVersionType, (byte)discoveryEndpointType);
        }

        public static byte[] CreateGetTransactionState()
        {
            return Create(MessageBase.GetTransactionStateType);
        }

        public static byte[] CreateVGSDeviceActivation(bool activate)
        {
            return Create(MessageBase.VGSDeviceActivationType, (byte)(activate ? 1 : 0));
        }

        private static byte[] Create(int messageType, params byte[] body)
        {
            return MessageBaseHelper.PackMessage(messageType, MessageBaseHelper.NextSequenceNumber(), body);
        }
    }
}
