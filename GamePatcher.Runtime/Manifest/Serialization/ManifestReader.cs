using System;
using System.IO;
using System.Text;
using GamePatcher.Manifest.Models;

namespace GamePatcher.Manifest.Serialization
{
    /// <summary>
    /// Reads manifest.bin: the magic "GPMF", the header, then the bundles, chunks and files, all
    /// little-endian as BinaryWriter writes them.
    /// </summary>
    public static class ManifestReader
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("GPMF");

        /// <summary>
        /// Reads a manifest; throws InvalidDataException when the magic is not "GPMF".
        /// </summary>
        public static PatchManifest Read(Stream stream)
        {
            // leaveOpen keeps the caller's stream open after the reader is disposed. Strings are
            // read as the length-prefixed UTF-8 that BinaryWriter writes.
            using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);

            // ReadBytes returns fewer bytes at the end of the stream, so a stream shorter than
            // four bytes also fails the comparison and throws.
            var magic = reader.ReadBytes(Magic.Length);
            if (!magic.AsSpan().SequenceEqual(Magic))
                throw new InvalidDataException("Manifest inválido: assinatura GPMF não encontrada.");

            var manifest = new PatchManifest();
            manifest.Header.Version = reader.ReadInt32();
            manifest.Header.FileCount = reader.ReadInt32();
            manifest.Header.ChunkCount = reader.ReadInt32();
            manifest.Header.BundleCount = reader.ReadInt32();

            // The sections must be read in the writer's order: bundles, then chunks, then files,
            // each sized by its header count.
            for (int i = 0; i < manifest.Header.BundleCount; i++)
            {
                manifest.Bundles.Add(new BundleEntry { Name = reader.ReadString(), Size = reader.ReadInt64() });
            }

            for (int i = 0; i < manifest.Header.ChunkCount; i++)
            {
                manifest.Chunks.Add(new ChunkEntry
                {
                    Hash = reader.ReadString(),
                    BundleIndex = reader.ReadInt32(),
                    Offset = reader.ReadInt64(),
                    CompressedSize = reader.ReadInt32(),
                    Size = reader.ReadInt32()
                });
            }

            for (int i = 0; i < manifest.Header.FileCount; i++)
            {
                var file = new FileEntry { RelativePath = reader.ReadString(), Size = reader.ReadInt64(), FileHash = reader.ReadString() };
                // Each file stores its own count ahead of its indices. Indices are positions in
                // Chunks, in the order the file's bytes are joined.
                int count = reader.ReadInt32();
                for (int c = 0; c < count; c++)
                    file.ChunkIndices.Add(reader.ReadInt32());
                manifest.Files.Add(file);
            }

            return manifest;
        }
    }
}
