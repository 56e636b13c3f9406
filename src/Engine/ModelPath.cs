using System;
using System.IO;

namespace MelvaTix.WordAddIn.Engine
{
    /// <summary>
    /// A model's path relative to the document's folder, so a folder holding both can move.
    /// </summary>
    public static class ModelPath
    {
        /// <summary>Null for an unsaved document (empty path).</summary>
        public static string MakeRelative(string documentPath, string modelPath)
        {
            if (string.IsNullOrEmpty(documentPath)) { return null; }

            Uri folder = new Uri(Path.GetDirectoryName(Path.GetFullPath(documentPath)) + Path.DirectorySeparatorChar);
            Uri relative = folder.MakeRelativeUri(new Uri(Path.GetFullPath(modelPath)));
            // Another drive has no relative path: the full path stands.
            if (relative.IsAbsoluteUri) { return Path.GetFullPath(modelPath); }
            return Uri.UnescapeDataString(relative.OriginalString).Replace('/', Path.DirectorySeparatorChar);
        }

        public static string Resolve(string documentPath, string relativeModel)
        {
            if (string.IsNullOrEmpty(documentPath) || string.IsNullOrEmpty(relativeModel)) { return null; }
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(documentPath), relativeModel));
        }
    }
}
