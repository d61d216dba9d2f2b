using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Claunia.PropertyList;

namespace MiaoQianAppleMaster.Options
{
    public static class CertificateReader
    {
        public static Task<CertificateInfo> InspectCertificateAsync(string ipaPath)
        {
            return Task.Run(() =>
            {
                byte[] data = IpaParser.ReadAppFile(ipaPath, "embedded.mobileprovision");
                if (data == null)
                {
                    throw new InvalidDataException("IPA 中没有嵌入的描述文件（embedded.mobileprovision）");
                }

                NSDictionary profile = DecodeProfile(data);
                X509Certificate2 certificate = GetDeveloperCertificates(profile)[0];
                return new CertificateInfo
                {
                    CertificateName = certificate.GetNameInfo(X509NameType.SimpleName, false),
                    CertificateExpirationDate = certificate.NotAfter,
                    ProfileName = IpaParser.Text(profile, "Name"),
                    TeamName = IpaParser.Text(profile, "TeamName"),
                    AppIdentifier = GetAppIdentifier(profile),
                    ExpirationDate = ((NSDate)profile["ExpirationDate"]).Date
                };
            });
        }

        // A .mobileprovision is a CMS SignedData envelope whose content is a plist dictionary.
        internal static NSDictionary DecodeProfile(byte[] data)
        {
            SignedCms envelope = new SignedCms();
            envelope.Decode(data);
            return (NSDictionary)PropertyListParser.Parse(envelope.ContentInfo.Content);
        }

        internal static List<X509Certificate2> GetDeveloperCertificates(NSDictionary profile)
        {
            List<X509Certificate2> certificates = new List<X509Certificate2>();
            foreach (NSObject item in (NSArray)profile["DeveloperCertificates"])
            {
                certificates.Add(X509CertificateLoader.LoadCertificate(((NSData)item).Bytes));
            }
            return certificates;
        }

        internal static string GetAppIdentifier(NSDictionary profile)
        {
            return IpaParser.Text((NSDictionary)profile["Entitlements"], "application-identifier");
        }
    }
}
