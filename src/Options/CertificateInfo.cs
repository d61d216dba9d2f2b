using System;

namespace MiaoQianAppleMaster.Options
{
    public sealed class CertificateInfo
    {
        public string CertificateName { get; set; }
        public DateTime CertificateExpirationDate { get; set; }
        public string ProfileName { get; set; }
        public string TeamName { get; set; }
        public string AppIdentifier { get; set; }
        public DateTime ExpirationDate { get; set; }
    }
}
