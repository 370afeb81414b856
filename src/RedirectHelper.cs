using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// Sends the console output of the process to a file.
    /// </summary>
    public static class RedirectHelper
    {
        /// <summary>
        /// Console.Out and Console.Error write to the file from now on. Each write reaches the
        /// file at once, so nothing is lost when the process exits.
        /// </summary>
        public static void SetOutputToFile(SafeFileHandle handle)
        {
            var writer = new StreamWriter(new FileStream(handle, FileAccess.Write)) { AutoFlush = true };
            Console.SetOut(writer);
            Console.SetError(writer);
        }
    }
}
