using System;
using System.IO;

namespace Obdara
{
    /// <summary>Entrée affichée par la vue liste personnalisée.</summary>
    sealed class Entry
    {
        public string Name;
        public string FullPath;
        public bool IsDir;
        public bool IsDrive;
        /// <summary>0 = dossiers, 1 = fichiers : la vue groupée séparée.</summary>
        public int Group;
        /// <summary>Ligne d'en-tête de groupe.</summary>
        public bool IsHeader;
        public long Size;
        public DateTime Modified;
        public FileAttributes Attributes;
        private string _type;
        /// <summary>
        /// Computed on first read and then kept. Assigning null forces a new lookup.
        /// </summary>
        public string Type { get { return _type ?? (_type = SysIcons.TypeName(Name, IsDir)); } set { _type = value; } }
        public bool Hidden { get { return (Attributes & FileAttributes.Hidden) != 0; } }

        /// <summary>Valeur de tri de la colonne Size : pour un dossier, la taille en cache
        /// de ses fichiers descendants ; les fichiers et les lecteurs gardent leur Size ;
        /// -1 = taille encore inconnue.</summary>
        public long SortSize
        {
            // Drives are folders too, but they sort by their own Size. A partial cache entry gives
            // the running total, so the value can grow while the size is computed.
            get { if (!IsDir || IsDrive) return Size; DirSize d = DirSizes.Get(FullPath); return d == null ? -1 : d.Bytes; }
        }
        public long Free = -1;      // espace libre ; -1 = non renseigné
        public int Icon = -1;       // index d'icône ; -1 = non fixé
    }
}
