using System.Collections.Generic;

namespace GamePatcher.Manifest.Models
{
    /// <summary>
    /// A game file, built from its chunks in order.
    /// </summary>
    public class FileEntry
    {
        /// <summary>'/'-separated path relative to the game folder.</summary>
        public string RelativePath { get; set; } = "";

        /// <summary>Size in bytes.</summary>
        public long Size { get; set; }

        /// <summary>SHA-256 of the whole file, lowercase hex.</summary>
        public string FileHash { get; set; } = "";

        /// <summary>Indices into <see cref="PatchManifest.Chunks"/>, in file order.</summary>
        public List<int> ChunkIndices { get; set; } = new List<int>();
    }
}
