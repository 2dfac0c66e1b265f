/*
 * Tests how ModbusPacketEncoder turns register values into bytes and back, builds request frames
 * and accepts or refuses replies. Most tests call BuildModbusMessage and read probe.TxBuff, or
 * copy a reply into probe.RxBuff and call ParseModbusMessage. The round-trip and reset tests
 * publish on "ModbusCommsTx" to ProbeSimulator, which answers from its register image. Attach must
 * run first so the simulator serves this test's probe with an empty image.
 */
using Manager.Models;
using Manager.Operations;
using Xunit;

namespace Manager.Tests
{
    public class ModbusTests
    {
        private readonly ModbusPacketEncoder _encoder = new ModbusPacketEncoder();

        /// <summary>
        /// Builds a throwaway register with only datatype and length in words, decodes the wire
        /// bytes and returns the dynamic Value, so Assert.Equal also checks the decoded runtime
        /// type.
        /// </summary>
        private static dynamic? Decode(DataTypes a_type, int a_len, params byte[] a_wire)
        {
            var register = new ModbusRegister { Datatype = a_type, Len = a_len };
            register.DecodeDatatype(a_wire);
            return register.Value;
        }

        [Fact]
        public void RegistersDecodeEachDatatypeFromTheWire()
        {
            // Examples: text keeps each word's bytes swapped ('B','A' gives "AB") and the zero pad
            // is dropped; a one-word INT is a big-endian short (FF FE gives -2); two-word values
            // come low word first (00 05 00 00 gives 5, 00 00 3F C0 gives 1.5f); a date reads as
            // hex digits, year then day then month; a mnemonic puts its second word first.
            Assert.Equal("AB", Decode(DataTypes.STRING, 2, (byte)'B', (byte)'A', 0, 0));
            Assert.Equal((short)-2, Decode(DataTypes.INT, 1, 0xFF, 0xFE));
            Assert.Equal(5, Decode(DataTypes.INT, 2, 0x00, 0x05, 0x00, 0x00));
            Assert.Equal(uint.MaxValue, Decode(DataTypes.INT32, 2, 0xFF, 0xFF, 0xFF, 0xFF));
            Assert.Equal(new DateTime(2024, 3, 15), Decode(DataTypes.MML, 2, 0x20, 0x24, 0x15, 0x03));
            Assert.Equal("PCB4", Decode(DataTypes.MNEMONIC, 2, (byte)'B', (byte)'4', (byte)'P', (byte)'C'));
            Assert.Equal(1.5f, Decode(DataTypes.FLOAT, 2, 0x00, 0x00, 0x3F, 0xC0));
        }

        [Theory]
        [InlineData("Hardware_Manufacture_Date")]
        [InlineData("Hardware_Version")]
        [InlineData("Serial_Number")]
        public void EncodedValuesWrittenAndReadBackAreTheSame(string a_name)
        {
            MainProbe probe = ProbeSimulator.Attach();
            ModbusRegister register = probe.ModbusMemory.GetModbusRegisterInfo(a_name)!;
            // Date registers get a date, the others get text.
            object value = register.Datatype == DataTypes.MML ? new DateTime(2023, 11, 28) : "PCB4";
            register.Value = value;
            register.EncodeDatatype();
            // The encoded buffer fills exactly the register's words, two bytes each.
            Assert.Equal(register.Len * 2, register.ValueBuff.Length);

            Mediator.Publish("ModbusCommsTx", new Dictionary<string, object> { { "ControlChar", MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER }, { "Register", register }, { "Payload", register.ValueBuff } });
            Assert.True(probe.MsgRxd);
            // Clearing the value means the read that follows can only pass by decoding the
            // simulator's stored bytes.
            register.Value = null;
            Mediator.Publish("ModbusCommsTx", new Dictionary<string, object> { { "ControlChar", MainProbe.ModbusControlChars.READ_HOLDING_REGISTER }, { "Register", register } });

            Assert.True(probe.MsgRxd);
            Assert.Equal(value, register.Value);
        }

