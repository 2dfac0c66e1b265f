using System.Globalization;
using System.Runtime.CompilerServices;
using Manager.Models;
using Manager.Operations;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Manager.Tests
{
    /// <summary>
    /// Stands where CommsViewModel stands on "ModbusCommsTx": builds the frames with the real
    /// ModbusPacketEncoder, answers each from its own register image as the probe would, and hands
    /// the answer to ParseModbusMessage. Mediator keeps every subscription for the run, so there is
    /// one instance for the whole run; Attach points it at a test's probe.
    /// </summary>
    internal sealed class ProbeSimulator
    {
        public static readonly ProbeSimulator Instance = new ProbeSimulator();

        /// <summary>Register image: Modbus address to the two bytes on the wire.</summary>
        public readonly Dictionary<int, byte[]> Image = new Dictionary<int, byte[]>();
        public readonly List<byte[]> Sent = new List<byte[]>();
        public readonly List<(string Token, object? Args)> Published = new List<(string, object?)>();
        private readonly ModbusPacketEncoder _encoder = new ModbusPacketEncoder();
        private MainProbe _probe = new MainProbe();

        private ProbeSimulator()
        {
            Mediator.Subscribe("ModbusCommsTx", ModbusCommsTx);
            foreach (string token in new[] { "LogError", "ForceDisconnect", "RedrawPlot", "RedrawHistogram" })
                Mediator.Subscribe(token, args => Published.Add((token, args)));
        }

        [ModuleInitializer]
        internal static void SetCulture()
        {
            // The board database's dates are day-first.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("en-GB");
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("en-GB");
        }

        /// <summary>A connected-looking probe at slave address 1, with an empty image.</summary>
        public static MainProbe Attach(MainProbe? a_probe = null)
        {
            var probe = a_probe ?? new MainProbe();
            probe.Reset();
            probe.ModbusAddr = 1;
            probe.Access = AccessLevels.USER;
            probe.Status = MainProbe.State.DISCONNECTED;
            Instance._probe = probe;
            Instance.Image.Clear();
            Instance.Sent.Clear();
            Instance.Published.Clear();
            return probe;
        }

        /// <summary>Stores bytes as they stand on the wire, from a Modbus address on.</summary>
        public void Store(int a_address, params byte[] a_wire)
        {
            for (int i = 0; i < a_wire.Length; i += 2)
                Image[a_address + i / 2] = new[] { a_wire[i], i + 1 < a_wire.Length ? a_wire[i + 1] : (byte)0 };
        }

        /// <summary>Text as the probe holds it: each word's two characters swapped.</summary>
        public void StoreText(int a_address, string a_text)
        {
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(a_text.Length % 2 == 0 ? a_text : a_text + "\0");
            Store(a_address, Swap(bytes));
        }

        /// <summary>A two-register integer, low word first.</summary>
        public void StoreInt(int a_address, int a_value)
        {
            Store(a_address, Swap(BitConverter.GetBytes(a_value)));
        }

        public static byte[] Swap(byte[] a_bytes)
        {
            byte[] swapped = (byte[])a_bytes.Clone();
            for (int i = 0; i + 1 < swapped.Length; i += 2)
                (swapped[i], swapped[i + 1]) = (swapped[i + 1], swapped[i]);
            return swapped;
        }

        /// <summary>The ten block reads that CommsViewModel.GetModbusFiles sends on connect.</summary>
        public static void Connect(MainProbe a_probe)
        {
            int[,] blocks = { { 40034, 22 }, { 40714, 20 }, { 40732, 2 }, { 40990, 34 }, { 41136, 10 }, { 41156, 4 }, { 41334, 2 }, { 41338, 4 }, { 41344, 2 }, { 41352, 6 } };
            for (int i = 0; i < blocks.GetLength(0); i++)
            {
                Mediator.Publish("ModbusCommsTx", new Dictionary<string, object> { { "ControlChar", MainProbe.ModbusControlChars.READ_HOLDING_REGISTERS }, { "Offset", blocks[i, 0] }, { "Len", blocks[i, 1] } });
                Assert.True(a_probe.MsgRxd);
            }
            a_probe.Status = MainProbe.State.CONNECTED;
        }

        private void ModbusCommsTx(object a_request)
        {
            var request = (Dictionary<string, object>)a_request;
            _probe.ActiveError = MainProbe.ErrorCodes.NONE;
            _probe.MsgRxd = false;
            int frames = _encoder.BuildModbusMessage(_probe, request);
            for (int i = 0; i < frames; i++)
            {
                byte[] reply = Answer(_probe.TxBuff[i]);
                Sent.Add(_probe.TxBuff[i]);
                Array.Clear(_probe.RxBuff);
                reply.CopyTo(_probe.RxBuff, 0);
                _probe.MsgRxd = _encoder.ParseModbusMessage(_probe, request, reply.Length);
                if (!_probe.MsgRxd)
                    return;
            }
        }

        private byte[] Answer(byte[] a_frame)
        {
            int start = (a_frame[2] << 8 | a_frame[3]) + 40001;
            int count = a_frame[4] << 8 | a_frame[5];
            var reply = new List<byte> { a_frame[0], a_frame[1] };
            switch (a_frame[1])
            {
                case 0x03:
                case 0x33:
                    reply.Add((byte)(count * 2));
                    for (int i = 0; i < count; i++)
                        reply.AddRange(Image.GetValueOrDefault(start + i, new byte[2]));
                    break;
                case 0x06:
                    Store(start, a_frame[4], a_frame[5]);
                    reply.AddRange(a_frame.Skip(2).Take(4));
                    break;
                case 0x10:
                    Store(start, a_frame.Skip(7).Take(a_frame[6]).ToArray());
                    reply.AddRange(a_frame.Skip(2).Take(4));
                    break;
                case 0x69:
                    reply.AddRange(new byte[] { a_frame[2], a_frame[3], 0 });
                    break;
            }
            return WithCrc(reply.ToArray());
        }

        /// <summary>Appends the CRC-16/Modbus, low byte first.</summary>
        public static byte[] WithCrc(byte[] a_frame)
        {
            int crc = 0xFFFF;
            foreach (byte b in a_frame)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return a_frame.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
        }
    }
}
