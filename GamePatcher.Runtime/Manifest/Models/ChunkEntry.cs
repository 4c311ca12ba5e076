namespace GamePatcher.Manifest.Models
{
    /// <summary>
    /// A chunk: one zstd frame inside a bundle.
    /// </summary>
    public class ChunkEntry
    {
        /// <summary>SHA-256 of the uncompressed chunk, lowercase hex.</summary>
        public string Hash { get; set; } = "";

        /// <summary>Index of the bundle that holds the chunk.</summary>
        public int BundleIndex { get; set; }

        /// <summary>Offset of the compressed frame in the bundle.</summary>
        public long Offset { get; set; }

        /// <summary>Size of the compressed frame.</summary>
        public int CompressedSize { get; set; }

        /// <summary>Size of the uncompressed chunk.</summary>
        public int Size { get; set; }
    }
}
