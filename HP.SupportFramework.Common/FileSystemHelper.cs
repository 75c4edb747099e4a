/*
 * Copies a folder tree recursively, files first and then subfolders. It also deletes either a
 * whole tree, or the files of one folder that match a pattern, after clearing their attributes.
 */
using System.IO;

namespace HP.SupportFramework.Common.Utilities
{
    /// <summary>
    /// Copies and deletes folder trees.
    /// </summary>
    public static class FileSystemHelper
    {
        public static void CopyDirectory(string source, string dest, bool overwrite)
        {
            Directory.CreateDirectory(dest);
            foreach (string file in Directory.GetFiles(source))
            {
                // With overwrite false, an existing target file makes File.Copy throw, which ends
                // the copy part way.
                File.Copy(file, dest + "\\" + Path.GetFileName(file), overwrite);
            }
            foreach (string folder in Directory.GetDirectories(source))
            {
                CopyDirectory(folder, dest + "\\" + Path.GetFileName(folder), overwrite);
            }
        }

        public static void DeleteDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                return;
            }
            DirectoryInfo folder = new DirectoryInfo(path);
            foreach (FileSystemInfo entry in folder.GetFileSystemInfos("*", SearchOption.AllDirectories))
            {
                // Read-only entries would make the recursive delete fail, so every attribute is
                // reset first.
                entry.Attributes = FileAttributes.Normal;
            }
            folder.Delete(true);
        }

        public static void DeleteFilesWithPattern(string folder, string pattern)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }
            // Only the top folder is searched; files in subfolders are left alone.
            foreach (string file in Directory.GetFiles(folder, pattern))
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }
        }
    }
}
