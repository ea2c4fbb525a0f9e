/*
 * Runs the built program as a separate dotnet process and checks its printed text: Start launches
 * it with both output streams redirected, Output waits for it to end and joins what it printed,
 * and Run does both. The assembly attribute runs the tests one at a time, so BoardTests' socat
 * pairs and program processes do not overlap. MainTests covers usage and argument errors that need
 * no board.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace s32gSerialBoot.Tests
{
    /// <summary>
    /// Runs the built s32gSerialBoot as its users do, and returns what it printed.
    /// </summary>
    static class Tool
    {
        public static Process Start(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            // The program's dll is expected beside the test assembly; ArgumentList passes each
            // argument as one item, so no quoting is needed.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "s32gSerialBoot.dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            return Process.Start(info);
        }

        /// <summary>
        /// Waits at most 30 s for the program to end, so that a missing reply fails the test.
        /// </summary>
        public static string Output(Process tool)
        {
            // Both streams are drained asynchronously before the wait, so a full pipe cannot stall
            // the program while the test waits for it.
            var output = tool.StandardOutput.ReadToEndAsync();
            var error = tool.StandardError.ReadToEndAsync();
            bool ended = tool.WaitForExit(30000);
            if (!ended)
                tool.Kill(true);
            Assert.True(ended, "the program did not end: " + output.Result);
            // Standard output then standard error, so Contains finds a message written to either.
            return output.Result + error.Result;
        }

        public static string Run(params string[] args)
        {
            return Output(Start(args));
        }
    }

    public class MainTests
    {
        [Theory]
        [InlineData("help")]
        [InlineData("help", "COM22", "115200")]
        public void HelpPrintsTheUsage(params string[] args)
        {
            string output = Tool.Run(args);
            Assert.Contains("USAGE:", output);
            Assert.Contains("Syntax: s32g_serialboot connect COM_PORT", output);
            Assert.Contains("Syntax: s32g_serialboot ping COM_PORT", output);
        }

        [Theory]
        [InlineData("Wrong number of arguments", "help", "x")]
        [InlineData("Only valid commands", "erase", "a", "b")]
        [InlineData("Only valid commands", "erase", "a", "b", "c")]
        [InlineData("the number of arguments for 'connect' is 5", "connect", "a", "b", "c")]
        [InlineData("the number of arguments for 'load' is 4", "load", "a", "b", "c", "d", "e")]
        [InlineData("the number of arguments for 'run' is 4", "run", "a", "b", "c")]
        [InlineData("the number of arguments for 'load_to_run' is 6", "load_to_run", "a", "b", "c")]
        public void MainRefusesAWrongCommandOrCount(string error, params string[] args)
        {
            Assert.Contains("ERROR: " + error, Tool.Run(args));
        }

        // Each of these is refused before the port is opened, so the port name is never used.
        [Theory]
        [InlineData("argument baudrate in the wrong format", "ping", "PORT", "fast")]
        [InlineData("argument address in the wrong format", "load", "PORT", "115200", "image.bin", "0xZZ")]
        [InlineData("argument address in the wrong format", "load_to_run", "PORT", "115200", "image.bin", "0x1", "0x2", "maybe")]
        [InlineData("file not found", "connect", "PORT", "115200", "missing.bin", "0x1", "0x2")]
        public void CommandsRefuseArgumentsThatDoNotParse(string error, params string[] args)
        {
            Assert.Contains("ERROR: " + error, Tool.Run(args));
        }
    }
}
