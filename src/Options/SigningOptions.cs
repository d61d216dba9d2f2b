namespace MiaoQianAppleMaster.Options
{
    public class SigningOptions
    {
        public string IpaPath { get; set; }
        public string P12Path { get; set; }
        public string P12Password { get; set; }
        public string ProfilePath { get; set; }
        public string DisplayName { get; set; }
        public string Version { get; set; }
        public string BundleIdentifier { get; set; }
    }
}
