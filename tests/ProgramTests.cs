using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace snmpcpuget.Tests
{
    // Debian's snmpd in the foreground on udp:127.0.0.1:161 with tests/snmpd.conf, for the tests
    // of one class, which xunit runs one at a time.
    public sealed class Agent : IDisposable
    {
        private readonly Process snmpd = ProgramTests.Start("snmpd", "-f", "-Lo", "-C",
            "-c", Path.Combine(AppContext.BaseDirectory, "snmpd.conf"), "-I", "-hr_proc,loadave");

        public Agent()
        {
            // snmpd prints its version once it listens; the rest of its log is read and dropped.
            while (snmpd.StandardOutput.ReadLine() is string line && !line.StartsWith("NET-SNMP version")) { }
            _ = snmpd.StandardOutput.ReadToEndAsync();
        }

        public void Dispose()
        {
            snmpd.Kill();
            snmpd.WaitForExit();
        }
    }

    public class ProgramTests : IClassFixture<Agent>
    {
        private static readonly string Program = Path.Combine(AppContext.BaseDirectory, "snmpcpuget.dll");

        internal static Process Start(string file, params string[] args)
        {
            var info = new ProcessStartInfo(file, args) { RedirectStandardOutput = true };
            return Process.Start(info);
        }

        // Runs to the end and returns what was printed; the program exits with 0 on every path.
        private static string Run(string file, params string[] args)
        {
            using Process process = Start(file, args);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        [Fact]
        public void NoArgumentsPrintsThePrompt() =>
            Assert.Equal("引数を入力してください\n", Run("dotnet", Program));

        // In a network namespace of its own, where no host answers the ping to 10.255.0.2.
        [Fact]
        public void UnreachableHostPrintsTwoZeros() =>
            Assert.Equal("0\n0\n", Run("unshare", "-n", "sh", "-c",
                "ip link set lo up; ip link add v0 type veth peer name v1; ip addr add 10.255.0.1/24 dev v0; " +
                "ip link set v0 up; ip link set v1 up; exec dotnet \"$0\" 10.255.0.2 linux public", Program));

        // With the address alone, os and community keep their defaults, linux and public.
        [Fact]
        public void LinuxPrintsTheHighestProcessorLoad()
        {
            Assert.Equal("47\n100\n", Run("dotnet", Program, "127.0.0.1", "linux", "public"));
            Assert.Equal("47\n100\n", Run("dotnet", Program, "127.0.0.1"));
        }

        [Fact]
        public void OtherOsPrintsTheHighestLoadAverage() =>
            Assert.Equal("40\n100\n", Run("dotnet", Program, "127.0.0.1", "other", "public"));

        // Community limited doesn't see the UCD tree; net-snmp names the last of the three OIDs.
        [Fact]
        public void ErrorReplyPrintsStatusAndIndex() =>
            Assert.Equal("Error in SNMP reply. Error 2 index 3\n", Run("dotnet", Program, "127.0.0.1", "other", "limited"));

        // The agent drops a request with a community it doesn't know.
        [Fact]
        public void MissingReplyPrintsNoResponse() =>
            Assert.Equal("No response received from SNMP agent.\n", Run("dotnet", Program, "127.0.0.1", "linux", "unknown"));
    }
}
