using System.Windows;

namespace MiaoQianAppleMaster
{
    public partial class CertificateInspectionWindow : Window
    {
        public CertificateInspectionWindow(Options.CertificateInfo info)
        {
            InitializeComponent();
            DataContext = info;
        }
    }
}
