using System.Collections.Generic;

namespace CalmeNix
{
    /// <summary>
    /// The data package manifest: the files it holds and the operations to run before they are checked.
    /// </summary>
    internal sealed class ManifestModel
    {
        public string base_url { get; set; }

        public List<ManifestFileItem> files { get; set; }

        public List<ManifestOperationItem> operations { get; set; }
    }
}
