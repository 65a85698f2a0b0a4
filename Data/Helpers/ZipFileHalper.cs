/*
 * Extracts the zip archives in a folder whose names start with any of the given prefixes into a
 * target folder, deleting each archive once its entries are written.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Data.Helpers
{
    public static class ZipFileHalper
    {
        /// <summary>
        /// Распаковывает каждый архив папки sourceDir, имя которого начинается с одного из префиксов, в destDir и удаляет его
        /// </summary>
        public static void ExtractToDirectory(string sourceDir, List<string> namePrefixes, string destDir, bool overwrite)
        {
            // Only top-level *.zip files are searched, and the prefix match is case-sensitive.
            var zipFiles = Directory.GetFiles(sourceDir, "*.zip")
                .Where(x => namePrefixes.Any(p => Path.GetFileName(x).StartsWith(p)));

            foreach (var zipFile in zipFiles)
            {
                using (var archive = ZipFile.OpenRead(zipFile))
                {
                    foreach (var entry in archive.Entries)
                    {
                        var path = Path.GetFullPath(Path.Combine(destDir, entry.FullName));
                        // Entries ending in "/" are directories, so they are only created;
                        // ExtractToFile would fail on them.
                        if (entry.FullName.EndsWith("/"))
                        {
                            Directory.CreateDirectory(path);
                            continue;
                        }
                        // Creates the parent folder first, because an archive may list a file
                        // before, or without, its folder entry.
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        entry.ExtractToFile(path, overwrite);
                    }
                }
                // Runs only after every entry is extracted; if extraction throws, the archive
                // stays on disk.
                File.Delete(zipFile);
            }
        }
    }
}
