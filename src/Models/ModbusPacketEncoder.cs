using System;
using System.Collections.Generic;
using System.Linq;

namespace Manager.Models
{
    /// <summary>
    /// Builds the Modbus RTU frames for a request into probe.TxBuff and checks the probe's reply
    /// in probe.RxBuff. A frame is [slave address, function code, PDU..., CRC low, CRC high].
    /// </summary>
    public class ModbusPacketEncoder
    {
        /// <summary>
        /// Modbus address 40001 is register 0 on the wire.
        /// </summary>
        private const int HOLDING_REGISTER_BASE = 40001;
        private const int FIRMWARE_CHUNK_LEN = 128;

        /// <summary>
        /// Clears probe.TxBuff, appends the frame(s) for the request and returns how many. Returns
        /// 0 with no frame for an unset slave address (ActiveError MODBUS_ADDR_NOT_SET), an unknown
        /// control char or a missing register.
        /// </summary>
        public int BuildModbusMessage(MainProbe a_probe, Dictionary<string, object> a_request)
        {
            a_probe.TxBuff.Clear();

            if (a_probe.ModbusAddr == 0)
            {
                a_probe.ActiveError = MainProbe.ErrorCodes.MODBUS_ADDR_NOT_SET;
                return 0;
            }

            var control_char = (MainProbe.ModbusControlChars)a_request["ControlChar"];
            ModbusRegister? register = a_request.GetValueOrDefault("Register") as ModbusRegister;

            switch (control_char)
            {
                case MainProbe.ModbusControlChars.READ_HOLDING_REGISTER:
                    if (register == null)
                        return 0;
                    AddFrame(a_probe, (byte)control_char, Word(register.ModbusAddress - HOLDING_REGISTER_BASE).Concat(Word(register.Len)));
                    break;
                case MainProbe.ModbusControlChars.READ_HOLDING_REGISTERS:
                    AddFrame(a_probe, (byte)control_char, Word((int)a_request["Offset"] - HOLDING_REGISTER_BASE).Concat(Word((int)a_request["Len"])));
                    break;
                case MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER:
                    if (register == null)
                        return 0;
                    byte[] data = ToRegisterOrder((byte[])a_request["Payload"]);
                    IEnumerable<byte> start = Word(register.ModbusAddress - HOLDING_REGISTER_BASE);
                    if (data.Length == 2)
                        AddFrame(a_probe, (byte)MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER, start.Concat(data));
                    else
                        AddFrame(a_probe, (byte)MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTERS, start.Concat(Word(data.Length / 2)).Append((byte)data.Length).Concat(data));
                    break;
                case MainProbe.ModbusControlChars.WRITE_FIRMWARE:
                    // The payload is text of hex byte pairs separated by spaces, sent in numbered
                    // packets of at most 128 bytes.
                    byte[] image = ((string)a_request["Payload"]).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(pair => Convert.ToByte(pair, 16)).ToArray();
                    for (int packet = 0; packet * FIRMWARE_CHUNK_LEN < image.Length; packet++)
                    {
                        byte[] chunk = image.Skip(packet * FIRMWARE_CHUNK_LEN).Take(FIRMWARE_CHUNK_LEN).ToArray();
                        AddFrame(a_probe, (byte)control_char, Word(packet).Append((byte)chunk.Length).Concat(chunk));
                    }
                    break;
                default:
                    return 0;
            }

            return a_probe.TxBuff.Count;
        }

