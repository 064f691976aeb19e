/*
 * Holds the file system type enum and two helpers that write unsigned integers into byte buffers
 * in little-endian order, for the partition and FAT32 sector builders.
 */
using System;

namespace DiskUtil
{
    public class FileSystem
    {
        public enum FileSystemType
        { 
            FAT32,
            FAT16,
            exFAT,
            NTFS,
        }

        /// <summary>
        /// Writes the low byte first: 0x01FF at offset 11 puts 0xFF at 11 and 0x01 at 12. Returns
        /// false and writes nothing when buf is null or two bytes don't fit.
        /// </summary>
        public static bool SetU16(UInt16 value, ref byte[] buf, int offset)
        {
            bool retStatus = false;

            if (buf != null && offset + 2 <= buf.Length) 
            {
                buf[offset] = (byte)(value & 0xff);
                buf[offset + 1] = (byte)((value>>8) & 0xff);
                retStatus = true;
            }
            return retStatus;
        }

        /// <summary>
        /// Four bytes, lowest first: 0x12345678 becomes 78 56 34 12. Returns false when buf is null
        /// or four bytes don't fit.
        /// </summary>
        public static bool SetU32(UInt32 value, ref byte[] buf, int offset)
        {
            bool retStatus = false;

            if (buf != null && offset + 4 <= buf.Length)
            {
                buf[offset] = (byte)(value  & 0xff);
                buf[offset + 1] = (byte)((value >> 8) & 0xff);
                buf[offset + 2] = (byte)((value >> 16) & 0xff);
                buf[offset + 3] = (byte)((value >> 24) & 0xff);
                retStatus = true;
            }
            return retStatus;
        }
    }
}
