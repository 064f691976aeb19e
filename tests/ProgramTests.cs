/*
 * Runs Program.Main end to end against a temporary file and reads the whole file back. The tests
 * check the exit code, the written bytes, and that the length and untouched bytes are preserved.
 * xUnit creates a new instance for each test, so each test gets its own temp file, deleted in
 * Dispose.
 */
using System;
using System.IO;
using System.Text;
using DiskUtil;
using Xunit;

namespace Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates an empty file, so the missing-target test deletes it first.
        /// </summary>
        private readonly String imagePath = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(imagePath);
        }

        /// <summary>
        /// Extending with SetLength makes the file read as zeros, which lets later tests detect any
        /// write.
        /// </summary>
        private void MakeImage(Int64 length)
        {
            using (FileStream image = new FileStream(imagePath, FileMode.Create))
            {
                image.SetLength(length);
            }
        }

        [Fact]
        public void Format_WritesPartitionTableAndBootSector()
        {
            // 64 MiB is 131072 sectors; a partition starting at 32 is 131072 - 32 = 131040 sectors
            // long.
            MakeImage(64 * 1024 * 1024);

            Assert.Equal(0, Program.Main(new[] { "format", imagePath, "MYDISK", "active" }));

            byte[] disk = File.ReadAllBytes(imagePath);
            Assert.Equal(64 * 1024 * 1024, disk.Length);
            Assert.Equal(0x80, disk[446]);
            Assert.Equal(0x0C, disk[450]);
            Assert.Equal(32u, BitConverter.ToUInt32(disk, 454));
            Assert.Equal(131040u, BitConverter.ToUInt32(disk, 458));
            int boot = 32 * 512;
            // In the boot sector, the label is NUL-padded to 11 bytes at offset 71. Offset 13
            // holds sectors per cluster, 14 the reserved sectors and 36 the sectors per FAT.
            Assert.Equal("MYDISK\0\0\0\0\0", Encoding.ASCII.GetString(disk, boot + 71, 11));
            Assert.Equal("FAT32   ", Encoding.ASCII.GetString(disk, boot + 82, 8));
            Assert.Equal(1, disk[boot + 13]);
            Assert.Equal(32, BitConverter.ToUInt16(disk, boot + 14));
            Assert.Equal(1008u, BitConverter.ToUInt32(disk, boot + 36));
        }

        [Fact]
        public void Volume_WritesBootSectorAtZeroWithAlignedDataArea()
        {
            MakeImage(64 * 1024 * 1024);

            // Offset 32 holds the whole file's 131072 sectors, because the volume is written at
            // byte 0.
            Assert.Equal(0, Program.Main(new[] { "volume", imagePath, "VOL", "2048" }));

            byte[] disk = File.ReadAllBytes(imagePath);
            Assert.Equal(0xEB, disk[0]);
            Assert.Equal(131072u, BitConverter.ToUInt32(disk, 32));
            // The data area, 2048 + reserved + 2 FATs, must fall on a multiple of 32 sectors.
            UInt32 dataStart = 2048u + BitConverter.ToUInt16(disk, 14) + 2 * BitConverter.ToUInt32(disk, 36);
            Assert.Equal(0u, dataStart % 32);
        }

        [Fact]
        public void Mbr_WritesOneSectorAndKeepsTheRest()
        {
            // The marker at byte 512 proves that only the first sector is rewritten.
            MakeImage(1024 * 1024);
            using (FileStream image = new FileStream(imagePath, FileMode.Open))
            {
                image.Position = 512;
                image.WriteByte(0x5A);
            }

            Assert.Equal(0, Program.Main(new[] { "mbr", imagePath, "NTFS", "64" }));

            byte[] disk = File.ReadAllBytes(imagePath);
            Assert.Equal(1024 * 1024, disk.Length);
            Assert.Equal(0, disk[446]);
            Assert.Equal(0x07, disk[450]);
            Assert.Equal(64u, BitConverter.ToUInt32(disk, 454));
            // A 1 MiB target has 2048 sectors, so the partition is 2048 - 64 = 1984 sectors long.
            Assert.Equal(2048u - 64u, BitConverter.ToUInt32(disk, 458));
            Assert.Equal(0xAA, disk[511]);
            Assert.Equal(0x5A, disk[512]);
        }

        [Theory]
        [InlineData("")]
        [InlineData("format x.img")]
        [InlineData("volume x.img L start")]
        [InlineData("mbr x.img FAT12 32")]
        public void WrongArguments_ExitWithOne(String commandLine)
        {
            // RemoveEmptyEntries turns "" into an empty array. The other cases lack a label, have
            // a non-numeric start, or name a type that does not parse.
            String[] args = commandLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            Assert.Equal(1, Program.Main(args));
        }

        [Fact]
        public void MissingTarget_ExitsWithOne()
        {
            // With the file removed, the existence check must fail without recreating the file.
            File.Delete(imagePath);

            Assert.Equal(1, Program.Main(new[] { "format", imagePath, "L" }));
            Assert.False(File.Exists(imagePath));
        }

        [Theory]
        [InlineData("format", "L", "active")]
        [InlineData("mbr", "FAT32", "2048")]
        public void TargetTooSmall_ExitsWithOneAndWritesNothing(String command, String name, String last)
        {
            // A 1 MiB file is too small for FAT32, and start 2048 equals its 2048-sector total.
            // All-zero bytes show that nothing was written before the failure.
            MakeImage(1024 * 1024);

            Assert.Equal(1, Program.Main(new[] { command, imagePath, name, last }));
            Assert.All(File.ReadAllBytes(imagePath), b => Assert.Equal(0, b));
        }
    }
}
