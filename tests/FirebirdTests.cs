/*
 * Exercises the Firebird path of Backup and Restore against a live server. A job built from
 * environment variables is backed up through the stubs' gbak.exe, the backup is restored to a new
 * database file, and isql-fb reads a row back to show the data survived. Other cases cover a wrong
 * password, listing the databases in a folder source, and the two targets Restore refuses.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CyneRo.Tests
{
    /// <summary>Runs against Debian's Firebird server and the sample database that stubs/host.sh makes.</summary>
    public class FirebirdTests
    {
        /// <summary>
        /// Both values are read once, when the class loads. Password is the SYSDBA password given
        /// to gbak and isql, and Sample is the database path every backup job reads.
        /// </summary>
        static readonly string Password = Environment.GetEnvironmentVariable("FIREBIRD_PASSWORD"), Sample = Environment.GetEnvironmentVariable("RESTART_SAMPLE_DB");
        static string Gbak => Path.Combine(Host.Stubs, "gbak.exe");

        /// <summary>
        /// The job holds the output of Store.Protect, whereas Restore.Database below is given the
        /// plain password.
        /// </summary>
        static Job Database(string password) => new Job { Kind = "Firebird", Source = Sample, Gbak = Gbak, User = "SYSDBA", Password = Store.Protect(password) };

        /// <summary>A folder the Firebird server, running as its own user, may write into.</summary>
        static string ServerFolder()
        {
            var folder = Host.NewFolder();
            // chmod 777 opens the fresh folder to every user. WaitForExit makes sure the mode is
            // set before the server is asked to write there.
            Process.Start("chmod", "777 " + folder).WaitForExit();
            return folder;
        }

        static string Query(string database, string sql)
        {
            // Sends sql on standard input and returns everything isql prints. Callers therefore
            // match text with Contains instead of parsing columns.
            var isql = new ProcessStartInfo("isql-fb", "-q -u SYSDBA -p " + Password + " " + database) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var process = Process.Start(isql))
            {
                // Closing standard input ends the isql session, so ReadToEnd reaches the end of
                // output instead of waiting for more commands.
                process.StandardInput.WriteLine(sql); process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd(); process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void BackupThroughGbakRestoresToANewDatabaseWithTheOriginalRow()
        {
            var folder = ServerFolder();
            var fbk = Backup.Create(Database(Password), Path.Combine(folder, "sample.fbk"));
            Assert.True(new FileInfo(fbk).Length > 0);
            var target = Restore.NewTarget(folder, "Kurtarilan", true);
            Restore.Database(fbk, target, Gbak, "SYSDBA", Password);
            // The localhost: prefix makes isql connect through the server rather than opening the
            // restored file directly.
            Assert.Contains("Ornek Musteri", Query("localhost:" + target, "SELECT NAME FROM CUSTOMERS WHERE ID = 1;"));
        }

        [Fact]
        public void WrongPasswordFailsWithGbaksMessageAndThePasswordMasked()
        {
            // The wrong password here is the literal word password. Masking it therefore also
            // replaces that word inside gbak's own error text with ***.
            var message = Host.Message(() => Backup.Create(Database("password"), Path.Combine(Host.NewFolder(), "x.fbk")));
            Assert.Equal("Firebird yedeği başarısız (gbak 1). gbak: ERROR:Your user name and *** are not defined. Ask your database administrator to set up a Firebird login.", message);
        }

        [Fact]
        public void FolderSourceGivesItsDatabasesInOrderWithThePrefixKept()
        {
            var folder = Host.NewFolder();
            // Empty files are enough because only names are listed. c.txt checks that other
            // extensions are dropped, and the mixed-case names check both ordering and matching of
            // the .fdb extension.
            foreach (var name in new[] { "b.fdb", "A.FDB", "c.txt" }) File.WriteAllText(Path.Combine(folder, name), "");
            Assert.Equal(new[] { "localhost:" + Path.Combine(folder, "A.FDB"), "localhost:" + Path.Combine(folder, "b.fdb") }, Backup.DatabaseSources("localhost:" + folder));
        }

        [Fact]
        public void RestoreRefusesAnotherToolAndAnExistingTarget()
        {
            var folder = Host.NewFolder(); var fbk = Path.Combine(folder, "sample.fbk");
            File.WriteAllText(fbk, "fbk");
            // The first refusal comes from naming a tool other than the expected gbak.exe. The
            // second comes from a target file that already exists.
            Assert.StartsWith("Firebird kurulumundaki gbak.exe", Host.Message(() => Restore.Database(fbk, Path.Combine(folder, "new.fdb"), "/usr/bin/gbak", "SYSDBA", Password)));
            File.WriteAllText(Path.Combine(folder, "taken.fdb"), "");
            Assert.StartsWith("Var olan bir yerel klasörde", Host.Message(() => Restore.Database(fbk, Path.Combine(folder, "taken.fdb"), Gbak, "SYSDBA", Password)));
        }
    }
}
