using System.IO;
using GamePatcher.Manifest.Models;
using GamePatcher.Manifest.Serialization;

namespace GamePatcher.Launcher.Engine
{
    /// <summary>
    /// Compares manifests cheaply: header fields first, then file entries in order.
    /// </summary>
    public static class UpdateChecker
    {
        /// <summary>
        /// Carrega o manifesto local de um arquivo binário.
        /// </summary>
        /// <param name="path">Caminho do arquivo.</param>
        /// <returns>Manifesto ou null se não existir.</returns>
        public static PatchManifest LoadLocalManifest(string path)
        {
            // A missing file returns null despite the non-nullable return type; callers must check
            // for null before passing it on, and NeedsUpdate treats null as needing an update.
            if (!File.Exists(path))
            {
                return null!;
            }

            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            return ManifestReader.Read(fs);
        }

        /// <summary>
        /// Carrega o manifesto de um arquivo local.
        /// </summary>
        /// <param name="path">Caminho do arquivo.</param>
        /// <returns>Manifesto.</returns>
        public static PatchManifest LoadManifestFromFile(string path)
        {
            // Unlike LoadLocalManifest, a missing file is not handled here and FileStream throws.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            return ManifestReader.Read(fs);
        }

        /// <summary>
        /// Compara o manifesto remoto com o local para determinar se há atualização.
        /// </summary>
        /// <param name="remote">Manifesto remoto.</param>
        /// <param name="local">Manifesto local ou null se não existir.</param>
        /// <returns>True se for necessário atualizar.</returns>
        public static bool NeedsUpdate(PatchManifest remote, PatchManifest? local)
        {
            if (local == null)
            {
                return true;
            }

            // Any header mismatch returns at once, so the per-file loop runs only when version and
            // all counts agree.
            if (remote.Header.Version != local.Header.Version)
            {
                return true;
            }

            if (remote.Header.FileCount != local.Header.FileCount)
            {
                return true;
            }

            if (remote.Header.ChunkCount != local.Header.ChunkCount)
            {
                return true;
            }

            if (remote.Header.BundleCount != local.Header.BundleCount)
            {
                return true;
            }

            // Comparar todos os arquivos e hashes para detectar mudanças de conteúdo
            if (remote.Files.Count != local.Files.Count)
            {
                return true;
            }

            // Files are compared by index, so the same set in a different order counts as an
            // update; identical file counts make the index into local.Files in range.
            for (int i = 0; i < remote.Files.Count; i++)
            {
                if (remote.Files[i].FileHash != local.Files[i].FileHash ||
                    remote.Files[i].RelativePath != local.Files[i].RelativePath)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
