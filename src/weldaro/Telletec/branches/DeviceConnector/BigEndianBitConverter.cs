using System;

namespace DeviceConnector
{
    public static class BigEndianBitConverter
    {
        /// <summary>
        /// The count bytes from offset, in reverse order
        /// </summary>
        public static byte[] ReverseBytes(byte[] bytes, int offset, int count)
        {
            byte[] result = new byte[count];
            Array.Copy(bytes, offset, result, 0, count);
            Array.Reverse(result);
            return result;
        }
    }
}
