/*
 * Drives the built program against a board played by the test over a socat pseudo-terminal pair.
 * Each test gets a fresh Board and five-byte image, starts the program through Tool, and most then
 * read the exact bytes it sent as hex text, write back the board's reply byte, and check what it
 * printed. Reads and replies must come before Tool.Output, because Output waits for the program to
 * end and the program may be waiting on a reply. Checks of Waiting come after Output, once the
 * program has exited and every byte it wrote has arrived.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Xunit;

namespace s32gSerialBoot.Tests
{
    /// <summary>
    /// A fresh socat pair of linked pseudo-terminals: the program opens Path, and the test plays
    /// the board on the other end.
    /// </summary>
    sealed class Board : IDisposable
    {
        /// <summary>
        /// A new GUID per Board gives each test its own link names under the temp directory.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "s32g-" + Guid.NewGuid().ToString("N"));
        readonly Process socat;
        readonly SerialPort port;

        public Board()
        {
            // socat makes two linked raw pseudo-terminals with echo off, exposed as symlinks at
            // Path for the program and Path.board for the test, so bytes pass unchanged and
            // nothing written comes back.
            socat = Process.Start("socat", $"pty,raw,echo=0,link={Path} pty,raw,echo=0,link={Path}.board");
            // The links appear asynchronously, so this polls up to 100 times at 50 ms, about 5 s;
            // if they never appear the loop just ends and port.Open below fails.
            for (int i = 0; i < 100 && !(File.Exists(Path) && File.Exists(Path + ".board")); i++)
                Thread.Sleep(50);
            // With a 10 s ReadTimeout, a Read for more bytes than the program sends throws
            // TimeoutException instead of hanging the test.
            port = new SerialPort(Path + ".board") { ReadTimeout = 10000 };
            port.Open();
        }

        /// <summary>
        /// The next count bytes that the program sent, in hex separated by spaces.
        /// </summary>
        public string Read(int count)
        {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
                bytes[i] = (byte)port.ReadByte();
            // BitConverter gives "FF-FF-01"; dropping the dashes yields the "FF FF 01" form the
            // assertions compare.
            return BitConverter.ToString(bytes).Replace("-", " ");
        }

        /// <summary>
        /// Bytes received but not yet read; zero after the program has exited means it sent nothing
        /// beyond what the test read.
        /// </summary>
        public int Waiting => port.BytesToRead;

        public void Reply(byte b)
        {
            port.Write(new byte[] { b }, 0, 1);
        }

        public void Dispose()
        {
            port.Close();
            socat.Kill();
        }
    }

    /// <summary>
    /// The test plays the board. Its image's words carry past 16 bits and its length is odd:
    /// FFFF + FFFF + 0001 on top of the header halves.
    /// </summary>
    public class BoardTests : IDisposable
    {
        readonly Board board = new Board();
        readonly string image = Path.GetTempFileName();

        public BoardTests()
        {
            // As little-endian 16-bit words these are FFFF, FFFF and 01 padded to 0001; each FFFF
            // leaves an end-around-carry sum unchanged, e.g. 340E + FFFF = 1340D, minus FFFF =
            // 340E.
            File.WriteAllBytes(image, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x01 });
        }

        public void Dispose()
        {
            board.Dispose();
            File.Delete(image);
        }

        [Fact]
        public void ConnectSendsTheBootImageFrame()
        {
            Process tool = Tool.Start("connect", board.Path, "115200", image, "0x34500000", "0x34506000");
            // Eight marker bytes, four fixed bytes, download 0x34500000 and boot 0x34506000
            // little-endian, then length 5 sent as 05 00 00 80, i.e. 0x80000005 with its top bit
            // set.
            Assert.Equal("FE ED FA CE CA FE BE EF D8 00 00 60 00 00 50 34 00 60 50 34 05 00 00 80", board.Read(24));
            // Forty-eight FF bytes sit between the header and the image.
            Assert.Equal(string.Join(" ", Enumerable.Repeat("FF", 48)), board.Read(48));
            Assert.Equal("FF FF FF FF 01", board.Read(5));
            Assert.Contains("Total bytes transferred: 5", Tool.Output(tool));
            Assert.Equal(0, board.Waiting);
        }

        [Fact]
        public void PingTellsTheReplacementLoader()
        {
            Process tool = Tool.Start("ping", board.Path, "115200");
            Assert.Equal("77", board.Read(1));
            // 0xCC, rather than an echoed 0x77, marks the replacement loader.
            board.Reply(0xCC);
            Assert.Contains("running the overriden bootloader", Tool.Output(tool));
        }

        [Fact]
        public void PingTellsTheBootRomByItsEcho()
        {
            Process tool = Tool.Start("ping", board.Path, "115200");
            // This test expects two ping exchanges, each answered by an echo, before the program
            // prints its verdict.
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal("77", board.Read(1));
                board.Reply(0x77);
            }
            Assert.Contains("running the native bootloader", Tool.Output(tool));
        }

        // header 3409 + 0005, data FFFF + FFFF + 0001: sum 340F, sent as its complement CBF0.
        [Theory]
        [InlineData(0xEE, "checksum ok")]
        [InlineData(0xFF, "checksum failed")]
        public void LoadSendsTheChecksummedFrameAndTellsTheReply(byte reply, string verdict)
        {
            Process tool = Tool.Start("load", board.Path, "115200", image, "0x34090000");
            // Opcode 55, address and length as little-endian 32-bit words, the five image bytes,
            // then the checksum low byte first.
            Assert.Equal("55 00 00 09 34 05 00 00 00 FF FF FF FF 01 F0 CB", board.Read(16));
            board.Reply(reply);
            Assert.Contains("bytesTransfered pkt size 5, " + verdict, Tool.Output(tool));
        }

        // header 3409 + 340A + 0005, data FFFF + FFFF + 0001: sum 6819, sent as its complement 97E6.
        [Fact]
        public void LoadToRunSendsTheChecksummedFrame()
        {
            Process tool = Tool.Start("load_to_run", board.Path, "115200", image, "0x34090000", "0x340A0000", "true");
            // The 01 after the opcode asks for a checksum and a reply; with 00 the frame ends
            // after the data.
            Assert.Equal("99 01 00 00 09 34 00 00 0A 34 05 00 00 00 FF FF FF FF 01 E6 97", board.Read(21));
            board.Reply(0x55);
            Assert.Contains("bytesTransfered pkt size 5, checksum ok", Tool.Output(tool));
        }

        [Fact]
        public void LoadToRunWithoutChecksumSendsNoneAndReadsNoReply()
        {
            // "FALSE" in capitals is taken as the flag's false, giving the 00 byte below.
            Process tool = Tool.Start("load_to_run", board.Path, "115200", image, "0x34090000", "0x340A0000", "FALSE");
            Assert.Equal("99 00 00 00 09 34 00 00 0A 34 05 00 00 00 FF FF FF FF 01", board.Read(19));
            string output = Tool.Output(tool);
            Assert.Contains("Transfer complete:5", output);
            Assert.DoesNotContain("checksum", output);
            Assert.Equal(0, board.Waiting);
        }

        // Start address halves 0000 + 340A plus the core word (A53 is 1, M7 is 0), complemented.
        [Theory]
        [InlineData("A53", "01 00 F4 CB")]
        [InlineData("M7", "00 00 F5 CB")]
        public void RunStartsTheCoreAfterTheHandshake(string core, string coreAndChecksum)
        {
            Process tool = Tool.Start("run", board.Path, "115200", core, "0x340a0000");
            Assert.Equal("77", board.Read(1));
            board.Reply(0xCC);
            // Only after the 0xCC answer does the run frame follow: opcode AA, start address
            // little-endian, the 16-bit core word, then the checksum.
            Assert.Equal("AA 00 00 0A 34 " + coreAndChecksum, board.Read(9));
            board.Reply(0x33);
            Assert.Contains("execute checksum ok", Tool.Output(tool));
        }

        [Fact]
        public void RunRefusesAnUnknownCoreBeforeSendingAnything()
        {
            // Lower-case "a53" is refused; Tool.Run has waited for exit, so Waiting then shows
            // nothing reached the board.
            Assert.Contains("Invalid core argument", Tool.Run("run", board.Path, "115200", "a53", "0x340a0000"));
            Assert.Equal(0, board.Waiting);
        }

        // With no answer at all, both give up after five tries.
        [Theory]
        [InlineData("the target is not responding properly", "ping", "115200")]
        [InlineData("the target is not running the overriden bootloader", "run", "115200", "A53", "0x340a0000")]
        public void GivesUpWhenTheBoardDoesNotAnswer(string error, string command, params string[] rest)
        {
            string[] args = new[] { command, board.Path }.Concat(rest).ToArray();
            string output = Tool.Run(args);
            // Splitting on the message yields one more piece than it has occurrences, so this
            // counts exactly five attempts.
            Assert.Equal(5, output.Split("ERROR: attempted to connect").Length - 1);
            Assert.Contains("ERROR: " + error, output);
        }
    }
}
