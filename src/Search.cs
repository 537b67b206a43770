/*
 * Turns a typed search string into a query of name words, wildcards, folder, extension, kind, size
 * and date limits, and tests file records against it. FileSearch.Walk turns a directory walk into
 * records. Filter runs the query's cheap Test first, and only reads file contents when content:
 * was given. Content matching reads the text parts of Office and OpenDocument zips, hands some
 * other formats to an optional hook, and otherwise scans the raw bytes in chunks. DiskIndex keeps
 * walked records in a locked list, so a search can take a snapshot while a build is still running.
 * Bad tokens raise FormatException carrying the token as written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Obdara
{
    /// <summary>Query text : bare words, wildcards, plus ext: type: size: dm: content: file: folder: filters
    /// and an optional leading ' to exclude the 'did you mean' matches</summary>
    internal sealed class SearchQuery
    {
        /// <summary>bare words : every one must be part of the name</summary>
        public readonly List<string> Words = new List<string>();
        /// <summary>text a file must contain. Files only</summary>
        public string Content = "";
        /// <summary>predicate on the enclosing folder's name, set by a parent\ prefix</summary>
        public string ParentWord = "";
        /// <summary>
        /// -1 means no bound. Both bounds are inclusive in Test.
        /// </summary>
        public long MinSize = -1, MaxSize = -1;
        /// <summary>
        /// From is inclusive and Until is exclusive, because Test rejects Modified &gt;= Until.
        /// </summary>
        public DateTime? From, Until;
        /// <summary>set by file:, folder: and a leading '</summary>
        public bool FilesOnly, FoldersOnly, ExactOnly;
        public bool Recurse = true;
        /// <summary>
        /// a record must pass each filter. ext: and type: each add one.
        /// </summary>
        public readonly List<Func<FileRec, bool>> Filters = new List<Func<FileRec, bool>>();
        /// <summary>
        /// one predicate per wildcard term. A name must pass every predicate, but any one pattern
        /// of a ;-separated list is enough for that predicate.
        /// </summary>
        readonly List<Func<string, bool>> _wildcards = new List<Func<string, bool>>();

        /// <summary>
        /// extensions without the dot, separated by single spaces, because AddKinds splits on ' '
        /// and adds the dot. ts, bat and cmd appear under two kinds.
        /// </summary>
        static readonly Dictionary<string, string> Kinds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["image"]    = "jpg jpeg png gif bmp tif tiff webp heic avif svg ico raw cr2 nef arw dng psd",
            ["video"]    = "mp4 mkv avi mov wmv webm m4v mpg mpeg ts flv 3gp",
            ["audio"]    = "mp3 flac wav m4a aac ogg opus wma aiff mid",
            ["document"] = "pdf doc docx xls xlsx ppt pptx odt ods odp txt md rtf csv epub",
            ["archive"]  = "zip 7z rar tar gz tgz bz2 xz zst iso cab",
            ["code"]     = "c h cpp hpp cs java js ts py rs go php rb swift kt sh ps1 bat cmd html css json xml yml yaml sql toml ini",
            ["app"]      = "exe msi bat cmd com lnk appx msix",
        };

        /// <summary>
        /// ExactOnly and Recurse are not counted, so a lone ' still leaves the query empty.
        /// </summary>
        public bool IsEmpty =>
            Words.Count == 0 && _wildcards.Count == 0 && Filters.Count == 0 && Content.Length == 0
            && ParentWord.Length == 0 && MinSize < 0 && MaxSize < 0 && From == null && Until == null && !FilesOnly && !FoldersOnly;

        public static SearchQuery Parse(string text, DateTime now)
        {
            var q = new SearchQuery();
            // null is read as an empty query.
            text = (text ?? "").Trim();
            if (text.StartsWith("'"))
            {
                q.ExactOnly = true;
                text = text.Substring(1);
            }
            // a token is a run of non-space characters in which quoted parts may hold spaces, and
            // a quote left open runs to the end. So content:"two words" is one token.
            foreach (Match m in Regex.Matches(text, "(?:[^\\s\"]|\"[^\"]*(?:\"|$))+"))
            {
                var raw = m.Value;
                // quotes are dropped from the value, but the raw token is kept to find the key and
                // to report errors.
                var term = raw.Replace("\"", "");
                var colon = raw.IndexOf(':');
                var quote = raw.IndexOf('"');
                // a key needs at least two characters before the colon, and the colon must come
                // before any quote. So "c:x" and "\"a:b\"" stay names. Because no quote comes
                // before the colon, the colon index taken on raw is also right for term.
                var key = colon > 1 && (quote < 0 || colon < quote) ? term.Substring(0, colon).ToLowerInvariant() : "";
                var v = key.Length > 0 ? term.Substring(colon + 1) : "";
                // an ext:, type:, size: or dm: with no value, or an unknown key like foo:bar,
                // falls to the last branch and becomes a name word with its colon.
                if (key == "ext" && v.Length > 0)
                    q.AddExtensions(v.Split(';', ','));
                else if (key == "type" && v.Length > 0)
                    q.AddKinds(v.Split(';', ','), raw);
                else if (key == "size" && v.Length > 0)
                    q.AddSize(v.ToLowerInvariant(), raw);
                else if (key == "dm" && v.Length > 0)
                    q.AddDate(v.ToLowerInvariant(), now, raw);
                else if (key == "content")
                    q.Content = v;
                else if (key == "file")
                {
                    // with no value, file: only limits the search to files. folder: does the same
                    // for folders.
                    q.FilesOnly = true;
                    q.AddName(v);
                }
                else if (key == "folder")
                {
                    q.FoldersOnly = true;
                    q.AddName(v);
                }
                else
                    q.AddName(term);
            }
            return q;
        }

        void AddName(string t)
        {
            if (t.Length == 0)
                return;
            // text before the last backslash sets the parent folder word, and a later term
            // replaces it. "photos\ete" gives ParentWord "photos" and word "ete". "photos\" sets
            // only the parent.
            var slash = t.LastIndexOf('\\');
            if (slash >= 0)
            {
                ParentWord = t.Substring(0, slash);
                t = t.Substring(slash + 1);
                if (t.Length == 0)
                    return;
            }
            // without * or ?, the term is a plain substring word that Test matches ignoring case
            // and accents.
            if (t.IndexOf('*') < 0 && t.IndexOf('?') < 0)
            {
                Words.Add(t);
                return;
            }
            // Regex.Escape turns * into \* and ? into \?, and these become .* and a single dot,
            // anchored at both ends. "*.jp?" gives ^.*\.jp.$ and matches "a.jpg" but not "a.jpeg".
            var tests = t.Split(';').Where(p => p.Length > 0)
                .Select(p => new Regex("^" + Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase))
                .ToList();
            _wildcards.Add(n => tests.Any(r => r.IsMatch(n)));
        }

        void AddExtensions(IEnumerable<string> list)
        {
            // "*.JPG", ".jpg" and "jpg" all become ".jpg", compared ignoring case. Folders never
            // pass this filter.
            var set = new HashSet<string>(list.Select(e => "." + e.Trim().TrimStart('*', '.')), StringComparer.OrdinalIgnoreCase);
            Filters.Add(f => !f.IsDir && set.Contains(Path.GetExtension(f.Name)));
        }

        void AddKinds(string[] kinds, string raw)
        {
            // folders pass only when "folder" is among the listed kinds. Files pass only by
            // extension.
            var folders = false;
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var k in kinds.Where(k => k.Length > 0))
            {
                if (k.Equals("folder", StringComparison.OrdinalIgnoreCase))
                {
                    folders = true;
                    continue;
                }
                // an unknown kind name stops the whole parse, with the token as the message.
                if (!Kinds.TryGetValue(k, out var exts))
                    throw new FormatException(raw);
                foreach (var e in exts.Split(' '))
                    set.Add("." + e);
            }
            Filters.Add(f => f.IsDir ? folders : set.Contains(Path.GetExtension(f.Name)));
        }

        static long Bytes(string s, string raw)
        {
            // s has already been lowercased by Parse. Either . or , may mark the decimals. k, m
            // and g, with or without b or o, are powers of 1024: "1,5mb" gives 1.5 × 1048576 =
            // 1572864.
            var m = Regex.Match(s, "^(\\d+(?:[.,]\\d+)?)\\s*(k|kb|ko|m|mb|mo|g|gb|go|b|o)?$");
            if (!m.Success)
                throw new FormatException(raw);
            // only the first letter of the unit counts. No unit, b or o means bytes.
            var unit = m.Groups[2].Value.Length > 0 ? m.Groups[2].Value[0] : 'b';
            var n = double.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
            var mult = unit == 'k' ? 1024L : unit == 'm' ? 1048576L : unit == 'g' ? 1073741824L : 1L;
            var b = n * mult;
            // keeping the value at most half of long.MaxValue means the +1 that AddSize adds for
            // ">" cannot overflow.
            if (b > long.MaxValue / 2)
                throw new FormatException(raw);
            // a fraction of a byte is cut off, so "1.5" gives 1.
            return (long)b;
        }

        void AddSize(string v, string raw)
        {
            switch (v)
            {
                // the named bands touch end to end, each minimum being the previous maximum plus
                // one. Any size limit also excludes folders in Test.
                case "empty": MaxSize = 0; return;
                case "tiny": MinSize = 1; MaxSize = 10L << 10; return;
                case "small": MinSize = (10L << 10) + 1; MaxSize = 100L << 10; return;
                case "medium": MinSize = (100L << 10) + 1; MaxSize = 1L << 20; return;
                case "large": MinSize = (1L << 20) + 1; MaxSize = 16L << 20; return;
                case "huge": MinSize = (16L << 20) + 1; MaxSize = 128L << 20; return;
                case "gigantic": MinSize = (128L << 20) + 1; return;
            }
            // a..b is inclusive at both ends. ">=" and "<=" are tested before ">" and "<" so they
            // are not read as ">" followed by "=". Strict bounds move by one byte: ">1kb" gives
            // MinSize 1025, "<1kb" gives MaxSize 1023, and "<0" is held at 0.
            var dots = v.IndexOf("..", StringComparison.Ordinal);
            if (dots >= 0)
            {
                MinSize = Bytes(v.Substring(0, dots), raw);
                MaxSize = Bytes(v.Substring(dots + 2), raw);
            }
            else if (v.StartsWith(">="))
                MinSize = Bytes(v.Substring(2), raw);
            else if (v.StartsWith("<="))
                MaxSize = Bytes(v.Substring(2), raw);
            else if (v.StartsWith(">"))
                MinSize = Bytes(v.Substring(1), raw) + 1;
            else if (v.StartsWith("<"))
                MaxSize = Math.Max(0, Bytes(v.Substring(1), raw) - 1);
            else
                MinSize = MaxSize = Bytes(v, raw);
        }

        /// <summary>half-open [Start, End) interval read from text : 2024, 2024-3 or 2024-3-5</summary>
        static (DateTime Start, DateTime End) Period(string s, string raw)
        {
            // "yyyy" is tried first. Year 9999 is refused because adding a year to it would pass
            // DateTime.MaxValue and throw. "2024-3" gives [2024-03-01, 2024-04-01).
            string[] fmts = { "yyyy", "yyyy-M", "yyyy-M-d" };
            for (var i = 0; i < 3; i++)
                if (DateTime.TryParseExact(s, fmts[i], CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) && d.Year < 9999)
                    return (d, i == 0 ? d.AddYears(1) : i == 1 ? d.AddMonths(1) : d.AddDays(1));
            throw new FormatException(raw);
        }

        void AddDate(string v, DateTime now, string raw)
        {
            var today = now.Date;
            // the Monday of this week. In C#, -(x) % 7 keeps the sign, so Sunday (0) goes back 6
            // days and Wednesday (3) goes back 2.
            var week = today.AddDays(-((int)today.DayOfWeek + 6) % 7);
            switch (v)
            {
                // these set only From, so times after now also match. Only yesterday closes the
                // range.
                case "today": case "aujourdhui": From = today; return;
                case "yesterday": case "hier": From = today.AddDays(-1); Until = today; return;
                case "week": case "thisweek": case "semaine": From = week; return;
                case "month": case "thismonth": case "mois": From = new DateTime(today.Year, today.Month, 1); return;
                case "annee": case "year": case "thisyear": From = new DateTime(today.Year, 1, 1); return;
            }
            // counted back from the current time, not from midnight: "5h" is 5 hours, "3d" or "3j"
            // is 3 days, and "2w" is 14 days.
            var last = Regex.Match(v, "^(\\d{1,4})([hdwj])$");
            if (last.Success)
            {
                var n = int.Parse(last.Groups[1].Value);
                var unit = last.Groups[2].Value[0];
                From = unit == 'h' ? now.AddHours(-n) : now.AddDays(unit == 'w' ? -7 * n : -n);
                return;
            }
            // bounds come from whole periods: ">2024" sets From to 2025-01-01, "<2024" sets Until
            // to 2024-01-01, and "2023..2024" gives [2023-01-01, 2025-01-01).
            var dots = v.IndexOf("..", StringComparison.Ordinal);
            if (dots >= 0)
            {
                From = Period(v.Substring(0, dots), raw).Start;
                Until = Period(v.Substring(dots + 2), raw).End;
            }
            else if (v.StartsWith(">="))
                From = Period(v.Substring(2), raw).Start;
            else if (v.StartsWith("<="))
                Until = Period(v.Substring(2), raw).End;
            else if (v.StartsWith(">"))
                From = Period(v.Substring(1), raw).End;
            else if (v.StartsWith("<"))
                Until = Period(v.Substring(1), raw).Start;
            else
            {
                var (start, end) = Period(v, raw);
                From = start;
                Until = end;
            }
        }

        /// <summary>cheap checks only : contents are not read here</summary>
        public SearchMatch Test(FileRec f)
        {
            // folders carry no content or size here, so any content or size limit excludes them.
            if ((FilesOnly || Content.Length > 0 || MinSize >= 0 || MaxSize >= 0) && f.IsDir)
                return SearchMatch.No;
            if (FoldersOnly && !f.IsDir)
                return SearchMatch.No;
            if (MinSize >= 0 && f.Size < MinSize || MaxSize >= 0 && f.Size > MaxSize)
                return SearchMatch.No;
            if (From != null && f.Modified < From || Until != null && f.Modified >= Until)
                return SearchMatch.No;
            // the name of the folder that holds the record, with trailing separators trimmed
            // first, so "C:\photos\" gives "photos".
            if (ParentWord.Length > 0 && !Has(Path.GetFileName(f.Dir.TrimEnd('\\', '/')), ParentWord))
                return SearchMatch.No;
            if (_wildcards.Any(w => !w(f.Name)) || Filters.Any(x => !x(f)))
                return SearchMatch.No;
            // a word found as a substring keeps the result Exact. A word found only as scattered
            // letters in order makes it Similar, e.g. "isou" in "Paris.sou". Words under three
            // letters, or a leading ', get no such fallback.
            var best = SearchMatch.Exact;
            foreach (var word in Words)
            {
                if (Has(f.Name, word))
                    continue;
                if (ExactOnly || word.Length < 3 || !InOrder(f.Name, word))
                    return SearchMatch.No;
                best = SearchMatch.Similar;
            }
            return best;
        }

        /// <summary>case and accents ignored : 'resume' finds 'Résumé'</summary>
        static bool Has(string s, string part) =>
            CultureInfo.CurrentCulture.CompareInfo.IndexOf(s, part, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;

        /// <summary>every letter of the word, in order, with gaps allowed : 'isou' as in 'Paris.sou'</summary>
        static bool InOrder(string s, string letters)
        {
            // letters are taken greedily, left to right, which finds a subsequence whenever one
            // exists. Unlike Has, accents are not ignored here.
            var i = 0;
            foreach (var ch in s)
                if (i < letters.Length && char.ToLowerInvariant(ch) == char.ToLowerInvariant(letters[i]))
                    i++;
            return i == letters.Length;
        }
    }

    internal static class FileSearch
    {
        /// <summary>
        /// lazy: records are built only as the caller enumerates. A file that cannot be read into a
        /// record is skipped without adding to errors.
        /// </summary>
        public static IEnumerable<FileRec> Walk(string root, bool recurse, ICollection<string> errors, CancellationToken ct)
        {
            foreach (var f in FileWalk.All(root, recurse, errors, ct))
            {
                FileRec r;
                try
                {
                    r = FileRec.From(f, Path.GetDirectoryName(f.FullName));
                }
                catch (Exception x) when (x is IOException || x is UnauthorizedAccessException || x is ArgumentException)
                {
                    continue;
                }
                yield return r;
            }
        }

        /// <summary>
        /// lazy, with cancellation checked for each record. Contents are read only for records that
        /// already passed Test. Cloud records are skipped instead of read when content is asked
        /// for. A read failure is logged as "path : message" when errors is given, and the file is
        /// dropped.
        /// </summary>
        public static IEnumerable<(FileRec File, SearchMatch Match)> Filter(
            IEnumerable<FileRec> source, SearchQuery q, ICollection<string> errors, CancellationToken ct)
        {
            foreach (var f in source)
            {
                ct.ThrowIfCancellationRequested();
                var m = q.Test(f);
                if (m == SearchMatch.No)
                    continue;
                if (q.Content.Length > 0)
                {
                    if (f.Cloud)
                        continue;
                    try
                    {
                        if (!Contains(f.FullPath, q.Content, ct))
                            continue;
                    }
                    catch (Exception x) when (x is IOException || x is UnauthorizedAccessException || x is InvalidDataException)
                    {
                        errors?.Add(f.FullPath + " : " + x.Message);
                        continue;
                    }
                }
                yield return (f, m);
            }
        }

        /// <summary>optional reader for the formats that are no zip ; `null` sends to the plain scan below</summary>
        public static Func<string, string, CancellationToken, bool?> SystemFilter;

        /// <summary>The text of a Word, Excel, PowerPoint or OpenDocument file is in a few XML parts of its zip</summary>
        static bool InOffice(string path, string text, CancellationToken ct)
        {
            // the sharing flags let the file open even while another program holds it for writing
            // or deleting.
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var z = new ZipArchive(s, ZipArchiveMode.Read);
            foreach (var e in z.Entries)
            {
                ct.ThrowIfCancellationRequested();
                var name = e.FullName;
                // only the main text parts are searched: content.xml for OpenDocument, the Word
                // body, Excel's shared strings and each PowerPoint slide. Headers, notes and
                // comments are not.
                if (name != "content.xml" && name != "word/document.xml" && name != "xl/sharedStrings.xml"
                    && !(name.StartsWith("ppt/slides/slide") && name.EndsWith(".xml")))
                    continue;
                // bounded read : at most 32 MB of characters per part
                char[] buf = new char[Math.Min(32L << 20, e.Length + 1)];
                int n = 0, k;
                using var r = new StreamReader(e.Open(), Encoding.UTF8);
                // the buffer is sized from the part's uncompressed length up to the cap, so a
                // larger part is searched only up to 32 MB of characters.
                while (n < buf.Length && (k = r.Read(buf, n, buf.Length - n)) > 0)
                    n += k;
                // Closing paragraph, shared-string and cell tags, and tab, break and space
                // elements become a space before the other tags are dropped:
                // "<w:p>ab</w:p><w:p>cd</w:p>" gives "ab cd " and not "abcd". HtmlDecode then
                // turns entities like &amp; back into characters.
                var xml = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(
                    new string(buf, 0, n), @"</(w:p|a:p|si|text:p|table:table-cell)>|<(w:tab|w:br|text:s)\b[^>]*>", " "), "<[^>]*>", ""));
                // current-culture comparison ignoring case, where Scan compares ordinally.
                if (xml.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>The bytes as UTF-8, then as Latin-1 when the text has characters beyond ASCII. Pieces as they are read</summary>
        public static bool Contains(string path, string text, CancellationToken ct = default)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            // a damaged zip raises InvalidDataException, which Filter logs.
            if (ext is ".docx" or ".docm" or ".xlsx" or ".xlsm" or ".pptx" or ".odt" or ".ods" or ".odp")
                return InOffice(path, text, ct);
            // the formats that are no zip go to the system filter when there is one
            if (ext is ".pdf" or ".doc" or ".xls" or ".ppt" or ".msg" && SystemFilter?.Invoke(path, text, ct) is { } hit)
                return hit;
            // ASCII reads the same in UTF-8 and Latin-1 (code page 28591), so the second pass is
            // made only when the text has other characters. A byte-order mark in the file
            // overrides the encoding in both passes.
            if (Scan(path, text, Encoding.UTF8, ct))
                return true;
            return text.Any(c => c > 127) && Scan(path, text, Encoding.GetEncoding(28591), ct);
        }

        static bool Scan(string path, string text, Encoding enc, CancellationToken ct)
        {
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var r = new StreamReader(s, enc, detectEncodingFromByteOrderMarks: true);
            // the carried tail is text.Length - 1 characters. A buffer of at least twice the text
            // length therefore always leaves room for a read after it.
            var buf = new char[Math.Max(64 * 1024, text.Length * 2)];
            int n = 0, k;
            // each chunk is the carried tail plus the newly read characters. A match cut between
            // two reads is still found: with text "abc", a read ending "ab" followed by one
            // starting "c" gives "abc".
            while ((k = r.Read(buf, n, buf.Length - n)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                var chunk = new string(buf, 0, n + k);
                if (chunk.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                // a match across a read is about text.Length long, and shorter than text.Length either side of it
                n = Math.Min(text.Length - 1, chunk.Length);
                chunk.CopyTo(chunk.Length - n, buf, 0, n);
            }
            return false;
        }
    }

    /// <summary>Every file under the given roots, kept in memory between searches</summary>
    internal sealed class DiskIndex
    {
        public DateTime Built;
        public volatile bool Complete;
        /// <summary>
        /// locks the same list that Build fills.
        /// </summary>
        public int Count { get { lock (_files) return _files.Count; } }

        readonly List<FileRec> _files = new List<FileRec>();

        /// <summary>
        /// lazy: nothing is cleared until enumeration starts. Each record is added before it is
        /// yielded, so a snapshot taken meanwhile includes it. If the caller stops early or
        /// cancellation is raised, Complete stays false and Built keeps its last value.
        /// </summary>
        public IEnumerable<FileRec> Build(IEnumerable<string> roots, ICollection<string> errors, CancellationToken ct)
        {
            lock (_files)
                _files.Clear();
            Complete = false;
            foreach (var root in roots)
                foreach (var f in FileSearch.Walk(root, true, errors, ct))
                {
                    lock (_files)
                        _files.Add(f);
                    yield return f;
                }
            Built = DateTime.Now;
            Complete = true;
        }

        /// <summary>a copy, so the build can go on while it is read</summary>
        public FileRec[] Snapshot() { lock (_files) return _files.ToArray(); }
    }
}
