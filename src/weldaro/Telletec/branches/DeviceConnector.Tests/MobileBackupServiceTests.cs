using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Claunia.PropertyList;
using DeviceConnector;
using DeviceConnector.Backup;
using ToolsBag.SysLog;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeviceConnector.Tests
{
    /// <summary>
    /// Each test writes the stand-in's phone folder (IPHONE_STANDIN, set by test.runsettings) and
    /// drives the real iPhone and MobileBackupService against it.
    /// </summary>
    public class MobileBackupServiceTests : IDisposable
    {
        const string Udid = "00008030-0000000000000001";
        const string Notes = "HomeDomain/Library/Notes/notes.txt";
        const string ChatStorage = "AppDomain-net.whatsapp.WhatsApp/Documents/ChatStorage.sqlite";

        const string Memo = "MediaDomain/Media/Recordings/memo.m4a";

        static readonly Dictionary<string, byte[]> PhoneFiles = new Dictionary<string, byte[]>
        {
            { Notes, Encoding.UTF8.GetBytes("Call the plumber on Monday.") },
            { ChatStorage, Encoding.UTF8.GetBytes("SQLite format 3: Alice: see you at eight") },
            { Memo, Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray() }
        };

        static readonly string PhoneFolder = Path.GetFullPath(Environment.GetEnvironmentVariable("IPHONE_STANDIN"));

        private readonly string _backupFolder = Directory.CreateTempSubdirectory("device-backup-").FullName;

        public void Dispose()
        {
            Directory.Delete(this._backupFolder, true);
        }

        private static iPhone ConnectPhone(string productVersion)
        {
            if (Directory.Exists(PhoneFolder))
            {
                Directory.Delete(PhoneFolder, true);
            }
            foreach (KeyValuePair<string, byte[]> file in PhoneFiles)
            {
                string path = Path.Combine(PhoneFolder, "files", file.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, file.Value);
            }
            Dictionary<string, object> device = new Dictionary<string, object>();
            device["UniqueDeviceID"] = Udid;
            device["SerialNumber"] = "F2LXK0ABHG7F";
            device["ProductVersion"] = productVersion;
            PListReadWrite.writeXml(device, Path.Combine(PhoneFolder, "device.plist"));
            return new iPhone();
        }

        private static MobileBackupService StartService(iPhone iphone)
        {
            MobileBackupService service = new MobileBackupService(iphone);
            service.StartBackupService();
            return service;
        }

        private string BackupFile(string name)
        {
            return Path.Combine(this._backupFolder, Udid, name);
        }

        [Theory]
        [InlineData("12.4", true)]
        [InlineData("3.1.3", false)]
        [InlineData("", false)]
        public void StartBackupService_IsReadyOnlyFromIos4(string productVersion, bool ready)
        {
            iPhone iphone = ConnectPhone(productVersion);
            Assert.Equal(Udid, iphone.DeviceId);
            MobileBackupService service = StartService(iphone);
            Assert.Equal(ready, service.ServiceReadyStatus);
            Assert.Equal(ready, service.StopBackupService());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Backup_WritesEveryPhoneFileWithProgressAndEvents(bool full)
        {
            MobileBackupService service = StartService(ConnectPhone("12.4"));
            List<double> progress = new List<double>();
            bool? complete = null;
            string manifest = null;
            service.ProgressValueEvent += value => progress.Add(value);
            service.BackUpCompleteEvent += value => complete = value;
            service.ManifestPlistEvent += path => manifest = path;

            Assert.True(service.MobileBackup2(ExcuteEnum.EXCUTE_BACKUP, this._backupFolder, null, full));

            foreach (KeyValuePair<string, byte[]> file in PhoneFiles)
            {
                Assert.Equal(file.Value, File.ReadAllBytes(this.BackupFile(file.Key)));
            }
            Assert.True(complete);
            Assert.Equal(progress.OrderBy(value => value), progress);
            Assert.Equal(100, progress.Last());
            Assert.Equal(this.BackupFile("Manifest.plist"), manifest);
            Dictionary<string, object> status = (Dictionary<string, object>)PListReadWrite.readPlist(this.BackupFile("Status.plist"));
            Assert.Equal(full, status["IsFullBackup"]);
        }

        [Fact]
        public void Backup_OfWhatsApp_KeepsTheContentOfItsFilesOnly()
        {
            MobileBackupService service = StartService(ConnectPhone("12.4"));

            Assert.True(service.MobileBackup2(ExcuteEnum.EXCUTE_BACKUP, this._backupFolder, null, false, BackupTypeEnum.WhatsApp));

            Assert.Equal(PhoneFiles[ChatStorage], File.ReadAllBytes(this.BackupFile(ChatStorage)));
            Assert.Empty(File.ReadAllBytes(this.BackupFile(Notes)));
        }

        [Fact]
        public void CheckBackupType_KeepsEachAppsFilesAndTheBackupsOwn()
        {
            MobileBackupService service = new MobileBackupService(ConnectPhone("12.4"));

            Assert.True(service.CheckBackupType(BackupTypeEnum.LINE, "AppDomainGroup-group.jp/Library/yuki/cache.png"));
            Assert.True(service.CheckBackupType(BackupTypeEnum.LINE, "AppDomain-jp.naver.line/Documents/talk.sqlite"));
            Assert.False(service.CheckBackupType(BackupTypeEnum.LINE, Notes));
            Assert.True(service.CheckBackupType(BackupTypeEnum.Kik, "AppDomain-com.kik.chat/Documents/Kiki.sqlite"));
            Assert.False(service.CheckBackupType(BackupTypeEnum.Kik, ChatStorage));
            Assert.True(service.CheckBackupType(BackupTypeEnum.Viber, "AppDomain-com.app/Documents/VoiceMessages/1.m4a"));
            Assert.True(service.CheckBackupType(BackupTypeEnum.Viber, "AppDomain-com.app/Library/Photos.sqlite"));
            Assert.False(service.CheckBackupType(BackupTypeEnum.Viber, Notes));
            Assert.True(service.CheckBackupType(BackupTypeEnum.Viber, Udid + "/Status.plist"));
            Assert.True(service.CheckBackupType(BackupTypeEnum.Kik, Udid + "/Manifest.plist"));
        }

        [Fact]
        public void Restore_WritesTheBackupWithAnEditedFileBackToThePhone()
        {
            iPhone iphone = ConnectPhone("12.4");
            StartService(iphone).MobileBackup2(ExcuteEnum.EXCUTE_BACKUP, this._backupFolder, null, false);
            File.WriteAllText(this.BackupFile(Notes), "Edited in the backup.");
            Directory.Delete(Path.Combine(PhoneFolder, "files"), true);
            string added = Path.Combine(PhoneFolder, "files", "HomeDomain/Library/Notes/added.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(added));
            File.WriteAllText(added, "Written after the backup.");
            MobileBackupService service = StartService(iphone);
            bool? complete = null;
            service.RestoreCompleteEvent += value => complete = value;

            Assert.True(service.MobileBackup2(ExcuteEnum.EXCUTE_RESTORE, this._backupFolder, null, false));

            Assert.True(complete);
            string notes = Path.Combine(PhoneFolder, "files", Notes);
            Assert.Equal("Edited in the backup.", File.ReadAllText(notes));
            Assert.Equal(PhoneFiles[Memo], File.ReadAllBytes(Path.Combine(PhoneFolder, "files", Memo)));
            Assert.True(File.Exists(added));
            File.Delete(notes);
            Directory.CreateDirectory(notes);
            Assert.False(StartService(iphone).MobileBackup2(ExcuteEnum.EXCUTE_RESTORE, this._backupFolder, null, false));
        }

        [Fact]
        public void StopBackupService_DuringABackup_EndsTheBackupAsFailed()
        {
            MobileBackupService service = StartService(ConnectPhone("12.4"));
            service.ProgressValueEvent += value =>
            {
                if (value == 100)
                {
                    service.StopBackupService();
                }
            };

            Task<bool> backup = Task.Run(() => service.MobileBackup2(ExcuteEnum.EXCUTE_BACKUP, this._backupFolder, null, false));

            Assert.True(backup.Wait(TimeSpan.FromSeconds(30)));
            Assert.False(backup.Result);
        }

        [Fact]
        public void Info_WritesThePhonesListingOfTheBackupToTheLog()
        {
            string entry = Guid.NewGuid().ToString("N") + ".txt";
            Directory.CreateDirectory(Path.Combine(this._backupFolder, Udid));
            File.WriteAllText(this.BackupFile(entry), "12345");
            MobileBackupService service = StartService(ConnectPhone("12.4"));

            Assert.True(service.MobileBackup2(ExcuteEnum.EXCUTE_INFO, this._backupFolder, null, false));

            Assert.Contains(entry + "\tDLFileTypeRegular\t5", File.ReadAllText(LogMessager.LogFile));
        }

        [Fact]
        public void Cloud_TurnsCloudBackupOnAndOff()
        {
            iPhone iphone = ConnectPhone("12.4");
            foreach (bool state in new[] { true, false })
            {
                MobileBackupService service = StartService(iphone);
                service.CloudBackupState = state;

                Assert.True(service.MobileBackup2(ExcuteEnum.EXCUTE_CLOUD, null, null, false));

                Dictionary<string, object> device = (Dictionary<string, object>)PListReadWrite.readPlist(Path.Combine(PhoneFolder, "device.plist"));
                Assert.Equal(state, device["CloudBackupState"]);
            }
        }

        [Fact]
        public void MobileBackup2_ReportsWhyAJobCannotRun()
        {
            MobileBackupService service = StartService(ConnectPhone("12.4"));
            List<int> codes = new List<int>();
            service.ProgressErrorMessageEvent += (code, description) => codes.Add(code);

            Assert.False(service.MobileBackup2(ExcuteEnum.EXCUTE_BACKUP, "", null, false));
            Assert.False(service.MobileBackup2(ExcuteEnum.EXCUTE_BACKUP, Path.Combine(this._backupFolder, "missing"), null, false));
            Assert.False(service.MobileBackup2(ExcuteEnum.EXCUTE_RESTORE, this._backupFolder, null, false));
            Directory.CreateDirectory(Path.Combine(this._backupFolder, Udid));
            PListReadWrite.writeXml(new Dictionary<string, object> { { "IsEncrypted", false } }, this.BackupFile("Manifest.plist"));
            PListReadWrite.writeXml(new Dictionary<string, object> { { "SnapshotState", "uploading" } }, this.BackupFile("Status.plist"));
            Assert.False(service.MobileBackup2(ExcuteEnum.EXCUTE_RESTORE, this._backupFolder, null, false));

            Assert.Equal(new[] { -70, -71, -73, -1 }, codes);
            Assert.True(service.StopBackupService());
        }

        [Fact]
        public void PListReadWrite_ReadsBackWhatItWritesAndBinaryPlists()
        {
            Dictionary<string, object> written = new Dictionary<string, object>
            {
                { "Text", "a <b> & c" }, { "Empty", "" }, { "Count", 300 }, { "Minor", (UInt64)0 }, { "Code", -13L },
                { "Version", 2.1 }, { "Flag", true }, { "Data", new byte[] { 1, 2, 3 } },
                { "Date", new DateTime(2026, 12, 11, 8, 30, 0, DateTimeKind.Utc) },
                { "List", new List<object> { "DLMessageProcessMessage", new Dictionary<string, object>() } }
            };
            Dictionary<string, object> expected = new Dictionary<string, object>(written);
            expected["Count"] = 300L;
            expected["Minor"] = 0L;
            byte[] xml = Encoding.UTF8.GetBytes(PListReadWrite.writeXml(written));
            string binary = this.BackupFile("binary.plist");
            Directory.CreateDirectory(Path.GetDirectoryName(binary));
            PropertyListParser.SaveAsBinary(PropertyListParser.Parse(xml), new FileInfo(binary));

            Assert.Equal(expected, PListReadWrite.readPlist(xml));
            Assert.Equal(expected, PListReadWrite.readPlist(binary));
        }
    }
}
