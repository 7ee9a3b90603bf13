using System;
using System.IO;
using System.IO.Ports;

namespace BrakeCheckConnected.EvsarenCommon
{
    /// <summary>
    /// The serial link to a device. Detection is plain text: the host writes "?" and CR and a
    /// device running its application answers one line. Everything else goes in packets: a
    /// payload whose first byte is the command, framed as its length byte, the payload and a
    /// checksum byte that makes payload and checksum sum to 0 modulo 256. With BinaryMode the
    /// frame goes out as 0x02 followed by the frame bytes; without, as ':', the frame in hex
    /// digits and CR. Answers come in the same framing and repeat the command byte; a refusal
    /// answers 0. A closed port sends nothing and gets no answer.
    /// </summary>
    public class PacketDevice
    {
        private const byte BinaryStart = 0x02;
        private const byte CommandStartUpdate = 0x01;
        private const byte CommandIdentify = 0x02;
        private const byte CommandErase = 0x03;
        private const byte CommandWrite = 0x04;
        private const byte CommandReset = 0x05;
        private const byte CommandQuiet = 0x06;
        private const byte CommandStopBridging = 0x07;

        /// <summary>
        /// The port the link uses. Normal speed is 9600; the bootloader runs at 38400.
        /// </summary>
        public SerialPort Settings { get; } = new SerialPort { BaudRate = 9600, ReadTimeout = 1000, WriteTimeout = 1000 };

        public bool Online => Settings.IsOpen;

        public bool BinaryMode { get; set; }

        public PacketTarget PacketTarget { get; private set; }
        public ushort FinishedPartNumber { get; private set; }
        public byte SwMajor { get; private set; }
        public byte SwMinor { get; private set; }
        public byte SwBuild { get; private set; }
        public byte BootLoaderVersion { get; private set; }

        public bool OpenOnPort(string port)
        {
            Settings.PortName = port;
            return Open();
        }

        /// <summary>
        /// Opens the port; false when it is missing or in use.
        /// </summary>
        public bool Open()
        {
            try
            {
                Settings.Open();
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return Online;
        }

        public void Close()
        {
            Settings.Close();
        }

        /// <summary>
        /// True when a device running its application answers the detection line.
        /// </summary>
        public bool Detect()
        {
            if (!Online)
            {
                return false;
            }
            ClearPackets();
            Settings.Write("?\r");
            try
            {
                Settings.ReadLine();
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
        }

        public void QuietOtherDevices()
        {
            SendPacket(new[] { CommandQuiet });
        }

        public void StopPacketBridging()
        {
            SendPacket(new[] { CommandStopBridging });
        }

        /// <summary>
        /// Asks the application to hand over to its bootloader.
        /// </summary>
        public bool StartFirmwareUpdate()
        {
            return Request(CommandStartUpdate) != null;
        }

        /// <summary>
        /// Drops whatever has come in and not been read.
        /// </summary>
        public void ClearPackets()
        {
            Settings.DiscardInBuffer();
        }

        /// <summary>
        /// Asks the bootloader who it is. The answer holds the target, the part number (2 bytes),
        /// the software version (major, minor, build) and the bootloader version.
        /// </summary>
        public bool BootloaderIdentifyHardware()
        {
            var answer = Request(CommandIdentify);
            if (answer == null || answer.Length < 8)
            {
                return false;
            }

            PacketTarget = (PacketTarget)answer[1];
            FinishedPartNumber = (ushort)((answer[2] << 8) | answer[3]);
            SwMajor = answer[4];
            SwMinor = answer[5];
            SwBuild = answer[6];
            BootLoaderVersion = answer[7];
            return true;
        }

        /// <summary>
        /// Erases the flash sector that holds the address.
        /// </summary>
        public bool BootloaderEraseSector(ushort address)
        {
            return Request(CommandErase, (byte)(address >> 8), (byte)address) != null;
        }

        /// <summary>
        /// Writes up to 128 bytes from the address on; the bootloader refuses bytes that are not
        /// erased.
        /// </summary>
        public bool BootloaderWriteBytes(uint address, byte[] bytes)
        {
            var payload = new byte[bytes.Length + 3];
            payload[0] = CommandWrite;
            payload[1] = (byte)(address >> 8);
            payload[2] = (byte)address;
            Array.Copy(bytes, 0, payload, 3, bytes.Length);
            return Request(payload) != null;
        }

        /// <summary>
        /// Leaves the bootloader and starts the application.
        /// </summary>
        public bool BootloaderReset()
        {
            return Request(CommandReset) != null;
        }

        public void SendPacket(byte[] payload)
        {
            if (!Online)
            {
                return;
            }
            var frame = new byte[payload.Length + 2];
            byte sum = 0;
            frame[0] = (byte)payload.Length;
            for (int i = 0; i < payload.Length; i++)
            {
                frame[i + 1] = payload[i];
                sum += payload[i];
            }
            frame[frame.Length - 1] = (byte)(0 - sum);

            if (BinaryMode)
            {
                Settings.Write(new[] { BinaryStart }, 0, 1);
                Settings.Write(frame, 0, frame.Length);
            }
            else
            {
                Settings.Write(":" + BitConverter.ToString(frame).Replace("-", "") + "\r");
            }
        }

        /// <summary>
        /// Sends the packet and returns the answer's payload, or null when the device refused it,
        /// did not answer in time or the answer was damaged.
        /// </summary>
        private byte[] Request(params byte[] payload)
        {
            if (!Online)
            {
                return null;
            }
            SendPacket(payload);
            try
            {
                var answer = BinaryMode ? ReceiveBinaryFrame() : ReceiveTextFrame();
                byte sum = 0;
                for (int i = 1; i < answer.Length; i++)
                {
                    sum += answer[i];
                }
                if (answer.Length < 3 || sum != 0 || answer[0] != answer.Length - 2 || answer[1] != payload[0])
                {
                    return null;
                }

                var result = new byte[answer[0]];
                Array.Copy(answer, 1, result, 0, result.Length);
                return result;
            }
            catch (TimeoutException)
            {
                return null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private byte[] ReceiveBinaryFrame()
        {
            while (Settings.ReadByte() != BinaryStart)
            {
            }

            var frame = new byte[Settings.ReadByte() + 2];
            frame[0] = (byte)(frame.Length - 2);
            for (int i = 1; i < frame.Length; i++)
            {
                frame[i] = (byte)Settings.ReadByte();
            }
            return frame;
        }

        private byte[] ReceiveTextFrame()
        {
            while (Settings.ReadByte() != ':')
            {
            }

            var hex = Settings.ReadTo("\r");
            var frame = new byte[hex.Length / 2];
            for (int i = 0; i < frame.Length; i++)
            {
                frame[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return frame;
        }
    }
}
