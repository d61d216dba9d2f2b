using System;
using System.IO;
using System.IO.Compression;
using Claunia.PropertyList;

namespace MiaoQianAppleMaster.Options
{
    public static class IpaParser
    {
        public static IpaMetadata Read(string ipaPath)
        {
            byte[] plist = ReadAppFile(ipaPath, "Info.plist");
            if (plist == null)
            {
                throw new InvalidDataException("IPA 中缺少 Info.plist");
            }

            NSDictionary info = (NSDictionary)PropertyListParser.Parse(plist);
            return new IpaMetadata
            {
                DisplayName = Text(info, "CFBundleDisplayName") ?? Text(info, "CFBundleName"),
                Version = Text(info, "CFBundleShortVersionString"),
                BuildNumber = Text(info, "CFBundleVersion"),
                BundleIdentifier = Text(info, "CFBundleIdentifier"),
                ExecutableName = Text(info, "CFBundleExecutable")
            };
        }

        // Returns the folder of the top app inside the IPA, e.g. "Payload/Demo.app/". A nested
        // app (Payload/Demo.app/Watch/W.app/) never matches, since only the second part is checked.
        internal static string FindAppRoot(ZipArchive archive)
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string[] parts = entry.FullName.Split('/');
                if (parts.Length > 2 && parts[0] == "Payload" && parts[1].EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                {
                    return "Payload/" + parts[1] + "/";
                }
            }
            throw new InvalidDataException("IPA 中没有找到 Payload 下的 .app 应用");
        }

        // Reads a file of the top app by its path inside the app, or returns null when it is missing.
        internal static byte[] ReadAppFile(string ipaPath, string name)
        {
            using (ZipArchive archive = ZipFile.OpenRead(ipaPath))
            {
                ZipArchiveEntry entry = archive.GetEntry(FindAppRoot(archive) + name);
                if (entry == null)
                {
                    return null;
                }
                using (Stream stream = entry.Open())
                using (MemoryStream copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    return copy.ToArray();
                }
            }
        }

        internal static string Text(NSDictionary dictionary, string key)
        {
            NSObject value;
            return dictionary.TryGetValue(key, out value) ? value.ToString() : null;
        }
    }
}
