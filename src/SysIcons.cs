using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace Obdara
{
    /// <summary>Icônes (liste d'images système du shell) et noms de type / d'affichage du shell.</summary>
    static class SysIcons
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);
        [DllImport("comctl32.dll")]
        private static extern IntPtr ImageList_GetIcon(IntPtr list, int index, uint flags);
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr icon);

        private const uint SHGFI_LARGEICON = 0, SHGFI_SMALLICON = 0x1, SHGFI_USEFILEATTRIBUTES = 0x10, SHGFI_DISPLAYNAME = 0x200,
            SHGFI_TYPENAME = 0x400, SHGFI_SYSICONINDEX = 0x4000, ILD_TRANSPARENT = 1;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10, FILE_ATTRIBUTE_NORMAL = 0x80;

        /// <summary>La liste d'images système (petites icônes) ; IntPtr.Zero si le shell n'en donne pas.</summary>
        public static IntPtr SmallImageList = Info("folder", FILE_ATTRIBUTE_DIRECTORY, SHGFI_USEFILEATTRIBUTES | SHGFI_SYSICONINDEX | SHGFI_SMALLICON, out _);
        private static readonly IntPtr _largeImageList = Info("folder", FILE_ATTRIBUTE_DIRECTORY, SHGFI_USEFILEATTRIBUTES | SHGFI_SYSICONINDEX | SHGFI_LARGEICON, out _);

        private static readonly Dictionary<string, string> _types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<int, Image> _small = new Dictionary<int, Image>(), _large = new Dictionary<int, Image>();
        private static int _folderIcon = -2;

        private static IntPtr Info(string path, uint attributes, uint flags, out SHFILEINFO info)
        {
            info = new SHFILEINFO();
            return SHGetFileInfo(path, attributes, ref info, (uint)Marshal.SizeOf(typeof(SHFILEINFO)), flags);
        }

        /// <summary>Le type du shell (« Document texte », « Dossier de fichiers »…), d'après la seule extension.</summary>
        public static string TypeName(string name, bool isDir)
        {
            var key = isDir ? "\\" : Path.GetExtension(name);
            lock (_types)
            {
                if (_types.TryGetValue(key, out var type)) return type;
                Info(isDir ? "folder" : "file" + key, isDir ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL,
                    SHGFI_USEFILEATTRIBUTES | SHGFI_TYPENAME, out var info);
                return _types[key] = info.szTypeName ?? "";
            }
        }

        /// <summary>Le nom d'affichage du shell, par exemple « Disque local (C:) » pour "C:\".</summary>
        public static string DisplayName(string path)
        {
            return Info(path, 0, SHGFI_DISPLAYNAME, out var info) != IntPtr.Zero && !string.IsNullOrEmpty(info.szDisplayName)
                ? info.szDisplayName : path;
        }

        /// <summary>Index de l'icône de dossier (path null : l'icône générique), -1 si inconnu.</summary>
        public static int FolderIcon(string path)
        {
            if (path != null) return IconForPath(path);
            if (_folderIcon == -2)
                _folderIcon = Info("folder", FILE_ATTRIBUTE_DIRECTORY, SHGFI_USEFILEATTRIBUTES | SHGFI_SYSICONINDEX | SHGFI_SMALLICON, out var info) != IntPtr.Zero ? info.iIcon : -1;
            return _folderIcon;
        }

        /// <summary>Index de l'icône d'un fichier, dossier ou lecteur existant, -1 si inconnu.</summary>
        public static int IconForPath(string path)
        {
            return Info(path, 0, SHGFI_SYSICONINDEX | SHGFI_SMALLICON, out var info) != IntPtr.Zero ? info.iIcon : -1;
        }

        /// <summary>Petite icône (16 px) d'un index de la liste système, gardée en cache ; null si absente.</summary>
        public static Image Bitmap(int index) => Get(SmallImageList, _small, index);

        /// <summary>Grande icône (32 px) d'un index de la liste système, gardée en cache ; null si absente.</summary>
        public static Image BitmapLarge(int index) => Get(_largeImageList, _large, index);

        private static Image Get(IntPtr list, Dictionary<int, Image> cache, int index)
        {
            if (list == IntPtr.Zero || index < 0) return null;
            lock (cache)
            {
                if (cache.TryGetValue(index, out var image)) return image;
                var icon = ImageList_GetIcon(list, index, ILD_TRANSPARENT);
                if (icon != IntPtr.Zero)
                {
                    using (var i = Icon.FromHandle(icon)) image = i.ToBitmap();
                    DestroyIcon(icon);
                }
                return cache[index] = image;
            }
        }
    }
}
