/*
 * Writes a generated disk structure over the start of an existing file or drive. The code checks
 * the argument shape first and then that the target exists; either failure prints to standard
 * error and returns 1. Otherwise it derives a sector count from the target's length and asks
 * DiskPartition (for mbr) or a FAT32 instance (for format and volume) for a byte image. The image
 * overwrites bytes from offset 0, and the file's length never changes. Whether fat32 is still null
 * records which path ran, which selects both the error message and the success summary.
 */
using System;
using System.IO;

namespace DiskUtil
{
    /// <summary>
    /// Writes what FAT32 or DiskPartition generates at byte 0 of an existing drive or disk image
    /// file, without truncating it; the target's sector count is its length / 512.
    /// </summary>
    internal class Program
    {
        private const String UsageText =
            "Usage:\n" +
            "  DiskUtil format <target> <label> [active]\n" +
            "  DiskUtil volume <target> <label> <start sector>\n" +
            "  DiskUtil mbr <target> <FAT16|FAT32|exFAT|NTFS> <start sector> [active]";

        /// <summary>
        /// Returns 0 after writing, and 1 on bad arguments, a missing target or a null image.
        /// </summary>
        public static int Main(String[] args)
        {
            // First records whether the arguments matched a command shape, then is reused for the
            // FAT32 generation result.
            bool retStatus = false;
            bool setActive = false;
            UInt32 startSector = 0;
            Int64 volumeStartSector = 0;
            FileSystem.FileSystemType fsType = FileSystem.FileSystemType.FAT32;
            byte[] image = null;
            FAT32 fat32 = null;
            // With no arguments the command is empty, so it matches no branch and the usage text
            // is printed.
            String command = (args.Length > 0) ? args[0] : "";

            // The optional fourth word must be exactly "active"; any other word fails. Because of
            // that, the argument count alone decides setActive.
            if (command == "format" && (args.Length == 3 || (args.Length == 4 && args[3] == "active")))
            {
                retStatus = true;
                setActive = (args.Length == 4);
            }
            else if (command == "volume" && args.Length == 4 && Int64.TryParse(args[3], out volumeStartSector))
            {
                retStatus = true;
            }
            else if (command == "mbr" && (args.Length == 4 || (args.Length == 5 && args[4] == "active"))
                && Enum.TryParse(args[2], out fsType) && UInt32.TryParse(args[3], out startSector))
            {
                retStatus = true;
                // Enum.TryParse here is case-sensitive, so "fat32" fails while "FAT32" parses.
                setActive = (args.Length == 5);
            }

            if (!retStatus)
            {
                Console.Error.WriteLine(UsageText);
                return 1;
            }

            // Checked first so that FileMode.Open cannot throw and no file is ever created for a
            // wrong path.
            if (!File.Exists(args[1]))
            {
                Console.Error.WriteLine("Target not found: " + args[1]);
                return 1;
            }

            // FileMode.Open with ReadWrite does not truncate, so every byte past image.Length
            // stays as it was.
            using (FileStream target = new FileStream(args[1], FileMode.Open, FileAccess.ReadWrite))
            {
                // Integer division drops a trailing partial sector, e.g. 67108864 bytes gives
                // 131072 sectors. The unchecked cast keeps only the low 32 bits of the quotient.
                UInt32 totalSectorCount = (UInt32)(target.Length / 512);

                if (command == "mbr")
                {
                    image = DiskPartition.GenerateMBRImage(startSector, totalSectorCount, fsType, setActive);
                }
                else
                {
                    fat32 = new FAT32((UInt64)target.Length);
                    if (command == "format")
                    {
                        // The format path lays out a partition table plus a volume, with the boot
                        // sector at sector 32.
                        retStatus = fat32.GenerateDriveImage(totalSectorCount, args[2], true, setActive);
                    }
                    else
                    {
                        // The volume path places the boot sector at byte 0; the start sector only
                        // shapes the layout.
                        retStatus = fat32.GenerateDriveImage(totalSectorCount, args[2], volumeStartSector);
                    }

                    // The image is fetched only on success, so a failed generation leaves image
                    // null for the check below.
                    if (retStatus)
                    {
                        image = fat32.GetDriveImage();
                    }
                }

                // On the mbr path fat32 is never constructed, which lets this check tell the two
                // failures apart.
                if (image == null)
                {
                    if (fat32 == null)
                    {
                        Console.Error.WriteLine("No " + fsType + " partition can start at sector " + startSector + " of a target of " + totalSectorCount + " sectors");
                    }
                    else
                    {
                        Console.Error.WriteLine("A target of " + totalSectorCount + " sectors is too small for FAT32");
                    }
                    return 1;
                }

                target.Write(image, 0, image.Length);
            }

            if (fat32 == null)
            {
                // 454 and 458 are the start-LBA and sector-count fields of the first MBR partition
                // entry (446 + 8 and 446 + 12).
                Console.WriteLine("Partition start " + BitConverter.ToUInt32(image, 454) + ", length " + BitConverter.ToUInt32(image, 458) + " sectors");
            }
            else
            {
                Console.WriteLine("Sectors per cluster " + fat32.SectorsPerCluster + ", sectors per FAT " + fat32.SectorsPerFAT + ", reserved sectors " + fat32.ReservedSectorCount);
            }
            return 0;
        }
    }
}
