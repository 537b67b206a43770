/*
 * Identifies a media file's container from its first bytes and fills in duration, bitrate, ID3
 * tags and one MediaTrack per stream by walking the file's headers. Read opens the file for
 * reading while allowing others to write or delete it, and passes the stream to one parser: FLAC,
 * AVI, Matroska, MP4/QuickTime or MP3. It returns null when that parser fails or no format
 * matches. Each parser writes Container, Seconds and Tracks on the same instance, and Read then
 * derives an overall bitrate from the file size if none was set. Bytes, BE, LE and Ascii return an
 * empty or zero result instead of throwing when a range runs past the data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Obdara
{
    // Container- and stream-level metadata. Reads structural headers only (never
    // decodes media). Anything unrecognised yields null.
    internal sealed class MediaDetails
    {
        /// <summary>
        /// The Matroska parser may replace its default with "WebM", and the MP4 parser may replace
        /// its default with "QuickTime".
        /// </summary>
        public string Container = "";
        // Tags read from ID3.
        public string Title = "";
        public string Artist = "";
        public string Album = "";
        public readonly List<MediaTrack> Tracks = new List<MediaTrack>();
        /// <summary>
        /// Stays 0 when the parser finds no duration, and then Read skips the size-based bitrate.
        /// </summary>
        public double Seconds;
        /// <summary>
        /// Bits per second. The MP3 parser sets it; for every other format, Read computes it from
        /// the file size.
        /// </summary>
        public long Bitrate;
        /// <summary>
        /// Only the MP3 parser sets this, and only when the frame holds a "Xing" header.
        /// </summary>
        public bool Variable;

        public static MediaDetails Read(string path)
        {
            using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            {
                byte[] head = Bytes(s, 0, 12);
                if (head.Length < 12) return null;
                MediaDetails d = new MediaDetails();
                bool ok;
                // Skips an ID3v2 tag: 10 header bytes plus the syncsafe size. For example, size
                // bytes 00 00 02 01 give 257, so detection looks at offset 267.
                long start = Ascii(head, 0, 3) == "ID3" ? 10 + SyncSafe(head, 6) : 0;
                // FLAC is tested first because a FLAC file with a leading ID3 tag would otherwise
                // fall into the MP3 branch.
                if (Ascii(Bytes(s, start, 4), 0, 4) == "fLaC")
                    ok = d.Flac(s, start + 4);
                else if (Ascii(head, 0, 4) == "RIFF" && Ascii(head, 8, 4) == "AVI ")
                    ok = d.Avi(s);
                else if (BE(head, 0, 4) == 0x1A45DFA3L)
                    ok = d.Mkv(s);
                else if (Ascii(head, 4, 4) == "ftyp" || Ascii(head, 4, 4) == "moov" ||
                         Ascii(head, 4, 4) == "mdat" || Ascii(head, 4, 4) == "wide")
                    ok = d.Mp4(s);
                else if (Ascii(head, 0, 3) == "ID3" || (head[0] == 255 &&
                         (head[1] & 0xE0) == 0xE0 || path.EndsWith(".mp3",
                         StringComparison.OrdinalIgnoreCase)))
                    ok = d.Mp3(s);
                else
                    ok = false;
                if (!ok) return null;
                // This includes container overhead. For example, 4,000,000 bytes over 100 seconds
                // gives 320,000 bits per second.
                if (d.Bitrate == 0 && d.Seconds > 0)
                    d.Bitrate = (long)((s.Length * 8) / d.Seconds);
                return d;
            }
        }

        /// <summary>
        /// Returns up to count bytes from pos, clipped to the stream end, and moves the stream
        /// Position. Read may return fewer bytes than asked, so it loops. If the stream ends early,
        /// the array is shrunk to what was read.
        /// </summary>
        private static byte[] Bytes(Stream s, long pos, long count)
        {
            if (pos < 0 || pos >= s.Length || count <= 0) return new byte[0];
            byte[] b = new byte[(int)Math.Min(count, s.Length - pos)];
            s.Position = pos;
            int n = 0, r;
            while (n < b.Length && (r = s.Read(b, n, b.Length - n)) > 0) n += r;
            if (n < b.Length) Array.Resize(ref b, n);
            return b;
        }

        /// <summary>
        /// Reads n bytes as a big-endian value. If the range falls outside the array it returns 0,
        /// so a truncated header reads as zero.
        /// </summary>
        private static long BE(byte[] b, int at, int n)
        {
            long v = 0;
            if (at < 0 || at + n > b.Length) return 0;
            for (int i = 0; i < n; i++) v = (v << 8) | b[at + i];
            return v;
        }

        /// <summary>
        /// Same as BE, but reads the bytes in little-endian order.
        /// </summary>
        private static long LE(byte[] b, int at, int n)
        {
            long v = 0;
            if (at < 0 || at + n > b.Length) return 0;
            for (int i = n - 1; i >= 0; i--) v = (v << 8) | b[at + i];
            return v;
        }

        private static string Ascii(byte[] b, int at, int n)
        {
            return at < 0 || at + n > b.Length ? "" : Encoding.ASCII.GetString(b, at, n);
        }

        /// <summary>
        /// Decodes a 4- or 8-byte big-endian float. It reverses a copy, so the caller's array is
        /// left unchanged. Any other length gives 0.
        /// </summary>
        private static double Float(byte[] b)
        {
            if (b.Length != 4 && b.Length != 8) return 0;
            byte[] r = (byte[])b.Clone();
            Array.Reverse(r);
            return b.Length == 4 ? BitConverter.ToSingle(r, 0) : BitConverter.ToDouble(r, 0);
        }

        // ---------------- MP3 ----------------
        private bool Mp3(Stream s)
        {
            // pos moves past the ID3v2 tag, plus 10 more bytes when header flag 0x10 marks a
            // footer.
            long pos = 0;
            byte[] head = Bytes(s, 0, 10);
            if (Ascii(head, 0, 3) == "ID3" && head.Length == 10)
            {
                int tagSize = SyncSafe(head, 6);
                // Only the first 1 MiB of the tag is parsed. head[3] is the tag's major version.
                Id3(Bytes(s, 10, Math.Min(tagSize, 1 << 20)), head[3]);
                pos = 10 + tagSize + ((head[5] & 0x10) != 0 ? 10 : 0);
            }
            // Frame sync is searched for only within the first 128 KiB after the tag.
            byte[] buf = Bytes(s, pos, 128 * 1024);
            for (int i = 0; i + 4 <= buf.Length; i++)
            {
                (string verS, int layer, long bitrate, int rate, int channels, int samples, int size) f;
                if (!Frame(buf, i, out f)) continue;
                // Require a second frame header right after it, where the buffer holds one.
                // A frame too close to the buffer end to check its successor is accepted on its
                // own header.
                if (i + f.size + 4 <= buf.Length && !Frame(buf, i + f.size, out _)) continue;
                Container = "MP3";
                var t = new MediaTrack{Kind = 'a', Codec = "MPEG-" + f.verS + " Layer " + new string('I', f.layer),
                    SampleRate = f.rate, Channels = f.channels};
                // Audio length runs from the first frame to the file end, minus a 128-byte "TAG"
                // trailer if one is present.
                long len = s.Length - pos - i;
                if (len > 128 && Ascii(Bytes(s, s.Length - 128, 3), 0, 3) == "TAG")
                    len -= 128;
                // The Xing/Info tag sits after the 4-byte header and the side info. Side info is
                // 32 bytes for MPEG-1 stereo and 17 for mono; for MPEG-2 and 2.5 it is 17 for
                // stereo and 9 for mono.
                int off = i + 4 + (f.verS == "1" ? (f.channels == 1 ? 17 : 32) : (f.channels == 1 ? 9 : 17));
                string xm = Ascii(buf, off, 4);
                // Xing/Info header frame count, when its flag is set.
                long frames = (xm == "Xing" || xm == "Info") && (BE(buf, off + 4, 4) & 1) != 0 ? BE(buf, off + 8, 4) : 0;
                // For example, 10,000 frames of 1152 samples at 44,100 Hz give about 261.2
                // seconds.
                if (frames > 0)
                {
                    Seconds = frames * f.samples / (double)f.rate;
                    Variable = xm == "Xing";
                    // With a "Xing" tag the bitrate is averaged over the audio length. With "Info"
                    // the header's bitrate is kept.
                    t.Bitrate = Variable ? (long)((len * 8) / Seconds) : f.bitrate;
                }
                else
                {
                    t.Bitrate = f.bitrate;
                    // Duration is estimated from the first frame's bitrate. For example, 4,000,000
                    // bytes at 128,000 bits per second gives 250 seconds.
                    Seconds = (len * 8.0) / f.bitrate;
                }
                // Setting this prevents Read from recomputing the bitrate from the whole file
                // size.
                Bitrate = t.Bitrate;
                Tracks.Add(t);
                return true;
            }
            return false;
        }

        private static int SyncSafe(byte[] b, int at)
        {
            // Uses 7 bits per byte and drops each top bit, giving 28 bits. Bytes 00 00 02 01 give
            // 2×128+1 = 257. The caller must supply four bytes.
            return ((b[at] & 0x7F) << 21) | ((b[at + 1] & 0x7F) << 14) | ((b[at + 2] & 0x7F) << 7) | (b[at + 3] & 0x7F);
        }

        // Header is the four bytes at i; returns every field the parser needs. Rejects the
        // reserved combinations that random data produces, so false syncs are rare.
        private static bool Frame(byte[] b, int i, out (string verS, int layer, long bitrate, int rate, int channels, int samples, int size) f)
        {
            // On failure f keeps its default, and callers then skip this offset.
            f = default;
            if (i + 4 > b.Length || b[i] != 255 || (b[i + 1] & 0xE0) != 0xE0) return false;
            int ver = (b[i + 1] >> 3) & 3, layer = 4 - ((b[i + 1] >> 1) & 3), bri = b[i + 2] >> 4, rix = (b[i + 2] >> 2) & 3;
            if (ver == 1 || layer == 4 || bri == 0 || bri == 15 || rix == 3) return false;
            bool v1 = ver == 3;
            // Tables are indexed by bitrate index minus one. MPEG-2 and 2.5 use one table for
            // Layers II and III.
            int[] table = !v1 ? (layer == 1 ? new[] {32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256}
                                            : new[] {8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160})
                : layer == 1 ? new[] {32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448}
                : layer == 2 ? new[] {32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384}
                : new[] {32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320};
            long br = table[bri - 1] * 1000L;
            // The base rate is halved for MPEG-2 and quartered for 2.5. For example, rate index 0
            // gives 44,100, 22,050 or 11,025 Hz.
            int rate = (new[] {44100, 48000, 32000})[rix] >> (v1 ? 0 : ver == 2 ? 1 : 2);
            int samples = layer == 1 ? 384 : (layer == 3 && !v1) ? 576 : 1152;
            int pad = (b[i + 2] >> 1) & 1;
            // Integer division truncates the size. For example, MPEG-1 Layer III at 128 kbps and
            // 44,100 Hz gives 144 × 128,000 / 44,100 = 417 bytes, plus 1 when padded.
            int size = layer == 1 ? (int)((12 * br / rate + pad) * 4) : (int)(samples / 8 * br / rate) + pad;
            // Channel mode 3 means one channel; every other mode counts as two.
            f = (v1 ? "1" : ver == 2 ? "2" : "2.5", layer, br, rate, ((b[i + 3] >> 6) == 3) ? 1 : 2, samples, size);
            return true;
        }

        private void Id3(byte[] b, int version)
        {
            // Only ID3v2.3 and later are parsed, since v2.2 uses a different frame layout.
            if (version < 3) return;
            int p = 0;
            // Each frame has a 10-byte header: a 4-character id, a size, and 2 flag bytes. A zero
            // byte marks padding, and the walk stops there.
            while (p + 10 <= b.Length && b[p] != 0)
            {
                // v2.4 frame sizes are syncsafe; v2.3 sizes are plain big-endian.
                int size = version == 4 ? SyncSafe(b, p + 4) : (int)BE(b, p + 4, 4);
                if (size <= 0 || size > b.Length - p - 10) return;
                string id = Ascii(b, p, 4);
                if (id == "TIT2" || id == "TPE1" || id == "TALB")
                {
                    // The text encoding byte means: 0 is Latin-1, 1 is UTF-16 with a byte order
                    // mark, 2 is UTF-16BE and 3 is UTF-8.
                    int enc = b[p + 10];
                    Encoding e = enc == 3 ? Encoding.UTF8 : enc == 2 ? Encoding.BigEndianUnicode
                        : enc == 1 ? Encoding.Unicode : Encoding.GetEncoding(28591);
                    int start = p + 11, n = size - 1;
                    if (enc == 1 && n >= 2)
                    {
                        // A leading FE selects big-endian; otherwise little-endian is kept. Both
                        // byte order mark bytes are skipped.
                        if (b[start] == 0xFE) e = Encoding.BigEndianUnicode;
                        start += 2; n -= 2;
                    }
                    // Only the first null-terminated string is kept.
                    string val = e.GetString(b, start, n).Split('\0')[0].Trim();
                    if (id == "TIT2") Title = val;
                    else if (id == "TPE1") Artist = val;
                    else Album = val;
                }
                p += 10 + size;
            }
        }

        // ---------------- FLAC ----------------
        private bool Flac(Stream s, long pos)
        {
            // Needs a 4-byte block header plus the 34-byte STREAMINFO body.
            byte[] b = Bytes(s, pos, 38);
            if (b.Length < 38 || (b[0] & 0x7F) != 0) return false; // first block = STREAMINFO
            // The sample rate is the top 20 bits of bytes 14 to 16. A rate of 0 is invalid, so the
            // file is rejected.
            int rate = (int)(BE(b, 14, 3) >> 4);
            if (rate == 0) return false;
            // The total sample count has 36 bits. The mask drops the bits-per-sample bits that
            // share byte 17. A count of 0 gives Seconds 0.
            long samples = BE(b, 17, 5) & 0xFFFFFFFFFL;
            Container = "FLAC";
            Tracks.Add(new MediaTrack{Kind = 'a', Codec = "FLAC", SampleRate = rate,
                Channels = ((b[16] >> 1) & 7) + 1, Bits = (((b[16] & 1) << 4) | (b[17] >> 4)) + 1});
            Seconds = samples / (double)rate;
            return true;
        }

        // ---------------- AVI (RIFF) ----------------
        private bool Avi(Stream s)
        {
            Container = "AVI";
            // Walking starts after the 12-byte RIFF header, and tracks are added only from stream
            // headers of known types.
            Riff(s, 12, s.Length, 0);
            return Tracks.Count > 0;
        }

        // Overall bitrate for AVI is filled in from the file size by the caller.
        private void Riff(Stream s, long pos, long end, int depth)
        {
            // Each strf chunk attaches to the track from the latest strh. An unknown stream type
            // resets t to null so its strf is ignored.
            MediaTrack t = null;
            // Each level walks at most 1000 chunks.
            for (int n = 0; pos + 8 <= end && n < 1000; n++)
            {
                byte[] h = Bytes(s, pos, 12);
                string id = Ascii(h, 0, 4);
                long size = LE(h, 4, 4);
                // Only hdrl and strl lists are entered, and no more than three levels deep.
                if (id == "LIST" && depth < 3)
                {
                    string type = Ascii(h, 8, 4);
                    // Returns from this level only; a parent level continues with its next chunk.
                    if (type == "movi") return; // frames follow; pointless to walk them
                    if (type == "hdrl" || type == "strl")
                        Riff(s, pos + 12, Math.Min(end, pos + 8 + size), depth + 1);
                }
                else if (id == "strh")
                {
                    byte[] b = Bytes(s, pos + 8, Math.Min(size, 64));
                    string fcc = Ascii(b, 0, 4);
                    char kind = fcc == "vids" ? 'v' : fcc == "auds" ? 'a' : fcc == "txts" ? 's' : ' ';
                    if (kind == ' ') { t = null; }
                    else
                    {
                        t = new MediaTrack{Kind = kind, Codec = kind == 'v' ? FourCc(b, 4) : ""};
                        Tracks.Add(t);
                        // These are the stream header's scale, rate and length fields. For
                        // example, rate 30,000 and scale 1001 give 29.97 fps, and 9000 frames then
                        // give about 300.3 seconds. Each video stream overwrites Seconds.
                        long scale = LE(b, 20, 4), rate = LE(b, 24, 4), length = LE(b, 32, 4);
                        if (kind == 'v' && rate > 0 && scale > 0)
                        {
                            t.Fps = rate / (double)scale;
                            Seconds = length / t.Fps;
                        }
                    }
                }
                else if (id == "strf" && t != null)
                {
                    byte[] b = Bytes(s, pos + 8, Math.Min(size, 64));
                    if (t.Kind == 'v')
                    {
                        t.Width = (int)LE(b, 4, 4);
                        // A negative height marks a top-down bitmap, so the absolute value is
                        // stored.
                        t.Height = Math.Abs((int)LE(b, 8, 4));
                        string fcc = FourCc(b, 16);
                        // If the compression code is not printable, the handler code from strh is
                        // kept.
                        if (fcc.Length > 0) t.Codec = fcc;
                    }
                    else if (t.Kind == 'a')
                    {
                        // Maps the audio format tag to a name; an unknown tag shows as hex, such
                        // as "0x0001" style text.
                        int tag = (int)LE(b, 0, 2);
                        t.Codec = tag == 1 ? "PCM" : tag == 0x50 ? "MPEG Layer II" : tag == 0x55 ? "MP3"
                            : tag == 0xFF ? "AAC" : tag == 0x161 ? "WMA" : tag == 0x2000 ? "AC-3"
                            : tag == 0x2001 ? "DTS" : "0x" + tag.ToString("X4");
                        t.Channels = (int)LE(b, 2, 2);
                        t.SampleRate = (int)LE(b, 4, 4);
                        // The average bytes per second times 8 gives bits per second.
                        t.Bitrate = LE(b, 8, 4) * 8;
                    }
                }
                // Chunks are padded to an even length. For example, a size of 37 advances by 8 +
                // 37 + 1 = 46 bytes.
                pos += 8 + size + (size & 1);
            }
        }

        private static string FourCc(byte[] b, int at)
        {
            // Returns "" unless all four characters are printable ASCII, and trims padding spaces.
            string s = Ascii(b, at, 4);
            if (s.Length != 4) return "";
            foreach (char c in s)
                if (c < 32 || c > 126) return "";
            return s.Trim();
        }

        // EBML variable-length integer.
        private static bool Vint(byte[] b, ref int p, bool id, out long v)
        {
            // The length equals the leading zero bits of the first byte plus one. Ids keep the
            // marker bit and sizes drop it. So a size byte 82 gives 2, and id bytes 1A 45 DF A3
            // give 0x1A45DFA3. p advances only on success.
            v = 0;
            if (p >= b.Length || b[p] == 0) return false;
            int len = 1, mask = 0x80;
            while ((b[p] & mask) == 0) { len++; mask >>= 1; }
            if (p + len > b.Length) return false;
            v = id ? b[p] : b[p] & (mask - 1);
            for (int i = 1; i < len; i++) v = (v << 8) | b[p + i];
            // An all-ones value marks unknown size; for example, a one-byte FF gives 127, which
            // becomes -1.
            if (!id && v == (1L << 7 * len) - 1) v = -1; // "unknown size": element runs to its parent's end
            p += len;
            return true;
        }

        // One level of EBML elements; yields (id, dataStart, dataSize).
        private static IEnumerable<(long id, long at, long size)> Elements(Stream s, long pos, long end)
        {
            // Each step reads a 16-byte window, which holds the id and size. Bytes seeks on every
            // call, so nested walks over one stream can interleave. The loop stops at 10,000
            // elements or on a bad vint.
            int n = 0;
            while (pos < end && n++ < 10000)
            {
                byte[] b = Bytes(s, pos, 16);
                int p = 0;
                long id, size;
                if (!Vint(b, ref p, true, out id) || !Vint(b, ref p, false, out size)) yield break;
                // An unknown or oversized element size is clamped to the rest of the parent.
                if (size < 0 || size > end - pos - p) size = end - pos - p;
                yield return (id, pos + p, size);
                pos += p + size;
            }
        }

        private bool Mkv(Stream s)
        {
            Container = "Matroska";
            // The timescale defaults to 1,000,000 nanoseconds per tick.
            double dur = 0, scale = 1000000;
            foreach (var e in Elements(s, 0, s.Length))
            {
                if (e.id == 0x1A45DFA3) // EBML header: DocType names the actual format
                    foreach (var d in Elements(s, e.at, e.at + e.size))
                        if (d.id == 0x4282 && Encoding.ASCII.GetString(Bytes(s, d.at, Math.Min(d.size, 16))).TrimEnd('\0') == "webm")
                            Container = "WebM";
                // Only the first top-level element with this id is searched for info and track
                // children. The break below then ends the scan.
                if (e.id == 0x18538067)
                {
                    foreach (var seg in Elements(s, e.at, e.at + e.size))
                    {
                        if (seg.id == 0x1F43B675) break; // Cluster: media data, the headers lie before it
                        if (seg.id == 0x1549A966)
                            foreach (var info in Elements(s, seg.at, seg.at + seg.size))
                            {
                                // The duration is a float counted in timescale ticks.
                                if (info.id == 0x2AD7B1) scale = Num(s, info);
                                else if (info.id == 0x4489) dur = Float(Bytes(s, info.at, Math.Min(info.size, 8)));
                            }
                        if (seg.id == 0x1654AE6B)
                            foreach (var trk in Elements(s, seg.at, seg.at + seg.size))
                                if (trk.id == 0xAE) MkvTrack(s, trk.at, trk.at + trk.size);
                    }
                    break;
                }
            }
            // For example, 120,000 ticks at the default scale give 120,000 × 1,000,000 / 1e9 = 120
            // seconds.
            Seconds = dur * scale / 1e9;
            return Tracks.Count > 0;
        }

        private static long Num(Stream s, (long id, long at, long size) e)
        {
            // Only the first 8 bytes are read, as a big-endian unsigned value.
            return BE(Bytes(s, e.at, Math.Min(e.size, 8)), 0, (int)Math.Min(e.size, 8));
        }

        private static string Str(Stream s, (long id, long at, long size) e)
        {
            // Reads at most 256 bytes and trims trailing nulls.
            return Encoding.UTF8.GetString(Bytes(s, e.at, Math.Min(e.size, 256))).TrimEnd('\0');
        }

        private void MkvTrack(Stream s, long pos, long end)
        {
            MediaTrack t = new MediaTrack{Language = "eng"}; // Matroska default per spec
            // If no type element is present, type stays 0 and the track is dropped.
            long type = 0;
            foreach (var e in Elements(s, pos, end))
            {
                if (e.id == 0x83) type = Num(s, e);
                else if (e.id == 0x86) t.Codec = MkvCodec(Str(s, e));
                else if (e.id == 0x22B59C) t.Language = Str(s, e);
                else if (e.id == 0x23E383) { long dn = Num(s, e); if (dn > 0) t.Fps = 1e9 / dn; }
                else if (e.id == 0xE0) // video
                {
                    foreach (var x in Elements(s, e.at, e.at + e.size))
                        if (x.id == 0xB0) t.Width = (int)Num(s, x); else if (x.id == 0xBA) t.Height = (int)Num(s, x);
                }
                else if (e.id == 0xE1) // audio
                {
                    // These defaults apply only when an audio element exists and lacks the child
                    // elements.
                    t.Channels = 1;
                    t.SampleRate = 8000;
                    foreach (var x in Elements(s, e.at, e.at + e.size))
                        if (x.id == 0xB5) t.SampleRate = (int)Float(Bytes(s, x.at, Math.Min(x.size, 8)));
                        else if (x.id == 0x9F) t.Channels = (int)Num(s, x);
                }
            }
            // Type 1 is video, 2 is audio and 17 is subtitles; any other type is not added.
            t.Kind = type == 1 ? 'v' : type == 2 ? 'a' : type == 17 ? 's' : ' ';
            // Clears fields that do not fit the track's kind, such as audio defaults on a video
            // track.
            if (t.Kind != 'a') { t.Channels = 0; t.SampleRate = 0; }
            if (t.Kind != 'v') t.Fps = 0;
            if (t.Kind != ' ') Tracks.Add(t);
        }

        private static string MkvCodec(string id)
        {
            // Unrecognised ids are returned unchanged, and any id starting with "A_AAC" maps to
            // AAC.
            return id == "V_MPEG4/ISO/AVC" ? "H.264 / AVC" : id == "V_MPEGH/ISO/HEVC" ? "H.265 / HEVC"
                : id == "V_AV1" ? "AV1" : id == "V_VP8" ? "VP8" : id == "V_VP9" ? "VP9"
                : id == "V_MPEG2" ? "MPEG-2" : id == "V_MPEG4/ISO/ASP" ? "MPEG-4 ASP" : id == "A_AC3" ? "AC-3"
                : id == "A_EAC3" ? "E-AC-3" : id == "A_DTS" ? "DTS" : id == "A_TRUEHD" ? "TrueHD"
                : id == "A_FLAC" ? "FLAC" : id == "A_OPUS" ? "Opus" : id == "A_VORBIS" ? "Vorbis"
                : id == "A_MPEG/L3" ? "MP3" : id == "A_AAC" || id.StartsWith("A_AAC") ? "AAC"
                : id == "S_TEXT/UTF8" ? "SRT" : id == "S_TEXT/ASS" ? "ASS" : id == "S_HDMV/PGS" ? "PGS"
                : id;
        }

        // ---------------- MP4 / MOV ----------------
        private static IEnumerable<(string type, long at, long size)> Boxes(Stream s, long pos, long end)
        {
            // Yields each box's body start and body size.
            int n = 0;
            while (pos + 8 <= end && n++ < 10000)
            {
                byte[] b = Bytes(s, pos, 16);
                long size = BE(b, 0, 4);
                long hdr = 8;
                // Size 1 means a 64-bit size follows and the header is 16 bytes. For example, a
                // size of 5,000,000 yields a body of 4,999,984 bytes. Size 0 means the box runs to
                // the parent end.
                if (size == 1) { size = BE(b, 8, 8); hdr = 16; }
                else if (size == 0) size = end - pos;
                // A size smaller than its header, or one running past the parent, ends the walk.
                if (size < hdr || size > end - pos) yield break;
                yield return (Ascii(b, 4, 4), pos + hdr, size - hdr);
                pos += size;
            }
        }

        private static (string type, long at, long size) Box(Stream s, (string type, long at, long size) parent, string type)
        {
            // Returns the first child of the given type. If none exists, it returns default, whose
            // null type callers test.
            foreach (var b in Boxes(s, parent.at, parent.at + parent.size))
                if (b.type == type) return b;
            return default;
        }

        private static byte[] Body(Stream s, (string type, long at, long size) b, int max)
        {
            // A missing box gives an empty array, so later BE reads give 0.
            return b.type == null ? new byte[0] : Bytes(s, b.at, Math.Min(b.size, max));
        }

        private static double Duration(byte[] d)
        {
            // A version 1 header uses 64-bit times, so the timescale sits at offset 20 and the
            // 8-byte duration at 24. Version 0 uses offsets 12 and 16 with 4 bytes. For example,
            // timescale 1000 and duration 90,500 give 90.5 seconds.
            bool v1 = d.Length > 0 && d[0] == 1;
            long scale = BE(d, v1 ? 20 : 12, 4);
            long dur = BE(d, v1 ? 24 : 16, v1 ? 8 : 4);
            return scale > 0 ? dur / (double)scale : 0;
        }

        private bool Mp4(Stream s)
        {
            Container = "MP4";
            // The root pseudo-box spans the whole file.
            var root = ("", 0L, s.Length);
            var moov = Box(s, root, "moov");
            if (moov.type == null) return false;
            // The major brand "qt  " marks a QuickTime file.
            if (Ascii(Body(s, Box(s, root, "ftyp"), 4), 0, 4) == "qt  ") Container = "QuickTime";
            Seconds = Duration(Body(s, Box(s, moov, "mvhd"), 32));
            foreach (var trak in Boxes(s, moov.at, moov.at + moov.size))
            {
                if (trak.type != "trak") continue;
                var mdia = Box(s, trak, "mdia");
                if (mdia.type == null) continue;
                // The handler type sits at offset 8, after the version/flags field and 4 more
                // bytes.
                string hdlr = Ascii(Body(s, Box(s, mdia, "hdlr"), 12), 8, 4);
                char kind = hdlr == "vide" ? 'v' : hdlr == "soun" ? 'a' : (hdlr == "sbtl" || hdlr == "subt" || hdlr == "text") ? 's' : ' ';
                var mi = Box(s, mdia, "minf");
                var stbl = mi.type != null ? Box(s, mi, "stbl") : default;
                // Tracks of other handler types, or tracks without a sample table, are skipped.
                if (kind == ' ' || stbl.type == null) continue;
                byte[] mdhd = Body(s, Box(s, mdia, "mdhd"), 40);
                double seconds = Duration(mdhd);
                // The language packs three 5-bit letters, each plus 96. For example, 0x15C7 gives
                // 5, 14 and 7, which spell "eng". A value below 1024 has no first letter, and
                // 0x7FFF is excluded.
                int lang = (int)BE(mdhd, mdhd.Length > 0 && mdhd[0] == 1 ? 32 : 20, 2);
                byte[] sd = Body(s, Box(s, stbl, "stsd"), 128);
                // The first sample entry's format code sits at offset 12, after the entry count
                // and the entry size.
                var t = new MediaTrack{Kind = kind, Codec = Mp4Codec(Ascii(sd, 12, 4))};
                if (lang >= 1024 && lang != 0x7FFF)
                    t.Language = "" + (char)(((lang >> 10) & 31) + 96) + (char)(((lang >> 5) & 31) + 96) + (char)((lang & 31) + 96);
                // These are offsets within the stsd body; the video width and height are 16-bit
                // values.
                if (kind == 'v') { t.Width = (int)BE(sd, 40, 2); t.Height = (int)BE(sd, 42, 2); }
                // The sample rate is the integer half of a 16.16 fixed-point field.
                if (kind == 'a') { t.Channels = (int)BE(sd, 32, 2); t.SampleRate = (int)BE(sd, 40, 2); }
                // Reads at most 8 MiB of the sample size table.
                byte[] stsz = Body(s, Box(s, stbl, "stsz"), 1 << 23);
                long fixedSz = BE(stsz, 4, 4), count = BE(stsz, 8, 4), total = fixedSz * count;
                // A fixed size of 0 means per-sample sizes follow. They are summed only when the
                // whole table lies within the bytes read; otherwise the total stays 0.
                if (fixedSz == 0 && 12 + count * 4 <= stsz.Length)
                    for (int i = 0; i < count; i++) total += BE(stsz, 12 + i * 4, 4);
                if (seconds > 0)
                {
                    // For example, 10,000,000 bytes over 80 seconds give 1,000,000 bits per
                    // second, and 2400 samples give 30 fps.
                    t.Bitrate = (long)(total * 8 / seconds);
                    if (kind == 'v') t.Fps = count / seconds;
                }
                Tracks.Add(t);
            }
            return Tracks.Count > 0;
        }

        private static string Mp4Codec(string c)
        {
            // Unrecognised codes are returned with padding spaces trimmed.
            return c == "avc1" || c == "avc3" ? "H.264 / AVC" : c == "hvc1" || c == "hev1" ? "H.265 / HEVC"
                : c == "av01" ? "AV1" : c == "vp09" ? "VP9" : c == "mp4v" ? "MPEG-4" : c == "mp4a" ? "AAC"
                : c == "ac-3" ? "AC-3" : c == "ec-3" ? "E-AC-3" : c == "Opus" ? "Opus" : c == "fLaC" ? "FLAC"
                : c == "alac" ? "ALAC" : c == "tx3g" ? "Timed Text" : c.Trim();
        }
    }
}
