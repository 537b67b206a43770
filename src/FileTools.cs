/*
 * Renames files and folders in batches, compares two folder trees, computes checksums and finds
 * duplicate files. For a batch rename, Preview builds each new name from a mask, then applies
 * find-and-replace and a case change, then flags invalid, duplicate or already existing names.
 * Apply refuses a list with any flagged item and moves the rest through temporary names, rolling
 * back on failure. FileWalk and FolderCompare.Hash are shared: Duplicates walks the roots with
 * FileWalk and groups files by size, then by a hash of the first 64 KiB, then by a full hash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace Obdara
{
	// ---------------------------------------------------------------
	//  BatchRename
	// ---------------------------------------------------------------
	internal static class BatchRename
	{
		/// <summary>
		/// Apply puts this in front of a GUID to build the temporary name used in the first of its
		/// two move passes.
		/// </summary>
		const string TempPrefix = "~s3b";

		/// <summary>
		/// Sets NewName and Error on each item in list order. The error codes are "regex", "name",
		/// "duplicate" and "exists". The counter advances for every item, including those that
		/// later fail.
		/// </summary>
		public static void Preview(IList<RenameItem> items, RenameRule r)
		{
			Regex re = null;
			bool reFailed = false;
			// An empty Find leaves re null, so the find-and-replace step is skipped.
			if (r.Find.Length > 0)
			{
				try
				{
					// In literal mode the search text is escaped. The one-second timeout makes a
					// slow match throw RegexMatchTimeoutException, which is caught per item below.
					re = new Regex(r.UseRegex ? r.Find : Regex.Escape(r.Find), r.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None, TimeSpan.FromSeconds(1));
				}
				catch (ArgumentException) { reFailed = true; }
			}
			long ctr = r.Start;
			foreach (var it in items)
			{
				// Clears any error from an earlier preview so that each run starts fresh.
				it.Error = null;
				// -- Numbering --
				string baseN = it.IsDir ? it.OldName : Path.GetFileNameWithoutExtension(it.OldName);
				// Folders have no extension. For "report.tar.gz" the base is "report.tar" and ext
				// is "gz", without the dot.
				string ext = it.IsDir ? "" : Path.GetExtension(it.OldName).TrimStart('.');
				string nn = Expand(r.Mask, baseN, ext, ctr, r.Digits, it.Modified);
				string ne = it.IsDir ? "" : Expand(r.ExtMask, baseN, ext, ctr, r.Digits, it.Modified);
				// With Start 1 and Step 2, the items get counters 1, 3, 5 and so on.
				ctr += r.Step;
				// -- Find and replace --
				try
				{
					if (re != null)
					{
						// In literal mode "$" is doubled, so a replacement such as "$1" is
						// inserted as typed rather than read as a group reference.
						string rep = r.UseRegex ? r.Replace : r.Replace.Replace("$", "$$");
						if (r.WholeName) { nn = re.Replace(ne.Length > 0 ? nn + "." + ne : nn, rep); ne = ""; }
						else nn = re.Replace(nn, rep);
					}
				}
				catch (RegexMatchTimeoutException) { it.Error = "regex"; }
				string nm = ne.Length > 0 ? nn + "." + ne : nn;
				switch (r.Case)
				{
					// Case 1 is lower and 2 is upper. 3 lowercases first because ToTitleCase
					// leaves all-caps words alone: "MY FILE" becomes "My File". Any other value
					// keeps the name as built.
					case 1: nm = nm.ToLower(); break;
					case 2: nm = nm.ToUpper(); break;
					case 3: nm = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(nm.ToLower()); break;
				}
				it.NewName = nm;
				// A pattern that failed to compile marks every item, and each one keeps its old
				// name.
				if (reFailed) { it.NewName = it.OldName; it.Error = "regex"; }
				else if (it.Error == null && !ValidName(nm)) it.Error = "name";
			}

			// -- Duplicates --
			foreach (var g in items.Where((it) => it.Error == null).GroupBy((it) => it.Target, StringComparer.OrdinalIgnoreCase).Where((g) => g.Count() > 1))
				foreach (var it in g) it.Error = "duplicate";

			// -- Existing names --
			var transit = new HashSet<string>(items.Where((it) => it.Changed && it.Error == null).Select((it) => it.Path), StringComparer.OrdinalIgnoreCase);
			// A name that another changed item in this batch is leaving does not count as taken,
			// because Apply moves every item to a temporary name before placing any at its target.
			foreach (var it in items)
				if (it.Error == null && it.Changed && !transit.Contains(it.Target) && (File.Exists(it.Target) || Directory.Exists(it.Target)))
					it.Error = "exists";
		}

		/// <summary>
		/// Replaces [N] with the base name, [E] with the extension, [C] with the counter and [D]
		/// with the modified date; the tokens are case-sensitive and other bracketed text stays.
		/// Counter 7 with 3 digits gives "007"; a longer counter is not cut.
		/// </summary>
		static string Expand(string mask, string name, string ext, long counter, int digits, DateTime date)
		{
			return Regex.Replace(mask, @"\[[NECD]\]", (m) => {
				switch (m.Value[1])
				{
					case 'N': return name;
					case 'E': return ext;
					case 'C': return counter.ToString().PadLeft(Math.Max(1, digits), '0');
					// Only [D] reaches this branch, since the pattern allows just four letters.
					default: return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
				}
			});
		}

		/// <summary>
		/// Keeps Windows naming rules: a length of 1 to 255, no reserved or control characters, and
		/// no trailing dot or space. Device names are refused alone or with an extension, so
		/// "nul.txt" fails while "CONSOLE" passes.
		/// </summary>
		static bool ValidName(string n)
		{
			return n.Length > 0 && n.Length <= 255
				&& n.IndexOfAny(new char[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) < 0
				&& !n.Any(char.IsControl)
				&& !n.EndsWith(".") && !n.EndsWith(" ")
				&& !Regex.IsMatch(n, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)", RegexOptions.IgnoreCase);
		}

		/// <summary>
		/// Returns how many items were renamed; unchanged items are not touched.
		/// </summary>
		public static int Apply(IList<RenameItem> items)
		{
			if (items.Any((i) => i.Error != null)) throw new InvalidOperationException("preview has errors");
			var pend = items.Where((i) => i.Changed).ToList();
			var done = new List<(string from, string to, bool dir)>();
			try
			{
				// Going through temporary names lets two items swap their names.
				var temps = pend.Select((i) => Path.Combine(Path.GetDirectoryName(i.Path), TempPrefix + Guid.NewGuid().ToString("N"))).ToList();
				// Renaming a→b and b→a: a→temp1 and b→temp2 here, then temp1→b and temp2→a in the
				// next loop.
				for (int k = 0; k < pend.Count; k++) Move(pend[k].Path, temps[k], pend[k].IsDir, done);
				for (int k = 0; k < pend.Count; k++) Move(temps[k], pend[k].Target, pend[k].IsDir, done);
			}
			catch
			{
				// Undoes the logged moves newest first, so temporary names return to their
				// originals before anything earlier is restored. The exception is then rethrown.
				for (int k = done.Count - 1; k >= 0; k--)
					try
					{
						if (done[k].dir) Directory.Move(done[k].to, done[k].from);
						else File.Move(done[k].to, done[k].from);
					}
					catch { } // The rollback is best effort.
				throw;
			}
			return pend.Count;
		}

		static void Move(string from, string to, bool dir, List<(string from, string to, bool dir)> log)
		{
			if (dir) Directory.Move(from, to); else File.Move(from, to);
			// A move is logged only after it succeeds, so rollback never tries to undo the move
			// that failed.
			log.Add((from, to, dir));
		}
	}

	// ---------------------------------------------------------------
	//  File walk
	// ---------------------------------------------------------------
	internal static class FileWalk
	{
		// Values that .NET Framework's FileAttributes lacks
		const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
		const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

		/// <summary>
		/// Offline or recall-on-access attributes mark a file whose data may not be local;
		/// comparison and duplicate search skip hashing such files.
		/// </summary>
		public static bool IsCloud(FileSystemInfo f) { return (f.Attributes & (FileAttributes.Offline | RecallOnDataAccess | RecallOnOpen)) != 0; }
		/// <summary>
		/// Reparse points cover junctions and symbolic links.
		/// </summary>
		public static bool IsLink(FileSystemInfo f) { return (f.Attributes & FileAttributes.ReparsePoint) != 0; }

		// Yields both DirectoryInfo and FileInfo
		public static IEnumerable<FileSystemInfo> All(string root, bool recurse, ICollection<string> errors, CancellationToken ct)
		{
			// Depth-first with a stack; the root itself is not yielded, and entries come out
			// lazily in listing order, one directory at a time.
			var q = new Stack<DirectoryInfo>();
			q.Push(new DirectoryInfo(root));
			while (q.Count > 0)
			{
				ct.ThrowIfCancellationRequested();
				var d = q.Pop();
				FileSystemInfo[] infos;
				try { infos = d.GetFileSystemInfos(); }
				catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Security.SecurityException)
				{
					// A folder that can't be read is skipped; it doesn't stop the whole walk.
					if (errors != null) errors.Add(d.FullName + " : " + e.Message);
					continue;
				}
				foreach (var info in infos)
				{
					if (recurse)
					{
						var sub = info as DirectoryInfo;
						// Linked folders are yielded but never entered, so a link loop cannot make
						// the walk run forever.
						if (sub != null && !IsLink(sub)) q.Push(sub);
					}
					yield return info;
				}
			}
		}
	}

	// ---------------------------------------------------------------
	//  Folder comparison
	// ---------------------------------------------------------------
	internal sealed class DiffItem
	{
		/// <summary>
		/// Path relative to both roots, shared by the two sides.
		/// </summary>
		public string Relative;
		public FileSystemInfo Left, Right;
		public DiffStatus Status;
		/// <summary>
		/// Uses whichever side exists, so items found on only one side still report their kind.
		/// </summary>
		public bool IsDir { get { var f = Left ?? Right; return f is DirectoryInfo; } }
		/// <summary>
		/// True when one side is a file and the other a folder with the same name.
		/// </summary>
		public bool TypeClash { get { return Left != null && Right != null && Left.GetType() != Right.GetType(); } }
	}

	internal static class FolderCompare
	{
		/// <summary>
		/// Pairs entries level by level, matching names without regard to case. A folder present on
		/// both sides is only descended into and never added; a folder on one side is reported
		/// without descending. The result is sorted by relative path.
		/// </summary>
		public static List<DiffItem> Run(string left, string right, bool recurse, bool byContent, ICollection<string> errors, CancellationToken ct)
		{
			var result = new List<DiffItem>();
			var q = new Stack<string>();
			q.Push("");
			while (q.Count > 0)
			{
				ct.ThrowIfCancellationRequested();
				var rel = q.Pop();
				var l = List(Path.Combine(left, rel), errors);
				var r = List(Path.Combine(right, rel), errors);
				// If either side of a level can't be listed, that whole level is skipped; the
				// error is recorded by List.
				if (l == null || r == null) continue;

				foreach (var name in l.Keys.Union(r.Keys, StringComparer.OrdinalIgnoreCase))
				{
					FileSystemInfo a, b;
					l.TryGetValue(name, out a);
					r.TryGetValue(name, out b);
					var it = new DiffItem { Relative = Path.Combine(rel, name), Left = a, Right = b };
					if (a == null) { it.Status = DiffStatus.OnlyRight; }
					else if (b == null) { it.Status = DiffStatus.OnlyLeft; }
					else if (it.TypeClash) { it.Status = DiffStatus.Different; }
					else if (a is DirectoryInfo)
					{
						if (recurse && !FileWalk.IsLink(a) && !FileWalk.IsLink(b))
							q.Push(it.Relative);
						continue;
					}
					else
					{
						try { it.Status = Status((FileInfo)a, (FileInfo)b, byContent, ct); }
						catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
						{
							if (errors != null) errors.Add(it.Relative + " : " + e.Message);
							continue;
						}
					}
					result.Add(it);
				}
			}
			return result.OrderBy(i => i.Relative, StringComparer.CurrentCultureIgnoreCase).ToList();
		}

		static Dictionary<string, FileSystemInfo> List(string dir, ICollection<string> errors)
		{
			try
			{
				var d = new DirectoryInfo(dir);
				// ToDictionary throws ArgumentException when two names differ only in case. That
				// exception is caught below, so such a folder is reported as an error.
				return d.GetFileSystemInfos().ToDictionary((f) => f.Name, StringComparer.OrdinalIgnoreCase);
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
			{
				if (errors != null) errors.Add(dir + " : " + e.Message);
				return null;
			}
		}

		/// <summary>
		/// Equal sizes with times 1 s apart give Same when not comparing by content. A 10 s gap
		/// with the left side later gives LeftNewer. Equal sizes within 2 s but with different
		/// hashes give Different.
		/// </summary>
		static DiffStatus Status(FileInfo a, FileInfo b, bool byContent, CancellationToken ct)
		{
			double dt = (a.LastWriteTimeUtc - b.LastWriteTimeUtc).TotalSeconds;
			bool sameTime = Math.Abs(dt) <= 2; // FAT32 keeps times to 2 s
			if (a.Length == b.Length && (byContent
				? (!FileWalk.IsCloud(a) && !FileWalk.IsCloud(b) && Hash(a.FullName, long.MaxValue, ct) == Hash(b.FullName, long.MaxValue, ct))
				: sameTime))
				return DiffStatus.Same;
			// When content differs or can't be hashed because a file is cloud-only, the timestamp
			// picks the newer side.
			if (!sameTime) return dt > 0 ? DiffStatus.LeftNewer : DiffStatus.RightNewer;
			return DiffStatus.Different;
		}

		// SHA-256 of the first limit bytes
		public static string Hash(string path, long limit, CancellationToken ct)
		{
			using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan))
			using (var h = SHA256.Create())
			{
				var buf = new byte[1 << 16];
				int n;
				// Reads no more than limit bytes; long.MaxValue hashes the whole file.
				while (limit > 0 && (n = fs.Read(buf, 0, (int)Math.Min(buf.Length, limit))) > 0)
				{
					ct.ThrowIfCancellationRequested();
					h.TransformBlock(buf, 0, n, null, 0);
					limit -= n;
				}
				h.TransformFinalBlock(buf, 0, 0);
				// Gives uppercase hex with dashes, which is fine for the equality tests it serves.
				return BitConverter.ToString(h.Hash);
			}
		}
	}

	// ---------------------------------------------------------------
	//  MD5 / SHA-256
	// ---------------------------------------------------------------
	internal static class Checksum
	{
		/// <summary>
		/// Reads the file once and feeds each chunk to both hashes. progress gets the byte count of
		/// each chunk.
		/// </summary>
		public static void Compute(string path, CancellationToken ct, out string md5, out string sha256, Action<int> progress = null)
		{
			using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan))
			using (var m = MD5.Create())
			using (var h = SHA256.Create())
			{
				var buf = new byte[1 << 16];
				for (int n; (n = fs.Read(buf, 0, buf.Length)) > 0; )
				{
					ct.ThrowIfCancellationRequested();
					if (progress != null) progress(n);
					m.TransformBlock(buf, 0, n, null, 0);
					h.TransformBlock(buf, 0, n, null, 0);
				}
				m.TransformFinalBlock(buf, 0, 0);
				h.TransformFinalBlock(buf, 0, 0);
				md5 = Hex(m.Hash);
				sha256 = Hex(h.Hash);
			}
		}

		/// <summary>
		/// Lowercase hex with no separators, the form Normalize produces.
		/// </summary>
		static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }

		public static string Normalize(string s)
		{
			// "AB:CD ef" becomes "abcdef", so pasted hashes with spaces, colons or hyphens still
			// compare.
			return new string((s ?? "").Where((c) => !char.IsWhiteSpace(c) && c != ':' && c != '-').ToArray()).ToLowerInvariant();
		}

		/// <summary>
		/// Returns the name of the algorithm whose digest equals the expected text, or null when it
		/// is blank or matches neither.
		/// </summary>
		public static string Matches(string expected, string md5, string sha256)
		{
			string e = Normalize(expected);
			if (e.Length == 0) return null;
			if (e == md5) return "MD5";
			if (e == sha256) return "SHA-256";
			return null;
		}
	}

	// ---------------------------------------------------------------
	//  Duplicate files
	// ---------------------------------------------------------------
	internal static class Duplicates
	{
		/// <summary>
		/// Links, cloud-only and empty files are skipped, and seen counts a path once when roots
		/// overlap. Largest sizes come first.
		/// </summary>
		public static List<List<FileInfo>> Find(IEnumerable<string> roots, Func<string, string> identity, ICollection<string> errors, Action<string> progress, CancellationToken ct)
		{
			var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var files = new List<FileInfo>();
			foreach (var root in roots)
				foreach (var f in FileWalk.All(root, true, errors, ct).OfType<FileInfo>())
					if (!FileWalk.IsLink(f) && !FileWalk.IsCloud(f) && f.Length > 0 && seen.Add(f.FullName))
						files.Add(f);

			var result = new List<List<FileInfo>>();
			foreach (var bySize in files.GroupBy((f) => f.Length).Where((g) => g.Count() > 1).OrderByDescending((g) => g.Key))
			{
				foreach (var small in Split(bySize, 1 << 16, errors, progress, ct))
				{
					// A file of 64 KiB or less was fully hashed by the first split. Two 100 KB
					// files with the same head are hashed again in full.
					foreach (var group in bySize.Key <= (1 << 16) ? new[] { small } : Split(small, long.MaxValue, errors, progress, ct))
					{
						// Files with the same identity count once.
						var g = identity == null ? group : group.GroupBy((f) => identity(f.FullName) ?? f.FullName, StringComparer.OrdinalIgnoreCase).Select((x) => x.First()).ToList();
						// Only groups with two or more distinct identities are kept; a null
						// identity falls back to the full path.
						if (g.Count > 1) result.Add(g.OrderBy((f) => f.FullName, StringComparer.CurrentCultureIgnoreCase).ToList());
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Groups the files by hash and returns only groups with two or more members. Unreadable
		/// files are dropped after their error is recorded.
		/// </summary>
		static IEnumerable<List<FileInfo>> Split(IEnumerable<FileInfo> files, long limit, ICollection<string> errors, Action<string> progress, CancellationToken ct)
		{
			var byHead = new Dictionary<string, List<FileInfo>>();
			foreach (var f in files)
			{
				if (progress != null) progress(f.FullName);
				try
				{
					var h = FolderCompare.Hash(f.FullName, limit, ct);
					List<FileInfo> g;
					if (!byHead.TryGetValue(h, out g)) byHead[h] = g = new List<FileInfo>();
					g.Add(f);
				}
				catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
				{
					if (errors != null) errors.Add(f.FullName + " : " + e.Message);
				}
			}
			return byHead.Values.Where((l) => l.Count > 1);
		}
	}

	// ---------------------------------------------------------------
	//  Media track information
	// ---------------------------------------------------------------
	sealed class MediaTrack
	{
		public char Kind;
		public int Width, Height;
		public int Channels, SampleRate, Bits;
		public double Fps;
		public long Bitrate;
		/// <summary>
		/// Codec and Language start empty, not null.
		/// </summary>
		public string Codec = "", Language = "";
	}
}
