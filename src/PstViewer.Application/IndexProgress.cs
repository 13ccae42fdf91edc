using System;
using System.IO;

namespace PstViewer.Application
{
    public sealed class IndexProgress
    {
        public string Phase { get; set; }
        public int Percent { get; set; }
        public string Message { get; set; }
    }

    public static class ExportPaths
    {
        /// <summary>
        /// Returns the full path of the export file; binding a bound path again gives the same
        /// path.
        /// </summary>
        public static string BindExportFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Choose an export file.", nameof(path));
            return Path.GetFullPath(path.Trim());
        }
    }
}
