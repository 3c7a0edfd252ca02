/*
 * File and directory operations behind an interface, so callers can be tested without touching the
 * disk. They cover existence checks, reading, writing, copying, moving, deleting, enumeration and
 * path helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LensControlService.Utilities.Wrappers
{
    public interface IFileSystem
    {
        bool DirectoryExists(string path);
        bool FileExists(string path);
        void DeleteFile(string path);
        void MoveFile(string source, string destination);
        /// <summary>
        /// Callers receive an open Stream and so take on disposing it.
        /// </summary>
        Stream CreateFileAndGetStream(string path);
        DirectoryInfo CreateDirectory(string path);
        string ReadAllText(string path);
        DateTime GetLastWriteTime(string path);
        /// <summary>
        /// The overload without a pattern lists a directory's files without filtering.
        /// </summary>
        string[] GetFiles(string path, string searchPattern);
        string[] GetFiles(string path);
        string[] ReadAllLines(string path);
        void WriteAllLines(string path, string[] lines);
        void WriteAllText(string path, string text);
        void AppendAllText(string path, string text);
        IEnumerable<string> EnumerateFiles(string path, string searchPattern);
        string GetFullPath(string path);
        /// <summary>
        /// overwrite decides whether an existing destination file is replaced.
        /// </summary>
        void CopyFile(string sourceFileName, string destinationFileName, bool overwrite);
        bool IsFileEmpty(string path);
        string GetFileName(string path);
        string GetExtension(string path);
        byte[] ReadAllBytes(string path);
        string[] GetDirectories(string path);
        string GetDirectoryName(string path);
        void DeleteDirectory(string path);
        string Combine(string path1, string path2);
        Stream OpenRead(string path);
        bool IsDirectoryEmpty(string path);
        Stream OpenFile(string path);
        /// <summary>
        /// This overload checks an already opened stream instead of a path.
        /// </summary>
        bool IsFileEmpty(Stream fs);
    }
}
