/*
 * Patches a game installation's multi-part archive with replacement files, subtitle texts and
 * texture data, and can undo the patch. Main validates the arguments and the directory. DoPatching
 * then loads the file table from part 0, backs up its header and runs each import: extract an
 * archive file to a temp file, edit it, append it to a new part file and rewrite its offset and
 * size in part 0. Globals carries the shared table, part streams and part counts between these
 * steps. A header backup file marks a patched install, the registry records the added parts, and
 * any patching error restores the header.
 */
using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IxviNia
{
    using BigFile = Globals.BigFile;
    using FileInfo = Globals.FileInfo;

    partial class Program
    {
        /// <summary>
        /// Registry path under HKEY_LOCAL_MACHINE whose "NEW" value lists the numbers of the part
        /// files this patch added; WriteRegNewPartInfo writes it and ReadRegNewPartInfo reads it
        /// back.
        /// </summary>
        private static readonly string s_RegAppKey = @"SOFTWARE\ELVITRODilYukleyici";
        /// <summary>
        /// Second subkey that YedekDeleteNewParts removes after the application key; any exception
        /// from either removal is swallowed there.
        /// </summary>
        private static readonly string s_RegAppRootKey = @"SOFTWARE";
        private static readonly string s_LogSeparator = "----------------------------------------";
        /// <summary>
        /// Marker line that ImportNewSubtitle searches for; the line right after it is the one
        /// replaced. Matching is exact and case-sensitive.
        /// </summary>
        private static readonly string s_SubtitleLanguageLine = "english";
        #region VoiceSubtitleDatabase
        /// <summary>
        /// In-memory form of tools\VS.bin built by OpenVSDatabase, with one VoiceStream per archive
        /// file whose embedded subtitle sections get new text.
        /// </summary>
        struct VoiceStreamDatabase
        {
            int numOfStreams;
            public uint dataOffset;
            public VoiceStream[] voiceStreams;
            public int NumOfStreams {
                get { return numOfStreams; }
                // Setting the count resizes the array and keeps existing elements, so the count
                // must be assigned before any stream is filled in by index.
                set { numOfStreams = value; Array.Resize(ref voiceStreams, numOfStreams); }
            }
        }
        /// <summary>
        /// Identifies one archive file by hash plus filter, the same pair GetIndexOfFile matches,
        /// and lists the subtitle sections to rewrite in it.
        /// </summary>
        struct VoiceStream
        {
            public uint hash;
            public uint filter;
            int numOfSubtitles;
            public VoiceSubtitle[] voiceSubtitles;
            public int NumOfSubtitles {
                get { return numOfSubtitles; }
                set { numOfSubtitles = value; Array.Resize(ref voiceSubtitles, numOfSubtitles); }
            }
        }
        /// <summary>
        /// One subtitle section: its header's byte offset in the extracted file, plus parallel
        /// lists of replacement texts and their UTF-8 byte sizes. OpenVSDatabase always fills
        /// exactly one text.
        /// </summary>
        struct VoiceSubtitle
        {
            public uint offsetOfHeaderStream;
            public int NumOfTexts;
            public List<string> Texts;
            public List<int> SizeOfTexts;
        }

        /// <summary>
        /// One 20-byte entry header (4+1+1+2+4+4+4 bytes) of the container format read by
        /// GetDrmEntryList. Entries are matched by Id, Type and LangId, and each entry's data span
        /// is DataSize plus 8 bytes per reference.
        /// </summary>
        private struct DrmEntryHeader
        {
            public uint DataSize;
            public byte Type;
            public byte Flag;
            public ushort Dummy;
            public uint RefHeader;
            public uint Id;
            public uint LangId;

            /// <summary>
            /// The reference count sits above the low 8 bits of RefHeader. For example, 0x00000305
            /// gives 3 references, which add 24 bytes after the entry's data.
            /// </summary>
            public uint GetReferenceCount() => RefHeader >> 8;
        }

        /// <summary>
        /// Orders matched texture entries by their position in the entry list, ascending, for
        /// ImportTurkishFlag.
        /// </summary>
        private class EntryInfoIntermediateByIndex : IComparer<EntryInfoIntermediate>
        {
            public int Compare(EntryInfoIntermediate x, EntryInfoIntermediate y)
            {
                if (x.EntryIndex == y.EntryIndex)
                {
                    return 0;
                }
                else if (x.EntryIndex < y.EntryIndex)
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            }
        }

        /// <summary>
        /// Handles each stream in tools\CS.bin. It extracts the archive file and rebuilds it into a
        /// second temp file, copying unchanged bytes up to each listed subtitle section and writing
        /// a rebuilt section in its place. It then appends the result to a new part and points the
        /// header at it. A missing archive file, or any exception for one stream, only marks the
        /// run incomplete and moves on, so streams imported earlier stay imported.
        /// </summary>
        static void ImportCinematicSubtitles()
        {
            LogConsoleAndFile(Localization.TR_INFO_ImportingCinematicSubtitles, LogMsgType.Information);
            OpenCSDatabase(out CineStreamDatabase cs_data);
            bool isThereMissingFile = false;
            for (int i = 0; i < cs_data.NumOfStreams; ++i)
            {
                uint hash = cs_data.cinematicStreams[i].hash;
                uint locale = cs_data.cinematicStreams[i].filter;
                int index = GetIndexOfFile(hash, locale);
                if (index == -1)
                {
                    LoggingSystem.LogWarningMessage(Localization.TR_WARN_XFileIsMissing, hash.ToString("X"));
                    isThereMissingFile = true;
                    continue;
                }
                FileStream tempFile = null;
                FileStream workStream = null;
                MemoryStream stream = null;
                BinaryReader tempFileReader = null;
                try
                {
                    // Path.GetTempFileName creates an empty file, which is reopened with Create.
                    // ExtractFromArchive leaves the position at 0 for the copy loop below.
                    tempFile = File.Open(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite);
                    ExtractFromArchive(tempFile, index);

                    tempFileReader = new BinaryReader(tempFile);

                    workStream = File.Open(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite);
                    stream = new MemoryStream();
                    byte[] srcStream = null;

                    // Sections must be listed in ascending header offset, because each step copies
                    // forward from tempFile's current read position up to the next header.
                    for (int j = 0; j < cs_data.cinematicStreams[i].NumOfSubtitles; ++j)
                    {
                        stream.SetLength(0);
                        String subtitleText = null;
                        String subtitleTextImported = null;
                        int subsect_len = 0;
                        // Only a header at exactly byte 2048 selects the alternate prefix layout
                        // used below.
                        bool is_original_simon = (cs_data.cinematicStreams[i].cinematicSubtitles[j].offsetOfHeaderStream == 2048);

                        //Write to Offset of Stream Header
                        WriteFile(tempFile, workStream, cs_data.cinematicStreams[i].cinematicSubtitles[j].offsetOfHeaderStream - (uint)tempFile.Position);

                        //Read from Temp Stream
                        tempFile.Position += 4;
                        // The section header is 16 bytes: a skipped 4-byte field, the payload
                        // size, and 8 more skipped bytes. After the payload is read, tempFile sits
                        // at the end of this section, where the next copy resumes.
                        int size = tempFileReader.ReadInt32();
                        tempFile.Position += 8;
                        srcStream = tempFileReader.ReadBytes(size);

                        //Write to Temp Stream
                        subsect_len = (int)cs_data.cinematicStreams[i].cinematicSubtitles[j].offsetOfSubtitleStream - 16;
                        // subsect_len is the subtitle field's offset inside the payload. At that
                        // offset a 4-byte length precedes the UTF-8 text. With an
                        // offsetOfSubtitleStream of 120, the length is read at payload byte 104
                        // and the text starts at 108.
                        subtitleText = new String(Encoding.UTF8.GetChars(srcStream, subsect_len + 4, BitConverter.ToInt32(srcStream, subsect_len)));
                        // Replaces the text line after the language marker with the database text;
                        // the single-string overload wraps it in a one-item list.
                        subtitleTextImported = ImportNewSubtitle(subtitleText, cs_data.cinematicStreams[i].cinematicSubtitles[j].subtitleText);
                        size = subsect_len + 4 + Encoding.UTF8.GetByteCount(subtitleTextImported);
                        // Rounds the payload up to a multiple of 16. A 104-byte prefix, a 4-byte
                        // length and a 37-byte text give 145, stored as 160.
                        size = (size + 15) & ~15;
                        // Pre-sizing to header plus payload fills the skipped fields and the
                        // rounding tail with zeros, so Position can simply jump over them.
                        stream.SetLength(16 + size);

                        // New header: the constant 1 and the rounded payload size, followed by 8
                        // zero bytes.
                        stream.Write(BitConverter.GetBytes(1), 0, 4);
                        stream.Write(BitConverter.GetBytes(size), 0, 4);
                        stream.Position += 8;
                        // In the 2048 case the prefix is copied unchanged. Otherwise its first 4
                        // bytes are replaced by the new payload size minus 4, and the rest of the
                        // prefix is copied.
                        if (is_original_simon)
                        {
                            stream.Write(srcStream, 0, subsect_len);
                        }
                        else
                        {
                            stream.Write(BitConverter.GetBytes(size - 4), 0, 4);
                            stream.Write(srcStream, 4, subsect_len - 4);
                        }
                        stream.Write(BitConverter.GetBytes(Encoding.UTF8.GetByteCount(subtitleTextImported)), 0, 4);
                        stream.Write(Encoding.UTF8.GetBytes(subtitleTextImported), 0, Encoding.UTF8.GetByteCount(subtitleTextImported));

                        workStream.Write(stream.ToArray(), 0, (int)stream.Length);
                    }
                    // Copies whatever follows the last rewritten section, so the file keeps its
                    // trailing data.
                    if (tempFile.Length > tempFile.Position)
                    {
                        WriteFile(tempFile, workStream, (uint)(tempFile.Length - tempFile.Position));
                    }
                    // Order matters. A part must exist before ImportNewOffset reads its current
                    // length. The offset must also be recorded before WriteWithPadding appends, so
                    // the header points at the first byte of the appended data.
                    CreateNewPartIfNeeded((uint)workStream.Length);
                    ImportNewOffset(index);
                    ImportNewSize(index, (uint)workStream.Length);

                    workStream.Position = 0;
                    WriteWithPadding(workStream, Globals.NewPartFile, 2048);
                }
                catch
                {
                    // Any failure for this stream is only recorded, including a subtitle text
                    // without the marker line. Data already appended to a part for earlier streams
                    // stays.
                    isThereMissingFile = true;
                }
                finally
                {
                    // Both temp files are deleted after closing, whether or not the stream was
                    // imported.
                    if (tempFile != null)
                    {
                        string path = tempFile.Name;
                        tempFile.Close();
                        File.Delete(path);
                    }

                    if (workStream != null)
                    {
                        string path = workStream.Name;
                        workStream.Close();
                        File.Delete(path);
                    }

                    if (stream != null)
                    {
                        stream.Close();
                    }
                }
            }
            if (isThereMissingFile)
            {
                LogConsoleAndFile(Localization.TR_INFO_CinematicSubtitlesInComplete, LogMsgType.Information);
            }
            else
            {
                LogConsoleAndFile(Localization.TR_INFO_ImportingCinematicSubtitlesSuccess, LogMsgType.Information);
            }
        }

        /// <summary>
        /// Reads tools\CS.bin: a stream count and a data offset, then for every stream its hash,
        /// filter and subtitle count followed by 12-byte records (header offset, subtitle offset,
        /// text size). After all tables come the UTF-8 texts, in the same stream and subtitle
        /// order.
        /// </summary>
        static void OpenCSDatabase(out CineStreamDatabase cineStreamDatabase)
        {
            FileStream stream = null;
            try
            {
                cineStreamDatabase = new CineStreamDatabase();
                stream = File.Open(@"tools\CS.bin", FileMode.Open, FileAccess.Read);
                var br = new BinaryReader(stream);
                cineStreamDatabase.NumOfStreams = br.ReadInt32();
                cineStreamDatabase.dataOffset = br.ReadUInt32();

                for (int i = 0; i < cineStreamDatabase.NumOfStreams; ++i)
                {
                    // ref is needed because CinematicStream is a struct; a copy taken from the
                    // array would receive the reads and then be discarded.
                    ref var cinStream = ref cineStreamDatabase.cinematicStreams[i];
                    cinStream.hash = br.ReadUInt32();
                    cinStream.filter = br.ReadUInt32();
                    // Assigning the count resizes cinematicSubtitles, which the inner loop then
                    // fills by index.
                    cinStream.NumOfSubtitles = br.ReadInt32();

                    for (int j = 0; j < cinStream.NumOfSubtitles; ++j)
                    {
                        ref var cinSubtitle = ref cinStream.cinematicSubtitles[j];
                        cinSubtitle.offsetOfHeaderStream = br.ReadUInt32();
                        cinSubtitle.offsetOfSubtitleStream = br.ReadUInt32();
                        cinSubtitle.sizeOfSubtitle = br.ReadInt32();
                    }
                }
                // This second pass relies on the texts following every table record, using the
                // sizes read in the first pass.
                for (int i = 0; i < cineStreamDatabase.NumOfStreams; ++i)
                {
                    for (int j = 0; j < cineStreamDatabase.cinematicStreams[i].NumOfSubtitles; ++j)
                    {
                        var bytes = br.ReadBytes(cineStreamDatabase.cinematicStreams[i].cinematicSubtitles[j].sizeOfSubtitle);
                        cineStreamDatabase.cinematicStreams[i].cinematicSubtitles[j].subtitleText = new string(Encoding.UTF8.GetChars(bytes, 0, bytes.Length));
                    }
                }
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
        }

        /// <summary>
        /// In-memory form of tools\CS.bin, filled by OpenCSDatabase; setting the count property
        /// resizes the stream array.
        /// </summary>
        struct CineStreamDatabase
        {
            int numOfStreams;
            public uint dataOffset;
            public CinematicStream[] cinematicStreams;
            public int NumOfStreams {
                get { return numOfStreams; }
                set { numOfStreams = value; Array.Resize(ref cinematicStreams, numOfStreams); }
            }
        }
        /// <summary>
        /// Archive file identified by hash and filter, plus its subtitle records; setting
        /// NumOfSubtitles resizes the record array.
        /// </summary>
        struct CinematicStream
        {
            public uint hash;
            public uint filter;
            int numOfSubtitles;
            public CinematicSubtitle[] cinematicSubtitles;
            public int NumOfSubtitles {
                get { return numOfSubtitles; }
                set { numOfSubtitles = value; Array.Resize(ref cinematicSubtitles, numOfSubtitles); }
            }
        }
        /// <summary>
        /// ImportCinematicSubtitles subtracts 16 from offsetOfSubtitleStream to get an offset
        /// inside the section payload. sizeOfSubtitle is the byte length of subtitleText in the
        /// database file.
        /// </summary>
        struct CinematicSubtitle
        {
            public uint offsetOfHeaderStream;
            public uint offsetOfSubtitleStream;
            public string subtitleText;
            public int sizeOfSubtitle;
        }
        #endregion
        #region FontDescriptionFile
        /// <summary>
        /// Replaces one entry of an archive file's container with the entry in tools\fontbin.drm,
        /// which starts with a 20-byte header followed by that entry's complete data. The matching
        /// entry's header is overwritten in place and its data span is swapped for the new data,
        /// with all later bytes following it. The file then goes to a new part like the other
        /// imports. Unlike the subtitle imports, a missing target or entry throws and aborts
        /// patching.
        /// </summary>
        static void ImportFontDescription()
        {
            FileStream workFile = null;
            FileStream newDescriptionStream = null;
            string workFilePath = null;
            try
            {
                LogConsoleAndFile(Localization.TR_INFO_ImportingXFile, LogMsgType.Information);

                int iLoc = GetIndexOfFile(0xB3AAAFD6, 0xFFFFFFFF);
                if (iLoc == -1)
                {
                    throw new Exception(Localization.TR_ERR_TargetFileWasNotFound);
                }

                workFilePath = Path.GetTempFileName();
                workFile = File.Open(workFilePath, FileMode.Create, FileAccess.ReadWrite);

                ExtractFromArchive(workFile, iLoc);

                newDescriptionStream = File.Open(@"tools\fontbin.drm", FileMode.Open, FileAccess.Read);
                var newFontReader = new BinaryReader(newDescriptionStream);
                var origFontReader = new BinaryReader(workFile);
                var origFontWriter = new BinaryWriter(workFile);

                // GetDrmEntryList leaves the reader just past the header table, which is where the
                // first entry's data begins.
                GetDrmEntryList(origFontReader, out var origEntryList);
                int origEntriesCount = origEntryList.Count;

                DrmEntryHeader newEntryHeader;
                newEntryHeader.DataSize = newFontReader.ReadUInt32();
                newEntryHeader.Type = newFontReader.ReadByte();
                newEntryHeader.Flag = newFontReader.ReadByte();
                newEntryHeader.Dummy = newFontReader.ReadUInt16();
                newEntryHeader.RefHeader = newFontReader.ReadUInt32();
                newEntryHeader.Id = newFontReader.ReadUInt32();
                newEntryHeader.LangId = newFontReader.ReadUInt32();

                int foundIndex = -1;
                // offset tracks the data start of entry i, and newOffsetHeader tracks its header
                // (an 8-byte prefix plus 20 bytes per entry); both stop at the match.
                long offset = origFontReader.BaseStream.Position;
                long newOffsetHeader = 8;
                for (int i = 0; i < origEntriesCount; i++)
                {
                    if (newEntryHeader.Id == origEntryList[i].Id &&
                        newEntryHeader.Type == origEntryList[i].Type &&
                        newEntryHeader.LangId == origEntryList[i].LangId)
                    {
                        foundIndex = i;
                        break;
                    }

                    newOffsetHeader += 20;
                    // Example: if the two earlier entries have DataSize 100 and 64, one of them
                    // with 3 references, the match's header is at 48 and its data starts 188 bytes
                    // past the first data offset.
                    offset += origEntryList[i].DataSize;
                    offset += origEntryList[i].GetReferenceCount() * 8u;
                }

                if (foundIndex < 0)
                {
                    throw new Exception(Localization.TR_ERR_FontDescriptionTagIsMissing);
                }

                // Length of the old entry's data plus its reference table, which is the span being
                // removed.
                uint lenDropSection = origEntryList[foundIndex].DataSize + (origEntryList[foundIndex].GetReferenceCount() * 8);

                //Write Header
                workFile.Position = newOffsetHeader;
                origFontWriter.Write(newEntryHeader.DataSize);
                origFontWriter.Write(newEntryHeader.Type);
                origFontWriter.Write(newEntryHeader.Flag);
                origFontWriter.Write(newEntryHeader.Dummy);
                origFontWriter.Write(newEntryHeader.RefHeader);
                origFontWriter.Write(newEntryHeader.Id);
                origFontWriter.Write(newEntryHeader.LangId);

                // The tail after the old entry is read before anything is overwritten, since the
                // new data may be longer than the span it replaces.
                workFile.Position = offset + lenDropSection;
                byte[] remainingData = origFontReader.ReadBytes((int)(workFile.Length - workFile.Position));
                workFile.Position = offset;
                // newFontReader is already past the 20-byte header, so the rest of the tool file
                // is exactly the new entry's data.
                origFontWriter.Write(newFontReader.ReadBytes((int)(newDescriptionStream.Length - newDescriptionStream.Position)));
                origFontWriter.Write(remainingData);

                // Same order as in the subtitle imports: part, then offset, then size, then the
                // padded append.
                CreateNewPartIfNeeded((uint)workFile.Length);
                ImportNewOffset(iLoc);
                ImportNewSize(iLoc, (uint)workFile.Length);

                workFile.Position = 0;
                WriteWithPadding(workFile, Globals.NewPartFile, 2048);
                LogConsoleAndFile(Localization.TR_INFO_ImportingXFileComplete, LogMsgType.Information);
            }
            finally
            {
                if (newDescriptionStream != null)
                    newDescriptionStream.Close();

                if (workFile != null)
                {
                    workFile.Close();
                    File.Delete(workFilePath);
                }
            }
        }
        #endregion
        #region Font
        /// <summary>
        /// Replaces one whole archive file, found by a fixed hash with filter 0xFFFFFFFF, with
        /// tools\main_font.dds unchanged. A missing target throws and aborts the patch.
        /// </summary>
        static void ImportFont()
        {
            FileStream file = null;
            try
            {
                LogConsoleAndFile(Localization.TR_INFO_ImportingXFile, LogMsgType.Information);

                int iLoc = GetIndexOfFile(0x625B0E2D, 0xFFFFFFFF);
                if (iLoc == -1)
                {
                    throw new Exception(Localization.TR_ERR_TargetFileWasNotFound);
                }

                file = new FileStream(@"tools\main_font.dds", FileMode.Open, FileAccess.Read);
                ImportFile(file, iLoc, (uint)file.Length);
                LogConsoleAndFile(Localization.TR_INFO_ImportingXFileComplete, LogMsgType.Information);
            }
            finally
            {
                if (file != null)
                    file.Close();
            }
        }
        #endregion

        #region Localization
        /// <summary>
        /// Same whole-file replacement as ImportFont, using tools\tr_tr_local_t_l and a different
        /// hash and filter.
        /// </summary>
        static void ImportLocalTable()
        {
            FileStream file = null;
            try
            {
                LogConsoleAndFile(Localization.TR_INFO_ImportingXFile, LogMsgType.Information);

                int iLoc = GetIndexOfFile(0x7CD333D3, 0xFFFFFFE1);
                if (iLoc == -1)
                {
                    throw new Exception(Localization.TR_ERR_TargetFileWasNotFound);
                }

                file = new FileStream(@"tools\tr_tr_local_t_l", FileMode.Open, FileAccess.Read);
                ImportFile(file, iLoc, (uint)file.Length);
                LogConsoleAndFile(Localization.TR_INFO_ImportingXFileComplete, LogMsgType.Information);
            }
            finally
            {
                if (file != null)
                    file.Close();
            }
        }
        #endregion

        /// <summary>
        /// Expects the operation in args[0] and the game directory in args[1]. ADPATCH patches only
        /// when no header backup exists, and ADUNPATCH unpatches only when one does. The exit code
        /// is 1 only when a patch or unpatch finished. It is 0 for refusals, unknown operations, a
        /// directory without the expected DLL and any exception caught around the operation.
        /// </summary>
        private static void Main(string[] args)
        {
            Console.InputEncoding = Encoding.UTF8;
            Console.OutputEncoding = Encoding.UTF8;
            int exitCode = 0;

            // Fewer than two arguments prints the usage text and leaves the exit code at its
            // default of 0.
            if (args.Length < 2)
            {
                Console.WriteLine(Localization.TR_ERR_TRLinstallerUsage);
                return;
            }

            var clientDir = args[1];
            var operation = args[0];
            var secondOperations = string.Empty;
            if (string.IsNullOrEmpty(clientDir) || string.IsNullOrEmpty(operation))
                return;

            if (args.Length > 2)
            {
                secondOperations = args[2];
                if (secondOperations == "/disablelogging")
                    LoggingSystem.EnableLogging(clientDir);
            }

            LogSystemInfo();

            // The console color is saved here and restored at the end, because the branches below
            // change it.
            var curColor = Console.ForegroundColor;

            // Must run before IsGameFolder and every later step, since they build paths from
            // Globals.RootPath.
            ResetGlobals(clientDir);

            if (IsGameFolder())
            {
                LogGameInfo();

                LoggingSystem.LogMessage(Localization.TR_LOG_GameFolder, true);
                LoggingSystem.LogMessage(s_LogSeparator);
                try
                {
                    // Operations other than these two fall through with exit code 0 and no
                    // message.
                    switch (operation)
                    {
                        case "ADPATCH":
                            if (!IsAlreadyPatched())
                            {
                                DoPatching();
                                exitCode = 1;
                            }
                            else
                            {
                                Console.ForegroundColor = ConsoleColor.Yellow;
                                LogConsoleAndFile(Localization.TR_WARN_CancellingPromptAlreadyPatched, LogMsgType.Warning);
                                exitCode = 0;
                            }
                            break;
                        case "ADUNPATCH":
                            if (IsAlreadyPatched())
                            {
                                UndoPatching();
                                exitCode = 1;
                            }
                            else
                            {
                                Console.ForegroundColor = ConsoleColor.Yellow;
                                LogConsoleAndFile(Localization.TR_WARN_CancellingPromptNotPatched, LogMsgType.Warning);
                                exitCode = 0;
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // For ADPATCH, DoPatching has already restored the header and removed new
                    // parts before the exception arrives here; this block only logs type, message
                    // and throwing method.
                    Console.ForegroundColor = ConsoleColor.Red;
                    LogConsoleAndFile(Localization.TR_ERR_OccurredErrorPatching, LogMsgType.Error);
                    LoggingSystem.LogMessage(Localization.TR_LOG_ExceptionInformationBegin, true);
                    LoggingSystem.LogMessage(s_LogSeparator);
                    LoggingSystem.LogMessage(Localization.TR_LOG_ExTypeInfo, ex.GetType().ToString());
                    LoggingSystem.LogMessage(Localization.TR_LOG_ExMsgInfo, ex.Message);
                    LoggingSystem.LogMessage(Localization.TR_LOG_ExSiteInfo, ex.TargetSite.ToString());
                    exitCode = 0;
                }
            }
            else
            {
                LogConsoleAndFile(Localization.TR_ERR_XIsNotGameFolder, clientDir, LogMsgType.Error);
                exitCode = 0;
            }

            // Logging is closed and the exit code set on every path that passes the argument
            // checks.
            LoggingSystem.DisableLogging();
            Console.ForegroundColor = curColor;
            Environment.ExitCode = exitCode;
        }

        /// <summary>
        /// Each console message waits 100 ms first, so a run's duration grows with the number of
        /// messages.
        /// </summary>
        static void WaitAndWriteToConsole(string msg)
        {
            System.Threading.Thread.Sleep(100);
            Console.WriteLine(msg);
        }
        static void WaitAndWriteToConsole(string format, string msg)
        {
            System.Threading.Thread.Sleep(100);
            Console.WriteLine(format, msg);
        }
        /// <summary>
        /// Prints the message and sends it to the log method matching its type; a type outside the
        /// four handled here is only printed.
        /// </summary>
        static void LogConsoleAndFile(string format, string msg, LogMsgType logMsgType)
        {
            WaitAndWriteToConsole(format, msg);
            switch (logMsgType)
            {
                case (LogMsgType.Error):
                    LoggingSystem.LogErrorMessage(format, msg);
                    break;
                case (LogMsgType.Information):
                    LoggingSystem.LogInformationMessage(format, msg);
                    break;
                case (LogMsgType.Warning):
                    LoggingSystem.LogWarningMessage(format, msg);
                    break;
                case (LogMsgType.General):
                    LoggingSystem.LogMessage(format, msg);
                    break;
            }
        }
        /// <summary>
        /// Same routing as the formatted overload, for a message without an argument.
        /// </summary>
        static void LogConsoleAndFile(string msg, LogMsgType logMsgType)
        {
            WaitAndWriteToConsole(msg);
            switch (logMsgType)
            {
                case (LogMsgType.Error):
                    LoggingSystem.LogErrorMessage(msg);
                    break;
                case (LogMsgType.Information):
                    LoggingSystem.LogInformationMessage(msg);
                    break;
                case (LogMsgType.Warning):
                    LoggingSystem.LogWarningMessage(msg);
                    break;
                case (LogMsgType.General):
                    LoggingSystem.LogMessage(msg);
                    break;
            }
        }

        /// <summary>
        /// Clears the table and new-part state before a run. The trailing backslash lets later code
        /// append file names directly.
        /// </summary>
        static void ResetGlobals(string dir)
        {
            Globals.MainArchive = new BigFile();
            Globals.NumOfNewParts = 0;
            Globals.RootPath = dir + "\\";
            Globals.NewPartFile = null;
        }

        /// <summary>
        /// A directory counts as the game folder when one specific DLL exists in it; nothing else
        /// is checked.
        /// </summary>
        static bool IsGameFolder()
        {
            return File.Exists(Globals.RootPath + "EIDOSECDLL.dll");
        }

        /// <summary>
        /// The header backup file doubles as the patched marker: CreateBackup writes it and
        /// RecoverBackup deletes it.
        /// </summary>
        static bool IsAlreadyPatched()
        {
            return File.Exists(Globals.RootPath + "BigfileHeaderBackup.adbp");
        }

        /// <summary>
        /// Closes the current new part and every part stream, then sets both references to null, so
        /// a second call does nothing.
        /// </summary>
        static void CloseArchiveStreams()
        {
            if (Globals.NewPartFile != null)
            {
                Globals.NewPartFile.Close();
                Globals.NewPartFile = null;
            }
            if (Globals.MainArchive.bigFilesStream != null)
            {
                for (int i = 0; i < Globals.MainArchive.bigFilesStream.Length; i++)
                {
                    if (Globals.MainArchive.bigFilesStream[i] != null)
                    {
                        Globals.MainArchive.bigFilesStream[i].Close();
                    }
                }
                Globals.MainArchive.bigFilesStream = null;
            }
        }

        /// <summary>
        /// Parses the registry value as semicolon-separated part numbers, so "3;4;" gives {3, 4}. A
        /// missing key or value, or a non-numeric entry, yields null instead of throwing.
        /// </summary>
        static void ReadRegNewPartInfo(out int[] newParts)
        {
            newParts = null;
            RegistryKey lmKey = null;

            try
            {
                lmKey = Registry.LocalMachine.OpenSubKey(s_RegAppKey);

                var s = (string)lmKey.GetValue("NEW");
                var splittedStrs = s.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                newParts = new int[splittedStrs.Length];
                for (int i = 0; i < newParts.Length; i++)
                {
                    newParts[i] = int.Parse(splittedStrs[i]);
                }
            }
            catch
            {
                newParts = null;
            }
            finally
            {
                if (lmKey != null)
                    lmKey.Close();
            }
        }

        /// <summary>
        /// Best-effort removal of the part files recorded in the registry, then of the registry
        /// keys; each failure is swallowed. DoPatching calls it first, so parts from an earlier run
        /// are gone before new ones reuse their numbers. UndoPatching calls it after the header is
        /// restored.
        /// </summary>
        static void YedekDeleteNewParts()
        {
            try
            {
                int[] newParts = null;
                ReadRegNewPartInfo(out newParts);

                if (newParts != null)
                {
                    for (int i = 0; i < newParts.Length; i++)
                    {
                        try
                        {
                            File.Delete(Globals.RootPath + "EIDOS_CD" + newParts[i].ToString());
                        }
                        catch
                        {
                        }
                    }
                }

                // false means a missing key is not an error.
                Registry.LocalMachine.DeleteSubKey(s_RegAppKey, false);
                Registry.LocalMachine.DeleteSubKey(s_RegAppRootKey, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stores the numbers of the parts added this run, which follow the original ones. With 3
        /// original and 2 new parts the value is "3;4;". Any failure is swallowed.
        /// </summary>
        static void WriteRegNewPartInfo()
        {
            RegistryKey lmKey = null;
            try
            {
                string s = string.Empty;
                for (int i = 0; i < Globals.NumOfNewParts; i++)
                {
                    s = s + (Globals.NumOfOrgParts + i).ToString() + ";";
                }

                lmKey = Registry.LocalMachine.CreateSubKey(s_RegAppKey);
                lmKey.SetValue("NEW", s, RegistryValueKind.String);
            }
            catch
            {
            }
            finally
            {
                if (lmKey != null)
                    lmKey.Close();
            }
        }

        /// <summary>
        /// Reads the file table from the start of part 0: a file count, that many 4-byte hashes,
        /// then 16 bytes per file (size, offset in 2048-byte units, filter, a fourth field). It
        /// then derives how many original parts exist from the largest offset and opens them all.
        /// Part 0 is opened writable because header edits go there.
        /// </summary>
        static void LoadArchives()
        {
            FileStream bigfileStream = null;

            LogConsoleAndFile(Localization.TR_INFO_LoadingMainArchive, LogMsgType.Information);
            try
            {
                bigfileStream = new FileStream(Globals.RootPath + "EIDOS_CD0", FileMode.Open, FileAccess.Read);

                var br = new BinaryReader(bigfileStream);

                Globals.MainArchive.NumOfFiles = br.ReadInt32();
                Globals.MainArchive.fileIDs = new uint[Globals.MainArchive.NumOfFiles];
                Globals.MainArchive.fileInfos = new FileInfo[Globals.MainArchive.NumOfFiles];

                for (int i = 0; i < Globals.MainArchive.NumOfFiles; i++)
                {
                    Globals.MainArchive.fileIDs[i] = br.ReadUInt32();
                }

                for (int i = 0; i < Globals.MainArchive.NumOfFiles; i++)
                {
                    Globals.MainArchive.fileInfos[i].size = br.ReadUInt32();
                    Globals.MainArchive.fileInfos[i].offset = br.ReadUInt32();
                    Globals.MainArchive.fileInfos[i].filter = br.ReadUInt32();
                    Globals.MainArchive.fileInfos[i].unknown = br.ReadUInt32();
                }
            }
            finally
            {
                if (bigfileStream != null)
                    bigfileStream.Close();
                bigfileStream = null;
            }

            // The part count is the ceiling of the largest byte offset divided by 157286400, the
            // per-part size ExtractFromArchive also uses. A largest offset of 300,000,000 bytes
            // gives (300,000,000 + 157,286,399) / 157,286,400 = 2 parts.
            ulong max = 0;

            for (int i = 0; i < Globals.MainArchive.NumOfFiles; i++)
            {
                max = Math.Max(max, (ulong)Globals.MainArchive.fileInfos[i].offset * 2048);
            }
            max += 157286399;
            unchecked
            {
                uint numOfFiles = (uint)(max / 157286400);

                Globals.NumOfOrgParts = numOfFiles;
                Globals.MainArchive.bigFilesStream = new FileStream[numOfFiles];

                for (int i = 0; i < numOfFiles; i++)
                {
                    string name = Globals.RootPath + "EIDOS_CD" + i.ToString();
                    if (i == 0)
                        Globals.MainArchive.bigFilesStream[i] = new FileStream(name, FileMode.Open, FileAccess.ReadWrite);
                    else
                        Globals.MainArchive.bigFilesStream[i] = new FileStream(name, FileMode.Open, FileAccess.Read);
                }
            }
            LogConsoleAndFile(Localization.TR_INFO_LoadingMainArchiveComplete, LogMsgType.Information);
        }

        /// <summary>
        /// Copies the first HeaderSize + 4 bytes of part 0 to the backup file, prefixed by that
        /// byte count so RecoverHeader knows how much to write back. If writing fails, the partial
        /// file is deleted so IsAlreadyPatched does not report a patch.
        /// </summary>
        static void CreateBackup()
        {
            bool fileIsOk = false;
            FileStream backupStream = null;

            LogConsoleAndFile(Localization.TR_INFO_CreatingBackup, LogMsgType.Information);
            try
            {
                backupStream = File.OpenWrite(Globals.RootPath + "BigfileHeaderBackup.adbp");
                BinaryWriter bw = new BinaryWriter(backupStream);
                BinaryReader br = new BinaryReader(Globals.MainArchive.bigFilesStream[0]);
                Globals.MainArchive.bigFilesStream[0].Seek(0, SeekOrigin.Begin);

                var headerSize = Globals.MainArchive.HeaderSize + 4;
                bw.Write(headerSize);
                bw.Write(br.ReadBytes((int)headerSize));
                backupStream.Flush();
                fileIsOk = true;
            }
            finally
            {
                if (backupStream != null)
                {
                    string name = backupStream.Name;
                    backupStream.Close();
                    if (!fileIsOk)
                        File.Delete(name);
                }
            }

            LogConsoleAndFile(Localization.TR_INFO_CreatingBackupComplete, LogMsgType.Information);
        }

        /// <summary>
        /// Deletes parts numbered from NumOfOrgParts upward using this run's counter, so it only
        /// knows parts created in the current process. The counter is reset afterwards.
        /// </summary>
        static void DeleteNewParts()
        {
            for (int i = 0; i < Globals.NumOfNewParts; i++)
            {
                try
                {
                    File.Delete(Globals.RootPath + @"EIDOS_CD" + (Globals.NumOfOrgParts + i).ToString());
                }
                catch { }
            }
            Globals.NumOfNewParts = 0;
        }

        /// <summary>
        /// Rollback order: streams are closed first so part 0 can be reopened for writing and new
        /// parts deleted. Then the header is restored, then the new parts are removed.
        /// </summary>
        static void OnArchiveError()
        {
            CloseArchiveStreams();
            RecoverBackup();
            DeleteNewParts();
        }

        /// <summary>
        /// Runs the whole patch in a fixed order. Stale parts listed in the registry are removed,
        /// the table is loaded, and the header is backed up before anything in part 0 changes. Then
        /// the imports append data and rewrite entries, and the new part numbers are recorded. Any
        /// exception rolls back through OnArchiveError and is rethrown to Main.
        /// </summary>
        static void DoPatching()
        {

            try
            {
                Console.ForegroundColor = ConsoleColor.DarkCyan;
                LogConsoleAndFile(Localization.TR_INFO_PatchingProcessBegins, LogMsgType.Information);

                YedekDeleteNewParts();

                LoadArchives();

                CreateBackup();

                ImportFont();

                ImportLocalTable();

                ImportFontDescription();

                ImportVoiceSubtitles();

                ImportCinematicSubtitles();

                ImportTurkishFlag();

                WriteRegNewPartInfo();

                CloseArchiveStreams();

                LogConsoleAndFile(Localization.TR_INFO_PatchingProcessSuccess, LogMsgType.Information);

            }
            catch (Exception e)
            {
                OnArchiveError();
                throw e;
            }
        }

        /// <summary>
        /// Reads the 4-byte length CreateBackup stored and copies that many following bytes over
        /// the start of part 0. FileMode.Open with write access leaves the rest of part 0 as it is.
        /// </summary>
        static void RecoverHeader(FileStream backupFile)
        {
            FileStream eidos0 = null;

            try
            {
                eidos0 = File.Open(Globals.RootPath + @"EIDOS_CD0", FileMode.Open, FileAccess.Write);
                BinaryReader br = new BinaryReader(backupFile);
                uint headerSize = br.ReadUInt32();
                WriteFile(backupFile, eidos0, headerSize);
            }
            finally
            {
                if (eidos0 != null)
                {
                    eidos0.Close();
                }
            }
        }

        /// <summary>
        /// Restores the header and then deletes the backup, which also clears the patched marker.
        /// Once the backup has been opened, the delete runs even if restoring throws.
        /// </summary>
        static void RecoverBackup()
        {
            FileStream backupFile = null;

            try
            {
                backupFile = File.Open(Globals.RootPath + @"BigfileHeaderBackup.adbp", FileMode.Open, FileAccess.Read);
                RecoverHeader(backupFile);
            }
            finally
            {
                if (backupFile != null)
                {
                    string backupPath = backupFile.Name;
                    backupFile.Close();
                    File.Delete(backupPath);
                }
            }
        }

        /// <summary>
        /// The header is restored first, so part 0 no longer points into the added parts; then
        /// those parts and the registry record are removed.
        /// </summary>
        static void UndoPatching()
        {
            Console.ForegroundColor = ConsoleColor.DarkCyan;
            LogConsoleAndFile(Localization.TR_INFO_UnpatchingProcessBegins, LogMsgType.Information);

            RecoverBackup();

            YedekDeleteNewParts();

            LogConsoleAndFile(Localization.TR_INFO_UnpatchingProcessSuccess, LogMsgType.Information);
        }

        static void LogSystemInfo()
        {
            LoggingSystem.LogMessage(Localization.TR_LOG_SI_SystemInfo, true);
            LoggingSystem.LogMessage(s_LogSeparator);
            LoggingSystem.LogMessage(Localization.TR_LOG_SI_OSVersion, Environment.OSVersion.ToString());
            LoggingSystem.LogMessage(Localization.TR_LOG_SI_UsedArchBy_BS, Environment.Is64BitOperatingSystem ? "X86-64" : "X86");
            LoggingSystem.LogMessage(Localization.TR_LOG_SI_UsedArchBy_Deployer, Environment.Is64BitProcess ? "X86-64" : "X86");
            LoggingSystem.LogMessage(Localization.TR_LOG_SI_UsedDotNetVersion, Environment.Version.ToString());
        }

        static void LogGameInfo()
        {
            LoggingSystem.LogMessage(Localization.TR_LOG_GI_GameInfo, true);
            LoggingSystem.LogMessage(s_LogSeparator);
            LoggingSystem.LogMessage(Localization.TR_LOG_GI_GameEXEHash, GetGameExecutableHash());
            LoggingSystem.LogMessage(Localization.TR_LOG_GI_GameLocation, Globals.RootPath);
        }

        /// <summary>
        /// Returns the MD5 of the game executable as uppercase hex. Each byte uses format "X"
        /// without padding, so 0x0A contributes "A" and the result can be shorter than 32
        /// characters. Any failure returns the localized unknown value.
        /// </summary>
        static string GetGameExecutableHash()
        {
            string retStr = string.Empty;

            string filePath = Path.Combine(Globals.RootPath, "TombRaiderUnderworld.exe");

            FileStream exeFile = null;
            try
            {
                exeFile = File.Open(filePath, FileMode.Open);

                MD5CryptoServiceProvider csp = new MD5CryptoServiceProvider();
                csp.Initialize();
                csp.ComputeHash(exeFile);

                byte[] hashValue = csp.Hash;
                for (int i = 0; i < hashValue.Length; i++)
                {
                    byte b = hashValue[i];
                    retStr += b.ToString("X");
                }
            }
            catch
            {
                retStr = Localization.TR_ERR_UnknownValue;
            }
            finally
            {
                if (exeFile != null)
                    exeFile.Close();
            }
            return retStr;
        }

        #region New Turkish Flag
        /// <summary>
        /// An archive file, identified by hash and filter, and the entries inside it whose data is
        /// overwritten with image data.
        /// </summary>
        struct DrmTexInfo
        {
            public uint Hash;
            public uint Filter;
            public TexBlockInfo[] TexBlocks;
        }
        struct TexBlockInfo
        {
            public DrmEntryHeader Entry;
            public FlagImageType FlagTexType;
        }

        /// <summary>
        /// Values double as indexes into the list of image blocks read in ImportTurkishFlag: 0 and
        /// 1 take the two 0x2AAB8-byte blocks, and 2 takes the 0x15560-byte one.
        /// </summary>
        enum FlagImageType
        {
            NextGenBlackAndWhite = 0,
            NextGenNormal = 1,
            NonNextGenNormal = 2,
        }

        /// <summary>
        /// Built once by InitDrmTexInfos and only read afterwards.
        /// </summary>
        static DrmTexInfo[] s_DrmTexInfos;
        static bool s_IsInitializedDrmTex = false;

        /// <summary>
        /// Fills eight targets; only Id, Type and LangId of each entry are used for matching. Each
        /// listed DataSize exceeds its image block by 24 bytes (0x2AAD0 - 0x2AAB8 and 0x15578 -
        /// 0x15560), the same offset ImportTurkishFlag skips before writing.
        /// </summary>
        static void InitDrmTexInfos()
        {
            if (s_IsInitializedDrmTex)
            {
                return;
            }
            s_IsInitializedDrmTex = true;

            s_DrmTexInfos = new DrmTexInfo[8];

            s_DrmTexInfos[0].Hash = 0x1DAFBB50;
            s_DrmTexInfos[0].Filter = 0xFFFFFFFF;
            s_DrmTexInfos[0].TexBlocks = new TexBlockInfo[2];
            s_DrmTexInfos[0].TexBlocks[0].Entry = new DrmEntryHeader();
            s_DrmTexInfos[0].TexBlocks[0].Entry.DataSize = 0x0002AAD0;
            s_DrmTexInfos[0].TexBlocks[0].Entry.Type = 5;
            s_DrmTexInfos[0].TexBlocks[0].Entry.Flag = 0;
            s_DrmTexInfos[0].TexBlocks[0].Entry.Dummy = 0;
            s_DrmTexInfos[0].TexBlocks[0].Entry.RefHeader = 0;
            s_DrmTexInfos[0].TexBlocks[0].Entry.Id = 0x00000450;
            s_DrmTexInfos[0].TexBlocks[0].Entry.LangId = 0x7FFFFFFF;
            s_DrmTexInfos[0].TexBlocks[0].FlagTexType = FlagImageType.NextGenBlackAndWhite;
            // Struct assignment copies the header, so changing Id on the copy leaves block 0
            // unchanged.
            s_DrmTexInfos[0].TexBlocks[1].Entry = s_DrmTexInfos[0].TexBlocks[0].Entry;
            s_DrmTexInfos[0].TexBlocks[1].Entry.Id = 0x0000044F;
            s_DrmTexInfos[0].TexBlocks[1].FlagTexType = FlagImageType.NextGenNormal;

            s_DrmTexInfos[1].Hash = 0x54A2DCDD;
            s_DrmTexInfos[1].Filter = 0xFFFFFFFF;
            s_DrmTexInfos[1].TexBlocks = new TexBlockInfo[2];
            // CopyTo copies the struct elements, so this target gets its own two blocks, identical
            // to target 0's.
            s_DrmTexInfos[0].TexBlocks.CopyTo(s_DrmTexInfos[1].TexBlocks, 0);

            s_DrmTexInfos[2].Hash = 0x8FB5744A;
            s_DrmTexInfos[2].Filter = 0xFFFFFFFF;
            s_DrmTexInfos[2].TexBlocks = new TexBlockInfo[2];
            s_DrmTexInfos[0].TexBlocks.CopyTo(s_DrmTexInfos[2].TexBlocks, 0);

            s_DrmTexInfos[3].Hash = 0x0A100C28;
            s_DrmTexInfos[3].Filter = 0xFFFFFFFF;
            s_DrmTexInfos[3].TexBlocks = new TexBlockInfo[3];
            s_DrmTexInfos[0].TexBlocks.CopyTo(s_DrmTexInfos[3].TexBlocks, 0);
            s_DrmTexInfos[3].TexBlocks[2].Entry = new DrmEntryHeader();
            s_DrmTexInfos[3].TexBlocks[2].Entry.DataSize = 0x00015578;
            s_DrmTexInfos[3].TexBlocks[2].Entry.Type = 5;
            s_DrmTexInfos[3].TexBlocks[2].Entry.Flag = 0;
            s_DrmTexInfos[3].TexBlocks[2].Entry.Dummy = 0;
            s_DrmTexInfos[3].TexBlocks[2].Entry.RefHeader = 0;
            s_DrmTexInfos[3].TexBlocks[2].Entry.Id = 0x00000455;
            s_DrmTexInfos[3].TexBlocks[2].Entry.LangId = 0xFFFFFFFF;
            s_DrmTexInfos[3].TexBlocks[2].FlagTexType = FlagImageType.NonNextGenNormal;

            s_DrmTexInfos[4].Hash = 0xCA44003F;
            s_DrmTexInfos[4].Filter = 0xFFFFFFFF;
            s_DrmTexInfos[4].TexBlocks = new TexBlockInfo[2];
            s_DrmTexInfos[0].TexBlocks.CopyTo(s_DrmTexInfos[4].TexBlocks, 0);

            s_DrmTexInfos[5].Hash = 0x834967B2;
            s_DrmTexInfos[5].Filter = 0xFFFFFFFF;
            s_DrmTexInfos[5].TexBlocks = new TexBlockInfo[2];
            s_DrmTexInfos[0].TexBlocks.CopyTo(s_DrmTexInfos[5].TexBlocks, 0);

            s_DrmTexInfos[6].Hash = 0x585ECF25;
            s_DrmTexInfos[6].Filter = 0xFFFFFFFF;
            s_DrmTexInfos[6].TexBlocks = new TexBlockInfo[2];
            s_DrmTexInfos[0].TexBlocks.CopyTo(s_DrmTexInfos[6].TexBlocks, 0);

            s_DrmTexInfos[7].Hash = 0xA11D830E;
            s_DrmTexInfos[7].Filter = 0xFFFFFFFF;
            s_DrmTexInfos[7].TexBlocks = new TexBlockInfo[3];
            // Target 7 gets the same three blocks as target 3.
            s_DrmTexInfos[3].TexBlocks.CopyTo(s_DrmTexInfos[7].TexBlocks, 0);
        }

        /// <summary>
        /// Reads three image blocks from tools\story.raw, then handles each target. It extracts the
        /// archive file, finds every listed entry and overwrites each entry's data from byte 24
        /// onward with the block for its image type. It then appends the file to a new part. The
        /// file size never changes. A missing target or entry throws, which aborts the patch and
        /// triggers rollback.
        /// </summary>
        static void ImportTurkishFlag()
        {
            LogConsoleAndFile(Localization.TR_INFO_ImportingTRFlag, LogMsgType.Information);
            InitDrmTexInfos();

            List<byte[]> trFlagFileDatas = new List<byte[]>(3);
            using (var story_raw = File.Open(@"tools\story.raw", FileMode.Open))
            using (var br = new BinaryReader(story_raw))
            {
                // Blocks are read back to back, 0x2AAB8 + 0x2AAB8 + 0x15560 bytes in all, in
                // FlagImageType order.
                trFlagFileDatas.Add(br.ReadBytes(0x2AAB8));
                trFlagFileDatas.Add(br.ReadBytes(0x2AAB8));
                trFlagFileDatas.Add(br.ReadBytes(0x15560));
            }

            for (int i = 0; i < s_DrmTexInfos.Length; ++i)
            {
                FileStream workFile = null;
                try
                {
                    int archiveIndex = GetIndexOfFile(s_DrmTexInfos[i].Hash, s_DrmTexInfos[i].Filter);
                    if (archiveIndex == -1)
                    {
                        string message = string.Format(Localization.TR_ERR_CannotFoundXInMainArchive, s_DrmTexInfos[i].Hash.ToString("X"));
                        throw new Exception(message);
                    }

                    workFile = File.Open(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite);
                    ExtractFromArchive(workFile, archiveIndex);

                    var workFileReader = new BinaryReader(workFile);
                    var workFileWriter = new BinaryWriter(workFile);

                    GetDrmEntryList(workFileReader, out var entries);

                    int numOfEntries = entries.Count;
                    // Data starts right after the header table, where GetDrmEntryList stopped;
                    // headerOffset starts past the 8-byte prefix.
                    long contentOffset = workFileReader.BaseStream.Position;
                    long headerOffset = 8;

                    var texBlocks = s_DrmTexInfos[i].TexBlocks;
                    int numOfTexBlocks = texBlocks.Length;
                    // A DataOffset of zero marks a block not yet matched. Real data offsets are
                    // never zero, since they come after the header table.
                    var entryInfos = new EntryInfoIntermediate[numOfTexBlocks];

                    int remainingEntries = numOfTexBlocks;

                    // Each entry claims at most one block, and each block at most one entry; the
                    // scan stops early once all blocks are found.
                    for (int j = 0; j < numOfEntries && remainingEntries > 0; ++j)
                    {
                        for (int k = 0; k < numOfTexBlocks; ++k)
                        {
                            // Assigned already
                            if (entryInfos[k].DataOffset > 0)
                            {
                                continue;
                            }

                            var tb_entry = texBlocks[k].Entry;

                            // No Match
                            if ((tb_entry.Id != entries[j].Id) ||
                                (tb_entry.Type != entries[j].Type) ||
                                (tb_entry.LangId != entries[j].LangId))
                            {
                                continue;
                            }

                            // Found
                            var entryInfo = new EntryInfoIntermediate();
                            entryInfo.EntryIndex = j;
                            entryInfo.BlockIndex = k;
                            entryInfo.HeaderOffset = headerOffset;
                            entryInfo.DataOffset = contentOffset;
                            entryInfos[k] = entryInfo;
                            remainingEntries -= 1;
                            break;
                        }

                        // Advances past this entry whether or not it matched: 20 header bytes, and
                        // DataSize plus 8 bytes per reference of data.
                        headerOffset += 20;
                        contentOffset += entries[j].DataSize;
                        contentOffset += entries[j].GetReferenceCount() * 8;
                    }

                    if (remainingEntries > 0)
                    {
                        throw new Exception("TR Flag sections are missing!");
                    }

                    // Sort by Index, Ascending
                    Array.Sort(entryInfos, new EntryInfoIntermediateByIndex());

                    for (int k = 0; k < entryInfos.Length; ++k)
                    {
                        // Writes start 24 bytes into the entry's data and run for the block's
                        // length; entries are never resized.
                        workFile.Position = entryInfos[k].DataOffset + 24;
                        var blockIndex = entryInfos[k].BlockIndex;
                        var blockType = (int)texBlocks[blockIndex].FlagTexType;
                        workFileWriter.Write(trFlagFileDatas[blockType]);
                    }

                    CreateNewPartIfNeeded((uint)workFile.Length);
                    ImportNewOffset(archiveIndex);
                    ImportNewSize(archiveIndex, (uint)workFile.Length);

                    workFile.Position = 0;
                    WriteWithPadding(workFile, Globals.NewPartFile, 2048);
                }
                finally
                {
                    if (workFile != null)
                    {
                        string path = workFile.Name;
                        workFile.Close();
                        File.Delete(path);
                    }
                }
            }

            LogConsoleAndFile(Localization.TR_INFO_ImportingTRFlagSuccess, LogMsgType.Information);
        }
        #endregion

        #region File operation
        /// <summary>
        /// Copies fileSize bytes from the source's current position in 2048-byte chunks plus a
        /// remainder, leaving both streams just past the copied data. For 5000 bytes that is two
        /// full chunks and a 904-byte tail.
        /// </summary>
        static void WriteFile(FileStream srcFile, FileStream destFile, uint fileSize)
        {
            var bufferSize = fileSize % 2048;
            var numOfChunks = (fileSize - bufferSize) / 2048;
            byte[] tempBuffer = new byte[2048];

            if (numOfChunks > 0)
            {
                for (long i = 0; i < numOfChunks; i++)
                {
                    srcFile.Read(tempBuffer, 0, tempBuffer.Length);
                    destFile.Write(tempBuffer, 0, tempBuffer.Length);
                }
            }

            if (bufferSize > 0)
            {
                srcFile.Read(tempBuffer, 0, (int)bufferSize);
                destFile.Write(tempBuffer, 0, (int)bufferSize);
            }
            destFile.Flush();

        }

        /// <summary>
        /// Copies the whole source, which must be at position 0, then zero-pads the destination to
        /// the next multiple of paddingSize. Keeping new parts 2048-aligned lets ImportNewOffset
        /// express their length in 2048-byte units. For 5000 bytes the padding is 2048 - 904 =
        /// 1144, giving 6144.
        /// </summary>
        static void WriteWithPadding(FileStream srcFile, FileStream destFile, uint paddingSize)
        {
            uint padding = paddingSize - (uint)srcFile.Length % paddingSize;
            WriteFile(srcFile, destFile, (uint)srcFile.Length);

            byte[] empty = new byte[padding];
            // When the length is already a multiple, padding equals paddingSize and nothing is
            // added.
            if (padding < paddingSize)
            {
                destFile.Write(empty, 0, (int)padding);
            }
            destFile.Flush();
        }

        /// <returns>fileIndex</returns>
        static int ImportNewHashAndLocale(uint hash, uint locale)
        {
            // Adds a table entry only if the 20 extra header bytes keep the header within its
            // current 2048-byte boundary. A 4000-byte header rounds to 4096 and so does 4020, so
            // it is allowed; 4090 would grow to 6144, so it throws.
            uint oldHeaderSize = Globals.MainArchive.HeaderSize;
            uint newHeaderSize = oldHeaderSize + 20;

            oldHeaderSize = ((oldHeaderSize + 2047) & (~((uint)2047)));
            newHeaderSize = ((newHeaderSize + 2047) & (~((uint)2047)));

            if (oldHeaderSize != newHeaderSize)
            {
                throw new Exception(Localization.TR_ERR_CannotImportNewHashAndLocaleBecauseHeaderPadding);
            }

            Globals.MainArchive.NumOfFiles += 1;
            Array.Resize(ref Globals.MainArchive.fileIDs, Globals.MainArchive.NumOfFiles);
            Globals.MainArchive.fileIDs[Globals.MainArchive.NumOfFiles - 1] = hash;
            // The hash array is re-sorted, but fileInfos only gets an insert at the new hash's
            // index, so the two arrays stay aligned only if the IDs were already ascending. With
            // no break, the loop keeps the last index holding the hash.
            Array.Sort(Globals.MainArchive.fileIDs);
            var fileInfoList = Globals.MainArchive.fileInfos.ToList();
            int fileIndex = 0;
            for (int i = 0; i < Globals.MainArchive.NumOfFiles; i++)
            {
                if (Globals.MainArchive.fileIDs[i] == hash)
                {
                    fileIndex = i;
                }
            }

            // The new entry has only its filter set; size and offset stay 0 until ImportNewOffset
            // and ImportNewSize are called for the returned index.
            FileInfo newFileInfo = new FileInfo();
            newFileInfo.filter = locale;
            fileInfoList.Insert(fileIndex, newFileInfo);
            Globals.MainArchive.fileInfos = fileInfoList.ToArray();


            // The whole table is rewritten from byte 0 of part 0, which fits because the aligned
            // header size was checked above.
            Stream eidoscd0 = Globals.MainArchive.bigFilesStream[0];
            eidoscd0.Position = 0;

            eidoscd0.Write(BitConverter.GetBytes(Globals.MainArchive.NumOfFiles), 0, 4);
            for (int i = 0; i < Globals.MainArchive.NumOfFiles; i++)
                eidoscd0.Write(BitConverter.GetBytes(Globals.MainArchive.fileIDs[i]), 0, 4);
            for (int i = 0; i < Globals.MainArchive.NumOfFiles; i++)
            {
                eidoscd0.Write(BitConverter.GetBytes(Globals.MainArchive.fileInfos[i].size), 0, 4);
                eidoscd0.Write(BitConverter.GetBytes(Globals.MainArchive.fileInfos[i].offset), 0, 4);
                eidoscd0.Write(BitConverter.GetBytes(Globals.MainArchive.fileInfos[i].filter), 0, 4);
                eidoscd0.Write(BitConverter.GetBytes(Globals.MainArchive.fileInfos[i].unknown), 0, 4);
            }
            eidoscd0.Flush();

            return fileIndex;
        }

        /// <summary>
        /// Writes the offset into part 0's table entry and into the in-memory table; later
        /// ExtractFromArchive calls read the in-memory copy.
        /// </summary>
        static void ImportNewOffset(int fileIndex, uint offset)
        {
            long locationOnCD0 = Globals.MainArchive.OffsetTableFileInfos + fileIndex * 16 + 8;
            byte[] buff = BitConverter.GetBytes(offset);
            Globals.MainArchive.bigFilesStream[0].Seek(locationOnCD0, SeekOrigin.Begin);
            Globals.MainArchive.bigFilesStream[0].Write(buff, 0, buff.Length);
            Globals.MainArchive.fileInfos[fileIndex].offset = offset;

            Globals.MainArchive.bigFilesStream[0].Flush();
        }

        /// <summary>
        /// Derives the offset, in 2048-byte units, of the next byte appended to the current new
        /// part. With 3 original parts and one new part already holding 4096 bytes: (3 + 1 - 1) *
        /// 76800 + 2 = 230402, which ExtractFromArchive maps back to part 3 at byte 4096. Requires
        /// an open, 2048-aligned new part.
        /// </summary>
        static void ImportNewOffset(int fileIndex)
        {
            var offset = (uint)((((long)Globals.MainArchive.bigFilesStream.Length + Globals.NumOfNewParts - 1) * 157286400 / 2048) + (uint)(Globals.NewPartFile.Length / 2048));
            ImportNewOffset(fileIndex, offset);
        }

        /// <summary>
        /// Same as ImportNewOffset but for the size field; callers pass the unpadded byte length.
        /// </summary>
        static void ImportNewSize(int fileIndex, uint size)
        {
            long locationOnCD0 = Globals.MainArchive.OffsetTableFileInfos + fileIndex * 16 + 4;
            byte[] buff = BitConverter.GetBytes(size);
            Globals.MainArchive.bigFilesStream[0].Seek(locationOnCD0, SeekOrigin.Begin);
            Globals.MainArchive.bigFilesStream[0].Write(buff, 0, buff.Length);
            Globals.MainArchive.fileInfos[fileIndex].size = size;

            Globals.MainArchive.bigFilesStream[0].Flush();
        }

        /// <summary>
        /// Splits the unit offset into a part index and a byte offset within that part. An offset
        /// of 80000 units is byte 163,840,000, which is part 1 at byte 6,553,600. The output is
        /// rewound so callers read from its start.
        /// </summary>
        static void ExtractFromArchive(FileStream outputFile, int fileIndex)
        {
            ulong offset = (ulong)Globals.MainArchive.fileInfos[fileIndex].offset * 2048;
            int index = (int)(offset / 157286400);
            offset = offset % 157286400;
            Globals.MainArchive.bigFilesStream[index].Seek((long)offset, SeekOrigin.Begin);
            WriteFile(Globals.MainArchive.bigFilesStream[index], outputFile, Globals.MainArchive.fileInfos[fileIndex].size);
            outputFile.Position = 0;
        }
        #endregion

        #region Subtitle
        /// <summary>
        /// Treats the text as CR-terminated line pairs, a language name followed by its text. With
        /// the one-item lists the callers pass, it replaces the text after the first line equal to
        /// the marker, so "english\rA\rx\rB\r" becomes "english\rNEW\rx\rB\r". Every line must end
        /// with CR and the marker must exist; otherwise indexing past the end or Remove at -1
        /// throws, which the subtitle imports catch.
        /// </summary>
        static string ImportNewSubtitle(string archiveSub, List<string> englishOnlySubs)
        {
            int index = -1;
            int length = -1;
            string str0 = string.Empty;
            int i, j, k;

            for (i = 0; i < englishOnlySubs.Count; i++)
            {
                k = 0;
                j = 0;
                while (j < archiveSub.Length)
                {
                    str0 = string.Empty;
                    length = 0;
                    while (archiveSub[j] != 13) // Line Break Character
                    {
                        str0 = str0 + archiveSub[j];
                        j++;
                    }
                    j++;

                    if (str0 == s_SubtitleLanguageLine)
                    {
                        index = j;
                        while (archiveSub[j] != 13)
                        {
                            length++;
                            j++;
                        }

                        if (k == i)
                        {
                            break;
                        }
                    }
                    else
                    {
                        while (archiveSub[j] != 13)
                        {
                            j++;
                        }
                    }
                    j++;
                }

                archiveSub = archiveSub.Remove(index, length).Insert(index, englishOnlySubs[i]);
            }
            return archiveSub;
        }

        /// <summary>
        /// Wraps a single replacement in a one-item list, which makes the search stop at the first
        /// marker line.
        /// </summary>
        static string ImportNewSubtitle(string archiveSub, string englishOnlySub)
        {
            return ImportNewSubtitle(archiveSub, new[] { englishOnlySub }.ToList());
        }
        #endregion

        /// <summary>
        /// Reads the entry count at byte 4 and that many 20-byte headers starting at byte 8,
        /// leaving the stream at the first entry's data. The first 4 bytes are not read, and a
        /// negative count throws.
        /// </summary>
        static void GetDrmEntryList(BinaryReader br, out List<DrmEntryHeader> entries)
        {
            if (br == null)
            {
                throw new ArgumentNullException(Localization.TR_ERR_BinaryReaderCannotBeNull);
            }
            br.BaseStream.Position = 4;
            int numOfEntries = br.ReadInt32();

            if (numOfEntries < 0)
            {
                throw new Exception(Localization.TR_ERR_DrmNumOfEntriesIsLessThanZero);
            }

            entries = new List<DrmEntryHeader>(numOfEntries);

            for (int i = 0; i < numOfEntries; ++i)
            {
                DrmEntryHeader entry = new DrmEntryHeader();
                entry.DataSize = br.ReadUInt32();
                entry.Type = br.ReadByte();
                entry.Flag = br.ReadByte();
                entry.Dummy = br.ReadUInt16();
                entry.RefHeader = br.ReadUInt32();
                entry.Id = br.ReadUInt32();
                entry.LangId = br.ReadUInt32();
                entries.Add(entry);
            }
        }
        #region part/file table management
        /// <returns>fileIndex, -1 if not found</returns>
        static int GetIndexOfFile(uint hash, uint locale)
        {
            // Linear search. An entry matches only when both hash and filter agree, so the same
            // hash under another filter is a different file; the first match wins.
            for (int i = 0; i < Globals.MainArchive.NumOfFiles; i++)
            {
                if (Globals.MainArchive.fileIDs[i] == hash && Globals.MainArchive.fileInfos[i].filter == locale)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// New parts are numbered after the original parts and earlier new parts, so with 3
        /// original and 1 new part the next file is number 4. FileMode.Create empties an existing
        /// file of that name, and the counter rises only after the open succeeds.
        /// </summary>
        static void CreateNewPart()
        {
            int oldFileLength = Globals.MainArchive.bigFilesStream.Length;
            int newFiles = Globals.NumOfNewParts;
            string newPath = Globals.RootPath + @"EIDOS_CD" + (oldFileLength + newFiles).ToString();

            LogConsoleAndFile(Localization.TR_INFO_CreatingNewPart, LogMsgType.Information);
            Globals.NewPartFile = File.Open(newPath, FileMode.Create, FileAccess.ReadWrite);
            Globals.NumOfNewParts++;

            LogConsoleAndFile(Localization.TR_INFO_CreatingNewPartComplete, LogMsgType.Information);
        }

        /// <summary>
        /// Starts a new part when none is open, or when adding fileSize bytes would pass 157286400.
        /// The full part is closed but stays counted in NumOfNewParts for offsets and cleanup.
        /// </summary>
        static void CreateNewPartIfNeeded(uint fileSize)
        {
            if (Globals.NewPartFile == null
                || Globals.NewPartFile.Length + fileSize > 157286400)
            {
                if (Globals.NewPartFile != null)
                {
                    Globals.NewPartFile.Close();
                }
                CreateNewPart();
            }
        }
        #endregion
        /// <summary>
        /// Appends the whole stream to a new part and points the entry at it, in the same order the
        /// other imports use. The stream must be at position 0, and size must equal its length.
        /// </summary>
        static void ImportFile(FileStream stream, int iLoc, uint size)
        {
            CreateNewPartIfNeeded(size);
            ImportNewOffset(iLoc);
            ImportNewSize(iLoc, size);
            WriteWithPadding(stream, Globals.NewPartFile, 2048);
        }

        /// <summary>
        /// Same flow as ImportCinematicSubtitles, driven by tools\VS.bin. Here the subtitle field
        /// sits at a fixed payload offset chosen by the 2048 test, and the rewritten section also
        /// patches a size field just before that field.
        /// </summary>
        static void ImportVoiceSubtitles()
        {
            LogConsoleAndFile(Localization.TR_INFO_ImportingVoiceSubtitles, LogMsgType.Information);
            OpenVSDatabase(out VoiceStreamDatabase vs_data);
            bool isThereMissingFile = false;
            for (int i = 0; i < vs_data.NumOfStreams; ++i)
            {
                uint hash = vs_data.voiceStreams[i].hash;
                uint locale = vs_data.voiceStreams[i].filter;
                int index = GetIndexOfFile(hash, locale);
                if (index == -1)
                {
                    LoggingSystem.LogWarningMessage(Localization.TR_WARN_XFileIsMissing, hash.ToString("X"));
                    isThereMissingFile = true;
                    continue;
                }
                FileStream tempFile = null;
                FileStream workStream = null;
                MemoryStream stream = null;
                BinaryReader tempFileReader = null;
                try
                {
                    tempFile = File.Open(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite);
                    ExtractFromArchive(tempFile, index);

                    tempFileReader = new BinaryReader(tempFile);

                    workStream = File.Open(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite);
                    stream = new MemoryStream();
                    byte[] srcStream = null;

                    for (int j = 0; j < vs_data.voiceStreams[i].NumOfSubtitles; ++j)
                    {
                        stream.SetLength(0);
                        String subtitleText = null;
                        String subtitleTextImported = null;
                        int subsect_len = 0;
                        // A header at byte 2048 puts the subtitle field at payload offset 112; any
                        // other header puts it at offset 8.
                        bool is_original_simon = (vs_data.voiceStreams[i].voiceSubtitles[j].offsetOfHeaderStream == 2048);

                        //Write to Offset of Stream Header
                        WriteFile(tempFile, workStream, vs_data.voiceStreams[i].voiceSubtitles[j].offsetOfHeaderStream - (uint)tempFile.Position);

                        //Read from Temp Stream
                        tempFile.Position += 4;
                        int size = tempFileReader.ReadInt32();
                        tempFile.Position += 8;
                        srcStream = tempFileReader.ReadBytes(size);

                        //Write to Temp Stream
                        if (!is_original_simon)
                            subsect_len = 8;
                        else
                            subsect_len = 112;
                        subtitleText = new String(Encoding.UTF8.GetChars(srcStream, subsect_len + 4, BitConverter.ToInt32(srcStream, subsect_len)));
                        subtitleTextImported = ImportNewSubtitle(subtitleText, vs_data.voiceStreams[i].voiceSubtitles[j].Texts);
                        // With an 8-byte prefix and a 37-byte text: 8 + 4 + 37 = 49, rounded up to
                        // 64.
                        size = subsect_len + 4 + Encoding.UTF8.GetByteCount(subtitleTextImported);
                        size = (size + 15) & ~15;
                        stream.SetLength(16 + size);

                        stream.Write(BitConverter.GetBytes(1), 0, 4);
                        stream.Write(BitConverter.GetBytes(size), 0, 4);
                        stream.Position += 8;
                        stream.Write(srcStream, 0, subsect_len);

                        // Steps back to payload offset subsect_len - 8 and stores size -
                        // (subsect_len - 4) there. That is 64 - 4 = 60 at payload offset 0 in the
                        // 8-byte case, or size - 108 at offset 104 in the 112-byte case. Skipping
                        // 4 more bytes lands on the length field.
                        stream.Position -= 8;
                        stream.Write(BitConverter.GetBytes(size - (subsect_len - 4)), 0, 4);
                        stream.Position += 4;
                        stream.Write(BitConverter.GetBytes(Encoding.UTF8.GetByteCount(subtitleTextImported)), 0, 4);
                        stream.Write(Encoding.UTF8.GetBytes(subtitleTextImported), 0, Encoding.UTF8.GetByteCount(subtitleTextImported));

                        workStream.Write(stream.ToArray(), 0, (int)stream.Length);
                    }
                    if (tempFile.Length > tempFile.Position)
                    {
                        WriteFile(tempFile, workStream, (uint)(tempFile.Length - tempFile.Position));
                    }
                    CreateNewPartIfNeeded((uint)workStream.Length);
                    ImportNewOffset(index);
                    ImportNewSize(index, (uint)workStream.Length);

                    workStream.Position = 0;
                    WriteWithPadding(workStream, Globals.NewPartFile, 2048);
                }
                catch
                {
                    // As in the cinematic import, a failure only marks the run incomplete.
                    isThereMissingFile = true;
                }
                finally
                {
                    if (tempFile != null)
                    {
                        string path = tempFile.Name;
                        tempFile.Close();
                        File.Delete(path);
                    }

                    if (workStream != null)
                    {
                        string path = workStream.Name;
                        workStream.Close();
                        File.Delete(path);
                    }

                    if (stream != null)
                    {
                        stream.Close();
                    }
                }
            }
            if (isThereMissingFile)
            {
                LogConsoleAndFile(Localization.TR_INFO_VoiceSubtitlesInComplete, LogMsgType.Information);
            }
            else
            {
                LogConsoleAndFile(Localization.TR_INFO_ImportingVoiceSubtitlesSuccess, LogMsgType.Information);
            }
        }
        /// <summary>
        /// Reads tools\VS.bin: stream count and data offset, then per stream its hash, filter and
        /// subtitle count, with one 8-byte record per subtitle (header offset, text size). All
        /// texts follow in the same order. Each subtitle is given exactly one text.
        /// </summary>
        static void OpenVSDatabase(out VoiceStreamDatabase voiceStreamDatabase)
        {
            FileStream stream = null;
            voiceStreamDatabase = new VoiceStreamDatabase();
            try
            {
                stream = File.Open(@"tools\VS.bin", FileMode.Open, FileAccess.Read);
                var br = new BinaryReader(stream);
                voiceStreamDatabase.NumOfStreams = br.ReadInt32();
                voiceStreamDatabase.dataOffset = br.ReadUInt32();

                for (int i = 0; i < voiceStreamDatabase.NumOfStreams; ++i)
                {
                    // ref updates the array element itself, because VoiceStream is a struct.
                    ref var voiStream = ref voiceStreamDatabase.voiceStreams[i];
                    voiStream.hash = br.ReadUInt32();
                    voiStream.filter = br.ReadUInt32();
                    voiStream.NumOfSubtitles = br.ReadInt32();

                    for (int j = 0; j < voiStream.NumOfSubtitles; ++j)
                    {
                        ref var voiSubtitle = ref voiStream.voiceSubtitles[j];
                        voiSubtitle.offsetOfHeaderStream = br.ReadUInt32();
                        {
                            int numOfTexts = 1;
                            voiSubtitle.NumOfTexts = numOfTexts;
                            voiSubtitle.Texts = new List<string>(numOfTexts);
                            voiSubtitle.SizeOfTexts = new List<int>(numOfTexts);

                            for (int k = 0; k < numOfTexts; k++)
                            {
                                int size = br.ReadInt32();
                                voiSubtitle.SizeOfTexts.Add(size);
                            }
                        }
                    }
                }
                for (int i = 0; i < voiceStreamDatabase.NumOfStreams; ++i)
                {
                    for (int j = 0; j < voiceStreamDatabase.voiceStreams[i].NumOfSubtitles; ++j)
                    {
                        int count = voiceStreamDatabase.voiceStreams[i].voiceSubtitles[j].NumOfTexts;
                        for (int k = 0; k < count; k++)
                        {
                            var bytes = br.ReadBytes(voiceStreamDatabase.voiceStreams[i].voiceSubtitles[j].SizeOfTexts[k]);
                            voiceStreamDatabase.voiceStreams[i].voiceSubtitles[j].Texts.Add(new string(Encoding.UTF8.GetChars(bytes, 0, bytes.Length)));
                        }
                    }
                }
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
        }
        /// <summary>
        /// Records where a matched texture entry lives in the extracted file; a DataOffset of 0
        /// means not matched yet.
        /// </summary>
        struct EntryInfoIntermediate
        {
            public long HeaderOffset;
            public long DataOffset;
            public int EntryIndex;
            public int BlockIndex;
        }
    }
}
