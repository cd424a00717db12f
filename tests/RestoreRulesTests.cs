/*
 * Pins down Restore's naming rules. Covered are how an archive file name gives back a job's title
 * and id, how a new database target name is trimmed and checked, and that CheckFile rejects a file
 * whose .sha256 companion does not match.
 */
using System;
using System.IO;
using Xunit;

namespace CyneRo.Tests
{
    public class RestoreRulesTests
    {
        const string Id = "0123456789abcdef0123456789abcdef";

        [Fact]
        public void ArchiveTitleSplitsTheJobIdFromTheName()
        {
            string id;
            // In a full archive name the 32-character id follows the title, and a timestamp and
            // suffix follow the id. A name with only a title and id still yields the title, but
            // the id comes back empty.
            Assert.Equal("Shop", Restore.ArchiveTitle("/x/Shop_" + Id + "_20261218_031800_abcdef12.zip", out id));
            Assert.Equal(Id, id);
            Assert.Equal("Kasa", Restore.ArchiveTitle("Kasa_" + Id + ".fbk", out id));
            Assert.Equal("", id);
        }

        [Fact]
        public void NewTargetRefusesDeviceAndTakenNamesAndAddsTheFdbSuffix()
        {
            var folder = Host.NewFolder();
            // Surrounding spaces are trimmed, and with the Firebird flag set the .fdb suffix is
            // kept. Without the flag, CONSOLE is allowed even though CON is refused.
            Assert.Equal(Path.Combine(folder, "Sales.fdb"), Restore.NewTarget(folder, " Sales.fdb ", true));
            Assert.Equal(Path.Combine(folder, "CONSOLE"), Restore.NewTarget(folder, "CONSOLE", false));
            foreach (var name in new[] { "CON", "nul.txt", "Ad." })
                Assert.Equal("Yeni bir ad yazın. Klasör yolu veya özel karakter kullanmayın.", Assert.Throws<IOException>(() => Restore.NewTarget(folder, name, false)).Message);
            // Eski with the flag becomes Eski.fdb, which already exists, so the taken-name refusal
            // applies.
            File.WriteAllText(Path.Combine(folder, "Eski.fdb"), "");
            Assert.StartsWith("Bu ad zaten kullanılıyor.", Assert.Throws<IOException>(() => Restore.NewTarget(folder, "Eski", true)).Message);
        }

        [Fact]
        public void CheckFileRefusesADigestMismatch()
        {
            var file = Path.Combine(Host.NewFolder(), "a.zip");
            File.WriteAllText(file, "yedek");
            // Sixty-four zeros form a well-formed hex digest that does not match the file's
            // content.
            File.WriteAllText(file + ".sha256", new string('0', 64));
            Assert.Equal("Yedek bütünlük kontrolünden geçmedi. Başka bir kopya seçin.", Host.Message(() => Restore.CheckFile(file)));
        }
    }
}
