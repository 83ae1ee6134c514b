using System;
using System.IO;

namespace ValteMex.SEUM.Common.Helpers
{
    public static class FileHelper
    {
        /// <summary>
        /// Creates an empty file with the given name in a new folder of its own under the temp
        /// folder, so the name is kept and never clashes, and returns its full path.
        /// </summary>
        public static string GetTempFilePath(string fileName)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, fileName);
            File.Create(path).Dispose();
            return path;
        }
    }
}
