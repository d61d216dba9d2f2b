using System;
using System.IO;
using MiaoQianAppleMaster.Options;
using Xunit;

namespace MiaoQianAppleMaster.Tests
{
    public class CredentialVaultTests
    {
        [Fact]
        public void SavesCopiesAndLoadsThemBack()
        {
            // Local application data is XDG_DATA_HOME on Linux; point it at a fresh folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestFiles.NewFolder());
            Assert.Null(CredentialVault.Load());

            string folder = TestFiles.NewFolder();
            string p12 = Path.Combine(folder, "dev.p12");
            string profile = Path.Combine(folder, "dev.mobileprovision");
            File.WriteAllBytes(p12, new byte[] { 1, 2, 3 });
            File.WriteAllBytes(profile, new byte[] { 4, 5 });

            StoredCredentials saved = CredentialVault.Save(p12, "密码", profile);
            StoredCredentials loaded = CredentialVault.Load();

            Assert.NotEqual(p12, saved.P12Path);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(loaded.P12Path));
            Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(loaded.ProfilePath));
            Assert.Equal(saved.P12Path, loaded.P12Path);
            Assert.Equal("密码", loaded.Password);

            StoredCredentials again = CredentialVault.Save(loaded.P12Path, "密码", loaded.ProfilePath);
            Assert.Equal(loaded.P12Path, again.P12Path);
            Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(again.ProfilePath));
        }
    }
}
