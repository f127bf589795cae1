/*
 * Defines the contract for a client of an RP1210 vehicle-network adapter, along with the status
 * codes, command and configuration identifiers, and packed structures that cross the native
 * boundary. Members of IRP1210 report outcomes as short return codes instead of throwing. A caller
 * that wants exceptions passes a code to the validation helpers, which raise an RP1210Exception
 * carrying that code. Each enum is backed by the integer width of the value it supplies, and each
 * struct uses sequential layout with Pack = 1 so its fields sit back to back with no padding.
 */
using System;
using System.Runtime.InteropServices;

namespace Pelroria.RP1210.Communication
{
    public interface IRP1210
    {
        /// <summary>
        /// The short result is either a client id or an error code, so judge it with
        /// IsConnectReturnCodeValid rather than comparing it with NoErrors, since success here
        /// yields an id and not RP1210_SUCCESS.
        /// </summary>
        short Connect(IntPtr hwnd, short deviceId, string protocol, Int32 txBufferSize, Int32 rxBufferSize, AppPacketizingStatus packetizingIncomingMessages);
        Boolean IsConnected { get; }
        short ClientId { get; }
        short Disconnect();

        /// <summary>
        /// messageSize is a short, so one call can describe at most 32,767 bytes even when the
        /// array is longer.
        /// </summary>
        short SendMessage(Byte[] message, short messageSize, TransmitNotifyStatus notifyStatusOnTx, BlockStatus blockOnSend);
        /// <summary>
        /// The array is passed by ref, so an implementation may hand back a different array;
        /// bufferSize states how much room the caller offers.
        /// </summary>
        short ReadMessage(ref Byte[] message, short bufferSize, BlockStatus blockOnRead);

        /// <summary>
        /// The enum overload covers the named commands; the short overload accepts any number,
        /// including ones RP1210SendCommands does not list.
        /// </summary>
        short SendCommand(RP1210SendCommands commandNumber, ref Byte[] buffer, short size);
        short SendCommand(short commandNumber, ref Byte[] buffer, short size);

        short ReadSerialNumber(out string serialNumberString);
        void ReadVersion(out string fpchDllMajorVersion, out string fpchDllMinorVersion, out string fpchApiMajorVersion, out string fpchApiMinorVersion);
        short ReadDetailedVersion(out string fpchApiVersionInf, out string fpchDllVersionInfo, out string fpchFirmwareVersionInfo);
        short GetErrorMsg(short errorCode, out string fpchDescription);
        /// <summary>
        /// subErrorCode is ref so that a second code can be written back alongside the description.
        /// </summary>
        short GetLastErrorMsg(short errorCode, ref Int32 subErrorCode, out string fpchDescription);
        short GetHardwareStatus(ref Byte[] buffer, short bufferSize, BlockStatus blockOnRequest);

        short IoctlFastInit(Byte[] input, ref Byte[] output);
        short IoctlFiveBaud(Byte[] input, ref Byte[] output);
        /// <summary>
        /// The array overloads let one call carry several parameter and value pairs; the Get
        /// variants take ref so results land in the caller's structs.
        /// </summary>
        short IoctlSetConfig(SCONFIG input);
        short IoctlSetConfig(SCONFIG[] input);
        short IoctlGetConfig(ref SCONFIG input);
        short IoctlGetConfig(ref SCONFIG[] input);
        short IoctlEolConfig(ref Byte[] input, ref Byte[] output);
        short IoctlGetPinVoltage(ref PIN_VOLTAGE pinVoltage);

        /// <summary>
        /// The RP1210 error message for a return code.
        /// </summary>
        string GetErrorText(short returnCode);
        /// <summary>
        /// True for a client id; otherwise throws an <see cref="RP1210Exception"/> with the error text.
        /// </summary>
        bool IsConnectReturnCodeValid(short returnCode);
        /// <summary>
        /// True for RP1210_SUCCESS; otherwise throws an <see cref="RP1210Exception"/> with the error text.
        /// </summary>
        bool IsSendCommandReturnCodeValid(short commandNumber, short returnCode);
    }

    /// <summary>
    /// An RP1210 call that returned an error code.
    /// </summary>
    public class RP1210Exception : Exception
    {
        public RP1210Exception(short returnCode, string message) : base(message)
        {
            ReturnCode = returnCode;
        }

        /// <summary>
        /// The raw code is kept here, apart from the message text, so handlers can branch on it,
        /// for example by casting it to RP1210ErrorCodes.
        /// </summary>
        public short ReturnCode { get; }
    }

    public enum J1708Modes : short
    {
        Raw = 0,
        Converted = 1
    }

