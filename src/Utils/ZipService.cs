/*
 * Writes and reads zip archives with System.IO.Compression, mapping each file to an entry name and
 * back to a path under a folder.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace PELDEBEX.Utils.Zip
{
    /// <summary>
    /// Pairs a file on disk with the name it takes inside the archive.
    /// </summary>
    public class ZipEntry
    {
        public ZipEntry(string filename, string entryName)
        {
            Filename = filename;
            EntryName = entryName;
        }

        public string Filename { get; }
        public string EntryName { get; }
    }

    public class ZipService
    {
        /// <summary>
        /// Writes a zip that holds each file under its entry name.
        /// </summary>
        public void ArchiveFiles(IEnumerable<ZipEntry> entries, string zipFilename)
        {
            using (var archive = ZipFile.Open(zipFilename, ZipArchiveMode.Create))
            {
                foreach (var entry in entries)
                {
                    // Entry names use forward slashes, so a Windows path sub\a.bin is stored as
                    // sub/a.bin.
                    archive.CreateEntryFromFile(entry.Filename, entry.EntryName.Replace(Path.DirectorySeparatorChar, '/'));
                }
            }
        }

        /// <summary>
        /// Extracts every entry under the folder, creating subfolders and replacing files already there.
        /// </summary>
        public void ExtractToDirectory(string zipFilename, string folder)
        {
            using (var archive = ZipFile.OpenRead(zipFilename))
            {
                foreach (var entry in archive.Entries)
                {
                    var path = Path.Combine(folder, entry.FullName);
                    // The parent folder must exist before ExtractToFile can write the file.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // An empty Name marks a folder entry, whose path ends in a slash; it has no
                    // data to extract.
                    if (entry.Name.Length > 0)
                        entry.ExtractToFile(path, true);
                }
            }
        }
    }
}
