/*
 * Checks update verification against the sample release in the stubs' update site. Refusal edits
 * the published release, serializes it again and returns the message from Updates.Verify. This
 * shows that format checks on the version and hashes fail before any signature check. ReadPackage
 * must match the zip to zipHash and then find the expected executable inside it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Xunit;

namespace CyneRo.Tests
{
    /// <summary>Uses the update site stand-in of stubs/update-site.</summary>
    public class UpdateTests
    {
        static string Site(string file) => Path.Combine(Host.Stubs, "update-site", file);
        static Release Published() => Store.Json.Deserialize<Release>(File.ReadAllText(Site("surum.json")));
        /// <summary>
        /// Produces upper-case hex with no separators, which is the form the release's hashes are
        /// compared in.
        /// </summary>
        static string Hash(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", ""); }

        static string Refusal(Action<Release> change)
        {
            var release = Published(); change(release);
            return Assert.Throws<InvalidDataException>(() => Updates.Verify(Store.Json.Serialize(release))).Message;
        }

        [Fact]
        public void VerifyRefusesMalformedFieldsAndAForeignSignature()
        {
            // A version with a zero-padded part, a version with three parts and a lower-case hash
            // are each refused as unreadable before the signature is looked at.
            Assert.Equal("Sürüm bilgisi okunamadı.", Refusal(r => r.version = "1.02.0.0"));
            Assert.Equal("Sürüm bilgisi okunamadı.", Refusal(r => r.version = "1.0.1"));
            Assert.Equal("Sürüm bilgisi okunamadı.", Refusal(r => r.zipHash = r.zipHash.ToLowerInvariant()));
            // The untouched release gets past the format checks and fails only at the signature.
            Assert.Equal("Güncelleme imzası doğrulanamadı.", Refusal(r => { }));
        }

        [Fact]
        public void ReadPackageChecksTheZipAndItsExecutable()
        {
            var release = Published(); var package = File.ReadAllBytes(Site("indir/RestartYedekleme.zip"));
            Assert.Equal(release.exeHash, Hash(Updates.ReadPackage(release, package)));
            package[package.Length - 1] ^= 1;
            Assert.Equal("Paket sürümle eşleşmiyor. Daha sonra yeniden deneyin.", Assert.Throws<InvalidDataException>(() => Updates.ReadPackage(release, package)).Message);
            using (var data = new MemoryStream())
            {
                using (var zip = new ZipArchive(data, ZipArchiveMode.Create, true))
                    using (var writer = new StreamWriter(zip.CreateEntry("Other.exe").Open())) writer.Write("x");
                // Setting zipHash to the new zip's hash gets past the hash check. The refusal
                // therefore comes from the package not holding the expected executable.
                release.zipHash = Hash(data.ToArray());
                Assert.Equal("Uygulama paketi geçersiz.", Assert.Throws<InvalidDataException>(() => Updates.ReadPackage(release, data.ToArray())).Message);
            }
        }
    }
}
