/*
 * Pins the byte-level results of the FileSystem setters, DiskPartition.GenerateMBRImage and FAT32
 * generation. The MBR checks read the first partition entry: boot flag at 446, type at 450, start
 * at 454 and length at 458. The FAT32 tests construct with a byte capacity, then call a
 * GenerateDriveImage overload, and only after that read properties or GetDriveImage.
 */
using System;
using DiskUtil;
using Xunit;

namespace Tests
{
    public class FileSystemTests
    {
        [Fact]
        public void SetU16AndSetU32_StoreLittleEndianAndRefuseOutOfBounds()
        {
            byte[] buf = new byte[6];

            // Values are stored little-endian: 0x1234 becomes bytes 34 12.
            Assert.True(FileSystem.SetU16(0x1234, ref buf, 0));
            Assert.True(FileSystem.SetU32(0x12345678, ref buf, 2));
            Assert.Equal(new byte[] { 0x34, 0x12, 0x78, 0x56, 0x34, 0x12 }, buf);

            // Offset 5 would need bytes 5 and 6 of a 6-byte buffer, so the call returns false. The
            // check after it confirms that nothing was partly written.
            Assert.False(FileSystem.SetU16(0xffff, ref buf, 5));
            Assert.False(FileSystem.SetU32(0xffffffff, ref buf, 3));
            Assert.Equal(new byte[] { 0x34, 0x12, 0x78, 0x56, 0x34, 0x12 }, buf);

            // A null buffer yields false rather than an exception.
            byte[] none = null;
            Assert.False(FileSystem.SetU16(1, ref none, 0));
            Assert.False(FileSystem.SetU32(1, ref none, 0));
        }

        [Theory]
        [InlineData(FileSystem.FileSystemType.FAT16, 0x04)]
        [InlineData(FileSystem.FileSystemType.FAT32, 0x0C)]
        [InlineData(FileSystem.FileSystemType.exFAT, 0x07)]
        [InlineData(FileSystem.FileSystemType.NTFS, 0x07)]
        public void GenerateMBRImage_WritesTypeByte(FileSystem.FileSystemType type, byte expected)
        {
            // A partition starting at 32 on a 1000-sector disk gets length 1000 - 32 = 968; exFAT
            // and NTFS share type 0x07.
            byte[] mbr = DiskPartition.GenerateMBRImage(32, 1000, type, false);

            Assert.Equal(expected, mbr[450]);
            Assert.Equal(0, mbr[446]);
            Assert.Equal(968u, BitConverter.ToUInt32(mbr, 458));
        }

        [Fact]
        public void GenerateMBRImage_ActiveFlagZeroStartAndStartPastEnd()
        {
            // Start 0 is moved to 1, since sector 0 holds the MBR itself, leaving 999 sectors.
            byte[] mbr = DiskPartition.GenerateMBRImage(0, 1000, FileSystem.FileSystemType.FAT32, true);

            Assert.Equal(0x80, mbr[446]);
            Assert.Equal(1u, BitConverter.ToUInt32(mbr, 454));
            Assert.Equal(999u, BitConverter.ToUInt32(mbr, 458));
            // A start equal to or past the total gives null, and so does a 1-sector disk, where
            // the raised start of 1 already reaches the end.
            Assert.Null(DiskPartition.GenerateMBRImage(1000, 1000, FileSystem.FileSystemType.FAT32, true));
            Assert.Null(DiskPartition.GenerateMBRImage(1001, 1000, FileSystem.FileSystemType.FAT32, true));
            Assert.Null(DiskPartition.GenerateMBRImage(0, 1, FileSystem.FileSystemType.FAT32, true));
        }

        [Fact]
        public void FAT32_WithoutCapacityOrGeneration_GivesNothing()
        {
            // Without a capacity, both overloads fail and no image is ever available.
            FAT32 empty = new FAT32();

            Assert.Null(empty.GetDriveImage());
            Assert.False(empty.GenerateDriveImage(131072, "L", true, false));
            Assert.False(empty.GenerateDriveImage(131072, "L", 0));
            Assert.Null(empty.GetDriveImage());
        }

        [Fact]
        public void FAT32_BothOverloadsAlignDataArea()
        {
            // The volume starts at 63, which is not aligned, so the layout must absorb the offset.
            // The check is that the partition start plus reserved sectors plus both FATs is a
            // multiple of AlignmentSectorCount.
            Int64 volumeStart = 63;
            FAT32 withTable = new FAT32(64UL * 1024 * 1024);
            FAT32 volume = new FAT32(64UL * 1024 * 1024);

            Assert.True(withTable.GenerateDriveImage(131072, "L", true, false));
            Assert.True(volume.GenerateDriveImage(131072, "L", volumeStart));

            // 32 is the partition start that the format overload uses.
            Assert.Equal(0u, (32 + withTable.ReservedSectorCount + 2 * withTable.SectorsPerFAT) % withTable.AlignmentSectorCount);
            Assert.Equal(0, (volumeStart + volume.ReservedSectorCount + 2 * volume.SectorsPerFAT) % volume.AlignmentSectorCount);
        }

        [Theory]
        [InlineData(131072u, 1, 1008u)]
        [InlineData(67108864u, 32, 16376u)]
        public void FAT32_ClusterSizeSearch(UInt32 totalSectors, byte sectorsPerCluster, UInt32 sectorsPerFAT)
        {
            FAT32 fat32 = new FAT32((UInt64)totalSectors * 512);

            Assert.True(fat32.GenerateDriveImage(totalSectors, "L", 0));
            Assert.Equal(sectorsPerCluster, fat32.SectorsPerCluster);
            Assert.Equal(sectorsPerFAT, fat32.SectorsPerFAT);
        }

        [Fact]
        public void FAT32_TooSmall_GivesFalse()
        {
            // A 1 MiB (2048-sector) target is below what FAT32 generation accepts.
            FAT32 fat32 = new FAT32(1024 * 1024);

            Assert.False(fat32.GenerateDriveImage(2048, "L", true, false));
        }

        [Fact]
        public void GetDriveImage_PlacesBackupSectorsAndBothTables()
        {
            // The boot sector sits at 32 and FSInfo at 33, with backup copies 6 sectors later at
            // 38 and 39.
            FAT32 fat32 = new FAT32(64UL * 1024 * 1024);
            Assert.True(fat32.GenerateDriveImage(131072, "L", true, false));

            byte[] image = fat32.GetDriveImage();

            Assert.Equal(fat32.MBRSectorData, image[0..512]);
            Assert.Equal(fat32.BootSectorData, image[(32 * 512)..(33 * 512)]);
            Assert.Equal(fat32.FSInfoSectorData, image[(33 * 512)..(34 * 512)]);
            Assert.Equal(fat32.BootSectorData, image[(38 * 512)..(39 * 512)]);
            Assert.Equal(fat32.FSInfoSectorData, image[(39 * 512)..(40 * 512)]);
            // The tables follow the reserved sectors of the partition at 32, and the second table
            // follows the first after SectorsPerFAT sectors.
            int firstTable = (32 + fat32.ReservedSectorCount) * 512;
            int secondTable = firstTable + (int)fat32.SectorsPerFAT * 512;
            Assert.Equal(fat32.RootDirSectorData, image[firstTable..(firstTable + 512)]);
            Assert.Equal(fat32.RootDirSectorData, image[secondTable..(secondTable + 512)]);
            // The first entry of the first FAT holds the FAT32 media marker 0x0FFFFFF8.
            Assert.Equal(0x0FFFFFF8u, BitConverter.ToUInt32(image, firstTable));
        }
    }
}