        [Fact]
        public void FramesCarryTheCrcOfAKnownFrame()
        {
            var probe = new MainProbe { ModbusAddr = 1 };
            // Address 40001 goes on the wire as offset 0, and Len 10 becomes a count of 0x000A.
            var request = new Dictionary<string, object> { { "ControlChar", MainProbe.ModbusControlChars.READ_HOLDING_REGISTER }, { "Register", new ModbusRegister { ModbusAddress = 40001, Len = 10 } } };

            Assert.Equal(1, _encoder.BuildModbusMessage(probe, request));
            // C5 CD is the CRC, low byte first.
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A, 0xC5, 0xCD }, probe.TxBuff[0]);
        }

        [Fact]
        public void WritesUseOneOrManyRegistersByPayloadLength()
        {
            var probe = new MainProbe { ModbusAddr = 1 };
            var register = new ModbusRegister { ModbusAddress = 40011, Len = 2 };

            // A two-byte payload uses function 0x06, and its bytes go out swapped, so 34 12 is
            // sent as 12 34.
            _encoder.BuildModbusMessage(probe, new Dictionary<string, object> { { "ControlChar", MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER }, { "Register", register }, { "Payload", new byte[] { 0x34, 0x12 } } });
            Assert.Equal(new byte[] { 0x01, 0x06, 0x00, 0x0A, 0x12, 0x34 }, probe.TxBuff[0].Take(6));

            // Three bytes need function 0x10 with a count of 2 registers from Len and a byte count
            // of 4. The payload is padded and swapped, so 41 42 43 becomes 42 41 00 43.
            // Assert.Single shows that each build replaces TxBuff rather than adding to it.
            _encoder.BuildModbusMessage(probe, new Dictionary<string, object> { { "ControlChar", MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER }, { "Register", register }, { "Payload", new byte[] { 0x41, 0x42, 0x43 } } });
            Assert.Equal(ProbeSimulator.WithCrc(new byte[] { 0x01, 0x10, 0x00, 0x0A, 0x00, 0x02, 0x04, 0x42, 0x41, 0x00, 0x43 }), Assert.Single(probe.TxBuff));
        }

        [Fact]
        public void FirmwareIsSplitIntoNumberedFrames()
        {
            var probe = new MainProbe { ModbusAddr = 1 };
            // The image is 130 bytes written as space-separated hex pairs.
            string image = string.Join(" ", Enumerable.Range(0, 130).Select(i => (i % 256).ToString("X2")));

            Assert.Equal(2, _encoder.BuildModbusMessage(probe, new Dictionary<string, object> { { "ControlChar", MainProbe.ModbusControlChars.WRITE_FIRMWARE }, { "Payload", image } }));

            // Each 0x69 frame holds a two-byte frame index and a length byte before its data. 130
            // bytes split into 128 and 2, so frame 1 carries 128 and 129.
            Assert.Equal(new byte[] { 0x01, 0x69, 0x00, 0x00, 128, 0x00, 0x01 }, probe.TxBuff[0].Take(7));
            Assert.Equal(5 + 128 + 2, probe.TxBuff[0].Length);
            Assert.Equal(ProbeSimulator.WithCrc(new byte[] { 0x01, 0x69, 0x00, 0x01, 2, 128, 129 }), probe.TxBuff[1]);
        }

        [Fact]
        public void NoFrameBeforeTheSlaveAddressIsSet()
        {
            var probe = new MainProbe();
            var request = new Dictionary<string, object> { { "ControlChar", MainProbe.ModbusControlChars.READ_HOLDING_REGISTERS }, { "Offset", 40034 }, { "Len", 22 } };

            // An unset slave address yields zero frames and an error instead of a frame.
            Assert.Equal(0, _encoder.BuildModbusMessage(probe, request));
            Assert.Empty(probe.TxBuff);
            Assert.Equal(MainProbe.ErrorCodes.MODBUS_ADDR_NOT_SET, probe.ActiveError);
        }

        [Fact]
        public void RepliesWithABadCrcAnotherSlaveOrAnotherFunctionAreRefused()
        {
            var probe = new MainProbe { ModbusAddr = 1 };
            var register = new ModbusRegister { ModbusAddress = 41140, Len = 1, Datatype = DataTypes.INT };
            var request = new Dictionary<string, object> { { "ControlChar", MainProbe.ModbusControlChars.READ_HOLDING_REGISTER }, { "Register", register } };
            byte[] good = ProbeSimulator.WithCrc(new byte[] { 0x01, 0x03, 0x02, 0x00, 0x07 });

            byte[] badCrc = (byte[])good.Clone();
            badCrc[^1] ^= 0xFF;
            // Each bad reply has one fault: a flipped CRC byte, slave 2 instead of 1, or function
            // 0x33 in answer to 0x03.
            byte[][] replies = { badCrc, ProbeSimulator.WithCrc(new byte[] { 0x02, 0x03, 0x02, 0x00, 0x07 }), ProbeSimulator.WithCrc(new byte[] { 0x01, 0x33, 0x02, 0x00, 0x07 }) };
            foreach (byte[] reply in replies)
            {
                // The error is cleared before each reply so that every refusal must set it again.
                probe.ActiveError = MainProbe.ErrorCodes.NONE;
                reply.CopyTo(probe.RxBuff, 0);
                Assert.False(_encoder.ParseModbusMessage(probe, request, reply.Length));
                Assert.Equal(MainProbe.ErrorCodes.INVALID_RESPONSE, probe.ActiveError);
            }
            Assert.Null(register.Value);

            good.CopyTo(probe.RxBuff, 0);
            Assert.True(_encoder.ParseModbusMessage(probe, request, good.Length));
            // A one-word INT decodes as a short, so 00 07 gives 7.
            Assert.Equal((short)7, register.Value);
        }

        [Fact]
        public void ResetLeavesNoRegisterValueFromBefore()
        {
            MainProbe probe = ProbeSimulator.Attach();
            // 40034 starts the first block that Connect reads, so the serial number is filled from
            // the image.
            ProbeSimulator.Instance.StoreText(40034, "SN00042");
            ProbeSimulator.Connect(probe);
            Assert.Equal("SN00042", probe.ModbusMemory.GetModbusRegisterValue("Serial_Number"));

            probe.Reset();

            Assert.All(probe.ModbusMemory.registers, register => Assert.Null(register.Value));
            // After Reset the serial number's value buffer holds 32 zero bytes.
            Assert.Equal(new byte[32], probe.ModbusMemory.GetModbusRegisterValueBuff("Serial_Number"));
        }
    }
}
