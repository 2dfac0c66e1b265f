/*
 * Lists the value kinds that ModbusRegister switches on to convert register bytes.
 */
namespace Manager.Models
{
    public enum DataTypes
    {
        INT8,
        INT16,
        INT32,
        INT,
        STRING,
        HEX_STRING,
        MML,
        MNEMONIC,
        FLOAT
    }
}
