/*
 * Wraps a PCAN-USB adapter from Peak.Can.Light. Initialize creates the adapter, opens it at the
 * chosen baud rate and hooks its single send/receive callback, and only after that can Start,
 * Stop, SendCANMsg and IsConnected be used. Every adapter callback goes through
 * mCANAdapter_SentReceivedEvent. That method checks the USB status first, then re-raises the frame
 * as NewMessageReceived, NewMessageSent or FaultMessageReceived, or raises ConnectionLost instead.
 * If Initialize fails, the user sees a WPF message box and the method returns false rather than
 * throwing.
 */
using System;
using System.Windows;
using Peak.Can.Light;

using CANDefinition;

namespace LanlaTro
{
    public class CANCommunication
    {
        /// Handler for CAN fault messages
        public delegate void FaultMessageReceivedHandler(object sender, FaultDataEvenArgs e);
        public event FaultMessageReceivedHandler FaultMessageReceived;

        /// Handler for the new received CAN message
        public delegate void NewMessageReceivedHandler(object sender, CANEventArgs e);
        /// Global handler for the new received CAN messages
        public event NewMessageReceivedHandler NewMessageReceived;

        /// Handler for the new sent CAN message
        public delegate void NewMessageSentHandler(object sender, CANEventArgs e);
        /// Global handler for the new sent CAN messages
        public event NewMessageSentHandler NewMessageSent;

        /// EventArgs for CAN Connection lost
        public delegate void ConnectionLostHandler(object sender, EventArgs e);
        /// Global handler for the CAN connection lost error
        public event ConnectionLostHandler ConnectionLost;
        
        /// <summary>
        /// Null until Initialize succeeds and null again after Uninitialize; every other public
        /// method dereferences it, so they all need a successful Initialize first.
        /// </summary>
        private PCANLight mCANAdapter;
        private CANStatus mStatus;

        /// <summary>
        /// Kept from Initialize so that Start opens the bus at the same rate.
        /// </summary>
        private CANBaudrate mBaudRate;
        private int ledCount;
                
        public bool Initialize(CANBaudrate BaudRate)
        {
            try
            {
                // Constructing the adapter is the step that fails when the driver library cannot
                // be loaded, so any exception here is reported as a missing driver.
                mCANAdapter = new PCANLight();
            }
            catch (Exception)
            {
                MessageBox.Show("PCAN Driver is not installed.", "CAN Driver Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            mBaudRate = BaudRate;
            // A status in VerifyCANStatus's error list means the USB adapter could not be opened;
            // the handler is not attached in that case, so no events will arrive.
            mStatus = mCANAdapter.InitializeCANUSB(mBaudRate);
            if (!VerifyCANStatus(mStatus))
            {
                MessageBox.Show("PCAN Adapter is not plugged in or the driver is not installed. Please ensure the PCAN USB driver is installed and the PCAN-USB CAN adapter is plugged into the PC.", "PCAN Adapter Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // Only the adapter's SendEvent is subscribed; received, sent and fault frames all
            // arrive through it and are told apart by EventType.
            mCANAdapter.SendEvent += new PCANLight.MessageHandler(mCANAdapter_SentReceivedEvent);
            return true;
        }

        public void Uninitialize()
        {
            // After this the adapter field is null, so Initialize must run again before Start,
            // Stop, SendCANMsg or IsConnected.
            mCANAdapter.UNInitializeCANUSB();
            mCANAdapter = null;
        }

        public void Start()
        {
            mCANAdapter.StartCAN(mBaudRate);
        }

        public void Stop()
        {
            mCANAdapter.StopCAN();
        }

        // Main interface to the CAN communications, this MUST call the PCANLight CAN send/receive event handler.
        // This events primary function is to pass data to the New data received, connection lost events, etc.
        private void mCANAdapter_SentReceivedEvent(object sender, CANEventArgs ca)
        {
            // The USB status is checked on every callback; any status other than CAN_ERR_OK turns
            // the callback into ConnectionLost, and the frame is not forwarded.
            if (IsConnected())
            {
                switch (ca.EventType)
                {
                    case CANEventArgs.EventTypes.RECEIVE:
                        NewMessageReceived?.Invoke(sender, ca);
                        break;
                    case CANEventArgs.EventTypes.SEND:
                        NewMessageSent?.Invoke(sender, ca);
                        break;
                    case CANEventArgs.EventTypes.FAULT:
                        // The fault event carries the fixed text Error, not data taken from the
                        // frame.
                        FaultMessageReceived?.Invoke(sender, new FaultDataEvenArgs("Error"));
                        break;
                }
            }
            else
            {
                // ConnectionLost passes this object as sender, whereas the frame events pass on
                // the adapter's sender.
                ConnectionLost?.Invoke(this, new EventArgs());
            }
        }

        // The CAN send is left to the PCANLight function.  Nothing else is required here.
        public void SendCANMsg(CANFrame cf)
        {
            // When disconnected, the frame is dropped and only ConnectionLost is raised; no
            // exception reaches the caller.
            if (IsConnected())
            {
                mCANAdapter.SendCANFrame(cf);
            }
            else
            {
                ConnectionLost?.Invoke(this, new EventArgs());
            }
        }
                
        private bool VerifyCANStatus(CANStatus status)
        {
            // Only the listed error codes count as failure; CAN_ERR_OK and any status not listed
            // return true.
            switch (status)
            {
                case CANStatus.CAN_ERR_BUSOFF:
                case CANStatus.CAN_ERR_ANYBUSERR:
                case CANStatus.CAN_ERR_REGTEST:
                case CANStatus.CAN_ERR_NOVXD:
                case CANStatus.CAN_ERR_ILLHW:

                case CANStatus.CAN_ERR_ILLNET:
                case CANStatus.CAN_ERR_ILLHANDLE:
                case CANStatus.CAN_ERR_ILLPARAMTYPE:
                case CANStatus.CAN_ERR_ILLPARAMVAL:
                case CANStatus.CAN_ERR_UNKNOWN:

                case CANStatus.CAN_ERR_NO_DLL:
                    return false;
            }
            return true;
        }

        public bool IsConnected()
        {
            // Connected means StatusUSB reports exactly CAN_ERR_OK.
            if (mCANAdapter.StatusUSB() == CANStatus.CAN_ERR_OK)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public int LEDMessageCount_Test
        {
            get
            {
                return ledCount;
            }
        }
    }
}
