/*
 * Drives a service link to a controller over CAN or USB. Outgoing requests are 8-byte packets
 * whose first byte holds a packet type in its high nibble and a size, sequence number or flow
 * status in its low nibble; they are handed to CANCommunication or USBCommunication, and replies
 * are decoded by the nested CAN and USB classes. Received single frames update LED states, motor
 * readings, parameter values and request/response flags, while first and consecutive frames
 * rebuild longer read-by-ID replies in a shared buffer. The send-side handlers record the last
 * service ID sent and arm the flags, so most requests count as answered only when the matching
 * reply SID arrives, and callers poll the SID…Res properties. Log playback pushes recorded lines
 * through the same USB receive path, so parsing and events behave as they do on a live link.
 */
using System;
using ZalveLix._Utility;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using LEDPanelControl;
using System.Threading;
using LanlaTro;
using ZalveLix.Classes;
using CANDefinition;
using System.Diagnostics;
using System.Text;
using System.Windows.Controls;
using LogFilePlayBack;
using static LED.LEDControl;
namespace ZalveLix
{
    /// <summary>
    /// One instance owns the transport object, the transport-specific SELNEBEXInterface, the
    /// bootloader and every parsed data set. The nested CAN and USB classes read and write this
    /// class's private fields directly, so those fields are state shared between the sending side,
    /// the receiving side and the parsers.
    /// </summary>
    public class SELNEBEXModule
    {
        #region CONSTANTS

#pragma warning disable 169, 551
        /// <summary>
        /// Routine IDs as hex text. In this class they are only read back through the RID*
        /// properties. A caller passes one as RoutineIDHexString, and the first two bytes that
        /// Utility.HexStringToByteArray returns become packet bytes 3 and 4 of a routine-control
        /// request.
        /// </summary>
        const string mRIDEraseMemory = "0xFF00";
        const string mRIDResetCounter = "0xFFEC";
        const string mRIDCheckProgrammingDependency = "0xFF01";
        const string mRIDMotorMessage = "0xFEED";
        const string mRIDLEDMessage = "0xFEEE";
        const string mRIDSystemCycle = "0xFEEF";

        /// <summary>
        /// CAN_NewMessageReceived parses only frames carrying the controller or handheld-tool ID
        /// and ignores the rest, apart from echoing them through NewDataReceived. CreateNewCANFrame
        /// stamps the PC service tool ID on every outgoing frame.
        /// </summary>
        const ushort CANID_SELNEBEX_CONTROLLER = 0x7F0;
        const ushort CANID_SELNEBEX_HANDHELDTOOL = 0x7F1;
        const ushort CANID_SELNEBEX_PCSERVICETOOL = 0x7F2;

        /// <summary>
        /// Both transports use 8-byte packets. New outgoing packets are allocated at this size and
        /// zero-filled. The receive handlers use it as the upper bound when copying
        /// consecutive-frame payload bytes 1 to 7.
        /// </summary>
        const int CAN_PACKETSIZE = 8;
        const int USB_PACKETSIZE = 8;

        private byte GeneralReject = 0x10;
        private byte ServiceNotSupported = 0x11;
        private byte SubFunctionNotSupported = 0x12;
        private byte IncorrectMessageLengthOrInvalidFormat = 0x13;
        private byte ResponseTooLong = 0x14;
        private byte BusyRepeatRequest = 0x21;
        private byte ConditionNotCorrect = 0x22;
        private byte RequsetSequenceError = 0x24;
        private byte FailurePreventsExecutionOfRequestedAction = 0x26;
        private byte RequestOutOfRange = 0x27;
        /// <summary>
        /// Each reply SID is its request SID plus 0x40. For example, read-by-ID is 0x22 + 0x40 =
        /// 0x62. The receive handlers compare packet byte 1 of a single frame, or byte 2 of a first
        /// frame, against these reply values.
        /// </summary>
        public const byte SID_TESTER_PRESENT_REQ = 0x3E;
        public const byte SID_TESTER_PRESENT_RES = (byte)(SID_TESTER_PRESENT_REQ + 0x40);
        public const byte SID_DIAGNOSTIC_SESSION_REQ = 0x10;
        public const byte SID_DIAGNOSTIC_SESSION_RES = (byte)(SID_DIAGNOSTIC_SESSION_REQ + 0x40);
        public const byte SID_ECU_RESET_REQ = 0x11;
        public const byte SID_ECU_RESET_RES = (byte)(SID_ECU_RESET_REQ + 0x40);
        public const byte SID_CLEAR_DIAGNOSTIC_INFO_REQ = 0x14;
        public const byte SID_CLEAR_DIAGNOSTIC_INFO_RES = (byte)(SID_CLEAR_DIAGNOSTIC_INFO_REQ + 0x40);
        public const byte SID_READ_DATA_BY_ID_REQ = 0x22;
        public const byte SID_READ_DATA_BY_ID_RES = (byte)(SID_READ_DATA_BY_ID_REQ + 0x40);
        public const byte SID_WRITE_DATA_BY_ID_REQ = 0x2E;
        public const byte SID_WRITE_DATA_BY_ID_RES = (byte)(SID_WRITE_DATA_BY_ID_REQ + 0x40);
        public const byte SID_ROUTINE_CONTROL_REQ = 0x31;
        public const byte SID_ROUTINE_CONTROL_RES = (byte)(SID_ROUTINE_CONTROL_REQ + 0x40);
        public const byte SID_PROGRAM_DOWNLOAD_REQ = 0x34;
        public const byte SID_PROGRAM_DOWNLOAD_RES = (byte)(SID_PROGRAM_DOWNLOAD_REQ + 0x40);
        public const byte SID_DATA_TRANSFER_REQ = 0x36;
        public const byte SID_DATA_TRANSFER_RES = (byte)(SID_DATA_TRANSFER_REQ + 0x40);
        public const byte SID_DATA_TRANSFER_EXIT_REQ = 0x37;
        public const byte SID_DATA_TRANSFER_EXIT_RES = (byte)(SID_DATA_TRANSFER_EXIT_REQ + 0x40);
        public const byte SID_NEGATIVE_RESPONSE_CODE = 0x7F;
        /// <summary>
        /// These service IDs have no +0x40 partner. RAMP_MOTOR_DATA and LED_DATA route received
        /// single frames to ParseMotorData and ParseLEDDataFast. READ_EEPROM_VALUE and
        /// SEND_EEPROM_VALUE are paired only in the USB receive handler. SET_DEFAULTS_IN_EEPROM is
        /// written by SetDefaultsInEEPROM with a literal header byte.
        /// </summary>
        public const byte SID_SET_DEFAULTS_IN_EEPROM = 0xE3;
        public const byte SID_WRITE_EEPROM_VALUE = 0xE6;
        public const byte SID_SEND_EEPROM_VALUE = 0xE7;
        public const byte SID_READ_EEPROM_VALUE = 0xE8;
        public const byte SID_RAMP_MOTOR_DATA = 0xF1;
        private const byte SID_LED_DATA = 0xF3;

        /// <summary>
        /// Request/response flag pairs. For tester present, diagnostic session, routine control,
        /// transfer exit, ECU reset, and read and write by ID, the sent-message handlers set Req
        /// true and Res false when the request goes out. The receive handlers reverse both flags
        /// when the reply SID arrives. Apart from tester present, the reply also needs mSIDSent to
        /// still hold the matching request SID.
        /// </summary>
        private bool mSIDTesterPresentReq = false;
        private bool mSIDTesterPresentRes = false;
        private bool mSIDDiagnosticSessionReq = false;
        private bool mSIDDiagnosticSessionRes = false;
        private bool mSIDRoutineControlReq = false;
        private bool mSIDRoutineControlRes = false;
        private bool mSIDDataTransferExitReq = false;
        private bool mSIDDataTransferExitRes = false;
        private bool mSIDECUResetReq = false;
        private bool mSIDECUResetRes = false;
        private bool mSIDReadDataByIDReq = false;
        private bool mSIDReadDataByIDRes = false;
        private bool mSIDWriteDataByIDReq = false;
        private bool mSIDWriteDataByIDRes = false;
        private bool mSIDClearDiagnosticInfoReq = false;
        private bool mSIDClearDiagnosticInfoRes = false;
        private bool mSIDProgramDownloadReq = false;
        private bool mSIDProgramDownloadRes = false;
        /// <summary>
        /// Unlike the other flags, these two can also be set through public properties. Only the
        /// USB handlers change them; the CAN handlers never touch them.
        /// </summary>
        private bool mSIDReadEEPROMValue = false;
        private bool mSIDSendEEPROMValue = false;
        private byte PositiveResponse;
        #endregion

        #region EVENTS
        public event ReviewLEDDataEventHandler NewReviewLEDData;
        public delegate void ReviewLEDDataEventHandler(object sender, LEDDataEventArgs e);

        public event ReviewLEDColorDataEventHandler NewReviewLEDColorData;
        public delegate void ReviewLEDColorDataEventHandler(object sender, LEDColorDataEventArgs e);

        public event ReviewMotorDataEventHandler NewReviewMotorData;
        public delegate void ReviewMotorDataEventHandler(object sender, MotorDataEventArgs e);

        public event BootloaderMessageEventHandler NewBootloaderMessage;
        public delegate void BootloaderMessageEventHandler(object sender, NewDataEventArgs e);

        /// <summary>
        /// Raised with null event arguments, so subscribers read LEDDataSet or the state properties
        /// such as RampIn and DoorOpen to see what changed.
        /// </summary>
        public event LEDDataEventHandler NewLEDData;
        public delegate void LEDDataEventHandler(object sender, LEDDataEventArgs e);

        public event LEDColorDataEventHandler NewLEDColorData;
        public delegate void LEDColorDataEventHandler(object sender, LEDColorDataEventArgs e);

        /// <summary>
        /// Carries the single ParamData whose Value was just rewritten, either by ParseParamData or
        /// by ParseParamDataForVIN once the VIN is assembled.
        /// </summary>
        public event ParamDataEventHandler NewParamData;
        public delegate void ParamDataEventHandler(object sender, ParamDataEventArgs e);

        public event MotorDataEventHandler NewMotorData;
        public delegate void MotorDataEventHandler(object sender, MotorDataEventArgs e);

        /// <summary>
        /// Both events carry the raw packet bytes, before any parsing, for every frame the handlers
        /// see. The USB receive path trims the payload to its length byte plus one. For text lines
        /// from log playback or the bootloader path, it fills NewDataEventArgs.Message instead.
        /// </summary>
        public event NewDataEventHandler NewDataReceived;
        public event NewDataEventHandler NewDataSent;
        public delegate void NewDataEventHandler(object sender, NewDataEventArgs e);

        public event FaultDataEventHandler NewFaultData;
        public delegate void FaultDataEventHandler(object sender, FaultDataEvenArgs e);

        /// <summary>
        /// Raised by AppendDataLog, and only when DataLog is true and no log playback is active.
        /// </summary>
        public event DataLogEventHandler NewDataLog;
        public delegate void DataLogEventHandler(object sender, string DataLogMsg);

        public event LogFileStateEventHandler NewLogFileState;
        public delegate void LogFileStateEventHandler(object sender, LogFileStatusArgs e);

        /// <summary>
        /// CAN forwards a lost connection as soon as the driver reports it. The USB class raises
        /// ConnectionLost once, after more than 5000 ms of repeated loss reports, and
        /// ConnectionReconnect on every reconnect report.
        /// </summary>
        public event ConnectionLostHandler ConnectionLost;
        public event ConnectionLostHandler ConnectionReconnect;

        public delegate void ConnectionLostHandler(object sender, EventArgs e);
        #endregion

        #region ENUMS
        public enum SELNEBEXSession
        {
            BootloaderReflash = 0,
            ReadData = 1,
            WriteData = 2,
            RoutineControl = 3
        }
        /// <summary>
        /// The value sits in the high nibble of packet byte 0. SingleFrame, FirstFrame,
        /// ConsecutiveFrame and FlowControlFrame therefore give header bytes 0x0_, 0x1_, 0x2_ and
        /// 0x3_. A received high nibble of 4 or more matches no case in the receive switches, so
        /// the packet is ignored.
        /// </summary>
        public enum PacketType
        {
            SingleFrame = 0, /* 4 bit / 0.5 byte */
            FirstFrame = 1, /* 4 bit (2 bit) / 1 byte */
            ConsecutiveFrame = 2, /* 4 bit / 0.5 byte */
            FlowControlFrame = 3 /* 4 bit / 0.5 byte */
        }
        /// <summary>
        /// Only DataTransfer advances a sequence counter in SetSeqNoForConsecutiveFrame. ParamData
        /// leaves the sequence nibble at 0.
        /// </summary>
        public enum MultiPacketDataType
        {
            ParamData = 0,
            DataTransfer = 1
        }
        /// <summary>
        /// The value goes in the low nibble of a flow-control frame. The receive handlers treat
        /// Continue as go, and Wait, Overflow or any other value as stop.
        /// </summary>
        public enum FlowStatus
        {
            Continue = 0,
            Wait = 1,
            Overflow = 2
        }
        public enum DiagnosticSessionType
        {
            NA = 0,
            ApplicationMode = 1,
            BootLoaderMode = 2

        }
        public enum ECUResetType
        {
            HardReset = 0x01,
            KeyOffOnReset = 0x02,
            SoftReset = 0x03
        }
        /// <summary>
        /// Cast directly into byte 2 of a routine-control request, so these numeric values are what
        /// goes on the wire.
        /// </summary>
        public enum RoutineControlType
        {
            StartRoutine = 0x01,
            StopRoutine = 0x02,
            RequestRoutineResults = 0x03
        }
        public enum CounterType
        {
            Ramp_Lifetime = 1,
            Ramp_Service = 2,
            Kneel_Lifetime = 3,
            Kneel_Service = 4
        }
        public enum MotorType
        {
            Ramp = 0,
            Kneel = 1
        }
        public enum MotorDirection
        {
            None = 0,
            Forward = 1,
            Reverse = 2
        }
        /// <summary>
        /// Raw stop-reason codes are turned into these names with Enum.GetName. A code with no
        /// member here, such as 0x09, gives null. ParseParamData replaces that null with "None",
        /// while ParseMotorData stores it as is.
        /// </summary>
        public enum MotorReasonsForStop
        {
            NoFault = 0x00,
            Overcurrent = 0x01,
            Buffer_Overflow = 0x02,
            Stopped_Short = 0x03,
            Stall = 0x04,
            Motor_Timeout = 0x05
        }
        public enum CycleInfo
        {
            None = 0x00,
            OverheadDashDoorSwitch = 0x01,
            BPillarSwitch = 0x02,
            KeyFob = 0x03,
            Halo = 0x04,
            ServiceTool = 0x05,
            RampOvercurrent = 0x06,
            Unknown = 0x07
        }
        public enum CycleState
        {
            Normal = 0x00,
            Interrupted = 0x01,
            Error = 0x02,
            Unknown = 0x03
        }
        /// <summary>
        /// Selects which transport CreateCommInterface builds and which one Connect, Start, Stop
        /// and Disconnect call. Serial is accepted by the enum, but CreateCommInterface and Connect
        /// throw for it.
        /// </summary>
        public enum LanlaTroType
        {
            CAN = 0,
            USB = 1,
            Serial = 2
        }
        #endregion

        #region PROPERTIES
        public byte TesterPresentReq_SID { get { return SID_TESTER_PRESENT_REQ; } }
        public byte TesterPresentRes_SID { get { return SID_TESTER_PRESENT_RES; } }
        /// <summary>
        /// Read-only to callers. These turn true in the receive handlers when a matching reply
        /// arrives, and most go false again when the next request of the same kind is reported
        /// sent.
        /// </summary>
        public bool SIDTesterPresentRes { get { return mSIDTesterPresentRes; } }
        public bool SIDReadDataByIDRes { get { return mSIDReadDataByIDRes; } }
        public bool SIDWriteDataByIDRes { get { return mSIDWriteDataByIDRes; } }
        public bool SIDRoutineControlRes { get { return mSIDRoutineControlRes; } }
        public bool SIDDiagnosticSessionRes { get { return mSIDDiagnosticSessionRes; } }
        public bool SIDProgramDownloadRes { get { return mSIDProgramDownloadRes; } }
        public bool SIDDataTransferExitRes { get { return mSIDDataTransferExitRes; } }
        public bool SIDECUResetRes { get { return mSIDECUResetRes; } }
        /// <summary>
        /// Writable so a caller can re-arm the EEPROM exchange. The USB send and receive handlers
        /// also overwrite both flags.
        /// </summary>
        public bool SIDReadEEPROMValue
        {
            get { return mSIDReadEEPROMValue; }
            set { mSIDReadEEPROMValue = value; }
        }
        public bool SIDSendEEPROMValue
        {
            get { return mSIDSendEEPROMValue; }
            set { mSIDSendEEPROMValue = value; }
        }
        
