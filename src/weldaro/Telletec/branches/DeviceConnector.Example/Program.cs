/*
 * Reads a job word and its arguments into an ExcuteEnum value, waits for a connected phone, starts
 * its backup service and runs the job through MobileBackupService.MobileBackup2, printing
 * progress, error and completion events as they arrive. The service is started before any setting
 * is made and is stopped on both the not-ready path and the normal path. The exit code is 0 only
 * when MobileBackup2 returns true and the job counts as completed. It is 1 when no phone connects,
 * the service is not ready or the job fails, and 2 for an unrecognised command line.
 */
using System;
using DeviceConnector;
using DeviceConnector.Backup;
using ToolsBag.SysLog;

namespace DeviceConnector.Example
{
    /// <summary>
    /// Runs one job on the connected phone:
    ///   backup &lt;folder&gt; [ALL|WhatsApp|LINE|Kik|Viber] [full]
    ///   restore &lt;folder&gt; [password]
    ///   info &lt;folder&gt;
    ///   cloud on|off
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            ExcuteEnum excute;
            // With no arguments the job is the empty string, which falls to the usage message.
            string job = args.Length > 0 ? args[0] : "";
            // For the cloud job this second argument carries the word on or off rather than a
            // folder.
            string folder = args.Length > 1 ? args[1] : null;
            BackupTypeEnum type = BackupTypeEnum.ALL;
            bool full = false;
            switch (job)
            {
                case "backup":
                    excute = ExcuteEnum.EXCUTE_BACKUP;
                    // Words after the folder are read in order: "full" sets the flag and any other
                    // word replaces the type, so the last type word wins. For example "backup out
                    // line full" gives type LINE (the parse ignores case) and full true, while a
                    // word not in BackupTypeEnum makes Enum.Parse throw.
                    for (int i = 2; i < args.Length; i++)
                    {
                        if (args[i] == "full")
                        {
                            full = true;
                        }
                        else
                        {
                            type = Enum.Parse<BackupTypeEnum>(args[i], true);
                        }
                    }
                    break;
                case "restore":
                    excute = ExcuteEnum.EXCUTE_RESTORE;
                    break;
                case "info":
                    excute = ExcuteEnum.EXCUTE_INFO;
                    break;
                // The when guard sends "cloud" with anything but on or off, including no second
                // argument, to the usage message.
                case "cloud" when folder == "on" || folder == "off":
                    excute = ExcuteEnum.EXCUTE_CLOUD;
                    break;
                default:
                    Console.WriteLine("usage: backup <folder> [ALL|WhatsApp|LINE|Kik|Viber] [full] | restore <folder> [password] | info <folder> | cloud on|off");
                    return 2;
            }

            // The constructor blocks while it waits for a phone; a zero handle means none
            // connected in that time.
            iPhone iphone = new iPhone();
            if (iphone.DeviceHandle == IntPtr.Zero)
            {
                Console.WriteLine("No iPhone is connected.");
                return 1;
            }
            Console.WriteLine("iPhone {0} (serial {1}, iOS {2})", iphone.DeviceId, iphone.SerialNumber, iphone.ProductVersion);

            MobileBackupService service = new MobileBackupService(iphone);
            service.StartBackupService();
            // ServiceReadyStatus is only meaningful after StartBackupService, so the order of
            // these two calls matters.
            if (!service.ServiceReadyStatus)
            {
                Console.WriteLine("The phone's backup service is not ready.");
                service.StopBackupService();
                return 1;
            }
            // Only restore reads a third argument as the password; for backup, args[2] was already
            // taken as a type word.
            if (excute == ExcuteEnum.EXCUTE_RESTORE && args.Length > 2)
            {
                service.BackupPassword = args[2];
            }
            if (excute == ExcuteEnum.EXCUTE_CLOUD)
            {
                service.CloudBackupState = folder == "on";
            }

            // Info and cloud start as completed and need no completion event; backup and restore
            // count as done only after a completion event reports true, and each such event
            // overwrites the flag.
            bool completed = excute == ExcuteEnum.EXCUTE_INFO || excute == ExcuteEnum.EXCUTE_CLOUD;
            // Handlers are attached before MobileBackup2 runs, so events raised during that call
            // are seen.
            service.ProgressValueEvent += value => Console.WriteLine("progress {0}%", value);
            service.ProgressErrorMessageEvent += (code, description) => Console.WriteLine("error {0}: {1}", code, description);
            service.BackUpCompleteEvent += complete =>
            {
                Console.WriteLine("backup complete: {0}", complete);
                completed = complete;
            };
            service.RestoreCompleteEvent += complete =>
            {
                Console.WriteLine("restore complete: {0}", complete);
                completed = complete;
            };
            service.ManifestPlistEvent += path => Console.WriteLine("Manifest.plist: {0}", path);

            bool result = service.MobileBackup2(excute, folder, null, full, type);
            service.StopBackupService();
            Console.WriteLine("{0}: {1}", job, result && completed ? "done" : "failed");
            // LogFile is built from the current date when read, so it names the log that is
            // current at exit.
            Console.WriteLine("log: {0}", LogMessager.LogFile);
            return result && completed ? 0 : 1;
        }
    }
}
