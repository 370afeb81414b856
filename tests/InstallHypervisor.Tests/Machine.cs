using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

// The runs share the built program and its VirtualizationDatabase.csv.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstallHypervisor.Tests
{
    /// <summary>
    /// A fresh stand-in machine, and runs of the program on it through stubs/run as a user
    /// starts it.
    /// </summary>
    public sealed class Machine : IDisposable
    {
        public static readonly string RepositoryRoot = FindRepositoryRoot();

        public string SystemRoot { get; } = Directory.CreateTempSubdirectory("machine").FullName;

        public Dictionary<string, string> Environment { get; } = new Dictionary<string, string>();

        public string PathOf(string relativePath) => Path.Combine(SystemRoot, relativePath);

        /// <summary>
        /// Runs the program and returns its exit code and all that it printed.
        /// </summary>
        public (int ExitCode, string Output) Run(params string[] arguments)
        {
            var startInfo = new ProcessStartInfo(Path.Combine(RepositoryRoot, "stubs", "run"), arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            startInfo.Environment["SystemRoot"] = SystemRoot;
            foreach (var (name, value) in Environment)
            {
                startInfo.Environment[name] = value;
            }
            using (var process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output + error.Result);
            }
        }

        public void Dispose() => Directory.Delete(SystemRoot, true);

        private static string FindRepositoryRoot()
        {
            var directory = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(directory, "stubs", "run")))
            {
                directory = Path.GetDirectoryName(directory);
            }
            return directory;
        }
    }
}
