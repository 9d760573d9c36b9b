/*
 * Checks how SelvoNor.exe starts: with no arguments it prints its usage, and a folder without the
 * game is refused with exit code 0 and left empty.
 */
using System.IO;
using Xunit;

namespace IxviNia.Tests
{
    public class StartTests
    {
        [Fact]
        public void WithoutArgumentsPrintsUsage()
        {
            Installer.Run(out string output);

            Assert.Contains(Localization.TR_ERR_TRLinstallerUsage, output);
        }

        [Fact]
        public void FolderWithoutGameIsRefusedAndLeftEmpty()
        {
            string folder = Installer.NewFolder();

            int exitCode = Installer.Run(out string output, "ADPATCH", folder);

            Assert.Equal(0, exitCode);
            Assert.Contains(string.Format(Localization.TR_ERR_XIsNotGameFolder, folder), output);
            Assert.Empty(Directory.GetFileSystemEntries(folder));
            // This class has no Dispose, so the folder is deleted here; a non-recursive delete
            // works because the folder was just asserted empty.
            Directory.Delete(folder);
        }
    }
}
