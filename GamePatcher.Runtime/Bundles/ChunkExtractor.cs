using System;
using System.IO;
using System.Security.Cryptography;
using GamePatcher.Manifest.Models;
using ZstdSharp;

namespace GamePatcher.Runtime.Bundles
{
    /// <summary>
    /// Unpacks chunks, each one zstd frame, from downloaded bundles.
    /// </summary>
    public static class ChunkExtractor
    {
        /// <summary>
        /// Compresses and decompresses a small buffer with ZstdSharp; throws
        /// InvalidOperationException with the reason when that fails or gives other bytes back.
        /// </summary>
        public static void EnsureZstdAvailable()
        {
            var sample = new byte[4096];
            for (int i = 0; i < sample.Length; i++)
                sample[i] = (byte)(i % 251);

            byte[] roundTrip;
            try
            {
                using var compressor = new Compressor();
                using var decompressor = new Decompressor();
                roundTrip = decompressor.Unwrap(compressor.Wrap(sample)).ToArray();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("ZstdSharp indisponível: " + ex.Message, ex);
            }

            if (!roundTrip.AsSpan().SequenceEqual(sample))
                throw new InvalidOperationException("ZstdSharp indisponível: a descompressão devolveu dados diferentes.");
        }

        /// <summary>
        /// Reads the chunk's frame from the bundle, decompresses it, checks its size and SHA-256
        /// against the entry (InvalidDataException on a mismatch) and writes it to
        /// destinationPath.
        /// </summary>
        public static void ExtractChunk(string bundlePath, ChunkEntry chunk, string destinationPath)
        {
            var compressed = new byte[chunk.CompressedSize];
            using (var bundle = new FileStream(bundlePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                bundle.Seek(chunk.Offset, SeekOrigin.Begin);
                bundle.ReadExactly(compressed);
            }

            using var decompressor = new Decompressor();
            var data = decompressor.Unwrap(compressed);
            if (data.Length != chunk.Size)
                throw new InvalidDataException($"Bloco {chunk.Hash}: tamanho {data.Length}, esperado {chunk.Size}.");

            var hash = Convert.ToHexStringLower(SHA256.HashData(data));
            if (hash != chunk.Hash)
                throw new InvalidDataException($"Bloco {chunk.Hash}: hash {hash} não confere.");

            File.WriteAllBytes(destinationPath, data);
        }
    }
}
