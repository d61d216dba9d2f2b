using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Claunia.PropertyList;
using MiaoQianAppleMaster.Stubs;

namespace MiaoQianAppleMaster.Options
{
    public static class PackageSigner
    {
        public static Task SignAsync(SigningRequest request, Action<string> reportStatus)
        {
            return Task.Run(() => Sign(request, reportStatus));
        }

        private static void Sign(SigningRequest request, Action<string> reportStatus)
        {
            string work = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                reportStatus("正在解压 IPA…");
                string app;
                using (ZipArchive archive = ZipFile.OpenRead(request.IpaPath))
                {
                    app = Path.Combine(work, IpaParser.FindAppRoot(archive));
                    archive.ExtractToDirectory(work);
                }

                reportStatus("正在修改 Info.plist…");
                string infoPath = Path.Combine(app, "Info.plist");
                NSDictionary info = (NSDictionary)PropertyListParser.Parse(infoPath);
                SetText(info, "CFBundleDisplayName", request.DisplayName);
                SetText(info, "CFBundleShortVersionString", request.Version);
                SetText(info, "CFBundleIdentifier", request.BundleIdentifier);
                PropertyListParser.SaveAsBinary(info, new FileInfo(infoPath));

                reportStatus("正在替换描述文件…");
                File.Copy(request.ProfilePath, Path.Combine(app, "embedded.mobileprovision"), true);

                reportStatus("正在修改动态库…");
                string executable = Path.Combine(app, IpaParser.Text(info, "CFBundleExecutable"));
                byte[] binary = File.ReadAllBytes(executable);
                foreach (string name in request.RemovedDynamicLibraries)
                {
                    RemoveLoadCommand(binary, name);
                    string file = LibraryFile(app, name);
                    if (file != null && File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }
                foreach (string path in request.AdditionalDynamicLibraries)
                {
                    string frameworks = Path.Combine(app, "Frameworks");
                    Directory.CreateDirectory(frameworks);
                    File.Copy(path, Path.Combine(frameworks, Path.GetFileName(path)), true);
                    AddLoadCommand(binary, "@executable_path/Frameworks/" + Path.GetFileName(path));
                }
                File.WriteAllBytes(executable, binary);

                reportStatus("正在签名…");
                using (X509Certificate2 identity = OpenP12(request.P12Path, request.P12Password))
                {
                    CodeSigner.Sign(app, identity);
                }

                reportStatus("正在打包…");
                File.Delete(request.OutputPath);
                ZipFile.CreateFromDirectory(work, request.OutputPath);
            }
            finally
            {
                if (Directory.Exists(work))
                {
                    Directory.Delete(work, true);
                }
            }
        }

        internal static X509Certificate2 OpenP12(string path, string password)
        {
            try
            {
                return X509CertificateLoader.LoadPkcs12FromFile(path, password);
            }
            catch (CryptographicException)
            {
                throw new InvalidOperationException("无法打开 P12 证书，请检查证书密码");
            }
        }

        private static void SetText(NSDictionary info, string key, string value)
        {
            // An empty value keeps the IPA's own.
            if (!string.IsNullOrEmpty(value))
            {
                info[key] = new NSString(value);
            }
        }

        // The file a load path points at inside the app, or null when it points outside.
        private static string LibraryFile(string app, string name)
        {
            if (name.StartsWith("@executable_path/", StringComparison.Ordinal))
            {
                return Path.Combine(app, name.Substring("@executable_path/".Length));
            }
            if (name.StartsWith("@rpath/", StringComparison.Ordinal))
            {
                return Path.Combine(app, "Frameworks", name.Substring("@rpath/".Length));
            }
            return null;
        }

        // Removes the named library's command from every slice: later commands move up, and the
        // freed bytes at the end become zero.
        private static void RemoveLoadCommand(byte[] binary, string name)
        {
            foreach (int slice in DylibScanner.GetSlices(binary))
            {
                foreach (int command in DylibScanner.GetLoadCommands(binary, slice))
                {
                    if (DylibScanner.GetDylibName(binary, command) == name)
                    {
                        int size = (int)DylibScanner.Read(binary, command + 4);
                        int end = DylibScanner.GetCommandsEnd(binary, slice);
                        Buffer.BlockCopy(binary, command + size, binary, command, end - command - size);
                        Array.Clear(binary, end - size, size);
                        Write(binary, slice + 16, DylibScanner.Read(binary, slice + 16) - 1);
                        Write(binary, slice + 20, DylibScanner.Read(binary, slice + 20) - (uint)size);
                        break;
                    }
                }
            }
        }

        // Appends an LC_LOAD_DYLIB to every slice, in the room between the load commands and the
        // first section; throws instead of overwriting code when that room is too small.
        private static void AddLoadCommand(byte[] binary, string name)
        {
            byte[] text = Encoding.UTF8.GetBytes(name);
            foreach (int slice in DylibScanner.GetSlices(binary))
            {
                bool is64 = DylibScanner.Is64Bit(binary, slice);
                int align = is64 ? 8 : 4;
                int size = (24 + text.Length + 1 + align - 1) / align * align;
                int end = DylibScanner.GetCommandsEnd(binary, slice);
                if (end + size > slice + FirstSectionOffset(binary, slice))
                {
                    throw new InvalidOperationException("主程序的加载命令区没有足够空间，无法注入动态库：" + name);
                }

                // Timestamp and versions stay zero: no version is required of the library.
                Array.Clear(binary, end, size);
                Write(binary, end, DylibScanner.LoadDylib);
                Write(binary, end + 4, (uint)size);
                Write(binary, end + 8, 24);
                text.CopyTo(binary, end + 24);
                Write(binary, slice + 16, DylibScanner.Read(binary, slice + 16) + 1);
                Write(binary, slice + 20, DylibScanner.Read(binary, slice + 20) + (uint)size);
            }
        }

        // The lowest non-zero section offset of a slice, relative to the slice; 0 when it has none,
        // which leaves no room.
        private static int FirstSectionOffset(byte[] binary, int slice)
        {
            uint lowest = 0;
            foreach (int command in DylibScanner.GetLoadCommands(binary, slice))
            {
                uint cmd = DylibScanner.Read(binary, command);
                if (cmd != 0x1 && cmd != 0x19)
                {
                    continue;
                }
                bool is64 = cmd == 0x19;
                uint sections = DylibScanner.Read(binary, command + (is64 ? 64 : 48));
                for (int i = 0; i < sections; i++)
                {
                    uint offset = DylibScanner.Read(binary, command + (is64 ? 72 + i * 80 + 48 : 56 + i * 68 + 40));
                    if (offset != 0 && (lowest == 0 || offset < lowest))
                    {
                        lowest = offset;
                    }
                }
            }
            return (int)lowest;
        }

        private static void Write(byte[] binary, int offset, uint value)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(binary.AsSpan(offset), value);
        }
    }
}
