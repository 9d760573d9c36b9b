/*
 * Process-wide static state shared by the program: the description of the main archive, a root
 * path, counts of original and new parts, and an open stream for a new part file. Each field
 * starts null, zero or default and holds whatever value was last assigned to it.
 */
using System;
using System.IO;

namespace IxviNia
{
    class Globals
    {
        public static BigFile MainArchive;

        public static String RootPath = null;
        public static uint NumOfOrgParts = 0;
        public static int NumOfNewParts = 0;

        public static FileStream NewPartFile = null;

        /// <summary>
        /// The header takes 20 bytes per file, a 4-byte ID followed by a 16-byte FileInfo, so the
        /// ID table starts at 0 and the info table at NumOfFiles * 4. For example, 10 files give a
        /// 200-byte header whose info records begin at offset 40.
        /// </summary>
        public struct BigFile
        {
            private int numOfFiles;
            public uint[] fileIDs;
            public FileInfo[] fileInfos;
            public FileStream[] bigFilesStream;

            /// <summary>
            /// Toplam dosya sayi
            /// </summary>
            public int NumOfFiles { get { return numOfFiles; } set { numOfFiles = value; } }

            /// <summary>
            /// Ana dosyanin baslik uzunlugu
            /// </summary>
            public uint HeaderSize { get { return (uint)(NumOfFiles * 20); } }

            /// <summary>
            /// Ikinci tabloyu almak icin dosya tablosunun offseti
            /// </summary>
            public uint OffsetTableFileInfos { get { return (uint)(NumOfFiles * 4); } }
        };

        /// <summary>
        /// Four 4-byte unsigned fields, 16 bytes per record, which matches the 16 bytes per file
        /// that HeaderSize counts after each ID.
        /// </summary>
        public struct FileInfo
        {
            public uint size;
            public uint offset;
            public uint filter;
            public uint unknown;

        };

    }
}