        public string RIDEraseMemory { get { return mRIDEraseMemory; } }
        public string RIDResetCounter { get { return mRIDResetCounter; } }
        public string RIDCheckProgrammingDependency { get { return mRIDCheckProgrammingDependency; } }
        public string RIDMotorMessage { get { return mRIDMotorMessage; } }
        public string RIDLEDMessage { get { return mRIDLEDMessage; } }
        public string RIDSystemCycle { get { return mRIDSystemCycle; } }
        /// <summary>
        /// Null until ParseParamDataForVIN has assembled and published all VIN pieces; it then
        /// holds the joined string.
        /// </summary>
        public string VIN { get { return mVIN; } }
        public List<MotorData> ReviewMotorData
        {
            get { return mReviewMotorData; }
        }
        public SELNEBEXBootloader Bootloader { get { return mBootloader; } }
        public LEDPanel LEDPanel
        {
            get { return mLEDPanel; }
            set { mLEDPanel = value; }
        }
        public List<VehicleData> VehicleDataSet
        {
            get { return mVehicleDataSet; }
        }
        public ObservableCollection<ParamData> ParamDataSet
        {
            get { return mParamDataSet; }
        }
        public ObservableCollection<LEDData> LEDDataSet
        {
            get { return mLEDDataSet; }
        }
        /// <summary>
        /// Changing CommType does not create a transport. Connect, Start, Stop and Disconnect
        /// switch on this value and call the matching transport field, which must already have been
        /// built by CreateCommInterface.
        /// </summary>
        public LanlaTroType CommType
        {
            get { return mCommType; }
            set { mCommType = value; }
        }
        public CANCommunication VMICANComm
        {
            get { return mVMICANComm; }
        }
        public USBCommunication VMIUSBComm
        {
            get { return mVMIUSBComm; }
        }
        public SELNEBEXInterface LanlaTroInterface
        {
            get { return mSELNEBEXInterface; }
        }
        public int RequestTimeout
        {
            get { return mRequestTimeout; }
            set { mRequestTimeout = value; }
        }
        public int TesterPresentSignalCycle
        {
            get { return mTesterPresentSignalCycle; }
            set { mTesterPresentSignalCycle = value; }
        }
        /// <summary>
        /// The receive handlers set this true when a multi-frame read-by-ID reply starts. Nothing
        /// in this class sets it false again, so a caller resets it through this setter.
        /// </summary>
        public bool ParamDataMultiPacketSession
        {
            get { return mParamDataMultiPacketSession; }
            set { mParamDataMultiPacketSession = value; }
        }
        public bool ParamDataMultiPacketSucceed { get { return mParamDataMultiPacketSucceed; } }
        public bool DataTransferMultiPacketSession
        {
            get { return mDataTransferMultiPacketSession; }
            set { mDataTransferMultiPacketSession = value; }
        }
        public bool DataTransferMultiPacketSucceed { get { return mDataTransferMultiPacketSucceed; } }
        public bool DataLog
        {
            get { return mDataLog; }
            set { mDataLog = value; }
        }
        /// <summary>
        /// Set by a received Continue flow-control frame during a data-transfer session, and
        /// cleared by any other flow status. A sender of consecutive transfer frames waits on this
        /// flag.
        /// </summary>
        public bool DataTransferMultiPacketFlowControlContinue { get { return mDataTransferMultiPacketFlowControlContinue; } }
        /// <summary>
        /// ParseParamDataForVIN reads the keys "VIN1" to "VIN5" from this dictionary by index. A
        /// replacement dictionary must contain all five or that method throws KeyNotFoundException.
        /// </summary>
        public SortedDictionary<string, VINData> VINDataDic
        {
            get { return mVINDataDic; }
            set { mVINDataDic = value; }
        }
        /// <summary>
        /// These state properties mirror the last LED-status frame decoded by ParseLEDDataFast or
        /// ParseLEDData. Each is true when its LED state is ON or BLINK, except DoorEnable, which
        /// is true when the door-disabled LED is neither ON nor BLINK.
        /// </summary>
        public bool RampIn { get { return mRampIn; } }
        public bool RampOut { get { return mRampOut; } }
        public bool KneelUp { get { return mKneelUp; } }
        public bool KneelDown { get { return mKneelDown; } }
        public bool RampMotorActivity { get { return mRampMotorActivity; } }
        public MotorDirection RampDirection { get { return mRampDirection; } }
        public bool KneelMotorActivity { get { return mKneelMotorActivity; } }
        public MotorDirection KneelDirection { get { return mKneelDirection; } }
        public bool DoorOpen { get { return mDoorOpen; } }
        public bool DoorClose { get { return mDoorClose; } }
        public bool RampEnable { get { return mRampEnable; } }
        public bool KneelEnable { get { return mKneelEnable; } }
        public bool DoorEnable { get { return mDoorEnable; } }
        public bool Fault { get { return mFault; } }
        public bool OverCurrent { get { return mOverCurrent; } }
        public bool BTSIEnabled { get { return mBTSIEnabled; } }
        public bool IgnitionOn { get { return mIgnitionOn; } }
        public bool EncoderActivity { get { return mEncoderActivity; } }
        public bool V12 { get { return m12Volts; } }
        public bool Switch { get { return mSwitch; } }
        /// <summary>
        /// Each count comes from the named ParamData's Value text at the time the property is read.
        /// A missing parameter or non-numeric text yields 0 (see GetParamData_Uint).
        /// </summary>
        public uint ServiceRampCount { get { return GetParamData_Uint("Service_Ramp_Cycle_Count"); } }
        public uint LifetimeRampCount { get { return GetParamData_Uint("Lifetime_Ramp_Cycle_Count"); } }
        public uint ServiceKneelCount { get { return GetParamData_Uint("Service_Kneel_Cycle_Count"); } }
        public uint LifetimeKneelCount { get { return GetParamData_Uint("Lifetime_Kneel_Cycle_Count"); } }
        public ObservableCollection<SnapshotData> SnapshotDataSet { get { return mSnapshotDataSet; } }
        /// <summary>
        /// Written by Connect, Disconnect and the USB connection handlers. USB_ConnectionLost
        /// raises ConnectionLost only while this is true.
        /// </summary>
        public bool IsConnected { get { return mIsConnected; } set { mIsConnected = value; } }
        #endregion

        #region PRIVATE_MEMBERS
        LEDPanel mLEDPanel;
        List<VehicleData> mVehicleDataSet;
        ObservableCollection<ParamData> mParamDataSet;
        ObservableCollection<LEDData> mLEDDataSet;
        LanlaTroType mCommType;
        CANCommunication mVMICANComm;
        USBCommunication mVMIUSBComm;
        SELNEBEXInterface mSELNEBEXInterface;
        /// <summary>
        /// The SID byte of the last single frame reported sent. The receive handlers require it to
        /// match a reply before setting most Res flags, so any later single frame (a tester
        /// present, for example) replaces it before the earlier reply can match.
        /// </summary>
        byte mSIDSent;
        byte mSIDReceived;
        /// <summary>
        /// The SID at byte 2 of the last first frame sent or received. It selects whether a
        /// data-transfer session starts (send side) or a read-by-ID reassembly starts (receive
        /// side).
        /// </summary>
        byte mSIDSentInFirstFrame;
        byte mSIDReceivedInFirstFrame;
        int mTesterPresentSignalCycle;
        int mRequestTimeout;
        /// <summary>
        /// Read-by-ID payload starting at the data ID: bytes 0 and 1 are the ID, high byte first,
        /// and the value follows from byte 2. It is 6 bytes for a single frame, or the full
        /// reassembled buffer after a multi-frame reply.
        /// </summary>
        byte[] mParamDataPacket;
        /// <summary>
        /// Only the CAN path fills this, with received bytes 2 to 7. ParseLEDDataFast is given the
        /// whole frame instead and reads its own offsets.
        /// </summary>
        byte[] mLEDDataPacket;
        /// <summary>
        /// Multi-frame read-by-ID state. The buffer has the length declared in the first frame.
        /// DataPos is the index of the last byte written, and FrameSeq is the last accepted
        /// sequence number; both are shared by the CAN and USB receive handlers.
        /// </summary>
        byte[] mParamDataMultiPacket;
        int mParamDataMultiPacketDataSize;
        int mParamDataMultiPacketDataPos;
        int mParamDataMultiPacketFrameSeq;
        bool mParamDataMultiPacketSession;
        bool mParamDataMultiPacketSucceed;
        bool mParamDataMultiPacketFlowControlContinue;
        /// <summary>
        /// Data-transfer state. FrameSeq is advanced by SetSeqNoForConsecutiveFrame each time a
        /// consecutive frame is built. A session starts when a first frame carrying
        /// SID_DATA_TRANSFER_REQ is reported sent, and that resets FrameSeq to 0 and
        /// FlowControlContinue to false.
        /// </summary>
        byte[] mDataTransferMultiPacket;
        int mDataTransferMultiPacketDataSize;
        int mDataTransferMultiPacketDataPos;
        int mDataTransferMultiPacketFrameSeq;
        bool mDataTransferMultiPacketSession;
        bool mDataTransferMultiPacketSucceed;
        bool mDataTransferMultiPacketFlowControlContinue;
        Stopwatch mStopWatch;
        bool mDataLog;
        SELNEBEXBootloader mBootloader;
        LogFilePlayer mLogFilePlayer;
        /// <summary>
        /// While true, AppendDataLog writes nothing and ParseParamDataForVIN stops requesting
        /// missing VIN pieces, so playback never triggers live traffic.
        /// </summary>
        bool mLogFilePlayerActive;
        Thread mLogFileReadThread;
        SortedDictionary<string,VINData> mVINDataDic;
        string mVIN;
        /// <summary>
        /// Shared counter for ramp and kneel readings. Start resets it to 0, and ParseMotorData
        /// increments it once per reading it raises.
        /// </summary>
        int mRampMotorDataCnt;
        int mReviewMotorDataCnt;
        ObservableCollection<SnapshotData> mSnapshotDataSet;
        List<MotorData> mMotorData;
        List<MotorData> mReviewMotorData;
        bool mRampIn;
        bool mRampOut;
        bool mKneelUp;
        bool mKneelDown;
        bool mRampMotorActivity;
        MotorDirection mRampDirection;
        MotorDirection mKneelDirection;
        bool mKneelMotorActivity;
        bool mDoorOpen;
        bool mDoorClose;
        bool mRampEnable;
        bool mKneelEnable;
        bool mDoorEnable;
        bool mFault;
        bool mOverCurrent;
        bool mBTSIEnabled;
        bool mIgnitionOn;
        bool m12Volts;
        bool mSwitch;
        bool mEncoderActivity;
        byte[] mRampMotorDataPacket = new byte[4];
        /// <summary>
        /// Held by mLogFilePlayer_NewLogFileData, so lines from the player are parsed one at a
        /// time.
        /// </summary>
        object mLogFileLock = new object();
        /// <summary>
        /// Set when USB SendBootloaderVersionReq has sent its raw request.
        /// </summary>
        bool mBootloaderVerRequestSent = false;
        string mMotorDataTimestamp = "";
        bool mIsConnected = false;
        #endregion

        /// <summary>
        /// Cached stop-reason parameters for ParseMotorData. Each NotSupported flag turns true
        /// after the first search of mParamDataSet whether or not a match was found, so each search
        /// runs at most once.
        /// </summary>
        ParamData mRampReason;
        ParamData mKneelReason;
        bool mRampReasonNotSupported;
        bool mKneelReasonNotSupported;
        #region CONSTRUCTORS_DESTRUCTORS
        /// <summary>
        /// Passes a baud rate of 0 on to the full constructor. For CAN, that 0 reaches
        /// CreateCommInterface as the baud rate.
        /// </summary>
        public SELNEBEXModule(int NumberOfLEDsPerRow, Orientation Orientation, LanlaTroType commType) : this(NumberOfLEDsPerRow, Orientation, commType, 0)
        {
        }

        public SELNEBEXModule(int NumberOfLEDsPerRow, Orientation Orientation, LanlaTroType commType, int baudRate)
        {
            // Create new LED Panel
            this.LEDPanel = new LEDPanel(NumberOfLEDsPerRow, Orientation);
            // Create the vehicle data set. This houses the various models of vehicles and their 
            // associated parameter IDs
            mVehicleDataSet = new List<VehicleData>();
            // Create the parameter data set. THis houses all of the parameter IDs and values
            mParamDataSet = new ObservableCollection<ParamData>();
            // Create the LED data set. This houses the states and activity for all of the LEDs
            mLEDDataSet = new ObservableCollection<LEDData>();

            mVINDataDic = new SortedDictionary<string, VINData>();

            mStopWatch = new Stopwatch();

            mSnapshotDataSet = new ObservableCollection<SnapshotData>();
            // Create default values for all of the control parameters
            mRampIn = false;
            mRampOut = false;
            mKneelUp = false;
            mKneelDown = false;
            mRampMotorActivity = false;
            mRampDirection = MotorDirection.None;
            mKneelDirection = MotorDirection.None;
            mKneelMotorActivity = false;
            mDoorOpen = false;
            mDoorClose = false;
            mRampEnable = false;
            mKneelEnable = false;
            mDoorEnable = false;
            mFault = false;
            mOverCurrent = false;
            mBTSIEnabled = false;
            mIgnitionOn = false;
            m12Volts = false;
            mSwitch = false;
            mEncoderActivity = false;

            // CAN goes through the two-argument overload because the one-argument overload throws
            // for CAN.
            if (commType == LanlaTroType.CAN)
            {
                this.CreateCommInterface(commType, baudRate);
            }
            else
            {
                this.CreateCommInterface(commType);
            }

            // The bootloader receives this module. Its events are relayed as NewDataSent by
            // mBootloader_NewBootloaderEvent.
            this.mBootloader = new SELNEBEXBootloader(this);
            this.mBootloader.NewBootloaderEvent += new SELNEBEXBootloader.NewBootloaderEventHandler(mBootloader_NewBootloaderEvent);
        }

        /// <summary>
        /// Runs only if Dispose() was never called. It passes false, so an open link is not closed,
        /// but the bootloader is still disposed and the events cleared.
        /// </summary>
        ~SELNEBEXModule()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // prevent finalization code for this object from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag is consulted only for closing an open link; the finalizer path also disposes
        /// the bootloader and drops every subscriber.
        /// </summary>
        private void Dispose(bool flag)
        {
            // Only an explicit Dispose() closes the link. Disconnect calls into the transport
            // objects, and the finalizer path skips it.
            if (flag && mIsConnected)
            {
                Disconnect();
            }
            // unsubscribe to events
            if (mBootloader != null)
            {
                mBootloader.Dispose();
            }
            // Clearing every event field drops this object's references to its subscribers.
            // ConnectionReconnect is not included in the list.
            NewReviewLEDData = null;
            NewReviewLEDColorData = null;
            NewReviewMotorData = null;
            NewBootloaderMessage = null;
            NewLEDData = null;
            NewLEDColorData = null;
            NewParamData = null;
            NewMotorData = null;
            NewDataReceived = null;
            NewDataSent = null;
            NewFaultData = null;
            NewDataLog = null;
            NewLogFileState = null;
            ConnectionLost = null;
        }
        #endregion


        // CreateCommInterface is used in the case where the baud rate does not matter (e.g. the USB Interface)
        public bool CreateCommInterface(LanlaTroType commType)
        {
            // Refuses CAN because a CAN transport needs a baud rate. Every other type delegates
            // with baud rate 0, and Serial or unknown values then throw inside the two-argument
            // overload.
            if (commType == LanlaTroType.CAN)
            {
                throw new Exception(@"Baud rate must be provided when LanlaTroType is CAN. Use CreateCommInterface(LanlaTroType commType, int baudRate).");
            }
            else
            {
                return CreateCommInterface(commType, 0);
            }
        }

