/*
 * Builds an in-memory FAT32 volume image in two steps. GenerateDriveImage sizes the file system
 * (cluster size, FAT length, reserved area) and fills buffers for an optional MBR, the boot
 * sector, the FSInfo sector and the start of the FAT. GetDriveImage then places those buffers at
 * their sector positions in one zero-filled array. The object needs a nonzero capacity, and
 * GetDriveImage returns null until GenerateDriveImage has filled the buffers, which happens
 * whenever capacity is nonzero, even when it returns false. GenerateDriveImage changes the
 * reserved count, cluster size and capacity in place, so a second call starts from the adjusted
 * values.
 */
using System;

namespace DiskUtil
{
    internal class FAT32 : FileSystem
    {
        private UInt64 TotalCapacityInternal;
        /// <summary>
        /// MBRSector stays null unless an MBR is requested. RootDirSector holds the first three
        /// 32-bit FAT entries rather than directory entries, and it is copied to the start of each
        /// FAT.
        /// </summary>
        private byte[] MBRSector, BootSector, FSInfoSector, RootDirSector;
        private UInt16 BytesPerSectorInternal, ReservedSectorsInternal;
        private byte SectorsPerClusterInternal;
        private UInt32 SectorsPerFatInternal;
        private byte AlignmentSectorCountInternal;
        /// <summary>
        /// Sector where the boot sector sits in the image. It is set to the alignment count only
        /// when an MBR is built; otherwise it keeps its previous value, which is 0 on a new object.
        /// </summary>
        private UInt32 BootSectorOffsetInternal;

        public FAT32()
        {
            InitInternalVariables();
        }

        /// <summary>
        /// Capacity is only tested for nonzero and reduced by the MBR gap. Sector counts come from
        /// GenerateDriveImage's argument.
        /// </summary>
        public FAT32(UInt64 TotalCapacityInBytes)
        {
            InitInternalVariables();
            TotalCapacityInternal = TotalCapacityInBytes;
        }

        public byte[] MBRSectorData
        {
            get { return this.MBRSector; }
        }

        public byte[] BootSectorData
        {
            get { return this.BootSector; }
        }

        public byte[] FSInfoSectorData
        {
            get { return this.FSInfoSector; }
        }

        public byte[] RootDirSectorData
        {
            get { return this.RootDirSector; }
        }

        /// <summary>
        /// Starting reserved sector count. GenerateDriveImage raises it by up to
        /// AlignmentSectorCount - 1 to align the data area and leaves the result here.
        /// </summary>
        public UInt16 ReservedSectorCount
        {
            get
            {
                return ReservedSectorsInternal;
            }
            set
            {
                ReservedSectorsInternal = value;
            }
        }

        /// <summary>
        /// Starting cluster size. GenerateDriveImage doubles or halves it until the FAT entry count
        /// fits, and the final value remains here.
        /// </summary>
        public byte SectorsPerCluster
        {
            get
            {
                return SectorsPerClusterInternal;
            }
            set
            {
                SectorsPerClusterInternal = value;
            }
        }

        /// <summary>
        /// Alignment unit in sectors for the MBR gap and the data area. It must be nonzero, because
        /// GenerateDriveImage takes a remainder by it.
        /// </summary>
        public byte AlignmentSectorCount
        {
            get
            {
                return AlignmentSectorCountInternal;
            }
            set
            {
                AlignmentSectorCountInternal = value;
            }
        }

        /// <summary>
        /// Meaningful only after GenerateDriveImage has run; it is 0 before that.
        /// </summary>
        public UInt32 SectorsPerFAT
        {
            get
            {
                return SectorsPerFatInternal;
            }
        }

        private void InitInternalVariables()
        {
            BytesPerSectorInternal = 512;
            SectorsPerClusterInternal = 32;
            ReservedSectorsInternal = 32;
            TotalCapacityInternal = 0;
            AlignmentSectorCountInternal = 32; // 32 sectors. It is made in consideration with one erase block size
        }

