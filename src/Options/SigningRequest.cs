using System.Collections.Generic;

namespace MiaoQianAppleMaster.Options
{
    public sealed class SigningRequest : SigningOptions
    {
        public string OutputPath { get; set; }
        public List<string> AdditionalDynamicLibraries { get; set; }
        public List<string> RemovedDynamicLibraries { get; set; }
    }
}
