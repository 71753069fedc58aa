/*
 * Adds an awaitable hash computation and an overwrite-aware zip extraction as extension members of
 * HashAlgorithm and ZipFile, so callers can use them as if the framework had them.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace DorveNor;

/// <summary>
/// The two .NET members that the launcher calls and that neither net48 nor Polyfill has.
/// </summary>
internal static class NetFrameworkExtensions
{
    extension(HashAlgorithm algorithm)
    {
        // The hash is still computed synchronously, but on a thread-pool thread, so awaiting it
        // keeps the caller's thread free; there is no cancellation.
        public Task<byte[]> ComputeHashAsync(Stream inputStream) => Task.Run(() => algorithm.ComputeHash(inputStream));
    }

    extension(ZipFile)
    {
        public static void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName, bool overwriteFiles)
        {
            // A trailing separator is appended so that the prefix test below cannot match a
            // sibling folder, e.g. root C:\game\ does not prefix C:\game2\x.
            string root = Path.GetFullPath(destinationDirectoryName).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using ZipArchive archive = ZipFile.OpenRead(sourceArchiveFileName);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                // An entry such as ../x resolves outside root and throws; entries extracted before
                // it stay on disk.
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Extracting the zip entry would have resulted in a file outside the destination directory.");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Directory entries have an empty Name, so only their folder is created.
                if (entry.Name.Length > 0)
                    entry.ExtractToFile(target, overwriteFiles);
            }
        }
    }
}