        /// <summary>
        /// Assembles the buffers into one image starting at disk sector 0. Returns null when the
        /// boot, FSInfo or FAT buffer is missing, or when an MBR exists but the boot offset is 0,
        /// since the boot sector would then overwrite it.
        /// </summary>
        public byte[] GetDriveImage()
        {
            bool retStatus = false;
            int offset;
            int DriveImageSize = 0;
            byte[] DriveImage = null;

            // check if driver has been initialized
            if (BootSector != null && FSInfoSector != null && RootDirSector != null)
            {
                retStatus = true;

                if (MBRSector != null)
                {
                    if (BootSectorOffsetInternal >= 1)
                    {
                        DriveImageSize += (int)BootSectorOffsetInternal * BytesPerSectorInternal;
                    }
                    else
                    {
                        retStatus = false;
                    }
                }
                // The size covers the reserved area, two FATs and 16 clusters of zeroed data. For
                // example, boot offset 32, reserved 32, 1024 sectors per FAT and 32 sectors per
                // cluster give (32 + 32 + 2048 + 512) × 512 = 1,343,488 bytes.
                DriveImageSize += (int)((ReservedSectorsInternal + SectorsPerFatInternal * 2 + SectorsPerClusterInternal*16)*BytesPerSectorInternal);

                DriveImage = new byte[DriveImageSize];

                offset = 0;
                if (MBRSector != null)
                {
                    Array.Copy(MBRSector, 0, DriveImage, 0, MBRSector.Length);
                }

                // Boot sector and FSInfo go to the first two volume sectors, and their copies to
                // volume sectors 6 and 7. This matches the backup boot sector number 6 written at
                // boot sector offset 50.
                offset = (int)BootSectorOffsetInternal * BytesPerSectorInternal; 
                Array.Copy(BootSector, 0, DriveImage, offset, BootSector.Length);
                offset = ((int)BootSectorOffsetInternal+1) * BytesPerSectorInternal;
                Array.Copy(FSInfoSector, 0, DriveImage, offset, FSInfoSector.Length);

                offset = ((int)BootSectorOffsetInternal + 6) * BytesPerSectorInternal;
                Array.Copy(BootSector, 0, DriveImage, offset, BootSector.Length);
                offset = ((int)BootSectorOffsetInternal + 7) * BytesPerSectorInternal;
                Array.Copy(FSInfoSector, 0, DriveImage, offset, FSInfoSector.Length);

                // The FAT header entries go at the start of FAT 1, right after the reserved area,
                // and of FAT 2, one FAT length later. The root directory cluster after the FATs
                // stays zero, which reads as an empty directory.
                offset = ((int)BootSectorOffsetInternal + ReservedSectorsInternal) * BytesPerSectorInternal;
                Array.Copy(RootDirSector, 0, DriveImage, offset, RootDirSector.Length);

                offset = ((int)BootSectorOffsetInternal + ReservedSectorsInternal + (int)SectorsPerFAT) * BytesPerSectorInternal;
                Array.Copy(RootDirSector, 0, DriveImage, offset, RootDirSector.Length);
            }

            if (!retStatus)
            { 
                DriveImage = null;
            }
            return DriveImage;
        }

