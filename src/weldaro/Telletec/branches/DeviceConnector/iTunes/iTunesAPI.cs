/*
 * Declares CoreFoundation imports for dictionaries, strings, type IDs, booleans and data. It
 * converts between .NET strings and CFStrings through UTF-8: StringToCFString returns a new
 * CFString that the caller must release, and CFStringToString copies the text out through a
 * fixed-size buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DeviceConnector.iTunes
{
    /// <summary>
    /// The CoreFoundation calls of the binding
    /// </summary>
    public static class iTunesAPI
    {
        internal const string CoreFoundation = "CoreFoundation";
        /// <summary>
        /// CoreFoundation's kCFStringEncodingUTF8 value, used in both directions so the bytes
        /// agree.
        /// </summary>
        const uint kCFStringEncodingUTF8 = 0x08000100;

        [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe IntPtr CFDictionaryCreateMutable(IntPtr allocator, IntPtr capacity, void* keyCallBacks, void* valueCallBacks);

        [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe void CFDictionarySetValue(void* dictionary, void* key, void* value);

        [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr CFStringCreateWithCString(IntPtr allocator, byte[] text, uint encoding);

        [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
        static extern int CFStringGetCString(IntPtr text, byte[] buffer, IntPtr size, uint encoding);

        [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CFGetTypeID(IntPtr value);

        [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CFStringGetTypeID();

        [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CFBooleanGetTypeID();

        [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int CFBooleanGetValue(IntPtr value);

        [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CFDataCreate(IntPtr allocator, byte[] bytes, IntPtr length);

        [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CFDataGetBytePtr(IntPtr data);

        [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CFDataGetLength(IntPtr data);

        public static IntPtr StringToCFString(string value)
        {
            // A NUL terminator is appended because the C-string call reads up to the first zero
            // byte, so a .NET string holding "\0" is cut there.
            return CFStringCreateWithCString(IntPtr.Zero, Encoding.UTF8.GetBytes(value + "\0"), kCFStringEncodingUTF8);
        }

        internal static string CFStringToString(IntPtr value)
        {
            // Text whose UTF-8 form plus terminator exceeds 4096 bytes makes CFStringGetCString
            // return 0, and null is returned.
            byte[] buffer = new byte[4096];
            if (CFStringGetCString(value, buffer, new IntPtr(buffer.Length), kCFStringEncodingUTF8) == 0)
            {
                return null;
            }
            // The terminator's index is the text length; for example "abc" fills 61 62 63 00, and
            // index 3 decodes "abc".
            return Encoding.UTF8.GetString(buffer, 0, Array.IndexOf(buffer, (byte)0));
        }
    }
}
