/*
 * Holds the options of a rename rule and one previewed file with its proposed name and any error.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Obdara
{
    internal sealed class RenameRule
    {
        public string Mask = "[N]";
        public string ExtMask = "[E]";
        public bool WholeName;

        public string Find = "", Replace = "";
        public bool UseRegex, IgnoreCase = true;
        public int Case;
        public int Start = 1, Step = 1, Digits = 2;
    }

    internal sealed class RenameItem
    {
        public string Path;
        public string NewName;
        public string Error;
        public bool IsDir;
        public DateTime Modified;

        public string OldName { get { return System.IO.Path.GetFileName(Path); } }
        public string Target { get { return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), NewName); } }
        /// <summary>
        /// The comparison is ordinal, so a change of letter case alone counts as a change.
        /// </summary>
        public bool Changed { get { return NewName != OldName; } }
    }
}