        /// <summary>
        /// Formats a volume of TotalSectorCount sectors. With CreateMBR, the volume starts
        /// AlignmentSectorCount sectors into the disk behind an MBR and shrinks by the same amount.
        /// Returns false without touching any buffer when capacity is zero. A null VolLabelStr
        /// throws at ToCharArray.
        /// </summary>
        public bool GenerateDriveImage(UInt32 TotalSectorCount, String VolLabelStr, bool CreateMBR, bool SetActive)
        {
            bool retStatus = false;
            int index = 0;
            Int64 reservedsectorsmod;
            String fsNameStr = "WELMENEX";
            Char[] tmpVolLabel = VolLabelStr.ToCharArray();

            if (TotalCapacityInternal != 0)
            {
                retStatus = true;

                if (CreateMBR)
                {
                    // The partition entry matches DiskPartition.GenerateMBRImage, but with type
                    // 0x0C fixed and the start at the alignment count. For example, 4,194,304
                    // sectors gives start 32 and length 4,194,272, and that shorter length is the
                    // volume size for everything below.
                    MBRSector = new byte[512]; // this will contain MBR image

                    if (SetActive)
                    {
                        index = 446;
                        MBRSector[index] = 0x80;
                    }

                    index = 447;
                    MBRSector[index] = 0xfe;
                    index = 448;
                    SetU16(0xffff, ref MBRSector, index);
                    index = 450;
                    MBRSector[index] = 0xc;
                    index = 451;
                    MBRSector[index] = 0xfe;
                    index = 452;
                    SetU16(0xffff, ref MBRSector, index);
                    index = 454;
                    BootSectorOffsetInternal = AlignmentSectorCountInternal;
                    SetU32(BootSectorOffsetInternal, ref MBRSector, index);
                    // The byte capacity drops by the gap too: 32 × 512 = 16,384 with the default
                    // alignment.
                    TotalCapacityInternal -= (UInt64)(AlignmentSectorCountInternal * BytesPerSectorInternal);
                    TotalSectorCount -= BootSectorOffsetInternal;
                    index = 458;
                    SetU32(TotalSectorCount, ref MBRSector, index);
                    MBRSector[510] = 0x55;
                    MBRSector[511] = 0xaa;
                }
                else
                {
                    MBRSector = null;
                }


                // Calculate SectorsPerFAT across entire volume that will be formatted
                // In multples of 32 sectors, adjust clusters per FAT sector
                do
                {
                    // reservedsectorsmod here is the FAT entry count, 128 four-byte entries per
                    // sector. The FAT is sized for the largest reserved area the alignment step
                    // can produce. For 4,194,272 sectors: reserved 63 and 32 sectors per cluster
                    // give 1024 sectors per FAT and 131,072 entries, above 0x10000, so the loop
                    // stops at once. For 100,000 sectors, the cluster size halves from 32 down to
                    // 1 before the count passes 0x10000.
                    SectorsPerFatInternal = GetSectorsPerFAT(TotalSectorCount, (UInt16)(ReservedSectorsInternal + AlignmentSectorCountInternal -1),
                        SectorsPerClusterInternal, 2, BytesPerSectorInternal);
                    reservedsectorsmod = (SectorsPerFatInternal * BytesPerSectorInternal)/4;

                    // If there are too many clusters, increase sectors per cluster
                    if (reservedsectorsmod > 0x0FFFFFFF)
                    {
                        // Doubling stops at 128 because the byte field cannot hold 256, and
                        // halving stops at 1. Hitting either limit ends the loop with false,
                        // keeping the last FAT length.
                        if (SectorsPerClusterInternal >= 128)
                        {
                            retStatus = false;
                            break;
                        }
                        // A larger cluster means fewer clusters, so the next pass computes a
                        // shorter FAT.
                        SectorsPerClusterInternal *= 2;
                    }
                    else if (reservedsectorsmod > 0x10000) //check for FAT16/FAT32 boundary
                    {
                        break;
                    }
                    else
                    {
                        if (SectorsPerClusterInternal <= 1)
                        {
                            retStatus = false;
                            break;
                        }
                        // A smaller cluster means more clusters, raising the entry count on the
                        // next pass.
                        SectorsPerClusterInternal /= 2;
                    }
                } while (retStatus);

                // This adjustment will align data clusters
                reservedsectorsmod = ReservedSectorsInternal + AlignmentSectorCountInternal - 1 + SectorsPerFAT * 2;
                // Picks the reserved count in [R, R + A - 1] that makes reserved sectors plus both
                // FATs a multiple of A, so data starts on an alignment boundary. For example, 32 +
                // 31 + 2048 = 2111 leaves remainder 31, so reserved becomes 63 - 31 = 32 and data
                // starts at volume sector 2112. With an MBR the volume itself starts at sector A,
                // so this boundary is also aligned on the disk.
                reservedsectorsmod %= AlignmentSectorCountInternal;
                ReservedSectorsInternal = (UInt16)(ReservedSectorsInternal + (AlignmentSectorCountInternal - 1));
                if (reservedsectorsmod > 0)
                {
                    ReservedSectorsInternal -= (UInt16)reservedsectorsmod;
                }

                // Initialize Boot Sector
                BootSector = new byte[512];

                // Boot sector fields sit at the standard FAT32 offsets: a jump instruction, an
                // eight-character OEM name at 3, bytes per sector at 11, sectors per cluster at
                // 13, the reserved count at 14 and the FAT count at 16. Bytes 17 to 20 stay zero,
                // as FAT32 requires.
                BootSector[0] = 0xEB;
                BootSector[1] = 0x58;
                BootSector[2] = 0x90;

                index = 3;
                foreach (Char c in fsNameStr)
                {
                    BootSector[index++] = (byte)c;
                }

                index = 11;
                retStatus &= SetU16(BytesPerSectorInternal, ref BootSector, index);
                index = 13;
                BootSector[index] = SectorsPerClusterInternal;
                index = 14;
                retStatus &= SetU16(ReservedSectorsInternal, ref BootSector, index);
                index = 16;
                BootSector[index] = 0x2;

                // From 11 to 21, 512 bytes are recommended
                index = 21;
                // Media descriptor 0xF8 also appears as the low byte of FAT entry 0 below.
                BootSector[index] = 0xF8;

                // Fixed geometry of 63 sectors per track and 255 heads. The hidden sector count at
                // 28 is the boot offset: 32 with an MBR, otherwise the field's current value.
                index = 24;
                retStatus &= SetU16(0x3F, ref BootSector, index);
                index = 26;
                retStatus &= SetU16(0xFF, ref BootSector, index);
                index = 28;
                retStatus &= SetU32(BootSectorOffsetInternal, ref BootSector, index);

                index = 32;
                retStatus &= SetU32(TotalSectorCount, ref BootSector, index);

                index = 36;
                retStatus &= SetU32(SectorsPerFatInternal, ref BootSector, index);

                // External Flags is 0, which implies mirroring is enabled

                index = 44;
                // The root directory begins at cluster 2, which the FAT buffer marks as a
                // one-cluster chain.
                retStatus &= SetU32(0x2, ref BootSector, index);

                // FSInfo sector is 1
                index = 48;
                retStatus &= SetU16(0x1, ref BootSector, index);

                // Backup boot sector is an unformateed sector only
                index = 50;
                retStatus &= SetU16(0x6, ref BootSector, index);

                index = 66;
                BootSector[index] = 0x29;

                // Let serial be date-time
                index = 67;
                // The serial is the low 32 bits of DateTime.Now.ToBinary(), so it changes with the
                // clock's ticks.
                retStatus &= SetU32((UInt32)(DateTime.Now.ToBinary() & 0xffffffff), ref BootSector, index);

                index = 71;
                // Volume levels can be 11 characters long
                foreach (Char c in tmpVolLabel)
                {
                    // Copies at most 11 characters into bytes 71 to 81, keeping each char's low
                    // byte. A shorter label leaves its remaining bytes zero rather than
                    // space-padded.
                    BootSector[index++] = (byte)c;
                    if (index >= 82)
                    {
                        break;
                    }
                }

                index = 82;
                foreach (Char c in "FAT32   ")
                {
                    BootSector[index++] = (byte)c;
                    if (index >= 90)
                    {
                        break;
                    }
                }

                BootSector[510] = 0x55;
                BootSector[511] = 0xaa;
            
                // Initialize FS Info sector
                FSInfoSector = new byte[512];
                // FSInfo carries signatures at 0, 484 and 510. The free-cluster count at 488 is
                // 0xFFFFFFFF, which FAT32 reads as unknown, and the next-free hint at 492 is 2.
                index = 0;
                retStatus &= SetU32(0x41615252, ref FSInfoSector, index);
                index = 484;
                retStatus &= SetU32(0x61417272, ref FSInfoSector, index);
                // Free Clusters
                index = 488;
                retStatus &= SetU32(0xFFFFFFFF, ref FSInfoSector, index);
                index = 492;
                retStatus &= SetU32(0x2, ref FSInfoSector, index);
                FSInfoSector[510] = 0x55;
                FSInfoSector[511] = 0xaa;

                // Initialize Root directory
                RootDirSector = new byte[512];
                index = 0;
                // FAT entries 0, 1 and 2: entry 0 carries the media byte, entry 1 is end-of-chain,
                // and entry 2 ends the root directory's chain. The top four bits stay zero because
                // FAT32 entries use 28 bits.
                retStatus &= SetU32(0x0FFFFFF8, ref RootDirSector, index);
                index = 4;
                retStatus &= SetU32(0x0FFFFFFF, ref RootDirSector, index);
                index = 8;
                retStatus &= SetU32(0x0FFFFFFF, ref RootDirSector, index);
            }
            return retStatus;
        }

