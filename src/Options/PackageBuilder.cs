using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Claunia.PropertyList;

namespace MiaoQianAppleMaster.Options
{
    public static class PackageBuilder
    {
        // Checks that the chosen profile can sign this app and throws at the first failure.
        public static Task EnsureUsableProfileAsync(SigningOptions options)
        {
            return Task.Run(() =>
            {
                NSDictionary profile = CertificateReader.DecodeProfile(File.ReadAllBytes(options.ProfilePath));
                if (((NSDate)profile["ExpirationDate"]).Date < DateTime.Now)
                {
                    throw new InvalidOperationException("描述文件已过期");
                }

                using (X509Certificate2 identity = PackageSigner.OpenP12(options.P12Path, options.P12Password))
                {
                    if (!CertificateReader.GetDeveloperCertificates(profile).Exists(delegate(X509Certificate2 item) { return item.Thumbprint == identity.Thumbprint; }))
                    {
                        throw new InvalidOperationException("P12 证书不在描述文件允许的证书中");
                    }
                }

                // The application identifier is "<team prefix>.<bundle id>"; a trailing * matches any rest.
                string appIdentifier = CertificateReader.GetAppIdentifier(profile);
                string pattern = appIdentifier.Substring(appIdentifier.IndexOf('.') + 1);
                bool fits = pattern.EndsWith("*", StringComparison.Ordinal)
                    ? options.BundleIdentifier.StartsWith(pattern.TrimEnd('*'), StringComparison.Ordinal)
                    : pattern == options.BundleIdentifier;
                if (!fits)
                {
                    throw new InvalidOperationException("Bundle ID 与描述文件的 App ID 不符：" + appIdentifier);
                }
            });
        }
    }
}
