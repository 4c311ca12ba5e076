namespace GamePatcher.Manifest.Models
{
    /// <summary>
    /// The manifest's version and the counts of its entries.
    /// </summary>
    public class ManifestHeader
    {
        /// <summary>Manifest version.</summary>
        public int Version { get; set; }

        /// <summary>Number of files.</summary>
        public int FileCount { get; set; }

        /// <summary>Number of chunks.</summary>
        public int ChunkCount { get; set; }

        /// <summary>Number of bundles.</summary>
        public int BundleCount { get; set; }
    }
}
