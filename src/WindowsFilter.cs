/*
 * Searches a file's text through the Windows IFilter interface loaded by query.dll. Contains
 * initializes the filter, walks its chunks, and reads the text chunks in UTF-16 buffers of 8192
 * characters. Each buffer is searched together with the end of the previous text, so a match that
 * spans a chunk or buffer boundary is still found. Contains returns true on a match, false at the
 * end of the chunks, and null when no filter loads or a call fails. Cancellation is rethrown, and
 * the native buffer and COM object are released on every path.
 */
using System;
using System.Runtime.InteropServices;

namespace Obdara
{
    // Lecture du contenu via les IFilter de Windows : query.dll choisit
    // lui-même le filtre d'après le type du fichier. Permet de chercher du
    // texte dans des fichiers binaires (.pdf, .docx...) sans rien installer.
    internal static class WindowsFilter
    {
        [DllImport("query.dll", CharSet = CharSet.Unicode)]
        static extern int LoadIFilter(string path, IntPtr outer, [MarshalAs(UnmanagedType.IUnknown)] out object filter);

        [StructLayout(LayoutKind.Sequential)]
        struct StatChunk
        {
            public uint Id;
            public int BreakType, Flags;
            public uint Locale;
            public Guid PropertySet;
            public uint PropertyKind;
            public IntPtr Property;
            public uint SourceId, SourceStart, SourceLength;
        }

        [ComImport, Guid("89BCB740-6119-101A-BCB7-00DD010655AF")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IFilter
        {
            [PreserveSig] int Init(uint flags, uint count, IntPtr attributes, out uint filterFlags);
            [PreserveSig] int GetChunk(out StatChunk chunk);
            [PreserveSig] int GetText(ref uint length, IntPtr buffer);
        }

        const uint FILTER_INIT_CANON_PARAGRAPHS = 0x1;
        const uint FILTER_INIT_HARD_LINE_BREAKS = 0x2;
        const uint FILTER_INIT_CANON_HYPHENS = 0x4;
        const uint FILTER_INIT_CANON_SPACES = 0x8;
        const uint FILTER_INIT_APPLY_INDEX_ATTRIBUTES = 0x10;
        const int CHUNK_TEXT = 1;
        const int FILTER_E_END_OF_CHUNKS = unchecked((int)0x80041700);
        const int FILTER_S_LAST_TEXT = 0x00041709;

        // Texte trouvé / rien trouvé / impossible (aucun filtre connaissant ce type).
        public static bool? Contains(string path, string text, System.Threading.CancellationToken ct)
        {
            object filter = null;
            IntPtr buf = IntPtr.Zero;
            try
            {
                if (LoadIFilter(path, IntPtr.Zero, out filter) != 0) return null;
                var f = filter as IFilter;
                if (f == null) return null;
                uint flags;
                if (f.Init(FILTER_INIT_CANON_PARAGRAPHS | FILTER_INIT_HARD_LINE_BREAKS | FILTER_INIT_CANON_HYPHENS
                           | FILTER_INIT_CANON_SPACES | FILTER_INIT_APPLY_INDEX_ATTRIBUTES,
                           0, IntPtr.Zero, out flags) != 0)
                    return null;
                const int BUF_CHARS = 8192;
                // The buffer size is in bytes, two per UTF-16 character.
                buf = Marshal.AllocCoTaskMem(BUF_CHARS * 2);
                string tail = ""; // queue du chunk précédent : le texte peut chevaucher deux chunks
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    StatChunk c;
                    int hr = f.GetChunk(out c);
                    if (hr == FILTER_E_END_OF_CHUNKS) return false;
                    if (hr != 0) return null;
                    // Chunks without the text flag carry properties and are skipped.
                    if ((c.Flags & CHUNK_TEXT) == 0) continue; // ignorer les morceaux de propriétés
                    if (c.BreakType != 0) tail += " "; // la frontière de chunk masque souvent un espace
                    while (true)
                    {
                        uint len = BUF_CHARS;
                        // len goes in as the capacity in characters and comes back as the number
                        // written. A negative result ends this chunk's text.
                        int r = f.GetText(ref len, buf);
                        if (r < 0 && r != FILTER_S_LAST_TEXT) break;
                        if (len == 0) break;
                        // The tail is searched together with the new text using current-culture,
                        // case-insensitive comparison.
                        string joined = tail + Marshal.PtrToStringUni(buf, (int)Math.Min(len, BUF_CHARS)).TrimEnd('\0');
                        if (joined.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0)
                            return true;
                        // The tail keeps the last text.Length characters. Example with "hello":
                        // "...say hel" leaves "y hel", and the next buffer "lo world" gives "y
                        // hello world", which matches.
                        tail = joined.Substring(Math.Max(0, joined.Length - text.Length));
                        if (r == FILTER_S_LAST_TEXT) break;
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { return null; }
            finally
            {
                if (buf != IntPtr.Zero) Marshal.FreeCoTaskMem(buf);
                if (filter != null) Marshal.ReleaseComObject(filter);
            }
        }
    }
}