    public enum MessageReceiveStatus : short
    {
        Off = 0,
        On = 1
    }

    /// <summary>
    /// Backed by short so a return value can be cast straight to this enum; NoErrors is 0 and the
    /// rest lie in separate ranges with gaps, so not every short in between names a code.
    /// </summary>
    public enum RP1210ErrorCodes : short
    {
        NoErrors = 0,
        DllNotInitialized = 128,
        InvalidClientId = 129,
        ClientAlreadyConnected = 130,
        ClientAreaFull = 131,
        FreeMemory = 132,
        NotEnoughMemory = 133,
        InvalidDevice = 134,
        DeviceInUse = 135,
        InvalidProtocol = 136,
        TxQueueFull = 137,
        TxQueueCorrupt = 138,
        RxQueueFull = 139,
        RxQueueCorrupt = 140,
        MessageTooLong = 141,
        HardwareNotResponding = 142,
        CommandNotSupported = 143,
        InvalidCommand = 144,
        TxMessageStatus = 145,
        AddressClaimFailed = 146,
        CannotSetPriority = 147,
        ClientDisconnected = 148,
        ConnectNotAllowed = 149,
        ChangeModeFailed = 150,
        BusOff = 151,
        CouldNotTxAddressClaimed = 152,
        AddressLost = 153,
        CodeNotFound = 154,
        BlockNotAllowed = 155,
        MultipleClientsConnected = 156,
        AddressNeverClaimed = 157,
        WindowHandleRequired = 158,
        MessageNotSent = 159,
        MaxNotifyExceeded = 160,
        MaxFiltersExceeded = 161,
        HardwareStatusChange = 162,
        /// <summary>
        /// The codes from here on are not contiguous; 203, for example, has no member.
        /// </summary>
        IniFileNotInWinDir = 202,
        IniSectionNotFound = 204,
        IniKeyNotFound = 205,
        InvalidKeyString = 206,
        DeviceNotSupported = 207,
        InvalidPortParam = 208,
        CommandTimedOut = 213,
        OsNotSupported = 220,
        CommandQueueIsFull = 222,
        CannotSetCanBaudrate = 224,
        CannotClaimBroadcastAddress = 225,
        OutOfAddressResources = 226,
        AddressReleaseFailed = 227,
        CommDeviceInUse = 230,
        DataLinkConflict = 441,
        AdapterNotResponding = 453,
        CanBaudSetNonstandard = 454,
        MultipleConnectionsNotAllowedNow = 455,
        J1708BaudSetNonstandard = 456,
        J1939BaudSetNonstandard = 457,
        ISO15765BaudSetNonstandard = 458,
        InvalidIoctlId = 600,
        NullParameter = 601,
        HardwareNotSupported = 602,
        CannotDetermineBaudRate = 603,
        ErrAdapterBufferFull = 749
    }

    /// <summary>
    /// Backed by int; the first group of identifiers lies below 0x00010000, and the group starting
    /// at GetBusStats begins at that value.
    /// </summary>
    public enum RP1210IoctlCommands : int
    {
        GetConfig = 0x00000001,
        SetConfig = 0x00000002,
        FiveBaudInit = 0x00000004,
        FastInit = 0x00000005,
        ISO9141KLineOnly = 0x00000006,
        GetBusStats = 0x00010000,
        ClearBusStats = 0x00010001,
        EOLConfig = 0x00010002,
        GetPinVoltage = 0x00010010
    }

    /// <summary>
    /// Members are not in numeric order: W0 is 0x19 yet follows P4_MIN at 0x0C, while W1 is 0x0E,
    /// so match by value, not position. These are int while SCONFIG.Parameter is UInt32, so storing
    /// one needs a cast.
    /// </summary>
    public enum RP1210IoctlConfigs : int
    {
        DATA_RATE = 0x0000_0001,
        P1_MIN = 0x0000_0006,
        P3_MIN = 0x0000_000A,
        P4_MIN = 0x0000_000C,
        W0 = 0x0000_0019,
        W1 = 0x0000_000E,
        W2 = 0x0000_000F,
        W3 = 0x0000_0010,
        W4 = 0x0000_0011,
        W5 = 0x0000_0012,
        TIDLE = 0x0000_0013,
        TINIL = 0x0000_0014,
        TWUP = 0x0000_0015,
        PARITY = 0x0000_0016,
        FIVE_BAUD_MOD = 0x0000_0021,
        J1962_PINS = 0x0000_8001,
        J1939_PINS = 0x0000_803D,
        J1708_PINS = 0x0000_803E,
        CURRENT_CABLE_ID = 0x0001_0000,
        CAN_TERMINATING_RESISTOR = 0x0001_0001,
        FW_APP_CRC = 0x0001_0002,
        BLUETOOTH_PAIRING_MODE = 0x0001_0003,
        DEVICE_RESET = 0x0001_0004,
        DB26_PINS = 0x0001_0010,
        LED_SETTINGS = 0x0002_0001,
        DOIP_TEST_MODE = 0x0002_0002,
        DOIP_TEST_RESULTS = 0x0002_0003,
        L_LINE_TEST_RESULTS = 0x0002_0004,
        SELF_TEST_MODE = 0x0002_0005,
        SELF_TEST_RESULTS = 0x0002_0006,
        IO_TEST = 0x0002_0007,
        BLUETOOTH_TEST = 0x0002_0008
    }

