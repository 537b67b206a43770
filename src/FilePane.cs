using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Obdara
{
    sealed class FilePane : UserControl
    {
        public static bool ShowHidden, AutoSizes;
        public event Action<FilePane> Activated, PathChanged;
        public Func<FilePane> OtherPane;
        public TransferQueue Queue;
        public string CurrentPath => throw new NotImplementedException();
        public bool IsThisPC => throw new NotImplementedException();
        public bool IsArchive => throw new NotImplementedException();
        public bool IsHome => throw new NotImplementedException();
        public bool IsActive { set { } }
        public bool IsEditing => throw new NotImplementedException();
        public bool InContent => throw new NotImplementedException();
        public bool InSession => throw new NotImplementedException();
        public bool HasSession => throw new NotImplementedException();
        public string SessionTitle => throw new NotImplementedException();
        public Entry CursorEntry => throw new NotImplementedException();
        public ListView List => throw new NotImplementedException();
        public string ColumnWidths, ColumnOrder;
        public int FontSize;
        public bool ThumbnailView;
        public int SortColumn => throw new NotImplementedException();
        public bool SortAscending => throw new NotImplementedException();
        public void Navigate(string path, bool history, string select = null) { Activated?.Invoke(this); PathChanged?.Invoke(this); }
        public void Reload(bool force) { }
        public void FocusList() { }
        public void SetSort(int column, bool ascending) { }
        public void SortTo(int column, bool ascending) { }
        public void BeginRename() { }
        public void NewFolder() { }
        public void ComputeSizes(bool force) { }
        public void ComputeChecksums(string algo) { }
        public void RefreshSizesDisplay() { }
        public void CopyToClipboard(bool cut) { }
        public void Paste() { }
        public void DeleteSelected(bool permanent) { }
        public void ShowProperties() { }
        public void SelectAll() { }
        public void InvertSelection() { }
        public List<Entry> SelectedEntries() => throw new NotImplementedException();
        public List<Entry> SelectionOrFiles() => throw new NotImplementedException();
        public IEnumerable<string> SelectedPaths() => throw new NotImplementedException();
        public List<string> MaterializeSelection() => throw new NotImplementedException();
        public void ShowSession(string title, Control view, Action focus, Action close) { }
        public void CloseSession() { }
    }
}
