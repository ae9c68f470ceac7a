namespace CalmeNix
{
    /// <summary>
    /// A "delete" or "rename" operation of the manifest.
    /// </summary>
    internal sealed class ManifestOperationItem
    {
        public string action { get; set; }

        public string path { get; set; }

        public string target_path { get; set; }

        public bool overwrite_target { get; set; }
    }
}
