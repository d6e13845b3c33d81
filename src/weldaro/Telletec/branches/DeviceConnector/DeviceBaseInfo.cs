namespace DeviceConnector
{
    /// <summary>
    /// What the phone says of itself
    /// </summary>
    public class DeviceBaseInfo
    {
        public string ProductVersion { get; set; }
    }
}
