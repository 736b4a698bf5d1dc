/*
 * Wraps System.IO file, path and directory calls in static classes under Contracts.IO, so callers
 * can use these names in place of the framework's. Most members forward their arguments unchanged.
 * The file helpers add three behaviours: a Move that can replace an existing destination, a Delete
 * that can first clear the read-only flag, and a SafeDelete that turns any failure into false.
 * Move and SafeDelete both go through Delete, so its read-only handling applies to them too.
 */
using System.Collections.Generic;
using System.IO;

namespace Contracts.IO
{
    /// <summary>
    /// The product's file helpers over System.IO, with the overloads its callers use.
    /// </summary>
    public static class File
    {
        public static bool Exists(string path) => System.IO.File.Exists(path);
        public static FileStream OpenRead(string path) => System.IO.File.OpenRead(path);
        public static FileStream OpenWrite(string path) => System.IO.File.OpenWrite(path);
        public static FileStream Create(string path) => System.IO.File.Create(path);
        public static void Copy(string source, string destination, bool overwrite) => System.IO.File.Copy(source, destination, overwrite);

        /// <summary>
        /// System.IO.File.Move with two arguments throws when the destination exists, so with
        /// overwrite the destination is deleted first, read-only or not. Without overwrite an
        /// existing destination still throws. Delete and move are two steps: if the move then
        /// fails, the old destination is already gone.
        /// </summary>
        public static void Move(string source, string destination, bool overwrite)
        {
            if (overwrite && System.IO.File.Exists(destination))
            {
                Delete(destination, true);
            }
            System.IO.File.Move(source, destination);
        }

        public static string ReadAllText(string path) => System.IO.File.ReadAllText(path);
        public static string[] ReadAllLines(string path) => System.IO.File.ReadAllLines(path);
        public static void WriteAllLines(string path, IEnumerable<string> lines) => System.IO.File.WriteAllLines(path, lines);
        public static void AppendAllText(string path, string text) => System.IO.File.AppendAllText(path, text);
        public static FileAttributes GetAttributes(string path) => System.IO.File.GetAttributes(path);
        public static void SetAttributes(string path, FileAttributes attributes) => System.IO.File.SetAttributes(path, attributes);

        /// <summary>
        /// Deletes a file; with clear_read_only a read-only file is made writable first.
        /// </summary>
        public static void Delete(string path, bool clear_read_only)
        {
            // The Exists check keeps GetAttributes from throwing on a missing path; a missing file
            // then reaches File.Delete, which does not throw when the file does not exist.
            if (clear_read_only && System.IO.File.Exists(path))
            {
                // Masking with the complement clears only the ReadOnly bit; other attributes such
                // as Hidden or Archive are kept.
                System.IO.File.SetAttributes(path, System.IO.File.GetAttributes(path) & ~FileAttributes.ReadOnly);
            }
            System.IO.File.Delete(path);
        }

        /// <summary>
        /// Deletes a file if it can, and never throws.
        /// </summary>
        public static bool SafeDelete(string path)
        {
            // The read-only flag is cleared first. Every exception, such as access denied, a file
            // in use or a malformed path, becomes false. A missing file gives true, since Delete
            // does not throw for it.
            try
            {
                Delete(path, true);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    public static class Path
    {
        public static string Combine(params string[] paths) => System.IO.Path.Combine(paths);
        public static string GetFileName(string path) => System.IO.Path.GetFileName(path);
        public static string GetFileNameWithoutExtension(string path) => System.IO.Path.GetFileNameWithoutExtension(path);
        public static string GetExtension(string path) => System.IO.Path.GetExtension(path);
        public static string GetDirectoryName(string path) => System.IO.Path.GetDirectoryName(path);
        public static string ChangeExtension(string path, string extension) => System.IO.Path.ChangeExtension(path, extension);
        public static bool IsPathRooted(string path) => System.IO.Path.IsPathRooted(path);
        /// <summary>
        /// Creates an empty file on disk and returns its path; the caller must delete it
        /// afterwards.
        /// </summary>
        public static string GetTempFileName() => System.IO.Path.GetTempFileName();
    }

    public static class Directory
    {
        public static bool Exists(string path) => System.IO.Directory.Exists(path);
        /// <summary>
        /// The framework's returned DirectoryInfo is dropped here. The call also creates any
        /// missing parent folders, and does nothing when the folder already exists.
        /// </summary>
        public static void CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);
        public static void Delete(string path, bool recursive) => System.IO.Directory.Delete(path, recursive);
        public static string[] GetFiles(string path, string searchPattern, SearchOption searchOption) => System.IO.Directory.GetFiles(path, searchPattern, searchOption);
        public static string[] GetDirectories(string path) => System.IO.Directory.GetDirectories(path);
    }

    /// <summary>
    /// Exposes only GetFiles; the FileInfo items it returns are System.IO's own, since this
    /// namespace declares no FileInfo.
    /// </summary>
    public class DirectoryInfo
    {
        private readonly System.IO.DirectoryInfo _info;

        public DirectoryInfo(string path)
        {
            _info = new System.IO.DirectoryInfo(path);
        }

        public FileInfo[] GetFiles() => _info.GetFiles();
    }
}
