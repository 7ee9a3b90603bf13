// Stand-in for the MSP430F149-based device (EvsarenCommon) that LorriLix flashes: a device is not
// here. It talks on its standard input and output, which socat joins to a pseudo-terminal that the
// program opens as its serial port:
//   socat pty,raw,echo=0,link=COM2 EXEC:"mono bin/EvsarenStandIn.exe [options]"
// Options: --bootloader (start in the bootloader, silent to detection), --version MAJOR.MINOR.BUILD
// (the software version it reports, 1.0.24 unless given), --dump FILE (where reset writes the
// 64 KiB flash image). After a reset it runs its application only when the application's reset
// vector (0xFFFE) is written; otherwise it stays in its bootloader.
using System;
using System.IO;
using System.Text;

namespace EvsarenStandIn
{
    public static class Program
    {
        private const byte CommandStartUpdate = 0x01;
        private const byte CommandIdentify = 0x02;
        private const byte CommandErase = 0x03;
        private const byte CommandWrite = 0x04;
        private const byte CommandReset = 0x05;
        private const byte CommandRecovery = 199;
        private const byte TargetTll1 = 1;
        private const ushort PartNumber = 1149;
        private const byte BootloaderVersion = 3;

        private static readonly byte[] Flash = new byte[0x10000];
        private static readonly Stream Input = Console.OpenStandardInput();
        private static readonly Stream Output = Console.OpenStandardOutput();
        private static bool inBootloader;
        private static bool binaryFraming;
        private static byte[] version = { 1, 0, 24 };
        private static string dumpFile;

        public static void Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--bootloader")
                    inBootloader = true;
                else if (args[i] == "--version")
                    version = Array.ConvertAll(args[++i].Split('.'), byte.Parse);
                else if (args[i] == "--dump")
                    dumpFile = args[++i];
            }

            // Flash starts fully erased (0xFF), so nothing in it holds code, unlike a real device,
            // whose flash holds the application it runs; a start outside the bootloader still
            // answers detection.
            for (int i = 0; i < Flash.Length; i++)
                Flash[i] = 0xFF;

            int next;
            while ((next = Input.ReadByte()) >= 0)
            {
                if (next == '?' && !inBootloader)
                {
                    var line = Encoding.ASCII.GetBytes(string.Format("TLL1 v{0}.{1}.{2}\r\n", version[0], version[1], version[2]));
                    Output.Write(line, 0, line.Length);
                    Output.Flush();
                }
                else if (next == 0x02)
                {
                    binaryFraming = true;
                    var frame = new byte[ReadByte() + 2];
                    frame[0] = (byte)(frame.Length - 2);
                    for (int i = 1; i < frame.Length; i++)
                        frame[i] = ReadByte();
                    Handle(frame);
                }
                else if (next == ':')
                {
                    binaryFraming = false;
                    var hex = new StringBuilder();
                    for (var c = ReadByte(); c != '\r'; c = ReadByte())
                        hex.Append((char)c);
                    var frame = new byte[hex.Length / 2];
                    for (int i = 0; i < frame.Length; i++)
                        frame[i] = Convert.ToByte(hex.ToString(i * 2, 2), 16);
                    Handle(frame);
                }
            }
        }

        private static byte ReadByte()
        {
            int value = Input.ReadByte();
            if (value < 0)
                Environment.Exit(0);
            return (byte)value;
        }

        /// <summary>
        /// Carries out one frame (length, payload, checksum); a damaged frame is ignored.
        /// </summary>
        private static void Handle(byte[] frame)
        {
            byte sum = 0;
            for (int i = 1; i < frame.Length; i++)
                sum += frame[i];
            if (frame.Length < 3 || sum != 0 || frame[0] != frame.Length - 2)
                return;

            byte command = frame[1];
            int address = frame.Length > 4 ? (frame[2] << 8) | frame[3] : 0;

            if (command == CommandStartUpdate)
            {
                inBootloader = true;
                Answer(command);
            }
            else if (!inBootloader || command == CommandRecovery)
            {
                // The application takes no other packet; the bootloader takes the recovery
                // packet without answer, as it does quieting and bridging packets.
            }
            else if (command == CommandIdentify)
            {
                // The target, part number and bootloader version are fixed constants here, and
                // only the software version follows --version; a real device reports the values of
                // its own hardware and firmware.
                Answer(command, TargetTll1, PartNumber >> 8, PartNumber & 0xFF, version[0], version[1], version[2], BootloaderVersion);
            }
            else if (command == CommandErase)
            {
                int start, size;
                if (address >= 0x1200)
                {
                    start = address - (address - 0x1200) % 512;
                    size = 512;
                }
                else if (address >= 0x1100)
                {
                    start = 0x1100;
                    size = 256;
                }
                else if (address >= 0x1000)
                {
                    start = address & 0xFF80;
                    size = 128;
                }
                else
                {
                    Answer(0);
                    return;
                }
                for (int i = start; i < start + size; i++)
                    Flash[i] = 0xFF;
                Answer(command);
            }
            else if (command == CommandWrite)
            {
                int count = frame.Length - 5;
                for (int i = 0; i < count; i++)
                {
                    if (address + i >= Flash.Length || Flash[address + i] != 0xFF)
                    {
                        Answer(0);
                        return;
                    }
                }
                Array.Copy(frame, 4, Flash, address, count);
                Answer(command);
            }
            else if (command == CommandReset)
            {
                if (dumpFile != null)
                {
                    File.WriteAllBytes(dumpFile, Flash);
                    Console.Error.WriteLine("Flash written to " + dumpFile);
                }
                inBootloader = Flash[0xFFFE] == 0xFF && Flash[0xFFFF] == 0xFF;
                Answer(command);
            }
        }

        private static void Answer(params int[] payload)
        {
            var frame = new byte[payload.Length + 2];
            byte sum = 0;
            frame[0] = (byte)payload.Length;
            for (int i = 0; i < payload.Length; i++)
            {
                frame[i + 1] = (byte)payload[i];
                sum += frame[i + 1];
            }
            frame[frame.Length - 1] = (byte)(0 - sum);

            if (binaryFraming)
            {
                Output.WriteByte(0x02);
                Output.Write(frame, 0, frame.Length);
            }
            else
            {
                var text = Encoding.ASCII.GetBytes(":" + BitConverter.ToString(frame).Replace("-", "") + "\r");
                Output.Write(text, 0, text.Length);
            }
            Output.Flush();
        }
    }
}
