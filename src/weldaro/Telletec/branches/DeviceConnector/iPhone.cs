/*
 * Finds a phone through AMDeviceNotificationSubscribe. One static callback, subscribed on the
 * first construction, records the first attached device handle and sets a static event that each
 * constructor waits on. Each instance copies that handle, reads the identifier, serial number and
 * iOS version over a short connection, then disconnects. The instance also offers connect and
 * session wrappers, CoreFoundation symbol lookups, a lazily opened AFC connection for path checks,
 * and a CFData round trip. Instances created while one device stays attached share its handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using DeviceConnector.iTunes;

namespace DeviceConnector
{
    /// <summary>
    /// The first phone that Apple's Mobile Device library reports connected
    /// </summary>
    public class iPhone
    {
        /// <summary>
        /// How long, in milliseconds, each construction blocks waiting for a device before giving
        /// up.
        /// </summary>
        const int WaitMilliseconds = 5000;

        /// <summary>
        /// The delegate passed to native code is kept in a static field so the garbage collector
        /// cannot collect it while the subscription lives.
        /// </summary>
        private static AppleMobileDeviceAPI.DeviceNotificationCallback _callback;
        private static IntPtr _connectedDevice = IntPtr.Zero;
        /// <summary>
        /// Stays set while a device is attached, so later constructions return at once; a detach
        /// resets it and makes them wait again.
        /// </summary>
        private static readonly ManualResetEvent _connected = new ManualResetEvent(false);
        private IntPtr _afc = IntPtr.Zero;

        public IntPtr DeviceHandle { get; private set; }
        public string DeviceId { get; private set; }
        public string SerialNumber { get; private set; }
        public string ProductVersion { get; private set; }
        public DeviceBaseInfo DeviceBaseInfo { get; private set; }

        /// <summary>
        /// Waits a few seconds for a phone; DeviceHandle stays zero when none connects
        /// </summary>
        public iPhone()
        {
            this.DeviceBaseInfo = new DeviceBaseInfo();
            // Subscribes only once per process; later instances rely on the callback already
            // registered.
            if (_callback == null)
            {
                _callback = OnDeviceNotification;
                IntPtr notification;
                AppleMobileDeviceAPI.AMDeviceNotificationSubscribe(_callback, 0, 0, IntPtr.Zero, out notification);
            }
            // On timeout the instance keeps a zero handle and null identity strings, which Program
            // checks for.
            if (!_connected.WaitOne(WaitMilliseconds))
            {
                return;
            }
            this.DeviceHandle = _connectedDevice;
            IntPtr identifier = AppleMobileDeviceAPI.AMDeviceCopyDeviceIdentifier(this.DeviceHandle);
            if (identifier != IntPtr.Zero)
            {
                this.DeviceId = iTunesAPI.CFStringToString(identifier);
                // The identifier comes from a Copy call, so its reference belongs to this code and
                // is released after conversion.
                AppleMobileDeviceAPI.CFRelease(identifier.ToInt64());
            }
            // Serial and version are read only when connect returns 0; the disconnect afterwards
            // means later calls must connect again.
            if (this.AMDeviceConnectOrCheck() == 0)
            {
                this.SerialNumber = AppleMobileDeviceAPI.AMDeviceCopyValue(this.DeviceHandle, null, "SerialNumber");
                this.ProductVersion = AppleMobileDeviceAPI.AMDeviceCopyValue(this.DeviceHandle, null, "ProductVersion");
                this.DeviceBaseInfo.ProductVersion = this.ProductVersion;
                this.DeviceDisconnect();
            }
        }

        private static void OnDeviceNotification(ref AppleMobileDeviceAPI.am_device_notification_callback_info info, IntPtr arg)
        {
            // A message of 1 is taken only when no device is held, so a second phone is ignored; a
            // 2 for the held device clears it and resets the event.
            if (info.msg == 1 && _connectedDevice == IntPtr.Zero)
            {
                _connectedDevice = info.dev;
                _connected.Set();
            }
            else if (info.msg == 2 && info.dev == _connectedDevice)
            {
                _connectedDevice = IntPtr.Zero;
                _connected.Reset();
            }
        }

        public int AMDeviceConnectOrCheck()
        {
            return AppleMobileDeviceAPI.AMDeviceConnect(this.DeviceHandle);
        }

        public int AMDeviceStartSession()
        {
            return AppleMobileDeviceAPI.AMDeviceStartSession(this.DeviceHandle);
        }

        public int DeviceStopSession()
        {
            return AppleMobileDeviceAPI.AMDeviceStopSession(this.DeviceHandle);
        }

        public int DeviceDisconnect()
        {
            return AppleMobileDeviceAPI.AMDeviceDisconnect(this.DeviceHandle);
        }

        private static IntPtr CoreFoundationExport(string name)
        {
            // Loads CoreFoundation and returns the export's address, not the value stored there;
            // Load or GetExport throws if the library or symbol is not found.
            IntPtr library = NativeLibrary.Load(iTunesAPI.CoreFoundation, typeof(iPhone).Assembly, null);
            return NativeLibrary.GetExport(library, name);
        }

        /// <summary>
        /// The address of CoreFoundation's kCFBooleanTrue variable
        /// </summary>
        public IntPtr GetkCFBooleanTrue()
        {
            return CoreFoundationExport("kCFBooleanTrue");
        }

        public unsafe void* GetkCFTypeDictionaryKeyCallBacks()
        {
            // A pointer to the callbacks structure, which is the form CFDictionaryCreateMutable
            // takes for its key and value callbacks.
            return (void*)CoreFoundationExport("kCFTypeDictionaryKeyCallBacks");
        }

        public unsafe void* GetkCFTypeDictionaryValueCallBacks()
        {
            return (void*)CoreFoundationExport("kCFTypeDictionaryValueCallBacks");
        }

        /// <summary>
        /// The phone's AFC connection, opened on first use
        /// </summary>
        internal IntPtr AFCConnection
        {
            get
            {
                // Short-circuit order runs connect, then session start, then service start. If any
                // step fails _afc stays zero and the next read retries; once open, the connection
                // is reused. The service-name CFString is released and the session stopped whether
                // or not the service started.
                if (this._afc == IntPtr.Zero && this.AMDeviceConnectOrCheck() == 0 && this.AMDeviceStartSession() == 0)
                {
                    IntPtr service = iTunesAPI.StringToCFString("com.apple.afc");
                    IntPtr handle;
                    if (AppleMobileDeviceAPI.AMDeviceStartService(this.DeviceHandle, service, out handle, IntPtr.Zero) == 0)
                    {
                        AppleMobileDeviceAPI.AFCConnectionOpen(handle, 0, out this._afc);
                    }
                    AppleMobileDeviceAPI.CFRelease(service.ToInt64());
                    this.DeviceStopSession();
                }
                return this._afc;
            }
        }

        public bool ItemExists(string path)
        {
            IntPtr info;
            // Any nonzero status from AFCFileInfoOpen counts as the path not existing.
            return AppleMobileDeviceAPI.AFCFileInfoOpen(this.AFCConnection, path, out info) == 0;
        }

        /// <summary>
        /// The bytes as a CoreFoundation CFData holds them
        /// </summary>
        public byte[] CreateCFData(byte[] bytes)
        {
            // The length is passed as a pointer-sized count; a failed creation returns null.
            // Otherwise the bytes are copied out and the CFData is released, so 3 bytes in give 3
            // bytes back.
            IntPtr data = iTunesAPI.CFDataCreate(IntPtr.Zero, bytes, new IntPtr(bytes.Length));
            if (data == IntPtr.Zero)
            {
                return null;
            }
            byte[] result = new byte[iTunesAPI.CFDataGetLength(data).ToInt64()];
            Marshal.Copy(iTunesAPI.CFDataGetBytePtr(data), result, 0, result.Length);
            AppleMobileDeviceAPI.CFRelease(data.ToInt64());
            return result;
        }
    }
}
