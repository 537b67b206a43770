/*
 * Captures a snapshot of one directory entry, including its size, last write time, whether it is a
 * folder, and whether FileWalk marks it as a cloud placeholder.
 */
using System;
using System.IO;

namespace Obdara
{
    internal sealed class FileRec
    {
        public string Name;
        public string Dir;
        public long Size;       // files only; 0 for folders
        public DateTime Modified;
        public bool IsDir;
        public bool Cloud;      // recall-on-access placeholder

        public string FullPath { get { return Path.Combine(Dir, Name); } }

        /// <summary>
        /// Any entry that is not a FileInfo counts as a folder with Size 0. Dir comes from the
        /// caller, not from the entry itself.
        /// </summary>
        public static FileRec From(FileSystemInfo f, string dir)
        {
            FileInfo fi = f as FileInfo;
            return new FileRec
            {
                Name = f.Name,
                Dir = dir,
                IsDir = fi == null,
                Size = fi != null ? fi.Length : 0,
                Modified = f.LastWriteTime,
                Cloud = FileWalk.IsCloud(f)
            };
        }
    }
}
