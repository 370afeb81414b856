/*
 * Runs the program with a help flag, a flag missing its value, and conflicting flags, and checks
 * the exit code of 255 and where the error and usage text end up: in the captured output, or in
 * the files named by --log-file and --stdout-log-file.
 */
using System.IO;
using Xunit;

namespace InstallHypervisor.Tests
{
    /// <summary>
    /// Usage and argument errors, and where the output goes.
    /// </summary>
    public class CommandLineTests
    {
        [Fact]
        public void HelpAndIncompleteArgumentsExitWithUsage()
        {
            using var machine = new Machine();

            var (exitCode, output) = machine.Run("--help");
            Assert.Equal(255, exitCode);
            Assert.Contains("usage: InstallHypervisor.exe (--ghaxm | --whpx)", output);

            (exitCode, output) = machine.Run("--ghaxm", "--driver-dir");
            // A flag given as the last argument, with nothing after it, is an error of its own,
            // and the usage text follows the message.
            Assert.Equal(255, exitCode);
            Assert.Contains("--driver-dir argument requires a value", output);
            Assert.Contains("usage:", output);
        }

        [Fact]
        public void LogFileAndStdoutLogFileReceiveTheOutput()
        {
            using var machine = new Machine();
            var logFile = machine.PathOf("install.log");
            var stdoutFile = machine.PathOf("stdout.log");

            var (exitCode, output) = machine.Run("--log-file", logFile, "--stdout-log-file", stdoutFile,
                "--ghaxm", "--whpx");

            // With both log options set, the usage text is absent from the captured output, the
            // log file holds the error with an ERROR Program prefix, and both files hold the
            // usage.
            Assert.Equal(255, exitCode);
            Assert.DoesNotContain("usage:", output);
            Assert.Contains("ERROR Program: Can only specify one of --ghaxm or --whpx", File.ReadAllText(logFile));
            Assert.Contains("usage:", File.ReadAllText(logFile));
            Assert.Contains("Can only specify one of --ghaxm or --whpx", File.ReadAllText(stdoutFile));
            Assert.Contains("usage:", File.ReadAllText(stdoutFile));
        }
    }
}
