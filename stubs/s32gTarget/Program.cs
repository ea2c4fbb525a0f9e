// STAND-IN for the S32G board, which no machine here has. It is not the board's firmware: it
// plays the board at the far end of a socat pseudo-terminal pair, first as the boot ROM, then,
// after a connect frame, as the replacement loader, answering from the bytes it receives and
// printing one line for each frame it took. It runs until it is stopped.
using System;
using System.IO.Ports;

namespace s32gTarget
{
    class Program
    {
        static SerialPort Port = new SerialPort();
        static bool loaderRunning = false;

        static void Main(string[] args)
        {
            Port.PortName = args[0];
            Port.Open();
            Console.WriteLine("board stand-in on {0}: boot ROM running", args[0]);
            while (true)
            {
                byte b = next();
                if (b == 0x77)
                    reply(loaderRunning ? (byte)0xCC : (byte)0x77);
                else if (!loaderRunning && b == 0xFE)
                    takeConnect();
                else if (loaderRunning && b == 0x55)
                    takeLoad();
                else if (loaderRunning && b == 0x99)
                    takeLoadToRun();
                else if (loaderRunning && b == 0xAA)
                    takeRun();
            }
        }

        static byte next()
        {
            return (byte)Port.ReadByte();
        }

        static uint word32()
        {
            return (uint)(next() | next() << 8 | next() << 16 | next() << 24);
        }

        static byte[] bytes(uint count)
        {
            byte[] data = new byte[count];
            for (uint i = 0; i < count; i++)
                data[i] = next();
            return data;
        }

        static void reply(byte b)
        {
            Port.Write(new byte[] { b }, 0, 1);
        }

        // The 16-bit end-around-carry sum that the loader checks: 32-bit values count as their two
        // halves, data as little-endian 16-bit words with a zero high byte after an odd last byte.
        static int add(int sum, uint word)
        {
            sum += (int)(word & 0xFFFF);
            while (sum > 0xFFFF)
                sum -= 0xFFFF;
            return sum;
        }

        static int addHalves(int sum, uint value)
        {
            return add(add(sum, value), value >> 16);
        }

        static int addData(int sum, byte[] data)
        {
            for (int i = 0; i < data.Length; i += 2)
                sum = add(sum, (uint)(data[i] | (i + 1 < data.Length ? data[i + 1] << 8 : 0)));
            return sum;
        }

        // Reads the two checksum bytes, least significant first, and compares them with the low
        // 16 bits of the complement of the sum worked out from what was received.
        static bool checksumMatches(int sum)
        {
            int received = next() | next() << 8;
            return received == (~sum & 0xFFFF);
        }

        static void takeConnect()
        {
            byte[] marker = { 0xED, 0xFA, 0xCE, 0xCA, 0xFE, 0xBE, 0xEF };
            foreach (byte m in marker)
                if (next() != m)
                    return;
            bytes(4);
            uint download = word32();
            uint boot = word32();
            uint length = word32() & 0x7FFFFFFF;
            bytes(48);
            bytes(length);
            loaderRunning = true;
            Console.WriteLine("connect: download 0x{0:X8}, boot 0x{1:X8}, length {2}; replacement loader running", download, boot, length);
        }

        static void takeLoad()
        {
            uint address = word32();
            uint length = word32();
            int sum = addData(addHalves(addHalves(0, address), length), bytes(length));
            bool ok = checksumMatches(sum);
            reply(ok ? (byte)0xEE : (byte)0xFF);
            Console.WriteLine("load: address 0x{0:X8}, length {1}, checksum {2}", address, length, ok ? "ok" : "failed");
        }

        static void takeLoadToRun()
        {
            bool withChecksum = next() == 0x01;
            uint address = word32();
            uint entry = word32();
            uint length = word32();
            int sum = addData(addHalves(addHalves(addHalves(0, address), entry), length), bytes(length));
            string verdict = "not sent";
            if (withChecksum)
            {
                bool ok = checksumMatches(sum);
                reply(ok ? (byte)0x55 : (byte)0xFF);
                verdict = ok ? "ok" : "failed";
            }
            Console.WriteLine("load_to_run: load 0x{0:X8}, entry 0x{1:X8}, length {2}, checksum {3}", address, entry, length, verdict);
        }

        static void takeRun()
        {
            uint start = word32();
            uint core = (uint)(next() | next() << 8);
            bool ok = checksumMatches(add(addHalves(0, start), core));
            reply(ok ? (byte)0x33 : (byte)0x99);
            string coreName = core == 1 ? "A53" : core == 0 ? "M7" : "word " + core;
            Console.WriteLine("run: start 0x{0:X8}, core {1}, checksum {2}", start, coreName, ok ? "ok" : "failed");
        }
    }
}
