using Newtonsoft.Json.Linq;

namespace CalmeNix
{
    /// <summary>
    /// The startup instruction that the main application writes before it starts the updater.
    /// </summary>
    internal sealed class StartupInstruction
    {
        public int ParentProcessId { get; set; }

        public string AppRootPath { get; set; }

        public string MainExecutablePath { get; set; }

        public string Channel { get; set; }

        public bool IsAppUpdateRequired { get; set; }

        public bool IsAppForceUpdate { get; set; }

        public bool IsDataUpdateRequired { get; set; }

        public bool IsDataForceUpdate { get; set; }

        public JObject Payload { get; set; }
    }
}
