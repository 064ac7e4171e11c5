// STAND-IN: a plain ORION unit, the device behind the FTDI cable, which can't be had here. It
// collects the frames written to it, drops one whose sum is wrong, and answers the updater's
// requests from the main station board (MST) to the USB port, printing each one to stderr.
// ORION_RECOVERY=1 starts it in recovery mode.
using System;
using System.Collections.Generic;
using System.Text;

namespace FTD2XX_NET
{
    /// <summary>
    /// The unit's state: the running images of its three boards, the stored memory blocks and
    /// whether it is in recovery mode.
    /// </summary>
    public class OrionUnit
    {
        private const byte preamble1 = 0x82;
        private const byte preamble2 = 0x8A;
        private const byte USB = 0x44;
        private const byte MST = 0x48;
        private const byte RAD = 0x4B;

        /// <summary>
        /// Memory block of each board's image, by ID_REQ sub: MST, BBM, HDC.
        /// </summary>
        private static readonly byte[] imageBlocks = { 0x50, 0x56, 0x54 };

        private readonly List<byte> received = new List<byte>();
        private readonly Dictionary<byte, List<byte>> blocks = new Dictionary<byte, List<byte>>();
        private readonly List<byte>[] images =
        {
            new List<byte>(Encoding.ASCII.GetBytes("MST 1.00")),
            new List<byte>(Encoding.ASCII.GetBytes("BBM 1.00")),
            new List<byte>(Encoding.ASCII.GetBytes("HDC 1.00"))
        };
        private bool recovery = Environment.GetEnvironmentVariable("ORION_RECOVERY") == "1";

        /// <summary>
        /// Takes bytes from the cable and returns the frames it answers with.
        /// </summary>
        internal byte[] Receive(byte[] buffer, int count)
        {
            List<byte> answer = new List<byte>();
            lock (this.received)
            {
                for (int index = 0; index < count; index++)
                {
                    this.received.Add(buffer[index]);
                }
                while (true)
                {
                    int start = this.received.IndexOf(preamble1);
                    this.received.RemoveRange(0, start < 0 ? this.received.Count : start);
                    if (this.received.Count < 8)
                    {
                        break;
                    }
                    if (this.received[1] != preamble2)
                    {
                        this.received.RemoveAt(0);
                        continue;
                    }
                    int length = this.received[6] | this.received[7] << 8;
                    if (this.received.Count < length + 10)
                    {
                        break;
                    }
                    List<byte> frame = this.received.GetRange(2, length + 6);
                    int checksum = this.received[length + 8] | this.received[length + 9] << 8;
                    this.received.RemoveRange(0, length + 10);
                    if (Sum(frame) == checksum)
                    {
                        this.Handle(frame[2], frame[3], frame.GetRange(6, length), answer);
                    }
                }
            }
            return answer.ToArray();
        }

        /// <summary>
        /// Carries out one request and adds its answer, if it has one.
        /// </summary>
        private void Handle(byte cmd, byte sub, List<byte> data, List<byte> answer)
        {
            Console.Error.WriteLine("ORION stand-in: cmd 0x{0:X2} sub 0x{1:X2}, {2} data bytes", cmd, sub, data.Count);
            switch (cmd)
            {
                case 0x00: // STATUS_REQ, answered with STATUS_RSP
                    Answer(answer, 0x01, sub, new List<byte> { (byte)(this.recovery ? 1 : 0) });
                    break;
                case 0x01: // ID_REQ: the image up to its first 0 byte, 16 bytes at most
                    if (sub < this.images.Length)
                    {
                        List<byte> image = this.images[sub];
                        int end = image.IndexOf(0);
                        Answer(answer, cmd, sub, image.GetRange(0, Math.Min(end < 0 ? image.Count : end, 16)));
                    }
                    break;
                case 0x03: // ADMIN_REQ: the head type
                    Answer(answer, cmd, sub, new List<byte> { RAD });
                    break;
                case 0x20: // EEPROM_REQ
                    this.Eeprom(cmd, sub, data, answer);
                    break;
                case 0x14: // BBM_FLASH_REQ
                case 0x15: // HDC_FLASH_REQ
                    if (this.StartImage(cmd - 0x13))
                    {
                        Answer(answer, cmd, sub, new List<byte>());
                    }
                    break;
                case 0x1E: // HDC_SET_DISPLAY: no answer
                    Console.Error.WriteLine("ORION stand-in: display row {0}: \"{1}\"", sub, Encoding.ASCII.GetString(data.ToArray()).TrimEnd('\0'));
                    break;
                case 0x12: // MASTER_RST: no answer; starts the stored MST image
                    this.StartImage(0);
                    this.recovery = false;
                    break;
            }
        }

        /// <summary>
        /// Makes a board run the block stored for it, if there is one.
        /// </summary>
        /// <returns>Whether a block was stored.</returns>
        private bool StartImage(int board)
        {
            List<byte> block;
            if (!this.blocks.TryGetValue(imageBlocks[board], out block))
            {
                return false;
            }
            this.images[board] = new List<byte>(block);
            return true;
        }

        /// <summary>
        /// EEPROM_ERASE empties a block; EEPROM_WRITE stores a chunk at its offset and answers the
        /// count stored and the sum of the whole block so far.
        /// </summary>
        private void Eeprom(byte cmd, byte sub, List<byte> data, List<byte> answer)
        {
            if (sub == 0x02 || !this.blocks.ContainsKey(data[0]))
            {
                this.blocks[data[0]] = new List<byte>();
            }
            if (sub == 0x02)
            {
                Answer(answer, cmd, sub, new List<byte>());
            }
            else if (sub == 0x03)
            {
                List<byte> block = this.blocks[data[0]];
                int offset = data[1] | data[2] << 8 | data[3] << 16 | data[4] << 24;
                int count = data.Count - 5;
                while (block.Count < offset + count)
                {
                    block.Add(0xFF);
                }
                for (int index = 0; index < count; index++)
                {
                    block[offset + index] = data[5 + index];
                }
                int sum = Sum(block);
                Answer(answer, cmd, sub, new List<byte> { (byte)count, (byte)(count >> 8), (byte)sum, (byte)(sum >> 8) });
            }
        }

        /// <summary>
        /// Adds a frame from MST to USB.
        /// </summary>
        private static void Answer(List<byte> answer, byte cmd, byte sub, List<byte> data)
        {
            List<byte> frame = new List<byte> { USB, MST, cmd, sub, (byte)data.Count, (byte)(data.Count >> 8) };
            frame.AddRange(data);
            int checksum = Sum(frame);
            answer.Add(preamble1);
            answer.Add(preamble2);
            answer.AddRange(frame);
            answer.Add((byte)checksum);
            answer.Add((byte)(checksum >> 8));
        }

        /// <summary>
        /// 16-bit sum that wraps at 65536.
        /// </summary>
        private static int Sum(List<byte> bytes)
        {
            int sum = 0;
            foreach (byte value in bytes)
            {
                sum = (sum + value) & 0xFFFF;
            }
            return sum;
        }
    }
}
