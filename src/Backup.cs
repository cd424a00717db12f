/*
 * Produces timestamped backup batches. Run checks licensing, records the attempt and resolves the
 * sources: one folder, or one or more Firebird databases through DatabaseSources. For each source
 * it calls RunOne, which names the file, builds it through CreateOne (a zip via AddFolder, or
 * gbak) and writes a SHA-256 sidecar. Files are uploaded to Drive when a refresh token exists, and
 * only if every source and upload succeeded does Complete write the per-job marker. Prune then
 * removes older marked batches beyond KeepLocal after verifying their contents, and Due decides
 * when to call Run from the LastSuccess and LastAttempt stamps that Run writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CyneRo
{
    public static class Backup
    {
        /// <summary>
        /// Accepts H:mm times separated by spaces, commas or semicolons and returns them
        /// de-duplicated, sorted and joined by ", ". For example "19:00;8:00 8:00" gives "08:00,
        /// 19:00". Ordinal sorting matches time order because every entry is padded to two-digit
        /// hours, and Due reads this comma-separated HH:mm form back.
        /// </summary>
        public static string NormalizeTimes(string value)
        {
            var times = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var raw in value.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                DateTime t;
                if (!DateTime.TryParseExact(raw, "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) throw new ArgumentException("Saatleri 08:00, 13:30, 19:00 biçiminde girin.");
                times.Add(t.ToString("HH:mm", CultureInfo.InvariantCulture));
            }
            if (times.Count == 0) throw new ArgumentException("En az bir saat girin.");
            return string.Join(", ", times);
        }
        /// <summary>
        /// Daily times take priority over the interval. Otherwise minutes divisible by 60 are shown
        /// as hours, so 120 gives "2 saatte bir" and 90 gives "90 dakikada bir".
        /// </summary>
        public static string Schedule(Job job) { return !string.IsNullOrWhiteSpace(job.DailyTimes) ? job.DailyTimes : job.Minutes % 60 == 0 ? (job.Minutes / 60) + " saatte bir" : job.Minutes + " dakikada bir"; }
        public static bool Due(Job job, DateTime now)
        {
            // In interval mode the job is due when LastSuccess is missing or unparsable, or when
            // Minutes have passed since it. Stamps are compared in UTC because Run stores them in
            // round-trip "o" form.
            DateTime last, attempt; var due = !DateTime.TryParse(job.LastSuccess, null, DateTimeStyles.RoundtripKind, out last) || now.ToUniversalTime() >= last.ToUniversalTime().AddMinutes(job.Minutes);
            // A 15-minute back-off after the last attempt keeps a failing job from restarting on
            // every check. A missing attempt allows an immediate run.
            var canRetry = !DateTime.TryParse(job.LastAttempt, null, DateTimeStyles.RoundtripKind, out attempt) || now.ToUniversalTime() >= attempt.ToUniversalTime().AddMinutes(15);
            // Daily mode ignores Minutes and checks only today's slots. A slot is due once it has
            // passed, the last success is before it, and either no attempt was made since the slot
            // or the back-off has elapsed. For example, with slots 08:00 and 13:30 at 14:00 and a
            // last success at 09:00, the 13:30 slot is due. A stamp that fails to parse leaves
            // DateTime.MinValue, which counts as before every slot.
            if (!string.IsNullOrWhiteSpace(job.DailyTimes)) { var local = now.ToLocalTime(); due = false; foreach (var raw in job.DailyTimes.Split(',')) { TimeSpan span; if (!TimeSpan.TryParseExact(raw.Trim(), @"hh\:mm", CultureInfo.InvariantCulture, out span)) continue; var slot = local.Date.Add(span); if (slot <= local && last.ToLocalTime() < slot && (attempt.ToLocalTime() < slot || canRetry)) due = true; } return job.Enabled && due; }
            return job.Enabled && due && canRetry;
        }
        /// <summary>
        /// Adds every file under dir recursively, with entry names relative to root. It throws on
        /// reparse points and on Firebird database files, and RunOne deletes the partial zip such a
        /// failure leaves.
        /// </summary>
        static void AddFolder(ZipArchive zip, string root, string dir)
        {
            if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) throw new Exception("Bağlantılı klasör desteklenmiyor: " + dir);
            foreach (var file in Directory.GetFiles(dir))
            {
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new Exception("Bağlantılı dosya desteklenmiyor: " + file);
                var extension = Path.GetExtension(file).ToLowerInvariant(); if (extension == ".fdb" || extension == ".gdb") throw new Exception("Klasörde Firebird veritabanı var. Veritabanını ayrı Firebird göreviyle yedekleyin.");
                // The entry name is the path after root with its leading separator removed, so
                // root C:\Data and file C:\Data\a\b.txt give a\b.txt.
                zip.CreateEntryFromFile(file, file.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar), CompressionLevel.Optimal);
            }
            // Explicit entries ending in '/' keep empty folders in the archive.
            foreach (var child in Directory.GetDirectories(dir)) { zip.CreateEntry(child.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/') + "/"); AddFolder(zip, root, child); }
        }

        /// <summary>
        /// Turns the job's source text into a list of gbak inputs. A colon past index 1 marks a
        /// server:path form; a drive letter such as C:\ puts the colon at index 1, so the path
        /// stays local.
        /// </summary>
        public static string[] DatabaseSources(string value)
        {
            var input = (value ?? "").Trim();
            if (input.Length == 0 || input.StartsWith("-")) throw new Exception("Firebird veritabanı dosyasını veya sunucu bağlantısını girin.");
            var colon = input.IndexOf(':');
            var remote = colon > 1;
            var path = remote ? input.Substring(colon + 1) : input;
            if ((!remote || input.StartsWith("localhost:", StringComparison.OrdinalIgnoreCase) || input.StartsWith("127.0.0.1:", StringComparison.OrdinalIgnoreCase)) && Directory.Exists(path))
            {
                var prefix = remote ? input.Substring(0, colon + 1) : "";
                var sources = Directory.GetFiles(path, "*", SearchOption.TopDirectoryOnly).Where(f => string.Equals(Path.GetExtension(f), ".fdb", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).Select(f => prefix + f).ToArray();
                if (sources.Length == 0) throw new Exception("Seçilen klasörde .FDB dosyası bulunamadı. Alt klasörler taranmaz.");
                return sources;
            }
            // Otherwise the input is passed on as a single source, and a path ending in a slash
            // means a folder that was not found.
            if (path.Length == 0 || path.EndsWith(@"\") || path.EndsWith("/")) throw new Exception("Firebird kaynağı bulunamadı.");
            // Existence is checked only for rooted local paths; remote and relative inputs are
            // left for gbak to resolve.
            if (!remote && Path.IsPathRooted(path) && !File.Exists(path)) throw new Exception("Firebird veritabanı dosyası bulunamadı. Görevi düzenleyip dosyayı yeniden seçin.");
            // Quote is called here only to reject quotes and line breaks early, and its result is
            // discarded.
            Quote(input); return new[] { input };
        }

        // Sunucu çıktısından kısa bir özet; parola gizlenir.
        internal static string GbakDetail(string output, string password)
        {
            // Masking happens first, so the password cannot reach the returned text.
            if (!string.IsNullOrEmpty(password)) output = output.Replace(password, "***");
            const string separator = " · ";
            var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Keeps at most four trimmed non-empty lines, drops gbak's generic "Exiting before
            // completion" line, and caps the result at 550 characters plus an ellipsis.
            var useful = string.Join(separator, lines.Select(x => x.Trim()).Where(x => x.Length > 0 && !x.Contains("Exiting before completion")).Take(4));
            if (useful.Length == 0) return "Sunucuyu, kullanıcı yetkilerini ve gbak sürümünü kontrol edin.";
            return useful.Length > 550 ? useful.Substring(0, 550) + "…" : useful;
        }

        public static string Create(Job job, string output)
        {
            // Uses job.Source directly, while Run instead passes each resolved source through
            // RunOne.
            return CreateOne(job, output, job.Source);
        }

        static string CreateOne(Job job, string output, string input)
        {
            // For folder jobs the input argument is unused and job.Source is zipped. For database
            // jobs, input is the single gbak source.
            if (job.Kind == "Klasör")
            {
                var dir = Path.GetFullPath(job.Source).TrimEnd(Path.DirectorySeparatorChar);
                if (!Directory.Exists(dir)) throw new Exception("Kaynak klasör bulunamadı.");
                // Adding a separator to both sides makes the prefix test match whole path
                // segments. C:\Data2\x is therefore not inside C:\Data, while an output inside the
                // source, which would zip itself, is rejected.
                if ((Path.GetFullPath(output) + Path.DirectorySeparatorChar).StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Yedek konumu kaynak klasör içinde olamaz.");
                using (var zip = ZipFile.Open(output, ZipArchiveMode.Create)) AddFolder(zip, dir, dir);
            }
            else
            {
                if (!File.Exists(job.Gbak)) throw new Exception("gbak.exe bulunamadı.");
                // -b requests a backup and -g skips garbage collection. Credentials go to gbak
                // through ISC_USER and ISC_PASSWORD instead of the command line.
                var psi = new ProcessStartInfo(job.Gbak, "-b -g " + Quote(input) + " " + Quote(output)) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
                var pass = Store.Unprotect(job.Password);
                psi.EnvironmentVariables["ISC_USER"] = job.User;
                psi.EnvironmentVariables["ISC_PASSWORD"] = pass;
                using (var process = Process.Start(psi))
                {
                    // Both streams are drained asynchronously before the wait, since a full pipe
                    // buffer would otherwise block gbak and the wait would never end.
                    var stderr = process.StandardError.ReadToEndAsync();
                    var stdout = process.StandardOutput.ReadToEndAsync();
                    // On the four-hour limit the process is killed and awaited before the
                    // exception is thrown.
                    if (!process.WaitForExit(4 * 60 * 60 * 1000)) { process.Kill(); process.WaitForExit(); throw new Exception("Firebird yedeği dört saat içinde tamamlanmadı."); }
                    Task.WaitAll(stderr, stdout);
                    if (process.ExitCode != 0) throw new Exception("Firebird yedeği başarısız (gbak " + process.ExitCode + "). " + GbakDetail(stderr.Result + "\n" + stdout.Result, pass));
                }
            }
            // Applies to both kinds: a missing or zero-length output counts as a failure.
            if (!File.Exists(output) || new FileInfo(output).Length == 0) throw new Exception("Yedek dosyası oluşturulamadı.");
            return output;
        }
        /// <summary>
        /// Rejects characters that would break the argument string. Trailing backslashes are
        /// trimmed because a backslash before the closing quote escapes it in Windows argument
        /// parsing.
        /// </summary>
        public static string Quote(string text) { if (text.IndexOf('"') >= 0 || text.IndexOf('\r') >= 0 || text.IndexOf('\n') >= 0) throw new Exception("Yolda geçersiz karakter var."); return "\"" + text.TrimEnd('\\') + "\""; }
        /// <summary>
        /// Builds a folder name from the local timestamp, the job name filtered to letters, digits,
        /// '-' and space (at most 30, trimmed) and 8 GUID hex characters. This matches the pattern
        /// in Batches, and the GUID separates two runs in the same second.
        /// </summary>
        public static string BatchName(Job job, DateTime time) { var name = new string((from c in job.Name where char.IsLetterOrDigit(c) || c == '-' || c == ' ' select c).Take(30).ToArray()).Trim(); return time.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + "_" + name + "_" + Guid.NewGuid().ToString("N").Substring(0, 8); }
        /// <summary>
        /// Skipping reparse points keeps Prune from following links out of the root.
        /// </summary>
        public static IEnumerable<string> Batches(string root) { return Directory.EnumerateDirectories(root).Where(d => Regex.IsMatch(Path.GetFileName(d), @"^\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d_.*_[a-f0-9]{8}$") && (File.GetAttributes(d) & FileAttributes.ReparsePoint) == 0); }
        /// <summary>
        /// The .restart-&lt;Id&gt; marker lists the folder's backup files, and its presence makes
        /// the batch eligible for Prune. An empty batch is refused.
        /// </summary>
        public static void Complete(string folder, Job job) { var files = Directory.GetFiles(folder).Where(Restore.IsBackup).Select(Path.GetFileName).ToArray(); if (files.Length == 0) throw new IOException("Boş yedek grubu."); Store.Atomic(Path.Combine(folder, ".restart-" + job.Id), string.Join("\n", files)); }
        public static void Prune(string root, Job job, string newest)
        {
            // KeepLocal of zero or less disables pruning.
            if (job.KeepLocal <= 0) return; var marker = ".restart-" + job.Id;
            // Excludes the new batch, sorts newest first by marker write time (ties by name) and
            // keeps KeepLocal-1, so KeepLocal batches remain. For example, KeepLocal 3 with five
            // older batches keeps two and prunes three.
            var completed = Batches(root).Where(d => d != newest && File.Exists(Path.Combine(d, marker))).OrderByDescending(d => File.GetLastWriteTimeUtc(Path.Combine(d, marker))).ThenByDescending(d => d).Skip(job.KeepLocal - 1).ToArray();
            foreach (var folder in completed)
            {
                var markerPath = Path.Combine(folder, marker); var names = File.ReadAllLines(markerPath);
                // Markers listing non-backup names, names with path parts, or names without this
                // job's Id are left alone.
                if (names.Length == 0 || names.Any(n => !Restore.IsBackup(n) || Path.GetFileName(n) != n || !n.Contains("_" + job.Id + "_"))) continue;
                var expected = new HashSet<string>(names.SelectMany(n => new[] { n, n + ".sha256" })) { marker }; var entries = Directory.GetFileSystemEntries(folder);
                // The folder must hold exactly the listed files, their .sha256 sidecars and the
                // marker, with no subfolders or links. Anything else stops the whole prune with an
                // error.
                if (!expected.SetEquals(entries.Select(Path.GetFileName)) || entries.Any(e => (File.GetAttributes(e) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)) throw new IOException("İçeriği değişen klasör korundu: " + folder);
                // Every file goes through Restore.CheckFile before the first delete.
                foreach (var name in names) Restore.CheckFile(Path.Combine(folder, name));
                foreach (var name in names) { File.Delete(Path.Combine(folder, name)); File.Delete(Path.Combine(folder, name + ".sha256")); }
                // The marker is deleted last, and the non-recursive delete fails if anything else
                // appeared.
                File.Delete(markerPath); Directory.Delete(folder, false);
            }
        }

        public static async Task Run(Settings settings, Job job)
        {
            Licensing.Check();
            // The attempt is saved before any work, so Due's back-off applies even if the run
            // throws.
            job.LastAttempt = DateTime.UtcNow.ToString("o");
            Store.Write(settings);
            try
            {
                Restore.EnsureLocal();
                var sources = job.Kind == "Klasör" ? new[] { job.Source } : await Task.Run(() => DatabaseSources(job.Source));
                var batch = BatchName(job, DateTime.Now);
                var folder = Path.Combine(Restore.Local, batch);
                Directory.CreateDirectory(folder);
                var errors = new List<string>(); var localFiles = new List<string>();
                foreach (var source in sources)
                {
                    // The label is the text after the last colon, backslash or slash, so
                    // srv:C:\db\SALES.FDB gives SALES.FDB.
                    var label = job.Kind == "Klasör" ? "" : source.Substring(Math.Max(source.LastIndexOf(':'), Math.Max(source.LastIndexOf('\\'), source.LastIndexOf('/'))) + 1);
                    // A failing source does not stop the others; its message is collected.
                    try { localFiles.Add(await RunOne(job, source, label, folder)); }
                    catch (Exception error) { errors.Add((label == "" ? "" : label + " — ") + error.Message); }
                }
                var cloud = !string.IsNullOrEmpty(settings.RefreshToken);
                string batchFolder = null;
                // Uploads only the files created locally, fetching a fresh access token for each
                // one. An upload failure becomes an error, and the local file stays.
                if (cloud && localFiles.Count > 0) { var access = await GoogleDrive.Access(settings); await GoogleDrive.EnsureFolder(settings, access); batchFolder = await GoogleDrive.Batch(settings.DriveFolder, batch, access); foreach (var file in localFiles) try { var uploaded = await GoogleDrive.Upload(new Settings { DriveFolder = batchFolder }, file, await GoogleDrive.Access(settings)); Store.Log(job.Name + " · Drive: " + uploaded + " · " + file); } catch (Exception error) { errors.Add(Path.GetFileName(file) + " — " + error.Message); Store.Log("Drive hatası: " + error.Message + " · Yerel yedek korundu: " + file); } }
                // Any error fails the run before Complete, so the batch gets no marker and Prune
                // will not remove it. With several sources the message starts with a count such as
                // 2/3 and shows up to three errors.
                if (errors.Count > 0) throw new Exception((sources.Length > 1 ? (sources.Length - errors.Count) + "/" + sources.Length + " başarılı. " : "") + string.Join(" | ", errors.Take(3)));
                Complete(folder, job);
                job.LastSuccess = DateTime.UtcNow.ToString("o");
                job.Result = (job.Kind == "Klasör" ? "" : sources.Length + " veritabanı · ") + (cloud ? "Başarılı · Yerel ve Drive" : "Yalnızca yerel • Drive bağlı değil");
                // Drive retention and local pruning run after success is recorded, so their
                // failures only add a warning to Result.
                try { if (cloud) await GoogleDrive.FinishBatch(settings, job, batchFolder, localFiles.Count); } catch (Exception error) { job.Result += " · Drive saklama uyarısı"; Store.Log(job.Name + " · Drive saklama: " + error.Message); }
                try { await Task.Run(() => Prune(Restore.Local, job, folder)); } catch (Exception error) { job.Result += " · Yerel saklama uyarısı"; Store.Log(job.Name + " · Yerel saklama: " + error.Message); }
            }
            catch (Exception error)
            {
                job.Result = "Hata: " + error.Message;
                Store.Log(job.Name + ": " + job.Result);
                // Result and the log receive the message, and the caller still sees the exception.
                throw;
            }
            finally
            {
                // Saving in every case persists LastAttempt, LastSuccess and Result.
                Store.Write(settings);
            }
        }

        static async Task<string> RunOne(Job job, string source, string name, string folder)
        {
            // The name combines the job name (letters, digits and '-', at most 40) and, for
            // databases, the source file name (at most 65). It then adds the Id, a UTC stamp and a
            // GUID fragment; Prune relies on the _Id_ part.
            var safe = new string((from c in job.Name where char.IsLetterOrDigit(c) || c == '-' select c).Take(40).ToArray());
            if(name.Length>0)safe += "_"+new string((from c in Path.GetFileNameWithoutExtension(name) where char.IsLetterOrDigit(c) || c=='-' || c=='_' select c).Take(65).ToArray());
            var file = Path.Combine(folder, safe + "_" + job.Id + "_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + (job.Kind == "Klasör" ? ".zip" : ".fbk"));
            var ok = false;
            try
            {
                await Task.Run(() => CreateOne(job, file, source));
                // From here the backup exists in full, so a failed hash or log write keeps the
                // file and only logs it.
                ok = true;
                var digest = await Task.Run(() => Restore.Digest(file, SHA256.Create()));
                Store.Atomic(file + ".sha256", digest);
                Store.Log(job.Name + " · Yerel: " + file);
                return file;
            }
            catch (Exception error)
            {
                Store.Log(job.Name + " " + name + ": Hata: " + error.Message + (ok ? " · Yerel yedek korundu: " + file : ""));
                // Only an incomplete output is deleted.
                if (!ok && File.Exists(file)) File.Delete(file);
                throw;
            }
        }
    }
}
