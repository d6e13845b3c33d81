/*
 * Runs a device backup, restore, cloud-state or info operation over one secure service connection
 * to the device. StartBackupService connects, pairs, starts a session, opens the service and
 * performs the version handshake. MobileBackup2 then sends one request and serves the device's
 * file-system requests until the exchange ends. Each message travels as a 4-byte length prefix
 * followed by an XML plist, while file contents move as raw frames of a length and a one-byte
 * code. Every handler resolves device-relative paths under _backupPath, which MobileBackup2 sets
 * first, and answers with a DLMessageStatusResponse. Results reach callers only through the
 * events, and QuitFlag and _isStopService steer when the loops stop.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.ComponentModel;
using System.Collections;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Xml.Serialization;
using System.Linq;
using DeviceConnector;
using DeviceConnector.iTunes;
using ToolsBag.SysLog;

namespace DeviceConnector.Backup
{
    /// <summary>
    /// Holds one device's backup session: the native device handle, the service connection in
    /// socket_fd, the restore option bits and the byte counters the transfer handlers update. The
    /// device id captured at construction becomes the TargetIdentifier of every request this
    /// instance sends.
    /// </summary>
    public class MobileBackupService
    {
        /// <summary>
        /// Raised in several cases. MobileBackup2 raises it with a negative local code and a text
        /// when it rejects its input or a transfer handler throws. It raises 2333 on a manual stop.
        /// It also passes on the device's own ErrorCode and ErrorDescription when a process message
        /// reports a nonzero code and the run has not already succeeded.
        /// </summary>
        public event ProgressErrorMessageHandler ProgressErrorMessageEvent;
        /// <summary>
        /// Raised from mb2_set_overall_progress_from_message with the first positive double found
        /// in a device message. The value is rounded to four places, and it is raised only when it
        /// is higher than every value reported before by this instance.
        /// </summary>
        public event ProgressValueHandler ProgressValueEvent;
        /// <summary>
        /// Raised with true after a backup run only when the exchange ended without a failing
        /// ErrorCode and Status.plist in the target folder reads SnapshotState 'finished'; every
        /// other backup outcome goes through the error event instead.
        /// </summary>
        public event BackUpCompeleteHandler BackUpCompleteEvent;
        public delegate void BackUpCompeleteHandler(bool complete);
        public delegate void ProgressErrorMessageHandler(int errcode, string errDescription);
        public delegate void ProgressValueHandler(double provalue);

        public event StopBackUpHandler StopBackUpEvent;
        public delegate void StopBackUpHandler();

        /// <summary>
        /// Raised with true after a restore run when the exchange ended without a failing
        /// ErrorCode; a failed restore reports through the error event with the last error code
        /// instead.
        /// </summary>
        public event RestoreCompeleteHandler RestoreCompleteEvent;
        public delegate void RestoreCompeleteHandler(bool complete);

        /// <summary>
        /// Raised at the end of a receive batch whose last local file name contains Manifest.plist.
        /// It passes that full local path and is raised after the batch's status reply has already
        /// been sent to the device.
        /// </summary>
        public event ManifestPlistHandler ManifestPlistEvent;
        public delegate void ManifestPlistHandler(string manifestPlistPath);

        /// <summary>
        /// One-byte codes that follow each 4-byte length in raw file transfers. Success ends a
        /// file, file data precedes a chunk, local error precedes an error text sent by this side,
        /// and remote error precedes a text sent by the device. The length always counts the code
        /// byte plus the payload.
        /// </summary>
        const byte CODE_SUCCESS = 0x00;
        const byte CODE_ERROR_LOCAL = 0x06;
        const byte CODE_ERROR_REMOTE = 0x0b;
        const byte CODE_FILE_DATA = 0x0c;

        /// <summary>
        /// Device wrapper that supplies connect, pairing and session helpers, CF constants and file
        /// access; its DeviceId becomes _targetUUID.
        /// </summary>
        private iPhone _iphone;
        private string _targetUUID;
        /// <summary>
        /// Service connection handle written by AMDeviceSecureStartService through its ref
        /// parameter and shared by every send and receive method below; it holds 0 until
        /// internal_start_service succeeds.
        /// </summary>
        protected long socket_fd;
        IntPtr deviceHanlde = IntPtr.Zero;
        IntPtr _service = IntPtr.Zero;
        /// <summary>
        /// True when the device reports a product version below 4.0; StartBackupService then only
        /// marks the service not ready, so the mobilebackup2 path is the only one that goes
        /// further.
        /// </summary>
        private bool _isMobileBackup;
        /// <summary>
        /// Root folder for all device-relative paths during a MobileBackup2 run. Each call
        /// overwrites it, and cloud mode replaces it with a folder under the user's application
        /// data.
        /// </summary>
        private string _backupPath = "";

        /// <summary>
        /// Makes StopBackupService idempotent: once a stop whose connection invalidation returned 0
        /// has set it, later calls return true without touching the device again.
        /// </summary>
        bool __isServiceStoped = false;

        /// <summary>
        /// Manual stop request read by the message loop, the receive loops and ReceiveRaw; this
        /// class only reads it, so code outside sets it to abort a running transfer.
        /// </summary>
        public bool _isStopService = false;
        /// <summary>
        /// Both counters are only ever added to. _totalFileSize sums the bytes of every completed
        /// data chunk received, while _backupTotalSize sums only those chunks that CheckBackupType
        /// accepted and that were therefore written to disk.
        /// </summary>
        public long _totalFileSize = 0;
        public long _backupTotalSize = 0;
        bool _isBrief = false;
        /// <summary>
        /// Set by CheckBackupType when a received name matches the first database name checked for
        /// its selected app type; nothing in this class clears it again.
        /// </summary>
        public bool _isExistLineDB = false;

        /// <summary>
        /// 备份服务状态
        /// </summary>
        private bool _backupServiceStatus = false;
        /// <summary>
        /// 服务准备状态
        /// </summary>
        private bool _serviceReadyStatus = false;
        /// <summary>
        /// True once internal_start_service has connected, paired, started a session and opened the
        /// named service.
        /// </summary>
        public bool BackupServiceStatus
        {
            get
            {
                return this._backupServiceStatus;
            }
        }
        /// <summary>
        /// True only after the handshake in StartBackupService has received DLMessageDeviceReady;
        /// every other outcome of that method leaves it false.
        /// </summary>
        public bool ServiceReadyStatus
        {
            get
            {
                return this._serviceReadyStatus;
            }
        }
        /// <summary>
        /// 还原属性
        /// </summary>
        int _restoreFlags;
        /// <summary>
        /// Bit set built by the option setters and read when MobileBackup2 builds request options.
        /// Bit 2 restores system files, 4 asks for a reboot, and 32 removes items not in the
        /// backup. When bit 8 is clear, RestoreDontCopyBackup is sent, and when bit 16 is clear,
        /// settings are preserved. Bits 1024 and 2048 record the cloud backup state.
        /// </summary>
        public int RestoreFlags
        {
            get
            {
                return this._restoreFlags;
            }
        }

        /// <summary>
        /// Backs RestoreReboot, whose setter keeps bit 4 of _restoreFlags in step with this value.
        /// </summary>
        bool _restoreReboot = false;
        /// <summary>
        /// 还原时设备是否重启
        /// </summary>
        public bool RestoreReboot
        {
            get
            {
                return this._restoreReboot;
            }
            set
            {
                // The guard skips the flag edit when the value does not change. -5 has every bit
                // set except 4, so with flags 6, turning the reboot off gives 6 & -5 = 2, and
                // turning it back on gives 2 | 4 = 6.
                if (this._restoreReboot != value)
                {
                    this._restoreReboot = value;
                    if (this._restoreReboot)
                    {
                        this._restoreFlags |= 4;
                    }
                    else
                    {
                        this._restoreFlags &= -5;
                    }
                }
            }
        }

        /// <summary>
        /// 还原时是否删除备份里没有的文件
        /// </summary>
        bool _removeNotRestoredItems = false;
        public bool RemoveNotRestoredItems
        {
            get
            {
                return this._removeNotRestoredItems;
            }
            set
            {
                // Same pattern for bit 32: -33 clears only that bit, so flags 34 become 2 when the
                // option is turned off, and 2 becomes 34 when it is turned on.
                if (this._removeNotRestoredItems != value)
                {
                    this._removeNotRestoredItems = value;
                    if (this._removeNotRestoredItems)
                    {
                        this._restoreFlags |= 32;
                    }
                    else
                    {
                        this._restoreFlags &= -33;
                    }
                }
            }
        }

        /// <summary>
        /// Backs CloudBackupState, whose setter has no change guard and rewrites both cloud bits on
        /// every assignment.
        /// </summary>
        bool _cloudBackupState = false;
        /// <summary>
        /// 是否开启云备份
        /// </summary>
        public bool CloudBackupState
        {
            get
            {
                return this._cloudBackupState;
            }
            set
            {
                this._cloudBackupState = value;
                // Exactly one of bits 1024 and 2048 is left set: true sets 1024 and clears 2048,
                // and false does the reverse. Default flags 2 therefore become 1026 or 2050.
                // EXCUTE_CLOUD sends bit 1024 as CloudBackupState, and its closing log picks
                // enabled or disabled from these bits.
                if (this._cloudBackupState)
                {
                    this._restoreFlags |= 1024;
                    this._restoreFlags &= -2049;
                }
                else
                {
                    this._restoreFlags |= 2048;
                    this._restoreFlags &= -1025;
                }
            }
        }

        /// <summary>
        /// Sent as the Password option of a Restore request only when it is neither null nor empty;
        /// StartBackupService resets it to null.
        /// </summary>
        string _backupPassword;
        /// <summary>
        /// 还原时备份密码
        /// </summary>
        public string BackupPassword
        {
            get
            {
                return this._backupPassword;
            }
            set
            {
                this._backupPassword = value;
            }
        }

        /// <summary>
        /// Set to true by MobileBackup2 for a restore run and read by mb2_handle_send_file; this
        /// class never sets it back to false.
        /// </summary>
        public bool IsExcuteRestore = false;
        /// <summary>
        /// 是否手动退出备份或还原
        /// </summary>
        bool _quitFlag = false;
        /// <summary>
        /// Ends the message loop, the file receive loop, mb2_receive_filename and the ping thread.
        /// The message loop sets it when a read yields no message. MobileBackup2 does not clear it,
        /// and a value already true on entry sends the run straight to EXCUTE_LEAVE, so it has to
        /// be false before each run.
        /// </summary>
        public bool QuitFlag
        {
            get
            {
                return this._quitFlag;
            }
            set
            {
                this._quitFlag = value;
            }
        }

        /// <summary>
        /// Guards pingDevice so that at most one ping thread is ever started for this instance.
        /// </summary>
        bool isPing = false;
        private List<String> _backupFiles = null;
        /// <summary>
        /// Filter chosen for the current MobileBackup2 call; mb2_handle_receive_files passes it to
        /// CheckBackupType to decide which received files have their data written.
        /// </summary>
        private BackupTypeEnum _backupTypeEnum;
        /// <summary>
        /// Highest progress value reported so far; it is only raised, so reported progress strictly
        /// increases over the life of the instance.
        /// </summary>
        private double lastProgress;
        /// <summary>
        /// Copies the device id and the native handle once; every later pairing, session and
        /// service call in this class uses these copies.
        /// </summary>
        public MobileBackupService(iPhone iphone)
        {
            this._iphone = iphone;
            this._targetUUID = this._iphone.DeviceId;
            this.deviceHanlde = iphone.DeviceHandle;
        }

        /// <summary>
        /// These hold the CF dictionary callback pointers that are fetched from the device wrapper
        /// just before CreatUnlockEscrowBag creates its dictionary.
        /// </summary>
        private unsafe void* kCFTypeDictionaryKeyCallBacks { get; set; }

        private unsafe void* kCFTypeDictionaryValueCallBacks { get; set; }
        /// <summary>
        /// Opens the backup service and runs the device-link version handshake, recording the
        /// outcome in BackupServiceStatus and ServiceReadyStatus instead of returning it. The
        /// product version picks the service: '3.1.3' sorts below '4.0' and takes the legacy
        /// branch, which ends not ready, while '7.1' uses mobilebackup2 with major 300. A version
        /// string that Version cannot parse throws out of this method.
        /// </summary>
        public void StartBackupService()
        {
            string pVersion = this._iphone.DeviceBaseInfo.ProductVersion;
            string serviceName = null;
            UInt64 lmajor = 0;
            UInt64 lminor = 0;

            // Without a product version neither status can be decided, so both are cleared before
            // returning.
            if (string.IsNullOrEmpty(pVersion))
            {
                this._backupServiceStatus = false;
                this._serviceReadyStatus = false;
                return;
            }
            Version cv = new Version(pVersion);
            Version comv = new Version("4.0");
            if (cv < comv)
            {
                this._isMobileBackup = true;
                serviceName = "com.apple.mobilebackup";
                lmajor = 100;
                lminor = 0;
            }
            else
            {
                this._isMobileBackup = false;
                serviceName = "com.apple.mobilebackup2";
                lmajor = 300;
                lminor = 0;
            }
            if (!this._isMobileBackup)
            {
                this._backupServiceStatus = internal_start_service(serviceName);
                if (BackupServiceStatus)
                {
                    // Resets the restore options for a new session. Flags become 2, so only
                    // RestoreSystemFiles is on. The two setters then find their values already
                    // false and leave the flags as they are, and the password is cleared.
                    this._restoreFlags = 2;
                    this.RestoreReboot = false;
                    this.RemoveNotRestoredItems = false;
                    this.BackupPassword = null;
                    string replyCode = null;
                    List<Object> listMsg = null;
                    // The first reply should be the device's version message, with element 0 the
                    // name and elements 1 and 2 its major and minor versions. A reply with fewer
                    // than three elements therefore ends the handshake.
                    object rc = this.ReadXMLReply();
                    if (rc != null && rc is List<Object>)
                    {
                        listMsg = rc as List<Object>;
                        if (listMsg.Count < 1)
                        {
                            this._serviceReadyStatus = false;
                            return;
                        }
                        else if (listMsg.Count < 3)
                        {
                            this._serviceReadyStatus = false;
                            return;
                        }

                        replyCode = this.getmessage(listMsg);
                    }
                    // replyCode is only set when the reply was a list starting with a DL name, so
                    // this check also keeps the listMsg indexing below from running on an unset
                    // list.
                    if (!string.IsNullOrEmpty(replyCode))
                    {
                        UInt64 device_version_major = Convert.ToUInt64(listMsg[1]);
                        UInt64 device_version_minor = Convert.ToUInt64(listMsg[2]);

                        // A device protocol newer than this side's is refused. With lmajor 300, a
                        // device reporting 301.0 or 300.1 leaves the service not ready, while
                        // 300.0 or 200.5 passes.
                        if (device_version_major > lmajor)
                        {
                            this._serviceReadyStatus = false;
                            return;
                        }
                        if (device_version_major == lmajor)
                        {
                            if (device_version_minor > lminor)
                            {
                                this._serviceReadyStatus = false;
                                return;
                            }
                        }
                        // Acknowledges with DLMessageVersionExchange, DLVersionsOk and lminor as
                        // the third element, then waits for the next reply; only
                        // DLMessageDeviceReady makes the service ready.
                        List<Object> arr = new List<object>();
                        arr.Add("DLMessageVersionExchange");
                        arr.Add("DLVersionsOk");
                        arr.Add(lminor);

                        if (this.SendXMLReques(arr))
                        {
                            rc = this.ReadXMLReply();
                            if (rc != null && rc is List<Object>)
                            {
                                listMsg = rc as List<Object>;
                                replyCode = this.getmessage(listMsg);
                                if (!string.IsNullOrEmpty(replyCode) && replyCode == "DLMessageDeviceReady")
                                {
                                    this._serviceReadyStatus = true;
                                    return;
                                }
                                else
                                {
                                    this._serviceReadyStatus = false;
                                    return;
                                }
                            }
                            else
                            {
                                this._serviceReadyStatus = false;
                                return;
                            }
                        }
                        else
                        {
                            this._serviceReadyStatus = false;
                            return;
                        }
                    }
                    else
                    {
                        this._serviceReadyStatus = false;
                        return;
                    }
                }
                else
                {
                    this._serviceReadyStatus = false;
                    return;
                }

            }
            else
            {
                this._serviceReadyStatus = false;
                return;
            }
        }
        /// <summary>
        /// Closes the service connection, then stops the session and disconnects the device.
        /// Returns true only when a started service's connection invalidates with result 0, which
        /// also sets the stopped flag so later calls return true at once.
        /// </summary>
        public bool StopBackupService()
        {
            if (this.__isServiceStoped)
            {
                return true;
            }
            if (this.BackupServiceStatus)
            {
                // The connection handle is released only after a successful invalidation, but the
                // session is stopped and the device disconnected whatever the invalidation
                // returned.
                int result = DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDServiceConnectionInvalidate(new IntPtr(this.socket_fd));
                if (result == 0)
                {
                    if (this.socket_fd > 0)
                    {
                        DeviceConnector.iTunes.AppleMobileDeviceAPI.CFRelease(this.socket_fd);
                    }
                }
                DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDeviceStopSession(this.deviceHanlde);
                DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDeviceDisconnect(this.deviceHanlde);
                if (result == 0)
                {
                    this.__isServiceStoped = true;
                    return true;
                }
                else
                {
                    return false;
                }

            }
            // Reached when the service never started. Any handle in socket_fd is released and the
            // device is closed, but the result is false and the stopped flag stays clear, so a
            // later call repeats this cleanup.
            if (this.socket_fd > 0)
            {
                DeviceConnector.iTunes.AppleMobileDeviceAPI.CFRelease(this.socket_fd);
            }
            DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDeviceStopSession(this.deviceHanlde);
            DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDeviceDisconnect(this.deviceHanlde);
            return false;
        }

        /// <summary>
        /// 锁定的备份
        /// </summary>
        /// <returns></returns>
        private unsafe void* CreatUnlockEscrowBag()
        {
            // Builds the options for AMDeviceSecureStartService: a mutable CF dictionary using the
            // standard CF type callbacks, holding the key UnlockEscrowBag with the CF boolean
            // true. The callbacks are refreshed from the device wrapper on each call, and the
            // caller receives the raw dictionary pointer.
            this.kCFTypeDictionaryKeyCallBacks = this._iphone.GetkCFTypeDictionaryKeyCallBacks();
            this.kCFTypeDictionaryValueCallBacks = this._iphone.GetkCFTypeDictionaryValueCallBacks();
            void* dictiocontains = (void*)iTunesAPI.CFDictionaryCreateMutable(0, 0, this.kCFTypeDictionaryKeyCallBacks, this.kCFTypeDictionaryValueCallBacks);
            // The result of GetkCFBooleanTrue is read as a pointer to a pointer, and the
            // pointed-to value is what gets stored under the key.
            void* b = (void*)(*(long*)_iphone.GetkCFBooleanTrue());
            iTunesAPI.CFDictionarySetValue(dictiocontains, (void*)iTunesAPI.StringToCFString("UnlockEscrowBag"), b);
            return dictiocontains;
        }
        /// <summary>
        /// Connects, makes sure the device is paired, starts a session and opens the named service,
        /// storing its connection in socket_fd. Each call must return 0, except AMDeviceIsPaired,
        /// where 1 means paired. A failure disconnects the device, stops the session if one was
        /// started, and returns false.
        /// </summary>
        internal unsafe bool internal_start_service(string sevice_name)
        {
            int resC = _iphone.AMDeviceConnectOrCheck();

            if (resC != 0)
            {
                _iphone.DeviceDisconnect();
                LogMessager.WriteInfo("device connect failed.");
                return false;
            }

            // An unpaired device is paired here, and a failed pairing aborts before any session
            // starts.
            int resI = DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDeviceIsPaired(this.deviceHanlde);
            if (resI != 1) //配对
            {
                if (DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDevicePair(this.deviceHanlde) != 0)
                {
                    _iphone.DeviceDisconnect();
                    return false;
                }
            }
            // If validation fails on a paired device, pairing is tried once more, and only a
            // second failure aborts.
            int resV = DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDeviceValidatePairing(this.deviceHanlde);
            if (resV != 0) //验证
            {
                if (DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDevicePair(this.deviceHanlde) != 0)
                {
                    _iphone.DeviceDisconnect();
                    return false;
                }
            }
            int resS = _iphone.AMDeviceStartSession();

            if (resS != 0)
            {
                _iphone.DeviceStopSession();
                _iphone.DeviceDisconnect();
                LogMessager.WriteInfo("device start session failed.");
                return false;
            }

            //发送S_Unlock
            void* d = CreatUnlockEscrowBag();
            // The escrow-bag dictionary goes in as the options pointer. On success the call writes
            // the connection handle into socket_fd, which every later send and receive uses.
            int result = DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDeviceSecureStartService(this.deviceHanlde, sevice_name, new IntPtr(d), ref socket_fd);

            if (result != 0)
            {
                _iphone.DeviceStopSession();
                _iphone.DeviceDisconnect();
                LogMessager.WriteInfo("device secure start session failed.");
                return false;
            }
            return true;
        }

        //备份
        public bool MobileBackup2(ExcuteEnum Excute, string BackupPath, string SourceUUID,
            bool isfull, BackupTypeEnum typeEnum = BackupTypeEnum.ALL)
        {
            // Runs one operation on the open service and returns whether the device's final
            // process message signalled success. It checks paths, exchanges protocol versions,
            // sends one request chosen by Excute, then loops reading device messages and hands
            // each to an mb2_handle_* helper whose status reply keeps the device going. When no
            // request goes out, Excute becomes EXCUTE_LEAVE, and the method returns false without
            // the loop or StopBackupService.
            this._backupFiles = null;
            this._backupTypeEnum = typeEnum;
            this._backupPath = BackupPath;

            if (Excute == ExcuteEnum.EXCUTE_RESTORE)
            {
                this.IsExcuteRestore = true;
            }
            bool isSuccess = false;
            Dictionary<string, Object> plistInfo = null;
            // Cloud mode ignores BackupPath and uses the iCloudBackup folder under the folder
            // GetiTunesBackupDirectory returns. The other modes require BackupPath to name an
            // existing folder, and otherwise report -70 or -71 and return false.
            if (Excute == ExcuteEnum.EXCUTE_CLOUD)
            {
                this._backupPath = this.GetiTunesBackupDirectory();
                this._backupPath = Path.Combine(this._backupPath, "iCloudBackup");
            }
            else
            {
                if (string.IsNullOrEmpty(this._backupPath))
                {
                    if (this.ProgressErrorMessageEvent != null)
                    {
                        this.ProgressErrorMessageEvent(-70, "Backuppath is nulll.");
                    }
                    return false;
                }
                if (!Directory.Exists(this._backupPath))
                {
                    if (this.ProgressErrorMessageEvent != null)
                    {
                        this.ProgressErrorMessageEvent(-71, "Backuppath directory not exist.");
                    }
                    return false;
                }
            }
            // An empty source id means the backup belongs to the connected device, so its own id
            // is used both in local paths and as SourceIdentifier.
            if (string.IsNullOrEmpty(SourceUUID))
            {
                SourceUUID = this._targetUUID;
            }

            bool isEncrypt = false;
            string infoPath = null;
            string manifestPath = null;
            if (Excute != ExcuteEnum.EXCUTE_CLOUD)
            {
                LogMessager.WriteInfo("Begin excute MobileBackup2 method.");
                infoPath = Path.Combine(Path.Combine(this._backupPath, SourceUUID), "Info.plist");
                // A restore needs <BackupPath>/<SourceUUID>/Manifest.plist. A missing file reports
                // -73, and a file that cannot be read or is not a dictionary reports -74.
                // IsEncrypted defaults to false when the key is absent.
                if (Excute == ExcuteEnum.EXCUTE_RESTORE)
                {
                    //如果是Restore，读Manifest文件，判断备份操作是不是被加密了
                    manifestPath = Path.Combine(Path.Combine(this._backupPath, SourceUUID), "Manifest.plist");
                    if (!File.Exists(manifestPath))
                    {
                        if (this.ProgressErrorMessageEvent != null)
                        {
                            this.ProgressErrorMessageEvent(-73, " Manifest.plist not exist while restore.");
                        }
                        return false;
                    }
                    try
                    {
                        plistInfo = PListReadWrite.readPlist(manifestPath) as Dictionary<string, object>;
                    }
                    catch
                    {
                        plistInfo = null;
                    }

                    if (plistInfo == null)
                    {
                        if (this.ProgressErrorMessageEvent != null)
                        {
                            this.ProgressErrorMessageEvent(-74, " Manifest.plist read no mbdb while backup.");
                        }
                        return false;
                    }
                    if (plistInfo.ContainsKey("IsEncrypted"))
                    {
                        isEncrypt = Convert.ToBoolean(plistInfo["IsEncrypted"]);
                    }
                    else
                    {
                        isEncrypt = false;
                    }

                }
            }

            bool willEncrypt = !(Excute == ExcuteEnum.EXCUTE_CLOUD) && isEncrypt;

            // The Hello message offers protocol versions 2.0 and 2.1. If the exchange fails or
            // QuitFlag is already true, Excute becomes EXCUTE_LEAVE so that no request is sent.
            List<Object> localVersions = new List<object>();
            localVersions.Add(2.0);
            localVersions.Add(2.1);
            double remoteVersion = 0;
            if (!mobilebackup2_version_exchange(localVersions, ref remoteVersion))
            {
                LogMessager.WriteDebug("Could not perform backup protocol version exchange.");
                Excute = ExcuteEnum.EXCUTE_LEAVE;
            }
            else if (this.QuitFlag)
            {
                Excute = ExcuteEnum.EXCUTE_LEAVE;
            }
            else
            {
                if (string.IsNullOrEmpty(infoPath) || Excute == ExcuteEnum.EXCUTE_CLOUD)
                {
                    if (Excute == ExcuteEnum.EXCUTE_RESTORE)
                    {
                        LogMessager.WriteDebug("Aborting restore. Info.plist is missing.");
                        Excute = ExcuteEnum.EXCUTE_LEAVE;
                        if (this.ProgressErrorMessageEvent != null)
                        {
                            this.ProgressErrorMessageEvent(-55, "info.plist not exist.");
                        }
                    }
                }
                LogMessager.WriteInfo("MobieBackupService Excute type:" + Excute.ToString());
                string willEncryptstr = DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDeviceCopyValue(this.deviceHanlde, "com.apple.mobile.backup", "WillEncrypt");
                if (!string.IsNullOrEmpty(willEncryptstr))
                {
                    bool isBack = willEncryptstr == "1" ? true : false;
                }
            }

            Dictionary<string, object> opts = null;
            // Each case sends one request with _targetUUID as target and SourceUUID as source, and
            // a failed send turns Excute into EXCUTE_LEAVE, which skips the message loop. The
            // EXCUTE_INFO send is not checked, so that mode always enters the loop.
            switch (Excute)
            {
                case ExcuteEnum.EXCUTE_CLOUD:
                    {
                        opts = new Dictionary<string, object>();
                        // Convert.ToBoolean on the masked int is true for any nonzero result, so
                        // bit 1024 of RestoreFlags alone decides the requested state.
                        opts["CloudBackupState"] = Convert.ToBoolean(RestoreFlags & 1024);
                        if (!mobilebackup2_send_request("EnableCloudBackup", this._targetUUID, SourceUUID, opts))
                        {
                            LogMessager.WriteDebug("Error setting cloud backup state on device.");
                            Excute = ExcuteEnum.EXCUTE_LEAVE;
                            break;
                        }
                    }
                    break;
                case ExcuteEnum.EXCUTE_BACKUP:
                    {
                        // Creates <BackupPath>/<target id> before the request so the device's
                        // later directory and file requests have a root; ForceFullBackup is only
                        // sent when isfull is true.
                        Directory.CreateDirectory(Path.Combine(this._backupPath, this._targetUUID));
                        if (isfull)
                        {
                            opts = new Dictionary<string, object>();
                            opts["ForceFullBackup"] = true;
                        }
                        if (!mobilebackup2_send_request("Backup", this._targetUUID, SourceUUID, opts))
                        {
                            Excute = ExcuteEnum.EXCUTE_LEAVE;
                            break;
                        }
                    }
                    break;
                case ExcuteEnum.EXCUTE_RESTORE:
                    {
                        // A restore proceeds only from a backup whose Status.plist under
                        // <BackupPath>/<SourceUUID> has SnapshotState 'finished'; otherwise -1 is
                        // reported and the run leaves.
                        if (!mb2_status_check_snapshot_state(this._backupPath, SourceUUID, "finished"))
                        {
                            if (this.ProgressErrorMessageEvent != null)
                            {
                                this.ProgressErrorMessageEvent(-1, "Backup snapshotstate unfinished.");
                            }
                            LogMessager.WriteInfo("ERROR: Cannot ensure we restore from a successful backup. Aborting.");
                            Excute = ExcuteEnum.EXCUTE_LEAVE;
                            break;
                        }
                        // Options come from RestoreFlags. With the flags StartBackupService leaves
                        // (2), the request carries RestoreSystemFiles true, RestoreShouldReboot
                        // false, RestoreDontCopyBackup true, RestorePreserveSettings true and
                        // RemoveItemsNotRestored false. Setting RestoreReboot makes the flags 6
                        // and turns RestoreShouldReboot on.
                        opts = new Dictionary<string, object>();
                        opts["RestoreSystemFiles"] = Convert.ToBoolean(RestoreFlags & 2);
                        opts["RestoreShouldReboot"] = Convert.ToBoolean(RestoreFlags & 4);
                        if (0 == (RestoreFlags & 8))
                        {
                            opts["RestoreDontCopyBackup"] = true;
                        }
                        opts["RestorePreserveSettings"] = (RestoreFlags & 16) != 0 ? false : true;
                        opts["RemoveItemsNotRestored"] = Convert.ToBoolean(RestoreFlags & 32);
                        if (!string.IsNullOrEmpty(BackupPassword))
                        {
                            opts["Password"] = this.BackupPassword;
                        }
                        if (!mobilebackup2_send_request("Restore", this._targetUUID, SourceUUID, opts))
                        {
                            Excute = ExcuteEnum.EXCUTE_LEAVE;
                            break;
                        }
                    }
                    break;
                case ExcuteEnum.EXCUTE_INFO:
                    mobilebackup2_send_request("Info", this._targetUUID, SourceUUID, null);
                    break;
            }


            if (Excute != ExcuteEnum.EXCUTE_LEAVE)
            {
                // haserror starts true and doubles as the success marker read after the loop. An
                // empty read or a failing ErrorCode clears it, and ErrorCode 0 sets it again.
                // errcode and errdesc are reused by every handler for its status reply, and a_done
                // adds up what the receive handler returns.
                bool haserror = true;
                string dlMessage = null;
                int errcode = 0;
                string errdesc = null;
                int a_done = 0;

                List<Object> rcMessage = null;

                do
                {
                    if (!string.IsNullOrEmpty(dlMessage))
                    {
                        dlMessage = null;
                    }
                    // A manual stop ends the loop at the top of the next iteration and reports
                    // 2333; a transfer already running sees the same flag inside
                    // mb2_handle_receive_files and ReceiveRaw.
                    if (this._isStopService)
                    {
                        if (this.ProgressErrorMessageEvent != null)
                        {
                            this.ProgressErrorMessageEvent(2333, "Backup Sevice is manual Stopped!");
                        }
                        break;//退出循环
                    }

                    // mobilebackup2_receive_message returns the reply list and, when it starts
                    // with a DL name, that name as a second element. The foreach splits them into
                    // rcMessage, the full list with the name at index 0, and dlMessage, so
                    // handlers read their arguments from rcMessage[1] onward.
                    List<Object> message = this.mobilebackup2_receive_message();
                    if (message != null)
                    {
                        if (message.Count > 0)
                        {
                            foreach (Object rcitem in message)
                            {
                                if (rcitem != null && rcitem is string)
                                {
                                    dlMessage = rcitem as string;
                                }
                                else if (rcitem != null && rcitem is List<Object>)
                                {
                                    rcMessage = rcitem as List<Object>;
                                }
                            }
                        }
                    }
                    // A read that produced no list or no DL name ends the exchange. QuitFlag stops
                    // the loop, haserror false marks the run unsuccessful, and errcode is set to
                    // 100.
                    if (rcMessage == null || string.IsNullOrEmpty(dlMessage))
                    {
                        Thread.Sleep(2);
                        this.QuitFlag = true;
                        haserror = false;
                        errcode = 100;
                    }
                    else
                    {
                        if (dlMessage == "DLMessageDownloadFiles")
                        {//还原电脑备份到手机
                            // Progress is reported first, then mb2_handle_send_files streams the
                            // requested files. Its exceptions are logged and raised as -36 or -1
                            // unless the run already succeeded, and the loop then continues with
                            // the next message.
                            this.mb2_set_overall_progress_from_message(rcMessage, dlMessage);
                            try
                            {
                                this.mb2_handle_send_files(rcMessage, this._backupPath);
                            }
                            catch (IOException IOEx)
                            {
                                LogMessager.WriteInfo("Download Files IOException:" + IOEx.Message);
                                LogMessager.WriteInfo("Download Files IOException:" + IOEx.StackTrace.ToString());
                                if (this.ProgressErrorMessageEvent != null && !isSuccess)
                                {
                                    this.ProgressErrorMessageEvent(-36, "error_text_36");
                                }
                            }
                            catch (Exception ex)
                            {
                                LogMessager.WriteInfo("Download Files Exception:" + ex.Message);
                                LogMessager.WriteInfo("Download Files Exception:" + ex.StackTrace.ToString());
                                if (this.ProgressErrorMessageEvent != null && !isSuccess)
                                {
                                    this.ProgressErrorMessageEvent(-1, ex.Message);
                                }
                            }
                        }
                        else if (dlMessage == "DLMessageUploadFiles")
                        {//备份手机到电脑
                            // The count mb2_handle_receive_files returns is added to a_done.
                            // Exceptions are handled as in the download branch and do not end the
                            // loop.
                            this.mb2_set_overall_progress_from_message(rcMessage, dlMessage);
                            try
                            {
                                a_done += this.mb2_handle_receive_files(rcMessage, this._backupPath);
                            }
                            catch (IOException IOEx)
                            {
                                LogMessager.WriteInfo("Upload Files IOException:" + IOEx.Message);
                                LogMessager.WriteInfo("Upload Files IOException:" + IOEx.StackTrace.ToString());
                                if (this.ProgressErrorMessageEvent != null && !isSuccess)
                                {
                                    this.ProgressErrorMessageEvent(-36, "error_text_30");
                                }
                            }
                            catch (Exception ex)
                            {
                                LogMessager.WriteInfo("Upload Files Exception:" + ex.Message);
                                LogMessager.WriteInfo("Upload Files Exception:" + ex.StackTrace.ToString());
                                if (this.ProgressErrorMessageEvent != null && !isSuccess)
                                {
                                    this.ProgressErrorMessageEvent(-1, ex.Message);
                                }
                            }
                        }
                        else if (dlMessage == "DLMessageGetFreeDiskSpace")
                        {
                            // Answers with the free space of the drive holding _backupPath as the
                            // status payload. If DriveInfo throws, the payload stays 0 and the
                            // last Win32 error becomes the status code.
                            long freespace = 0;
                            int freespace_errcode = 0;
                            try
                            {
                                System.IO.DriveInfo RootDriveInfo = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(this._backupPath));
                                freespace = RootDriveInfo.AvailableFreeSpace;
                            }
                            catch (Exception ex)
                            {
                                LogMessager.WriteInfo("Get Drive Available FreeSpace Exception:" + ex.Message);
                                LogMessager.WriteInfo("Get Drive Available FreeSpace Exception:" + ex.StackTrace.ToString());
                                freespace_errcode = Marshal.GetLastWin32Error();
                                LogMessager.WriteInfo("GetLastWin32Error Result:" + freespace_errcode);
                            }
                            this.mobilebackup2_send_status_response(freespace_errcode, null, freespace);
                        }
                        else if (dlMessage == "DLContentsOfDirectory")
                        {
                            // Directory listing and directory creation requests are answered by
                            // their helpers, which send their own status replies.
                            this.mb2_set_overall_progress_from_message(rcMessage, dlMessage);
                            this.mb2_handle_list_directory(rcMessage, this._backupPath);
                        }
                        else if (dlMessage == "DLMessageCreateDirectory")
                        {
                            this.mb2_set_overall_progress_from_message(rcMessage, dlMessage);
                            this.mb2_handle_make_directory(rcMessage, this._backupPath);
                        }
                        else if (dlMessage == "DLMessageMoveFiles" || dlMessage == "DLMessageMoveItems")
                        {
                            this.mb2_set_overall_progress_from_message(rcMessage, dlMessage);
                            // rcMessage[1] maps each source path to its destination, both relative
                            // to _backupPath with '/' separators. An existing destination is
                            // deleted first, ignoring failure, and a missing source is skipped.
                            // The first move that throws records a mapped error and stops the
                            // rest, and an empty map answers -1.
                            Dictionary<string, Object> moves = rcMessage[1] != null ? rcMessage[1] as Dictionary<string, Object> : null;
                            errcode = 0;
                            errdesc = null;
                            object moveKey = null;
                            object moveValue = null;
                            //恢复包含目录中的文件
                            if (moves.Keys.Count > 0)
                            {
                                foreach (KeyValuePair<string, object> m in moves)
                                {
                                    moveKey = m.Key;
                                    moveValue = m.Value;
                                    if (moveValue is string)
                                    {

                                        string toFile = moveValue as string;
                                        if (!String.IsNullOrEmpty(toFile))
                                        {
                                            string newToFile = System.IO.Path.Combine(this._backupPath, toFile.Replace('/', Path.DirectorySeparatorChar));
                                            string fromPath = System.IO.Path.Combine(this._backupPath, ((string)moveKey).Replace('/', Path.DirectorySeparatorChar));

                                            if (File.Exists(newToFile))
                                            {
                                                try
                                                {
                                                    File.Delete(newToFile);
                                                }
                                                catch
                                                {

                                                }
                                            }

                                            try
                                            {
                                                if (File.Exists(fromPath))
                                                {
                                                    File.Move(fromPath, newToFile);
                                                }
                                            }
                                            catch
                                            {
                                                // The Win32 error is logged with its text, then
                                                // mapped through errno_to_device_error, so for
                                                // example error 5 is answered as -5.
                                                errcode = Marshal.GetLastWin32Error();
                                                errdesc = new Win32Exception(errcode).Message;
                                                LogMessager.WriteDebug(string.Format("Renameing '{0}' to '{1}' failed: {2} ({3}).", fromPath, newToFile, errdesc, errcode));
                                                errcode = this.errno_to_device_error(errcode);
                                                break;
                                            }

                                        }
                                    }
                                }//foreach
                            }
                            else
                            {
                                errcode = -1;
                                errdesc = "Could not find any movable file";
                            }
                            Dictionary<string, Object> empty = new Dictionary<string, Object>();
                            this.mobilebackup2_send_status_response(errcode, errdesc, empty);
                        }
                        else if (dlMessage == "DLMessageRemoveFiles" || dlMessage == "DLMessageRemoveItems")
                        {
                            this.mb2_set_overall_progress_from_message(rcMessage, dlMessage);
                            // rcMessage[1] lists paths to delete under _backupPath; a missing list
                            // deletes nothing and still answers status 0. Each path is tried as a
                            // file first and then as a folder, and a folder deletion's own failure
                            // is ignored.
                            List<Object> removes = rcMessage[1] as List<Object>;
                            int remove_cnt = 0;
                            if (removes != null)
                            {
                                remove_cnt = removes.Count;
                            }
                            errcode = 0;
                            errdesc = null;
                            for (int i = 0; i < remove_cnt; i++)
                            {
                                object removePath = removes[i];
                                if (removePath != null && removePath is string)
                                {
                                    string removeAbPath = (string)removePath;

                                    if (!String.IsNullOrEmpty(removeAbPath))
                                    {
                                        string fileName = "";
                                        bool IsDelect = false;
                                        // A failure to remove '/Manifest.mbdx' is not reported.
                                        // Any other failure stores its mapped code, and later
                                        // paths are still processed, so the reply carries the last
                                        // failure.
                                        if (removeAbPath.StartsWith("/"))
                                        {
                                            fileName = removeAbPath.Substring(1);
                                        }
                                        if (!string.IsNullOrEmpty(fileName) && fileName == "Manifest.mbdx")
                                        {
                                            IsDelect = true;
                                        }
                                        string res_path = Path.Combine(this._backupPath, removeAbPath);

                                        try
                                        {
                                            FileInfo fi = new FileInfo(res_path);
                                            if (fi.Exists)
                                            {
                                                fi.Delete();
                                            }
                                            else
                                            {
                                                DirectoryInfo di = new DirectoryInfo(res_path);
                                                if (di.Exists)
                                                {
                                                    try
                                                    {
                                                        ToolsBag.Tool.Tools.TryDeleteFolder(res_path);
                                                    }
                                                    catch { }
                                                }
                                            }
                                        }
                                        catch
                                        {
                                            if (!IsDelect)
                                            {
                                                errcode = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                                                errdesc = new System.ComponentModel.Win32Exception(errcode).Message;
                                                LogMessager.WriteDebug(string.Format("Could not remove '{0}': {1} ({2})", res_path, errdesc, errcode));
                                                errcode = this.errno_to_device_error(errcode);
                                            }
                                        }
                                    }
                                }
                            }
                            Dictionary<string, Object> emptyem = new Dictionary<string, Object>();
                            this.mobilebackup2_send_status_response(errcode, errdesc, emptyem);

                        }
                        else if (dlMessage == "DLMessageCopyItem")
                        {
                            // rcMessage[1] and rcMessage[2] are the source and destination, both
                            // relative to _backupPath, and an existing destination is replaced.
                            // The reply is always status 0, and a missing source or a non-string
                            // argument copies nothing.
                            object srcPath = rcMessage[1];
                            object dstPath = rcMessage[2];
                            errcode = 0;
                            errdesc = null;
                            string srcFile = null;
                            string dstFile = null;

                            if (srcPath != null && srcPath is string)
                            {
                                srcFile = (string)srcPath;
                            }
                            if (dstPath != null && dstPath is string)
                            {
                                dstFile = (string)dstPath;
                            }
                            if (!string.IsNullOrEmpty(srcFile) && !string.IsNullOrEmpty(dstFile))
                            {
                                string _newsrcFile = System.IO.Path.Combine(this._backupPath, srcFile);
                                string _newdstFile = System.IO.Path.Combine(this._backupPath, dstFile);
                                LogMessager.WriteDebug(String.Format("Copying '{0}' to '{1}'", srcFile, dstFile));
                                if (File.Exists(_newsrcFile))
                                {
                                    if (File.Exists(_newdstFile))
                                    {
                                        File.Delete(_newdstFile);
                                    }
                                    File.Copy(_newsrcFile, _newdstFile);
                                }
                            }

                            Dictionary<string, Object> empt = new Dictionary<string, Object>();
                            bool rel = this.mobilebackup2_send_status_response(errcode, errdesc, empt);
                            if (!rel)
                            {
                                LogMessager.WriteDebug("Could not send status response");
                            }

                        }
                        else if (dlMessage == "DLMessageDisconnect")
                        {
                            // Reported as -10. The loop ends without setting QuitFlag and without
                            // changing haserror.
                            LogMessager.WriteInfo("Device disconnect, error Code:10");
                            if (this.ProgressErrorMessageEvent != null)
                            {
                                this.ProgressErrorMessageEvent(-10, "device disconnect.");
                            }
                            break;//Disconnect
                        }
                        else if (dlMessage == "DLMessageProcessMessage")
                        {
                            // The payload's ErrorCode decides the outcome. 0 marks success, and
                            // 103 counts as success only when Manifest.mbdb exists in
                            // <BackupPath>/<target id> and that folder has no subfolders. Without
                            // an ErrorCode, errcode stays -1 and the flags are untouched. Only
                            // errcode 104 keeps the loop running, and every other value ends it.
                            object node_tmp = rcMessage[1];
                            if (node_tmp != null && node_tmp is Dictionary<String, Object>)
                            {
                                Dictionary<String, Object> dict = node_tmp as Dictionary<String, Object>;
                                errcode = -1;

                                if (dict.ContainsKey("ErrorCode"))
                                {
                                    int code = Convert.ToInt32(dict["ErrorCode"]);
                                    System.Diagnostics.Debug.WriteLine("BackupRestore ErrorCode:" + code);
                                    errcode = code;
                                    // Handle known device error codes.
                                    if (errcode == 0)
                                    {
                                        haserror = true;
                                        isSuccess = true;
                                    }
                                    else if (errcode == 103)
                                    {
                                        string backupUUIDPath = Path.Combine(this._backupPath, this._targetUUID);
                                        string[] dirs = Directory.GetDirectories(backupUUIDPath);
                                        string manifestdb = Path.Combine(backupUUIDPath, "Manifest.mbdb");

                                        // For example, a target folder holding Manifest.mbdb and
                                        // only plain files passes the 103 check, while one that
                                        // still has any subfolder fails it.
                                        int dircount = dirs != null ? dirs.Count() : 0;

                                        if (File.Exists(manifestdb) && dircount == 0)
                                        {
                                            haserror = true;
                                            isSuccess = true;
                                        }
                                        else
                                        {
                                            haserror = false;
                                            isSuccess = false;
                                        }
                                    }
                                    else
                                    {
                                        // Abort.
                                        haserror = false;
                                        // Codes other than 0 and 103, 104 included, clear both
                                        // flags; for 104 the loop then continues, so a later
                                        // ErrorCode 0 can still set them again.
                                        isSuccess = false;
                                        System.Diagnostics.Debug.WriteLine(string.Format("ERROR: error code = {0}", -errcode));
                                        LogMessager.WriteDebug(string.Format("ERROR: error code = {0}", -errcode));
                                    }
                                }

                                // The description is logged for any nonzero code, and an empty
                                // description becomes 'Unknown'. It is raised as an error only
                                // while the run has not succeeded. A Content entry is logged only
                                // when there is no ErrorDescription.
                                if (dict.ContainsKey("ErrorDescription"))
                                {
                                    string derr = (string)dict["ErrorDescription"];
                                    if (errcode != 0)
                                    {
                                        if (string.IsNullOrEmpty(derr))
                                        {
                                            derr = "Unknown";
                                            System.Diagnostics.Debug.WriteLine(string.Format("ErrorCode {0}: (Unknown)", errcode));
                                            LogMessager.WriteDebug(string.Format("ErrorCode {0}: (Unknown)", errcode));
                                        }
                                        else
                                        {
                                            System.Diagnostics.Debug.WriteLine(string.Format("ErrorCode {0}: {1}", errcode, derr));
                                            LogMessager.WriteDebug(string.Format("ErrorCode {0}: {1}", errcode, derr));
                                        }
                                        if (this.ProgressErrorMessageEvent != null && !isSuccess)
                                        {
                                            this.ProgressErrorMessageEvent(errcode, derr);
                                        }
                                    }
                                }
                                else if (dict.ContainsKey("Content"))
                                {
                                    LogMessager.WriteDebug((string)dict["Content"]);
                                }
                            }
                            else
                            {
                                LogMessager.WriteDebug("Unknown message received!");
                            }
                            if (errcode != 104)
                            {
                                break;
                            }
                        }
                        else
                        {
                            LogMessager.WriteDebug(String.Format("Other message is {0}", dlMessage));
                        }
                        // Clearing rcMessage after every handled message means a later failed read
                        // cannot reuse a stale argument list and instead falls into the
                        // end-of-exchange branch.
                        if (rcMessage != null)
                        {
                            rcMessage = null;
                        }
                    }
                } while (!this.QuitFlag);

                // The service is closed before results are reported, so the completion events fire
                // with the connection already gone.
                this.StopBackupService();
                // Each data mode returns here, so the closing log below runs only for EXCUTE_INFO.
                // Cloud mode only logs, and backup also needs Status.plist SnapshotState
                // 'finished' in <BackupPath>/<target id> before BackUpCompleteEvent fires. Restore
                // raises RestoreCompleteEvent or reports errcode. Every path returns isSuccess.
                switch (Excute)
                {
                    case ExcuteEnum.EXCUTE_CLOUD:
                        if (Convert.ToBoolean(RestoreFlags & 1024))
                        {
                            if (haserror)
                            {
                                LogMessager.WriteDebug("Cloud backup has been enabled successfully.");
                            }
                            else
                            {
                                LogMessager.WriteDebug("Could not enable cloud backup.");
                            }
                        }
                        else if (Convert.ToBoolean(RestoreFlags & 2048))
                        {
                            if (haserror)
                            {
                                LogMessager.WriteDebug("Cloud backup has been disabled successfully.");
                            }
                            else
                            {
                                LogMessager.WriteDebug("Could not disable cloud backup.");
                            }
                        }
                        return isSuccess;
                    case ExcuteEnum.EXCUTE_BACKUP:
                        LogMessager.WriteDebug(string.Format("Received {0} files from device.", a_done));
                        if (haserror && this.mb2_status_check_snapshot_state(this._backupPath, this._targetUUID, "finished"))
                        {
                            if (this.BackUpCompleteEvent != null)
                            {
                                this.BackUpCompleteEvent(true);
                            }
                        }
                        else
                        {
                            if (this.ProgressErrorMessageEvent != null)
                            {
                                this.ProgressErrorMessageEvent(-1, "Backup snapshotstate unfinished.");
                            }
                        }
                        return isSuccess;
                    case ExcuteEnum.EXCUTE_RESTORE:
                        if (haserror)
                        {
                            if (Convert.ToBoolean(RestoreFlags & 4))
                            {
                                LogMessager.WriteDebug("The device should reboot now.");
                            }
                            LogMessager.WriteDebug("Restore Successful.");
                            if (this.RestoreCompleteEvent != null)
                            {
                                this.RestoreCompleteEvent(true);
                            }
                        }
                        else
                        {
                            // The log negates errcode while the event gets it unchanged, so a
                            // device code 105 is logged as -105 and raised as 105.
                            LogMessager.WriteDebug(string.Format("Restore Failed (Error Code {0}).", -errcode));
                            if (this.ProgressErrorMessageEvent != null)
                            {
                                this.ProgressErrorMessageEvent(errcode, "Restore Failed.");
                            }
                        }
                        return isSuccess;
                }
                if (this.QuitFlag)
                {
                    LogMessager.WriteDebug("Operation Aborted.");
                }
                else
                {
                    if (Excute == ExcuteEnum.EXCUTE_LEAVE)
                    {
                        LogMessager.WriteDebug("Operation Failed.");
                    }
                    else
                    {
                        LogMessager.WriteDebug("Operation Successful.");
                    }
                }
            }
            return isSuccess;
        }

        /// <summary>
        /// 定时向设备发送Ping消息
        /// </summary>
        private void pingDevice()
        {
            // Starts at most one thread per instance. It sends a DLMessagePing list over the
            // service connection every second until QuitFlag is set, ignoring send failures.
            if (!this.isPing)
            {
                this.isPing = true;
                Thread pingThread = new Thread(new ThreadStart(() =>
                {
                    while (!this.QuitFlag)
                    {
                        List<Object> pingMsg = new List<object>();
                        pingMsg.Add("DLMessagePing");
                        this.SendXMLReques(pingMsg);
                        Thread.Sleep(1000);
                    }
                }));
                pingThread.Name = "PingThread";
                pingThread.Start();
            }
        }

        /// <summary>
        /// Decides whether an Info.plist dictionary describes the connected device. Target
        /// Identifier must equal the device id, or Serial Number the serial number, and the plist's
        /// Product Version must be no newer than the device's. A plist from '9.3' matches a device
        /// on '10.0', but one from '11.0' does not.
        /// </summary>
        private bool info_is_current_device(Dictionary<string, Object> info_plist)
        {
            bool isCurrent = false;
            string deviceId = this._iphone.DeviceId;
            string serialNumber = this._iphone.SerialNumber;
            string productVersion = this._iphone.ProductVersion;
            string value = null;

            if (info_plist.ContainsKey("Target Identifier"))
            {
                value = (string)info_plist["Target Identifier"];
            }
            else
            {
                value = null;
            }
            bool idMatches = value == deviceId;

            if (info_plist.ContainsKey("Serial Number"))
            {
                value = (string)info_plist["Serial Number"];
            }
            else
            {
                value = null;
            }
            bool serialMatches = value == serialNumber;

            isCurrent = idMatches || serialMatches;
            if (isCurrent)
            {
                if (info_plist.ContainsKey("Product Version"))
                {
                    value = (string)info_plist["Product Version"];
                }
                else
                {
                    value = null;
                }
                isCurrent = new Version(value) <= new Version(productVersion);
            }
            return isCurrent;
        }

        /// <summary>
        /// 把本地备份文件发送到设备
        /// </summary>
        private void mb2_handle_send_files(List<Object> message, string backupdir)
        {
            // Answers DLMessageDownloadFiles. message[1] lists device-relative paths, and
            // mb2_handle_send_file sends each in order until one fails. Four zero bytes then end
            // the file list, followed by status 0 or by -13 'Multi status' with the failed file's
            // entry. A message with fewer than two elements, or an empty folder, sends nothing,
            // not even the terminator.
            int cnt = 0;
            if (message == null || message.Count < 2 || string.IsNullOrEmpty(backupdir))
            {
                return;
            }

            List<Object> files = message[1] as List<Object>;
            if (files != null)
            {
                cnt = files.Count;
            }
            else
            {
                cnt = 0;
            }

            Dictionary<string, Object> errDict = null;

            for (var i = 0; i < cnt; i++)
            {
                object file = files[i];
                if (file != null && file is string)
                {
                    string path = (string)file;
                    if (!string.IsNullOrEmpty(path))
                    {
                        if (!this.mb2_handle_send_file(backupdir, path, out errDict))
                        {
                            break;
                        }
                    }
                }
            }

            // BitConverter.GetBytes(0) is four zero bytes, which are identical in either byte
            // order, so this zero length needs no reversal.
            byte[] eof = BitConverter.GetBytes(0);
            this.SendRaw(eof, 4);
            // errDict is overwritten for each file, so it holds the error of the file that stopped
            // the loop. A failure inside a send leaves it null, and the reply is then status 0.
            if (errDict == null)
            {
                Dictionary<string, Object> node_dict = new Dictionary<string, Object>();
                this.mobilebackup2_send_status_response(0, null, node_dict);
            }
            else
            {
                this.mobilebackup2_send_status_response(-13, "Multi status", errDict);
            }
        }


        /// <summary>
        /// 把一个本地文件发送到设备
        /// </summary>
        /// <param name="backupDir"></param>
        /// <param name="path"></param>
        /// <param name="errDict"></param>
        /// <returns></returns>
        private bool mb2_handle_send_file(string backupDir, string path, out Dictionary<string, Object> errDict)
        {
            // Streams one file under backupDir to the device in raw frames. First goes the path as
            // a length-prefixed UTF-8 string. Then come data frames of at most 32768 bytes, each
            // made of a 4-byte length of chunk plus one, the byte CODE_FILE_DATA and the chunk. A
            // frame of length 1 with CODE_SUCCESS ends the file.
            string _fullname = "";
            if (IsExcuteRestore)
            {
                _fullname = Path.Combine(backupDir, path.Replace('/', Path.DirectorySeparatorChar));
            }
            else
            {
                _fullname = Path.Combine(backupDir, path.Replace('/', Path.DirectorySeparatorChar));
            }
            long _fullnameLenth = 0;
            int _maxLength = 32768;
            byte[] buffer = new Byte[_maxLength];
            errDict = null;
            int errcode = -1;
            long total = 0;
            long pos = 0;
            int readLength = 0;

            bool isSuccess = false;

            byte[] namebytes = Encoding.UTF8.GetBytes(path);
            if (SendRawData(namebytes))
            {
                if (!File.Exists(_fullname))
                {
                    errcode = Marshal.GetLastWin32Error();
                }
                else
                {
                    FileInfo fileInfo = new FileInfo(_fullname);
                    _fullnameLenth = fileInfo.Length;
                    total = _fullnameLenth;
                    if (total == 0)
                    {
                        errcode = 0;
                    }
                    else
                    {
                        // For example, a 70000-byte file goes out as chunks of 32768, 32768 and
                        // 4464 bytes with length prefixes 32769, 32769 and 4465. A zero-length
                        // file sends no data frame and goes straight to the success frame.
                        using (Stream stream = File.OpenRead(_fullname))
                        {
                            while (pos < total)
                            {
                                if (total - pos < _maxLength)
                                {
                                    readLength = (int)(total - pos);
                                }
                                else
                                {
                                    readLength = _maxLength;
                                }
                                // The buffer is reused: its first five bytes carry the header,
                                // which is sent before stream.Read overwrites the same buffer with
                                // the chunk data.
                                byte[] lengthByte = BitConverter.GetBytes(readLength + 1);
                                lengthByte = BigEndianBitConverter.ReverseBytes(lengthByte, 0, 4);
                                System.Array.Copy(lengthByte, buffer, lengthByte.Length);
                                buffer[4] = CODE_FILE_DATA;

                                if (!SendRaw(buffer, 5))
                                {
                                    return isSuccess;
                                }
                                else
                                {
                                    int bytes = stream.Read(buffer, 0, readLength);
                                    // A read that returns nothing stops the stream early and
                                    // records the last Win32 error, which leads to the error frame
                                    // below.
                                    if (bytes <= 0)
                                    {
                                        errcode = Marshal.GetLastWin32Error();
                                        break;//跳出循环
                                    }
                                    if (!SendRaw(buffer, bytes))
                                    {
                                        return isSuccess;
                                    }
                                    pos += bytes;
                                }
                            }//while (pos < fsize) 
                            if (pos >= total)
                            {
                                stream.Close();
                                errcode = 0;
                            }
                        }//using
                    }
                }


                if (errcode == 0)
                {
                    isSuccess = true;
                    errDict = null;
                    readLength = 1;
                    byte[] lengthByte = BitConverter.GetBytes(readLength);
                    lengthByte = BigEndianBitConverter.ReverseBytes(lengthByte, 0, 4);
                    System.Array.Copy(lengthByte, buffer, lengthByte.Length);
                    buffer[4] = CODE_SUCCESS;
                    SendRaw(buffer, 5);

                }
                else
                {
                    // Error frame: the Win32 message text in UTF-8 follows CODE_ERROR_LOCAL, with
                    // length equal to text plus one. The same text and the mapped code are stored
                    // in errDict for the multi-status reply.
                    string errdesc = new Win32Exception(errcode).Message;
                    byte[] errdescbyte = Encoding.UTF8.GetBytes(errdesc);
                    errDict = new Dictionary<string, Object>();
                    this.mb2_multi_status_add_file_error(ref errDict, path, errno_to_device_error(errcode), errdesc);
                    readLength = errdescbyte.Length;
                    byte[] lengthByte = BitConverter.GetBytes(readLength + 1);
                    lengthByte = BigEndianBitConverter.ReverseBytes(lengthByte, 0, 4);
                    System.Array.Copy(lengthByte, buffer, lengthByte.Length);
                    buffer[4] = CODE_ERROR_LOCAL;
                    int poslen = 5;
                    System.Array.Copy(errdescbyte, 0, buffer, 5, errdescbyte.Length);
                    poslen += readLength;

                    if (!SendRaw(buffer, poslen))
                    {
                        LogMessager.WriteDebug("Send error failed!");
                    }
                }
            }//SendRawData
            return isSuccess;
        }


        /// <summary>
        /// 接收设备发来的文件并写入本地备份目录
        /// </summary>
        /// <param name="message"></param>
        /// <param name="backupdir"></param>
        private int mb2_handle_receive_files(List<Object> message, string backupdir)
        {
            // Answers DLMessageUploadFiles by reading files from the raw stream until an empty
            // name, a short read, QuitFlag or a manual stop. Each file brings two length-prefixed
            // names, the second giving its path under backupdir, then frames of a 4-byte length
            // and a code byte. Each local copy is replaced, but data is written only when
            // CheckBackupType accepts a name, so rejected files stay empty.
            if (message == null || message.Count < 4 || string.IsNullOrEmpty(backupdir))
            {
                return 0;
            }

            long current_count = 0;
            long current_size = 0;
            long total_size = 0;
            long file_size = 0;

            int r;
            int blocksize = 32768;
            int length = 0;
            int file_count = 0;

            string filename = null;
            string devicefilename = null;
            string localfilename = null;

            byte[] node;

            byte code = CODE_SUCCESS;
            byte lastcode = CODE_SUCCESS;

            // message[3] carries the total size the device expects to send; here it only decides
            // whether a console line is printed.
            object totalSize = message[3];
            if (totalSize != null)
            {
                total_size = Convert.ToInt64(totalSize);
            }
            if (total_size > 0)
            {
                Console.WriteLine("Receiving files");
            }

            while (true)
            {
                if (this._isStopService)
                {
                    break;
                }

                if (this.QuitFlag)
                {
                    break;
                }
                filename = this.mb2_receive_filename();
                if (string.IsNullOrEmpty(filename))
                {
                    break;//退出循环
                }

                devicefilename = this.mb2_receive_filename();
                if (string.IsNullOrEmpty(devicefilename))
                {
                    break;//退出循环
                }

                localfilename = Path.Combine(backupdir, devicefilename.Replace('/', Path.DirectorySeparatorChar));

                bool isBackBool = false;
                if (this.CheckBackupType(this._backupTypeEnum, filename) || this.CheckBackupType(this._backupTypeEnum, localfilename))
                {
                    isBackBool = true;
                }

                // Example header: bytes 00 00 80 01 followed by 0C mean a data frame of 32769
                // bytes counting the code, so 32768 data bytes follow.
                node = ReceiveRaw(4);
                if (node == null || node.Length != 4)
                {
                    LogMessager.WriteDebug("ERROR: Could not receive code length!");
                    break;//退出循环
                }
                length = BitConverter.ToInt32(this.ReByte(node), 0);
                node = null;

                lastcode = code;
                code = CODE_SUCCESS;
                byte[] _code = this.ReceiveRaw(1);
                if (_code == null || _code.Length != 1)
                {
                    LogMessager.WriteDebug("ERROR: Could not receive code!");
                    break;//退出循环
                }
                code = _code[0];
                switch (code)
                {
                    case CODE_SUCCESS:
                        break;
                    case CODE_FILE_DATA:
                        break;
                    case CODE_ERROR_REMOTE:
                        break;
                    default:
                        LogMessager.WriteDebug(string.Format("Found new flag {0}", code.ToString("X2")));
                        break;
                }

                // A local file that cannot be deleted ends the whole batch, not just that one
                // file.
                try
                {
                    if (File.Exists(localfilename))
                    {
                        File.Delete(localfilename);
                    }
                }
                catch
                {
                    LogMessager.WriteDebug("ERROR: delete file error, file name:" + localfilename);
                    break;
                }

                // FileMode.OpenOrCreate on a file that was just deleted starts empty, so no bytes
                // from an earlier copy remain.
                Stream fs = new FileStream(localfilename, FileMode.OpenOrCreate);
                try
                {
                    if (fs != null)
                    {
                        while (fs != null && code == CODE_FILE_DATA)
                        {
                            if (this._isStopService)
                            {
                                break;//退出循环
                            }
                            // Reads the frame's payload of length minus one bytes in blocks of at
                            // most 32768, so a frame of 70001 reads 32768, 32768 and 4464 bytes. A
                            // short or stopped read leaves current_count below current_size, and
                            // that frame is then not added to the size counters.
                            current_size = length - 1;
                            current_count = 0;
                            while (current_count < current_size)
                            {
                                if ((current_size - current_count) < blocksize)
                                {
                                    r = (int)(current_size - current_count);
                                }
                                else
                                {
                                    r = blocksize;
                                }
                                byte[] buffer = this.ReceiveRaw(r);
                                if (this._isStopService)
                                {
                                    break;
                                }
                                if (buffer == null || buffer.Length == 0)
                                {
                                    break;
                                }
                                if (isBackBool)
                                {
                                    fs.Write(buffer, 0, buffer.Length);
                                }
                                current_count += buffer.Length;
                            }
                            if (current_count == current_size)
                            {
                                if (isBackBool)
                                {
                                    this._backupTotalSize += current_size;
                                }
                                file_size += current_size;
                            }
                            if (QuitFlag)
                            {
                                break;
                            }
                            length = 0;
                            // The next frame header is read here. A missing header or a length of
                            // zero or below ends this file, and any code other than CODE_FILE_DATA
                            // leaves the data loop.
                            node = ReceiveRaw(4);
                            if (node == null || node.Length != 4)
                            {
                                break;
                            }
                            length = BitConverter.ToInt32(this.ReByte(node), 0);
                            if (length <= 0)
                            {
                                break;//退出循环
                            }
                            lastcode = code;
                            byte[] codebtye = this.ReceiveRaw(1);
                            if (codebtye == null)
                            {
                                break;
                            }
                            code = codebtye[0];
                        }
                        fs.Close();

                        file_count++;
                    }
                    else
                    {
                        LogMessager.WriteDebug(
                            string.Format("Error opening '{0}' for writing: {1}",
                            localfilename, (new Win32Exception(Marshal.GetLastWin32Error())).Message));
                    }

                    // A zero length means the stream ended inside this file, so the batch stops. A
                    // remote error frame's text, length minus one bytes of UTF-8, is consumed and
                    // logged only if the previous frame was not a data frame. The loop then moves
                    // on to the next file.
                    if (length == 0)
                    {
                        break;//退出循环
                    }
                    if (code == CODE_ERROR_REMOTE)
                    {
                        byte[] namebyte = this.ReceiveRaw(length - 1);
                        if (lastcode != CODE_FILE_DATA && namebyte != null && namebyte.Length > 0)
                        {
                            string desc = Encoding.UTF8.GetString(namebyte);
                            LogMessager.WriteDebug(string.Format("Received an error message from device: {0}.", desc));
                        }
                        length = 0;
                        namebyte = null;
                    }
                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Dispose();
                    }
                }
            }

            // If the loop stopped with an unread payload (length above 1), that payload is read
            // and dropped, and the partly written file is deleted. A status 0 reply is sent for
            // the batch in every case.
            this._totalFileSize += file_size;
            if ((length - 1) > 0)
            {
                LogMessager.WriteDebug("Discarding current data hunk.");
                this.ReceiveRaw(length - 1);
                try
                {
                    if (File.Exists(localfilename))
                    {
                        File.Delete(localfilename);
                    }
                }
                catch (Exception exc)
                {
                    LogMessager.WriteInfo("discarding exception:" + exc.Message);
                }
            }

            Dictionary<string, Object> node_dict = new Dictionary<string, Object>();
            this.mobilebackup2_send_status_response(0, null, node_dict);


            // Only the batch's last local name is checked. When it contains Manifest.plist,
            // ManifestPlistEvent gets its path and the return value becomes -10 instead of the
            // file count, which MobileBackup2 still adds to a_done.
            if (!string.IsNullOrEmpty(localfilename))
            {
                if (localfilename.Contains("Manifest.plist"))
                {
                    if (ManifestPlistEvent != null)
                    {
                        ManifestPlistEvent(localfilename);
                    }
                    file_count = -10;
                }
            }
            node_dict = null;
            return file_count;
        }

        /// <summary>
        /// Reads one name from the raw stream: a 4-byte big-endian length, then that many UTF-8
        /// bytes, so 00 00 00 0A followed by ten bytes yields a ten-byte name. It returns null for
        /// a length of 0 (the end of the list), a length above 4096, a short or failed read, or
        /// QuitFlag already true. The loop body runs at most once.
        /// </summary>
        private string mb2_receive_filename()
        {
            string filename = null;
            while (!this.QuitFlag)
            {
                byte[] filenamebyte = this.ReceiveRaw(4);
                if (filenamebyte != null)
                {
                    int curlen = 0;
                    curlen = BitConverter.ToInt32(this.ReByte(filenamebyte), 0);

                    if (curlen == 0 && filenamebyte.Length == 4) // A zero length followed by no more data means last file received
                    {
                        return null;
                    }
                    if (curlen > 4096)
                    {
                        LogMessager.WriteDebug(String.Format("ERROR: Too large filename length ({0})", curlen));
                        return null;
                    }

                    var filenamebyte2 = this.ReceiveRaw(curlen);
                    if (filenamebyte2 == null || filenamebyte2.Length != curlen)
                    {
                        LogMessager.WriteDebug("ERROR: could not read filename.");
                        return null;
                    }
                    filename = Encoding.UTF8.GetString(filenamebyte2);
                    break;
                }
                else
                {
                    return null;
                }
            }
            return filename;
        }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="message"></param>
        /// <param name="backupDir"></param>
        private void mb2_handle_list_directory(List<Object> message, string backupDir)
        {
            // Answers DLContentsOfDirectory. message[1] names a folder relative to backupDir, and
            // the reply maps each entry name to DLFileType, DLFileSize and DLFileModificationDate.
            // Folders report size 0, and a missing folder gives an empty map, still with status 0.
            // A malformed message gets no reply at all.
            if (message == null || message.Count < 2 || string.IsNullOrEmpty(backupDir))
            {
                return;
            }
            object node_tmp = message[1];
            string dirname = null;
            if (node_tmp != null && node_tmp is string)
            {
                dirname = (string)node_tmp;
            }
            if (string.IsNullOrEmpty(dirname))
            {
                LogMessager.WriteDebug("ERROR: Malformed DLContentsOfDirectory message.");
                return;
            }

            string path = "";
            List<string> paths = new List<string>();
            path = Path.Combine(backupDir, dirname.Replace('/', Path.DirectorySeparatorChar));
            paths.Add(path);
            // path exists and is a directory, try to open it 
            Dictionary<string, Object> result_dict = new Dictionary<string, Object>();
            // paths holds just the one folder. A name already present in result_dict is skipped,
            // so it keeps its first entry.
            for (int i = 0; i < paths.Count; i++)
            {
                FileSystemInfo fsi = new DirectoryInfo(paths[i]);
                if (fsi.Exists)
                {
                    DirectoryInfo direInfo = fsi as DirectoryInfo;
                    if (direInfo != null)
                    {
                        FileSystemInfo[] filesystems = direInfo.GetFileSystemInfos();
                        foreach (FileSystemInfo item in filesystems)
                        {
                            if (item.Name == "." || item.Name == "..") continue;
                            if (result_dict.ContainsKey(item.Name))
                            {
                                continue;
                            }
                            Dictionary<string, Object> fileNode = new Dictionary<string, Object>();

                            string file_type = null;
                            long file_size = 0;
                            FileInfo fileInfo = item as FileInfo;
                            if (fileInfo != null)
                            {
                                file_type = "DLFileTypeRegular";
                                file_size = fileInfo.Length;
                            }
                            else if (item as DirectoryInfo != null)
                            {
                                file_type = "DLFileTypeDirectory";
                            }
                            else
                            {
                                file_type = "DLFileTypeUnknown";
                            }

                            fileNode["DLFileType"] = file_type;
                            fileNode["DLFileSize"] = file_size;
                            fileNode["DLFileModificationDate"] = item.LastWriteTime;

                            result_dict[item.Name] = fileNode;
                        }
                    }
                }
            }
            this.mobilebackup2_send_status_response(0, null, result_dict);
        }

        /// <summary>
        /// 处理恢复备份目录中生成新目录  成功返回0,失败返回错误码
        /// </summary>
        /// <param name="message"></param>
        /// <param name="backupDir"></param>
        private void mb2_handle_make_directory(List<Object> message, string backupDir)
        {
            // Answers DLMessageCreateDirectory by creating message[1] under backupDir, along with
            // any missing parent folders. An exception turns the last Win32 error and its text
            // into the status reply, and the payload is sent as the empty placeholder.
            if (message.Count < 2 || string.IsNullOrEmpty(backupDir))
            {
                return;
            }
            string dirname = null;
            int err = 0;
            string errdesc = null;

            object node_tmp = message[1];
            if (node_tmp != null && node_tmp is string)
            {
                dirname = (string)node_tmp;
            }
            string newpath = Path.Combine(backupDir, dirname.Replace('/', Path.DirectorySeparatorChar));
            // Build absolute path to the new directory and create it.
            try
            {
                Directory.CreateDirectory(newpath);
            }
            catch (Exception)
            {
                err = Marshal.GetLastWin32Error();
                errdesc = new Win32Exception(err).Message;
            }

            this.mobilebackup2_send_status_response(err, errdesc, null);
        }

        /// <summary>
        /// 设置当前进度
        /// </summary>
        /// <param name="message"></param>
        /// <param name="identifier"></param>
        private void mb2_set_overall_progress_from_message(List<Object> message, string identifier)
        {
            // Reports device progress only when it rises. A value is raised only if it is positive
            // and above lastProgress, and it is rounded to four places first. For example, the
            // sequence 12.5, 12.4, 30.123456 raises 12.5 and 30.1235 and drops 12.4.
            double pv = GetBackupProgress(message);
            if (pv > 0)
            {
                if (pv > this.lastProgress)
                {
                    pv = Math.Round(pv, 4);
                    Debug.WriteLine(string.Format("current Time:{0},backup progress:{1}", DateTime.Now.ToString("HH:mm:ss.fff"), pv));
                    this.lastProgress = pv;
                    if (this.ProgressValueEvent != null)
                    {
                        this.ProgressValueEvent(pv);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first double in the list that is greater than zero. When none is positive,
        /// it returns 0 or the last non-positive double it saw, which the caller ignores. The
        /// message name at index 0 is a string and never matches.
        /// </summary>
        private double GetBackupProgress(List<Object> message)
        {
            double pv = 0.0;
            foreach (object _prg in message)
            {
                if (_prg is double)
                {
                    pv = (double)_prg;
                    if (pv > 0)
                    {
                        break;
                    }
                }
            }
            return pv;
        }

        /// <summary>
        /// Adds an entry mapping path to DLFileErrorString and DLFileErrorCode, replacing any
        /// earlier entry for the same path; a null map is left untouched.
        /// </summary>
        private void mb2_multi_status_add_file_error(ref Dictionary<string, Object> status_dict, string path, int errorCode, string errorMessage)
        {
            if (status_dict == null)
            {
                return;
            }
            Dictionary<string, Object> dict = new Dictionary<string, Object>();
            dict["DLFileErrorString"] = errorMessage;
            dict["DLFileErrorCode"] = errorCode;
            status_dict[path] = dict;
        }


        /// <summary>
        /// Returns &lt;application data&gt;\Apple Computer\MobileSync, or an empty string when that
        /// folder path cannot be read; cloud mode builds its folder from this result.
        /// </summary>
        public string GetiTunesBackupDirectory()
        {
            string iTunesPath = "";
            string ApplicationDataPath = "";
            try
            { ApplicationDataPath = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData); }
            catch (Exception)
            { ApplicationDataPath = ""; }
            if (!string.IsNullOrEmpty(ApplicationDataPath))
            {
                iTunesPath = Path.Combine(ApplicationDataPath, "Apple Computer\\MobileSync");
            }
            return iTunesPath;
        }

        /// <summary>
        /// Wraps a payload as the two-element list [DLMessageProcessMessage, payload], the shape
        /// receive_process_message accepts on the way back; a null payload sends nothing and
        /// returns false.
        /// </summary>
        private bool send_dlmsg_to_device(object message)
        {
            if (message == null)
            {
                return false;
            }
            List<Object> dlMessage = new List<object>();
            dlMessage.Add("DLMessageProcessMessage");
            dlMessage.Add(message);
            return this.SendXMLReques(dlMessage);
        }

        /// <summary>
        /// Returns element 0 when it is a string starting with 'DL', otherwise null. For example
        /// ['DLMessagePing'] yields 'DLMessagePing', while ['Hello'] or an empty list yields null.
        /// </summary>
        private string getmessage(List<Object> dlMessage)
        {
            string result = null;
            if (dlMessage.Count < 1)
            {
                return result;
            }
            string first = null;
            object node = dlMessage[0];
            if (node != null && node is string)
            {
                first = (string)node;
            }
            if (!string.IsNullOrEmpty(first) && first.StartsWith("DL"))
            {
                result = first;
            }
            return result;
        }

        /// <summary>
        /// Reads one reply and returns its payload only when the reply is exactly
        /// [DLMessageProcessMessage, payload]; any other reply is still consumed, and null is
        /// returned.
        /// </summary>
        private object receive_process_message()
        {
            object reply = this.ReadXMLReply();
            if (reply == null || !(reply is List<Object>))
            {
                return null;
            }
            List<Object> replyList = reply as List<Object>;
            string messageName = this.getmessage(replyList);
            if (string.IsNullOrEmpty(messageName) || messageName != "DLMessageProcessMessage")
            {
                return null;
            }
            if (replyList.Count != 2)
            {
                return null;
            }
            return replyList[1];
        }

        /// <summary>
        /// Sends Hello with SupportedProtocolVersions set to localVersions and expects a Response
        /// process message. A missing ErrorCode counts as 0, 1 is logged as no common version, and
        /// any nonzero code fails. On success remote_version receives ProtocolVersion, or 0 when
        /// that key is absent.
        /// </summary>
        private bool mobilebackup2_version_exchange(List<Object> localVersions, ref double remote_version)
        {
            Dictionary<string, Object> hello = new Dictionary<string, Object>();
            hello["SupportedProtocolVersions"] = localVersions;
            bool isOk = this.mobilebackup2_send_message("Hello", hello);
            if (!isOk)
            {
                remote_version = 0;
                return isOk;
            }

            Dictionary<string, Object> response = this.internal_mobilebackup2_receive_message("Response");
            if (response == null)
            {
                return false;
            }
            int errorCode = 0;
            if (response.ContainsKey("ErrorCode"))
            {
                errorCode = Convert.ToInt32(response["ErrorCode"]);
            }
            if (errorCode != 0)
            {
                if (errorCode == 1)
                {
                    LogMessager.WriteDebug("ERROR: no common version");
                }
                else
                {
                    LogMessager.WriteDebug("ERROR: reply not ok.");
                }
                return false;
            }
            if (response.ContainsKey("ProtocolVersion"))
            {
                remote_version = Convert.ToDouble(response["ProtocolVersion"]);
            }
            else
            {
                remote_version = 0;
            }
            return true;
        }

        /// <summary>
        /// Returns the process-message dictionary only when its MessageName equals the expected
        /// name. A reply with another name is read and dropped, so the next call sees the message
        /// after it.
        /// </summary>
        private Dictionary<string, Object> internal_mobilebackup2_receive_message(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return null;
            }
            object node = this.receive_process_message();
            if (node == null || !(node is Dictionary<string, Object>))
            {
                return null;
            }
            Dictionary<string, Object> dict = node as Dictionary<string, Object>;
            string messageName = null;
            if (dict.ContainsKey("MessageName"))
            {
                messageName = (string)dict["MessageName"];
            }
            if (!string.IsNullOrEmpty(messageName) && messageName == message)
            {
                return dict;
            }
            return null;
        }

        /// <summary>
        /// Builds a request with TargetIdentifier, an optional SourceIdentifier and Options. It
        /// also copies Password for Unback and CloudBackupState for EnableCloudBackup to the top
        /// level. mobilebackup2_send_message then adds MessageName, and an empty request or target
        /// fails without sending.
        /// </summary>
        private bool mobilebackup2_send_request(string request, string targetUDID, string sourceUDID, object options)
        {
            if (string.IsNullOrEmpty(request) || string.IsNullOrEmpty(targetUDID))
            {
                return false;
            }
            Dictionary<string, Object> dict = new Dictionary<string, Object>();
            dict["TargetIdentifier"] = targetUDID;
            if (!string.IsNullOrEmpty(sourceUDID))
            {
                dict["SourceIdentifier"] = sourceUDID;
            }
            if (options != null)
            {
                dict["Options"] = options;
            }
            Dictionary<string, Object> optionDict = options as Dictionary<string, Object>;
            if (request == "Unback" && optionDict != null)
            {
                if (optionDict.ContainsKey("Password"))
                {
                    dict["Password"] = optionDict["Password"];
                }
            }
            if (request == "EnableCloudBackup" && optionDict != null)
            {
                if (optionDict.ContainsKey("CloudBackupState"))
                {
                    dict["CloudBackupState"] = optionDict["CloudBackupState"];
                }
            }
            return this.mobilebackup2_send_message(request, dict);
        }

        /// <summary>
        /// Sends a process message. When a name is given, MessageName is added to the options
        /// dictionary in place, and options that are not a Dictionary&lt;string, object&gt; are
        /// replaced by a new one holding only the name. Without a name, the options go out
        /// unchanged.
        /// </summary>
        private bool mobilebackup2_send_message(string message, object options)
        {
            if (string.IsNullOrEmpty(message) && options == null)
            {
                return false;
            }
            bool isSend = false;
            if (!string.IsNullOrEmpty(message))
            {
                Dictionary<string, Object> dict = options as Dictionary<string, Object>;
                if (dict == null)
                {
                    dict = new Dictionary<string, Object>();
                }
                dict["MessageName"] = message;
                isSend = this.send_dlmsg_to_device(dict);
            }
            else
            {
                isSend = this.send_dlmsg_to_device(options);
            }
            return isSend;
        }

        /// <summary>
        /// Reads the next reply and returns [reply] or [reply, name]. A failed read or a non-list
        /// reply yields an empty list, which the message loop treats as the end of the exchange.
        /// </summary>
        private List<Object> mobilebackup2_receive_message()
        {
            List<Object> result = new List<object>();
            List<Object> reply = this.ReadXMLReply() as List<Object>;
            if (reply != null)
            {
                result.Add(reply);
                string messageName = this.getmessage(reply);
                if (!string.IsNullOrEmpty(messageName))
                {
                    result.Add(messageName);
                }
            }
            return result;
        }

        /// <summary>
        /// Replies with [DLMessageStatusResponse, code, text, payload]. A missing text or payload
        /// is sent as the literal ___EmptyParameterString___, so the list always has four elements.
        /// </summary>
        private bool mobilebackup2_send_status_response(int statusCode, string status1, object status2)
        {
            List<Object> response = new List<object>();
            response.Add("DLMessageStatusResponse");
            response.Add(statusCode);
            if (!string.IsNullOrEmpty(status1))
            {
                response.Add(status1);
            }
            else
            {
                response.Add("___EmptyParameterString___");
            }
            if (status2 != null)
            {
                response.Add(status2);
            }
            else
            {
                response.Add("___EmptyParameterString___");
            }
            return this.SendXMLReques(response);
        }

        /// <summary>
        /// Reads &lt;path&gt;/&lt;udid&gt;/Status.plist and compares its SnapshotState string with
        /// matches. A missing file, an unreadable plist, or a missing or non-string state gives
        /// false.
        /// </summary>
        private bool mb2_status_check_snapshot_state(string path, string udid, string matches)
        {
            bool isMatch = false;
            string statusPath = Path.Combine(Path.Combine(path, udid), "Status.plist");
            if (File.Exists(statusPath))
            {
                Dictionary<string, Object> status = (Dictionary<string, Object>)PListReadWrite.readPlist(statusPath);
                if (status == null)
                {
                    LogMessager.WriteDebug("Could not read Status.plist!");
                    return isMatch;
                }
                if (status.ContainsKey("SnapshotState"))
                {
                    string state = status["SnapshotState"] as string;
                    if (state != null)
                    {
                        LogMessager.WriteDebug("Backup SnapshotState Result: " + state);
                        if (state == matches)
                        {
                            isMatch = true;
                        }
                    }
                }
            }
            return isMatch;
        }

        /// <summary>
        /// Maps a Win32 error number to the negative code sent to the device: 2 becomes -6, 17
        /// becomes -7, and any other value is negated, so 5 becomes -5 and 0 stays 0.
        /// </summary>
        private int errno_to_device_error(int errno_value)
        {
            int ret;
            switch (errno_value)
            {
                case 2: // ENOENT
                    ret = -6;
                    break;
                case 17: // EEXIST
                    ret = -7;
                    break;
                default:
                    ret = -errno_value;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// 查找当前备份文件夹依赖是否有父级备份文件夹
        /// </summary>
        private List<Object> InsertAllParentsID(string ParentName)
        {
            // Returns ParentName followed by the PreviousBackupIDList entries from
            // <_backupPath>/<ParentName>/info.plist, or just ParentName when the plist has no such
            // list.
            List<Object> ParentList = new List<Object>();
            ParentList.Add(ParentName);
            string path = System.IO.Path.Combine(_backupPath, ParentName, "info.plist");

            Dictionary<string, Object> InfoPlistDic = PListReadWrite.readPlist(path) as Dictionary<string, Object>;
            if (InfoPlistDic != null && InfoPlistDic.Count != 0 && InfoPlistDic.ContainsKey("PreviousBackupIDList"))
            {
                List<Object> ParentsID = InfoPlistDic["PreviousBackupIDList"] as List<Object>;
                if (ParentsID != null && ParentsID.Count() > 0)
                {
                    ParentList.AddRange(ParentsID);
                }

            }

            return ParentList;
        }

        /// <summary>
        /// Reads up to three book data files from the device into InfoPlistDic, each under its own
        /// key, skipping any file the device does not have.
        /// </summary>
        private void GetiBooksData(Dictionary<string, Object> InfoPlistDic)
        {
            string BackUpBookPath = "/Books/iBooksData.plist";
            string BackUpBookPath2 = "/Books/iBooksData2.plist";
            string BackUpBookPath3 = "/Books/iBooksData3.plist";

            CreateBookPlistContent(BackUpBookPath, "iBooks Data", InfoPlistDic);
            CreateBookPlistContent(BackUpBookPath2, "iBooks Data 2", InfoPlistDic);
            CreateBookPlistContent(BackUpBookPath3, "iBooks Data 3", InfoPlistDic);

        }

        /// <summary>
        /// Reads a whole device file through iDeviceFile and stores the bytes returned by
        /// CreateCFData under KeyName. Dictionary.Add throws if KeyName is already present; that,
        /// like any read failure, is caught and logged, and the dictionary is left unchanged.
        /// </summary>
        private void CreateBookPlistContent(string BackUpBookPath, string KeyName, Dictionary<string, Object> InfoPlistDic)
        {
            if (this._iphone != null && this._iphone.ItemExists(BackUpBookPath))
            {
                try
                {
                    Stream streanm = new iDeviceFile(this._iphone, BackUpBookPath, OpenMode.ReadWrite);
                    if (streanm != null)
                    {
                        byte[] bookbtye = new byte[(int)streanm.Length];
                        streanm.Read(bookbtye, 0, bookbtye.Length);
                        streanm.Close();
                        byte[] data = this._iphone.CreateCFData(bookbtye);
                        if (data != null && data.Length > 0)
                        {
                            InfoPlistDic.Add(KeyName, data);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
                }
            }
        }

        /// <summary>
        /// Reads six fixed files from /iTunes_Control/iTunes/ into a nested dictionary keyed by
        /// file name. The nested dictionary is added to InfoPlistDic as 'iTunes Files' only when at
        /// least one file was read.
        /// </summary>
        private void GetiTunesFiles(Dictionary<string, Object> InfoPlistDic)
        {
            Dictionary<string, Object> DeviceiTunesDic = new Dictionary<string, Object>();
            if (this._iphone != null)
            {
                string dpath = "/iTunes_Control/iTunes/";
                // dpath ends with '/', so Path.Combine appends each name directly and the device
                // path keeps its forward slashes.
                string BackUpPath1 = Path.Combine(dpath, "IC-Info.sidv");
                this.CreateiTunesFilesData(BackUpPath1, DeviceiTunesDic, "IC-Info.sidv");
                LogMessager.WriteInfo("IC-Info.sidv File End");
                string BackUpPath2 = Path.Combine(dpath, "PhotosFolderAlbums");
                this.CreateiTunesFilesData(BackUpPath2, DeviceiTunesDic, "PhotosFolderAlbums");
                LogMessager.WriteInfo("PhotosFolderAlbums File End");
                string BackUpPath3 = Path.Combine(dpath, "PhotosFolderName");
                this.CreateiTunesFilesData(BackUpPath3, DeviceiTunesDic, "PhotosFolderName");
                LogMessager.WriteInfo("PhotosFolderName File End");
                string BackUpPath4 = Path.Combine(dpath, "PhotosFolderPrefs");
                this.CreateiTunesFilesData(BackUpPath4, DeviceiTunesDic, "PhotosFolderPrefs");
                LogMessager.WriteInfo("PhotosFolderPrefs File End");
                string BackUpPath5 = Path.Combine(dpath, "iTunesPrefs");
                this.CreateiTunesFilesData(BackUpPath5, DeviceiTunesDic, "iTunesPrefs");
                LogMessager.WriteInfo("iTunesPrefs File End");
                string BackUpPath6 = Path.Combine(dpath, "iTunesPrefs.plist");
                this.CreateiTunesFilesData(BackUpPath6, DeviceiTunesDic, "iTunesPrefs.plist");
                LogMessager.WriteInfo("iTunesPrefs.plist File End");

                if (DeviceiTunesDic != null && DeviceiTunesDic.Count > 0)
                {
                    InfoPlistDic.Add("iTunes Files", DeviceiTunesDic);
                }
            }
        }

        private void CreateiTunesFilesData(string BackUpPath, Dictionary<string, Object> iTunesDic, string KeyName)
        {
            // Reads the file the same way as CreateBookPlistContent, but an empty device file is
            // skipped, and the data goes into iTunesDic under KeyName.
            if (this._iphone.ItemExists(BackUpPath))
            {
                try
                {
                    Stream streanm = new iDeviceFile(this._iphone, BackUpPath, OpenMode.ReadWrite);
                    if (streanm != null)
                    {
                        byte[] bookbtye = new byte[(int)streanm.Length];
                        streanm.Read(bookbtye, 0, bookbtye.Length);
                        streanm.Close();
                        if (bookbtye != null && bookbtye.Length > 0)
                        {
                            byte[] data = this._iphone.CreateCFData(bookbtye);

                            if (data != null && data.Length > 0)
                            {
                                iTunesDic.Add(KeyName, data);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
                }
            }
        }


        /// <summary>
        /// 创建备份完成文件 反之  取消备份操作
        /// </summary>
        /// <param name="statusPath"></param>
        /// <param name="isFullBackup"></param>
        /// <returns></returns>
        private bool CreateStatusPlist(string statusPath, bool isFullBackup)
        {
            // Writes a fresh Status.plist with a new 32-digit UUID, the given IsFullBackup value
            // and SnapshotState 'finished', which is the state mb2_status_check_snapshot_state
            // looks for. Any existing file is deleted first. A failure is logged and returns
            // false.
            bool IsTrue = false;
            Dictionary<string, Object> infoPlist = new Dictionary<string, Object>();
            infoPlist["UUID"] = Guid.NewGuid().ToString("N");
            infoPlist["IsFullBackup"] = isFullBackup;
            infoPlist["Version"] = "2.4";
            infoPlist["BackupState"] = "new";
            infoPlist["Date"] = DateTime.Now;
            infoPlist["SnapshotState"] = "finished";

            try
            {
                if (File.Exists(statusPath))
                {
                    File.Delete(statusPath);
                }
                // InsertLineBreaks is set on the PListReadWrite type itself, so it stays on for
                // every later write made through that type.
                PListReadWrite.InsertLineBreaks = true;
                PListReadWrite.writeXml(infoPlist, statusPath);
                IsTrue = true;
            }
            catch (Exception ex)
            {
                LogMessager.WriteInfo(string.Format("Write status.plist failed, reason: {0}", ex.Message));
                IsTrue = false;
            }
            return IsTrue;
        }

        #region Apple Service

        /// <summary>
        /// Send request or other request
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        protected bool SendXMLReques(object message)
        {
            // Serializes a List<Object> or a Dictionary<string, object> to XML and sends it as a
            // 4-byte length followed by the UTF-8 text. Any other object, null included, returns
            // false, and success requires each send to report its full byte count.
            bool isSend = false;
            byte[] messbytes = null;
            if (message != null)
            {
                if (message is List<Object> || message is Dictionary<string, object>)
                {
                    string xmlStr = PListReadWrite.writeXml(message);
                    messbytes = System.Text.Encoding.UTF8.GetBytes(xmlStr);
                }
            }
            if (messbytes != null)
            {
                // The length is converted as a long into eight bytes, and only the first four,
                // after ReverseBytes, are sent as the prefix, so the message length must fit in
                // four bytes.
                long length = messbytes.Length;
                byte[] lenBytes = BitConverter.GetBytes(length);
                lenBytes = BigEndianBitConverter.ReverseBytes(lenBytes, 0, 4);

                int result = DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDServiceConnectionSend(socket_fd, lenBytes, 4);
                if (result == 4)
                {
                    if (DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDServiceConnectionSend(socket_fd, messbytes, messbytes.Length) == length)
                    {
                        isSend = true;
                    }
                    else
                    {
                        isSend = false;
                    }
                }
                else
                {
                    isSend = false;
                }
            }
            return isSend;
        }

        /// <summary>
        /// ptr convert to bytes 
        /// </summary>
        /// <param name="Pointer"></param>
        /// <returns></returns>
        private byte[] ConvertBytes(IntPtr ptr)
        {
            // Copies bytes from native memory up to, but not including, the first zero byte: a
            // pointer to 61 62 00 yields two bytes, and IntPtr.Zero yields null.
            byte[] destByte = null;
            if (ptr != IntPtr.Zero)
            {
                ArrayList list = new ArrayList();
                int offset = 0;
                while (true)
                {
                    Byte currentByte = Marshal.ReadByte(ptr, offset);
                    if (currentByte == 0x00)
                        break;
                    list.Add(currentByte);
                    offset++;
                }
                destByte = (byte[])list.ToArray(typeof(Byte));
            } 
            else
            {
                destByte = null;
            }
            return destByte;
        }

        /// <summary>
        /// Reads one framed plist: a 4-byte length, reversed by ReByte before BitConverter reads
        /// it, then that many bytes parsed by PListReadWrite. Partial receives are joined: a
        /// 1000-byte body arriving as 600 bytes and then 400 bytes is collected in full. A
        /// zero-byte receive stops the joining early, and a failed header, a non-positive length or
        /// a parse failure returns null.
        /// </summary>
        protected object ReadXMLReply()
        {
            object received = null;
            byte[] lenBytes = new byte[4];
            if (DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDServiceConnectionReceive(socket_fd, lenBytes, 4) != 4)
            {
                return null;
            }
            // On a little-endian host, wire bytes 00 00 01 00 are reversed to 00 01 00 00, which
            // read as 256.
            int length = BitConverter.ToInt32(ReByte(lenBytes), 0);
            int length_received = 0;
            if (length > 0)
            {
                byte[] recv_buffer = null;
                try
                {
                    recv_buffer = new byte[length];
                    length_received = DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDServiceConnectionReceive(socket_fd, recv_buffer, length);
                }
                catch
                {
                    recv_buffer = null;
                }
                if (recv_buffer == null)
                {
                    return null;
                }
                if (length_received != length)
                {
                    Debug.WriteLine("----------11111----------");
                    List<byte> bufferbyte = new List<byte>();
                    do
                    {
                        for (int i = 0; i < length_received; i++)
                        {
                            bufferbyte.Add(recv_buffer[i]);
                        }

                        recv_buffer = null;

                        if (length_received == length)
                        {
                            break;
                        }
                        length = length - length_received;
                        recv_buffer = new byte[length];
                        length_received = DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDServiceConnectionReceive(socket_fd, recv_buffer, length);
                    }
                    while (length_received != 0);

                    recv_buffer = bufferbyte.ToArray();
                    bufferbyte.Clear();
                }

                try
                {
                    received = PListReadWrite.readPlist(recv_buffer);
                }
                catch
                {
                    received = null;
                }
                recv_buffer = null;
            }
            return received;
        }


        /// <summary>
        /// Sends data with a 4-byte length prefix built the same way as in SendXMLReques.
        /// mb2_handle_send_file uses it for file names. Null or empty data sends nothing and
        /// returns false.
        /// </summary>
        protected bool SendRawData(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return false;
            }
            bool isSend = false;

            long length = data.Length;
            byte[] lenBytes = BitConverter.GetBytes(length);
            lenBytes = BigEndianBitConverter.ReverseBytes(lenBytes, 0, 4);
            if (DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDServiceConnectionSend(socket_fd, lenBytes, 4) == 4)
            {
                if (DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDServiceConnectionSend(socket_fd, data, length) == length)
                {
                    isSend = true;
                }
                else
                {
                    isSend = false;
                }
            }
            else
            {
                isSend = false;
            }
            return isSend;
        }

        /// <summary>
        /// Raw counterpart of ReadXMLReply: it uses the same framing and the same joining of
        /// partial receives, but returns the bytes unparsed.
        /// </summary>
        protected byte[] ReceiveRawData()
        {
            byte[] received = null;
            byte[] lenBytes = new byte[4];
            if (DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDServiceConnectionReceive(socket_fd, lenBytes, 4) != 4)
            {
                return null;
            }
            int length = BitConverter.ToInt32(ReByte(lenBytes), 0);
            int length_received = 0;
            if (length > 0)
            {
                byte[] recv_buffer = null;
                try
                {
                    recv_buffer = new byte[length];
                    length_received = DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDServiceConnectionReceive(socket_fd, recv_buffer, length);
                }
                catch
                {
                    recv_buffer = null;
                }
                if (recv_buffer == null)
                {
                    return null;
                }
                if (length_received != length)
                {
                    List<byte> bufferbyte = new List<byte>();
                    do
                    {
                        for (int i = 0; i < length_received; i++)
                        {
                            bufferbyte.Add(recv_buffer[i]);
                        }

                        if (length_received == length)
                        {
                            break;
                        }
                        length = length - length_received;
                        recv_buffer = new byte[length];
                        length_received = DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDServiceConnectionReceive(socket_fd, recv_buffer, length);
                    }
                    while (length_received != 0);

                    recv_buffer = bufferbyte.ToArray();
                }
                received = recv_buffer;
            }
            return received;
        }

        /// <summary>
        /// Sends the first length bytes of data with no prefix and returns true only when the whole
        /// count is reported sent. Callers build their own frames, as mb2_handle_send_file does
        /// with its 5-byte headers.
        /// </summary>
        protected bool SendRaw(byte[] data, long length)
        {
            if (data == null || data.Length == 0)
            {
                return false;
            }
            bool isSend = false;
            if (DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDServiceConnectionSend(socket_fd, data, length) == length)
            {
                isSend = true;
            }
            else
            {
                isSend = false;
            }
            return isSend;
        }

        /// <summary>
        /// Reads length bytes, waiting 1 ms before the first receive. Partial receives are joined
        /// until the total is reached, a receive returns 0 or less, or a manual stop is seen, so
        /// the result can be shorter than asked and callers compare its length. Asking for 10 bytes
        /// and getting 4 and then 6 returns all 10. A non-positive length, an exception or a first
        /// receive of 0 bytes returns null.
        /// </summary>
        protected byte[] ReceiveRaw(long length)
        {
            if (length <= 0)
            {
                return null;
            }
            byte[] received = null;
            int length_received = 0;
            try
            {
                received = new byte[length];
                System.Threading.Thread.Sleep(1);
                length_received = DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDServiceConnectionReceive(socket_fd, received, length);
            }
            catch
            {
                received = null;
            }
            if (received == null || received.Length == 0 || length_received == 0)
            {
                return null;
            }
            if (length_received != length)
            {
                List<byte> bufferbyte = new List<byte>();
                do
                {
                    if (length > length_received)
                    {
                        for (int i = 0; i < length_received; i++)
                        {
                            bufferbyte.Add(received[i]);
                        }
                    }
                    else
                    {
                        for (int i = 0; i < length; i++)
                        {
                            bufferbyte.Add(received[i]);
                        }
                    }

                    if (length_received == length)
                    {
                        break;
                    }
                    length = length - length_received; 
                    received = null;
                    if (this._isStopService)
                    {
                        break;
                    }
                    received = new byte[length];
                    length_received = DeviceConnector.iTunes.AppleMobileDeviceAPI.AMDServiceConnectionReceive(socket_fd, received, length);
                }
                while (length_received > 0);


                received = bufferbyte.ToArray();
                bufferbyte.Clear();
                bufferbyte = null;
            } 
            return received;
        }
        /// <summary>
        /// Returns a reversed copy of the bytes, turning the big-endian length headers into the
        /// order BitConverter reads on a little-endian host; for example ab cd becomes cd ab.
        /// </summary>
        private byte[] ReByte(byte[] SourceByte)
        {
            byte[] xres = new byte[SourceByte.Length];
            if (SourceByte != null && SourceByte.Length > 0)
            {
                int i = SourceByte.Length - 1;
                for (int s = 0; s < SourceByte.Length; s++)
                {
                    xres[s] = SourceByte[i];
                    i--;
                }
            }
            return xres;
        }
        /// <summary>
        /// Copies the backup metadata files Manifest.plist, Status.plist, Manifest.mbdb and
        /// Manifest.db from one backup folder to another, with one TryCopyFile call per file.
        /// </summary>
        private void CopyManifestStatuInfo(string sourceBackupPath, string targetBackupPath)
        {
            //Manifest.plist
            string sManifestPlist = System.IO.Path.Combine(sourceBackupPath, "Manifest.plist");
            string tManifestPlist = System.IO.Path.Combine(targetBackupPath, "Manifest.plist");
            ToolsBag.Tool.Tools.TryCopyFile(sManifestPlist, tManifestPlist);

            //Status.plist
            string sStatus = System.IO.Path.Combine(sourceBackupPath, "Status.plist");
            string tStatus = System.IO.Path.Combine(targetBackupPath, "Status.plist");
            ToolsBag.Tool.Tools.TryCopyFile(sStatus, tStatus);


            //Manifest.mbdb
            string sManifestMbdb = System.IO.Path.Combine(sourceBackupPath, "Manifest.mbdb");
            string tManifestMbdb = System.IO.Path.Combine(targetBackupPath, "Manifest.mbdb");
            ToolsBag.Tool.Tools.TryCopyFile(sManifestMbdb, tManifestMbdb);

            //Manifest.db
            string sManifestDb = System.IO.Path.Combine(sourceBackupPath, "Manifest.db");
            string tManifestDb = System.IO.Path.Combine(targetBackupPath, "Manifest.db");
            ToolsBag.Tool.Tools.TryCopyFile(sManifestDb, tManifestDb);
        }
        #endregion
        #region 按类型备份
        /// <summary>
        /// Decides whether a received file belongs in a filtered backup. ALL accepts everything,
        /// and every other type tests its own fixed name fragments in order until one matches. Any
        /// type still accepts names containing Manifest.plist, Manifest.db, Manifest.mbdb,
        /// Status.plist or Info.plist, so a filtered type given '.../Manifest.db' returns true.
        /// Fragment checks are case-sensitive, except those made on the lower-cased name.
        /// </summary>
        public bool CheckBackupType(BackupTypeEnum typeEnum, string fileName)
        {
            bool result = false;
            switch (typeEnum)
            {
                case BackupTypeEnum.ALL://所有
                    result = true;
                    break;
                case BackupTypeEnum.WhatsApp:
                    result = fileName.Contains("ChatStorage.sqlite");
                    if (result)
                    {
                        // _isExistLineDB is set as a side effect whenever the case's first
                        // database name matches, here and in the next case alike.
                        this._isExistLineDB = true;
                    }
                    if (!result)
                    {
                        result = fileName.ToLower().Contains("whatsapp");
                    }
                    //关于Whatapp还需要恢复头像，表情，和聊天记录中的图片、视频、音频、位置信息。
                    if (!result)
                    {
                        result = fileName.Contains("Media/Profile");
                    }
                    if (!result)
                    {
                        result = fileName.Contains("stickers");
                    }
                    if (!result)
                    {
                        result = fileName.Contains("Message/Media");
                    }
                    if (!result)
                    {
                        result = fileName.Contains("Library/Media");
                    }
                    if (!result)
                    {
                        result = fileName.Contains("gif/");
                    }
                    break;
                case BackupTypeEnum.LINE:
                    result = fileName.Contains("Line.sqlite"); //line聊天记录
                    if (result)
                    {
                        this._isExistLineDB = true;
                    }

                    if (!result)
                    {
                        result = fileName.ToLower().Contains("line");
                    }
                    if (!result)
                    {
                        result = fileName.Contains("talk.sqlite");
                    }
                    if (!result)
                    {
                        result = fileName.Contains("P_u");  //line 下载的图片 
                    }
                    if (!result)
                    {
                        result = fileName.Contains("Library/yuki"); //line 图片缓存文件相关
                    }

                    if (!result)
                    {
                        result = fileName.Contains("Library/Application Support/PrivateStore");//表情
                    }
                    if (!result)
                    {
                        result = fileName.Contains("Library/Application Support/PublicStore");//表情
                    }
                    break;
                case BackupTypeEnum.Kik:
                    result = fileName.ToLower().Contains("kiki");
                    break;
                case BackupTypeEnum.Viber:
                    result = fileName.ToLower().Contains("viber");
                    if (!result)
                    {
                        result = fileName.Contains("Photos.sqlite");
                    }
                    if (!result)
                    {
                        result = fileName.Contains("Documents/Attachments");
                    }
                    if (!result)
                    {
                        result = fileName.Contains("Documents/backgroundImages");
                    }
                    if (!result)
                    {
                        result = fileName.Contains("Documents/VoiceMessages");
                    }
                    if (!result)
                    {
                        result = fileName.Contains("Documents/Vibe");
                    }
                    if (!result)
                    {
                        result = fileName.Contains("Documents/UserEngagement");
                    }
                    if (!result)
                    {
                        result = fileName.Contains("Documents/groupCallItems");
                    }
                    if (!result)
                    {
                        result = fileName.Contains("Documents/call_reports");
                    }
                    if (!result)
                    {
                        result = fileName.Contains("Documents/GridMedia");
                    }
                    break;
            }
            if (!result)
            {
                result = fileName.Contains("Manifest.plist");
                if (!result)
                {
                    result = fileName.Contains("Manifest.db");
                }
                if (!result)
                {
                    result = fileName.Contains("Manifest.mbdb");
                }
                if (!result)
                {
                    result = fileName.Contains("Status.plist");
                }
                if (!result)
                {
                    result = fileName.Contains("Info.plist");
                }
            }
            return result;
        }

        #endregion
    }
}
