namespace DeviceConnector.Backup
{
    /// <summary>
    /// Whose files a backup keeps: all of them, or one app's
    /// </summary>
    public enum BackupTypeEnum
    {
        ALL,
        WhatsApp,
        LINE,
        Kik,
        Viber
    }
}
