/*
 * Stand-in for SevenZipSharp, which drives the Windows 7z.dll. It keeps the called members and
 * hands the extraction on to SharpCompress.
 */
using System;
using System.IO;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;

namespace SevenZip
{
    public abstract class SevenZipBase
    {
        public static string LibraryPath { get; private set; }

        public static void SetLibraryPath(string libraryPath)
        {
            LibraryPath = libraryPath;
        }
    }

    public sealed class SevenZipExtractor : SevenZipBase, IDisposable
    {
        private readonly string archiveFileName;

        public SevenZipExtractor(string archiveFileName)
        {
            this.archiveFileName = archiveFileName;
        }

        public bool PreserveDirectoryStructure { get; set; } = true;

        public void ExtractArchive(string directory)
        {
            Directory.CreateDirectory(directory);
            using (var archive = SevenZipArchive.Open(archiveFileName))
            {
                // Directory entries are skipped, so empty folders in the archive are not created,
                // unlike 7z.dll extraction, which makes them.
                foreach (var entry in archive.Entries)
                {
                    if (!entry.IsDirectory)
                    {
                        entry.WriteToDirectory(directory, new ExtractionOptions { ExtractFullPath = PreserveDirectoryStructure, Overwrite = true });
                    }
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
