// Stand-in for Tomb Raider: Underworld's install folder, the host game that these machines lack.
// `GameFolder.exe <folder>` writes EIDOSECDLL.dll, a TombRaiderUnderworld.exe and one archive part,
// EIDOS_CD0, that holds every file SelvoNor's ADPATCH reads, laid out as LoadArchives and
// ExtractFromArchive read them (../shared/formats.md). Its data is filler, not the game's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace IxviNia.Stubs
{
    public static class GameFolder
    {
        public const uint AllLocales = 0xFFFFFFFF;
        public const uint FontTexture = 0x625B0E2D;
        public const uint StringTable = 0x7CD333D3;
        public const uint TurkishLocale = 0xFFFFFFE1;
        public const uint EnglishLocale = 0xFFFFFFE0;
        public const uint FontDescription = 0xB3AAAFD6;
        public const uint FontDescriptionId = 2;
        public const uint VoiceStream = 0x3A9C11E5;
        public const uint CinematicStream = 0x5F0D2B77;
        public const string Subtitle = "french\rBonjour\renglish\rHello\rgerman\rHallo\r";
        public static readonly uint[] FlagDrms = { 0x1DAFBB50, 0x54A2DCDD, 0x8FB5744A, 0x0A100C28, 0xCA44003F, 0x834967B2, 0x585ECF25, 0xA11D830E };
        public static readonly uint[] NonNextGenFlagDrms = { 0x0A100C28, 0xA11D830E };

        private const int s_SectorSize = 2048;

        private class Entry
        {
            public byte Type;
            public uint Id;
            public uint LangId;
            public byte[] Data;
            public uint References;
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Kullanım: GameFolder.exe <klasör>");
                return;
            }
            Create(args[0], 0);
        }

        /// <param name="leftOut">hash of an archive file to leave out, 0 for none</param>
        public static void Create(string folder, uint leftOut)
        {
            Directory.CreateDirectory(folder);
            // The game's EIDOSECDLL.dll and TombRaiderUnderworld.exe are Windows binaries, but
            // here both are short text, so the MD5 that the logging test takes of the executable
            // is the hash of this text.
            File.WriteAllText(Path.Combine(folder, "EIDOSECDLL.dll"), "stand-in");
            File.WriteAllText(Path.Combine(folder, "TombRaiderUnderworld.exe"), "stand-in game executable");

            var files = new List<Tuple<uint, uint, byte[]>>
            {
                Tuple.Create(FontTexture, AllLocales, Filler(3000, 0x11)),
                Tuple.Create(StringTable, EnglishLocale, Encoding.UTF8.GetBytes("english string table")),
                Tuple.Create(StringTable, TurkishLocale, Encoding.UTF8.GetBytes("string table to replace")),
                Tuple.Create(FontDescription, AllLocales, Drm(
                    new Entry { Type = 0, Id = 1, LangId = AllLocales, Data = Filler(100, 0x21), References = 2 },
                    new Entry { Type = 0, Id = FontDescriptionId, LangId = AllLocales, Data = Filler(300, 0x22), References = 1 },
                    new Entry { Type = 0, Id = 3, LangId = AllLocales, Data = Filler(50, 0x23) })),
                Tuple.Create(VoiceStream, AllLocales, SubtitleStream(112, 8)),
                Tuple.Create(CinematicStream, AllLocales, SubtitleStream(16, 16)),
            };
            foreach (uint hash in FlagDrms)
            {
                var entries = new List<Entry>
                {
                    new Entry { Type = 0, Id = 1, LangId = AllLocales, Data = Filler(100, 0x31), References = 2 },
                    new Entry { Type = 5, Id = 0x44F, LangId = 0x7FFFFFFF, Data = Filler(0x2AAD0, 0x32) },
                    new Entry { Type = 5, Id = 0x450, LangId = 0x7FFFFFFF, Data = Filler(0x2AAD0, 0x33) },
                };
                if (NonNextGenFlagDrms.Contains(hash))
                {
                    entries.Add(new Entry { Type = 5, Id = 0x455, LangId = AllLocales, Data = Filler(0x15578, 0x34) });
                }
                files.Add(Tuple.Create(hash, AllLocales, Drm(entries.ToArray())));
            }
            files = files.Where(f => f.Item1 != leftOut).OrderBy(f => f.Item1).ToList();

            using (var writer = new BinaryWriter(File.Create(Path.Combine(folder, "EIDOS_CD0"))))
            {
                writer.Write(files.Count);
                foreach (var file in files)
                {
                    writer.Write(file.Item1);
                }
                long sector = Sectors(4 + files.Count * 20);
                var sectors = new List<long>();
                foreach (var file in files)
                {
                    sectors.Add(sector);
                    writer.Write((uint)file.Item3.Length);
                    writer.Write((uint)sector);
                    writer.Write(file.Item2);
                    writer.Write(0u);
                    sector += Sectors(file.Item3.Length);
                }
                for (int i = 0; i < files.Count; i++)
                {
                    writer.Seek((int)(sectors[i] * s_SectorSize), SeekOrigin.Begin);
                    writer.Write(files[i].Item3);
                }
                writer.BaseStream.SetLength(sector * s_SectorSize);
            }
        }

        private static long Sectors(long size)
        {
            return (size + s_SectorSize - 1) / s_SectorSize;
        }

        private static byte[] Filler(int size, byte value)
        {
            return Enumerable.Repeat(value, size).ToArray();
        }

        private static byte[] Drm(params Entry[] entries)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(22u);
            writer.Write(entries.Length);
            foreach (var entry in entries)
            {
                writer.Write((uint)entry.Data.Length);
                writer.Write(entry.Type);
                writer.Write((byte)0);
                writer.Write((ushort)0);
                writer.Write(entry.References << 8);
                writer.Write(entry.Id);
                writer.Write(entry.LangId);
            }
            foreach (var entry in entries)
            {
                writer.Write(entry.Data);
                writer.Write(Filler((int)entry.References * 8, 0xEE));
            }
            return stream.ToArray();
        }

        /// <summary>
        /// A stream with a subtitle section at 2048 and one at 4096, as tools\VS.bin and tools\CS.bin name them
        /// </summary>
        private static byte[] SubtitleStream(int firstPrefix, int secondPrefix)
        {
            var stream = new MemoryStream(Filler(3 * s_SectorSize, 0x44));
            var writer = new BinaryWriter(stream);
            byte[] text = Encoding.UTF8.GetBytes(Subtitle);
            foreach (var section in new[] { Tuple.Create(2048, firstPrefix), Tuple.Create(4096, secondPrefix) })
            {
                writer.Seek(section.Item1, SeekOrigin.Begin);
                writer.Write(1);
                writer.Write(section.Item2 + 4 + text.Length);
                writer.Write(0L);
                writer.Write(Filler(section.Item2, 0x55));
                writer.Write(text.Length);
                writer.Write(text);
            }
            return stream.ToArray();
        }
    }
}
