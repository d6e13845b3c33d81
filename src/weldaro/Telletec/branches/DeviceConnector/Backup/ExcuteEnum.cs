namespace DeviceConnector.Backup
{
    /// <summary>
    /// The job that MobileBackupService.MobileBackup2 runs
    /// </summary>
    public enum ExcuteEnum
    {
        EXCUTE_BACKUP,
        EXCUTE_RESTORE,
        EXCUTE_INFO,
        EXCUTE_CLOUD,
        EXCUTE_LEAVE
    }
}
