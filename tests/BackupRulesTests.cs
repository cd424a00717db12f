/*
 * Tests the backup rules in Backup directly: time-list normalization, schedule text, the due
 * check, path quoting, batch naming, completion, pruning and the licence gate in Run. Batch builds
 * finished batches on disk inside fresh folders from Host.NewFolder, so each test works on its own
 * directory tree. The due and prune tests place timestamps relative to the current clock, not at
 * fixed dates, so they hold whenever they run.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace CyneRo.Tests
{
    public class BackupRulesTests
    {

        [Fact]
        public void NormalizeTimesSortsAndDeduplicatesAndRefusesBadOrEmptyInput()
        {
            // Separators may be semicolons, commas or spaces: "19:00;8:00 8:00" gives three
            // entries, the duplicate 8:00 is dropped, 8:00 is padded to 08:00, and the result is
            // sorted and joined with a comma and a space.
            Assert.Equal("08:00, 19:00", Backup.NormalizeTimes("19:00;8:00 8:00"));
            // One out-of-range hour such as 25:00 rejects the whole list, even though 8:00 on its
            // own is valid.
            Assert.Equal("Saatleri 08:00, 13:30, 19:00 biçiminde girin.", Host.Message(() => Backup.NormalizeTimes("8:00, 25:00")));
            // Input made only of separators and spaces counts as empty, not malformed, so it gets
            // its own message.
            Assert.Equal("En az bir saat girin.", Host.Message(() => Backup.NormalizeTimes(" ;, ")));
        }

        [Fact]
        public void ScheduleShowsDailyTimesHoursOrMinutes()
        {
            // When DailyTimes is set, it is shown as the schedule even though Minutes is also set.
            Assert.Equal("08:00, 19:00", Backup.Schedule(new Job { DailyTimes = "08:00, 19:00", Minutes = 60 }));
            Assert.Equal("90 dakikada bir", Backup.Schedule(new Job { Minutes = 90 }));
        }

        [Fact]
        public void DueFollowsTheIntervalTheBackOffAndTheEnabledFlag()
        {
            // A job with no LastSuccess is due at once.
            var now = DateTime.UtcNow; var job = new Job { Minutes = 60 };
            Assert.True(Backup.Due(job, now));
            job.LastSuccess = now.AddMinutes(-30).ToString("o");
            Assert.False(Backup.Due(job, now));
            // The 60-minute interval has passed, but an attempt 5 minutes ago holds the job back.
            // At 16 minutes it is due again, so the back-off ends somewhere between those two
            // values.
            job.LastSuccess = now.AddMinutes(-61).ToString("o");
            job.LastAttempt = now.AddMinutes(-5).ToString("o");
            Assert.False(Backup.Due(job, now));
            job.LastAttempt = now.AddMinutes(-16).ToString("o");
            Assert.True(Backup.Due(job, now));
            // Disabling the job overrides an interval that is otherwise due.
            job.Enabled = false;
            Assert.False(Backup.Due(job, now));
        }

        [Fact]
        public void DueRunsAPassedDailySlotUntilItSucceeds()
        {
            var now = DateTime.Today.AddHours(14); var job = new Job { DailyTimes = "08:00, 13:30", Minutes = 1 };
            // Times are built on today's local date and converted to UTC round-trip text, which is
            // the form in which LastSuccess and LastAttempt are stored.
            string At(double hours) => DateTime.Today.AddHours(hours).ToUniversalTime().ToString("o");
            job.LastSuccess = At(9);
            // At 14:00 the last success, at 09:00, is older than the 13:30 slot, and the job is
            // due.
            Assert.True(Backup.Due(job, now));
            // An attempt 6 minutes before now holds the job back, as the interval back-off does.
            job.LastAttempt = At(13.9);
            Assert.False(Backup.Due(job, now));
            // A success at 13:45 comes after the 13:30 slot, and the job is no longer due.
            job.LastSuccess = At(13.75);
            job.LastAttempt = At(13.75);
            Assert.False(Backup.Due(job, now));
        }

        [Fact]
        public void QuoteTrimsTrailingBackslashesAndRefusesQuotesAndLineBreaks()
        {
            // The trailing backslash is removed before the path is wrapped in double quotes.
            Assert.Equal("\"C:\\Data\"", Backup.Quote("C:\\Data\\"));
            // A double quote or a line break in the path is refused, not escaped.
            Assert.Equal("Yolda geçersiz karakter var.", Host.Message(() => Backup.Quote("a\"b")));
            Assert.Equal("Yolda geçersiz karakter var.", Host.Message(() => Backup.Quote("a\nb")));
        }

        /// <summary>A completed batch holding one backup and its sidecar, its marker dated at marker.</summary>
        static string Batch(string root, Job job, DateTime marker)
        {
            // The folder is named by BatchName, so Batches and Prune see it as a batch of this
            // job.
            var folder = Path.Combine(root, Backup.BatchName(job, marker));
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "Kasa_" + job.Id + "_20261218_000000_abcdef12.zip");
            File.WriteAllText(file, "yedek");
            // The sidecar holds the file's SHA-256 digest from Restore.Digest and is written
            // before Complete runs.
            File.WriteAllText(file + ".sha256", Restore.Digest(file, SHA256.Create()));
            Backup.Complete(folder, job);
            // Back-dating the marker that Complete wrote is how the prune test gives its batches
            // distinct ages.
            File.SetLastWriteTimeUtc(Path.Combine(folder, ".restart-" + job.Id), marker);
            return folder;
        }

        [Fact]
        public void BatchNamesAreFoundByBatchesAndAnEmptyBatchIsNotCompleted()
        {
            var root = Host.NewFolder(); var job = new Job { Name = "Satış/Merkez: Kasa" };
            var batch = Path.Combine(root, Backup.BatchName(job, DateTime.Now));
            Directory.CreateDirectory(batch);
            Directory.CreateDirectory(Path.Combine(root, "Belgeler"));
            // Batches returns only the folder named by BatchName and ignores the unrelated
            // Belgeler folder.
            Assert.Equal(new[] { batch }, Backup.Batches(root));
            // Completing a batch with no backup files throws instead of marking it complete.
            Assert.Equal("Boş yedek grubu.", Assert.Throws<IOException>(() => Backup.Complete(batch, job)).Message);
        }

        [Fact]
        public void PruneKeepsTheNewestBatchesAndLeavesAChangedOne()
        {
            var root = Host.NewFolder(); var job = new Job { KeepLocal = 2 }; var now = DateTime.UtcNow;
            // Four batches are dated four, three, two and one hours ago. With KeepLocal at 2, only
            // the two newest survive.
            var batches = Enumerable.Range(0, 4).Select(i => Batch(root, job, now.AddHours(i - 4))).ToArray();
            Backup.Prune(root, job, batches[3]);
            Assert.Equal(new[] { false, false, true, true }, batches.Select(Directory.Exists));
            // Adding a file to a kept batch makes the next prune, which would now remove it, throw
            // and leave that folder in place.
            File.WriteAllText(Path.Combine(batches[2], "notlar.txt"), "el ile eklendi");
            var error = Assert.Throws<IOException>(() => Backup.Prune(root, job, Batch(root, job, now)));
            Assert.Equal("İçeriği değişen klasör korundu: " + batches[2], error.Message);
            Assert.True(Directory.Exists(batches[2]));
        }

        [Fact]
        public async Task RunIsRefusedByCheckWithoutLicenceBeforeItWritesAnything()
        {
            // The test relies on no licence being installed. Run must then throw before it sets
            // LastAttempt or rewrites the settings file, which is compared with the text saved
            // just before.
            var settings = new Settings(); var job = new Job { Source = Host.NewFolder() };
            settings.Jobs.Add(job); Store.Write(settings);
            var stored = File.ReadAllText(Store.FilePath);
            var error = await Assert.ThrowsAnyAsync<Exception>(() => Backup.Run(settings, job));
            Assert.Equal("Yedekleme için lisansı etkinleştirin.", error.Message);
            Assert.Equal("", job.LastAttempt);
            Assert.Equal(stored, File.ReadAllText(Store.FilePath));
        }
    }
}
