/*
 * Tests Licensing's code format, its renewal arithmetic and its checks on signed licences. Sign
 * builds a SignedLicense from a fresh key pair, so Inspect and Verify can be driven without the
 * product's key. The cases show that Inspect accepts an expired licence which Verify refuses, and
 * that Verify also refuses a licence marked for the test environment.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace CyneRo.Tests
{
    /// <summary>Signed licences here use a key the test makes, passed as the publicKey argument; the product's key is never used.</summary>
    public class LicensingTests
    {

        static string Sign(RSACryptoServiceProvider key, LicenseData data)
        {
            // The signature covers these exact UTF-8 bytes, and the same bytes are carried
            // base64-encoded in Payload.
            var payload = Encoding.UTF8.GetBytes(Store.Json.Serialize(data));
            return Store.Json.Serialize(new SignedLicense { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(key.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) });
        }

        [Fact]
        public void CodeAndNormalizeRoundTripAndRefuseBrokenInput()
        {
            // The signature is not valid, because only the text wrapping is tested here.
            const string json = "{\"Payload\":\"e30=\",\"Signature\":\"\"}";
            var code = Licensing.Code(json);
            // A code is RB1. followed by base64 of the UTF-8 JSON. Normalize reverses this, and
            // Code leaves an existing code unchanged.
            Assert.Equal("RB1." + Convert.ToBase64String(Encoding.UTF8.GetBytes(json)), code);
            Assert.Equal(json, Licensing.Normalize(code));
            Assert.Equal(code, Licensing.Code(code));
            // Three refusals, each with its own message: a body after the prefix that is not
            // base64, text without the prefix, and blank input.
            Assert.Equal("Lisans kodu eksik veya hatalı. Kodu yeniden kopyalayın.", Host.Message(() => Licensing.Normalize("RB1.%%%")));
            Assert.Equal("RB1. ile başlayan lisans kodunu veya imzalı lisans dosyasını kullanın.", Host.Message(() => Licensing.Normalize("lisans")));
            Assert.Equal("Lisans kodunu yapıştırın veya dosya seçin.", Host.Message(() => Licensing.Normalize(" ")));
        }

        [Fact]
        public void ExtendCountsThreeSixOrTwelveMonthsFromTheLaterDate()
        {
            var now = new DateTime(2026, 12, 18, 0, 0, 0, DateTimeKind.Utc);
            // Extension counts from the later of the current expiry and now. With expiry ten days
            // ahead, three months are added to that expiry. With expiry five days past, twelve
            // months are added to now.
            Assert.Equal(now.AddDays(10).AddMonths(3), Licensing.Extend(now.AddDays(10), now, 3));
            Assert.Equal(now.AddMonths(12), Licensing.Extend(now.AddDays(-5), now, 12));
            // A count of 4 throws instead of extending.
            Assert.Equal("Lisans süresi 3, 6 veya 12 ay olmalıdır.", Host.Message(() => Licensing.Extend(now, now, 4)));
        }

        [Fact]
        public void InspectAndVerifyCheckSignatureMachineEnvironmentAndExpiry()
        {
            // Both keys are 1024-bit throwaways with PersistKeyInCsp off. other signs the same
            // data to produce a signature that pub does not verify.
            using (var key = new RSACryptoServiceProvider(1024) { PersistKeyInCsp = false })
            using (var other = new RSACryptoServiceProvider(1024) { PersistKeyInCsp = false })
            {
                var pub = key.ToXmlString(false); var now = DateTime.UtcNow;
                var data = new LicenseData { Machine = "M1", Customer = "Örnek Lokanta", ExpiresUtc = now.AddDays(30).ToString("o") };
                Assert.Equal("Örnek Lokanta", Licensing.Verify(Licensing.Code(Sign(key, data)), pub, "M1", now).Customer);
                Assert.Equal("Lisans imzası geçersiz.", Host.Message(() => Licensing.Inspect(Sign(other, data), pub, "M1")));
                Assert.Equal("Lisans bu bilgisayara ait değil.", Host.Message(() => Licensing.Inspect(Sign(key, data), pub, "M2")));
                // data is changed and signed again at each step, so each later case starts from
                // the fields the previous one left.
                data.Environment = "test";
                Assert.Equal("Test lisansı müşteri uygulamasında kullanılamaz.", Host.Message(() => Licensing.Verify(Sign(key, data), pub, "M1", now)));
                data.Environment = "live"; data.ExpiresUtc = now.AddDays(-1).ToString("o");
                // Inspect does not reject the expired licence. The expiry refusal comes from
                // Verify, checked against the now it is given.
                Assert.Equal("Örnek Lokanta", Licensing.Inspect(Sign(key, data), pub, "M1").Customer);
                Assert.StartsWith("Yedekleme lisans süreniz dolmuştur.", Host.Message(() => Licensing.Verify(Sign(key, data), pub, "M1", now)));
            }
        }
    }
}