    /// <summary>
    /// Backed by short to match SendCommand's commandNumber. Declaration order is not numeric
    /// order: SetBlockTimeout (0xD7) and SetJ1708Baud (0x131) come before FlushTxRxBuffers (0x27).
    /// </summary>
    public enum RP1210SendCommands : short
    {
        ResetDevice = 0x0000,
        SetAllFilterStatesToPass = 0x0003,
        SetMessageFilteringForJ1939 = 0x0004,
        SetMessageFilteringForCAN = 0x0005,
        SetMessageFilteringForJ1708 = 0x0007,
        SetMessageFilteringForJ1850 = 0x0008,
        SetMessageFilteringForISO15765 = 0x0009,
        GenericDriverCommand = 0x000E,
        SetJ1708Mode = 0x000F,
        EchoTransmittedMessages = 0x0010,
        SetAllFiltersStatesToDiscard = 0x0011,
        SetMessageReceive = 0x0012,
        ProtectJ1939Address = 0x0013,
        SetBroadcastForJ1708 = 0x0014,
        SetBroadcastForCAN = 0x0015,
        SetBroadcastForJ1939 = 0x0016,
        SetBroadcastForJ1850 = 0x0017,
        SetJ1708FilterType = 0x0018,
        SetJ1939FilterType = 0x0019,
        SetCANFilterType = 0x001A,
        SetJ1939InterpacketTime = 0x001B,
        SetMaxErrorMsgSize = 0x001C,
        DisallowFurtherConnections = 0x001D,
        SetJ1850FilterType = 0x001E,
        ReleaseJ1939Address = 0x001F,
        SetISO15765FilterType = 0x0020,
        SetBroadcastForISO15765 = 0x0021,
        SetISO15765FlowControl = 0x0022,
        ClearISO15765FlowControl = 0x0023,
        SetJ1939Baud = 0x0025,
        SetISO15765Baud = 0x0026,
        SetBlockTimeout = 0x00D7,
        SetJ1708Baud = 0x0131,
        FlushTxRxBuffers = 0x0027,
        SetBroadcastForKwp2000 = 0x0029,
        SetBroadcastForISO9141 = 0x002A,
        GetProtocolConnectionSpeed = 0x002D,
        SetISO9141KWP2000Mode = 0x002E,
        SetCANBaud = 0x002F,
        GetWirelessState = 0x0030,
        EnterSerialDownloaderMode = 0x012F,
        GetWlanModuleType = 0x0134
    }

    /// <summary>
    /// Short-backed, matching the type SendMessage takes for notifyStatusOnTx.
    /// </summary>
    public enum TransmitNotifyStatus : short
    {
        NoNotify = 0,
        Notify = 1
    }

    /// <summary>
    /// Backed by byte, so each value occupies a single byte when cast or marshaled.
    /// </summary>
    public enum Iso9141KLineOnly : byte
    {
        KOnly = 0x00,
        LOnly = 0x01,
        Both = 0x02
    }

    /// <summary>
    /// Parameter and Value are each marshaled as a 4-byte unsigned integer, giving an 8-byte
    /// struct, so an SCONFIG array lays out as consecutive 8-byte pairs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SCONFIG
    {
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 Parameter;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 Value;
    }

    /// <summary>
    /// Same 8-byte shape as SCONFIG, with the first field named ParameterID.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SSTATUS
    {
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 ParameterID;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 Value;
    }

    /// <summary>
    /// With Pack = 1 there is no alignment padding: PinBase is at offset 0, MessageCode at 1 and
    /// PinVoltage at 5, for 7 bytes in total rather than the 12 a default layout would use.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PIN_VOLTAGE
    {
        [MarshalAs(UnmanagedType.U1)]
        public byte PinBase;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 MessageCode;
        /// <summary>
        /// A raw 16-bit unsigned value, so the reading can range from 0 to 65,535.
        /// </summary>
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 PinVoltage;
    }
}
