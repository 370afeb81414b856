namespace Google.Hpe.HardwareInfo
{
    /// <summary>
    /// The motherboard as WMI's Win32_BaseBoard reports it.
    /// </summary>
    public class MotherboardEntry
    {
        public string Manufacturer { get; set; }
        public string Product { get; set; }
    }
}
