/*
 * Provides an about dialog and license renewal helpers that post the installed license file to the
 * license's renewal server through one shared HttpClient with a 20-second timeout. Sync fetches
 * the server's current license and passes it to Licensing.Inspect with an embedded RSA key and the
 * machine value. It installs that license only if it has the same id and expires later. Purchase
 * gets a payment link, either from that server or from the per-duration links stored in the
 * license, then opens it through the shell.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
namespace CyneRo {
  public class AboutForm:Form{
    public AboutForm(){Theme.Form(this);Text="Örnek Yedekleme • Hakkında";ClientSize=new Size(550,345);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;StartPosition=FormStartPosition.CenterParent;
      var body=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,Padding=new Padding(22,16,20,8),WrapContents=false};
      body.Controls.Add(new Label{Text="Örnek Bilişim",Font=new Font(Font,FontStyle.Bold),ForeColor=Theme.Navy,Height=30,Width=420});
      body.Controls.Add(new Label{Text="Klasör ve Firebird yedeklerinizi bilgisayarınızda ve Google Drive’da saklayın. Kullanım bilgileri için web sitemizi ziyaret edin.",Width=480,Height=62,ForeColor=Theme.Muted});
      var home="https://yedek.backupvendor.example/";
      body.Controls.Add(Theme.Button("Web sitesini aç  ↗",()=>Process.Start(home),true));
      body.Controls.Add(Theme.Button("Gizlilik politikası  ↗",()=>Process.Start(home+"gizlilik"),false));
      Controls.Add(body);Controls.Add(Theme.Header("Örnek Yedekleme","Windows masaüstü uygulaması    •    Sürüm "+Updates.Label));}}
  public static class Renewal{static readonly HttpClient Http=new HttpClient{Timeout=TimeSpan.FromSeconds(20)};
    /// <summary>
    /// Accepts only absolute https URLs without user info and returns them without a trailing
    /// slash, so paths like /v1/checkout can be appended directly.
    /// </summary>
    public static string SecureUrl(string url){Uri u;if(!Uri.TryCreate(url,UriKind.Absolute,out u)||u.Scheme!="https"||!String.IsNullOrEmpty(u.UserInfo))throw new Exception("Geçerli bir HTTPS bağlantısı gerekli.");return u.AbsoluteUri.TrimEnd('/');}
    static string Proof(){return File.ReadAllText(Path.Combine(Store.Root,"license.json"));}
    /// <summary>
    /// A 409 from the checkout endpoint gets its own message, and any other non-success status
    /// reports its numeric code. The response is disposed only after its body is read.
    /// </summary>
    static async Task<string> Post(string url,object body){using(var response=await Http.PostAsync(url,new StringContent(Store.Json.Serialize(body),Encoding.UTF8,"application/json"))){if(response.StatusCode==System.Net.HttpStatusCode.Conflict&&url.EndsWith("/v1/checkout"))throw new Exception("Seçilen dönem için Paratika ödeme bağlantısı henüz tanımlanmadı veya önceki bağlantı ödendi. Lisans sağlayıcınızdan yeni bağlantı isteyin.");if(!response.IsSuccessStatusCode)throw new Exception("Lisans sunucusuna ulaşılamadı veya istek kabul edilmedi ("+(int)response.StatusCode+").");return await response.Content.ReadAsStringAsync();}}
    /// <summary>
    /// Returns false when no renewal server is configured or the server's license does not expire
    /// later; a mismatched license id throws instead. The raw response text is what gets installed.
    /// </summary>
    public static async Task<bool> Sync(){var current=Licensing.Installed();if(String.IsNullOrWhiteSpace(current.RenewalApiUrl))return false;var response=await Post(SecureUrl(current.RenewalApiUrl)+"/v1/license/current",new{license=Proof()});var payload=response;var loaded=Licensing.Inspect(payload,"<RSAKeyValue><Modulus>58dTjR5IZ62sYpIuawQV4bDBpNduOAfgtdUY/l7lQ2p42WUr2J80xPAAX+JdHV2ITP6kV3BoTmFgY72xqNZEu5cqd20QrDQ90QSx/uRmIoqxF+tIS5QhnlGqs0qqSp1f2qTjkubBGx4jUsPugZGHugCRTe5KvuVPzf/3ei2ayEwZv069Q3FTrU1A2JatB9Vludc2Vaub69gRDxHSmTSJuOQgbQ9RDqU0hlLuGLK3niyOBdog6V/tgEwhDsIpPIiZk8ZB/llsVJfynImOBWzdgS6wqjSmA1oXPjV3hCsim7jkTSBB0B4YV9sNuSvBsbT4dOs4B6NHpMNnuIgLKwcjcvzbnwhbDRDn79vYC9kODTdaHoF5OUmZZXrZCR364mvtnZyW2o3Ag58YEjIDYhqOalp+qIU31e22+fkAOv6cKnUGoRYk9/nHJSNuSeJ1XP0wIW5NltvpbfJlmt+bROE/nHg+FFSlwkncFlnpz9P9fEaPKiR3vBZpkHu/cQtevIqZ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",Licensing.Machine);if(loaded.LicenseId!=current.LicenseId)throw new Exception("Sunucunun lisans numarası eşleşmiyor.");if(Licensing.Expiry(loaded)<=Licensing.Expiry(current))return false;Licensing.Install(payload);Store.Log("Lisans otomatik yenilendi: "+loaded.LicenseId+" · "+loaded.ExpiresUtc);return true;}
    /// <summary>
    /// With a renewal server, the checkout response's url field is used; otherwise the stored link
    /// for 3 or 6 months is chosen, and any other month count uses the 12-month link.
    /// </summary>
    public static async Task Purchase(int months){Licensing.Extend(DateTime.UtcNow,DateTime.UtcNow,months);var current=Licensing.Installed();string purchaseUrl=null;if(!String.IsNullOrWhiteSpace(current.RenewalApiUrl)){var response=await Post(SecureUrl(current.RenewalApiUrl)+"/v1/checkout",new{license=Proof(),months=months});purchaseUrl=(string)Store.Json.Deserialize<Dictionary<string,object>>(response)["url"];}
      else{purchaseUrl=months==3?current.PurchaseUrl3:months==6?current.PurchaseUrl6:current.PurchaseUrl12;
      if(String.IsNullOrWhiteSpace(purchaseUrl))throw new Exception("Seçilen paket için Paratika bağlantısı tanımlanmamış. Lisans sağlayıcınızla görüşün.");}
      // Links stored in the license also pass through SecureUrl, so a non-https link throws
      // instead of being launched.
      var start=new ProcessStartInfo(SecureUrl(purchaseUrl));start.UseShellExecute=true;Process.Start(start);}
  }
}
