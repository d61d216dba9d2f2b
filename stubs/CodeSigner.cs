// Stand-in for the code signer, which no package here provides. It checks the identity and seals
// the bundle (_CodeSignature/CodeResources with each file's SHA-256) but writes no signature into
// the Mach-O files, so an IPA signed by this build does not install on a device.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Claunia.PropertyList;

namespace MiaoQianAppleMaster.Stubs
{
    public static class CodeSigner
    {
        public static void Sign(string appDirectory, X509Certificate2 identity)
        {
            if (!identity.HasPrivateKey)
            {
                throw new InvalidOperationException("证书没有私钥，无法签名");
            }

            NSDictionary files = new NSDictionary();
            foreach (string file in Directory.GetFiles(appDirectory, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(appDirectory, file).Replace('\\', '/');
                if (relative.StartsWith("_CodeSignature/", StringComparison.Ordinal))
                {
                    continue;
                }
                NSDictionary entry = new NSDictionary();
                entry.Add("hash2", new NSData(SHA256.HashData(File.ReadAllBytes(file))));
                files.Add(relative, entry);
            }

            NSDictionary resources = new NSDictionary();
            resources.Add("files2", files);
            string folder = Path.Combine(appDirectory, "_CodeSignature");
            Directory.CreateDirectory(folder);
            PropertyListParser.SaveAsXml(resources, new FileInfo(Path.Combine(folder, "CodeResources")));
        }
    }
}
