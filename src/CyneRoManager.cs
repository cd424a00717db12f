/*
 * Supplies the backup tool's shared plumbing: a drawn tray icon, the job and settings model kept
 * as JSON under the user's local application data, per-user DPAPI encryption of secrets, an event
 * log, license verification and Google OAuth client setup. Settings and the license file are both
 * saved through Store.Atomic. Licensing turns a pasted code or file into signed JSON and checks
 * the RSA signature over the payload bytes, then the machine hash, the environment and the expiry.
 * Check also compares the clock against a protected last-seen time. GoogleClient copies an OAuth
 * client id and a protected secret into a Settings object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CyneRo
{
    internal static class BackupIcon
    {
        /// <summary>
        /// Draws a 32x32 teal disc with a white 282-degree arc starting at -55 degrees, a
        /// triangular head at the upper left and a downward arrow made of a bar and a triangle.
        /// </summary>
        public static Icon Create()
        {
            using (Bitmap bitmap = new Bitmap(32, 32)) using (Graphics g = Graphics.FromImage(bitmap)) using (SolidBrush brush = new SolidBrush(Color.FromArgb(0, 132, 121))) using (Pen pen = new Pen(Color.White, 3.3f)) {
                g.SmoothingMode = SmoothingMode.AntiAlias; g.FillEllipse(brush, 0, 0, 32, 32); g.DrawArc(pen, 6, 6, 20, 20, -55, 282);
                g.FillPolygon(Brushes.White, new[] { new Point(4, 5), new Point(14, 6), new Point(12, 15) });
                g.FillRectangle(Brushes.White, 15, 12, 3, 7);
                g.FillPolygon(Brushes.White, new[] { new Point(11, 17), new Point(22, 17), new Point(16, 23) });
                // Icon.FromHandle does not own the native handle from GetHicon, so the clone lets
                // DestroyIcon free that handle in finally without invalidating the returned icon.
                IntPtr h = bitmap.GetHicon(); try { return (Icon)Icon.FromHandle(h).Clone(); } finally { DestroyIcon(h); }
            }
        }
        [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr handle);
    }

    /// <summary>
    /// JavaScriptSerializer builds the object with these defaults and overwrites only the fields
    /// present in the JSON, so older settings files still load. Id is a fresh 32-hex-digit GUID
    /// without dashes.
    /// </summary>
    public class Job
    {
        public string Id = Guid.NewGuid().ToString("N"), Name = "Yeni görev", Kind = "Klasör", Source = "", Gbak = "", User = "SYSDBA", Password = "";
        public int Minutes = 1440, KeepLocal, KeepDrive; public string DailyTimes = ""; public bool Enabled = true;
        public string LastSuccess = "", LastAttempt = "", Result = "Henüz çalışmadı";
    }
    public class Settings
    {
        /// <summary>
        /// Prepare stores ClientSecret as DPAPI-protected base64, not as plain text.
        /// </summary>
        public string ClientId = "", ClientSecret = "", RefreshToken = "", DriveFolder = ""; public bool StartupConfigured = false;
        public List<Job> Jobs = new List<Job>();
    }
    public static class Store
    {
        public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Restart Yedekleme");
        /// <summary>
        /// The folder is created on every access, so Read and Write never fail because the
        /// directory is missing.
        /// </summary>
        public static string FilePath { get { Directory.CreateDirectory(Root); return Path.Combine(Root, "settings.json"); } }
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// A missing file gives default Settings with an empty job list, while malformed JSON
        /// throws from Deserialize.
        /// </summary>
        public static Settings Read() { return File.Exists(FilePath) ? Json.Deserialize<Settings>(File.ReadAllText(FilePath)) : new Settings(); }
        public static void Write(Settings s) { Atomic(FilePath, Json.Serialize(s)); }
        /// <summary>
        /// The value is written to path.tmp first and then swapped in with File.Replace (no backup
        /// file) or moved, so a reader never sees a half-written file. A .tmp left over from an
        /// interrupted write is simply overwritten.
        /// </summary>
        public static void Atomic(string path, string value) { string temp = path + ".tmp"; File.WriteAllText(temp, value, Encoding.UTF8); if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
        /// <summary>
        /// Null or empty input maps to "" instead of ciphertext. Any other value can be decrypted
        /// only by the same Windows user, because the scope is CurrentUser.
        /// </summary>
        public static string Protect(string s) { return string.IsNullOrEmpty(s) ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.CurrentUser)); }
        public static string Unprotect(string s) { return string.IsNullOrEmpty(s) ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s), null, DataProtectionScope.CurrentUser)); }
        public static void Log(string s) { Directory.CreateDirectory(Root); File.AppendAllText(Path.Combine(Root, "events.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + Environment.NewLine); }
    }

    /// <summary>
    /// Filled only from the signed payload bytes. Environment defaults to "live" when the payload
    /// omits it, and Verify accepts that default.
    /// </summary>
    public class LicenseData
    {
        public string Machine, Customer, ExpiresUtc, Environment = "live";
        public string LicenseId, IssuedUtc, RenewalApiUrl, PurchaseUrl, PurchaseUrl3, PurchaseUrl6, PurchaseUrl12; public int Months;
    }
    /// <summary>
    /// Payload is base64 of the LicenseData JSON, and Signature is base64 of an RSA signature over
    /// exactly those decoded bytes.
    /// </summary>
    public class SignedLicense { public string Payload, Signature; }
    public static class Licensing
    {
        /// <summary>
        /// The publisher's RSA public key in .NET XML form. It can only verify signatures, not
        /// create them.
        /// </summary>
        private const string PublicKeyXml = "<RSAKeyValue><Modulus>58dTjR5IZ62sYpIuawQV4bDBpNduOAfgtdUY/l7lQ2p42WUr2J80xPAAX+JdHV2ITP6kV3BoTmFgY72xqNZEu5cqd20QrDQ90QSx/uRmIoqxF+tIS5QhnlGqs0qqSp1f2qTjkubBGx4jUsPugZGHugCRTe5KvuVPzf/3ei2ayEwZv069Q3FTrU1A2JatB9Vludc2Vaub69gRDxHSmTSJuOQgbQ9RDqU0hlLuGLK3niyOBdog6V/tgEwhDsIpPIiZk8ZB/llsVJfynImOBWzdgS6wqjSmA1oXPjV3hCsim7jkTSBB0B4YV9sNuSvBsbT4dOs4B6NHpMNnuIgLKwcjcvzbnwhbDRDn79vYC9kODTdaHoF5OUmZZXrZCR364mvtnZyW2o3Ag58YEjIDYhqOalp+qIU31e22+fkAOv6cKnUGoRYk9/nHJSNuSeJ1XP0wIW5NltvpbfJlmt+bROE/nHg+FFSlwkncFlnpz9P9fEaPKiR3vBZpkHu/cQtevIqZ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        public static string Machine
        {
            get
            {
                // The 64-bit registry view avoids WOW64 redirection, so 32-bit and 64-bit
                // processes read the same MachineGuid. The result is 64 uppercase hex characters
                // and must match LicenseData.Machine exactly.
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("CyneRo/v1/" + (string)key.GetValue("MachineGuid")))).Replace("-", "");
            }
        }
        public static string Normalize(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) throw new Exception("Lisans kodunu yapıştırın veya dosya seçin.");
            // After the "RB1." prefix comes base64 of the JSON, which is decoded here. Other text
            // is used as is, and either form must then start with '{'.
            text = text.Trim(); if (text.StartsWith("RB1.")) { try { text = Encoding.UTF8.GetString(Convert.FromBase64String(text.Substring(4))); } catch (FormatException) { throw new Exception("Lisans kodu eksik veya hatalı. Kodu yeniden kopyalayın."); } }
            if (!text.StartsWith("{")) throw new Exception("RB1. ile başlayan lisans kodunu veya imzalı lisans dosyasını kullanın.");
            return text;
        }
        /// <summary>
        /// Re-encodes the normalized JSON, so a raw license file and its RB1 code give the same
        /// code.
        /// </summary>
        public static string Code(string text) { return "RB1." + Convert.ToBase64String(Encoding.UTF8.GetBytes(Normalize(text))); }
        /// <summary>
        /// RoundtripKind keeps a trailing Z or offset. A value without a zone is Unspecified, and
        /// ToUniversalTime treats it as local time.
        /// </summary>
        public static DateTime Expiry(LicenseData data) { return DateTime.Parse(data.ExpiresUtc, null, DateTimeStyles.RoundtripKind).ToUniversalTime(); }
        /// <summary>
        /// Counts from the later of expiry and now. With 3 months, an expiry 10 days away moves to
        /// that date plus 3 months, while an expiry that has passed becomes now plus 3 months.
        /// </summary>
        public static DateTime Extend(DateTime expiry, DateTime now, int months) { if (months != 3 && months != 6 && months != 12) throw new Exception("Lisans süresi 3, 6 veya 12 ay olmalıdır."); return (expiry > now ? expiry : now).AddMonths(months); }
        public static LicenseData Inspect(string text, string publicKey, string machine)
        {
            // The signature is checked before the payload is deserialized, so every field comes
            // from signed bytes. Inspect checks neither environment nor expiry, so it also accepts
            // expired licenses.
            text = Normalize(text); var signed = Store.Json.Deserialize<SignedLicense>(text); byte[] payload = Convert.FromBase64String(signed.Payload);
            using (var rsa = new RSACryptoServiceProvider()) { rsa.FromXmlString(publicKey); if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signed.Signature))) throw new Exception("Lisans imzası geçersiz."); }
            var data = Store.Json.Deserialize<LicenseData>(Encoding.UTF8.GetString(payload));
            // Expiry is called only for its side effect: a malformed date throws here.
            if (data.Machine != machine) throw new Exception("Lisans bu bilgisayara ait değil."); Expiry(data); return data;
        }
        public static LicenseData Verify(string text, string publicKey, string machine, DateTime now)
        {
            LicenseData data = Inspect(text, publicKey, machine);
            if (data.Environment != "live") throw new Exception("Test lisansı müşteri uygulamasında kullanılamaz.");
            // The comparison is in UTC, and an expiry equal to now already counts as expired.
            if (Expiry(data) <= now.ToUniversalTime()) throw new Exception("Yedekleme lisans süreniz dolmuştur. Otomatik yedekleme çalışmıyor."); return data;
        }
        public static LicenseData Installed()
        {
            // Because this uses Inspect, an expired installed license is still returned. A missing
            // file throws.
            return Inspect(File.ReadAllText(Path.Combine(Store.Root, "license.json")), PublicKeyXml, Machine);
        }
        public static void Install(string text)
        {
            LicenseData data = Verify(text, PublicKeyXml, Machine, DateTime.UtcNow), installed = null;
            string target = Path.Combine(Store.Root, "license.json");
            // An unreadable existing license is ignored and may be replaced. Otherwise a new
            // license that expires earlier is refused, while one with an equal expiry is allowed
            // because the test is strict.
            if (File.Exists(target)) { try { installed = Installed(); } catch { } if (installed != null && Expiry(data) < Expiry(installed)) throw new Exception("Mevcut lisans süresi daha uzun. Daha eski lisans yüklenmedi."); }
            // The normalized JSON is stored, not the RB1 code.
            Directory.CreateDirectory(Store.Root); Store.Atomic(target, Normalize(text));
        }
        public static LicenseData Check()
        {
            string target = Path.Combine(Store.Root, "license.json"); if (!File.Exists(target)) throw new Exception("Yedekleme için lisansı etkinleştirin."); if (string.IsNullOrEmpty(PublicKeyXml)) throw new Exception("Bu derleme lisans dağıtımı için hazırlanmamış. Yayıncı anahtarıyla derleyin.");
            // Full verification runs before the clock test, so an expired license throws without
            // updating clock.dat.
            var data = Verify(File.ReadAllText(target), PublicKeyXml, Machine, DateTime.UtcNow); string clock = Path.Combine(Store.Root, "clock.dat");
            // clock.dat holds the protected UTC time of the last save. If the stored time is 12:00
            // and the clock now reads 11:45, the stored time is 15 minutes ahead and this throws.
            // At 11:55 the call passes.
            if (File.Exists(clock) && DateTime.Parse(Store.Unprotect(File.ReadAllText(clock))).ToUniversalTime() > DateTime.UtcNow.AddMinutes(10)) throw new Exception("Bilgisayar saati geri alınmış. Tarih ve saati düzeltin.");
            // The file is rewritten only when it is over 2 minutes old by write time, so the
            // stored value can trail real time slightly, which the 10-minute margin absorbs.
            if (!File.Exists(clock) || DateTime.UtcNow - File.GetLastWriteTimeUtc(clock) > TimeSpan.FromMinutes(2)) Store.Atomic(clock, Store.Protect(DateTime.UtcNow.ToString("o"))); return data;
        }
    }
    public static class GoogleClient
    {
        public const string FileName = "restart-google.json";
        /// <summary>
        /// DPAPI-protected client JSON kept under a sibling "Restart Lisans Yönetimi" folder.
        /// </summary>
        public static string PublisherFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Restart Lisans Yönetimi", "google-desktop.dat"); } }
        public static string DesktopJson(string json)
        {
            try
            {
                // Expects Google's desktop-client shape
                // {"installed":{"client_id","client_secret"}}. A missing key, a wrong type, an id
                // not matching the pattern or an empty secret all become the same user message,
                // and the result keeps only the two trimmed values.
                var root = Store.Json.Deserialize<Dictionary<string, object>>(json); var installed = (Dictionary<string, object>)root["installed"];
                string id = ((string)installed["client_id"]).Trim(), secret = ((string)installed["client_secret"]).Trim();
                if (!Regex.IsMatch(id, @"^[A-Za-z0-9_-]+\.apps\.googleusercontent\.com$") || secret.Length == 0) throw new FormatException();
                return Store.Json.Serialize(new { installed = new { client_id = id, client_secret = secret } });
            }
            catch { throw new Exception("Google Cloud’dan indirilen Masaüstü uygulaması türündeki OAuth JSON dosyasını seçin."); }
        }
        public static void Prepare(Settings settings, string directory)
        {
            Prepare(settings, directory, PublisherFile);
        }
        public static void Prepare(Settings settings, string directory, string publisherFile)
        {
            // Order of sources: a restart-google.json file beside the program always wins and
            // overwrites existing values. Otherwise existing settings are kept, then the publisher
            // file is used, and if neither is available the error depends on whether
            // RestartLisansYonetimi.exe is present.
            string source = Path.Combine(directory, FileName), json;
            if (File.Exists(source)) json = File.ReadAllText(source);
            else
            {
                if (!string.IsNullOrWhiteSpace(settings.ClientId) && !string.IsNullOrWhiteSpace(settings.ClientSecret)) return;
                if (File.Exists(publisherFile)) json = Store.Unprotect(File.ReadAllText(publisherFile));
                else if (File.Exists(Path.Combine(directory, "RestartLisansYonetimi.exe")))
                    throw new Exception("Önce Lisans Yönetimi → Google Drive paketi bölümünden Google masaüstü istemci dosyasını bir kez seçin. Ardından bu ekranda tekrar deneyin.");
                else throw new Exception("Google Drive ayar dosyası bulunamadı. Kurulum ZIP dosyasını tüm içeriğiyle aynı klasöre çıkarın. Sorun sürerse teknik ekibinizden güncel paketi isteyin.");
            }
            var installed = Store.Json.Deserialize<Dictionary<string, Dictionary<string, string>>>(DesktopJson(json))["installed"];
            // Only the passed Settings object is changed. The secret is protected, the id stays
            // plain, and nothing is written to disk here.
            settings.ClientId = installed["client_id"]; settings.ClientSecret = Store.Protect(installed["client_secret"]);
        }
    }
}