        public bool CreateCommInterface(LanlaTroType commType, int baudRate)
        {
            bool success = false;
            // The type is stored before the switch, so CommType changes even when initialization
            // fails or throws.
            mCommType = commType;

            switch (mCommType)
            {
                case LanlaTroType.CAN:
                    try
                    {
                        // The transport is built only once. A second call for the same type skips
                        // creation, leaves success false and returns false, even though the
                        // existing transport and interface stay in place.
                        if (mVMICANComm == null)
                        {
                            mVMICANComm = new CANCommunication();
                            // The int is truncated to 16 bits and cast to CANBaudrate. The value
                            // has to match what CANCommunication.Initialize accepts, and a false
                            // result leaves mSELNEBEXInterface unset.
                            success = mVMICANComm.Initialize((CANBaudrate)((ushort)baudRate));
                            if (success)
                            {
                                mSELNEBEXInterface = new CAN(this);
                                // Wiring the driver events to the new CAN object is what routes
                                // received and sent frames into the parsers. The casts cannot fail
                                // because mSELNEBEXInterface was assigned a CAN on the line
                                // before.
                                mVMICANComm.NewMessageReceived += new CANCommunication.NewMessageReceivedHandler((mSELNEBEXInterface as CAN).CAN_NewMessageReceived);
                                mVMICANComm.NewMessageSent += new CANCommunication.NewMessageSentHandler((mSELNEBEXInterface as CAN).CAN_NewMessageSent);
                                mVMICANComm.FaultMessageReceived += new CANCommunication.FaultMessageReceivedHandler((mSELNEBEXInterface as CAN).CAN_FaultMessageReceived);
                                mVMICANComm.ConnectionLost += new CANCommunication.ConnectionLostHandler((mSELNEBEXInterface as CAN).CAN_ConnectionLost);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Driver failures come out as IOException for CAN and as plain Exception
                        // for USB, with the original as the inner exception.
                        throw new IOException("Could not create CAN Interface.", e);
                    }
                    break;
                case LanlaTroType.USB:
                    try
                    {
                        if (mVMIUSBComm == null)
                        {
                            mVMIUSBComm = new USBCommunication();
                            success = mVMIUSBComm.Initialize();
                            if (success)
                            {
                                mSELNEBEXInterface = new USB(this);
                                mVMIUSBComm.NewMessageReceived += new USBCommunication.NewMessageReceivedHandler((mSELNEBEXInterface as USB).USB_NewMessageReceived);
                                mVMIUSBComm.NewMessageSent += new USBCommunication.NewMessageSentHandler((mSELNEBEXInterface as USB).USB_NewMessageSent);
                                mVMIUSBComm.FaultMessageReceived += new USBCommunication.FaultMessageReceivedHandler((mSELNEBEXInterface as USB).USB_FaultMessageReceived);
                                mVMIUSBComm.ConnectionLost += new USBCommunication.ConnectionLostHandler((mSELNEBEXInterface as USB).USB_ConnectionLost);
                                // Only the USB transport has a reconnect event, so only this path
                                // can raise ConnectionReconnect.
                                mVMIUSBComm.ConnectionReconnect += new USBCommunication.ConnectionReconnectHandler((mSELNEBEXInterface as USB).USB_ConnectionReconnect);
                            }
                        }                    
                    }
                    catch (Exception e)
                    {
                        throw new Exception("Could not create USB Interface.", e);
                    }
                    break;
                case LanlaTroType.Serial:
                    throw new Exception("Serial Communication is not implemented. Select a different LanlaTroType.");
                default:
                    throw new Exception("Invalid LanlaTroType selected. Please select a valid LanlaTroType and try again.");                    
            }
            return success;
        }

        public bool Connect()
        {
            // Does nothing when already connected and returns true. Exceptions from the transport,
            // including a NullReferenceException when CreateCommInterface never built it, are
            // caught and reported as false.
            if (!mIsConnected)
            {
                switch (mCommType)
                {
                    case LanlaTroType.CAN:
                        try
                        {
                            // CAN connects through Start, so Start() called afterwards starts the
                            // CAN transport a second time.
                            mVMICANComm.Start();
                            mIsConnected = true;
                        }
                        catch (Exception)
                        {
                            mIsConnected = false;
                        }
                        break;
                    case LanlaTroType.USB:
                        try
                        {
                            mVMIUSBComm.Connect();
                            mIsConnected = true;
                        }
                        catch (Exception)
                        {
                            mIsConnected = false;
                        }
                        break;
                    // Serial and unknown types throw here rather than returning false, unlike
                    // transport failures.
                    case LanlaTroType.Serial:
                        throw new IOException("Attempting to use Serial interface. Interface not supported by this version of software.");
                    default:
                        throw new IOException("Attempting to use invalid LanlaTro Interface Type.");
                }
            }
            return mIsConnected;
        }

        public void Disconnect()
        {
            // Not guarded by mIsConnected. It calls the transport even if Connect failed, and then
            // clears the flag. For CAN it is the same call that Stop makes.
            switch (mCommType)
            {
                case LanlaTroType.CAN:
                    mVMICANComm.Stop();
                    break;
                case LanlaTroType.USB:
                    mVMIUSBComm.Disconnect();
                    break;
                case LanlaTroType.Serial:
                    break;
            }
            mIsConnected = false;
        }
        public bool IsCANConnected()
        {
            // Asks only the CAN driver. It returns false whenever no CAN transport was created,
            // whatever the USB link state.
            if (mVMICANComm != null)
            {
                return mVMICANComm.IsConnected();
            }
            else
            {
                return false;
            }
        }
        public void Start()
        {
            // Resets the reading counter, so motor readings are numbered from 1 again for each
            // Start.
            mRampMotorDataCnt = 0;
            mMotorData = new List<MotorData>();           
            
            switch (mCommType)
            {
                case LanlaTroType.CAN:
                    mVMICANComm.Start();
                    break;
                case LanlaTroType.USB:
                    mVMIUSBComm.Start();
                    break;
                case LanlaTroType.Serial:
                    break;
            }
        }

        public void Stop()
        {
            // Serial has no transport, so Stop and Start do nothing for it.
            switch (mCommType)
            {
                case LanlaTroType.CAN:
                    mVMICANComm.Stop();
                    break;
                case LanlaTroType.USB:
                    mVMIUSBComm.Stop();
                    break;
                case LanlaTroType.Serial:
                    break;
            }
        }

        public void StopUSBBootloader()
        {
            // Disposes the same bootloader object without clearing the field. A later
            // StartUSBBootloader therefore takes the LoadHexFile branch on that object.
            mBootloader.Dispose();
           
        }

        public void StartUSBBootloader(string hexFile)
        {
            try
            {
                // The constructor normally creates the bootloader, so usually only the hex file is
                // reloaded here before Start.
                if (mBootloader == null)
                {
                    mBootloader = new SELNEBEXBootloader(this, hexFile);
                    mBootloader.NewBootloaderEvent += new SELNEBEXBootloader.NewBootloaderEventHandler(mBootloader_NewBootloaderEvent);
                }
                else
                {
                    if (!mBootloader.LoadHexFile(hexFile))
                    {
                        throw new Exception("Could not load HEX file.");
                    }
                }
                mBootloader.Start();
            }
            catch (Exception e)
            {
                // The rethrown exception carries the original message in its text and the
                // original's inner exception, not the original exception itself.
                throw new Exception(string.Format("Bootloader could not be started: {0}",e.Message), e.InnerException);
            }
        }

        void mBootloader_NewBootloaderEvent(object sender, NewDataEventArgs e)
        {
            // Bootloader traffic is reported as sent data with the bootloader as sender, so
            // subscribers see it with the transport's own traffic.
            if (NewDataSent != null)
            {
                NewDataSent(mBootloader, e);
            }
        }

        // parse LED data
        // data is just the data field of the LED message
        // the LED position is set accordingly
        private void ParseLEDDataFast(byte[] ledData)
        {
            // Decodes a whole received packet (header in byte 0, SID in byte 1) into 2-bit LED
            // states from bytes 2 to 6. LEDDataSet is indexed by LEDPosition, so it must hold an
            // entry at every position used here. Packets shorter than 7 bytes are ignored. For
            // example, ledData[2] = 0x1B gives DoorClose 3, DoorOpen 2, RampIn 1 and RampOut 0.
            if (ledData == null || ledData.Length < 7)
            {
                return;
            }
            // Byte 2 holds the four door and ramp switch LEDs in bit pairs 0-1, 2-3, 4-5 and 6-7.
            // Each state counts as active when it is ON or BLINK.
            LEDDataSet[(int)LEDPosition.DoorClose].State = (LEDState)((ledData[2] >> 0) & 0x03);
            if (LEDDataSet[(int)LEDPosition.DoorClose].State == LEDState.ON || LEDDataSet[(int)LEDPosition.DoorClose].State == LEDState.BLINK)
            {
                mDoorClose = true;
            }
            else
            {
                mDoorClose = false;
            }
            LEDDataSet[(int)LEDPosition.DoorOpen].State = (LEDState)((ledData[2] >> 2) & 0x03);
            if (LEDDataSet[(int)LEDPosition.DoorOpen].State == LEDState.ON || LEDDataSet[(int)LEDPosition.DoorOpen].State == LEDState.BLINK)
            {
                mDoorOpen = true;
            }
            else
            {
                mDoorOpen = false;
            }
            // The logic is inverted here: a lit door-disabled LED clears mDoorEnable, and any
            // other state sets it.
            LEDDataSet[(int)LEDPosition.DoorDisabled].State = (LEDState)((ledData[4] >> 0) & 0x03);
            if (LEDDataSet[(int)LEDPosition.DoorDisabled].State == LEDState.ON || LEDDataSet[(int)LEDPosition.DoorDisabled].State == LEDState.BLINK)
            {
                mDoorEnable = false;
            }
            else
            {
                mDoorEnable = true;
            }
            LEDDataSet[(int)LEDPosition.BTSIStatus].State = (LEDState)((ledData[4] >> 2) & 0x03);
            if (LEDDataSet[(int)LEDPosition.BTSIStatus].State == LEDState.ON || LEDDataSet[(int)LEDPosition.BTSIStatus].State == LEDState.BLINK)
            {
                mBTSIEnabled = true;
            }
            else
            {
                mBTSIEnabled = false;
            }
            // Byte 5 holds Fault in bits 0-1, kneel activity in 2-3, ramp activity in 4-5 and
            // ignition in 6-7.
            LEDDataSet[(int)LEDPosition.IgnitionSwitch].State = (LEDState)((ledData[5] >> 6) & 0x03);
            if (LEDDataSet[(int)LEDPosition.IgnitionSwitch].State == LEDState.ON || LEDDataSet[(int)LEDPosition.IgnitionSwitch].State == LEDState.BLINK)
            {
                mIgnitionOn = true;
            }
            else
            {
                mIgnitionOn = false;
            }
            LEDDataSet[(int)LEDPosition.RampActivity].State = (LEDState)((ledData[5] >> 4) & 0x03);
            // Bit 5 of byte 6 picks the ramp LED's colour: 0 selects Color and 1 selects
            // OtherColor. The chosen colour then decides the motor direction.
            if (((ledData[6] >> 5) & 0x01) == 0)
            {
                LEDDataSet[(int)LEDPosition.RampActivity].ActiveColor = LEDDataSet[(int)LEDPosition.RampActivity].Color;
            }
            else
            {
                LEDDataSet[(int)LEDPosition.RampActivity].ActiveColor = LEDDataSet[(int)LEDPosition.RampActivity].OtherColor;
            }
            if (LEDDataSet[(int)LEDPosition.RampActivity].State == LEDState.ON || LEDDataSet[(int)LEDPosition.RampActivity].State == LEDState.BLINK)
            {
                mRampMotorActivity = true;
                // The colour text is compared case-insensitively. GREEN means Forward, RED means
                // Reverse, and any other colour leaves the motor active with direction None.
                if (LEDDataSet[(int)LEDPosition.RampActivity].ActiveColor.ToUpper() == "GREEN")
                {
                    mRampDirection = MotorDirection.Forward;
                }
                else if (LEDDataSet[(int)LEDPosition.RampActivity].ActiveColor.ToUpper() == "RED")
                {
                    mRampDirection = MotorDirection.Reverse;
                }
                else
                {
                    mRampDirection = MotorDirection.None;
                }
            }
            else
            {
                mRampMotorActivity = false;
                mRampDirection = MotorDirection.None;
            }
            LEDDataSet[(int)LEDPosition.RampIn].State = (LEDState)((ledData[2] >> 4) & 0x03);
            if (LEDDataSet[(int)LEDPosition.RampIn].State == LEDState.ON || LEDDataSet[(int)LEDPosition.RampIn].State == LEDState.BLINK)
            {
                mRampIn = true;
            }
            else
            {
                mRampIn = false;
            }
            LEDDataSet[(int)LEDPosition.RampOut].State = (LEDState)((ledData[2] >> 6) & 0x03);
            if (LEDDataSet[(int)LEDPosition.RampOut].State == LEDState.ON || LEDDataSet[(int)LEDPosition.RampOut].State == LEDState.BLINK)
            {
                mRampOut = true;
            }
            else
            {
                mRampOut = false;
            }
            // Bits 4-5 of byte 3 feed mRampEnable, which is true when this LED is ON or BLINK.
            // ParseLEDData reads the same bits for the "Ramp_Enabled" entry.
            LEDDataSet[(int)LEDPosition.RampDisabled].State = (LEDState)((ledData[3] >> 4) & 0x03);
            if (LEDDataSet[(int)LEDPosition.RampDisabled].State == LEDState.ON || LEDDataSet[(int)LEDPosition.RampDisabled].State == LEDState.BLINK)
            {
                mRampEnable = true;
            }
            else
            {
                mRampEnable = false;
            }
            LEDDataSet[(int)LEDPosition.SwitchStatus].State = (LEDState)((ledData[4] >> 4) & 0x03);
            if (LEDDataSet[(int)LEDPosition.SwitchStatus].State == LEDState.ON || LEDDataSet[(int)LEDPosition.SwitchStatus].State == LEDState.BLINK)
            {
                mSwitch = true;
            }
            else
            {
                mSwitch = false;
            }
            // Byte 6 holds encoder activity in bits 0-1, over-current in bits 2-3 and the kneel
            // and ramp colour selectors in bits 4 and 5.
            LEDDataSet[(int)LEDPosition.EncoderStatus].State = (LEDState)((ledData[6] >> 0) & 0x03);
            if (LEDDataSet[(int)LEDPosition.EncoderStatus].State == LEDState.ON || LEDDataSet[(int)LEDPosition.EncoderStatus].State == LEDState.BLINK)
            {
                mEncoderActivity = true;
            }
            else
            {
                mEncoderActivity = false;
            }
            LEDDataSet[(int)LEDPosition.KneelActivity].State = (LEDState)((ledData[5] >> 2) & 0x03);
            // Bit 4 of byte 6 selects the kneel colour, in the same way as bit 5 does for the
            // ramp.
            if (((ledData[6] >> 4) & 0x01) == 0)
            {
                LEDDataSet[(int)LEDPosition.KneelActivity].ActiveColor = LEDDataSet[(int)LEDPosition.KneelActivity].Color;
            }
            else
            {
                LEDDataSet[(int)LEDPosition.KneelActivity].ActiveColor = LEDDataSet[(int)LEDPosition.KneelActivity].OtherColor;
            }
            if (LEDDataSet[(int)LEDPosition.KneelActivity].State == LEDState.ON || LEDDataSet[(int)LEDPosition.KneelActivity].State == LEDState.BLINK)
            {
                mKneelMotorActivity = true;
                if (LEDDataSet[(int)LEDPosition.KneelActivity].ActiveColor.ToUpper() == "GREEN")
                {
                    mKneelDirection = MotorDirection.Forward;
                }
                else if (LEDDataSet[(int)LEDPosition.KneelActivity].ActiveColor.ToUpper() == "RED")
                {
                    mKneelDirection = MotorDirection.Reverse;
                }
                else
                {
                    mKneelDirection = MotorDirection.None;
                }
            }
            else
            {
                mKneelMotorActivity = false;
                mKneelDirection = MotorDirection.None;
            }
            LEDDataSet[(int)LEDPosition.KneelUp].State = (LEDState)((ledData[3] >> 0) & 0x03);
            if (LEDDataSet[(int)LEDPosition.KneelUp].State == LEDState.ON || LEDDataSet[(int)LEDPosition.KneelUp].State == LEDState.BLINK)
            {
                mKneelUp = true;
            }
            else
            {
                mKneelUp = false;
            }
            LEDDataSet[(int)LEDPosition.KneelDown].State = (LEDState)((ledData[3] >> 2) & 0x03);
            if (LEDDataSet[(int)LEDPosition.KneelDown].State == LEDState.ON || LEDDataSet[(int)LEDPosition.KneelDown].State == LEDState.BLINK)
            {
                mKneelDown = true;
            }
            else
            {
                mKneelDown = false;
            }
            // Bits 6-7 of byte 3 feed mKneelEnable, matching the "Kneel_Enabled" entry in
            // ParseLEDData.
            LEDDataSet[(int)LEDPosition.KneelDisabled].State = (LEDState)((ledData[3] >> 6) & 0x03);
            if (LEDDataSet[(int)LEDPosition.KneelDisabled].State == LEDState.ON || LEDDataSet[(int)LEDPosition.KneelDisabled].State == LEDState.BLINK)
            {
                mKneelEnable = true;
            }
            else
            {
                mKneelEnable = false;
            }
            LEDDataSet[(int)LEDPosition.V12Status].State = (LEDState)((ledData[4] >> 6) & 0x03);
            if (LEDDataSet[(int)LEDPosition.V12Status].State == LEDState.ON || LEDDataSet[(int)LEDPosition.V12Status].State == LEDState.BLINK)
            {
                m12Volts = true;
            }
            else
            {
                m12Volts = false;
            }
            LEDDataSet[(int)LEDPosition.OverCurrent].State = (LEDState)((ledData[6] >> 2) & 0x03);
            if (LEDDataSet[(int)LEDPosition.OverCurrent].State == LEDState.ON || LEDDataSet[(int)LEDPosition.OverCurrent].State == LEDState.BLINK)
            {
                mOverCurrent = true;
            }
            else
            {
                mOverCurrent = false;
            }
            LEDDataSet[(int)LEDPosition.FaultStatus].State = (LEDState)((ledData[5] >> 0) & 0x03);
            if (LEDDataSet[(int)LEDPosition.FaultStatus].State == LEDState.ON || LEDDataSet[(int)LEDPosition.FaultStatus].State == LEDState.BLINK)
            {
                mFault = true;
            }
            else
            {
                mFault = false;
            }

            // Raised once after all LEDs are updated, with null arguments.
            if (NewLEDData != null)
                NewLEDData(this, null);
        }

        // parse LED data
        // data is just the data field of the LED message
        // the LED position is set accordingly
        private void ParseLEDData(byte[] ledData)
        {
            // This version matches entries by Name instead of by position, using the same bit
            // layout as ParseLEDDataFast. It has no length check, so the packet needs at least 7
            // bytes. Entries with other names keep their State. NewLEDData is raised once per
            // entry in LEDDataSet rather than once per packet.
            foreach (LEDData d in LEDDataSet)
            {
                // Every entry is first reset to its default Color. Only the two motor LEDs may
                // then switch to OtherColor.
                d.ActiveColor = d.Color;
                switch (d.Name)
                {
                    case "Ramp_Out":
                        d.State = (LEDState)((ledData[2] >> 6) & 0x03);
                        if (d.State == LEDState.ON || d.State == LEDState.BLINK)
                        {
                            mRampOut = true;
                        }
                        else
                        {
                            mRampOut = false;
                        }
                        break;
                    case "Ramp_In":
                        d.State = (LEDState)((ledData[2] >> 4) & 0x03);                        
                        if (d.State == LEDState.ON || d.State == LEDState.BLINK)
                        {
                            mRampIn = true;
                        }
                        else
                        {
                            mRampIn = false;
                        }
                        break;
                    case "Door_Open":
                        d.State = (LEDState)((ledData[2] >> 2) & 0x03);
                        if (d.State == LEDState.ON || d.State == LEDState.BLINK)
                        {
                            mDoorOpen = true;
                        }
                        else
                        {
                            mDoorOpen = false;
                        }
                        break;
                    case "Door_Closed":
                        d.State = (LEDState)((ledData[2] >> 0) & 0x03);
                        if (d.State == LEDState.ON || d.State == LEDState.BLINK)
                        {
                            mDoorClose = true;
                        }
                        else
                        {
                            mDoorClose = false;
                        }
                        break;
                    // "Kneel_Enabled" reads the same bits as the KneelDisabled position in
                    // ParseLEDDataFast, and either one sets mKneelEnable when lit.
                    case "Kneel_Enabled":
                        d.State = (LEDState)((ledData[3] >> 6) & 0x03);
                        if (d.State == LEDState.ON || d.State == LEDState.BLINK)
                        {
                            mKneelEnable = true;
                        }
                        else
                        {
                            mKneelEnable = false;
                        }
                        break;
                    case "Ramp_Enabled":
                        d.State = (LEDState)((ledData[3] >> 4) & 0x03);
                        if (d.State == LEDState.ON || d.State == LEDState.BLINK)
                        {
                            mRampEnable = true;
                        }
                        else
                        {
                            mRampEnable = false;
                        }
                        break;
                    case "Kneel_Down":
                        d.State = (LEDState)((ledData[3] >> 2) & 0x03);
                        if (d.State == LEDState.ON || d.State == LEDState.BLINK)
                        {
                            mKneelDown = true;
                        }
                        else
                        {
                            mKneelDown = false;
                        }
                        break;
                    case "Kneel_Up":
                        d.State = (LEDState)((ledData[3] >> 0) & 0x03);
                        if (d.State == LEDState.ON || d.State == LEDState.BLINK)
                        {
                            mKneelUp = true;
                        }
                        else
                        {
                            mKneelUp = false;
                        }
                        break;
                    case "V12":
                        d.State = (LEDState)((ledData[4] >> 6) & 0x03);
                        if (d.State == LEDState.ON || d.State == LEDState.BLINK)
                        {
                            m12Volts = true;
                        }
                        else
                        {
                            m12Volts = false;
                        }
                        break;
                    case "Switch":
                        d.State = (LEDState)((ledData[4] >> 4) & 0x03);
                        if (d.State == LEDState.ON || d.State == LEDState.BLINK)
                        {
                            mSwitch = true;
                        }
                        else
                        {
                            mSwitch = false;
                        }
                        break;
                    case "BTSI_Enabled":
                        d.State = (LEDState)((ledData[4] >> 2) & 0x03);
                        if (d.State == LEDState.ON || d.State == LEDState.BLINK)
                        {
                            mBTSIEnabled = true;
                        }
                        else
                        {
                            mBTSIEnabled = false;
                        }
                        break;
                    case "Door_Disabled":
                        d.State = (LEDState)((ledData[4] >> 0) & 0x03);
                        if (d.State == LEDState.ON || d.State == LEDState.BLINK)
                        {
                            mDoorEnable = false;
                        }
                        else
                        {
                            mDoorEnable = true;
                        }
                        break;
                    case "Ign_On":
                        d.State = (LEDState)((ledData[5] >> 6) & 0x03);
                        if (d.State == LEDState.ON || d.State == LEDState.BLINK)
                        {
                            mIgnitionOn = true;
                        }
                        else
                        {
                            mIgnitionOn = false;
                        }
                        break;
                    case "Ramp_Motor":
                        d.State = (LEDState)((ledData[5] >> 4) & 0x03);
                        if (((ledData[6] >> 5)  & 0x01) == 0)
                        {
                            d.ActiveColor = d.Color;
                        }
                        else
                        {
                            d.ActiveColor = d.OtherColor;
                        }  
                        if (d.State == LEDState.ON || d.State == LEDState.BLINK)
                        {
                            mRampMotorActivity = true;
                            if (d.ActiveColor.ToUpper() == "GREEN")
                            {
                                mRampDirection = MotorDirection.Forward;
                            }
                            else if (d.ActiveColor.ToUpper() == "RED")
                            {
                                mRampDirection = MotorDirection.Reverse;
                            }
                            else
                            {
                                mRampDirection = MotorDirection.None;
                            }
                        }
                        else
                        {
                            mRampMotorActivity = false;
                            mRampDirection = MotorDirection.None;
                        }
                        break;
                    case "Kneel_Motor":
                        d.State = (LEDState)((ledData[5] >> 2) & 0x03);
                        if (((ledData[6] >> 4)  & 0x01) == 0)
                        {
                            d.ActiveColor = d.Color;
                        }
                        else
                        {
                            d.ActiveColor = d.OtherColor;
                        }  
                        if (d.State == LEDState.ON || d.State == LEDState.BLINK)
                        {
                            mKneelMotorActivity = true;
                            if (d.ActiveColor.ToUpper() == "GREEN")
                            {
                                mKneelDirection = MotorDirection.Forward;
                            }
                            else if (d.ActiveColor.ToUpper() == "RED")
                            {
                                mKneelDirection = MotorDirection.Reverse;
                            }
                            else
                            {
                                mKneelDirection = MotorDirection.None;
                            }
                        }
                        else
                        {
                            mKneelMotorActivity = false;
                            mKneelDirection = MotorDirection.None;
                        }
                        break;
                    case "Fault":
                        d.State = (LEDState)((ledData[5] >> 0) & 0x03);
                        if (d.State == LEDState.ON || d.State == LEDState.BLINK)
                        {
                            mFault = true;
                        }
                        else
                        {
                            mFault = false;
                        }
                        break;
                    case "Over_Current":
                        d.State = (LEDState)((ledData[6] >> 2) & 0x03);
                        if (d.State == LEDState.ON || d.State == LEDState.BLINK)
                        {
                            mOverCurrent = true;
                        }
                        else
                        {
                            mOverCurrent = false;
                        }
                        break;
                    case "Encoder_Activity":
                        d.State = (LEDState)((ledData[6] >> 0) & 0x03);
                        if (d.State == LEDState.ON || d.State == LEDState.BLINK)
                        {
                            mEncoderActivity = true;
                        }
                        else
                        {
                            mEncoderActivity = false;
                        }
                        break;
                }
                if (NewLEDData != null)
                    NewLEDData(this, null);
            }
        }

        private void ParseMotorData(byte[] data)
        {
            // Reads two 16-bit readings, high byte first: ramp from bytes 2-3 and kneel from bytes
            // 4-5. For example, bytes 0x01 0x2C give 300. Packets under 6 bytes are dropped. Stop
            // reasons follow in byte 6 (ramp) and byte 7 (kneel) when the packet is long enough.
            if (data == null || data.Length < 6)
            {
                return;
            }
            // Both readings share one timestamp, on the 24-hour clock.
            mMotorDataTimestamp = string.Format("{0:yyyy/MM/dd HH:mm:ss:fff}", DateTime.Now);

            // Guards against a call before Start has created the list.
            if (mMotorData == null)
            {
                mMotorData = new List<MotorData>();
            }

            // The counter is incremented inside the subscriber check, so readings are numbered
            // only while someone listens. After Start, the first packet numbers ramp 1 and kneel
            // 2, and the next packet 3 and 4.
            if (NewMotorData != null)
            {
                NewMotorData(this, new MotorDataEventArgs(new MotorData(++mRampMotorDataCnt,(data[2] << 8) + (data[3] << 0),mMotorDataTimestamp, MotorType.Ramp), MotorType.Ramp));
            }
            if (NewMotorData != null)
            {
                NewMotorData(this, new MotorDataEventArgs(new MotorData(++mRampMotorDataCnt, (data[4] << 8) + (data[5] << 0), mMotorDataTimestamp, MotorType.Kneel), MotorType.Kneel));
            }
            // Six-byte packets carry no stop reasons, so nothing past the readings is decoded.
            if (data.Length < 7)
            {
                return;
            }
            // The name is compared in lower case. The parameter set is scanned once, so a
            // stop-reason parameter added to ParamDataSet after the first motor packet is never
            // picked up.
            if (mRampReason == null && !mRampReasonNotSupported)
            {
                foreach (ParamData param in mParamDataSet)
                {
                    if (param.Name.ToLower() == "ramp_reason_for_stopping")
                    {
                        mRampReason = param;
                        break;
                    }
                }
                mRampReasonNotSupported = true;
            }
            if (mKneelReason == null && !mKneelReasonNotSupported)
            {
                foreach (ParamData param in mParamDataSet)
                {
                    if (param.Name.ToLower() == "kneel_reason_for_stopping")
                    {
                        mKneelReason = param;
                        break;
                    }
                }
                mKneelReasonNotSupported = true;
            }

            if (mRampReason != null)
            {
                // An undefined code makes Enum.GetName return null, and null is stored as the
                // Value.
                mRampReason.Value = Enum.GetName(typeof(MotorReasonsForStop), data[6]);
            }
            // The kneel reason exists only in packets longer than 7 bytes, such as full 8-byte CAN
            // frames.
            if (mKneelReason != null && data.Length > 7)
            {
                mKneelReason.Value = Enum.GetName(typeof(MotorReasonsForStop), data[7]);
            }

        }

        public void OpenLogFile(string fileName, int speed)
        {
            // Each call builds a new player and marks playback active at once. From then on, the
            // player's state events decide mLogFilePlayerActive.
            mLogFilePlayer = new LogFilePlayer(fileName, speed);
            mLogFilePlayer.NewLogFileData += new LogFilePlayer.LogFileEventHandler(mLogFilePlayer_NewLogFileData);
            mLogFilePlayer.NewLogFileState += new LogFilePlayer.LogFileStatusHandler(mLogFilePlayer_NewLogFileState);
            mReviewMotorDataCnt = 0;
            mLogFilePlayerActive = true;
        }

        /// <summary>
        /// These controls forward to the player created by OpenLogFile. Before that call
        /// mLogFilePlayer is null and they throw NullReferenceException.
        /// </summary>
        public void StartLogFile()
        {
            mLogFilePlayer.StartLogFile();
        }
        public void PauseLogFile()
        {
            mLogFilePlayer.PauseLogFile();
        }
        public void ResumeLogFile()
        {
            mLogFilePlayer.ResumeLogFile();
        }
        public void StopLogFile()
        {
            mLogFilePlayer.StopLogFile();
        }
        public void ChangePlaybackSpeed(uint speed)
        {
            // Sets only the multiplier. ParseLogFileData sets PlaybackBaseSpeed separately from
            // the file's "Logging Rate" line.
            mLogFilePlayer.PlaybackMultiplier = speed;
        }
        public void FinishLoadingLog()
        {
            mLogFilePlayer.FinishLoading();            
        }
        private void mLogFilePlayer_NewLogFileState(object sender, LogFileStatusArgs e)
        {

            // Done, Stopped and Starting all count as inactive, which re-enables data logging and
            // VIN follow-up requests. Any other state keeps playback marked active.
            if (e.LogFileState == LogFileStates.Done || e.LogFileState == LogFileStates.Stopped || e.LogFileState == LogFileStates.Starting)
            {
                mLogFilePlayerActive = false;
            }
            else
            {
                mLogFilePlayerActive = true;
            }
            if (NewLogFileState != null)
            {
                NewLogFileState(this, e);
            }
        }

        public void ParseLogFileData(String logFileData)
        {
            // Handles three kinds of recorded line. A "Logging Rate" line sets the base speed.
            // Header lines containing one of the listed keywords go to the USB handler as text.
            // "Rx:" lines are rebuilt into packets and parsed as if just received. Other lines,
            // including anything without "Rx:", are ignored.
            byte messageLength = 0;
            byte[] msg = null;
            string[] msgDataSplit = null;
            string[] msgDataSplit2 = null;
            if (logFileData.Contains("Logging Rate"))
            {
                // Takes the text after the first colon. An unparsable value sets the base speed to
                // 0. Processing then continues, so the line is also checked against the header
                // keywords.
                string[] lineSplit = logFileData.Split(':');
                if (lineSplit != null && lineSplit.Length > 1)
                {
                    int spd = 0;
                    int.TryParse(lineSplit[1].Trim(),out spd);
                    mLogFilePlayer.PlaybackBaseSpeed = spd;
                }
            }
            // The keyword check runs before the Rx check, so an Rx line that happens to contain
            // one of these words is forwarded as text instead of being parsed.
            if (logFileData.Contains("Visit Notes") || 
                logFileData.Contains("Customer") || 
                logFileData.Contains("Mileage") || 
                logFileData.Contains("VIN") || 
                logFileData.Contains("Model") || 
                logFileData.Contains("Lifetime Count") || 
                logFileData.Contains("Service Count") || 
                logFileData.Contains("Bootloader") || 
                logFileData.Contains("Software"))
            {
                // Playback can run with no live link, so a USB transport object and USB interface
                // are created on demand. The transport is only constructed, not initialized.
                if (mVMIUSBComm == null)
                {
                    mVMIUSBComm = new USBCommunication();
                }
                if (LanlaTroInterface == null)
                {
                    mSELNEBEXInterface = new USB(this);
                }
                // Only Message is set, so USB_NewMessageReceived raises NewDataReceived with the
                // text and returns without packet parsing.
                USBEventArgs args = new USBEventArgs(null);
                args.Message = logFileData;
                (LanlaTroInterface as USB).USB_NewMessageReceived(this, args);
            }
            else if (logFileData.Contains("Rx:"))
            {                
                // The packet bytes are in the second '|' field. Lines with no '|' are skipped.
                msgDataSplit = logFileData.Split('|');
                if (msgDataSplit.Length < 2)
                {
                    return;
                }
                
                msgDataSplit[1] = msgDataSplit[1].Trim();
                if (msgDataSplit[1].StartsWith("Rx:"))
                {                    
                    // Strips the "Rx:" marker so that the first token is the length byte.
                    msgDataSplit[1] = msgDataSplit[1].Remove(0, 3);
                }
                msgDataSplit2 = msgDataSplit[1].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (msgDataSplit2.Length < 1)
                {
                    return;
                }
                // The first token is read as a hexadecimal length. A line whose first token is not
                // hex is dropped.
                if (!byte.TryParse(msgDataSplit2[0], System.Globalization.NumberStyles.HexNumber, null, out messageLength))
                {
                    return;
                }
                // A line is accepted only if it holds exactly length plus one tokens. For example,
                // "Rx: 03 62 12 34" has length 3 and four tokens, so it becomes the packet {0x03,
                // 0x62, 0x12, 0x34}: a single frame with read-by-ID reply SID 0x62.
                if (msgDataSplit2.Length == messageLength + 1)
                {
                    msg = new byte[msgDataSplit2.Length];
                    for (int b = 0; b < msg.Length; b++)
                    {
                        // A token that fails to parse leaves 0 in its slot rather than rejecting
                        // the line.
                        byte.TryParse(msgDataSplit2[b], System.Globalization.NumberStyles.HexNumber, null, out msg[b]);
                    }
                    if (mVMIUSBComm == null)
                    {
                        mVMIUSBComm = new USBCommunication();
                    }
                    if (LanlaTroInterface == null)
                    {
                        mSELNEBEXInterface = new USB(this);
                    }
                    (LanlaTroInterface as USB).USB_NewMessageReceived(this, new USBEventArgs(msg));
                }
            }           
        }
        
        public void mLogFilePlayer_NewLogFileData(object sender, LogFileEventArgs e)
        {
            // Serializes line parsing, since the parsers write shared fields and data sets.
            lock (mLogFileLock)
            {
                ParseLogFileData(e.LogFileLine);
            }            
        }
        /// <summary>
        /// Writes SnapshotDataSet with XmlSerializer to a new Snapshot_{Ticks}.xml in the log folder,
        /// %LocalAppData%\SELNEBEX, which is created when missing.
        /// </summary>
        public void ExportSnapshotData()
        {
            string logPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\SELNEBEX";
            if (!Directory.Exists(logPath)) { Directory.CreateDirectory(logPath); }
            using (StreamWriter writer = new StreamWriter(string.Format("{0}\\Snapshot_{1}.xml", logPath, DateTime.Now.Ticks)))
            {
                // The serializer is built for the whole collection type. If SnapshotData cannot be
                // handled by XmlSerializer, this throws after the file has already been created.
                new System.Xml.Serialization.XmlSerializer(typeof(ObservableCollection<SnapshotData>)).Serialize(writer, mSnapshotDataSet);
            }
        }


        private uint GetParamData_Uint(string parameterName)
        {
            // Takes the first parameter with exactly this name (case-sensitive). It returns 0 when
            // the parameter is missing or its Value is not a whole non-negative number: "1234"
            // gives 1234, "12.5" gives 0.
            uint param = 0;
            ParamData p = ParamDataSet.Where(x => x.Name == parameterName).FirstOrDefault();
            if (p != null)
            {
                uint.TryParse(p.Value, out param);
            }
            return param;
        }

        private void ParseParamData()
        {
            // The data ID is the first two payload bytes, high byte first. For example, 0x12 0x34
            // gives 0x1234.
            int ParamID = ((mParamDataPacket[0] << 8) | (mParamDataPacket[1] << 0));

            // Snapshot IDs take priority: a reply whose ID belongs to a snapshot entry updates
            // nothing here. Unknown IDs are ignored as well.
            SnapshotData SnapshotDataFormat = mSnapshotDataSet.Where(p => p.IntID == ParamID).FirstOrDefault();
            if (SnapshotDataFormat == null)
            {
                ParamData ParameterData = ParamDataSet.Where(p => p.IntID == ParamID).FirstOrDefault();
                if (ParameterData != null)
                {
                    // This parameter is skipped before decoding, so its Value is never changed by
                    // a reply.
                    if (ParameterData.Name == "Ramp_Northstar_Overcurrent_Value")
                    {
                        return;
                    }
                    switch (ParameterData.Size)
                    {
                        case 1:
                            // One-byte values become decimal text. For Model, that text is then
                            // matched against VehicleData.Model and replaced by the vehicle's
                            // Name, or by "Unknown" when no entry matches.
                            ParameterData.Value = (mParamDataPacket[2] << 0).ToString();
                            if (ParameterData.Name.ToUpper() == "MODEL")
                            {
                                VehicleData vd = mVehicleDataSet.Where(p => p.Model == ParameterData.Value).FirstOrDefault();
                                if (vd != null)
                                {
                                    ParameterData.Value = vd.Name;
                                }
                                else
                                {
                                    ParameterData.Value = "Unknown";
                                }
                            }
                            break;
                        case 2:
                            // Two-byte values are read high byte first, so 0x31 0x38 gives 12600.
                            ParameterData.Value = ((mParamDataPacket[2] << 8) | (mParamDataPacket[3] << 0)).ToString();
                            if (ParameterData.Name == "Battery_Voltage")
                            {
                                double result = 0;
                                double.TryParse(ParameterData.Value, out result);
                                // Battery voltage arrives in thousandths: 12600 becomes 12.6 after
                                // dividing and rounding to two places.
                                result /= 1000;
                                result = Math.Round(result, 2);
                                ParameterData.Value = result.ToString();
                            }
                            if (ParameterData.Name == "Ramp_Reason_For_Stopping" || ParameterData.Name == "Kneel_Reason_For_Stopping")
                            {
                                // The two-byte code is mapped to a MotorReasonsForStop name, with
                                // "None" substituted for undefined codes.
                                ParameterData.Value = Enum.GetName(typeof(MotorReasonsForStop), ((mParamDataPacket[2] << 8) + mParamDataPacket[3]));
                                if (ParameterData.Value == null)
                                {
                                    ParameterData.Value = "None";
                                }
                            }
                            break;
                        case 4:
                            if (ParameterData.Name.ToUpper() == "BOOTLOADER_VERSION_NUMBER")
                            {
                                // The bootloader version is built from payload bytes 4 and 5 as
                                // decimal text, for example {1, 2} gives "1.2". Bytes 2 and 3 are
                                // not used.
                                ParameterData.Value = string.Format("{0}.{1}", mParamDataPacket[4], mParamDataPacket[5]);
                            }
                            else
                            {
                                // Other four-byte values are ASCII text split after two
                                // characters, for example "0102" becomes "01.02".
                                ParameterData.Value = Encoding.ASCII.GetString(mParamDataPacket, 2, 4);
                                ParameterData.Value = ParameterData.Value.Substring(0, 2) + "." + ParameterData.Value.Substring(2, 2);
                            }
                            break;
                        default:
                            ParameterData.Value = string.Empty; // Read parameter data error
                            break;
                    }
                    // Raised for every decoded parameter.
                    NewParamData(this, new ParamDataEventArgs(ParameterData));
                }
            }
        }

        public void ParseParamDataForVIN(VINData vd)
        {
            // Stores one VIN piece from the current reply as 1 or 4 ASCII characters; other sizes
            // store an empty string. The piece is kept even when no "vin" parameter exists.
            switch (vd.Size)
            {
                case 1:
                    vd.Value = Encoding.ASCII.GetString(mParamDataPacket, 2, 1);
                    break;
                case 4:
                    vd.Value = Encoding.ASCII.GetString(mParamDataPacket, 2, 4);
                    break;
                default:
                    vd.Value = string.Empty; // Read parameter data error
                    break;
            }
            // The VIN is published only if a parameter named "vin" (any case) exists.
            ParamData ParameterData = ParamDataSet.Where(p => p.Name.ToLower() == "vin").FirstOrDefault();
            if (ParameterData != null)
            {
                string vinString = "";
                // Concatenates the pieces in fixed key order. All five keys must be present.
                vinString += mVINDataDic["VIN1"].Value;
                vinString += mVINDataDic["VIN2"].Value;
                vinString += mVINDataDic["VIN3"].Value;
                vinString += mVINDataDic["VIN4"].Value;
                vinString += mVINDataDic["VIN5"].Value;
                // On a live link, the first empty piece in key order is requested and the method
                // returns without publishing. Each reply runs this again, so the pieces are
                // fetched one request at a time until none is empty. During playback, whatever has
                // arrived is published.
                if (!mLogFilePlayerActive)
                {
                    foreach (var v in VINDataDic.Values)
                    {
                        if (v.Value == "")
                        {
                            // The data-transfer session flag is cleared before each follow-up
                            // request.
                            DataTransferMultiPacketSession = false;
                            LanlaTroInterface.SendReadDataByIDReq(v.ID);
                            return;
                        }
                    }
                }
                // Reached only when no piece is empty, or during playback.
                ParameterData.Value = vinString;
                mVIN = ParameterData.Value;
                NewParamData(this, new ParamDataEventArgs(ParameterData));
            }
        }

        private void ParseFaultData(FaultDataEvenArgs e)
        {
            // Driver fault reports pass straight through to subscribers.
            if (NewFaultData != null)
                NewFaultData(this, e);
        }

        private void AppendDataLog(string DataLogMsg)
        {
            // Writes nothing during log playback or while DataLog is false.
            if (!mLogFilePlayerActive)
            {
                if (DataLog == true)
                {
                    NewDataLog(this, DataLogMsg);
                }
            }
        }

        /// <summary>
        /// Shared packet builders and parsers for the transports. Bit index 0 of a BitArray made
        /// from a byte is that byte's lowest bit, so bits 4-7 form the high nibble. The virtual
        /// Send methods do nothing here; CAN and USB override them, and Serial overrides none, so
        /// sends through a Serial instance are no-ops.
        /// </summary>
        public abstract class SELNEBEXInterface
        {
            protected SELNEBEXModule mSELNEBEXModule;

            protected void SetPacketType(PacketType _PacketTypeData, ref BitArray _BitData)
            {
                // Copies the low four bits of the type into bits 4-7 and leaves the low nibble
                // alone. FirstFrame, for example, sets the header to 0x1_.
                BitArray b = new BitArray(new byte[] { (byte)_PacketTypeData });
                _BitData.Set(4, b.Get(0));
                _BitData.Set(5, b.Get(1));
                _BitData.Set(6, b.Get(2));
                _BitData.Set(7, b.Get(3));
            }

            protected void SetDataSizeForSingleFrame(int _DataSize, ref BitArray _BitData)
            {
                // Copies only the low four bits of the size into bits 0-3, so sizes of 16 or more
                // wrap: 17 is written as 1.
                BitArray b = new BitArray(new byte[] { (byte)_DataSize });
                _BitData.Set(0, b.Get(0));
                _BitData.Set(1, b.Get(1));
                _BitData.Set(2, b.Get(2));
                _BitData.Set(3, b.Get(3));
            }

            protected void SetDataSizeForFirstFrame(int _DataSize, ref BitArray _BitData0, ref BitArray _BitData1)
            {
                // Writes a 12-bit size: the low byte goes into header byte 1 and the low nibble of
                // the high byte into byte 0. This relies on BitConverter returning the low byte
                // first, as on a little-endian host. For example, 0x123 with FirstFrame gives 0x11
                // 0x23. Higher bits are lost.
                byte[] dataSize = BitConverter.GetBytes((short)_DataSize);
                for (int i = 0; i < dataSize.Length; i++)
                {
                    BitArray b = new BitArray(new byte[] { dataSize[i] });
                    if (i == 0)
                    {
                        for (int j = 0; j < 8; j++)
                        {
                            _BitData1.Set(j, b.Get(j));
                        }
                    }
                    else if (i == 1)
                    {
                        for (int j = 0; j < 4; j++)
                        {
                            _BitData0.Set(j, b.Get(j));
                        }
                    }
                }
            }

            protected void SetSeqNoForConsecutiveFrame(MultiPacketDataType _MultiPacketDataType, ref BitArray _BitData)
            {
                // For DataTransfer, the shared counter is advanced and wraps from 15 back to 1, so
                // frames are numbered 1 to 15 and then 1 again. Every call uses up a number.
                // ParamData leaves the nibble at 0.
                byte[] seq = new byte[]{ 0 };
                if(_MultiPacketDataType == MultiPacketDataType.DataTransfer)
                {
                    mSELNEBEXModule.mDataTransferMultiPacketFrameSeq++;
                    if (mSELNEBEXModule.mDataTransferMultiPacketFrameSeq > 0x0F)
                    {
                        mSELNEBEXModule.mDataTransferMultiPacketFrameSeq = 1;
                    }
                    seq[0] = (byte)mSELNEBEXModule.mDataTransferMultiPacketFrameSeq;
                }
                BitArray b = new BitArray(seq);
                _BitData.Set(0, b.Get(0));
                _BitData.Set(1, b.Get(1));
                _BitData.Set(2, b.Get(2));
                _BitData.Set(3, b.Get(3));
            }

            protected void SetFlowStatusForFlowControlFrame(FlowStatus _FlowStatusData, ref BitArray _BitData)
            {
                // Writes only the low nibble; the type nibble comes from SetPacketType.
                BitArray b = new BitArray(new byte[] { (byte)_FlowStatusData });
                _BitData.Set(0, b.Get(0));
                _BitData.Set(1, b.Get(1));
                _BitData.Set(2, b.Get(2));
                _BitData.Set(3, b.Get(3));
            }

            protected void SetTesterPresentReq(bool MotorDataReq, bool LEDDataReq, byte[] Packet)
            {
                // The header is a single frame of size 2 (0x02). In the flags byte, bit 4 is set
                // when motor data is not wanted and bit 0 when LED data is not wanted. So both
                // wanted gives 0x00, motor off gives 0x10, and both off gives 0x11.
                byte[] tpFlags = new byte[] { 0x00 };
                BitArray b0 = new BitArray(tpFlags);

                SetPacketType(PacketType.SingleFrame, ref b0);
                SetDataSizeForSingleFrame(2, ref b0);
                b0.CopyTo(tpFlags, 0);

                byte[] reqFlags = new byte[] { 0x00 };
                BitArray b1 = new BitArray(reqFlags);
                if (MotorDataReq)
                {
                    b1[4] = false;
                }
                else
                {
                    b1[4] = true;
                }                
                if (LEDDataReq)
                {
                    b1[0] = false;
                }
                else
                {
                    b1[0] = true;
                }
                b1.CopyTo(reqFlags, 0);

                Packet[0] = tpFlags[0]; //0x02;
                Packet[1] = SID_TESTER_PRESENT_REQ; //0x3E;
                Packet[2] = reqFlags[0];
            }
            protected void SetDiagnosticSessionReq(byte[] Packet)
            {
                // Single frame of size 2 with a 0x00 sub-byte. The other packet bytes stay zero
                // from the new array.
                byte[] b = new byte[] { 0x00 };
                BitArray ba = new BitArray(b);

                SetPacketType(PacketType.SingleFrame, ref ba);
                SetDataSizeForSingleFrame(2, ref ba);
                ba.CopyTo(b, 0);

                Packet[0] = b[0]; //0x02;
                Packet[1] = SID_DIAGNOSTIC_SESSION_REQ; //0x10;
                Packet[2] = 0x00;
            }

            protected void SetECUResetReq(byte[] Packet)
            {
                byte[] b = new byte[] { 0x00 };
                BitArray ba = new BitArray(b);

                SetPacketType(PacketType.SingleFrame, ref ba);
                SetDataSizeForSingleFrame(2, ref ba);
                ba.CopyTo(b, 0);

                Packet[0] = b[0]; //0x02;
                Packet[1] = SID_ECU_RESET_REQ; //0x11;
                Packet[2] = 0x00;
            }

            protected void SetClearDiagnosticInfoReq(byte[] Packet)
            {
                byte[] b = new byte[] { 0x00 };
                BitArray ba = new BitArray(b);

                SetPacketType(PacketType.SingleFrame, ref ba);
                SetDataSizeForSingleFrame(2, ref ba);
                ba.CopyTo(b, 0);

                Packet[0] = b[0]; //0x02;
                Packet[1] = SID_CLEAR_DIAGNOSTIC_INFO_REQ; //0x14;
                Packet[2] = 0x00;
            }

            protected void SetDefaultsInEEPROM(byte[] Packet)
            {
                // Uses a literal header of 0x01 instead of the bit helpers, meaning a single frame
                // of size 1.
                Packet[0] = 0x01;
                Packet[1] = SID_SET_DEFAULTS_IN_EEPROM;
                Packet[2] = 0x00;
            }

            protected void SetReadDataByIDReq(string DataIDHexString, byte[] Packet)
            {
                byte[] b = new byte[] { 0x00 };
                BitArray ba = new BitArray(b);

                SetPacketType(PacketType.SingleFrame, ref ba);
                SetDataSizeForSingleFrame(3, ref ba);
                ba.CopyTo(b, 0);

                // Header 0x03. The first two bytes that Utility.HexStringToByteArray returns
                // become packet bytes 2 and 3; a shorter result throws.
                byte[] dataIDBytes = Utility.HexStringToByteArray(DataIDHexString);

                Packet[0] = b[0]; //0x03;
                Packet[1] = SID_READ_DATA_BY_ID_REQ; //0x22;
                Packet[2] = dataIDBytes[0];
                Packet[3] = dataIDBytes[1];
            }

            protected void SetWriteDataByIDReq(string DataIDHexString, Byte[] ByteData, byte[] Packet)
            {
                byte[] b = new byte[] { 0x00 };
                BitArray ba = new BitArray(b);

                SetPacketType(PacketType.SingleFrame, ref ba);
                // The size is data length plus 3, so 4 data bytes give header 0x07. In an 8-byte
                // packet, more than 4 data bytes would write past the end and throw.
                SetDataSizeForSingleFrame(ByteData.Length + 3, ref ba);
                ba.CopyTo(b, 0);

                byte[] dataIDBytes = Utility.HexStringToByteArray(DataIDHexString);

                Packet[0] = b[0]; //3+ByteData.Length;
                Packet[1] = SID_WRITE_DATA_BY_ID_REQ; //0x2E;
                Packet[2] = dataIDBytes[0];
                Packet[3] = dataIDBytes[1];
                for (int i = 0; i < ByteData.Length; i++)
                {
                    Packet[i + 4] = ByteData[i];
                }
            }

            protected void SetRoutineControlReq(RoutineControlType RoutineCtrlType, string RoutineIDHexString, byte[] Packet)
            {
                SetRoutineControlReq(RoutineCtrlType, RoutineIDHexString, null, Packet);
            }

            protected void SetRoutineControlReq(RoutineControlType RoutineCtrlType, string RoutineIDHexString, byte[] RoutineData, byte[] Packet)
            {
                byte[] b = new byte[] { 0x00 };
                BitArray ba = new BitArray(b);

                // Always only one size.
                SetPacketType(PacketType.SingleFrame, ref ba);
                // The base size is 4. Routine data is appended from byte 5 only while the header
                // plus its length stays at most 7, so up to 3 bytes fit: 2 bytes make the header
                // 0x06, and 4 bytes throw FormatException.
                SetDataSizeForSingleFrame(4, ref ba);
                ba.CopyTo(b, 0);

                byte rControlType = (byte)RoutineCtrlType;
                byte[] dataIDBytes = Utility.HexStringToByteArray(RoutineIDHexString);

                Packet[0] = b[0]; // 0x04;
                Packet[1] = SID_ROUTINE_CONTROL_REQ; //0x31;
                Packet[2] = rControlType;
                Packet[3] = dataIDBytes[0];
                Packet[4] = dataIDBytes[1];

                if (Packet.Length > 5 && RoutineData != null )
                {
                    if ((Packet[0] + RoutineData.Length) <= 7) // Make sure the data will fit in the packet, if so, add packet
                    {
                        for (int i = 0; i < RoutineData.Length; i++)
                        {
                            Packet[i + 5] = RoutineData[i];
                        }
                        Packet[0] = (byte)(Packet[0]+ RoutineData.Length); // The data length is the length of the actual data (not the bytes preceeding it) + the length of the routine data
                    }
                    else
                    {
                        throw new FormatException("LanlaTro Message format is incorrect. Length of RoutineData is too large to fit in message format.");
                    }
                }
                
            }
                        
            protected void SetProgramDownloadReq(byte[] Packet)
            {                
                byte[] b = new byte[] { 0x00 };
                BitArray ba = new BitArray(b);

                SetPacketType(PacketType.SingleFrame, ref ba);
                SetDataSizeForSingleFrame(2, ref ba);
                ba.CopyTo(b, 0);

                Packet[0] = b[0]; //0x02;
                Packet[1] = SID_PROGRAM_DOWNLOAD_REQ; //0x34;
                Packet[2] = 0x00;
            }

            protected void SetDataTransferReqFirstFrame(byte[] ByteData, byte[] Packet)
            {
                byte[] b0 = new byte[] { 0x00 };
                BitArray ba0 = new BitArray(b0);

                byte[] b1 = new byte[] { 0x00 };
                BitArray ba1 = new BitArray(b1);

                SetPacketType(PacketType.FirstFrame, ref ba0);
                // The declared size is ByteData.Length + 1. For example, 7 bytes give header bytes
                // 0x10 0x08.
                SetDataSizeForFirstFrame(ByteData.Length + 1, ref ba0, ref ba1);
                ba0.CopyTo(b0, 0);
                ba1.CopyTo(b1, 0);

                Packet[0] = b0[0]; //0x66;
                Packet[1] = b1[0]; //0x80;
                Packet[2] = SID_DATA_TRANSFER_REQ; //0x36;
                // ByteData is indexed by packet position. Its elements 3 onward land at the same
                // indices, its first three elements are not copied, and an array longer than the
                // packet throws.
                for (int i = 3; i < ByteData.Length; i++)
                {
                    Packet[i] = ByteData[i];
                }
            }

            protected void SetDataTransferReqConsecutiveFrame(byte[] ByteData, byte[] Packet)
            {
                byte[] b = new byte[] { 0x00 };
                BitArray ba = new BitArray(b);

                SetPacketType(PacketType.ConsecutiveFrame, ref ba);
                // Building the frame advances the shared transfer counter. The first frame after a
                // session starts gets sequence 1 (header 0x21).
                SetSeqNoForConsecutiveFrame(MultiPacketDataType.DataTransfer, ref ba);
                ba.CopyTo(b, 0);

                Packet[0] = b[0];
                Packet[1] = SID_DATA_TRANSFER_REQ; //0x36;
                // As in the first frame, ByteData elements from index 2 land at the same packet
                // indices.
                for (int i = 2; i < ByteData.Length; i++)
                {
                    Packet[i] = ByteData[i];
                }
            }

            protected void SetDataTransferExitReq(byte[] Packet)
            {
                byte[] b = new byte[] { 0x00 };
                BitArray ba = new BitArray(b);

                SetPacketType(PacketType.SingleFrame, ref ba);
                SetDataSizeForSingleFrame(2, ref ba);
                ba.CopyTo(b, 0);

                Packet[0] = b[0]; //0x02;
                Packet[1] = SID_DATA_TRANSFER_EXIT_REQ; //0x37;
                Packet[2] = 0x00;
            }

            protected void SetFlowControlFrame(byte[] Packet)
            {
                byte[] b = new byte[] { 0x00 };
                BitArray ba = new BitArray(b);

                SetPacketType(PacketType.FlowControlFrame, ref ba);
                // Continue with bytes 1 and 2 zero, giving a packet that starts 0x30 0x00 0x00.
                SetFlowStatusForFlowControlFrame(FlowStatus.Continue, ref ba);
                ba.CopyTo(b, 0);

                Packet[0] = b[0]; //0xF0;
                Packet[1] = 0x00;
                Packet[2] = 0x00;
            }

            protected PacketType GetPacketType(byte[] Packet)
            {
                // Reads back the four bits that SetPacketType writes.
                BitArray b = new BitArray(new byte[] { Packet[0] });
                BitArray ba = new BitArray(4);
                for (int i = 4; i < 8; i++)
                {
                    ba[i - 4] = b[i];
                }
                return (PacketType)Utility.GetValueFromBitArray(ba);
            }

            protected int GetDataSizeFromFirstFrame(byte[] Packet)
            {
                byte[] byte0 = new byte[] { 0x00 };
                byte[] byte1 = new byte[] { 0x00 };
                byte0[0] = Packet[0];
                byte1[0] = Packet[1];

                BitArray b0 = new BitArray(byte0);
                BitArray b1 = new BitArray(byte1);
                // Rebuilds the 12-bit size that SetDataSizeForFirstFrame writes: bits 0-7 from
                // byte 1 and bits 8-11 from the low nibble of byte 0.
                BitArray ba = new BitArray(4 + 8);
                for (int i = 0; i < 8; i++)
                {
                    ba[i] = b1[i];
                }
                for (int i = 0; i < 4; i++)
                {
                    ba[i + 8] = b0[i];
                }
                return Utility.GetValueFromBitArray(ba);
            }

            protected int GetSeqNoFromConsecutiveFrame(byte[] Packet)
            {
                // Reads the low nibble of byte 0, where a consecutive frame keeps its sequence
                // number.
                BitArray b = new BitArray(new byte[] { Packet[0] });
                BitArray ba = new BitArray(4);
                for (int i = 0; i < 4; i++)
                {
                    ba[i] = b[i];
                }
                return Utility.GetValueFromBitArray(ba);
            }

            protected FlowStatus GetFlowStatusFromFlowControlFrame(byte[] Packet)
            {
                // Reads the low nibble of byte 0. Values 3 to 15 fall outside FlowStatus and end
                // up in the receive handlers' default branches.
                BitArray b = new BitArray(new byte[] { Packet[0] });
                BitArray ba = new BitArray(4);
                for (int i = 0; i < 4; i++)
                {
                    ba[i] = b[i];
                }
                return (FlowStatus)Utility.GetValueFromBitArray(ba);
            }

            /// <summary>
            /// SendTesterPresentReq is used to sned a tester present request based on the status of motor and LED statuses
            /// </summary>
            /// <param name="MotorDataReq"></param>
            /// <param name="LEDDataReq"></param>
            public virtual void SendTesterPresentReq(bool MotorDataReq, bool LEDDataReq)
            {

            }

            /// <summary>
            /// Overridden only by USB. On CAN and Serial interfaces this call does nothing.
            /// </summary>
            public virtual void SendBootloaderVersionReq()
            {

            }

            public virtual void SendDiagnosticSessionReq()
            {

            }

            public virtual void SendECUResetReq()
            {

            }

            public virtual void SendClearDiagnosticInfoReq()
            {

            }

            public virtual void SendReadDataByIDReq(string DataIDHexString)
            {

            }

            public virtual void SendWriteDataByIDReq(string DataIDHexString, Byte[] ByteData)
            {

            }

            public virtual void SendRoutineControlReq(RoutineControlType RoutineCtrlType, string RoutineIDHexString, Byte[] RoutineData)
            {

            }

            public virtual void SendRoutineControlReq(RoutineControlType RoutineCtrlType, string RoutineIDHexString)
            {

            }

            public virtual void SendProgramDownloadReq()
            {

            }

            public virtual void SendDataTransferReqFirstFrame(byte[] ByteData)
            {

            }

            public virtual void SendDataTransferReqConsecutiveFrame(byte[] ByteData)
            {

            }

            public virtual void SendDataTransferExitReq()
            {

            }

            public virtual void SendFlowControlFrame()
            {

            }

            /// <summary>
            /// Overridden only by USB, so on CAN the EEPROM defaults request is never sent.
            /// </summary>
            public virtual void SetDefaultsInEEPROM()
            {

            }
        }

        /// <summary>
        /// CAN transport. Each Send builds a new frame, fills it with a base-class builder and
        /// sends it through the module's CANCommunication. The request flags are set later, when
        /// the driver reports the frame in CAN_NewMessageSent.
        /// </summary>
        public class CAN : SELNEBEXInterface
        {
            public CAN(SELNEBEXModule _SELNEBEXModule)
            {
                mSELNEBEXModule = _SELNEBEXModule;
            }

            private CANFrame CreateNewCANFrame()
            {
                // A new zero-filled frame per request, so unused bytes go out as 0x00.
                CANFrame canFrame = new CANFrame();
                canFrame.Id = CANID_SELNEBEX_PCSERVICETOOL;
                canFrame.Data = new byte[CAN_PACKETSIZE];

                return canFrame;
            }

            public override void SendTesterPresentReq(bool MotorDataReq, bool LEDDataReq)
            {
                CANFrame canFrame = CreateNewCANFrame();
                SetTesterPresentReq(MotorDataReq, LEDDataReq, canFrame.Data);
                // The CAN transport must exist; these Send methods do not check for null.
                mSELNEBEXModule.mVMICANComm.SendCANMsg(canFrame);
            }

            public override void SendDiagnosticSessionReq()
            {
                CANFrame canFrame = CreateNewCANFrame();
                SetDiagnosticSessionReq(canFrame.Data);
                mSELNEBEXModule.mVMICANComm.SendCANMsg(canFrame);
            }

            public override void SendECUResetReq()
            {
                CANFrame canFrame = CreateNewCANFrame();
                SetECUResetReq(canFrame.Data);
                mSELNEBEXModule.mVMICANComm.SendCANMsg(canFrame);
            }

            public override void SendClearDiagnosticInfoReq()
            {
                CANFrame canFrame = CreateNewCANFrame();
                SetClearDiagnosticInfoReq(canFrame.Data);
                mSELNEBEXModule.mVMICANComm.SendCANMsg(canFrame);
            }

            public override void SendReadDataByIDReq(string DataIDHexString)
            {
                CANFrame canFrame = CreateNewCANFrame();
                SetReadDataByIDReq(DataIDHexString, canFrame.Data);
                mSELNEBEXModule.mVMICANComm.SendCANMsg(canFrame);
            }

            public override void SendWriteDataByIDReq(string DataIDHexString, byte[] ByteData)
            {
                CANFrame canFrame = CreateNewCANFrame();
                SetWriteDataByIDReq(DataIDHexString, ByteData, canFrame.Data);
                mSELNEBEXModule.mVMICANComm.SendCANMsg(canFrame);
            }

            public override void SendRoutineControlReq(RoutineControlType RoutineCtrlType, string RoutineIDHexString)
            {
                SendRoutineControlReq(RoutineCtrlType, RoutineIDHexString, null);
            }

            public override void SendRoutineControlReq(RoutineControlType RoutineCtrlType, string RoutineIDHexString, Byte[] RoutineData)
            {
                CANFrame canFrame = CreateNewCANFrame();
                SetRoutineControlReq(RoutineCtrlType, RoutineIDHexString, RoutineData, canFrame.Data);
                mSELNEBEXModule.mVMICANComm.SendCANMsg(canFrame);
            }

            public override void SendProgramDownloadReq()
            {
                CANFrame canFrame = CreateNewCANFrame();
                SetProgramDownloadReq(canFrame.Data);
                mSELNEBEXModule.mVMICANComm.SendCANMsg(canFrame);
            }

            public override void SendDataTransferReqFirstFrame(byte[] ByteData)
            {
                CANFrame canFrame = CreateNewCANFrame();
                SetDataTransferReqFirstFrame(ByteData, canFrame.Data);
                mSELNEBEXModule.mVMICANComm.SendCANMsg(canFrame);
            }

            public override void SendDataTransferReqConsecutiveFrame(byte[] ByteData)
            {
                CANFrame canFrame = CreateNewCANFrame();
                SetDataTransferReqConsecutiveFrame(ByteData, canFrame.Data);
                mSELNEBEXModule.mVMICANComm.SendCANMsg(canFrame);
            }

            public override void SendDataTransferExitReq()
            {
                CANFrame canFrame = CreateNewCANFrame();
                SetDataTransferExitReq(canFrame.Data);
                mSELNEBEXModule.mVMICANComm.SendCANMsg(canFrame);
            }

            public override void SendFlowControlFrame()
            {
                CANFrame canFrame = CreateNewCANFrame();
                SetFlowControlFrame(canFrame.Data);
                mSELNEBEXModule.mVMICANComm.SendCANMsg(canFrame);
            }

            public void CAN_NewMessageReceived(object sender, CANEventArgs e)
            {
                CANFrame canFrame = e.NewCanFrame;
                // Every received frame is echoed to subscribers before the ID filter, including
                // frames from IDs this class does not parse.
                if (mSELNEBEXModule.NewDataReceived != null)
                {
                    mSELNEBEXModule.NewDataReceived(this, new NewDataEventArgs(canFrame.Data));
                }
                if (canFrame.Id == CANID_SELNEBEX_CONTROLLER || canFrame.Id == CANID_SELNEBEX_HANDHELDTOOL)
                {
                    // The high nibble of byte 0 picks the handling. A frame whose type matches no
                    // case is ignored after the echo.
                    PacketType type = GetPacketType(canFrame.Data);
                    switch (type)
                    {
                        case PacketType.SingleFrame:
                            // For single frames, byte 1 is the SID.
                            mSELNEBEXModule.mSIDReceived = canFrame.Data[1];
                            if (mSELNEBEXModule.mSIDReceived == SID_LED_DATA)
                            {
                                // The LED bytes are copied, but ParseLEDDataFast receives the
                                // whole frame and reads its own offsets.
                                mSELNEBEXModule.mLEDDataPacket = new byte[6];
                                for(int i = 0; i < 6; i++)
                                {
                                    mSELNEBEXModule.mLEDDataPacket[i] = canFrame.Data[i + 2];
                                }
                                mSELNEBEXModule.ParseLEDDataFast(canFrame.Data);
                            }
                            if (mSELNEBEXModule.mSIDReceived == SID_RAMP_MOTOR_DATA)
                            {
                                mSELNEBEXModule.ParseMotorData(canFrame.Data);
                            }
                            if (mSELNEBEXModule.mSIDReceived == SID_READ_DATA_BY_ID_RES)
                            {
                                // Payload bytes 2 to 7 become the 6-byte parameter packet: 2 ID
                                // bytes followed by 4 value bytes.
                                mSELNEBEXModule.mParamDataPacket = new byte[6];
                                for (int i = 0; i < 6; i++)
                                {
                                    mSELNEBEXModule.mParamDataPacket[i] = canFrame.Data[i + 2];
                                }
                                // The data ID is the first four characters of the payload's hex
                                // text, in upper case.
                                string DataID = Utility.ByteArrayToHexString(mSELNEBEXModule.mParamDataPacket).Substring(0, 4).ToUpper();
                                // A VIN piece matches when its ID contains that text. If none
                                // matches, FirstOrDefault gives a default pair whose Value is
                                // null, and the reply is parsed as an ordinary parameter.
                                var VinKVP = mSELNEBEXModule.mVINDataDic.Where(p => p.Value.ID.Contains(DataID)).FirstOrDefault();
                                if (VinKVP.Value != null)
                                {
                                    mSELNEBEXModule.ParseParamDataForVIN(VinKVP.Value);
                                }
                                else
                                {
                                    mSELNEBEXModule.ParseParamData();
                                }
                                mSELNEBEXModule.mSIDReadDataByIDReq = false;
                                mSELNEBEXModule.mSIDReadDataByIDRes = true;
                            }

                            // Tester-present replies are accepted whatever was sent last. The
                            // other replies below must match mSIDSent.
                            if (mSELNEBEXModule.mSIDReceived == SID_TESTER_PRESENT_RES)
                            {
                                mSELNEBEXModule.mSIDTesterPresentReq = false;
                                mSELNEBEXModule.mSIDTesterPresentRes = true;
                            }
                            if (mSELNEBEXModule.mSIDSent == SID_DIAGNOSTIC_SESSION_REQ && mSELNEBEXModule.mSIDReceived == SID_DIAGNOSTIC_SESSION_RES)
                            {
                                mSELNEBEXModule.mSIDDiagnosticSessionReq = false;
                                mSELNEBEXModule.mSIDDiagnosticSessionRes = true;
                            }
                            if (mSELNEBEXModule.mSIDSent == SID_ROUTINE_CONTROL_REQ && mSELNEBEXModule.mSIDReceived == SID_ROUTINE_CONTROL_RES)
                            {
                                mSELNEBEXModule.mSIDRoutineControlReq = false;
                                mSELNEBEXModule.mSIDRoutineControlRes = true;
                            }
                            if (mSELNEBEXModule.mSIDSent == SID_DATA_TRANSFER_EXIT_REQ && mSELNEBEXModule.mSIDReceived == SID_DATA_TRANSFER_EXIT_RES)
                            {
                                mSELNEBEXModule.mSIDDataTransferExitReq = false;
                                mSELNEBEXModule.mSIDDataTransferExitRes = true;
                            }
                            if (mSELNEBEXModule.mSIDSent == SID_ECU_RESET_REQ && mSELNEBEXModule.mSIDReceived == SID_ECU_RESET_RES)
                            {
                                mSELNEBEXModule.mSIDECUResetReq = false;
                                mSELNEBEXModule.mSIDECUResetRes = true;
                            }
                            if (mSELNEBEXModule.mSIDSent == SID_WRITE_DATA_BY_ID_REQ && mSELNEBEXModule.mSIDReceived == SID_WRITE_DATA_BY_ID_RES)
                            {
                                mSELNEBEXModule.mSIDWriteDataByIDReq = false;
                                mSELNEBEXModule.mSIDWriteDataByIDRes = true;
                            }
                            if (mSELNEBEXModule.mSIDSent == SID_CLEAR_DIAGNOSTIC_INFO_REQ && mSELNEBEXModule.mSIDReceived == SID_CLEAR_DIAGNOSTIC_INFO_RES)
                            {
                                mSELNEBEXModule.mSIDClearDiagnosticInfoReq = false;
                                mSELNEBEXModule.mSIDClearDiagnosticInfoRes = true;
                            }
                            if (mSELNEBEXModule.mSIDSent == SID_PROGRAM_DOWNLOAD_REQ && mSELNEBEXModule.mSIDReceived == SID_PROGRAM_DOWNLOAD_RES)
                            {
                                mSELNEBEXModule.mSIDProgramDownloadReq = false;
                                mSELNEBEXModule.mSIDProgramDownloadRes = true;
                            }
                            break;
                        case PacketType.FirstFrame:
                            // For first frames, byte 2 is the SID because bytes 0-1 carry the
                            // 12-bit size.
                            mSELNEBEXModule.mSIDReceivedInFirstFrame = canFrame.Data[2];
                            switch (mSELNEBEXModule.mSIDReceivedInFirstFrame)
                            {
                                case SID_READ_DATA_BY_ID_RES:
                                    // Declared sizes under 5 are ignored. The first frame itself
                                    // carries 5 payload bytes (3 to 7) into buffer indices 0 to 4,
                                    // which leaves DataPos at 4.
                                    int dataSize = GetDataSizeFromFirstFrame(canFrame.Data);
                                    if (dataSize < 5 || canFrame.Data.Length < CAN_PACKETSIZE)
                                    {
                                        break;
                                    }
                                    // For example, a declared size of 12 fills indices 0-4 here,
                                    // and one consecutive frame then fills 5-11 and completes the
                                    // reply.
                                    mSELNEBEXModule.mParamDataMultiPacketDataSize = dataSize;
                                    mSELNEBEXModule.mParamDataMultiPacket = new byte[mSELNEBEXModule.mParamDataMultiPacketDataSize];
                                    int i = 0;
                                    for (i = 0; i < 5; i++)
                                    {
                                        mSELNEBEXModule.mParamDataMultiPacket[i] = canFrame.Data[i + 3];
                                    }
                                    mSELNEBEXModule.mParamDataMultiPacketDataPos = (i - 1);
                                    mSELNEBEXModule.mParamDataMultiPacketFrameSeq = 0;
                                    mSELNEBEXModule.mParamDataMultiPacketSession = true;
                                    mSELNEBEXModule.mParamDataMultiPacketSucceed = false;
                                    mSELNEBEXModule.mParamDataMultiPacketFlowControlContinue = false;
                                    break;
                                default:
                                    break;
                            }
                            // A flow-control Continue is sent for every first frame from the
                            // controller, including first frames whose SID or size check skipped
                            // reassembly.
                            SendFlowControlFrame();
                            break;
                        case PacketType.ConsecutiveFrame:
                            // The sequence nibble of the consecutive frame.
                            int MultiPacketDataFrameSeq = GetSeqNoFromConsecutiveFrame(canFrame.Data);
                            if (mSELNEBEXModule.mParamDataMultiPacketSession == true)
                            {
                                // Only the next sequence number is accepted. The counter wraps to
                                // 0 after 15, so the expected numbers run 1 to 15 and then 1
                                // again, matching the sender-side wrap in
                                // SetSeqNoForConsecutiveFrame.
                                if (mSELNEBEXModule.mParamDataMultiPacketFrameSeq + 1 == MultiPacketDataFrameSeq)
                                {
                                    mSELNEBEXModule.mParamDataMultiPacketFrameSeq++;
                                    if (mSELNEBEXModule.mParamDataMultiPacketFrameSeq == 0x0F)
                                    {
                                        mSELNEBEXModule.mParamDataMultiPacketFrameSeq = 0;
                                    }
                                    // Payload bytes 1 to 7 are appended one at a time. Once the
                                    // byte at index size-1 is written, reassembly completes. No
                                    // parsing happens here; only the packet and flags are updated.
                                    for (int k = 1; k < CAN_PACKETSIZE; k++)
                                    {
                                        mSELNEBEXModule.mParamDataMultiPacketDataPos++;
                                        mSELNEBEXModule.mParamDataMultiPacket[mSELNEBEXModule.mParamDataMultiPacketDataPos] = canFrame.Data[k];
                                        // Once the byte at the declared size is stored, the buffer
                                        // is copied to mParamDataPacket and success is flagged.
                                        // Bytes past the declared size in the last frame are
                                        // discarded.
                                        if (mSELNEBEXModule.mParamDataMultiPacketDataPos >= mSELNEBEXModule.mParamDataMultiPacketDataSize - 1)
                                        {
                                            mSELNEBEXModule.mParamDataPacket = new byte[mSELNEBEXModule.mParamDataMultiPacket.Length];
                                            Array.Copy(mSELNEBEXModule.mParamDataMultiPacket, mSELNEBEXModule.mParamDataPacket, mSELNEBEXModule.mParamDataMultiPacket.Length);
                                            mSELNEBEXModule.mParamDataMultiPacketDataPos = 0;
                                            mSELNEBEXModule.mParamDataMultiPacketFrameSeq = 0;
                                            mSELNEBEXModule.mParamDataMultiPacketSucceed = true;
                                            mSELNEBEXModule.mSIDReadDataByIDReq = false;
                                            mSELNEBEXModule.mSIDReadDataByIDRes = true;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    // On a sequence mismatch, the position and counter reset and
                                    // success is cleared. The session flag stays set.
                                    mSELNEBEXModule.mParamDataMultiPacketDataPos = 0;
                                    mSELNEBEXModule.mParamDataMultiPacketFrameSeq = 0;
                                    mSELNEBEXModule.mParamDataMultiPacketSucceed = false;
                                }
                            }
                            break;
                        case PacketType.FlowControlFrame:
                            // Flow control from the controller gates outgoing data transfer. It
                            // has an effect only while a transfer session is active.
                            FlowStatus flowStatus = GetFlowStatusFromFlowControlFrame(canFrame.Data);
                            switch (flowStatus)
                            {
                                case FlowStatus.Continue:
                                    if (mSELNEBEXModule.mDataTransferMultiPacketSession == true)
                                    {
                                        mSELNEBEXModule.mDataTransferMultiPacketFlowControlContinue = true;
                                    }
                                    break;
                                default:
                                    if (mSELNEBEXModule.mDataTransferMultiPacketSession == true)
                                    {
                                        mSELNEBEXModule.mDataTransferMultiPacketFlowControlContinue = false;
                                    }
                                break;
                            }                            
                            break;
                    }
                }
            }

            public void CAN_NewMessageSent(object sender, CANEventArgs e)
            {
                // Every frame the driver reports as sent is echoed first. Unlike the receive
                // handler, there is no ID filter.
                CANFrame canFrame = e.NewCanFrame;
                if(mSELNEBEXModule.NewDataSent != null)   
                {
                    mSELNEBEXModule.NewDataSent(this, new NewDataEventArgs(canFrame.Data));
                }

                PacketType type = GetPacketType(canFrame.Data);
                switch (type)
                {
                    case PacketType.SingleFrame:
                        // Records the sent SID so that later replies can be paired with it.
                        mSELNEBEXModule.mSIDSent = canFrame.Data[1];
                        if (mSELNEBEXModule.mSIDSent == SID_TESTER_PRESENT_REQ)
                        {
                            mSELNEBEXModule.mSIDTesterPresentReq = true;
                            mSELNEBEXModule.mSIDTesterPresentRes = false;
                        }
                        if (mSELNEBEXModule.mSIDSent == SID_DIAGNOSTIC_SESSION_REQ)
                        {
                            mSELNEBEXModule.mSIDDiagnosticSessionReq = true;
                            mSELNEBEXModule.mSIDDiagnosticSessionRes = false;
                        }
                        if (mSELNEBEXModule.mSIDSent == SID_ROUTINE_CONTROL_REQ)
                        {
                            mSELNEBEXModule.mSIDRoutineControlReq = true;
                            mSELNEBEXModule.mSIDRoutineControlRes = false;
                        }
                        if (mSELNEBEXModule.mSIDSent == SID_DATA_TRANSFER_EXIT_REQ)
                        {
                            mSELNEBEXModule.mSIDDataTransferExitReq = true;
                            mSELNEBEXModule.mSIDDataTransferExitRes = false;
                        }
                        if (mSELNEBEXModule.mSIDSent == SID_ECU_RESET_REQ)
                        {
                            mSELNEBEXModule.mSIDECUResetReq = true;
                            mSELNEBEXModule.mSIDECUResetRes = false;
                        }
                        if (mSELNEBEXModule.mSIDSent == SID_READ_DATA_BY_ID_REQ)
                        {
                            mSELNEBEXModule.mSIDReadDataByIDReq = true;
                            mSELNEBEXModule.mSIDReadDataByIDRes = false;
                        }
                        if (mSELNEBEXModule.mSIDSent == SID_WRITE_DATA_BY_ID_REQ)
                        {
                            mSELNEBEXModule.mSIDWriteDataByIDReq = true;
                            mSELNEBEXModule.mSIDWriteDataByIDRes = false;
                        }
                        if (mSELNEBEXModule.mSIDSent == SID_CLEAR_DIAGNOSTIC_INFO_REQ)
                        {
                            mSELNEBEXModule.mSIDClearDiagnosticInfoRes = true;
                            mSELNEBEXModule.mSIDClearDiagnosticInfoReq = false;
                        }
                        if (mSELNEBEXModule.mSIDSent == SID_PROGRAM_DOWNLOAD_REQ)
                        {
                            mSELNEBEXModule.mSIDProgramDownloadRes = true;
                            mSELNEBEXModule.mSIDProgramDownloadReq = false;
                        }
                        break;
                    case PacketType.FirstFrame:
                        // A first frame carrying the transfer SID starts the data-transfer
                        // session. The counter resets to 0 and Continue goes false, so the sender
                        // waits for a Continue flow-control frame.
                        mSELNEBEXModule.mSIDSentInFirstFrame = canFrame.Data[2];
                        switch (mSELNEBEXModule.mSIDSentInFirstFrame)
                        {
                            // The data-transfer session is keyed on the transfer SID at byte 2
                            // of a first frame.
                            case SID_DATA_TRANSFER_REQ:
                                mSELNEBEXModule.mDataTransferMultiPacketFrameSeq = 0;
                                mSELNEBEXModule.mDataTransferMultiPacketSession = true;
                                mSELNEBEXModule.mDataTransferMultiPacketSucceed = false;
                                mSELNEBEXModule.mDataTransferMultiPacketFlowControlContinue = false;
                                break;
                        }
                        break;
                    case PacketType.FlowControlFrame:
                        // A Continue flow-control frame sent during a parameter reassembly sets
                        // ParamDataMultiPacketFlowControlContinue; any other status clears it.
                        FlowStatus flowStatus = GetFlowStatusFromFlowControlFrame(canFrame.Data);
                        switch (flowStatus)
                        {
                            case FlowStatus.Continue:
                                if (mSELNEBEXModule.mParamDataMultiPacketSession == true)
                                {
                                    mSELNEBEXModule.mParamDataMultiPacketFlowControlContinue = true;
                                }
                                break;
                            default:
                                if (mSELNEBEXModule.mParamDataMultiPacketSession == true)
                                {
                                    mSELNEBEXModule.mParamDataMultiPacketFlowControlContinue = false;
                                }
                            break;
                        }                  
                        break;
                }
            }

            public void CAN_FaultMessageReceived(object sender, FaultDataEvenArgs e)
            {
                mSELNEBEXModule.ParseFaultData(e);
            }

            public void CAN_ConnectionLost(object sender, EventArgs e)
            {
                // Forwards the driver's loss report at once, with no debounce.
                if (mSELNEBEXModule.ConnectionLost != null)
                    mSELNEBEXModule.ConnectionLost(this, e);
            }
        }

        /// <summary>
        /// USB transport. It sends the same 8-byte packets without a CAN ID. It adds the bootloader
        /// version and EEPROM defaults requests, text-message pass-through for bootloader and log
        /// playback, and a debounce on connection-loss reports.
        /// </summary>
        public class USB : SELNEBEXInterface
        {
            /// <summary>
            /// Ensures ConnectionLost is raised once per outage. It is cleared again on reconnect.
            /// </summary>
            private bool mVMIQIsTimedOut = false;
            private Stopwatch swConnectionTimeout = new Stopwatch();
            /// <summary>
            /// Milliseconds of continuous loss reports required before ConnectionLost is raised.
            /// </summary>
            private long mUSBConnectionWaitTime = 5000;
            private bool mMonitorTimeout = true;
            public USB(SELNEBEXModule _SELNEBEXModule)
            {
                mSELNEBEXModule = _SELNEBEXModule;
            }

            /// ~USB is the class destructor used to ensure proper resource cleanup when an object of this class is no longer needed.
            ~USB()
            {
                Dispose(false);
            }

            /// <summary>
            /// Dispose is used to reduce overhead in the system by allowing for a single call to dispose of objects of this class
            /// instead of calling this->Dispose individually. It also ensures the finalized version of the object is not called once
            /// Dispose is called.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                // prevent finalization code for this object from executing a second time.
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Dispose is the private function used to Dispose of objects owned by this class (both inside and outside of the class structure)
            /// </summary>
            /// <param name="flag">flag is used to determine whether or not remaning managed resources should be cleaned up or not.</param>
            private void Dispose(bool flag)
            {
                // Clearing this flag ends the TimeoutMonitor loop.
                mMonitorTimeout = false;
                /* No declared or constructed items in this class */
            }

            private byte[] CreateNewUSBPacket()
            {
                // A new zero-filled packet per request.
                byte[] newPacket = new byte[USB_PACKETSIZE];
     
                return newPacket;
            }

            public override void SendTesterPresentReq(bool MotorDataReq, bool LEDDataReq)
            {
                byte[] newPacket = CreateNewUSBPacket();
                SetTesterPresentReq(MotorDataReq, LEDDataReq, newPacket);
                mSELNEBEXModule.mVMIUSBComm.SendUSBMsg(newPacket);
            }

            public override void SendDiagnosticSessionReq()
            {
                byte[] newPacket = CreateNewUSBPacket();
                SetDiagnosticSessionReq(newPacket);
                mSELNEBEXModule.mVMIUSBComm.SendUSBMsg(newPacket);
            }

            public override void SendBootloaderVersionReq()
            {
                // A raw 7-byte message built without the packet helpers. It also marks the version
                // request as sent on the module.
                byte[] bootloaderVersion = new byte[7];
                bootloaderVersion[0] = 0x01;
                bootloaderVersion[1] = 0x10;
                bootloaderVersion[2] = 0x01;
                bootloaderVersion[3] = 0x21; // SID: Calibration File / CRC Position Request
                bootloaderVersion[4] = 0x10; // ID: Boot loader Version
                bootloaderVersion[5] = 0x10;
                bootloaderVersion[6] = 0x04;
                mSELNEBEXModule.mVMIUSBComm.SendUSBMsg(bootloaderVersion);
                mSELNEBEXModule.mBootloaderVerRequestSent = true;
            }

            public override void SendECUResetReq()
            {
                byte[] newPacket = CreateNewUSBPacket();
                SetECUResetReq(newPacket);
                mSELNEBEXModule.mVMIUSBComm.SendUSBMsg(newPacket);
            }

            public override void SendClearDiagnosticInfoReq()
            {
                byte[] newPacket = CreateNewUSBPacket();
                SetClearDiagnosticInfoReq(newPacket);
                mSELNEBEXModule.mVMIUSBComm.SendUSBMsg(newPacket);
            }

            public override void SendReadDataByIDReq(string DataIDHexString)
            {
                byte[] newPacket = CreateNewUSBPacket();
                SetReadDataByIDReq(DataIDHexString, newPacket);
                mSELNEBEXModule.mVMIUSBComm.SendUSBMsg(newPacket);
            }

            public override void SendWriteDataByIDReq(string DataIDHexString, byte[] ByteData)
            {
                byte[] newPacket = CreateNewUSBPacket();
                SetWriteDataByIDReq(DataIDHexString, ByteData, newPacket);
                mSELNEBEXModule.mVMIUSBComm.SendUSBMsg(newPacket);
            }

            public override void SendRoutineControlReq(RoutineControlType RoutineCtrlType, string RoutineIDHexString)
            {
                SendRoutineControlReq(RoutineCtrlType, RoutineIDHexString, null);
            }

            public override void SendRoutineControlReq(RoutineControlType RoutineCtrlType, string RoutineIDHexString, Byte[] RoutineData)
            {
                byte[] newPacket = CreateNewUSBPacket();
                SetRoutineControlReq(RoutineCtrlType, RoutineIDHexString, RoutineData, newPacket);
                mSELNEBEXModule.mVMIUSBComm.SendUSBMsg(newPacket);
            }

            public override void SendProgramDownloadReq()
            {
                byte[] newPacket = CreateNewUSBPacket();
                SetProgramDownloadReq(newPacket);
                mSELNEBEXModule.mVMIUSBComm.SendUSBMsg(newPacket);
            }

            public override void SendDataTransferReqFirstFrame(byte[] ByteData)
            {
                byte[] newPacket = CreateNewUSBPacket();
                SetDataTransferReqFirstFrame(ByteData, newPacket);
                mSELNEBEXModule.mVMIUSBComm.SendUSBMsg(newPacket);
            }

            public override void SendDataTransferReqConsecutiveFrame(byte[] ByteData)
            {
                byte[] newPacket = CreateNewUSBPacket();
                SetDataTransferReqConsecutiveFrame(ByteData, newPacket);
                mSELNEBEXModule.mVMIUSBComm.SendUSBMsg(newPacket);
            }

            public override void SendDataTransferExitReq()
            {
                byte[] newPacket = CreateNewUSBPacket();
                SetDataTransferExitReq(newPacket);
                mSELNEBEXModule.mVMIUSBComm.SendUSBMsg(newPacket);
            }

            public override void SendFlowControlFrame()
            {
                byte[] newPacket = CreateNewUSBPacket();
                SetFlowControlFrame(newPacket);
                mSELNEBEXModule.mVMIUSBComm.SendUSBMsg(newPacket);
            }

            public override void SetDefaultsInEEPROM()
            {
                byte[] newPacket = CreateNewUSBPacket();
                SetDefaultsInEEPROM(newPacket);
                mSELNEBEXModule.mVMIUSBComm.SendUSBMsg(newPacket);
            }
            
            public void USB_NewMessageReceived(object sender, USBEventArgs e)
            {
                NewDataEventArgs ndea;
                // The boot load version request does not use hid protocols so it is added as-is
                if (e.Message != null && e.Message != "")
                {
                    // Text messages (recorded header lines or other non-packet traffic) go to
                    // subscribers with Message set, and no packet parsing follows.
                    ndea = new NewDataEventArgs(null);
                    ndea.Message = e.Message;
                    if (mSELNEBEXModule.NewDataReceived != null)
                    {
                        mSELNEBEXModule.NewDataReceived(this, ndea);
                    }
                    return;
                }
                else
                {
                    // While the bootloader is active, the raw packet is also handed to
                    // NewBootloaderMessage, and normal parsing still continues.
                    if (mSELNEBEXModule.Bootloader != null && mSELNEBEXModule.Bootloader.BootloaderActive)
                    {
                        if (mSELNEBEXModule.NewBootloaderMessage != null)
                        {
                            mSELNEBEXModule.NewBootloaderMessage(this, new NewDataEventArgs(e.USBPacket));
                        }
                    }
                }

                // Empty packets and packets longer than 8 bytes are dropped before any parsing.
                if (e.USBPacket.Length == 0 || e.USBPacket.Length > USB_PACKETSIZE) // the USB packet takes the first byte and reads the number of bytes to return
                {
                    return;
                }
               
                if (mSELNEBEXModule.NewDataReceived != null)
                {
                    // Subscribers get the length byte plus that many bytes. For example, {0x03,
                    // 0x62, 0xAA, 0xBB, 0, 0, 0, 0} is reported as its first 4 bytes. If the first
                    // byte is larger than the packet, Take returns the whole packet.
                    mSELNEBEXModule.NewDataReceived(this, new NewDataEventArgs(e.USBPacket.Take(e.USBPacket[0]+1).ToArray())); // fire event
                }
                
                PacketType type = GetPacketType(e.USBPacket);
                switch (type)
                {
                    case PacketType.SingleFrame:
                        // A single frame needs at least the header and SID.
                        if (e.USBPacket.Length < 2)
                        {
                            break;
                        }
                        mSELNEBEXModule.mSIDReceived = e.USBPacket[1];
                        switch(mSELNEBEXModule.mSIDReceived)
                        {
                            case SID_RAMP_MOTOR_DATA:
                                mSELNEBEXModule.ParseMotorData(e.USBPacket);
                                break;
                            case SID_READ_DATA_BY_ID_RES:
                                // Only Length - 2 bytes are copied, so a short packet, such as a
                                // recorded line, leaves the remaining slots at zero.
                                mSELNEBEXModule.mParamDataPacket = new byte[6]; // 2 Bytes SID (service ID) + 4 Bytes data(packetLength - 2Bytesid)
                                for (int i = 0; i < e.USBPacket.Length - 2; i++)
                                {
                                    mSELNEBEXModule.mParamDataPacket[i] = e.USBPacket[i + 2];
                                }
                                string DataID = Utility.ByteArrayToHexString(mSELNEBEXModule.mParamDataPacket).Substring(0, 4).ToUpper();
                                var VinKVP = mSELNEBEXModule.mVINDataDic.Where(p => p.Value.ID.Contains(DataID)).FirstOrDefault();
                                if (VinKVP.Value != null)
                                {
                                    mSELNEBEXModule.ParseParamDataForVIN(VinKVP.Value);
                                }
                                else
                                {
                                    mSELNEBEXModule.ParseParamData();
                                }
                                mSELNEBEXModule.mSIDReadDataByIDReq = false;
                                mSELNEBEXModule.mSIDReadDataByIDRes = true;
                                break;
                            case SID_LED_DATA: // get LED data
                                // ParseLEDDataFast ignores packets shorter than 7 bytes, so short
                                // recorded LED lines change nothing.
                                mSELNEBEXModule.ParseLEDDataFast(e.USBPacket);
                                break;
                            default:
                                // Flag handling runs only for SIDs other than motor, read-by-ID
                                // and LED. Read-by-ID sets its own flags above.
                                if (mSELNEBEXModule.mSIDReceived == SID_TESTER_PRESENT_RES)
                                {
                                    mSELNEBEXModule.mSIDTesterPresentReq = false;
                                    mSELNEBEXModule.mSIDTesterPresentRes = true;
                                }
                                if (mSELNEBEXModule.mSIDSent == SID_DIAGNOSTIC_SESSION_REQ && mSELNEBEXModule.mSIDReceived == SID_DIAGNOSTIC_SESSION_RES)
                                {
                                    mSELNEBEXModule.mSIDDiagnosticSessionReq = false;
                                    mSELNEBEXModule.mSIDDiagnosticSessionRes = true;
                                }
                                if (mSELNEBEXModule.mSIDSent == SID_ROUTINE_CONTROL_REQ && mSELNEBEXModule.mSIDReceived == SID_ROUTINE_CONTROL_RES)
                                {
                                    mSELNEBEXModule.mSIDRoutineControlReq = false;
                                    mSELNEBEXModule.mSIDRoutineControlRes = true;
                                }
                                if (mSELNEBEXModule.mSIDSent == SID_DATA_TRANSFER_EXIT_REQ && mSELNEBEXModule.mSIDReceived == SID_DATA_TRANSFER_EXIT_RES)
                                {
                                    mSELNEBEXModule.mSIDDataTransferExitReq = false;
                                    mSELNEBEXModule.mSIDDataTransferExitRes = true;
                                }
                                if (mSELNEBEXModule.mSIDSent == SID_ECU_RESET_REQ && mSELNEBEXModule.mSIDReceived == SID_ECU_RESET_RES)
                                {
                                    mSELNEBEXModule.mSIDECUResetReq = false;
                                    mSELNEBEXModule.mSIDECUResetRes = true;
                                }
                                if (mSELNEBEXModule.mSIDSent == SID_WRITE_DATA_BY_ID_REQ && mSELNEBEXModule.mSIDReceived == SID_WRITE_DATA_BY_ID_RES)
                                {
                                    mSELNEBEXModule.mSIDWriteDataByIDReq = false;
                                    mSELNEBEXModule.mSIDWriteDataByIDRes = true;
                                }
                                if (mSELNEBEXModule.mSIDSent == SID_CLEAR_DIAGNOSTIC_INFO_REQ && mSELNEBEXModule.mSIDReceived == SID_CLEAR_DIAGNOSTIC_INFO_RES)
                                {
                                    mSELNEBEXModule.mSIDClearDiagnosticInfoReq = false;
                                    mSELNEBEXModule.mSIDClearDiagnosticInfoRes = true;
                                }
                                if (mSELNEBEXModule.mSIDSent == SID_PROGRAM_DOWNLOAD_REQ && mSELNEBEXModule.mSIDReceived == SID_PROGRAM_DOWNLOAD_RES)
                                {
                                    mSELNEBEXModule.mSIDProgramDownloadReq = false;
                                    mSELNEBEXModule.mSIDProgramDownloadRes = true;
                                }
                                // The EEPROM exchange completes when SID_SEND_EEPROM_VALUE arrives
                                // after SID_READ_EEPROM_VALUE was sent. Only the USB path checks
                                // this pair.
                                if (mSELNEBEXModule.mSIDSent == SID_READ_EEPROM_VALUE && mSELNEBEXModule.mSIDReceived == SID_SEND_EEPROM_VALUE)
                                {
                                    mSELNEBEXModule.mSIDReadEEPROMValue = false;
                                    mSELNEBEXModule.mSIDSendEEPROMValue = true;
                                }
                                break;
                        }
                        break;
                    case PacketType.FirstFrame:
                        // A first frame shorter than 8 bytes exits the whole case, so no flow
                        // control is sent, unlike the size check below.
                        if (e.USBPacket.Length < USB_PACKETSIZE)
                        {
                            break;
                        }
                        mSELNEBEXModule.mSIDReceivedInFirstFrame = e.USBPacket[2];
                        switch (mSELNEBEXModule.mSIDReceivedInFirstFrame)
                        {
                            case SID_READ_DATA_BY_ID_RES:
                                // A declared size under 5 skips reassembly, but the flow-control
                                // frame is still sent.
                                int dataSize = GetDataSizeFromFirstFrame(e.USBPacket);
                                if (dataSize < 5)
                                {
                                    break;
                                }
                                mSELNEBEXModule.mParamDataMultiPacketDataSize = dataSize;
                                mSELNEBEXModule.mParamDataMultiPacket = new byte[mSELNEBEXModule.mParamDataMultiPacketDataSize];
                                int i = 0;
                                for (i = 0; i < 5; i++)
                                {
                                    mSELNEBEXModule.mParamDataMultiPacket[i] = e.USBPacket[i + 3];
                                }
                                mSELNEBEXModule.mParamDataMultiPacketDataPos = (i - 1);
                                mSELNEBEXModule.mParamDataMultiPacketFrameSeq = 0;
                                mSELNEBEXModule.mParamDataMultiPacketSession = true;
                                mSELNEBEXModule.mParamDataMultiPacketSucceed = false;
                                mSELNEBEXModule.mParamDataMultiPacketFlowControlContinue = false;
                                break;
                            default:
                                break;                                
                        }
                        // Answers the first frame with a Continue flow-control packet.
                        SendFlowControlFrame();
                        break;
                    case PacketType.ConsecutiveFrame:
                        int MultiPacketDataFrameSeq = GetSeqNoFromConsecutiveFrame(e.USBPacket);
                        if(mSELNEBEXModule.mParamDataMultiPacketSession == true)
                        {
                            if (mSELNEBEXModule.mParamDataMultiPacketFrameSeq + 1 == MultiPacketDataFrameSeq)
                            {
                                mSELNEBEXModule.mParamDataMultiPacketFrameSeq++;
                                if (mSELNEBEXModule.mParamDataMultiPacketFrameSeq == 0x0F)
                                {
                                    mSELNEBEXModule.mParamDataMultiPacketFrameSeq = 0;
                                }
                                // Also bounded by the packet length, so a short recorded
                                // consecutive frame adds only the bytes it has.
                                for (int k = 1; k < USB_PACKETSIZE && k < e.USBPacket.Length; k++)
                                {
                                    mSELNEBEXModule.mParamDataMultiPacketDataPos++;
                                    mSELNEBEXModule.mParamDataMultiPacket[mSELNEBEXModule.mParamDataMultiPacketDataPos] = e.USBPacket[k];
                                    if (mSELNEBEXModule.mParamDataMultiPacketDataPos >= mSELNEBEXModule.mParamDataMultiPacketDataSize - 1)
                                    {
                                        mSELNEBEXModule.mParamDataPacket = new byte[mSELNEBEXModule.mParamDataMultiPacket.Length];
                                        Array.Copy(mSELNEBEXModule.mParamDataMultiPacket, mSELNEBEXModule.mParamDataPacket, mSELNEBEXModule.mParamDataMultiPacket.Length);
                                        mSELNEBEXModule.mParamDataMultiPacketDataPos = 0;
                                        mSELNEBEXModule.mParamDataMultiPacketFrameSeq = 0;
                                        mSELNEBEXModule.mParamDataMultiPacketSucceed = true;
                                        mSELNEBEXModule.mSIDReadDataByIDReq = false;
                                        mSELNEBEXModule.mSIDReadDataByIDRes = true;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // On a sequence mismatch, position and counter reset and success
                                // clears, while the session flag stays set.
                                mSELNEBEXModule.mParamDataMultiPacketDataPos = 0;
                                mSELNEBEXModule.mParamDataMultiPacketFrameSeq = 0;
                                mSELNEBEXModule.mParamDataMultiPacketSucceed = false;
                            }            
                        }
                        break;
                    case PacketType.FlowControlFrame:
                        // Gates outgoing data transfer in the same way as the CAN handler.
                        FlowStatus flowStatus = GetFlowStatusFromFlowControlFrame(e.USBPacket);
                        switch (flowStatus)
                        {
                            case FlowStatus.Continue:
                                if (mSELNEBEXModule.mDataTransferMultiPacketSession == true)
                                {
                                    mSELNEBEXModule.mDataTransferMultiPacketFlowControlContinue = true;
                                }
                                break;
                            default:
                                if (mSELNEBEXModule.mDataTransferMultiPacketSession == true)
                                {
                                    mSELNEBEXModule.mDataTransferMultiPacketFlowControlContinue = false;
                                }
                            break;
                        }
                        break;
                }
            }

            public void USB_NewMessageSent(object sender, USBEventArgs e)
            {
                // The packet is echoed before the text check, so text sends are reported too.
                if (mSELNEBEXModule.NewDataSent != null)    
                {
                    mSELNEBEXModule.NewDataSent(this, new NewDataEventArgs(e.USBPacket));
                }
                // Text messages from a sender whose ToString contains "boot" (any case) are not
                // parsed as packets.
                if (e.Message != null && sender.ToString().ToLower().Contains("boot"))
                {
                    return; // exit if it's a bootload version (non HID packet)
                }
                PacketType type = GetPacketType(e.USBPacket);
                switch (type)
                {
                    case PacketType.SingleFrame:
                        // Records the sent SID; the flag updates below mirror CAN_NewMessageSent.
                        mSELNEBEXModule.mSIDSent = e.USBPacket[1];
                        if (mSELNEBEXModule.mSIDSent == SID_TESTER_PRESENT_REQ)
                        {
                            mSELNEBEXModule.mSIDTesterPresentReq = true;
                            mSELNEBEXModule.mSIDTesterPresentRes = false;
                        }
                        if (mSELNEBEXModule.mSIDSent == SID_DIAGNOSTIC_SESSION_REQ)
                        {
                            mSELNEBEXModule.mSIDDiagnosticSessionReq = true;
                            mSELNEBEXModule.mSIDDiagnosticSessionRes = false;
                        }
                        if (mSELNEBEXModule.mSIDSent == SID_ROUTINE_CONTROL_REQ)
                        {
                            mSELNEBEXModule.mSIDRoutineControlReq = true;
                            mSELNEBEXModule.mSIDRoutineControlRes = false;
                        }
                        if (mSELNEBEXModule.mSIDSent == SID_DATA_TRANSFER_EXIT_REQ)
                        {
                            mSELNEBEXModule.mSIDDataTransferExitReq = true;
                            mSELNEBEXModule.mSIDDataTransferExitRes = false;
                        }
                        if (mSELNEBEXModule.mSIDSent == SID_ECU_RESET_REQ)
                        {
                            mSELNEBEXModule.mSIDECUResetReq = true;
                            mSELNEBEXModule.mSIDECUResetRes = false;
                        }
                        if (mSELNEBEXModule.mSIDSent == SID_READ_DATA_BY_ID_REQ)
                        {
                            mSELNEBEXModule.mSIDReadDataByIDReq = true;
                            mSELNEBEXModule.mSIDReadDataByIDRes = false;
                        }
                        if (mSELNEBEXModule.mSIDSent == SID_WRITE_DATA_BY_ID_REQ)
                        {
                            mSELNEBEXModule.mSIDWriteDataByIDReq = true;
                            mSELNEBEXModule.mSIDWriteDataByIDRes = false;
                        }
                        if (mSELNEBEXModule.mSIDSent == SID_CLEAR_DIAGNOSTIC_INFO_REQ)
                        {
                            mSELNEBEXModule.mSIDClearDiagnosticInfoRes = true;
                            mSELNEBEXModule.mSIDClearDiagnosticInfoReq = false;
                        }
                        if (mSELNEBEXModule.mSIDSent == SID_PROGRAM_DOWNLOAD_REQ)
                        {
                            mSELNEBEXModule.mSIDProgramDownloadRes = true;
                            mSELNEBEXModule.mSIDProgramDownloadReq = false;
                        }
                        if (mSELNEBEXModule.mSIDSent == SID_READ_EEPROM_VALUE)
                        {
                            mSELNEBEXModule.mSIDReadEEPROMValue = false;
                            mSELNEBEXModule.mSIDSendEEPROMValue = true;
                        }

                        break;
                    case PacketType.FirstFrame:
                        // A first frame carrying the transfer SID starts a data-transfer session,
                        // as on CAN.
                        mSELNEBEXModule.mSIDSentInFirstFrame = e.USBPacket[2];
                        switch (mSELNEBEXModule.mSIDSentInFirstFrame)
                        {
                            case SID_DATA_TRANSFER_REQ:
                                mSELNEBEXModule.mDataTransferMultiPacketFrameSeq = 0;
                                mSELNEBEXModule.mDataTransferMultiPacketSession = true;
                                mSELNEBEXModule.mDataTransferMultiPacketSucceed = false;
                                mSELNEBEXModule.mDataTransferMultiPacketFlowControlContinue = false;
                                break;
                        }
                        break;
                    case PacketType.FlowControlFrame:
                        FlowStatus flowStatus = GetFlowStatusFromFlowControlFrame(e.USBPacket);
                        switch (flowStatus)
                        {
                            case FlowStatus.Continue:
                                if (mSELNEBEXModule.mParamDataMultiPacketSession == true)
                                {
                                    mSELNEBEXModule.mParamDataMultiPacketFlowControlContinue = true;
                                }
                                break;
                            default:
                                if (mSELNEBEXModule.mParamDataMultiPacketSession == true)
                                {
                                    mSELNEBEXModule.mParamDataMultiPacketFlowControlContinue = false;
                                }
                            break;
                        }                        
                        break;
                }
            }

            public void USB_FaultMessageReceived(object sender, FaultDataEvenArgs e)
            {
                mSELNEBEXModule.ParseFaultData(e);
            }
        
            /// <summary>
            /// Static, so every USB instance shares this one lock for the loss and reconnect
            /// handlers.
            /// </summary>
            private static object mUSBLock = new object();
            public void USB_ConnectionLost(object sender, EventArgs e) // triggered repeatedly
            {
                // The first loss report starts the stopwatch. ConnectionLost is raised only on a
                // later report arriving more than 5000 ms after that first one, and only while the
                // module is marked connected and not already timed out. A report at 0 ms followed
                // by one at 5200 ms raises the event once; a single isolated report never does.
                lock (mUSBLock)
                {
                    if (!swConnectionTimeout.IsRunning)
                    {
                        swConnectionTimeout.Reset();
                        swConnectionTimeout.Start();
                    }
                    if (swConnectionTimeout.ElapsedMilliseconds > mUSBConnectionWaitTime && mSELNEBEXModule.IsConnected && !mVMIQIsTimedOut)
                    {
                        mSELNEBEXModule.IsConnected = false;
                        if (mSELNEBEXModule.ConnectionLost != null)
                            mSELNEBEXModule.ConnectionLost(this, e);
                        mVMIQIsTimedOut = true;
                    }
                }
            }

            public void USB_ConnectionReconnect(object sender, EventArgs e)
            {
                lock (mUSBLock)
                {                    
                    // Stopping the stopwatch means the next loss report resets it and times a new
                    // outage from zero.
                    swConnectionTimeout.Stop();
                    mVMIQIsTimedOut = false;
                    mSELNEBEXModule.IsConnected = true;                    
                    if (mSELNEBEXModule.ConnectionReconnect != null)
                        mSELNEBEXModule.ConnectionReconnect(this, e);
                }
            }

            private void TimeoutMonitor()
            {
                // Loops while mMonitorTimeout is true, restarting swConnectionTimeout whenever it
                // is stopped. Dispose ends the loop by clearing the flag.
                while (mMonitorTimeout == true)
                {
                    if (swConnectionTimeout.IsRunning == false)
                    {
                        swConnectionTimeout.Start();
                    }
                }
            }
        }

        public class Serial : SELNEBEXInterface
        {
            /// <summary>
            /// Stores only the module reference. All Send methods keep the empty base behaviour.
            /// </summary>
            public Serial(SELNEBEXModule _SELNEBEXModule)
            {
                mSELNEBEXModule = _SELNEBEXModule;
            }
        }

    }
}
