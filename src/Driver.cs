using System.IO;

namespace Google.Play.Games.DriverUtils
{
    /// <summary>
    /// A kernel driver: its service name and the .sys file it is installed from.
    /// </summary>
    public class Driver
    {
        public string Name { get; }
        public string SysFilePath { get; }

        public Driver(string name, string sysFilePath)
        {
            Name = name;
            SysFilePath = sysFilePath;
        }

        /// <summary>
        /// The GHAXM driver, from ghaxm.sys in the given directory.
        /// </summary>
        public static Driver Ghaxm(string driverDir)
        {
            return new Driver("ghaxm", Path.Combine(driverDir, "ghaxm.sys"));
        }
    }
}
