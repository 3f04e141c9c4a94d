using System.Linq;
using System.Threading;
using NLog;

namespace DiagnoseFramework.K2CP
{
    /// <summary>
    /// Driver of the K2CP interface. In command mode the interface takes packets of a length
    /// byte, the body and a checksum (the sum of the bytes before it), and answers each with a
    /// packet whose body starts with the command code; an acknowledgement is that code alone, 3
    /// bytes in all. A CAN frame is such a packet too, its body the 4-byte CAN id (big-endian)
    /// followed by the data, so a frame read keeps a 5-byte header and the checksum around its
    /// data. Outside command mode the bytes written and read are the vehicle line's own.
    /// </summary>
    public class MicroCAN2
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Bytes that take the interface from the vehicle line back to command mode.
        /// </summary>
        private static readonly byte[] CommandModeEscape = { 0x2B, 0x2B, 0x2B };

        private const byte DCANInitCommand = 0x0E;
        private const byte ConfigureCommand = 0x0F;
        private const byte ParityOdd = 1;

        /// <summary>
        /// The interface runs at 16 MHz; its inter-byte timer counts 250 ticks a millisecond.
        /// </summary>
        private const uint ClockHz = 16000000;
        private const int TimerTicksPerMillisecond = 250;

        /// <summary>
        /// The top bit of the CAN id field marks extended addressing: the first data byte is the
        /// target's address.
        /// </summary>
        private const uint ExtendedAddressingFlag = 0x80000000;

        /// <summary>
        /// Set by KWP2000 when the last telegram's checksum did not match.
        /// </summary>
        public static bool ChecksumError;

        private ConnectionInfo _connection;
        private int _readTimeout = 500;
        private int _writeTimeout = 500;

        public MicroCAN2(AdapterDevice adapter, int portNumber)
        {
            _connection.Adapter = adapter;
            _connection.PortNumber = portNumber;
            adapter.Open(portNumber);
        }

        public void SetTimeouts(int read, int write)
        {
            _readTimeout = read;
            _writeTimeout = write;
        }

        public void CommandMode()
        {
            Write(CommandModeEscape);
        }

        public void EnableDtr()
        {
            _connection.Adapter.SetDtr(true);
        }

        /// <summary>
        /// Drops what the interface has sent and nobody has read.
        /// </summary>
        public void PurgeRX()
        {
            _connection.Adapter.Purge();
        }

        /// <summary>
        /// The interface's inter-byte timer count for the given milliseconds, high byte first.
        /// </summary>
        public void InterByteCalc(int interByteTime, out byte high, out byte low)
        {
            var ticks = interByteTime * TimerTicksPerMillisecond;
            high = (byte)(ticks >> 8);
            low = (byte)ticks;
        }

        /// <summary>
        /// The UART divider for the baud rate, ClockHz / (16 * baud) - 1 rounded, high byte first.
        /// </summary>
        public void KWPBaudToUBRR(uint baud, out byte high, out byte low)
        {
            var ubrr = (ClockHz + 8 * baud) / (16 * baud) - 1;
            high = (byte)(ubrr >> 8);
            low = (byte)ubrr;
        }

        /// <summary>
        /// Configures the line for 7 data bits, odd parity and 1 stop bit, and drops the
        /// acknowledgement.
        /// </summary>
        public void KWP2000InitConfigure(byte line, byte interByteTime, int baud)
        {
            byte ibtHigh, ibtLow, ubrrHigh, ubrrLow;
            InterByteCalc(interByteTime, out ibtHigh, out ibtLow);
            KWPBaudToUBRR((uint)baud, out ubrrHigh, out ubrrLow);
            SendMessageK2CP(new byte[] { ConfigureCommand, 3, line, line, ParityOdd, 7, 1, ibtLow, ibtHigh, ubrrLow, ubrrHigh });
            ReadK2CPDataMessage(3);
        }

