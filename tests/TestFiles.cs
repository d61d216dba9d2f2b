using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Claunia.PropertyList;

namespace MiaoQianAppleMaster.Tests
{
    // Makes the test input: IPAs, Mach-O executables, certificates and provisioning profiles.
    internal static class TestFiles
    {
        internal static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static string Ipa(params (string Name, byte[] Data)[] files)
        {
            string path = Path.Combine(NewFolder(), "Demo.ipa");
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach ((string Name, byte[] Data) file in files)
                {
                    using (Stream stream = archive.CreateEntry(file.Name).Open())
                    {
                        stream.Write(file.Data);
                    }
                }
            }
            return path;
        }

        internal static byte[] InfoPlist()
        {
            NSDictionary info = new NSDictionary();
            info.Add("CFBundleName", "Demo");
            info.Add("CFBundleShortVersionString", "1.2");
            info.Add("CFBundleVersion", "34");
            info.Add("CFBundleIdentifier", "com.example.demo");
            info.Add("CFBundleExecutable", "Demo");
            return BinaryPropertyListWriter.WriteToArray(info);
        }

        // A thin Mach-O: one segment with one section at codeOffset, then one LC_LOAD_DYLIB a name.
        internal static byte[] MachO(bool is64, int codeOffset, params string[] libraries)
        {
            List<byte> commands = new List<byte>();
            byte[] segment = new byte[is64 ? 152 : 124];
            Put(segment, 0, is64 ? 0x19u : 0x1u);
            Put(segment, 4, (uint)segment.Length);
            Put(segment, is64 ? 64 : 48, 1);
            Put(segment, is64 ? 120 : 96, (uint)codeOffset);
            commands.AddRange(segment);
            foreach (string library in libraries)
            {
                byte[] command = new byte[(24 + library.Length + 8) / 8 * 8];
                Put(command, 0, 0xc);
                Put(command, 4, (uint)command.Length);
                Put(command, 8, 24);
                Encoding.UTF8.GetBytes(library).CopyTo(command, 24);
                commands.AddRange(command);
            }

            byte[] binary = new byte[codeOffset + 16];
            Put(binary, 0, is64 ? 0xfeedfacfu : 0xfeedfaceu);
            Put(binary, 12, 2);
            Put(binary, 16, (uint)(libraries.Length + 1));
            Put(binary, 20, (uint)commands.Count);
            commands.CopyTo(binary, is64 ? 32 : 28);
            return binary;
        }

        internal static byte[] Fat(byte[] first, byte[] second)
        {
            byte[] binary = new byte[0x1000 + first.Length + second.Length];
            BinaryPrimitives.WriteUInt32BigEndian(binary, 0xcafebabe);
            BinaryPrimitives.WriteUInt32BigEndian(binary.AsSpan(4), 2);
            BinaryPrimitives.WriteUInt32BigEndian(binary.AsSpan(16), 0x1000);
            BinaryPrimitives.WriteUInt32BigEndian(binary.AsSpan(36), (uint)(0x1000 + first.Length));
            first.CopyTo(binary, 0x1000);
            second.CopyTo(binary, 0x1000 + first.Length);
            return binary;
        }

        internal static X509Certificate2 Certificate(string name)
        {
            CertificateRequest request = new CertificateRequest("CN=" + name, ECDsa.Create(), HashAlgorithmName.SHA256);
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        }

        // A .mobileprovision for developer, signed (CMS) by the developer's own certificate.
        internal static byte[] Profile(X509Certificate2 developer, string appIdentifier, DateTime expiration)
        {
            NSDictionary entitlements = new NSDictionary();
            entitlements.Add("application-identifier", appIdentifier);
            NSDictionary profile = new NSDictionary();
            profile.Add("Name", "Demo Profile");
            profile.Add("TeamName", "Demo Team");
            profile.Add("ExpirationDate", new NSDate(expiration));
            profile.Add("Entitlements", entitlements);
            profile.Add("DeveloperCertificates", new NSArray(new NSData(developer.RawData)));
            SignedCms envelope = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(profile.ToXmlPropertyList())));
            envelope.ComputeSignature(new CmsSigner(developer));
            return envelope.Encode();
        }

        private static void Put(byte[] data, int offset, uint value)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(offset), value);
        }
    }
}
