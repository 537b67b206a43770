/*
 * Shows a window that scans one folder, and optionally a second one, for groups of identical files
 * and lists them so chosen copies can go to the Recycle Bin. The scan runs through Background,
 * with Duplicates.Find doing the work. A UI timer shows the path being read, which the scan thread
 * publishes through a volatile string. Fill turns the groups into rows, and each row's Tag holds a
 * Row recording what the scan saw. Delete checks every checked row against the disk again before
 * handing the paths to Native.ShellDelete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace Obdara
{
    sealed class DuplicatesForm : ToolForm
    {
        public DuplicatesForm(string folder, string other)
            : base(Lang.T("Recherche de doublons", "Find duplicates"), 940, 600)
        {
            // The caption row is closed before the checkbox so that the checkbox starts a new row.
            Caption(Lang.T("Dossier (et sous-dossiers) : ", "Folder (and subfolders): ") + folder);
            EndRow();
            var both = Check(Lang.T("Inclure aussi : ", "Also include: ") + other, false);
            // The checkbox is hidden when no second folder was given, and the click handler then
            // ignores it.
            both.Visible = other != null;

            Button go = null;
            go = TopButton(Lang.T("Analyser", "Scan"), () =>
            {
                var roots = new List<string> { folder };
                if (other != null && both.Checked) roots.Add(other);
                var errors = new List<string>();
                // Written by the scan thread through Volatile.Write and read by the timer on the
                // UI thread through Volatile.Read, so each tick shows the latest path.
                var current = "";
                if (Cts == null) List.Items.Clear();
                var timer = new System.Windows.Forms.Timer { Interval = 250, Enabled = true };
                timer.Tick += (s, e) =>
                {
                    // The timer stops itself once Cts is null, so it also goes away when the scan
                    // ends without reaching the completion callback.
                    if (Cts == null) { timer.Dispose(); return; }
                    Status.Text = Lang.T("Analyse… ", "Scanning… ") + Volatile.Read(ref current);
                };
                Status.Text = Lang.T("Analyse…", "Scanning…");
                Background(go, ct => Duplicates.Find(roots, Identity, errors,
                        p => Volatile.Write(ref current, p), ct), groups =>
                {
                    timer.Dispose();
                    Fill(groups);
                    // Each group can free the size of one file for each copy beyond the first. For
                    // example, three 10 MB files in a group give 2 × 10 MB = 20 MB.
                    var size = groups.Sum(g => g[0].Length * (g.Count - 1));
                    Status.Text = groups.Count + Lang.T(" groupe(s) de fichiers identiques, ", " group(s) of identical files, ")
                                  + Fmt.Size(size) + Lang.T(" récupérables", " reclaimable") + ErrorText(errors);
                });
            });

            List.CheckBoxes = true;
            Column(Lang.T("Fichier", "File"), 580, false);
            Column(Lang.T("Groupe", "Group"), 60, true);
            Column(Lang.T("Taille", "Size"), 100, true);
            Column(Lang.T("Modifié le", "Modified"), 130, false);
            BottomButton(Lang.T("Cocher les copies (garder la première)", "Check copies (keep the first)"), () =>
            {
                // This depends on Fill adding each group's rows next to each other. The first row
                // of a group differs from the previous group number and stays unchecked, and every
                // later row in that group is checked. For groups 0,0,1,1,1 the rows become
                // unchecked, checked, unchecked, checked, checked. Starting at -1 means the very
                // first row is never checked.
                var last = -1;
                foreach (ListViewItem it in List.Items)
                {
                    var group = ((Row)it.Tag).Group;
                    it.Checked = group == last;
                    last = group;
                }
            });
            BottomButton(Lang.T("Tout décocher", "Uncheck all"), () =>
            {
                foreach (ListViewItem it in List.Items) it.Checked = false;
            });
            BottomButton(Lang.T("Mettre les cochés à la corbeille", "Move checked to Recycle Bin"), Delete);
            BottomButton(Lang.T("Fermer", "Close"), Close);
        }

        private void Fill(List<List<FileInfo>> groups)
        {
            List.BeginUpdate();
            List.Items.Clear();
            var items = new List<ListViewItem>();
            for (var g = 0; g < groups.Count; g++)
                foreach (var f in groups[g])
                    items.Add(new ListViewItem(new[] { f.FullName, (g + 1).ToString(),
                        Fmt.Size(f.Length), Fmt.Date(f.LastWriteTime) }) { Tag = new Row
                        {
                            Group = g, Path = f.FullName, Size = f.Length, Written = f.LastWriteTimeUtc
                        }, BackColor = g % 2 == 0 ? Ui.Back : Ui.Splitter });
            List.Items.AddRange(items.ToArray());
            List.EndUpdate();
        }

        /// <summary>A row of the grouped list: which group it belongs to and what the scan saw of it.</summary>
        sealed class Row
        {
            public int Group;
            public string Path;
            public long Size;
            public DateTime Written;

            public bool Unchanged
            {
                get
                {
                    var f = new FileInfo(Path);
                    // Reads the disk again on every call. A file that is gone, or whose length or
                    // UTC write time differs from the scan, counts as changed.
                    return f.Exists && f.Length == Size && f.LastWriteTimeUtc == Written;
                }
            }
        }

        private void Delete()
        {
            // Nothing is deleted while a scan is still running, because the rows may be replaced.
            if (Cts != null) return;
            var all = List.Items.Cast<ListViewItem>().ToList();
            var checkedItems = all.Where(r => r.Checked).ToList();
            if (checkedItems.Count == 0) return;
            // Never remove the last copy of a file - especially now that the scan may be a few minutes old
            foreach (var group in checkedItems.Select(r => ((Row)r.Tag).Group).Distinct())
                if (!all.Any(r => !r.Checked && ((Row)r.Tag).Group == group && ((Row)r.Tag).Unchanged))
                {
                    Warn(Lang.T("Groupe ", "Group ") + (group + 1) +
                         Lang.T(" : gardez au moins un exemplaire intact (ou relancez l'analyse).",
                            ": keep at least one intact copy (or scan again)."));
                    return;
                }
            if (checkedItems.Any(r => !((Row)r.Tag).Unchanged))
            {
                Warn(Lang.T("Des fichiers ont changé depuis l'analyse : relancez-la.", "Files changed since the scan: scan again."));
                return;
            }
            Native.ShellDelete(Handle, checkedItems.Select(r => ((Row)r.Tag).Path).ToList(), false);
            // Rows are removed only when their file is really gone, so files the shell did not
            // delete stay listed.
            foreach (var r in checkedItems.Where(r => !File.Exists(((Row)r.Tag).Path)))
                r.Remove();
            // A group left with fewer than two rows no longer holds duplicates, so its last row is
            // removed as well.
            foreach (var group in List.Items.Cast<ListViewItem>().GroupBy(r => ((Row)r.Tag).Group)
                     .Where(g => g.Count() < 2).ToList())
                foreach (var r in group.ToList()) r.Remove();
        }

        /// <summary>A key identifying the file itself (volume + file id), following symbolic links.</summary>
        private static string Identity(string path)
        {
            try
            {
                // The file is opened rather than inspected by path, so a symbolic link gives the
                // key of its target. The share flags let files that other programs have open still
                // be read.
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    FileInformation info;
                    // A failed call or an all-zero index gives null, which means no key is known
                    // for the file.
                    if (!GetFileInformationByHandle(f.SafeFileHandle, out info) ||
                        info.IndexHigh == 0 && info.IndexLow == 0) return null;
                    return info.Volume + ":" + info.IndexHigh + ":" + info.IndexLow;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return null; }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation info);

        /// <summary>
        /// The field order and types must match the Win32 BY_HANDLE_FILE_INFORMATION structure that
        /// GetFileInformationByHandle fills. Only Volume, IndexHigh and IndexLow are read.
        /// </summary>
        private struct FileInformation
        {
            public uint Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME Created;
            public System.Runtime.InteropServices.ComTypes.FILETIME Accessed;
            public System.Runtime.InteropServices.ComTypes.FILETIME Written;
            public uint Volume;
            public uint SizeHigh;
            public uint SizeLow;
            public uint Links;
            public uint IndexHigh;
            public uint IndexLow;
        }
    }
}
