/*
 * Links a cloud-drive account through browser consent with PKCE and a one-shot loopback listener,
 * then uploads backup archives and prunes old batch folders. Connect stores a protected refresh
 * token on Settings and clears DriveFolder. Access trades that refresh token for a fresh access
 * token on every call. EnsureFolder must then set DriveFolder before Upload, which places each
 * file under that folder and checks size and MD5 against the server's reply. Batch creates an
 * unlabelled subfolder, and FinishBatch later labels the newest one and moves older labelled
 * folders of the same job to the bin. All calls share one static HttpClient unless a client is
 * passed to the internal overloads.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace CyneRo
{
    public static class GoogleDrive
    {
        /// <summary>
        /// Metadata endpoint for folder creation, listing and patching; file content goes to the
        /// separate upload endpoint in Upload.
        /// </summary>
        internal static string FilesUrl => Url("https://www.googleapis.com/drive/v3/files");

        /// <summary>
        /// RESTART_GOOGLE_URL, when set, replaces the scheme and host of a Google address; unset,
        /// the address stays as written.
        /// </summary>
        static string Url(string address) { string site = Environment.GetEnvironmentVariable("RESTART_GOOGLE_URL"); return string.IsNullOrEmpty(site) ? address : site.TrimEnd('/') + new Uri(address).PathAndQuery; }

        // Tek bir paylaşılan HttpClient örneği kullanılır. Zaman aşımı tüm akışı kapsar (başlık + gövde): 60 dk üst sınır.
        static readonly HttpClient Http = new HttpClient(new HttpClientHandler()) { Timeout = TimeSpan.FromMinutes(60) };

        /// <summary>
        /// Lower-case property names match the JSON keys requested in Children's fields parameter,
        /// so the deserializer maps them directly.
        /// </summary>
        sealed class Entry { public string id { get; set; } public string name { get; set; } public Dictionary<string, string> appProperties { get; set; } }
        /// <summary>
        /// One page of a listing; nextPageToken is empty or absent on the last page, which ends the
        /// loop in Children.
        /// </summary>
        sealed class Page { public Entry[] files { get; set; } public string nextPageToken { get; set; } }

        // ----- PKCE + loopback OAuth -----
        static string RandomText()
        {
            // 32 random bytes encode to a 43-character base64url string, used both as the OAuth
            // state and as the PKCE verifier.
            byte[] data = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(data);
            return B64(data);
        }
        /// <summary>
        /// URL-safe base64 without padding, so the result can go into a query string without
        /// escaping.
        /// </summary>
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// Posts form fields to the token endpoint. On a non-success status it throws with only the
        /// status code, and the response body is dropped.
        /// </summary>
        static async Task<Dictionary<string, object>> Token(Dictionary<string, string> fields)
        {
            using (HttpResponseMessage response = await Http.PostAsync(Url("https://oauth2.googleapis.com/token"), new FormUrlEncodedContent(fields)))
            { string body = await response.Content.ReadAsStringAsync(); if (!response.IsSuccessStatusCode) throw new Exception("Google yetkilendirmesi başarısız (" + (int)response.StatusCode + "). Google bağlantısını yenileyin veya istemci ayarlarını kontrol edin."); return Store.Json.Deserialize<Dictionary<string, object>>(body); }
        }

        public static async Task Connect(Settings s)
        {
            if (string.IsNullOrWhiteSpace(s.ClientId)) throw new Exception("Önce Google masaüstü istemci kimliğini girin.");
            // Port 0 lets the OS pick a free port; the same redirect string must be sent again in
            // the token exchange.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                string redirect = "http://127.0.0.1:" + port + "/";
                string state = RandomText();
                string verifier = RandomText();
                byte[] hash;
                // S256 challenge: base64url of the SHA-256 of the verifier's ASCII bytes. The
                // verifier itself is sent only at token exchange.
                using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.ASCII.GetBytes(verifier));
                string challenge = B64(hash);
                // offline access plus prompt=consent asks for a refresh token, which the check
                // after the exchange requires.
                string url = Url("https://accounts.google.com/o/oauth2/v2/auth?client_id=") + Uri.EscapeDataString(s.ClientId) +
                             "&redirect_uri=" + Uri.EscapeDataString(redirect) +
                             "&response_type=code&scope=" + Uri.EscapeDataString("https://www.googleapis.com/auth/drive.file") +
                             "&access_type=offline&prompt=consent&state=" + state +
                             "&code_challenge=" + challenge + "&code_challenge_method=S256";
                ProcessStartInfo psi = new ProcessStartInfo(url); psi.UseShellExecute = true;
                Process.Start(psi);
                // Created once outside the loop, so stray or invalid connections cannot extend the
                // overall three-minute wait.
                Task timeout = Task.Delay(TimeSpan.FromMinutes(3));
                string code = null;
                while (code == null)
                {
                    // Each pass handles one connection; a request with a wrong state gets the
                    // invalid reply and the loop waits for the next one.
                    Task<TcpClient> acceptTask = listener.AcceptTcpClientAsync();
                    Task completed = await Task.WhenAny(acceptTask, timeout);
                    if (completed != acceptTask) throw new Exception("Google bağlantısı zaman aşımına uğradı.");
                    using (TcpClient client = await acceptTask)
                    using (NetworkStream stream = client.GetStream())
                    using (StreamReader reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true))
                    {
                        // Kilitlenmis veya sadece baglanip hic istek gondermeyen tarayici/tarama
                        // baglantisi tek basina izin akisini askida birakmasin; en gec 5 sn sonra dongu
                        // sonraki gercek geri cagriyi bekleyerek devam eder.
                        Task<string> readTask = reader.ReadLineAsync();
                        Task readCompleted = await Task.WhenAny(readTask, Task.Delay(5000));
                        if (readCompleted == readTask)
                        {
                            string startLine = await readTask;
                            if (!string.IsNullOrEmpty(startLine) && startLine.Length <= 8192)
                            {
                            string[] parts = startLine.Split(' ');
                            if (parts.Length >= 2)
                            {
                                // For a start line "GET /?state=x&code=y HTTP/1.1", parts[1] is
                                // "/?state=x&code=y"; appending it to the redirect base forms an
                                // absolute Uri whose Query can be parsed.
                                NameValueCollection query = HttpUtility.ParseQueryString(new Uri(redirect.TrimEnd('/') + parts[1]).Query);
                                bool valid = query["state"] == state;
                                byte[] body = Encoding.UTF8.GetBytes(valid ? "Google yaniti alindi. Uygulamaya donebilirsiniz." : "Gecersiz istek.");
                                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                                await stream.WriteAsync(head, 0, head.Length);
                                await stream.WriteAsync(body, 0, body.Length);
                                // A matching state without a code, as when consent is refused,
                                // ends the flow with an exception instead of waiting again.
                                if (valid) { code = query["code"]; if (string.IsNullOrEmpty(code)) throw new Exception("Google erişim izni verilmedi."); }
                            }
                            }
                        }
                    }
                }
                // The code is redeemed with the verifier and the identical redirect URI; a
                // mismatch in either fails the exchange.
                var t = await Token(new Dictionary<string, string> { { "client_id", s.ClientId }, { "client_secret", Store.Unprotect(s.ClientSecret) }, { "code", code }, { "code_verifier", verifier }, { "redirect_uri", redirect }, { "grant_type", "authorization_code" } });
                if (!t.ContainsKey("refresh_token")) throw new Exception("Google kalıcı erişim yetkisi vermedi. Yeniden bağlanın.");
                s.RefreshToken = Store.Protect((string)t["refresh_token"]);
                s.DriveFolder = ""; // seçilen hesabın KENDİ klasörü oluşturulacak
            }
            finally { listener.Stop(); }
        }

        /// <summary>
        /// No caching: every call performs a refresh-token exchange, so callers should reuse the
        /// returned token within one run.
        /// </summary>
        public static async Task<string> Access(Settings s)
        {
            if (string.IsNullOrEmpty(s.RefreshToken)) throw new Exception("Google Drive hesabını bağlayın.");
            var t = await Token(new Dictionary<string, string> { { "client_id", s.ClientId }, { "client_secret", Store.Unprotect(s.ClientSecret) }, { "refresh_token", Store.Unprotect(s.RefreshToken) }, { "grant_type", "refresh_token" } });
            return (string)t["access_token"];
        }

        static HttpRequestMessage Request(HttpMethod method, string url, string token)
        { HttpRequestMessage request = new HttpRequestMessage(method, url); request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token); return request; }

        /// <summary>
        /// Creates the root folder only when DriveFolder is empty and persists its id through
        /// Store.Write, so later runs reuse it.
        /// </summary>
        public static async Task EnsureFolder(Settings s, string token)
        {
            if (!string.IsNullOrEmpty(s.DriveFolder)) return;
            using (HttpRequestMessage request = Request(HttpMethod.Post, FilesUrl + "?fields=id", token))
            {
                request.Content = new StringContent(Store.Json.Serialize(new { name = "Restart Yedekleme", mimeType = "application/vnd.google-apps.folder" }), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await Http.SendAsync(request))
                { response.EnsureSuccessStatusCode(); s.DriveFolder = (string)Store.Json.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync())["id"]; Store.Write(s); }
            }
        }

        /// <summary>
        /// The new folder carries no appProperties, so the pruning filter in FinishBatch ignores it
        /// until it is labelled.
        /// </summary>
        public static async Task<string> Batch(string parent, string name, string token)
        {
            using (HttpRequestMessage request = Request(HttpMethod.Post, FilesUrl + "?fields=id", token))
            {
                request.Content = new StringContent(Store.Json.Serialize(new { name = name, parents = new[] { parent }, mimeType = "application/vnd.google-apps.folder" }), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await Http.SendAsync(request)) { response.EnsureSuccessStatusCode(); return (string)Store.Json.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync())["id"]; }
            }
        }

        /// <summary>
        /// Lists non-trashed children of parent, newest first, following page tokens until the last
        /// page.
        /// </summary>
        static async Task<List<Entry>> Children(string parent, string filter, string token, HttpClient client)
        {
            // The filter is appended as given, so a non-empty one must begin with " and ".
            string q = "trashed=false and '" + parent + "' in parents" + filter;
            List<Entry> all = new List<Entry>(); string page = "";
            do {
                using (HttpRequestMessage request = Request(HttpMethod.Get, FilesUrl + "?q=" + Uri.EscapeDataString(q) + "&orderBy=createdTime%20desc&fields=nextPageToken,files(id,name,appProperties)&pageSize=100" + page, token))
                using (HttpResponseMessage response = await client.SendAsync(request)) { response.EnsureSuccessStatusCode();
                    // The next page token is escaped and appended as a query parameter; an empty
                    // token makes page empty and stops the loop.
                    Page current = Store.Json.Deserialize<Page>(await response.Content.ReadAsStringAsync()); all.AddRange(current.files); page = string.IsNullOrEmpty(current.nextPageToken) ? "" : "&pageToken=" + Uri.EscapeDataString(current.nextPageToken); }
            } while (page != "");
            return all;
        }

        /// <summary>
        /// Sends only the given fields as a PATCH and asks for id alone in the response.
        /// </summary>
        static async Task Patch(string id, object update, string token, HttpClient client)
        {
            using (HttpRequestMessage request = Request(new HttpMethod("PATCH"), FilesUrl + "/" + Uri.EscapeDataString(id) + "?fields=id", token))
            {
                request.Content = new StringContent(Store.Json.Serialize(update), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await client.SendAsync(request)) response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Public entry point that fetches a fresh access token and uses the shared client.
        /// </summary>
        public static async Task FinishBatch(Settings settings, Job job, string newest, int count)
        {
            string token = await Access(settings);
            await FinishBatch(settings, job, newest, count, token, Http);
        }

        internal static async Task FinishBatch(Settings settings, Job job, string newest, int count, string token, HttpClient client)
        {
            // Labels the newest batch with the job id and its file count; these labels are what
            // later runs match when pruning.
            await Patch(newest, new { appProperties = new Dictionary<string, string> { { "restartBatch", job.Id }, { "files", count.ToString() } } }, token, client);
            if (job.KeepDrive > 0)
            {
                string filter = " and mimeType='application/vnd.google-apps.folder' and appProperties has { key='restartBatch' and value='" + job.Id + "' }";
                // Example with KeepDrive=3 and labelled folders newest first [N, A, B, C, D], N
                // being newest: excluding N leaves [A, B, C, D], Skip(2) selects C and D for the
                // bin, and N, A, B stay. Excluding by id keeps the newest in its slot whatever
                // order the listing returns.
                foreach (Entry folder in (await Children(settings.DriveFolder, filter, token, client)).Where(x => x.id != newest).Skip(job.KeepDrive - 1))
                {
                    List<Entry> items = await Children(folder.id, "", token, client);
                    // A folder is binned only if its label matches the job, its current child
                    // count equals the recorded count, and every child passes Restore.IsBackup and
                    // contains "_" + job.Id + "_".
                    // Throwing stops the loop, so folders already binned earlier in this pass stay
                    // binned and later ones are not examined.
                    if (folder.appProperties["restartBatch"] != job.Id || items.Count.ToString() != folder.appProperties["files"] || items.Any(x => !Restore.IsBackup(x.name) || !x.name.Contains("_" + job.Id + "_"))) throw new IOException("İçeriği değişen Drive klasörü korundu: " + folder.name);
                    // Setting trashed moves the folder to the bin rather than deleting it.
                    await Patch(folder.id, new { trashed = true }, token, client);
                }
            }
        }

        public static Task<string> Upload(Settings s, string file, string token) => Upload(s, file, token, Http);

        /// <summary>
        /// Resumable upload in two requests: a POST with metadata and the expected type and length
        /// returns a session URI in Location, then one PUT sends the whole file.
        /// </summary>
        internal static async Task<string> Upload(Settings s, string file, string token, HttpClient client)
        {
            long size = new FileInfo(file).Length; string location;
            using (HttpRequestMessage request = Request(HttpMethod.Post, Url("https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable&fields=id,size,md5Checksum"), token))
            {
                request.Content = new StringContent(Store.Json.Serialize(new { name = Path.GetFileName(file), parents = new[] { s.DriveFolder } }), Encoding.UTF8, "application/json");
                request.Headers.Add("X-Upload-Content-Type", "application/octet-stream"); request.Headers.Add("X-Upload-Content-Length", size.ToString());
                using (HttpResponseMessage response = await client.SendAsync(request)) { response.EnsureSuccessStatusCode(); location = response.Headers.Location.AbsoluteUri; }
            }
            using (HttpRequestMessage request = Request(HttpMethod.Put, location, token))
            using (FileStream stream = File.OpenRead(file))
            {
                // Compares the reopened file with the length measured before the session was
                // opened and aborts if they differ.
                if (stream.Length != size) throw new IOException("Yedek boyutu yükleme öncesinde değişti.");
                request.Content = new StreamContent(stream); request.Content.Headers.ContentLength = size; request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                using (HttpResponseMessage response = await client.SendAsync(request))
                {
                    response.EnsureSuccessStatusCode(); Dictionary<string, object> result = Store.Json.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
                    string md5;
                    // The MD5 is computed by reading the file again after the upload, as
                    // lower-case hex without dashes to match the md5Checksum format.
                    using (MD5 checksum = MD5.Create()) using (FileStream local = File.OpenRead(file)) md5 = BitConverter.ToString(checksum.ComputeHash(local)).Replace("-", "").ToLowerInvariant();
                    // The returned size is converted with Convert.ToInt64 because it may be a
                    // string in the JSON. A missing field or any mismatch throws instead of
                    // returning an id.
                    if (!result.ContainsKey("md5Checksum") || (string)result["md5Checksum"] != md5 || !result.ContainsKey("size") || Convert.ToInt64(result["size"]) != size) throw new Exception("Drive dosya bütünlüğü doğrulanamadı. Yerel kopya korundu.");
                    return (string)result["id"];
                }
            }
        }
    }
}
