/*
 * Keeps one fixed table of register descriptors, built in the constructor and looked up by name.
 * Each lookup scans the list and returns the shared ModbusRegister object, so whatever the packet
 * parser decodes into a register is what the value getters later return. Addresses are in the
 * 4xxxx form and Len counts 16-bit words; the encoder subtracts 40001 from the address and sends
 * Len as the register count. Nothing here talks to the probe: the entries only carry their last
 * value from one read to the next.
 */
using System.Collections.Generic;

namespace Manager.Models
{
    /// <summary>
    /// The probe's register map: every register the program reads or writes, with its Modbus
    /// address, size, datatype, the access level a write needs, and the last value read.
    /// </summary>
    public class ModbusMemory
    {
        /// <summary>
        /// The order is fixed: callers index it (9 is Unit_Manufacture_Date).
        /// </summary>
        public List<ModbusRegister> registers;

        /// <summary>
        /// Every instance builds its own register objects, so two maps never share values or
        /// buffers.
        /// </summary>
        public ModbusMemory()
        {
            // Len is in words, so a register spans ModbusAddress up to ModbusAddress + Len - 1:
            // Serial_Number at 40034 with Len 16 covers 40034..40049, and Firmware_Version starts
            // right after it at 40050. The list is not sorted by address (Unit_Manufacture_Date at
            // 40732 follows Product_Type at 41136); the block-read parser scans every entry, so
            // the order matters only to callers that index the list. Names must stay unique, since
            // the lookup returns the first match.
            registers = new List<ModbusRegister>()
            {
                Register("Serial_Number", 40034, 16, DataTypes.STRING, AccessLevels.PRODUCTION, FileTypes.DEVICE),
                Register("Firmware_Version", 40050, 4, DataTypes.STRING, AccessLevels.USER, FileTypes.DEVICE),
                Register("Hardware_Version", 40054, 2, DataTypes.MNEMONIC, AccessLevels.PRODUCTION, FileTypes.DEVICE),
                Register("Hardware_Serial_Number", 40714, 16, DataTypes.STRING, AccessLevels.PRODUCTION, FileTypes.DEVICE),
                Register("Hardware_Manufacture_Date", 40730, 2, DataTypes.MML, AccessLevels.PRODUCTION, FileTypes.DEVICE),
                Register("Device_Name", 40990, 16, DataTypes.STRING, AccessLevels.ENGINEER, FileTypes.CONFIGURATION),
                Register("Application_Name", 41006, 16, DataTypes.STRING, AccessLevels.ENGINEER, FileTypes.CONFIGURATION),
                Register("Device_Locale", 41022, 2, DataTypes.INT, AccessLevels.PRODUCTION, FileTypes.DEVICE),
                Register("Product_Type", 41136, 4, DataTypes.STRING, AccessLevels.USER, FileTypes.DEVICE),
                Register("Unit_Manufacture_Date", 40732, 2, DataTypes.MML, AccessLevels.PRODUCTION, FileTypes.DEVICE),
                Register("Intrinsic_Safety_Status", 41140, 2, DataTypes.INT, AccessLevels.PRODUCTION, FileTypes.DEVICE),
                Register("Modbus_Server_Address", 41142, 2, DataTypes.INT, AccessLevels.ADMIN, FileTypes.CONFIGURATION),
                Register("Baud_Rate", 41144, 2, DataTypes.INT, AccessLevels.ADMIN, FileTypes.CONFIGURATION),
                Register("Parity", 41156, 2, DataTypes.INT, AccessLevels.ADMIN, FileTypes.CONFIGURATION),
                Register("Stop_Bits", 41158, 2, DataTypes.INT, AccessLevels.ADMIN, FileTypes.CONFIGURATION),
                Register("Data_Bits", 41160, 2, DataTypes.INT, AccessLevels.ADMIN, FileTypes.CONFIGURATION),
                Register("Measurement_Interval", 41334, 2, DataTypes.INT, AccessLevels.ENGINEER, FileTypes.CONFIGURATION),
                Register("Measurement_Time", 41338, 2, DataTypes.INT, AccessLevels.ENGINEER, FileTypes.CONFIGURATION),
                Register("Noise_Suppression", 41340, 2, DataTypes.INT, AccessLevels.ENGINEER, FileTypes.CONFIGURATION),
                Register("MAMS_Velocity", 41344, 2, DataTypes.INT, AccessLevels.ENGINEER, FileTypes.CONFIGURATION),
                Register("Velocity_Signal_Quality_To_Fail", 41346, 2, DataTypes.INT, AccessLevels.ENGINEER, FileTypes.CONFIGURATION),
                Register("Velocity_Fail_Holdoff_Count", 41348, 2, DataTypes.INT, AccessLevels.ENGINEER, FileTypes.CONFIGURATION),
                Register("Velocity_Direction_Reversal", 41352, 2, DataTypes.INT, AccessLevels.ENGINEER, FileTypes.CONFIGURATION),
                Register("Bi_Directional_Velocity", 41354, 2, DataTypes.INT, AccessLevels.ENGINEER, FileTypes.CONFIGURATION),
                Register("Histogram_Averaging", 41356, 2, DataTypes.INT, AccessLevels.ENGINEER, FileTypes.CONFIGURATION),
                Register("Mainstream_Unique_Identifier", 41162, 2, DataTypes.INT, AccessLevels.PRODUCTION, FileTypes.DEVICE),
                Register("Access_Code", 41164, 2, DataTypes.INT, AccessLevels.USER, FileTypes.DEVICE),
                Register("Access_Mode", 41166, 2, DataTypes.INT, AccessLevels.USER, FileTypes.DEVICE),
                Register("Reboot_Product", 41168, 2, DataTypes.INT, AccessLevels.ENGINEER, FileTypes.DEVICE),
                Register("Measurements_Complete", 41330, 1, DataTypes.INT, AccessLevels.USER, FileTypes.MEASUREMENTS),
                Register("Voltage", 41400, 2, DataTypes.FLOAT, AccessLevels.USER, FileTypes.MEASUREMENTS),
                Register("Temperature_C", 41402, 2, DataTypes.FLOAT, AccessLevels.USER, FileTypes.MEASUREMENTS),
                Register("Temperature_F", 41404, 2, DataTypes.FLOAT, AccessLevels.USER, FileTypes.MEASUREMENTS),
                Register("Signal_Quality", 41406, 2, DataTypes.FLOAT, AccessLevels.USER, FileTypes.MEASUREMENTS),
                Register("Velocity_mms", 41408, 2, DataTypes.FLOAT, AccessLevels.USER, FileTypes.MEASUREMENTS),
                Register("Velocity_cms", 41410, 2, DataTypes.FLOAT, AccessLevels.USER, FileTypes.MEASUREMENTS),
                Register("Velocity_Ms", 41412, 2, DataTypes.FLOAT, AccessLevels.USER, FileTypes.MEASUREMENTS),
                Register("Velocity_ins", 41414, 2, DataTypes.FLOAT, AccessLevels.USER, FileTypes.MEASUREMENTS),
                Register("Velocity_fts", 41416, 2, DataTypes.FLOAT, AccessLevels.USER, FileTypes.MEASUREMENTS),
                Register("Velocity_ftm", 41418, 2, DataTypes.FLOAT, AccessLevels.USER, FileTypes.MEASUREMENTS)
            };
        }

