using System;

namespace Google.Play.Games.Logging
{
    /// <summary>
    /// Writes log lines to the console output as it is at each write, so a redirect reaches it.
    /// </summary>
    public class ConsoleLogWriter : ILogWriter
    {
        public void Write(string line) => Console.Out.WriteLine(line);

        public void Flush() => Console.Out.Flush();
    }
}
