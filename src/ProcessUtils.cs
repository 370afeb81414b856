using System.Diagnostics;
using Google.Play.Games.Logging;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// Runs other programs.
    /// </summary>
    public static class ProcessUtils
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Runs the program, waits for it and returns its exit code. The command and what it
        /// printed are logged.
        /// </summary>
        public static int Run(string fileName, string arguments)
        {
            _log.Info($"Running {fileName} {arguments}");
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                _log.Info($"{fileName} exited with {process.ExitCode}: {(output + error.Result).Trim()}");
                return process.ExitCode;
            }
        }
    }
}
