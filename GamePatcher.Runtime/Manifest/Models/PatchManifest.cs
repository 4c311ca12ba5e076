using System.Collections.Generic;

namespace GamePatcher.Manifest.Models
{
    /// <summary>
    /// The game's manifest: the bundles on the CDN, the chunks they hold and the files built from
    /// those chunks.
    /// </summary>
    public class PatchManifest
    {
        /// <summary>Version and counts.</summary>
        public ManifestHeader Header { get; set; } = new ManifestHeader();

        /// <summary>Bundles, referenced by index from <see cref="ChunkEntry.BundleIndex"/>.</summary>
        public List<BundleEntry> Bundles { get; set; } = new List<BundleEntry>();

        /// <summary>Chunks, referenced by index from <see cref="FileEntry.ChunkIndices"/>.</summary>
        public List<ChunkEntry> Chunks { get; set; } = new List<ChunkEntry>();

        /// <summary>The game files.</summary>
        public List<FileEntry> Files { get; set; } = new List<FileEntry>();
    }
}
