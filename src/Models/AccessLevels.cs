/*
 * Names access levels, each pinned to an explicit one-byte code.
 */
namespace Manager.Models
{
    public enum AccessLevels
    {
        UNKNOWN = 0x00,
        USER = 0x01,
        ENGINEER = 0x02,
        ADMIN = 0x03,
        SERVICE = 0x04,
        PRODUCTION = 0x05,
        PRODUCTION_LOCKED = 0x06,
    }

}
