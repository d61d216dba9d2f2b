using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Claunia.PropertyList;
using MiaoQianAppleMaster.Options;
using Xunit;

namespace MiaoQianAppleMaster.Tests
{
    public class SigningTests
    {
        private readonly X509Certificate2 _developer = TestFiles.Certificate("iPhone Distribution: Demo");

        private SigningRequest MakeRequest(byte[] executable, string appIdentifier = "TEAM.com.example.*", int days = 30)
        {
            string folder = TestFiles.NewFolder();
            SigningRequest request = new SigningRequest
            {
                IpaPath = TestFiles.Ipa(("Payload/Demo.app/Info.plist", TestFiles.InfoPlist()), ("Payload/Demo.app/Demo", executable),
                    ("Payload/Demo.app/Frameworks/old.dylib", new byte[] { 7 }), ("Payload/Demo.app/embedded.mobileprovision", new byte[] { 8 })),
                P12Path = Path.Combine(folder, "dev.p12"),
                P12Password = "secret",
                ProfilePath = Path.Combine(folder, "dev.mobileprovision"),
                OutputPath = Path.Combine(folder, "Demo-已签名.ipa"),
                DisplayName = "新名字",
                Version = "2.0",
                BundleIdentifier = "com.example.next",
                AdditionalDynamicLibraries = new List<string> { Path.Combine(folder, "hook.dylib") },
                RemovedDynamicLibraries = new List<string> { "@executable_path/Frameworks/old.dylib" }
            };
            File.WriteAllBytes(request.P12Path, _developer.Export(X509ContentType.Pkcs12, "secret"));
            File.WriteAllBytes(request.ProfilePath, TestFiles.Profile(_developer, appIdentifier, DateTime.Now.AddDays(days)));
            File.WriteAllBytes(request.AdditionalDynamicLibraries[0], new byte[] { 1, 2, 3 });
            return request;
        }

        [Fact]
        public async Task SignsWithNewValuesProfileAndLibraries()
        {
            byte[] executable = TestFiles.Fat(TestFiles.MachO(false, 0x400, "/usr/lib/libSystem.B.dylib", "@executable_path/Frameworks/old.dylib"),
                TestFiles.MachO(true, 0x400, "@executable_path/Frameworks/old.dylib", "@rpath/Kept.dylib"));
            SigningRequest request = MakeRequest(executable);
            List<string> status = new List<string>();

            await PackageSigner.SignAsync(request, status.Add);

            IpaMetadata metadata = IpaParser.Read(request.OutputPath);
            Assert.Equal(new[] { "新名字", "2.0", "34", "com.example.next" }, new[] { metadata.DisplayName, metadata.Version, metadata.BuildNumber, metadata.BundleIdentifier });
            Assert.Equal(File.ReadAllBytes(request.ProfilePath), IpaParser.ReadAppFile(request.OutputPath, "embedded.mobileprovision"));
            Assert.Equal(new byte[] { 1, 2, 3 }, IpaParser.ReadAppFile(request.OutputPath, "Frameworks/hook.dylib"));
            Assert.Null(IpaParser.ReadAppFile(request.OutputPath, "Frameworks/old.dylib"));

            byte[] signed = IpaParser.ReadAppFile(request.OutputPath, "Demo");
            List<int> slices = DylibScanner.GetSlices(signed);
            Assert.Equal(new[] { "/usr/lib/libSystem.B.dylib", "@executable_path/Frameworks/hook.dylib" }, DylibScanner.GetDylibNames(signed, slices[0]));
            Assert.Equal(new[] { "@rpath/Kept.dylib", "@executable_path/Frameworks/hook.dylib" }, DylibScanner.GetDylibNames(signed, slices[1]));
            Assert.Equal(new[] { "@executable_path/Frameworks/hook.dylib" }, DylibScanner.GetDynamicLibraryInfo(request.OutputPath, "Demo"));

            NSDictionary files = (NSDictionary)((NSDictionary)PropertyListParser.Parse(IpaParser.ReadAppFile(request.OutputPath, "_CodeSignature/CodeResources")))["files2"];
            Assert.Equal(SHA256.HashData(new byte[] { 1, 2, 3 }), ((NSData)((NSDictionary)files["Frameworks/hook.dylib"])["hash2"]).Bytes);
            Assert.NotEmpty(status);
        }

        [Fact]
        public async Task FailsOnWrongPasswordOrNoRoomForALibrary()
        {
            SigningRequest request = MakeRequest(TestFiles.MachO(true, 0x400));
            request.P12Password = "wrong";
            await Assert.ThrowsAsync<InvalidOperationException>(() => PackageSigner.SignAsync(request, delegate { }));
            Assert.False(File.Exists(request.OutputPath));

            // The only section starts right after the load commands: 32-byte header, 152-byte segment.
            request = MakeRequest(TestFiles.MachO(true, 32 + 152));
            Exception error = await Assert.ThrowsAsync<InvalidOperationException>(() => PackageSigner.SignAsync(request, delegate { }));
            Assert.Contains("空间", error.Message);
        }

        [Fact]
        public async Task ChecksTheProfileAgainstDateCertificateAndBundleId()
        {
            SigningRequest request = MakeRequest(TestFiles.MachO(true, 0x400));
            await PackageBuilder.EnsureUsableProfileAsync(request);

            request.BundleIdentifier = "org.other.app";
            Exception error = await Assert.ThrowsAsync<InvalidOperationException>(() => PackageBuilder.EnsureUsableProfileAsync(request));
            Assert.Contains("Bundle ID", error.Message);

            request = MakeRequest(TestFiles.MachO(true, 0x400), "TEAM.com.example.next", -1);
            error = await Assert.ThrowsAsync<InvalidOperationException>(() => PackageBuilder.EnsureUsableProfileAsync(request));
            Assert.Contains("过期", error.Message);

            File.WriteAllBytes(request.ProfilePath, TestFiles.Profile(TestFiles.Certificate("Other"), "TEAM.com.example.next", DateTime.Now.AddDays(30)));
            error = await Assert.ThrowsAsync<InvalidOperationException>(() => PackageBuilder.EnsureUsableProfileAsync(request));
            Assert.Contains("证书", error.Message);
        }
    }
}
