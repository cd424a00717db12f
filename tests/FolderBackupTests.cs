/*
 * Checks folder jobs from end to end. Backup.Create zips a source tree, Restore.Extract unpacks it
 * somewhere else, and the two trees are compared by relative path and content. Further cases cover
 * refusals: an entry that climbs out with ../ must throw without leaving an output folder behind,
 * and Create rejects an output inside its own source and a folder that holds a Firebird database
 * file.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace CyneRo.Tests
{
    public class FolderBackupTests
    {
        /// <summary>
        /// Removing the root prefix lets two trees in different places compare by relative path,
        /// and sorting makes the order independent of the file system. Every path keeps its leading
        /// separator, which is the same on both sides.
        /// </summary>
        static string[] Tree(string root) =>
            Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories).Select(p => p.Substring(root.Length)).OrderBy(p => p).ToArray();

        [Fact]
        public void ZipBackupRestoresTheSameTreeIntoANewFolder()
        {
            var source = Host.NewFolder(); var work = Host.NewFolder();
            File.WriteAllText(Path.Combine(source, "a.txt"), "kasa");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "stok");
            Directory.CreateDirectory(Path.Combine(source, "empty"));
            var zip = Backup.Create(new Job { Source = source }, Path.Combine(work, "backup.zip"));
            using (var archive = ZipFile.OpenRead(zip))
                Assert.Equal(new[] { "a.txt", "empty/", "sub/", "sub/b.txt" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));
            var target = Path.Combine(work, "restored");
            Restore.Extract(zip, target);
            Assert.Equal(Tree(source), Tree(target));
            Assert.Equal("stok", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
        }

        [Fact]
        public void ArchiveWithParentEntryIsRefusedWithoutPartialFolder()
        {
            var work = Host.NewFolder(); var zip = Path.Combine(work, "evil.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(archive.CreateEntry("../evil.txt").Open())) writer.Write("x");
            var error = Assert.Throws<InvalidDataException>(() => Restore.Extract(zip, Path.Combine(work, "out")));
            Assert.Equal("Arşivde geçersiz dosya yolu var.", error.Message);
            // Afterwards the work folder holds only the zip, so Extract must not have created out
            // before refusing.
            Assert.Equal(new[] { zip }, Directory.GetFileSystemEntries(work));
        }

        [Fact]
        public void CreateRefusesAnOutputInsideTheSourceAndAFirebirdFile()
        {
            var source = Host.NewFolder(); var work = Host.NewFolder();
            File.WriteAllText(Path.Combine(source, "a.txt"), "x");
            Assert.Equal("Yedek konumu kaynak klasör içinde olamaz.", Host.Message(() => Backup.Create(new Job { Source = source }, Path.Combine(source, "self.zip"))));
            File.WriteAllText(Path.Combine(source, "DATA.FDB"), "x");
            // An upper-case DATA.FDB is still expected to be recognised as a Firebird database.
            Assert.StartsWith("Klasörde Firebird veritabanı var.", Host.Message(() => Backup.Create(new Job { Source = source }, Path.Combine(work, "b.zip"))));
        }
    }
}
