using System.Collections.Generic;

namespace MiaoQianAppleMaster.Options
{
    public sealed class IpaMetadata
    {
        public string DisplayName { get; set; }
        public string Version { get; set; }
        public string BuildNumber { get; set; }
        public string BundleIdentifier { get; set; }
        public string ExecutableName { get; set; }
        public List<string> ExistingDynamicLibraries { get; set; }
    }
}
