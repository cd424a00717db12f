/*
 * Fetches a signed JSON release description, checks its fields and RSA signature, downloads the
 * package and checks the zip and its executable against the SHA-256 hashes in it. Start writes the
 * executable and description into a fresh stage folder beside the app, copies the running
 * executable there and launches that copy with this process id. The copy runs Apply, which waits
 * for the old process, swaps the executable with File.Replace and starts it with the stage name,
 * which Clean accepts to remove the stage. Each step re-verifies the signed description instead of
 * relying on an earlier check.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CyneRo {
 /// <summary>
 /// Fields match the JSON keys; both hashes are uppercase hex SHA-256, the form Hash produces.
 /// </summary>
 public class Release { public string version,zipHash,exeHash,notes,signature; }
 public static class Updates {
  /// <summary>
  /// RESTART_UPDATE_URL, when set, replaces the update site.
  /// </summary>
  public static readonly string Site=Environment.GetEnvironmentVariable("RESTART_UPDATE_URL")??"https://backup-updates.example/";
  public const string Package="indir/RestartYedekleme.zip",Exe="RestartYedekleme.exe";
  static readonly HttpClient Client=NewClient();
  public static Version Current=>new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(Updates).Assembly.Location).FileVersion);
  public static string Label=>Current.ToString(Current.Revision>0?4:Current.Build>0?3:2);
  /// <summary>
  /// Signature excluded; changing the prefix, field order or separators invalidates every existing
  /// signature.
  /// </summary>
  public static byte[] Payload(Release r){return Encoding.UTF8.GetBytes("RestartYedekleme/update/v1\n"+r.version+"\n"+r.zipHash+"\n"+r.exeHash+"\n"+r.notes);}
  public static Release Verify(string json){
   if(json.Length>16384)throw new InvalidDataException("Sürüm bilgisi çok büyük.");
   var r=new JavaScriptSerializer().Deserialize<Release>(json);Version version;
   // The version must round-trip and have four parts: 1.02 becomes 1.2 and fails, and 1.4.2 has
   // Revision -1 and fails.
   if(r==null||!Version.TryParse(r.version,out version)||version.ToString()!=r.version||version.Revision<0||!Regex.IsMatch(r.exeHash??"",@"\A[A-F0-9]{64}\z")||!Regex.IsMatch(r.zipHash??"",@"\A[A-F0-9]{64}\z"))throw new InvalidDataException("Sürüm bilgisi okunamadı.");
   using(var rsa=new RSACryptoServiceProvider{PersistKeyInCsp=false}){rsa.FromXmlString(UpdateKey.Xml);
   // A missing or malformed signature throws from the Base64 decode instead of returning false.
   if(!rsa.VerifyData(Payload(r),CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(r.signature)))throw new InvalidDataException("Güncelleme imzası doğrulanamadı.");}
   return r;
  }
  /// <summary>
  /// The ticks value makes each URL distinct so a cache can't return an older version file.
  /// </summary>
  public static async Task<Release> Check(){return Verify(await Client.GetStringAsync(Site+"surum.json?t="+DateTime.UtcNow.Ticks));}
  static string Hash(byte[] data){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(data)).Replace("-","");}
  public static byte[] ReadPackage(Release r,byte[] data){
   // The zip is hashed before it is opened, so an unmatched archive is never parsed.
   if(Hash(data)!=r.zipHash)throw new InvalidDataException("Paket sürümle eşleşmiyor. Daha sonra yeniden deneyin.");
   using(var z=new ZipArchive(new MemoryStream(data),ZipArchiveMode.Read)){
    // The 32 MiB limit uses the size recorded in the archive; the executable's own hash is checked
    // after the full read.
    var entry=z.GetEntry(Exe);if(entry==null||entry.Length>32L*1024*1024)throw new InvalidDataException("Uygulama paketi geçersiz.");
    using(var input=entry.Open()){byte[] bytes;using(var output=new MemoryStream()){input.CopyTo(output);bytes=output.ToArray();}if(Hash(bytes)!=r.exeHash)throw new InvalidDataException("Uygulama dosyası doğrulanamadı.");return bytes;}
   }
  }
  /// <summary>
  /// For the staged copy this is the stage folder; for the installed app it is the install folder.
  /// </summary>
  static string Root=>AppDomain.CurrentDomain.BaseDirectory;
  public static async Task Start(Release r){
   // Apply replaces, and Clean deletes, files by this fixed name.
   if(!String.Equals(Path.GetFileName(System.Windows.Forms.Application.ExecutablePath),Exe,StringComparison.OrdinalIgnoreCase))throw new IOException("Güncellemek için uygulamayı özgün adıyla çalıştırın: RestartYedekleme.exe");
   // Re-serializing and re-verifying rejects a Release changed since Check.
   Verify(Store.Json.Serialize(r));if(new Version(r.version)<=Current)throw new InvalidOperationException("Daha yeni sürüm bulunamadı.");
   var bytes=await Client.GetByteArrayAsync(Site+Package+"?v="+r.version);var checkedBytes=ReadPackage(r,bytes);
   // The stage name is .restart- plus 32 lowercase hex digits, exactly the pattern Apply and Clean
   // require.
   var stage=Path.Combine(Root,".restart-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);
   File.WriteAllText(Path.Combine(stage,"surum.json"),Store.Json.Serialize(r));File.WriteAllBytes(Path.Combine(stage,"next.bin"),checkedBytes);
   var updater=Path.Combine(stage,Exe);File.Copy(System.Windows.Forms.Application.ExecutablePath,updater);
   var start=new System.Diagnostics.ProcessStartInfo(updater,"--apply-update "+System.Diagnostics.Process.GetCurrentProcess().Id){UseShellExecute=false,WorkingDirectory=stage};
   if(System.Diagnostics.Process.Start(start)==null)throw new IOException("Güncelleme başlatılamadı.");
  }
  public static void Apply(string pid){
   var stage=new DirectoryInfo(Root);
   // Root is the stage here because the copy runs from it.
   if(!Regex.IsMatch(stage.Name,@"^\.restart-[a-f0-9]{32}$") ||(stage.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Güncelleme klasörü geçersiz.");
   string target=Path.Combine(stage.Parent.FullName,Exe);var r=Verify(File.ReadAllText(Path.Combine(Root,"surum.json")));
   if(new Version(r.version)<=Current)throw new InvalidDataException("Eski sürüm yüklenemez.");
   System.Diagnostics.Process wait=null;
   // If the old process has already exited, GetProcessById throws ArgumentException and the wait
   // is skipped.
   try{wait=System.Diagnostics.Process.GetProcessById(int.Parse(pid));}catch(ArgumentException){}
   if(wait!=null)using(wait)if(!wait.WaitForExit(45000))throw new IOException("Uygulama kapanmadı. Güncelleme iptal edildi.");
   // This copy was made from the installed file, so differing hashes mean it changed after
   // staging.
   if(Hash(File.ReadAllBytes(target))!=Hash(File.ReadAllBytes(System.Windows.Forms.Application.ExecutablePath)))throw new IOException("Kurulu sürüm değişti.");
   string next=Path.Combine(Root,"next.bin"),backup=target+".previous-"+Guid.NewGuid().ToString("N");
   if(Hash(File.ReadAllBytes(next))!=r.exeHash)throw new InvalidDataException("Yeni dosya doğrulanamadı.");
   // next.bin is moved over the target and the old file is kept as backup, so only the copy and
   // surum.json remain in the stage.
   File.Replace(next,target,backup);
   try{
    if(Hash(File.ReadAllBytes(target))!=r.exeHash)throw new InvalidDataException("Kurulan dosya doğrulanamadı.");
    var start=new System.Diagnostics.ProcessStartInfo(target,"--updated "+stage.Name){UseShellExecute=false,WorkingDirectory=stage.Parent.FullName};
    if(System.Diagnostics.Process.Start(start)==null)throw new IOException("Uygulama başlatılamadı.");
   }catch{File.Replace(backup,target,null);throw;}
  }
  public static async Task Clean(string name){
   if(!Regex.IsMatch(name,@"^\.restart-[a-f0-9]{32}$"))return;
   // Gives the staged copy, which started this process, time to exit so its executable can be
   // deleted.
   await Task.Delay(3000);
   try{
    var folder=Path.Combine(Root,name);
    if((File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0)return;
    var r=Verify(File.ReadAllText(Path.Combine(folder,"surum.json")));
    // The stage is removed only when the running executable is the one its description names.
    if(r.exeHash!=Hash(File.ReadAllBytes(System.Windows.Forms.Application.ExecutablePath)))return;
    // A non-recursive delete fails if anything else remains, and that failure is swallowed.
    File.Delete(Path.Combine(folder,Exe));File.Delete(Path.Combine(folder,"surum.json"));Directory.Delete(folder,false);
   }catch{}
  }
  /// <summary>
  /// Without redirects, requests stay on Site; the buffer cap equals the executable cap in
  /// ReadPackage.
  /// </summary>
  static HttpClient NewClient(){var handler=new HttpClientHandler();handler.AllowAutoRedirect=false;return new HttpClient(handler){Timeout=TimeSpan.FromSeconds(60),MaxResponseContentBufferSize=32L*1024*1024};}
 }
 public static class LicensePublicKey {
  public const string Xml="<RSAKeyValue><Modulus>58dTjR5IZ62sYpIuawQV4bDBpNduOAfgtdUY/l7lQ2p42WUr2J80xPAAX+JdHV2ITP6kV3BoTmFgY72xqNZEu5cqd20QrDQ90QSx/uRmIoqxF+tIS5QhnlGqs0qqSp1f2qTjkubBGx4jUsPugZGHugCRTe5KvuVPzf/3ei2ayEwZv069Q3FTrU1A2JatB9Vludc2Vaub69gRDxHSmTSJuOQgbQ9RDqU0hlLuGLK3niyOBdog6V/tgEwhDsIpPIiZk8ZB/llsVJfynImOBWzdgS6wqjSmA1oXPjV3hCsim7jkTSBB0B4YV9sNuSvBsbT4dOs4B6NHpMNnuIgLKwcjcvzbnwhbDRDn79vYC9kODTdaHoF5OUmZZXrZCR364mvtnZyW2o3Ag58YEjIDYhqOalp+qIU31e22+fkAOv6cKnUGoRYk9/nHJSNuSeJ1XP0wIW5NltvpbfJlmt+bROE/nHg+FFSlwkncFlnpz9P9fEaPKiR3vBZpkHu/cQtevIqZ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
 }
 static class UpdateKey {
  internal const string Xml="<RSAKeyValue><Modulus>82L34KA5irrnZFuWeSpnoDTPMFP/+Jjjq1el0NxWo2oFGjQ6C5vnMvLwu8GohVODDLUTVJjrn5vIbDv5Nizq5Mc2ZsD52B9uBxEIOsiFvQ6JALVSQ65jWUbwmdRWot4aofTXAbHjmvC4mR4M0sD5kHN6ADi7cop7mLCxiQMa9ql1vn0vuj+Fpm4IRmU5TCo4eOPTNYu8r1AGPz28VclRVGtXS9IOgH2UGAENM+B9iOLr7mIlMjLT7ii2AbzyNOChQ2i3/DrMlT9oygo0zkoH5v2O1SYaBpHBwL1ADr6ez2lHJZ9sdwMT+ZLjqK0WVo/4ehRZAaaaeIgFqvCyuvpntl+S+keEHkZi/6yJIVohnPPG5yG/clgsYfafAAt1qn3+yHR4I/EQRe2oCZrYQpEmYX7VN2B7JeFRg6+Or6gbmvUQCkEHsocJHuIxDk9lhe/jUn6KYK+vVwfseafy1tKKw80NUq13tf9XEcsizZh2Y3Pg4uUj7lTYZpvL8WCvmthV</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
 }
}
