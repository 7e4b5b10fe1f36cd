/*
 * Runs a firmware update over the parent module's USB link as a chain of request/response steps:
 * READ_BOOT_INFO, ERASE_FLASH, repeated PROGRAM_FLASH packets of HEX records, READ_CRC, then
 * JMP_TO_APP. SendCommand builds each request (command byte, payload, CRC-16 low byte first, DLE
 * escaping, SOH/EOT framing) and sends it. Replies arrive through the parent's
 * NewBootloaderMessage event, and BuildRxFrame reassembles and CRC-checks them. HandleResponse
 * then issues the next command, chosen by the reply's first byte. Shared fields hold the packet,
 * retry counters and sequence flags, so one transfer runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanlaTro;

using System.Diagnostics;
using System.Threading;

namespace ZalveLix.Classes
{
    public class SELNEBEXBootloader
    {
        /// <summary>
        /// Each value is sent as the first byte of a request and expected as the first byte of its
        /// reply; INIT is 0 and the rest count up from it, so their order is part of the protocol.
        /// </summary>
        public enum BootloaderCommands
        {
            INIT = 0,
            READ_BOOT_INFO,
            ERASE_FLASH,
            PROGRAM_FLASH,
            READ_CRC,
            JMP_TO_APP,
            JMP_TO_BOOT,
            READ_MODE
        }

        // Constants:
        public const UInt32 HEX_TX_BUFFER_SIZE = 1000;
        /// <summary>
        /// Received frames longer than this are cut short by AppendRxByte.
        /// </summary>
        public const UInt32 HEX_RX_BUFFER_SIZE = 255;
        public const byte SOH = 0x01; // Start of Header
        public const byte EOT = 0x04; // end of transmission

        /// <summary>
        /// SOH, EOT and DLE inside a packet body are each preceded by DLE, so they cannot be taken
        /// for framing.
        /// </summary>
        public const byte DLE = 0x10; // data line escape character
        // Variables:
        private byte mBootloaderMajorVersion;
        private byte mBootloaderMinorVersion;
        private bool mBootloaderActive;
        private bool mBootloaderStarting;
        /// <summary>
        /// True from the boot-info reply that starts the erase until a matching CRC reply; while
        /// true, erase and end-of-program replies continue the sequence.
        /// </summary>
        private bool mEraseProgVer;

        public enum TransmitState
        {
            FIRST_TRY = 0,
            RE_TRY,
            /// <summary>
            /// TransmitPacket has no case for DONE, so a packet left in this state is not sent
            /// there.
            /// </summary>
            DONE = 0xff
        }

        private SELNEBEXModule mParent;

        private string mHEXFilePath;
        private byte[] mBuffer = new byte[HEX_TX_BUFFER_SIZE];
        private BootloaderCommands mCurrentBootloaderState;
        private BootloaderCommands mLastSentCommand;
        /// <summary>
        /// When true, the next PROGRAM_FLASH reloads the HEX file from its start; it is set after
        /// the last data packet because READ_CRC's VerifyFlash leaves the reader at end of file.
        /// </summary>
        private bool mResetHEXFile;

        private Hex mHEXFile;
        /// <summary>
        /// Receives the start address computed by VerifyFlash.
        /// </summary>
        private UInt32 mIntelHEXFilePointer;
        private List<byte> mTxPacket = new List<byte>();
        private UInt32 mTxPacketLen;
        private byte[] mRxData = new byte[HEX_RX_BUFFER_SIZE];
        private UInt32 mRxDataLen;
        /// <summary>
        /// Counts down from mMaxRetry on each transmission; GetProgress reports the difference.
        /// </summary>
        private UInt32 mRetryCount;
        private Stopwatch mStopWatch = new Stopwatch();
        private bool mRxFrameValid;
        private bool mNoResponseFromDevice;
        private TransmitState mTxState;
        private UInt32 mMaxRetry;
        private UInt32 mTxRetryDelay;
        /// <summary>
        /// Set by SendGetBootInfo so that the next boot-info reply only reports the version instead
        /// of starting an erase.
        /// </summary>
        private bool mOnlySendingBootInfo;

        private byte[] mSendPacket;

        public SELNEBEXBootloader(SELNEBEXModule parent) : this(parent, "")
        {
        }

        public SELNEBEXBootloader(SELNEBEXModule parent, string hexFile)
        {
            mBootloaderMinorVersion = 0;
            mBootloaderMajorVersion = 0;
            mParent = parent;

            // Reply handling is wired only for USB, and CAN throws, so any constructed instance
            // has the USB handlers attached.
            if (mParent.CommType == SELNEBEXModule.LanlaTroType.USB)
            {
                //Listen for data from the bootloader.
                parent.ConnectionLost += new SELNEBEXModule.ConnectionLostHandler(SELNEBEXModule_ConnectionLost);
                parent.ConnectionReconnect += new SELNEBEXModule.ConnectionLostHandler(SELNEBEXModule_ConnectionReconnect);
                parent.NewBootloaderMessage += new SELNEBEXModule.BootloaderMessageEventHandler(parent_NewBootloaderMessage);
                
            }
            else if (mParent.CommType == SELNEBEXModule.LanlaTroType.CAN)
            {
                throw new Exception("Attempting to use CAN interface for reflashing. This feature is not yet implemented.");
            }

            mCurrentBootloaderState = SELNEBEXBootloader.BootloaderCommands.INIT;
            mHEXFile = new Hex();
            mIntelHEXFilePointer = 0;

            // An empty path skips loading, and LoadHexFile must then be called before programming.
            if (hexFile != "")
            {
                LoadHexFile(hexFile);
            }
            mEraseProgVer = false;
            mNoResponseFromDevice = false;
            mTxState = TransmitState.FIRST_TRY;
            mRxDataLen = 0;
            mRxFrameValid = false;
        }

        ~SELNEBEXBootloader()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs from both Dispose and the finalizer; it detaches the three parent handlers and
        /// clears NewBootloaderEvent whatever the value of disposing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            NewBootloaderEvent = null;
            mParent.ConnectionLost -= SELNEBEXModule_ConnectionLost;
            mParent.ConnectionReconnect -= SELNEBEXModule_ConnectionReconnect;
            mParent.NewBootloaderMessage -= parent_NewBootloaderMessage;
        }

//New bootloader event handler
//**************************************************************************
        public delegate void NewBootloaderEventHandler(object sender, NewDataEventArgs e);
        public event NewBootloaderEventHandler NewBootloaderEvent;
//**************************************************************************
//**************************************************************************
        private void parent_NewBootloaderMessage(object sender, NewDataEventArgs e)
        {
            // Custom function to look for valid HEX frame
            BuildRxFrame(e.DataPacket);

            // A complete frame with a good CRC cancels the remaining retries before
            // HandleResponse, which may send the next command at once.
            if (mRxFrameValid == true)
            {
                StopTxRetries();
                mRxFrameValid = false;
                HandleResponse();
            }
            else if(mNoResponseFromDevice)
            {
                // TransmitPacket sets mNoResponseFromDevice once the retries run out.
                mNoResponseFromDevice = false;
                mRxFrameValid = false;
                HandleNoResponse();
            }
            // Cleared after any message, so a reconnect resends boot info only if no message has
            // arrived since Start.
            mBootloaderStarting = false;
        }

        private void SELNEBEXModule_ConnectionReconnect(object sender, EventArgs e)
        {
            // Only during Start: the link is marked active again and boot info is requested once
            // more, with one try and a 100 ms retry interval.
            if (mBootloaderStarting)
            {
                mBootloaderActive = true;
                SendCommand(SELNEBEXBootloader.BootloaderCommands.READ_BOOT_INFO, 1, 100);
            }
        }

        private void SELNEBEXModule_ConnectionLost(object sender, EventArgs e)
        {
            // TransmitPacket sends nothing while this is false.
            mBootloaderActive = false;
        }

        public BootloaderCommands CurrentState
        {
            get
            {
                return mCurrentBootloaderState;
            }
        }

        public Hex HEXFile
        {
            get
            {
                return mHEXFile;
            }
        }

        public string HEXFilePath
        {
            get
            {
                return mHEXFilePath;
            }
        }

        public bool BootloaderActive
        {
            get
            {
                return mBootloaderActive;
            }
        }

        /// <summary>
        /// Closes any file already open first; returns true on success and otherwise throws with
        /// the cause as inner exception.
        /// </summary>
        public bool LoadHexFile(string filePath)
        {
            try
            {
                if (mHEXFile.IsOpen)
                {
                    mHEXFile.Close();
                }
                mHEXFile.LoadHexFile(filePath);
                mHEXFilePath = filePath;
                return true;
            }
            catch(Exception ex)
            {
                throw new Exception("Error loading selected HEX file.", ex);
            }
        }

        public bool ResetHEXFilePointer()
        {
            // Reopening recounts TotalLines, and Close has reset CurrentLineNo to 0, so progress
            // restarts from the first record.
            mHEXFile.Close();
            mHEXFile.LoadHexFile(mHEXFilePath);
            return true;
        }

        public void SendGetBootInfo()
        {
            // One try; the reply reports the version without erasing anything.
            mOnlySendingBootInfo = true;
            mBootloaderActive = true;
            SendCommand(SELNEBEXBootloader.BootloaderCommands.READ_BOOT_INFO, 1, 100);
        }

        public void Start()
        {
            // Two tries; the boot-info reply then starts the erase, program and verify chain.
            mBootloaderStarting = true;
            mBootloaderActive = true;
            SendCommand(SELNEBEXBootloader.BootloaderCommands.READ_BOOT_INFO, 2, 100);
        }

        /// <summary>
        /// Builds the packet for cmd in mTxPacket, records cmd as the last sent command, resets the
        /// retry counters from retries and delay, then sends once through TransmitPacket. delay
        /// becomes the retry interval, and the sleep after sending is timeDelay, which is 0 unless
        /// overridden and which TransmitPacket raises to 1 ms. Returns false when PROGRAM_FLASH
        /// finds no further record or for an unknown command, and true otherwise.
        /// </summary>
        public bool SendCommand(BootloaderCommands cmd, uint retries, uint delay)
        {
            bool ret = false;
            UInt16 dataCount = 0;
            UInt16 index = 0;
            UInt32 packetSize;
            UInt32 crc = 0;
            const ushort HexLinesInEachPacket = 10;
            byte[] tempBuf;
            UInt32 timeDelay = 0;

            mTxPacketLen = 0;
            mTxState = TransmitState.FIRST_TRY;

            // GetProgress and HandleNoResponse read this to learn which step is pending.
            mLastSentCommand = cmd;

            mTxPacket.Clear();
            mTxPacket.Add((byte)cmd);
            mBuffer[dataCount++] = (byte)cmd;

            mMaxRetry = retries;
            mRetryCount = mMaxRetry;
            mTxRetryDelay = delay;

            switch (cmd)
            {
                case BootloaderCommands.JMP_TO_APP:
                    // JMP_TO_APP retries after 10 ms, and the caller blocks for 3000 ms after
                    // sending.
                    mTxRetryDelay = 10;
                    timeDelay = 3000;
                    goto case BootloaderCommands.READ_BOOT_INFO;
                
                case BootloaderCommands.PROGRAM_FLASH:
                    if (mHEXFile == null)
                    {
                        throw new Exception("Cannot Program, a HEX file is not open for programming.");
                    }
                    // After the final packet of an earlier pass the file is reloaded, so
                    // programming restarts at the first record.
                    if (mResetHEXFile)
                    {
                        if (ResetHEXFilePointer() == false)
                        {
                            return false;
                        }
                    }
                    // The first read decides whether anything is left: null means end of file or a
                    // line without ':', and the method returns false, which HandleResponse treats
                    // as the end of programming.
                    tempBuf = mHEXFile.GetNextHexRecord();
                    if (tempBuf == null)
                    {
                        return false;
                    }
                    if (tempBuf.Length == 0)
                    {
                        return false;
                    }
                    //copy to the Tx Buffer
                    foreach (byte b in tempBuf)
                    {
                        mTxPacket.Add(b);
                    }
                    dataCount += (UInt16)tempBuf.Length;
                    // check for additional HEX file Lines
                    for (index = HexLinesInEachPacket; index > 0; index--)
                    {
                        // Up to 10 further records are appended, with nulls skipped, so one packet
                        // carries 1 to 11 decoded lines back to back.
                        tempBuf = mHEXFile.GetNextHexRecord();
                        if (tempBuf != null)
                        {
                            //copy to the Tx Buffer
                            foreach (byte b in tempBuf)
                            {
                                mTxPacket.Add(b);
                            }
                            dataCount += (UInt16)tempBuf.Length;
                        }
                    }
                    goto case BootloaderCommands.READ_BOOT_INFO;
                
                case BootloaderCommands.READ_CRC:
                    // VerifyFlash rewinds and reads the whole file, leaving the reader at end of
                    // file.
                    mHEXFile.VerifyFlash(out mIntelHEXFilePointer, out packetSize, out crc);
                    //get the full program length starting address
                    mTxPacket.Add((byte)(mIntelHEXFilePointer));
                    // Start address, length and CRC are each written low byte first: start
                    // 0x9D000000 goes out as 00 00 00 9D.
                    mTxPacket.Add((byte)(mIntelHEXFilePointer >> 8));
                    mTxPacket.Add((byte)(mIntelHEXFilePointer >> 16));
                    mTxPacket.Add((byte)(mIntelHEXFilePointer >> 24));
                    //get the program length
                    mTxPacket.Add((byte)(packetSize));
                    mTxPacket.Add((byte)(packetSize >> 8));
                    mTxPacket.Add((byte)(packetSize >> 16));
                    mTxPacket.Add((byte)(packetSize >> 24));
                    // get the CRC
                    mTxPacket.Add((byte)crc);
                    mTxPacket.Add((byte)(crc >> 8));
                    goto case BootloaderCommands.READ_BOOT_INFO;

                case BootloaderCommands.JMP_TO_BOOT:
                    {
                        // ret is true for JMP_TO_BOOT, so the shared branch below skips framing
                        // and sending, and the method only returns true with these fields set.
                        ret = true;
                        mTxPacket.Add((byte)0x02);
                        mTxPacket.Add((byte)0x10);
                        mTxPacket.Add((byte)0x02);
                        retries = mMaxRetry = 1;
                        mRetryCount = 1;
                        mTxRetryDelay = 0;
                        mTxState = TransmitState.DONE;
                        timeDelay = 2000;
                        goto case BootloaderCommands.READ_BOOT_INFO;
                    }
                
                case BootloaderCommands.READ_BOOT_INFO:
                case BootloaderCommands.ERASE_FLASH:
                    if (!ret)
                    {
                        // This CRC covers the command byte and payload only, before escaping and
                        // framing, and is appended low byte first.
                        crc = mHEXFile.CalculateCrc(mTxPacket.ToArray(), 0, (UInt32)mTxPacket.Count);
                        //Add Checksum and HEX Control characters to Tx Packet
                        mTxPacket.Add((byte)(crc));
                        mTxPacket.Add((byte)(crc >> 8));

                        for (int i = 0; i < mTxPacket.Count; i++)
                        {
                            if ((mTxPacket[i] == EOT) || (mTxPacket[i] == SOH) || (mTxPacket[i] == DLE))
                            {
                                // The DLE goes in before the byte, and i then steps past that byte
                                // so it is not escaped again: 01 05 becomes 10 01 05.
                                mTxPacket.Insert(i, DLE); i++;
                            }
                        }

                        // SOH and EOT are added after escaping so that they stay unescaped.
                        mTxPacket.Insert(0, SOH);
                        mTxPacket.Add(EOT);

                        mTxState = TransmitState.FIRST_TRY;

                        // Sends once and then sleeps timeDelay on the calling thread; when
                        // SendCommand runs from HandleResponse, that is the thread raising
                        // NewBootloaderMessage.
                        TransmitPacket(timeDelay);

                        // JMP_TO_APP also reports a status message after sending, carrying the
                        // current receive buffer.
                        if (mLastSentCommand == BootloaderCommands.JMP_TO_APP)
                        {
                            if (NewBootloaderEvent != null)
                            {
                                NewDataEventArgs e = new NewDataEventArgs(mRxData);
                                e.Message = String.Format("Jump To APP sent to VMIQ.");
                                NewBootloaderEvent(this, e);
                            }
                        }
                    }
                    else
                    {
                    }
                    return true;
                
                default:
                    return false;
            }
        }

        /// <summary>
        /// For single-command steps, reports tries used out of the retry limit: with 3 retries, one
        /// send gives 1 of 3. For PROGRAM_FLASH it reports records read out of the file's lines,
        /// and any other command leaves 0 and 0.
        /// </summary>
        public void GetProgress(out UInt32 lower, out UInt32 upper)
        {
            lower = 0;
            upper = 0;

            switch (mLastSentCommand)
            { 
                case BootloaderCommands.READ_BOOT_INFO:
                case BootloaderCommands.ERASE_FLASH:
                case BootloaderCommands.READ_CRC:
                case BootloaderCommands.JMP_TO_APP:
                    lower = mMaxRetry - mRetryCount;
                    upper = mMaxRetry;
                    break;
                case BootloaderCommands.PROGRAM_FLASH:
                    lower = mHEXFile.CurrentLineNo;
                    upper = mHEXFile.TotalLines;
                    break;
            }

        }

        private void TransmitPacket(UInt32 waitTime)
        {
            // While inactive nothing is sent and there is no sleep.
            if (mBootloaderActive)
            {
                switch (mTxState)
                {
                    case TransmitState.FIRST_TRY:
                        mStopWatch.Stop();
                        mStopWatch.Reset();
                        // A retry count of 0 sends nothing and leaves the state at FIRST_TRY.
                        if (mRetryCount > 0)
                        {
                            mParent.VMIUSBComm.SendUSBMsg(mTxPacket.ToArray());
                            if (NewBootloaderEvent != null)
                            {
                                NewDataEventArgs e = new NewDataEventArgs(mTxPacket.ToArray(), String.Format("bootloader {0} ok", mLastSentCommand));
                                NewBootloaderEvent(this, e);
                            }
                            mRetryCount--;
                            mTxState = TransmitState.RE_TRY;
                            mStopWatch.Start();
                        }
                        break;
                    case TransmitState.RE_TRY:
                        if (mRetryCount > 0)
                        {
                            // Resends only once more than mTxRetryDelay milliseconds have passed
                            // since the previous send.
                            if (mStopWatch.Elapsed.TotalMilliseconds > mTxRetryDelay)
                            {
                                mStopWatch.Stop();
                                mStopWatch.Reset();
                                mParent.VMIUSBComm.SendUSBMsg(mTxPacket.ToArray());
                                if (NewBootloaderEvent != null)
                                {
                                    NewDataEventArgs e = new NewDataEventArgs(mTxPacket.ToArray());
                                    NewBootloaderEvent(this, e);
                                }
                                mStopWatch.Start();
                                mRetryCount--;
                            }
                        }
                        else
                        {
                            // Marks the retries as used up; parent_NewBootloaderMessage then calls
                            // HandleNoResponse on the next incoming message that does not complete
                            // a frame.
                            mNoResponseFromDevice = true;
                            mTxState = TransmitState.FIRST_TRY;
                            mStopWatch.Stop();
                            mStopWatch.Reset();
                        }
                        break;
                }

                // Wait 
                if (waitTime == 0)
                {
                    waitTime = 1; // cannot have 0 wait time in Sleep function
                }
                Thread.Sleep((int)waitTime);
            }
        }

        /// <summary>
        /// Unescapes bytes into mRxData, which persists across calls so that one frame may span
        /// several messages. An unescaped SOH starts a new frame and an unescaped EOT ends it, and
        /// the last two bytes are a low-byte-first CRC checked against the CRC of everything before
        /// them. A frame is valid only with at least one byte ahead of the CRC, and scanning stops
        /// at the first valid frame, ignoring the rest of msg.
        /// </summary>
        private void BuildRxFrame(byte[] msg)
        {
            bool DLE_detected = false;
            UInt16 calculated_crc = 0;

            for (int i = 0; i < msg.Length; i++)//loop through the filled packet
            {
                switch (msg[i])
                {
                    case SOH://start of header was found, look for it.
                        if (!DLE_detected)
                        {
                            mRxDataLen = 0;
                        }
                        else
                        {
                            AppendRxByte(msg[i]);
                            DLE_detected = false;
                        }
                        break;
                    case EOT://end of transmission, search for it.
                        if (DLE_detected)
                        {
                            AppendRxByte(msg[i]);
                            DLE_detected = false;
                        }
                        else if (mRxDataLen > 1)
                        {
                            // Example: received bytes 02 34 12 give 0x1234, which is compared with
                            // the CRC of the single byte 02.
                            calculated_crc = (UInt16)((mRxData[mRxDataLen - 2]) & 0xff);
                            calculated_crc |= (UInt16)((mRxData[mRxDataLen - 1] << 8) & 0xff00);
                            if (mHEXFile.CalculateCrc(mRxData, 0, mRxDataLen - 2) == calculated_crc)
                            {
                                if (mRxDataLen > 2)
                                {
                                    mRxFrameValid = true;
                                }
                            }
                        }
                        break;
                    case DLE://data line escape, if it was detected, search for it.
                        if (DLE_detected)
                        {
                            AppendRxByte(msg[i]);
                            DLE_detected = false;
                        }
                        else
                        {
                            // The escape flag is a local, so it does not carry over into the next
                            // call.
                            DLE_detected = true;
                        }
                        break;
                    default:// assemble all the bytes into the packet buffer
                        AppendRxByte(msg[i]);
                        DLE_detected = false;
                        break;
                }

                if (mRxFrameValid)
                {
                    break;
                }
            }
        }

        private void AppendRxByte(byte b)
        {
            // Bytes beyond 255 are dropped and mRxDataLen stops growing, so the CRC check runs on
            // the shortened frame.
            if (mRxDataLen < mRxData.Length)
            {
                mRxData[mRxDataLen++] = b;
            }
        }

        /// <summary>
        /// Copies the first packetSize bytes of txBuffer into a new array; txBuffer must hold at
        /// least that many bytes.
        /// </summary>
        private byte[] BuildTxPacket(byte[] txBuffer, UInt32 packetSize)
        {
            byte[] sendArray = new byte[packetSize];

            for(int i = 0; i < packetSize; i++)
            {
                sendArray[i] = txBuffer[i];
            }

            return sendArray;
        }

        private void StopTxRetries()
        {
            mTxState = TransmitState.FIRST_TRY;
            // A count of zero stops TransmitPacket from resending or flagging no response.
            mRetryCount = 0;

        }

        private void HandleResponse()
        {
            // The reply's first byte echoes the command it answers and selects the next step.
            BootloaderCommands cmd = ((BootloaderCommands)mRxData[0]);
            UInt32 crc;
            UInt32 tempProgLength = 0;
            UInt16 rxCrc = 0;
            switch (cmd)
            {

                case BootloaderCommands.READ_BOOT_INFO:
                    {
                        if ((mRxData[0] == 0xFF) && (mRxData[1] == 0xFF))
                        {
                            SendCommand(BootloaderCommands.JMP_TO_BOOT, 1, 12);
                        }
                        else
                        {
                            mBootloaderStarting = false;
                            // Bytes 1 and 2 of the boot-info reply are the major and minor
                            // version.
                            mBootloaderMajorVersion = mRxData[1];
                            mBootloaderMinorVersion = mRxData[2];

                            if (!mOnlySendingBootInfo)
                            {
                                // Erase gets 3 tries, 5000 ms apart; mEraseProgVer is set only
                                // after this call returns.
                                SendCommand(BootloaderCommands.ERASE_FLASH, 3, 5000);
                                mEraseProgVer = true;
                            }
                            mOnlySendingBootInfo = false;

                            if (NewBootloaderEvent != null)
                            {
                                NewDataEventArgs e = new NewDataEventArgs(mRxData);
                                e.Message = String.Format("Bootloader Version Received. {0}.{1}", mBootloaderMajorVersion, mBootloaderMinorVersion);
                                NewBootloaderEvent(this, e);
                            }
                        }

                        break;
                    }
                case BootloaderCommands.ERASE_FLASH:
                    {
                        if (mEraseProgVer)
                        {
                            // An erase reply leads to programming only inside the full sequence
                            // started from a boot-info reply.
                            SendCommand(BootloaderCommands.PROGRAM_FLASH, 3, 500);
                        }
                        break;
                    }
                case BootloaderCommands.READ_CRC:
                    {
                        // The device's CRC is in bytes 1 and 2, low byte first.
                        rxCrc = (UInt16)(((mRxData[2] << 8) & 0xff00) | (mRxData[1] & 0xff));
                        // The expected CRC is recomputed from the file here rather than kept from
                        // the READ_CRC request.
                        mHEXFile.VerifyFlash(out mIntelHEXFilePointer, out tempProgLength, out crc);
                        if (rxCrc == crc)
                        {
                            mEraseProgVer = false;
                            if (NewBootloaderEvent != null)
                            {
                                NewDataEventArgs e = new NewDataEventArgs(mRxData);
                                e.Message = String.Format("Flash Verified - programmed CRC match. CRC: {0} Caclulated CRC: {1}", rxCrc, crc);
                                NewBootloaderEvent(this, e);
                            }
                            // JMP_TO_APP is sent before mBootloaderActive is cleared, because
                            // TransmitPacket sends nothing once it is false.
                            SendCommand(BootloaderCommands.JMP_TO_APP, 1, 10);
                            mBootloaderActive = false;
                            mBootloaderStarting = false;
                        }
                        else
                        {
                            if (NewBootloaderEvent != null)
                            {
                                NewDataEventArgs e = new NewDataEventArgs(null);
                                e.Message = String.Format("Flash Unverified - programmed CRC mismatch. CRC: {0} Caclulated CRC: {1}", rxCrc, crc);
                                NewBootloaderEvent(this, e);
                            }
                        }
                        break;
                    }
                case BootloaderCommands.PROGRAM_FLASH:
                    {
                        // Each packet reply streams the next records from where the file reader
                        // stopped.
                        mResetHEXFile = false;
                        if (SendCommand(BootloaderCommands.PROGRAM_FLASH, mMaxRetry, mTxRetryDelay) == false)
                        {
                            if (mEraseProgVer)
                            {
                                // READ_CRC is requested only within the full sequence;
                                // mResetHEXFile then makes the next PROGRAM_FLASH start over from
                                // the file's first record.
                                SendCommand(BootloaderCommands.READ_CRC, 3, 5000);
                            }
                            mResetHEXFile = true;
                        }
                        break;
                    }
            }
        }

        private void HandleNoResponse()
        {
            switch (mLastSentCommand)
            { 
                case BootloaderCommands.READ_BOOT_INFO:
                    
                    break;
                
                case BootloaderCommands.ERASE_FLASH:
                    break;
                
                case BootloaderCommands.PROGRAM_FLASH:
                    break;
               
                case BootloaderCommands.READ_CRC:
                    break;
            }
        }
    
        /// <summary>
        /// Copies byteArrayToCopy into targetByteArray at startIndex, and throws
        /// ArgumentOutOfRangeException when it would not fit; 4 bytes at index 8 need a target of
        /// at least 12.
        /// </summary>
        private void CopyArray(ref byte[] targetByteArray, UInt32 startIndex, byte[] byteArrayToCopy)
        {
            if (targetByteArray.Length < startIndex + byteArrayToCopy.Length)
            {
                throw new ArgumentOutOfRangeException("CopyArray() Error: The targetByteArray is not large enough for byteArrayToCopy and the startIndex offset.");
            }

            for (Int32 i = 0; i < byteArrayToCopy.Length; i++)
            {
                targetByteArray[i + startIndex] = byteArrayToCopy[i];
            }
        }
    }
}
