using System;
using System.IO;

namespace Google.Play.Games.Logging
{
    /// <summary>
    /// Appends log lines to a file. Each line is on disk once written.
    /// </summary>
    public class FileLogWriter : ILogWriter
    {
        private readonly string _path;

        public FileLogWriter(string path)
        {
            _path = path;
        }

        public void Write(string line) => File.AppendAllText(_path, line + Environment.NewLine);

        public void Flush()
        {
        }
    }
}
