// Stand-in for PEAK's PCAN-Light driver, which no package registry serves. It holds only the
// members that CANCommunication calls. No adapter is attached: every call answers CAN_ERR_OK,
// nothing is ever received, and a sent frame comes back as a SEND event.
using System;
using CANDefinition;

namespace CANDefinition
{
    // Bus timing register values (BTR0/BTR1) of each bit rate.
    public enum CANBaudrate : ushort
    {
        CAN_BAUD_1M = 0x0014,
        CAN_BAUD_500K = 0x001C,
        CAN_BAUD_250K = 0x011C,
        CAN_BAUD_125K = 0x031C
    }

    public enum CANStatus
    {
        CAN_ERR_OK,
        CAN_ERR_BUSOFF,
        CAN_ERR_ANYBUSERR,
        CAN_ERR_REGTEST,
        CAN_ERR_NOVXD,
        CAN_ERR_ILLHW,
        CAN_ERR_ILLNET,
        CAN_ERR_ILLHANDLE,
        CAN_ERR_ILLPARAMTYPE,
        CAN_ERR_ILLPARAMVAL,
        CAN_ERR_UNKNOWN,
        CAN_ERR_NO_DLL
    }

    public class CANFrame
    {
        public uint Id { get; set; }
        public byte[] Data { get; set; }
    }

    public class CANEventArgs : EventArgs
    {
        public enum EventTypes
        {
            RECEIVE,
            SEND,
            FAULT
        }

        public CANEventArgs(EventTypes eventType, CANFrame frame)
        {
            EventType = eventType;
            NewCanFrame = frame;
        }

        public EventTypes EventType { get; private set; }
        public CANFrame NewCanFrame { get; private set; }
    }
}

namespace Peak.Can.Light
{
    public class PCANLight
    {
        public delegate void MessageHandler(object sender, CANEventArgs e);

        public event MessageHandler SendEvent;

        public CANStatus InitializeCANUSB(CANBaudrate baudRate)
        {
            return CANStatus.CAN_ERR_OK;
        }

        public CANStatus UNInitializeCANUSB()
        {
            return CANStatus.CAN_ERR_OK;
        }

        public CANStatus StartCAN(CANBaudrate baudRate)
        {
            return CANStatus.CAN_ERR_OK;
        }

        public CANStatus StopCAN()
        {
            return CANStatus.CAN_ERR_OK;
        }

        public CANStatus StatusUSB()
        {
            return CANStatus.CAN_ERR_OK;
        }

        public CANStatus SendCANFrame(CANFrame frame)
        {
            if (SendEvent != null)
                SendEvent(this, new CANEventArgs(CANEventArgs.EventTypes.SEND, frame));
            return CANStatus.CAN_ERR_OK;
        }
    }
}
