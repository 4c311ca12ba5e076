namespace GamePatcher.Manifest.Models
{
    /// <summary>
    /// A bundle on the CDN: its chunks one after another, each one zstd frame.
    /// </summary>
    public class BundleEntry
    {
        /// <summary>Path under the game's CDN base URL, e.g. "bundles/0.bundle".</summary>
        public string Name { get; set; } = "";

        /// <summary>Size in bytes.</summary>
        public long Size { get; set; }
    }
}
