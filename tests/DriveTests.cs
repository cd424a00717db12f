/*
 * Exercises GoogleDrive and Restore against the HTTP service whose base address is in
 * RESTART_GOOGLE_URL. The tests cover upload, listing, verified download, retention of batches and
 * rejection of altered upload answers. Connected builds the settings a connected user would have,
 * and each test fetches an access token and ensures the Drive folder exists before it uploads
 * anything. Backup writes a uniquely named local file on each call. UploadBatch creates a batch
 * folder and uploads into it by passing the batch as DriveFolder of a throwaway Settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CyneRo.Tests
{
    /// <summary>Runs against the Drive stand-in that stubs/host.sh starts and names in RESTART_GOOGLE_URL.</summary>
    public class DriveTests
    {
        /// <summary>What Connect stores: the client of restart-google.json and a refresh token for a consent code.</summary>
        static async Task<Settings> Connected()
        {
            var settings = new Settings();
            // Prepare fills the client fields from the Host.Stubs folder. The secret is kept
            // protected and is unprotected only for the token request.
            GoogleClient.Prepare(settings, Host.Stubs);
            // The authorization code is exchanged at the /token endpoint, and the returned refresh
            // token is stored protected.
            using (var http = new HttpClient())
            using (var response = await http.PostAsync(Environment.GetEnvironmentVariable("RESTART_GOOGLE_URL") + "/token", new FormUrlEncodedContent(new Dictionary<string, string> {
                { "client_id", settings.ClientId }, { "client_secret", Store.Unprotect(settings.ClientSecret) }, { "code", "consent" }, { "grant_type", "authorization_code" } })))
                settings.RefreshToken = Store.Protect((string)Store.Json.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync())["refresh_token"]);
            return settings;
        }

        static string Backup(Job job, string text)
        {
            // The random eight hex digits make every file name unique, so the Single lookup in the
            // tests matches exactly one file.
            var file = Path.Combine(Host.NewFolder(), "Satis_" + job.Id + "_20261218_000000_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".zip");
            File.WriteAllText(file, text);
            return file;
        }

        static async Task<string> UploadBatch(Settings settings, Job job, string token, string file)
        {
            // Batch creates the batch folder under the job's BatchName, and its return value
            // becomes the upload target.
            var batch = await GoogleDrive.Batch(settings.DriveFolder, CyneRo.Backup.BatchName(job, DateTime.Now), token);
            await GoogleDrive.Upload(new Settings { DriveFolder = batch }, file, token);
            return batch;
        }

        [Fact]
        public async Task UploadedBackupIsListedDownloadedAndVerified()
        {
            var settings = await Connected(); var job = new Job();
            // Each test fetches the access token and ensures the Drive folder before its first
            // upload.
            var token = await GoogleDrive.Access(settings);
            await GoogleDrive.EnsureFolder(settings, token);
            var file = Backup(job, "kasa defteri");
            await UploadBatch(settings, job, token, file);
            // List needs only the settings, and the uploaded file is picked out of the result by
            // its name.
            var item = (await Restore.List(settings)).Single(x => x.name == Path.GetFileName(file));
            var copy = Path.Combine(Host.NewFolder(), "copy.zip");
            await Restore.Download(settings, item, copy);
            Assert.Equal("kasa defteri", File.ReadAllText(copy));
            // Overwriting the listed checksum makes Download refuse the fetched copy with the
            // verification message.
            item.md5Checksum = new string('0', 32);
            var error = await Assert.ThrowsAnyAsync<Exception>(() => Restore.Download(settings, item, Path.Combine(Host.NewFolder(), "bad.zip")));
            Assert.Equal("Drive kopyası doğrulanamadı.", error.Message);
        }

        [Fact]
        public async Task FinishBatchBinsLabelledBatchesPastKeepDriveAndGuardsChangedOnes()
        {
            // With KeepDrive at 2, finishing the third batch leaves only two of this job's backups
            // listed.
            var settings = await Connected(); var job = new Job { KeepDrive = 2 };
            var token = await GoogleDrive.Access(settings);
            await GoogleDrive.EnsureFolder(settings, token);
            var batches = new List<string>();
            using (var http = new HttpClient())
            {
                for (int i = 0; i < 3; i++)
                {
                    batches.Add(await UploadBatch(settings, job, token, Backup(job, "yedek")));
                    await GoogleDrive.FinishBatch(settings, job, batches[i], 1, token, http);
                }
                Assert.Equal(2, (await Restore.List(settings)).Count(x => x.name.Contains(job.Id)));
                // An extra file in the second batch marks it as changed. Finishing a fourth batch
                // would bin that batch, so the call throws instead of deleting it.
                await GoogleDrive.Upload(new Settings { DriveFolder = batches[1] }, Backup(job, "sonradan"), token);
                batches.Add(await UploadBatch(settings, job, token, Backup(job, "yedek")));
                var error = await Assert.ThrowsAsync<IOException>(() => GoogleDrive.FinishBatch(settings, job, batches[3], 1, token, http));
                Assert.StartsWith("İçeriği değişen Drive klasörü korundu: ", error.Message);
            }
        }

        /// <summary>Passes requests to the stand-in and changes one field of the upload's answer.</summary>
        class Tamper : DelegatingHandler
        {
            readonly string field;
            public Tamper(string field) : base(new HttpClientHandler()) { this.field = field; }
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
            {
                var response = await base.SendAsync(request, cancel);
                // Only PUT responses are rewritten; the token, listing and other requests pass
                // through unchanged.
                if (request.Method != HttpMethod.Put) return response;
                var answer = Store.Json.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
                // size becomes "1" and any other field becomes a 32-character checksum, so the
                // answer no longer matches the file that was sent.
                answer[field] = field == "size" ? "1" : new string('0', 32);
                response.Content = new StringContent(Store.Json.Serialize(answer));
                return response;
            }
        }

        [Fact]
        public async Task UploadRefusesAnAnswerWithAnotherMd5OrSize()
        {
            var settings = await Connected();
            var token = await GoogleDrive.Access(settings);
            await GoogleDrive.EnsureFolder(settings, token);
            // Each field is altered on its own, so either mismatch alone must make Upload fail
            // with the integrity message.
            foreach (var field in new[] { "md5Checksum", "size" })
                using (var http = new HttpClient(new Tamper(field)))
                {
                    var error = await Assert.ThrowsAnyAsync<Exception>(() => GoogleDrive.Upload(settings, Backup(new Job(), "veri"), token, http));
                    Assert.Equal("Drive dosya bütünlüğü doğrulanamadı. Yerel kopya korundu.", error.Message);
                }
        }
    }
}
