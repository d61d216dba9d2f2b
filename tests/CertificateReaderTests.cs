using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using MiaoQianAppleMaster.Options;
using Xunit;

namespace MiaoQianAppleMaster.Tests
{
    public class CertificateReaderTests
    {
        [Fact]
        public async Task InspectsTheEmbeddedProfile()
        {
            X509Certificate2 developer = TestFiles.Certificate("iPhone Distribution: Demo");
            DateTime expiration = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            string ipa = TestFiles.Ipa(("Payload/Demo.app/embedded.mobileprovision", TestFiles.Profile(developer, "TEAM.com.example.demo", expiration)));

            CertificateInfo info = await CertificateReader.InspectCertificateAsync(ipa);

            Assert.Equal("iPhone Distribution: Demo", info.CertificateName);
            Assert.Equal(developer.NotAfter, info.CertificateExpirationDate);
            Assert.Equal("Demo Profile", info.ProfileName);
            Assert.Equal("Demo Team", info.TeamName);
            Assert.Equal("TEAM.com.example.demo", info.AppIdentifier);
            Assert.Equal(expiration, info.ExpirationDate.ToUniversalTime());
        }

        [Fact]
        public async Task RejectsAnIpaWithoutProfile()
        {
            string ipa = TestFiles.Ipa(("Payload/Demo.app/Info.plist", TestFiles.InfoPlist()));

            await Assert.ThrowsAsync<InvalidDataException>(() => CertificateReader.InspectCertificateAsync(ipa));
        }
    }
}
