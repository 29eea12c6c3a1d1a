using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace PELDEBEX.Utils.Common
{
    public static class Disk
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(typeof(Disk));

        /// <summary>
        /// Deletes the file if it is there; a failure is logged, not thrown.
        /// </summary>
        public static void SafeDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Delete file {Path} failed", path);
            }
        }

        /// <summary>
        /// A new unique full path in the folder (the system temp folder when null) with the extension.
        /// </summary>
        public static string GetTempFileNameWithFullPath(string folder, string extension)
        {
            var name = Guid.NewGuid().ToString("N");
            if (!string.IsNullOrEmpty(extension))
                name += "." + extension.TrimStart('.');

            return Path.GetFullPath(Path.Combine(folder ?? Path.GetTempPath(), name));
        }

        public static string GetRelativePath(string basePath, string path)
        {
            var baseUri = new Uri(Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            var relativeUri = baseUri.MakeRelativeUri(new Uri(Path.GetFullPath(path)));
            return Uri.UnescapeDataString(relativeUri.ToString()).Replace('/', Path.DirectorySeparatorChar);
        }
    }
}
