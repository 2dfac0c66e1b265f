/*
 * Holds the state of one probe: serial settings, access level, connection status, the last error,
 * transmit and receive buffers, and its register memory. Nested enums give the function code
 * values, error codes and connection states. Reset only swaps in a new ModbusMemory.
 */
using System.Collections.Generic;
using System.IO.Ports;

namespace Manager.Models
{
    public class MainProbe
    {
        // Private fields
        private int _modbus_addr;
        private State _status;
        private bool _msg_rxd;

        /// <summary>
        /// ErrorCodes.NONE is 0, so a new probe starts with no active error.
        /// </summary>
        public ErrorCodes ActiveError;

        // Public variables
        public AccessLevels Access = AccessLevels.USER;
        public string ComPort;
        public int BaudRate;
        public Parity Parity;
        public StopBits StopBits;
        public int DataBits;
        public bool ReplyReceived;
        public bool Timeout;
        public int BytesRxd;
        public List<byte[]> TxBuff = new List<byte[]>();
        /// <summary>
        /// Fixed at 10240 bytes and never resized here.
        /// </summary>
        public byte[] RxBuff = new byte[10240];
        public ModbusMemory ModbusMemory = new ModbusMemory();

        // Properties
        public int ModbusAddr
        {
            get => _modbus_addr;
            set => _modbus_addr = value;
        }
        public State Status
        {
            get => _status;
            set => _status = value;
        }

        public bool MsgRxd
        {
            get => _msg_rxd;
            set => _msg_rxd = value;
        }

        /// <summary>
        /// Serial settings, Status, ActiveError and both buffers keep their values across Reset.
        /// </summary>
        public void Reset()
        {
            // A fresh register memory, so no value read from the last probe is shown for the next.
            ModbusMemory = new ModbusMemory();
        }

        /// <summary>
        /// 0x03, 0x06 and 0x10 match the Modbus function codes for reading holding registers,
        /// writing one register and writing several registers.
        /// </summary>
        public enum ModbusControlChars : int
        {
            READ_HOLDING_REGISTER = 0x03,
            READ_HOLDING_REGISTERS = 0x33,
            WRITE_HOLDING_REGISTER = 0x06,
            WRITE_HOLDING_REGISTERS = 0x10,
            WRITE_FIRMWARE = 0x69
        }

        public enum ErrorCodes : int
        {
            NONE = 0,
            MODBUS_ADDR_NOT_SET = 1,
            NO_RESPONSE = 2,
            INVALID_RESPONSE = 3,
            INVALID_FUNCTION_CODE = 4,
            ILLEGAL_DATA_FLAG = 5,
            INSUFFICIENT_PERMISSIONS = 6,
            CANNOT_PARSE_DATATYPE_STRING = 7,
            CANNOT_PARSE_DATATYPE_INT = 8,
            CANNOT_PARSE_DATATYPE_MML = 9,
            CANNOT_PARSE_DATATYPE_MNEMONIC = 10,
            CANNOT_PARSE_DATATYPE_FLOAT = 11
        }

        /// <summary>
        /// DISCONNECTED is 0, so Status starts as DISCONNECTED.
        /// </summary>
        public enum State : int
        {
            DISCONNECTED = 0,
            CONNECTED = 1,
            COMMUNICATING = 2,
            UPDATING = 3
        }
    }
}
