/*
 * Creates a restore point by calling the CreateRestorePoint method of the WMI SystemRestore class
 * with the description, a restore-point type and an event type, and treats a zero return value as
 * success.
 */
using System;
using System.Management;

namespace InstallHypervisor
{
    /// <summary>
    /// Creates restore points through WMI's SystemRestore class.
    /// </summary>
    public class SystemRestore : ISystemRestore
    {
        private const int ModifySettings = 12;
        private const int BeginSystemChange = 100;

        /// <inheritdoc />
        public bool CreateRestorePoint(string description)
        {
            using (var systemRestore = new ManagementClass(@"\\.\root\default:SystemRestore"))
            {
                var result = systemRestore.InvokeMethod("CreateRestorePoint",
                    new object[] { description, ModifySettings, BeginSystemChange });
                // InvokeMethod returns the method's ReturnValue as a boxed integer;
                // Convert.ToUInt32 unboxes it for the comparison with zero.
                return Convert.ToUInt32(result) == 0;
            }
        }
    }
}