        /// <summary>
        /// Same layout with no MBR, for a volume that starts at VolumeStartSectorOffset on the
        /// disk. That offset only enters the alignment step, so the data area lands on an A-sector
        /// boundary of the disk.
        /// </summary>
        public bool GenerateDriveImage(UInt32 TotalSectorCount, String VolLabelStr, Int64 VolumeStartSectorOffset)
        {
            bool retStatus = false;
            int index = 0;
            Int64 reservedsectorsmod;
            String fsNameStr = "WELMENEX";
            Char[] tmpVolLabel = VolLabelStr.ToCharArray();

            if (TotalCapacityInternal != 0)
            {
                retStatus = true;

                // Calculate SectorsPerFAT across entire volume that will be formatted
                // In multples of 32 sectors, adjust clusters per FAT sector
                do
                {
                    SectorsPerFatInternal = GetSectorsPerFAT(TotalSectorCount, (UInt16)(ReservedSectorsInternal + AlignmentSectorCountInternal - 1),
                        SectorsPerClusterInternal, 2, BytesPerSectorInternal);
                    reservedsectorsmod = (SectorsPerFatInternal * BytesPerSectorInternal) / 4;

                    // If there are too many clusters, increase sectors per cluster
                    if (reservedsectorsmod > 0x0FFFFFFF)
                    {
                        if (SectorsPerClusterInternal >= 128)
                        {
                            retStatus = false;
                            break;
                        }
                        SectorsPerClusterInternal *= 2;
                    }
                    else if (reservedsectorsmod > 0x10000) //check for FAT16/FAT32 boundary
                    {
                        break;
                    }
                    else
                    {
                        if (SectorsPerClusterInternal <= 1)
                        {
                            retStatus = false;
                            break;
                        }
                        SectorsPerClusterInternal /= 2;
                    }
                } while (retStatus);

                // This adjustment will align data clusters
                reservedsectorsmod = VolumeStartSectorOffset + ReservedSectorsInternal + AlignmentSectorCountInternal - 1 + SectorsPerFAT * 2;
                // For example, start 63 with reserved 32 and the same FAT gives 63 + 32 + 31 +
                // 2048 = 2174, remainder 30, so reserved becomes 33. Data then begins at disk
                // sector 63 + 33 + 2048 = 2144 = 67 × 32.
                reservedsectorsmod %= AlignmentSectorCountInternal;
                ReservedSectorsInternal = (UInt16)(ReservedSectorsInternal + (AlignmentSectorCountInternal - 1));
                if (reservedsectorsmod > 0)
                {
                    ReservedSectorsInternal -= (UInt16)reservedsectorsmod;
                }

                // Initialize Boot Sector
                BootSector = new byte[512];

                BootSector[0] = 0xEB;
                BootSector[1] = 0x58;
                BootSector[2] = 0x90;

                index = 3;
                foreach (Char c in fsNameStr)
                {
                    BootSector[index++] = (byte)c;
                }

                index = 11;
                retStatus &= SetU16(BytesPerSectorInternal, ref BootSector, index);
                index = 13;
                BootSector[index] = SectorsPerClusterInternal;
                index = 14;
                retStatus &= SetU16(ReservedSectorsInternal, ref BootSector, index);
                index = 16;
                BootSector[index] = 0x2;

                // From 11 to 21, 512 bytes are recommended
                index = 21;
                BootSector[index] = 0xF8;

                index = 24;
                retStatus &= SetU16(0x3F, ref BootSector, index);
                index = 26;
                retStatus &= SetU16(0xFF, ref BootSector, index);
                index = 28;
                // BootSectorOffsetInternal is not assigned in this overload. Hidden sectors
                // therefore get 0 on a new object, or the value left by an earlier MBR build.
                retStatus &= SetU32(BootSectorOffsetInternal, ref BootSector, index);

                index = 32;
                retStatus &= SetU32(TotalSectorCount, ref BootSector, index);

                index = 36;
                retStatus &= SetU32(SectorsPerFatInternal, ref BootSector, index);

                // External Flags is 0, which implies mirroring is enabled

                index = 44;
                retStatus &= SetU32(0x2, ref BootSector, index);

                // FSInfo sector is 1
                index = 48;
                retStatus &= SetU16(0x1, ref BootSector, index);

                // Backup boot sector is an unformateed sector only
                index = 50;
                retStatus &= SetU16(0x6, ref BootSector, index);

                index = 66;
                BootSector[index] = 0x29;

                // Let serial be date-time
                index = 67;
                retStatus &= SetU32((UInt32)(DateTime.Now.ToBinary() & 0xffffffff), ref BootSector, index);

                index = 71;
                // Volume levels can be 11 characters long
                foreach (Char c in tmpVolLabel)
                {
                    BootSector[index++] = (byte)c;
                    if (index >= 82)
                    {
                        break;
                    }
                }

                index = 82;
                foreach (Char c in "FAT32   ")
                {
                    BootSector[index++] = (byte)c;
                    if (index >= 90)
                    {
                        break;
                    }
                }

                BootSector[510] = 0x55;
                BootSector[511] = 0xaa;

                // Initialize FS Info sector
                FSInfoSector = new byte[512];
                index = 0;
                retStatus &= SetU32(0x41615252, ref FSInfoSector, index);
                index = 484;
                retStatus &= SetU32(0x61417272, ref FSInfoSector, index);
                // Free Clusters
                index = 488;
                retStatus &= SetU32(0xFFFFFFFF, ref FSInfoSector, index);
                index = 492;
                retStatus &= SetU32(0x2, ref FSInfoSector, index);
                FSInfoSector[510] = 0x55;
                FSInfoSector[511] = 0xaa;

                // Initialize Root directory
                RootDirSector = new byte[512];
                index = 0;
                retStatus &= SetU32(0x0FFFFFF8, ref RootDirSector, index);
                index = 4;
                retStatus &= SetU32(0x0FFFFFFF, ref RootDirSector, index);
                index = 8;
                retStatus &= SetU32(0x0FFFFFFF, ref RootDirSector, index);
            }
            return retStatus;
        }

        /// <summary>
        /// Each cluster costs 4 bytes in each of FATCount FATs. So the FAT length in sectors is 4 ×
        /// (total − reserved) divided by (cluster bytes + 4 × FATCount), plus one. For example, 4 ×
        /// (4,194,272 − 63) / (16,384 + 8) = 1023, which gives 1024.
        /// </summary>
        private UInt32 GetSectorsPerFAT(UInt32 TotalSectorCount, UInt32 ReservedSectorCount, UInt32 SectorsPerCluster, byte FATCount, UInt32 BytesPerSector)
        {
            UInt64 TDiv;
            UInt64 BDiv;
            UInt64 FATByteSize = 4;
            UInt64 SectorsPerFAT;

            TDiv = FATByteSize * (TotalSectorCount - ReservedSectorCount);
            BDiv = SectorsPerCluster * BytesPerSector + FATByteSize * FATCount;

            SectorsPerFAT = (TDiv / BDiv) + 1;

            return (UInt32)SectorsPerFAT;
        }
    }
}
