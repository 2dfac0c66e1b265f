/*
 * Holds one Modbus register's description together with its value in two forms: raw bytes in
 * ValueBuff and a converted value in Value. DecodeDatatype turns a received payload into Value
 * according to Datatype, and EncodeDatatype builds ValueBuff back from Value. Neither method reads
 * the addresses, access fields or flags. Most decode cases rearrange the payload's bytes in place.
 * Conversion errors are caught and written to trace output instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Manager.Models
{
    public class ModbusRegister
    {
        private string _name;
        /// <summary>
        /// Counts 16-bit registers: STRING encoding allocates Len * 2 bytes, and INT decoding reads
        /// Len 2 as 32 bits and Len 1 as 16 bits.
        /// </summary>
        private int _len;
        private AccessLevels _access_level;
        private int _access;
        private FileTypes _filetype;
        private int _modbus_address;
        private int _modbus_address_v2;
        private DataTypes _data_type;
        /// <summary>
        /// Holds whatever decoding produced (string, int, short, byte, uint, float or DateTime),
        /// and EncodeDatatype depends on that runtime type.
        /// </summary>
        private dynamic _value;
        private byte[] _value_buff;
        private bool _updated;
        public bool Deprecated;

        public string Name { get => _name; set => _name = value; }
        public int Len { get => _len; set => _len = value; }
        public AccessLevels AccessLevel { get => _access_level; set => _access_level = value; }
        public int Access { get => _access; set => _access = value; }
        public FileTypes FileType { get => _filetype; set => _filetype = value; }
        public int ModbusAddress { get => _modbus_address; set => _modbus_address = value; }
        public int ModbusAddressV2 { get => _modbus_address_v2; set => _modbus_address_v2 = value; }
        public DataTypes Datatype { get => _data_type; set => _data_type = value; }
        public dynamic Value { get => _value; set => _value = value; }
        public byte[] ValueBuff { get => _value_buff; set => _value_buff = value; }
        public bool Updated { get => _updated; set => _updated = value; }
        public bool Response = true;
        public void DecodeDatatype(byte[] a_payload)
        {
            // The same array is then rearranged in place by most cases, so ValueBuff and the
            // caller's array both end up with swapped bytes.
            ValueBuff = a_payload;

            switch (Datatype)
            {
                default:                    
                    break;
                case DataTypes.STRING:
                    try
                    {
                        // Reversing the words and then the whole array swaps the two bytes inside
                        // each word and keeps word order, so 'E','H','L','L',0,'O' becomes "HELLO"
                        // once NULs are removed. An odd-length payload overruns the short array
                        // and the exception is caught.
                        short[] _values = new short[a_payload.Length / 2];
                        Buffer.BlockCopy(a_payload, 0, _values, 0, a_payload.Length);
                        Array.Reverse(_values);
                        Buffer.BlockCopy(_values, 0, a_payload, 0, a_payload.Length);
                        Array.Reverse(a_payload);
                        Value = System.Text.Encoding.ASCII.GetString(a_payload).Replace("\0", string.Empty);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine($"Exception {ex}");
                    }
                    break;
                case DataTypes.HEX_STRING:
                    // Starting from an empty string makes += concatenate, and PadLeft keeps two
                    // digits per byte, so {0x0A, 0xFF} gives "0AFF" in received order.
                    Value = "";

                    for (int i = 0; i < a_payload.Length; i++)
                    {
                        Value += $"{(a_payload[i] & 0xFF):X}".PadLeft(2, '0');
                    }
                    break;
                case DataTypes.INT:
                    try
                    {
                        short[] _values = new short[a_payload.Length / 2];
                        Buffer.BlockCopy(a_payload, 0, _values, 0, a_payload.Length);
                        Array.Reverse(_values);
                        Buffer.BlockCopy(_values, 0, a_payload, 0, a_payload.Length);
                        Array.Reverse(a_payload);

                        // Any Len other than 1 or 2 leaves Value unassigned. With Len 2,
                        // {0x00,0x01,0x00,0x02} becomes {0x01,0x00,0x02,0x00}, read as 0x00020001
                        // = 131073, so the first register is the low word.
                        if (Len * 2 == 4)
                        {
                            Value = BitConverter.ToInt32(a_payload);
                        }
                        else if (Len * 2 == 2)
                        {
                            Value = BitConverter.ToInt16(a_payload);
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine($"Exception {ex}");
                    }
                    break;

                case DataTypes.INT8:
                    try
                    {
                        short[] _values = new short[a_payload.Length / 2];
                        Buffer.BlockCopy(a_payload, 0, _values, 0, a_payload.Length);
                        Array.Reverse(_values);
                        Buffer.BlockCopy(_values, 0, a_payload, 0, a_payload.Length);
                        Array.Reverse(a_payload);

                        // After the swap, index 0 is the second byte received, so {0x00, 0x2A}
                        // gives the byte 42.
                        Value = a_payload[0];
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine($"Exception {ex}");
                    }
                    break;
                case DataTypes.INT16:
                    try
                    {
                        short[] _values = new short[a_payload.Length / 2];
                        Buffer.BlockCopy(a_payload, 0, _values, 0, a_payload.Length);
                        Array.Reverse(_values);
                        Buffer.BlockCopy(_values, 0, a_payload, 0, a_payload.Length);
                        Array.Reverse(a_payload);

                        // Reads the first register as signed big-endian: {0xFF,0xFE} becomes
                        // {0xFE,0xFF}, which is -2.
                        Value = BitConverter.ToInt16(a_payload);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine($"Exception {ex}");
                    }
                    break;
                case DataTypes.INT32:
                    try
                    {
                        short[] _values = new short[a_payload.Length / 2];
                        Buffer.BlockCopy(a_payload, 0, _values, 0, a_payload.Length);
                        Array.Reverse(_values);
                        Buffer.BlockCopy(_values, 0, a_payload, 0, a_payload.Length);
                        Array.Reverse(a_payload);

                        Value = System.BitConverter.ToUInt32(a_payload);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine($"Exception {ex}");
                    }
                    break;
                case DataTypes.MML:
                    try
                    {
                        // The break inside the try leaves the switch with Value unchanged.
                        if (a_payload.Length < 4)
                        {
                            break;
                        }

                        // Each byte's two hex digits serve as decimal date digits in yyyyddMM
                        // order, with no byte swap. A byte such as 0x1A, or a payload longer than
                        // four bytes, makes ParseExact throw into the catch.
                        string _tmp = BitConverter.ToString(a_payload);
                        _tmp = _tmp.Replace("-", "");
                        System.Diagnostics.Trace.WriteLine("_tmp: " + _tmp);

                        Value = DateTime.ParseExact(_tmp, "yyyyddMM", CultureInfo.InvariantCulture);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine($"Exception {ex}");
                    }

                    break;
                case DataTypes.MNEMONIC:
                    try
                    {
                        short[] _values = new short[a_payload.Length / 2];
                        Buffer.BlockCopy(a_payload, 0, _values, 0, a_payload.Length);
                        Array.Reverse(_values);
                        Buffer.BlockCopy(_values, 0, a_payload, 0, a_payload.Length);
                        // The whole array is not reversed here, so only word order flips:
                        // 'A','B','C','D' gives "CDAB".
                        Value = System.Text.Encoding.ASCII.GetString(a_payload).Replace("\0", string.Empty);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine($"Exception {ex}");
                    }
                    break;
                case DataTypes.FLOAT:
                    try
                    {
                        short[] _values = new short[a_payload.Length / 2];
                        Buffer.BlockCopy(a_payload, 0, _values, 0, a_payload.Length);
                        Array.Reverse(_values);
                        Buffer.BlockCopy(_values, 0, a_payload, 0, a_payload.Length);
                        Array.Reverse(a_payload);

                        // The first register becomes the float's low word, laid out as in INT32.
                        Value = BitConverter.ToSingle(a_payload, 0);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine($"Exception {ex}");
                    }
                    break;
            }
        }

        /// <summary>
        /// INT8, INT16, INT32 and HEX_STRING leave ValueBuff as it was. A Value whose runtime type
        /// does not suit the case makes the dynamic call throw into the catch.
        /// </summary>
        public void EncodeDatatype()
        {
            switch (Datatype)
            {
                default:
                    break;
                case DataTypes.STRING:
                    try
                    {
                        // Allocates two bytes per register. Text longer than that makes BlockCopy
                        // throw; shorter text is padded with zeros.
                        ValueBuff = new byte[Len * 2];
                        string _text = Value.ToString();
                        byte[] tmp = System.Text.Encoding.ASCII.GetBytes(_text);

                        // The text stays in the order DecodeDatatype leaves it; the packet encoder
                        // swaps the two bytes of each word for the wire.
                        Buffer.BlockCopy(tmp, 0, ValueBuff, 0, tmp.Length);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine($"Exception {ex}");
                    }
                    break;

                case DataTypes.INT:
                    try
                    {
                        // Value's runtime type picks the GetBytes overload: a decoded int gives
                        // four bytes and a short two, in host byte order with no word swap.
                        ValueBuff = BitConverter.GetBytes(Value);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine($"Exception {ex}");
                    }
                    break;
                case DataTypes.MML:
                    try
                    {
                        // Value must be a DateTime. Each pair of the eight digits is parsed as
                        // hex, so "12" becomes byte 0x12, the digit-as-hex form DecodeDatatype
                        // reads.
                        string tmp = Value.ToString("ddMMyyyy");

                        List<byte> raw = new List<byte>();

                        for (int i = 0; i < tmp.Length - 1; i += 2)
                        {
                            raw.Add(Byte.Parse(tmp.Substring(i, 2), NumberStyles.HexNumber));
                        }

                        ValueBuff = raw.ToArray();
                        // Reversing gives year-low, year-high, month, day. Swapping the bytes
                        // within each word then yields the yyyyddMM layout DecodeDatatype parses.
                        Array.Reverse(ValueBuff);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine($"Exception {ex}");
                    }

                    break;
                case DataTypes.MNEMONIC:
                    try
                    {
                        // Value must be a string. Reversing all characters, then swapping the
                        // bytes within each word, undoes the decode's word reversal: "CDAB"
                        // becomes "BADC", then 'A','B','C','D'.
                        char[] _mnemonic = Value.ToCharArray();
                        Array.Reverse(_mnemonic);
                        String _reversed = new string(_mnemonic);
                        ValueBuff = System.Text.Encoding.ASCII.GetBytes(_reversed);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine($"Exception {ex}");
                    }
                    break;
                case DataTypes.FLOAT:
                    try
                    {
                        ValueBuff = BitConverter.GetBytes(Value);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine($"Exception {ex}");
                    }
                    break;
                case DataTypes.HEX_STRING:
                    // ValueBuff keeps the payload last given to DecodeDatatype, which HEX_STRING
                    // decoding does not alter.
                    break;
            }
        }

    }
}
