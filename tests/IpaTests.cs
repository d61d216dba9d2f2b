using System.IO;
using MiaoQianAppleMaster.Options;
using Xunit;

namespace MiaoQianAppleMaster.Tests
{
    public class IpaTests
    {
        [Fact]
        public void ReadsInfoPlistAndTheAppsOwnLibraries()
        {
            byte[] executable = TestFiles.MachO(true, 0x400, "/usr/lib/libSystem.B.dylib", "@executable_path/Frameworks/hook.dylib",
                "/System/Library/Frameworks/UIKit.framework/UIKit", "@rpath/Foo.framework/Foo");
            string ipa = TestFiles.Ipa(("Payload/Demo.app/Info.plist", TestFiles.InfoPlist()), ("Payload/Demo.app/Demo", executable));

            IpaMetadata metadata = IpaParser.Read(ipa);

            Assert.Equal(new[] { "Demo", "1.2", "34", "com.example.demo", "Demo" },
                new[] { metadata.DisplayName, metadata.Version, metadata.BuildNumber, metadata.BundleIdentifier, metadata.ExecutableName });
            Assert.Equal(new[] { "@executable_path/Frameworks/hook.dylib", "@rpath/Foo.framework/Foo" },
                DylibScanner.GetDynamicLibraryInfo(ipa, metadata.ExecutableName));
        }

        [Fact]
        public void ReadsTheFirstSliceOfAFatExecutable()
        {
            byte[] executable = TestFiles.Fat(TestFiles.MachO(false, 0x400, "@rpath/First.dylib"), TestFiles.MachO(true, 0x400, "@rpath/Second.dylib"));
            string ipa = TestFiles.Ipa(("Payload/Demo.app/Demo", executable));

            Assert.Equal(new[] { "@rpath/First.dylib" }, DylibScanner.GetDynamicLibraryInfo(ipa, "Demo"));
        }

        [Fact]
        public void RejectsAnIpaWithoutAppOrMachO()
        {
            string noApp = TestFiles.Ipa(("Payload/readme.txt", new byte[1]));
            Assert.Throws<InvalidDataException>(() => IpaParser.Read(noApp));

            string notMachO = TestFiles.Ipa(("Payload/Demo.app/Demo", new byte[64]));
            Assert.Throws<InvalidDataException>(() => DylibScanner.GetDynamicLibraryInfo(notMachO, "Demo"));
        }
    }
}