        /// <summary>
        /// Sets the interface up for diagnosis over CAN with the unit's address and the receive
        /// filter, and drops the acknowledgement.
        /// </summary>
        public void DCANInit(byte address, uint filter)
        {
            SendReadK2CP(new byte[] { DCANInitCommand, address, (byte)(filter >> 24), (byte)(filter >> 16), (byte)(filter >> 8), (byte)filter });
        }

        public void SendMessageK2CP(byte[] body)
        {
            var packet = new byte[body.Length + 2];
            packet[0] = (byte)body.Length;
            body.CopyTo(packet, 1);
            packet[packet.Length - 1] = ProtocolUtil.CalcChecksumKWP2000(packet);
            Write(packet);
        }

        public byte[] SendReadK2CP(byte[] body)
        {
            SendMessageK2CP(body);
            return ReadMessageK2CP();
        }

        /// <summary>
        /// The body of the interface's next packet; empty when nothing arrives.
        /// </summary>
        public byte[] ReadMessageK2CP()
        {
            return Strip(ReadPacket(_readTimeout), 1);
        }

        /// <summary>
        /// Reads the given number of raw bytes.
        /// </summary>
        public byte[] ReadK2CPDataMessage(int count)
        {
            var data = new byte[count];
            for (var i = 0; i < count; i++)
            {
                data[i] = ReadByte();
            }
            return data;
        }

        /// <summary>
        /// The next byte within the read timeout, or 0 when nothing arrives.
        /// </summary>
        public byte ReadByte()
        {
            return ReadByte(_readTimeout);
        }

        public void Write(byte[] data)
        {
            _connection.Adapter.Write(data, _writeTimeout);
        }

        /// <summary>
        /// Writes the bytes one at a time with the given milliseconds between them.
        /// </summary>
        public void Write(byte[] data, int interByteTime)
        {
            for (var i = 0; i < data.Length; i++)
            {
                if (i > 0)
                {
                    Thread.Sleep(interByteTime);
                }
                Write(new[] { data[i] });
            }
        }

        public void LogEvent(string message)
        {
            Logger.Info(message);
        }

        public void CANSend(uint id, byte[] data, bool extendedAddressing)
        {
            if (extendedAddressing)
            {
                id |= ExtendedAddressingFlag;
            }
            var body = new byte[data.Length + 4];
            body[0] = (byte)(id >> 24);
            body[1] = (byte)(id >> 16);
            body[2] = (byte)(id >> 8);
            body[3] = (byte)id;
            data.CopyTo(body, 4);
            SendMessageK2CP(body);
        }

        public byte[] ReadCANMessage(int timeout)
        {
            bool received;
            return ReadCANMessage(timeout, out received);
        }

        /// <summary>
        /// The next CAN frame as the interface sent it, header and checksum included; empty, and
        /// received false, when none arrives within the timeout.
        /// </summary>
        public byte[] ReadCANMessage(int timeout, out bool received)
        {
            var frame = ReadPacket(timeout);
            received = frame.Length != 0;
            return frame;
        }

        /// <summary>
        /// The data of a CAN frame read from the interface.
        /// </summary>
        public byte[] RemoveCANWrapper(byte[] frame)
        {
            return Strip(frame, 5);
        }

        private byte ReadByte(int timeout)
        {
            var value = _connection.Adapter.ReadByte(timeout);
            return value < 0 ? (byte)0 : (byte)value;
        }

        /// <summary>
        /// A whole packet, length byte and checksum included, or an empty array when no length
        /// byte arrives.
        /// </summary>
        private byte[] ReadPacket(int timeout)
        {
            var length = ReadByte(timeout);
            if (length == 0)
            {
                return new byte[0];
            }
            var packet = new byte[length + 2];
            packet[0] = length;
            for (var i = 1; i < packet.Length; i++)
            {
                packet[i] = ReadByte(timeout);
            }
            return packet;
        }

        private static byte[] Strip(byte[] packet, int header)
        {
            return packet.Skip(header).Take(packet.Length - header - 1).ToArray();
        }
    }
}
