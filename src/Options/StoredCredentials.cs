namespace MiaoQianAppleMaster.Options
{
    public sealed class StoredCredentials
    {
        public string P12Path { get; set; }
        public string ProfilePath { get; set; }
        public string Password { get; set; }
    }
}
