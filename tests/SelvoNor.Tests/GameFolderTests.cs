/*
 * Each test builds a game folder with GameFolder.Create in its own temporary folder and runs
 * SelvoNor.exe through Installer.Run with ADPATCH or ADUNPATCH. It then checks the exit code,
 * which is 1 when the run goes through and 0 when it is refused or fails. It also checks the
 * archive parts, the header backup, the detailed log and the NEW value under the program's HKLM
 * key. Archive reads patched files back so they can be compared with the payloads in the tools
 * folder.
 */
using IxviNia.Stubs;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace IxviNia.Tests
{
    /// <summary>
    /// ADPATCH and ADUNPATCH on the stand-in game folder
    /// </summary>
    public class GameFolderTests : IDisposable
    {
        private static readonly string s_RegAppKey = @"SOFTWARE\ELVITRODilYukleyici";
        private static readonly string s_OtherSoftwareKey = @"SOFTWARE\OtherSoftware";
        /// <summary>
        /// This is a field initializer, and xUnit makes a new instance for each test, so each test
        /// gets its own empty folder.
        /// </summary>
        private readonly string m_Folder = Installer.NewFolder();

        /// <summary>
        /// The machine-wide software key holds other programs' keys, as it always does
        /// </summary>
        public GameFolderTests()
        {
            Registry.LocalMachine.CreateSubKey(s_OtherSoftwareKey).Close();
        }

        public void Dispose()
        {
            Directory.Delete(m_Folder, true);
            // Passing false means no exception is thrown if the key is already gone.
            Registry.LocalMachine.DeleteSubKey(s_OtherSoftwareKey, false);
        }

        private string Part(int index)
        {
            return Path.Combine(m_Folder, "EIDOS_CD" + index);
        }

        private string Backup
        {
            get { return Path.Combine(m_Folder, "BigfileHeaderBackup.adbp"); }
        }

        private static byte[] Tool(string name)
        {
            return File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", name));
        }

        private string Log
        {
            get { return Path.Combine(m_Folder, "ELVITRO_Yukleyici_detaylı_Log.txt"); }
        }

        private static string RegisteredNewParts()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(s_RegAppKey))
            {
                return key == null ? null : (string)key.GetValue("NEW");
            }
        }

        [Fact]
        public void PatchWritesThePayloadIntoANewPart()
        {
            GameFolder.Create(m_Folder, 0);
            byte[] englishTable = Archive.Read(m_Folder, GameFolder.StringTable, GameFolder.EnglishLocale);
            byte[] origDescription = Archive.Read(m_Folder, GameFolder.FontDescription, GameFolder.AllLocales);

            Assert.Equal(1, Installer.Run(out _, "ADPATCH", m_Folder));

            Assert.True(File.Exists(Backup));
            Assert.True(File.Exists(Part(1)));
            // NEW lists the parts SelvoNor added, each index followed by a semicolon, so the new
            // EIDOS_CD1 shows as "1;".
            Assert.Equal("1;", RegisteredNewParts());
            // Without /disablelogging no log file is made; the tests that pass that switch read
            // one.
            Assert.False(File.Exists(Log));
            Assert.Equal(Tool("main_font.dds"), Archive.Read(m_Folder, GameFolder.FontTexture, GameFolder.AllLocales));
            Assert.Equal(Tool("tr_tr_local_t_l"), Archive.Read(m_Folder, GameFolder.StringTable, GameFolder.TurkishLocale));
            Assert.Equal(englishTable, Archive.Read(m_Folder, GameFolder.StringTable, GameFolder.EnglishLocale));

            byte[] fontbin = Tool("fontbin.drm");
            byte[] description = Archive.Read(m_Folder, GameFolder.FontDescription, GameFolder.AllLocales);
            int data = Archive.DrmEntry(description, GameFolder.FontDescriptionId, out int header);
            // fontbin.drm starts with the 20-byte header that replaces entry 2's header, and the
            // rest of it is entry 2's new data.
            Assert.Equal(fontbin.Take(20), description.Skip(header).Take(20));
            Assert.Equal(fontbin.Skip(20), description.Skip(data).Take(fontbin.Length - 20));
            int origLast = Archive.DrmEntry(origDescription, 3, out _);
            // Entry 3 moves when entry 2 changes size, so its data and everything after it are
            // compared from each file's own offset for entry 3.
            Assert.Equal(origDescription.Skip(origLast), description.Skip(Archive.DrmEntry(description, 3, out _)).Take(origDescription.Length - origLast));

            AssertSubtitles(GameFolder.VoiceStream, "Merhaba, Lara.", "Şimdi gitmeliyiz.");
            AssertSubtitles(GameFolder.CinematicStream, "Bu tapınak çok eski.", "Işığı takip et.");

            byte[] story = Tool("story.raw");
            byte[] flag = Archive.Read(m_Folder, GameFolder.NonNextGenFlagDrms[0], GameFolder.AllLocales);
            // story.raw is cut into chunks of 0x2AAB8 bytes. The first chunk goes into 0x450, the
            // second into 0x44F, and the remaining 0x15560 bytes into 0x455, each placed 24 bytes
            // into the entry. This fits GameFolder's entry sizes, since 0x2AAD0 - 0x2AAB8 =
            // 0x15578 - 0x15560 = 24. Only the first DRM that has entry 0x455 is checked.
            Assert.Equal(story.Take(0x2AAB8), flag.Skip(Archive.DrmEntry(flag, 0x450, out _) + 24).Take(0x2AAB8));
            Assert.Equal(story.Skip(0x2AAB8).Take(0x2AAB8), flag.Skip(Archive.DrmEntry(flag, 0x44F, out _) + 24).Take(0x2AAB8));
            Assert.Equal(story.Skip(2 * 0x2AAB8), flag.Skip(Archive.DrmEntry(flag, 0x455, out _) + 24).Take(0x15560));
        }

        /// <summary>
        /// Both sections of the stream hold the Turkish line in place of the english one, with its length before it
        /// </summary>
        private void AssertSubtitles(uint hash, params string[] lines)
        {
            // ISO-8859-1 maps each byte to exactly one char, so UTF-8 bytes can be searched with
            // string IndexOf and turned back into the same bytes.
            var bytesAsText = Encoding.GetEncoding("ISO-8859-1");
            string stream = bytesAsText.GetString(Archive.Read(m_Folder, hash, GameFolder.AllLocales));
            foreach (string line in lines)
            {
                // Only the English line changes. The expected length is in bytes, so a Turkish
                // letter such as Ş, which takes two UTF-8 bytes, counts twice.
                byte[] text = Encoding.UTF8.GetBytes(GameFolder.Subtitle.Replace("\renglish\rHello\r", "\renglish\r" + line + "\r"));
                int at = stream.IndexOf(bytesAsText.GetString(text), StringComparison.Ordinal);
                Assert.True(at > 0, line);
                // The four bytes just before the text hold its length, written by BinaryWriter and
                // read back here with BitConverter.
                Assert.Equal(text.Length, BitConverter.ToInt32(bytesAsText.GetBytes(stream.Substring(at - 4, 4)), 0));
            }
        }

        [Fact]
        public void PatchDeletesLeftoverPartsNamedInTheRegistry()
        {
            GameFolder.Create(m_Folder, 0);
            File.WriteAllBytes(Part(2), new byte[2048]);
            using (var key = Registry.LocalMachine.CreateSubKey(s_RegAppKey))
            {
                key.SetValue("NEW", "2;");
            }

            Assert.Equal(1, Installer.Run(out _, "ADPATCH", m_Folder));

            // The leftover part 2 named in NEW is deleted, and NEW is rewritten to name only the
            // part this run made.
            Assert.False(File.Exists(Part(2)));
            Assert.Equal("1;", RegisteredNewParts());
        }

        [Fact]
        public void PatchWithLoggingWritesTheDetailedLog()
        {
            GameFolder.Create(m_Folder, 0);
            byte[] exeHash = MD5.Create().ComputeHash(File.ReadAllBytes(Path.Combine(m_Folder, "TombRaiderUnderworld.exe")));

            Assert.Equal(1, Installer.Run(out _, "ADPATCH", m_Folder, "/disablelogging"));

            string log = File.ReadAllText(Log);
            // Each byte is formatted with "X" and no padding, so 0x0A gives "A" and the string can
            // be shorter than 32 characters.
            string hash = string.Concat(exeHash.Select(b => b.ToString("X")));
            Assert.Contains(string.Format(Localization.TR_LOG_GI_GameEXEHash, hash) + Environment.NewLine, log);
            Assert.Contains(Localization.TR_INFO_PatchingProcessSuccess, log);
        }

        [Fact]
        public void PatchOnPatchedFolderChangesNothing()
        {
            GameFolder.Create(m_Folder, 0);
            Installer.Run(out _, "ADPATCH", m_Folder);
            byte[] patched = File.ReadAllBytes(Part(0));

            // A second ADPATCH is refused with exit code 0 and leaves part 0 byte for byte as the
            // first run left it.
            Assert.Equal(0, Installer.Run(out string output, "ADPATCH", m_Folder));

            Assert.Contains(Localization.TR_WARN_CancellingPromptAlreadyPatched, output);
            Assert.Equal(patched, File.ReadAllBytes(Part(0)));
        }

        [Fact]
        public void FailedPatchRollsBackAndLogsTheError()
        {
            // The archive lacks the last flag DRM, so ADPATCH cannot find it and fails. The checks
            // below expect part 0, the backup, part 1 and the registry value to be as they were
            // before the run.
            uint missingFlag = GameFolder.FlagDrms.Last();
            GameFolder.Create(m_Folder, missingFlag);
            byte[] original = File.ReadAllBytes(Part(0));

            Assert.Equal(0, Installer.Run(out string output, "ADPATCH", m_Folder, "/disablelogging"));

            Assert.Contains(Localization.TR_ERR_OccurredErrorPatching, output);
            Assert.Equal(original, File.ReadAllBytes(Part(0)));
            Assert.False(File.Exists(Backup));
            Assert.False(File.Exists(Part(1)));
            Assert.Null(RegisteredNewParts());
            string log = File.ReadAllText(Log);
            // The log names the exception type as System.Exception and gives the message with the
            // missing hash in uppercase hex without padding.
            Assert.Contains(string.Format(Localization.TR_LOG_ExTypeInfo, typeof(Exception)), log);
            Assert.Contains(string.Format(Localization.TR_LOG_ExMsgInfo, string.Format(Localization.TR_ERR_CannotFoundXInMainArchive, missingFlag.ToString("X"))), log);
        }

        [Fact]
        public void MissingVoiceStreamIsLoggedAndPatchGoesOn()
        {
            // Only the voice stream is left out. Its loss is reported as incomplete subtitles, and
            // the run still exits with 1.
            GameFolder.Create(m_Folder, GameFolder.VoiceStream);

            Assert.Equal(1, Installer.Run(out string output, "ADPATCH", m_Folder, "/disablelogging"));

            Assert.Contains(Localization.TR_INFO_VoiceSubtitlesInComplete, output);
            Assert.Contains(Localization.TR_INFO_PatchingProcessSuccess, output);
            string log = File.ReadAllText(Log);
            Assert.Contains(string.Format(Localization.TR_WARN_XFileIsMissing, GameFolder.VoiceStream.ToString("X")), log);
        }

        [Fact]
        public void UnpatchPutsTheTableBack()
        {
            GameFolder.Create(m_Folder, 0);
            byte[] original = File.ReadAllBytes(Part(0));
            Installer.Run(out _, "ADPATCH", m_Folder);

            Assert.Equal(1, Installer.Run(out _, "ADUNPATCH", m_Folder));

            // ADUNPATCH must restore part 0 exactly and remove the backup, part 1 and the whole
            // program key, not only NEW.
            Assert.Equal(original, File.ReadAllBytes(Part(0)));
            Assert.False(File.Exists(Backup));
            Assert.False(File.Exists(Part(1)));
            Assert.Null(Registry.LocalMachine.OpenSubKey(s_RegAppKey));
        }

        [Fact]
        public void UnpatchOnUnpatchedFolderIsCancelled()
        {
            GameFolder.Create(m_Folder, 0);

            Assert.Equal(0, Installer.Run(out string output, "ADUNPATCH", m_Folder));

            // Unpatching a folder that was never patched is refused with exit code 0.
            Assert.Contains(Localization.TR_WARN_CancellingPromptNotPatched, output);
        }
    }
}
