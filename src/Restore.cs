/*
 * Restores backups either by unpacking a zip archive into a fresh folder or by having Firebird's
 * gbak rebuild a .fdb database from a backup file. NewTarget checks the chosen folder and name and
 * returns a path that must not exist yet, and Extract and Database check this again before
 * writing. Each restore first passes CheckFile, which rejects missing or empty files and compares
 * the file against a sibling .sha256 file when one exists. Drive backups are listed page by page
 * and downloaded to a new local file that is verified by size and MD5, and Get supplies the bearer
 * token and the shared client for both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
namespace CyneRo {
 public static class Restore {
  public const string Local = @"C:\RestartYedekleme";
  /// <summary>
  /// A name like Shop_&lt;32 hex&gt;_&lt;8 digits&gt;_&lt;6 digits&gt;_&lt;8 hex&gt; yields "Shop"
  /// and the hex id; when it doesn't match, jobId is the empty string and only a trailing _&lt;32
  /// hex&gt; is removed.
  /// </summary>
  public static string ArchiveTitle(string file,out string jobId){ string n=Path.GetFileNameWithoutExtension(file); var m=System.Text.RegularExpressions.Regex.Match(n,"^(?<title>.*)_(?<id>[a-fA-F0-9]{32})_\\d{8}_\\d{6}_[a-fA-F0-9]{8}$"); jobId=m.Groups["id"].Value; return m.Success?m.Groups["title"].Value:System.Text.RegularExpressions.Regex.Replace(n,"_[a-fA-F0-9]{32}$",""); }
  public static string NewTarget(string folder,string name,bool database){
   if(string.IsNullOrWhiteSpace(folder)||!Path.IsPathRooted(folder)||!Directory.Exists(folder))throw new IOException("Klasör seç düğmesiyle var olan bir klasör seçin.");
   // GetFullPath of a network path starts with a backslash, which is rejected because Database
   // hands the target to the server as localhost:path.
   if(database&&Path.GetFullPath(folder).StartsWith(@"\"))throw new IOException("Firebird için bu bilgisayardaki bir klasörü seçin.");
   // A typed extension is stripped so that "Sales.fdb" and "Sales" both become folder\Sales.fdb.
   name=name.Trim(); if(database&&name.EndsWith(".fdb",StringComparison.OrdinalIgnoreCase))name=name.Substring(0,name.Length-4);
   // Windows device names such as "CON" or "nul.txt" are refused, but "CONSOLE" passes because the
   // name must end or hit a dot right after it.
   if(string.IsNullOrWhiteSpace(name)||name.EndsWith(".")||name.EndsWith(" ")||name.IndexOfAny(Path.GetInvalidFileNameChars())>=0||System.Text.RegularExpressions.Regex.IsMatch(name,"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\\.|$)",System.Text.RegularExpressions.RegexOptions.IgnoreCase))throw new IOException("Yeni bir ad yazın. Klasör yolu veya özel karakter kullanmayın.");
   string t=Path.Combine(folder,name+(database?".fdb":""));
   if(File.Exists(t)||Directory.Exists(t))throw new IOException("Bu ad zaten kullanılıyor. Farklı bir ad yazın veya başka bir klasör seçin.");
   return t;
  }
  public static string FindTool(string configured){
   if(File.Exists(configured))return configured;
   var found=new List<string>();
   // Distinct keeps one folder from being scanned twice when both special folders resolve to the
   // same path; otherwise one gbak would be counted twice and the result would come back empty.
   foreach(var root in new[]{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)}.Distinct()){
    var fb=Path.Combine(root,"Firebird"); if(!Directory.Exists(fb))continue;
    try{foreach(var d in Directory.GetDirectories(fb,"Firebird*"))foreach(var f in new[]{Path.Combine(d,"bin","gbak.exe"),Path.Combine(d,"gbak.exe")})if(File.Exists(f))found.Add(f);}catch(UnauthorizedAccessException){}
   }
   // Anything other than exactly one match returns the empty string, so an ambiguous install is
   // never guessed.
   return found.Count==1?found[0]:"";
  }
  /// <summary>
  /// A junction or symbolic link at the backup folder is refused, and a denied access is rethrown
  /// as IOException with a message the user can act on.
  /// </summary>
  public static void EnsureLocal(){ try{ Directory.CreateDirectory(Local); if((File.GetAttributes(Local)&FileAttributes.ReparsePoint)!=0)throw new IOException("Yedek klasörü bir bağlantı olamaz."); }catch(UnauthorizedAccessException){ throw new IOException(@"C:\RestartYedekleme klasörüne erişilemiyor. Windows kullanıcısına bu klasörde yazma izni verin."); } }
  /// <summary>
  /// The given hash object is disposed here, so each call needs a fresh instance; the result is
  /// lowercase hex with no dashes.
  /// </summary>
  public static string Digest(string file,HashAlgorithm hash){ using(hash)using(var x=File.OpenRead(file))return BitConverter.ToString(hash.ComputeHash(x)).Replace("-","").ToLowerInvariant(); }
  /// <summary>
  /// With no .sha256 file, only existence and non-zero length are checked; the stored digest is
  /// trimmed and compared ignoring case.
  /// </summary>
  public static void CheckFile(string file){ if(!File.Exists(file)||new FileInfo(file).Length==0)throw new Exception("Yedek bulunamadı veya boş."); if(File.Exists(file+".sha256")&&!string.Equals(File.ReadAllText(file+".sha256").Trim(),Digest(file,SHA256.Create()),StringComparison.OrdinalIgnoreCase))throw new Exception("Yedek bütünlük kontrolünden geçmedi. Başka bir kopya seçin."); }
  /// <summary>
  /// Entries go into a target.partial-&lt;guid&gt; sibling, which is moved into place only after
  /// every entry passes, and finally deletes it on any failure. Path segments like ".." fail the
  /// trailing-dot test, and the resolved path must still begin with temp plus a separator.
  /// CreateNew makes a duplicate entry name throw instead of overwriting. Each copy stops once it
  /// would pass the entry's declared length and must match that length exactly.
  /// </summary>
  public static void Extract(string file,string destination){ CheckFile(file); string target=Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);if(Directory.Exists(target)||File.Exists(target))throw new Exception("Hedef zaten var. Yeni bir klasör adı seçin.");string temp=target+".partial-"+Guid.NewGuid().ToString("N");Directory.CreateDirectory(temp);try{using(var z=ZipFile.OpenRead(file))foreach(var e in z.Entries){ string clean=e.FullName.Replace('/',Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);if(!clean.Split(Path.DirectorySeparatorChar).All(x=>x.Length>0&&!x.EndsWith(".")&&!x.EndsWith(" ")&&x.IndexOfAny(Path.GetInvalidFileNameChars())<0&&!System.Text.RegularExpressions.Regex.IsMatch(x,"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\\.|$)",System.Text.RegularExpressions.RegexOptions.IgnoreCase)))throw new InvalidDataException("Arşivde geçersiz dosya yolu var."); string path=Path.GetFullPath(Path.Combine(temp,clean)); if(!path.StartsWith(temp+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Güvenli olmayan arşiv yolu."); if(e.FullName.EndsWith("/")||e.FullName.EndsWith("\\"))Directory.CreateDirectory(path);else{Directory.CreateDirectory(Path.GetDirectoryName(path));using(var i=e.Open())using(var o=new FileStream(path,FileMode.CreateNew,FileAccess.Write)){byte[] b=new byte[81920];int r;while((r=i.Read(b,0,b.Length))>0){if(o.Length+r>e.Length)throw new InvalidDataException("Arşiv boyutu hatalı.");o.Write(b,0,r);}if(o.Length!=e.Length)throw new InvalidDataException("Arşiv eksik.");}File.SetLastWriteTime(path,e.LastWriteTime.LocalDateTime);}}Directory.Move(temp,target);}finally{if(Directory.Exists(temp))Directory.Delete(temp,true);} }
  /// <summary>
  /// The wait is 4*3600*1000 = 14,400,000 ms, or four hours, before the process is killed.
  /// Credentials go through ISC_USER and ISC_PASSWORD rather than the command line. Success needs
  /// exit code 0 and a non-empty target file.
  /// </summary>
  public static void Database(string file,string destination,string gbak,string user,string password){ CheckFile(file);string dest=Path.GetFullPath(destination);if(!Path.IsPathRooted(destination)||dest.StartsWith(@"\")||!dest.EndsWith(".fdb",StringComparison.OrdinalIgnoreCase)||!Directory.Exists(Path.GetDirectoryName(dest))||File.Exists(dest)||Directory.Exists(dest))throw new Exception("Var olan bir yerel klasörde yeni bir .fdb adı seçin.");if(!File.Exists(gbak)||!string.Equals(Path.GetFileName(gbak),"gbak.exe",StringComparison.OrdinalIgnoreCase)||string.IsNullOrWhiteSpace(user))throw new Exception("Firebird kurulumundaki gbak.exe dosyasını seçin ve kullanıcıyı girin.");var psi=new ProcessStartInfo(gbak,"-create_database "+Backup.Quote(Path.GetFullPath(file))+" "+Backup.Quote("localhost:"+dest)){UseShellExecute=false,CreateNoWindow=true};psi.EnvironmentVariables["ISC_USER"]=user;psi.EnvironmentVariables["ISC_PASSWORD"]=password;using(var p=Process.Start(psi)){if(!p.WaitForExit(4*3600*1000)){p.Kill();throw new Exception("Geri yükleme zaman aşımına uğradı. Yarım kalan hedefi kullanmayın.");}if(p.ExitCode!=0||!File.Exists(dest)||new FileInfo(dest).Length==0)throw new Exception("Firebird geri yüklemesi tamamlanamadı. Sürümü, kullanıcı bilgilerini ve sunucunun hedef klasöre yazma yetkisini kontrol edin. Yarım kalan hedefi kullanmayın.");} }
  static readonly System.Net.Http.HttpClient http=new System.Net.Http.HttpClient{Timeout=TimeSpan.FromHours(2)};
  /// <summary>
  /// A new token is fetched for every request. Headers-only completion lets callers stream the
  /// body, and the caller must dispose the response it gets back.
  /// </summary>
  static async Task<System.Net.Http.HttpResponseMessage> Get(Settings settings,string suffix){ string token=await GoogleDrive.Access(settings);using(var request=new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get,GoogleDrive.FilesUrl+suffix)){ request.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",token);var response=await http.SendAsync(request,System.Net.Http.HttpCompletionOption.ResponseHeadersRead);if(!response.IsSuccessStatusCode){response.Dispose();throw new Exception("Drive yedeğine erişilemedi. Hesap bağlantısını kontrol edin.");}return response; } }
  /// <summary>
  /// Follows nextPageToken until it comes back empty, taking 100 items per page newest first and
  /// keeping only .zip and .fbk names.
  /// </summary>
  public static async Task<List<DriveItem>> List(Settings s){ var all=new List<DriveItem>();string next="";do{using(var r=await Get(s,"?q="+Uri.EscapeDataString("trashed=false")+"&fields=nextPageToken,files(id,name,size,md5Checksum,createdTime)&orderBy=createdTime%20desc&pageSize=100"+next)){ var p=new JavaScriptSerializer().Deserialize<DrivePage>(await r.Content.ReadAsStringAsync()); all.AddRange(p.files.Where(x=>IsBackup(x.name))); next=string.IsNullOrEmpty(p.nextPageToken)?"":("&pageToken="+Uri.EscapeDataString(p.nextPageToken));}}while(next!="");return all; }
  public static bool IsBackup(string path)=>path.EndsWith(".zip",StringComparison.OrdinalIgnoreCase)||path.EndsWith(".fbk",StringComparison.OrdinalIgnoreCase);
  /// <summary>
  /// CreateNew refuses an existing temp path. After the copy, the length and the lowercase MD5 hex
  /// must both equal Drive's metadata exactly.
  /// </summary>
  public static async Task Download(Settings s,DriveItem item,string temp){ using(var r=await Get(s,"/"+Uri.EscapeDataString(item.id)+"?alt=media"))using(var f=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,true))await r.Content.CopyToAsync(f); if(new FileInfo(temp).Length!=item.size||await Task.Run(()=>Digest(temp,MD5.Create()))!=item.md5Checksum)throw new Exception("Drive kopyası doğrulanamadı."); }
 }
}