        /// <summary>
        /// Checks the reply to a_request in probe.RxBuff[0..a_bytes_rxd) and stores what it
        /// carries in the register memory. A short reply, a bad CRC, another slave address or
        /// function code, or an unexpected length gives false and ActiveError INVALID_RESPONSE.
        /// </summary>
        public bool ParseModbusMessage(MainProbe a_probe, Dictionary<string, object> a_request, int a_bytes_rxd)
        {
            byte[] rx = a_probe.RxBuff;
            var control_char = (MainProbe.ModbusControlChars)a_request["ControlChar"];
            ModbusRegister? register = a_request.GetValueOrDefault("Register") as ModbusRegister;
            byte function_code = (byte)control_char;
            byte[] data = Array.Empty<byte>();

            if (control_char == MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER)
            {
                data = ToRegisterOrder((byte[])a_request["Payload"]);
                if (data.Length != 2)
                    function_code = (byte)MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTERS;
            }

            if (a_bytes_rxd < 5 || a_bytes_rxd > rx.Length
                || Crc(rx, a_bytes_rxd - 2) != (rx[a_bytes_rxd - 2] | (rx[a_bytes_rxd - 1] << 8))
                || rx[0] != a_probe.ModbusAddr || rx[1] != function_code)
            {
                return Invalid(a_probe);
            }

            switch (control_char)
            {
                case MainProbe.ModbusControlChars.READ_HOLDING_REGISTER:
                    if (register == null || rx[2] != register.Len * 2 || a_bytes_rxd < rx[2] + 5)
                        return Invalid(a_probe);
                    register.DecodeDatatype(rx.SubArray(3, rx[2]));
                    register.Updated = true;
                    return true;
                case MainProbe.ModbusControlChars.READ_HOLDING_REGISTERS:
                    int offset = (int)a_request["Offset"];
                    int len = (int)a_request["Len"];
                    if (rx[2] != len * 2 || a_bytes_rxd < rx[2] + 5)
                        return Invalid(a_probe);
                    foreach (ModbusRegister block_register in a_probe.ModbusMemory.registers)
                    {
                        if (block_register.ModbusAddress >= offset && block_register.ModbusAddress + block_register.Len <= offset + len)
                        {
                            block_register.DecodeDatatype(rx.SubArray(3 + (block_register.ModbusAddress - offset) * 2, block_register.Len * 2));
                            block_register.Updated = true;
                        }
                    }
                    return true;
                case MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER:
                    if (register == null || a_bytes_rxd < 8)
                        return Invalid(a_probe);
                    byte[] start = Word(register.ModbusAddress - HOLDING_REGISTER_BASE).ToArray();
                    // 0x06 echoes the request; 0x10 answers with the start and the count.
                    byte[] expected = function_code == (byte)MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER ? start.Concat(data).ToArray() : start;
                    if (!rx.SubArray(2, expected.Length).SequenceEqual(expected))
                        return Invalid(a_probe);
                    return true;
                case MainProbe.ModbusControlChars.WRITE_FIRMWARE:
                    // [addr, 0x69, packet number high, low, status, CRC]: status 0 accepts it.
                    if (a_bytes_rxd != 7 || rx[4] != 0)
                        return Invalid(a_probe);
                    return true;
                default:
                    return Invalid(a_probe);
            }
        }

        /// <summary>
        /// CRC-16/Modbus (polynomial 0xA001 reflected, start 0xFFFF) of a_buff[0..a_len).
        /// </summary>
        private static int Crc(byte[] a_buff, int a_len)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < a_len; i++)
            {
                crc ^= a_buff[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
                }
            }
            return crc;
        }

        private static bool Invalid(MainProbe a_probe)
        {
            a_probe.ActiveError = MainProbe.ErrorCodes.INVALID_RESPONSE;
            return false;
        }

        private static IEnumerable<byte> Word(int a_value)
        {
            return new byte[] { (byte)(a_value >> 8), (byte)a_value };
        }

        /// <summary>
        /// Payloads come in the order DecodeDatatype leaves in ValueBuff. Padding to whole
        /// registers and swapping the two bytes of each word gives the order on the wire.
        /// </summary>
        private static byte[] ToRegisterOrder(byte[] a_payload)
        {
            byte[] data = new byte[a_payload.Length + a_payload.Length % 2];
            Array.Copy(a_payload, data, a_payload.Length);
            for (int i = 0; i < data.Length; i += 2)
            {
                (data[i], data[i + 1]) = (data[i + 1], data[i]);
            }
            return data;
        }

        private static void AddFrame(MainProbe a_probe, byte a_function_code, IEnumerable<byte> a_pdu)
        {
            byte[] frame = new byte[] { (byte)a_probe.ModbusAddr, a_function_code }.Concat(a_pdu).Concat(new byte[2]).ToArray();
            int crc = Crc(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            a_probe.TxBuff.Add(frame);
        }
    }
}