        /// <summary>
        /// Each register starts unread: Value null and ValueBuff Len * 2 zero bytes.
        /// </summary>
        private static ModbusRegister Register(string a_name, int a_address, int a_len, DataTypes a_type, AccessLevels a_access, FileTypes a_file)
        {
            // Two bytes per Modbus register: Measurements_Complete with Len 1 gets 2 bytes, and
            // Serial_Number with Len 16 gets 32.
            return new ModbusRegister()
            {
                Name = a_name,
                ModbusAddress = a_address,
                Len = a_len,
                Datatype = a_type,
                AccessLevel = a_access,
                FileType = a_file,
                ValueBuff = new byte[a_len * 2]
            };
        }

        /// <summary>
        /// The register object itself, so callers can recognise it by reference; null for an
        /// unknown name.
        /// </summary>
        public ModbusRegister? GetModbusRegisterInfo(string a_name)
        {
            // A linear scan with ordinal, case-sensitive equality, so "serial_number" finds
            // nothing; where a name is duplicated, the earlier entry wins.
            return registers.Find(register => register.Name == a_name);
        }

        /// <summary>
        /// The decoded value, null until the register has been read.
        /// </summary>
        public dynamic? GetModbusRegisterValue(string a_name)
        {
            // Null comes back both for an unknown name and for a known register not yet read, so
            // this call alone cannot tell the two apart.
            return GetModbusRegisterInfo(a_name)?.Value;
        }

        /// <summary>
        /// Null for an unknown name; otherwise the register's raw byte buffer, which holds Len * 2
        /// bytes when the map is built.
        /// </summary>
        public byte[]? GetModbusRegisterValueBuff(string a_name)
        {
            return GetModbusRegisterInfo(a_name)?.ValueBuff;
        }
    }
}
