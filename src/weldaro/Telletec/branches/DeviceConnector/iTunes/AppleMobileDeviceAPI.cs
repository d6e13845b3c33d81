/*
 * Declares cdecl imports from Apple's Mobile Device library for device notification, connection,
 * pairing, sessions, services, service I/O and AFC files. Two managed wrappers convert .NET
 * strings to CFStrings, call the raw entry points and release each CF object they create or
 * receive. Device, service and AFC handles travel as IntPtr, while service connections used by
 * Send and Receive travel as long.
 */
using System;
using System.Runtime.InteropServices;

namespace DeviceConnector.iTunes
{
    /// <summary>
    /// The binding to Apple's Mobile Device library (iTunesMobileDevice)
    /// </summary>
    public static class AppleMobileDeviceAPI
    {
        /// <summary>
        /// A name without an extension; the runtime's native library probing adds the platform
        /// suffix.
        /// </summary>
        const string MobileDevice = "iTunesMobileDevice";

        /// <summary>
        /// Sequential layout mirrors the native structure, with the device pointer first, then the
        /// message code, then the subscription; the field order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct am_device_notification_callback_info
        {
            public IntPtr dev;
            public uint msg;
            public IntPtr subscription;
        }

        /// <summary>
        /// The calling convention must match the native caller; the delegate instance has to stay
        /// referenced for as long as it may be called.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void DeviceNotificationCallback(ref am_device_notification_callback_info info, IntPtr arg);

        [DllImport(MobileDevice, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int AMDeviceNotificationSubscribe(DeviceNotificationCallback callback, uint unused0, uint unused1, IntPtr arg, out IntPtr notification);

        [DllImport(MobileDevice, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr AMDeviceCopyDeviceIdentifier(IntPtr device);

        [DllImport(MobileDevice, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int AMDeviceConnect(IntPtr device);

        [DllImport(MobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AMDeviceDisconnect(IntPtr device);

        [DllImport(MobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AMDeviceIsPaired(IntPtr device);

        [DllImport(MobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AMDevicePair(IntPtr device);

        [DllImport(MobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AMDeviceValidatePairing(IntPtr device);

        [DllImport(MobileDevice, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int AMDeviceStartSession(IntPtr device);

        [DllImport(MobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AMDeviceStopSession(IntPtr device);

        /// <summary>
        /// The raw entry point takes CFString references; it is private, so callers go through the
        /// string wrapper below, which converts and releases them.
        /// </summary>
        [DllImport(MobileDevice, CallingConvention = CallingConvention.Cdecl, EntryPoint = "AMDeviceCopyValue")]
        static extern IntPtr AMDeviceCopyValueRef(IntPtr device, IntPtr domain, IntPtr key);

        [DllImport(MobileDevice, CallingConvention = CallingConvention.Cdecl, EntryPoint = "AMDeviceSecureStartService")]
        static extern int AMDeviceSecureStartServiceRef(IntPtr device, IntPtr service, IntPtr options, out IntPtr connection);

        /// <summary>
        /// The connection is the long value that AMDeviceSecureStartService writes through its ref
        /// parameter.
        /// </summary>
        [DllImport(MobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AMDServiceConnectionSend(long connection, byte[] buffer, long length);

        [DllImport(MobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AMDServiceConnectionReceive(long connection, byte[] buffer, long length);

        [DllImport(MobileDevice, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AMDServiceConnectionInvalidate(IntPtr connection);

        [DllImport(MobileDevice, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int AMDeviceStartService(IntPtr device, IntPtr service, out IntPtr handle, IntPtr unused);

        [DllImport(MobileDevice, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int AFCConnectionOpen(IntPtr handle, uint timeout, out IntPtr afc);

        [DllImport(MobileDevice, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int AFCFileInfoOpen(IntPtr afc, string path, out IntPtr info);

        [DllImport(MobileDevice, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int AFCFileRefOpen(IntPtr afc, string path, ulong mode, out ulong file);

        /// <summary>
        /// The length is in-out: it gives the buffer size, and the native call sets it to the byte
        /// count read.
        /// </summary>
        [DllImport(MobileDevice, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int AFCFileRefRead(IntPtr afc, ulong file, byte[] buffer, ref uint length);

        [DllImport(MobileDevice, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int AFCFileRefSeek(IntPtr afc, ulong file, long offset, ulong whence);

        [DllImport(MobileDevice, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int AFCFileRefTell(IntPtr afc, ulong file, out ulong offset);

        [DllImport(MobileDevice, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int AFCFileRefClose(IntPtr afc, ulong file);

        /// <summary>
        /// Callers pass the pointer widened with ToInt64.
        /// </summary>
        [DllImport(iTunesAPI.CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
        public static extern void CFRelease(long value);

        /// <summary>
        /// Starts the named service on the device; connection is the service connection on success (0)
        /// </summary>
        public static int AMDeviceSecureStartService(IntPtr device, string service, IntPtr options, ref long connection)
        {
            IntPtr serviceRef = iTunesAPI.StringToCFString(service);
            IntPtr handle;
            int result = AMDeviceSecureStartServiceRef(device, serviceRef, options, out handle);
            // The CFString is released right after the call, on success and on failure alike.
            CFRelease(serviceRef.ToInt64());
            if (result == 0)
            {
                // The connection is written only on success; on failure the caller's value is left
                // as it was.
                connection = handle.ToInt64();
            }
            return result;
        }

        /// <summary>
        /// The value's text for a CFString, "1" or "0" for a CFBoolean, else null
        /// </summary>
        public static string AMDeviceCopyValue(IntPtr device, string domain, string key)
        {
            // A null domain is passed as a zero pointer instead of a CFString.
            IntPtr domainRef = domain == null ? IntPtr.Zero : iTunesAPI.StringToCFString(domain);
            IntPtr keyRef = iTunesAPI.StringToCFString(key);
            IntPtr value = AMDeviceCopyValueRef(device, domainRef, keyRef);
            if (domainRef != IntPtr.Zero)
            {
                // Domain and key are released before the result is examined, since only the
                // returned value is still needed.
                CFRelease(domainRef.ToInt64());
            }
            CFRelease(keyRef.ToInt64());
            if (value == IntPtr.Zero)
            {
                return null;
            }
            string text = null;
            // The type ID picks the conversion; for example, a CFBoolean true gives "1", and a
            // CFNumber matches neither test and yields null.
            IntPtr type = iTunesAPI.CFGetTypeID(value);
            if (type == iTunesAPI.CFStringGetTypeID())
            {
                text = iTunesAPI.CFStringToString(value);
            }
            else if (type == iTunesAPI.CFBooleanGetTypeID())
            {
                text = iTunesAPI.CFBooleanGetValue(value) != 0 ? "1" : "0";
            }
            // The copied value is released for every type, including those that produce null.
            CFRelease(value.ToInt64());
            return text;
        }
    }
}
