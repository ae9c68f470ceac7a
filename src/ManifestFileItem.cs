/*
 * Holds one manifest file entry: relative path, expected SHA-256 and download URL.
 */
namespace CalmeNix
{
    internal sealed class ManifestFileItem
    {
        public string path { get; set; }

        public string sha256 { get; set; }

        public string url { get; set; }
    }
}
