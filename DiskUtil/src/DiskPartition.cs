/*
 * Builds a standalone 512-byte master boot record whose first partition entry runs from a start
 * sector to the end of the disk, with the partition type byte chosen from the file system type.
 * DiskPartition inherits from FileSystem to use its little-endian writers SetU16 and SetU32; the
 * single static method uses no instance state.
 */
using System;

namespace DiskUtil
{
    internal class DiskPartition : FileSystem
    {
        public DiskPartition()
        {
        }

        /// <summary>
        /// Builds a single-entry partition table sector; returns null for an unmapped type or a
        /// start offset (0 taken as 1) not below the total sector count.
        /// </summary>
        public static byte[] GenerateMBRImage(UInt32 StartSectorOffset, UInt32 TotalSectorCount, FileSystemType FSType, bool SetActive)
        {
            bool retStatus = true;
            int index = 0;
            byte partitionType = 0;
            byte[] mbrImage = new byte[512]; // this will contain MBR image

            // Maps the file system to the partition type byte. Any other enum value clears
            // retStatus, so the sector is still filled in but null is returned.
            switch (FSType)
            {
                case FileSystemType.FAT16:
                    partitionType = 0x4;
                    break;

                case FileSystemType.exFAT:
                case FileSystemType.NTFS:
                    partitionType = 0x7;
                    break;

                case FileSystemType.FAT32:
                    partitionType = 0xc;
                    break;

                default:
                    retStatus = false;
                    break;
            }

            if (StartSectorOffset == 0)
            {
                StartSectorOffset = 1;
            }

            if (StartSectorOffset >= TotalSectorCount)
            {
                retStatus = false;
            }

            // Offset 446 is the first byte of the first 16-byte partition entry. 0x80 there marks
            // the partition bootable; otherwise the byte stays 0.
            if (SetActive)
            {
                index = 446;
                mbrImage[index] = 0x80;
            }

            // The start and end CHS bytes get fixed values, and the partition's location is
            // carried by the LBA fields at 454 and 458.
            index = 447;
            mbrImage[index] = 0xfe;
            index = 448;
            SetU16(0xffff, ref mbrImage, index);
            index = 450;
            mbrImage[index] = partitionType;
            index = 451;
            mbrImage[index] = 0xfe;
            index = 452;
            SetU16(0xffff, ref mbrImage, index);
            // Start LBA and sector count. For example, a start of 2048 with 1,000,000 total
            // sectors gives 2048 and 997,952; a start of 0 was raised to 1 above, giving 999,999.
            index = 454;
            SetU32(StartSectorOffset, ref mbrImage, index);
            index = 458;
            SetU32(TotalSectorCount - StartSectorOffset, ref mbrImage, index);
            // 0x55, 0xAA at bytes 510 and 511 is the MBR boot signature.
            mbrImage[510] = 0x55;
            mbrImage[511] = 0xaa;

            if (!retStatus)
                mbrImage = null;

            return mbrImage;          
        }
    }
}
