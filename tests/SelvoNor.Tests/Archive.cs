/*
 * Reads back what SelvoNor wrote. Read looks a file up by hash and locale in the EIDOS_CD0 table
 * and copies its bytes from the part that holds them. DrmEntry finds an entry's header and data
 * inside a DRM's bytes.
 */
using System;
using System.IO;

namespace IxviNia.Tests
{
    /// <summary>
    /// Reads a file back from a game folder's archive through the table of EIDOS_CD0
    /// </summary>
    static class Archive
    {
        public static byte[] Read(string folder, uint hash, uint filter)
        {
            var table = new BinaryReader(new MemoryStream(File.ReadAllBytes(Path.Combine(folder, "EIDOS_CD0"))));
            int count = table.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                table.BaseStream.Position = 4 + i * 4;
                uint fileId = table.ReadUInt32();
                table.BaseStream.Position = 4 + count * 4 + i * 16;
                uint size = table.ReadUInt32();
                // Sectors are 2048 bytes and each part holds 157286400 bytes (76800 sectors).
                // Sector 76801 is offset 157288448, so it is read from EIDOS_CD1 at position 2048.
                long offset = table.ReadUInt32() * 2048L;
                if (fileId == hash && table.ReadUInt32() == filter)
                {
                    using (var part = File.OpenRead(Path.Combine(folder, "EIDOS_CD" + offset / 157286400)))
                    {
                        var bytes = new byte[size];
                        part.Position = offset % 157286400;
                        part.Read(bytes, 0, bytes.Length);
                        return bytes;
                    }
                }
            }
            throw new InvalidDataException(hash.ToString("X") + " is not in the archive");
        }

        /// <returns>where the data of the DRM entry with this id starts, and its header at headerOffset</returns>
        public static int DrmEntry(byte[] drm, uint id, out int headerOffset)
        {
            int count = BitConverter.ToInt32(drm, 4);
            int dataOffset = 8 + count * 20;
            for (headerOffset = 8; headerOffset < 8 + count * 20; headerOffset += 20)
            {
                if (BitConverter.ToUInt32(drm, headerOffset + 12) == id)
                {
                    return dataOffset;
                }
                // Each entry's data is followed by 8 bytes per reference, and the reference count
                // sits in the top 24 bits of the header's third word. For the stub's font
                // description (100 bytes with 2 references, 300 with 1, then 50), data starts at
                // 68, 184 and 492.
                dataOffset += (int)(BitConverter.ToUInt32(drm, headerOffset) + (BitConverter.ToUInt32(drm, headerOffset + 8) >> 8) * 8);
            }
            throw new InvalidDataException("no DRM entry " + id.ToString("X"));
        }
    }
}
