namespace InstallHypervisor
{
    /// <summary>
    /// Creates Windows system restore points.
    /// </summary>
    public interface ISystemRestore
    {
        /// <summary>
        /// Returns true when the restore point was created.
        /// </summary>
        bool CreateRestorePoint(string description);
    }
}
