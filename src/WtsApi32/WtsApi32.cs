using System;
using System.Runtime.InteropServices;

using RDPUINT32 = System.UInt32;
using RDPUINT16 = System.UInt16;
using RDPUINT8 = System.Byte;

namespace SerenityVirtualChannel.Plugin.WtsApi32
{
    #region Delegates

    //
    // function prototype definitions for exposed functions
    //
    public delegate ChannelReturnCodes VirtualChannelInitDelegate(
        ref IntPtr initHandle,
        ChannelDef[] channels,
        int channelCount,
        int versionRequested,
        [MarshalAs(UnmanagedType.FunctionPtr)] ChannelInitEventDelegate channelInitEventProc);

    /// <summary>
    /// channelName is marshalled as ANSI and must match a name registered through ChannelDef at
    /// init. That field holds 8 characters including the terminator, so names are at most 7.
    /// </summary>
    public delegate ChannelReturnCodes VirtualChannelOpenDelegate(
            IntPtr initHandle,
            ref Int32 openHandle,
            [MarshalAs(UnmanagedType.LPStr)] String channelName,
            [MarshalAs(UnmanagedType.FunctionPtr)] ChannelOpenEventDelegate channelOpenEventProc);


    public delegate ChannelReturnCodes VirtualChannelCloseDelegate(int openHandle);

    /// <summary>
    /// userData is handed back to the open callback with WriteComplete or WriteCanceled for this
    /// write. A zero dataLength gives ZeroLength.
    /// </summary>
    public delegate ChannelReturnCodes VirtualChannelWriteDelegate(
            Int32 openHandle,
            byte[] data,
            uint dataLength,
            byte[] userData);
              
    //
    // function prototype definitions for dvc callbacks
    //
    public delegate void ChannelInitEventDelegate(
        IntPtr initHandle,
        ChannelEvents Event,
        [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] Byte[] data,
        int dataLength
        );

    /// <summary>
    /// data is a raw pointer that is only valid during the callback, so copy dataLength bytes
    /// before returning. totalLength is the size of the whole message, and dataFlags mark which
    /// chunk this is. Keep a reference to any delegate passed as a callback, or the collector can
    /// free it while native code still calls it.
    /// </summary>
    public delegate void ChannelOpenEventDelegate(
       int openHandle,
       ChannelEvents Event,
       IntPtr data,
       int dataLength,
       uint totalLength,
       ChannelFlags dataFlags
    );

    #endregion //delegates

    #region types
    /// <summary>
    /// Values match the native event codes. 0 to 4 go to the init callback, and 10 to 12 to the
    /// open callback.
    /// </summary>
    public enum ChannelEvents
    {
        Initialized = 0,
        Connected = 1,
        V1Connected = 2,
        Disconnected = 3,
        Terminated = 4,
        DataReceived = 10,
        WriteComplete = 11,
        WriteCanceled = 12,
    }

    /// <summary>
    /// chanel definitions
    /// </summary>
    public struct ChannelDef
    {
        /// <summary>
        /// name of the virtual channel
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public String name;

        /// <summary>
        /// RDP opetions
        /// </summary>
        public ChannelOptions options;
    };


    /// <summary>
    /// supported channel option
    /// </summary>
    [Flags]
    public enum ChannelOptions : uint
    {
        /// <summary>
        /// Bit masks passed to native code. Combine them with |, and do not renumber.
        /// </summary>
        Initialized = 0x80000000,
        EncryptRDP = 0x40000000,
        EncryptSC = 0x20000000,
        EncryptCS = 0x10000000,
        PriorityHigh = 0x08000000,
        PriorityMedium = 0x04000000,
        PriorityLow = 0x02000000,
        CompressRDP = 0x00800000,
        Compress = 0x00400000,
        ShowProtocol = 0x00200000,
    }

    /// <summary>
    /// Numeric values mirror the native return codes and must not change.
    /// </summary>
    public enum ChannelReturnCodes
    {
        Ok = 0,                       /// Operation was succesfull
        AlreadyInitialized = 1,       /// The virtual channel has already been initailzied
        NotInitialized = 2,           /// The virtual channel is not initialized
        AlreadyConnected = 3,         /// The virtual channel is already connected
        NotConnected = 4,             /// The virtual channel is not connected
        TooManyChanels = 5,           /// Too many channels mentioned in the channel definition array during initialization.
        BadChannel = 6,               /// The channel name was not registered during initialization.
        BadChannelHandle = 7,         /// The channeHandle name is not valid.
        NoBuffer = 8,                 /// There is no buffer associated with the open end.
        BadInitHandle = 9,            /// The init handle (initHandle parameter in VirtualChannelInit function) is not valid.
        NotOpen = 10,                 /// The virutal channel has not been opended in the session.
        BadProc = 11,
        NoMemory = 12,                /// There is no memory resourses to complete the operation.
        UnknownChannelName = 13,      /// The channel name passed into VirtualChannelOpen() is invalid.
        AlreadyOpen = 14,             /// Attempt to open the virtual channel again for a given session is not possible.
        NotInVirtualchannelEntry = 15,/// Must have either VirtualChannelInit() or VirtualChannelOpen() before calling this function.
        NullData = 16,                /// (null) pData parameter passed in. This is not allowed.
        ZeroLength = 17,              /// Zero length requested to be written. Length must be non zero.
    }

    /// <summary>
    /// channel flags
    /// </summary>
    [Flags]
    public enum ChannelFlags
    {
        First = 0x01,
        Last = 0x02,
        /// <summary>
        /// Only is First | Last, so a message that fits in one chunk carries both bits. Middle is
        /// 0, which makes HasFlag(Middle) always true. Test for a middle chunk with (flags &amp;
        /// Only) == 0.
        /// </summary>
        Only = 0x03,
        Middle = 0x00,
        Fail = 0x100,
        ShowProtocol = 0x00000010,
        Suspend = 0x00000020,
        Resume = 0x00000040,
    }

    /// <summary>
    /// The entry-point table that the RDP client hands to VirtualChannelEntry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ChannelEntryPoints
    {
        public RDPUINT32 Size;
        public RDPUINT32 ProtocolVersion;
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public VirtualChannelInitDelegate VirtualChannelInit;
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public VirtualChannelOpenDelegate VirtualChannelOpen;
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public VirtualChannelCloseDelegate VirtualChannelClose;
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public VirtualChannelWriteDelegate VirtualChannelWrite;
    }

    #endregion //Types
}
