/*
 * Lists the categories a ModbusRegister can be tagged with through FileType.
 */
namespace Manager.Models
{
    public enum FileTypes
    {
        DEVICE,
        CONFIGURATION,
        MEASUREMENTS
    }
}
