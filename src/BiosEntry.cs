namespace Google.Hpe.HardwareInfo
{
    /// <summary>
    /// The BIOS as WMI's Win32_BIOS reports it.
    /// </summary>
    public class BiosEntry
    {
        public string SmBiosVersion { get; set; }
    }
}
