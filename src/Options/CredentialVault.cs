using System;
using System.IO;
using System.Text.Json;

namespace MiaoQianAppleMaster.Options
{
    // Keeps copies of the chosen P12 and profile, with the password, in the tool's own folder
    // under the user's local application data, so they can be refilled at the next start.
    public static class CredentialVault
    {
        private static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "秒签苹果大师"); }
        }

        private static string StoreFile
        {
            get { return Path.Combine(Folder, "credentials.json"); }
        }

        public static StoredCredentials Load()
        {
            if (!File.Exists(StoreFile))
            {
                return null;
            }
            return JsonSerializer.Deserialize<StoredCredentials>(File.ReadAllText(StoreFile));
        }

        public static StoredCredentials Save(string p12Path, string password, string profilePath)
        {
            Directory.CreateDirectory(Folder);
            StoredCredentials stored = new StoredCredentials
            {
                P12Path = CopyIntoFolder(p12Path),
                ProfilePath = CopyIntoFolder(profilePath),
                Password = password
            };
            File.WriteAllText(StoreFile, JsonSerializer.Serialize(stored));
            return stored;
        }

        private static string CopyIntoFolder(string path)
        {
            string target = Path.Combine(Folder, Path.GetFileName(path));
            // After a restore the selected file already is the stored copy; copying it onto
            // itself would fail.
            if (!string.Equals(Path.GetFullPath(path), target, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(path, target, true);
            }
            return target;
        }
    }
}
