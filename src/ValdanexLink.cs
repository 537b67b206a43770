/*
 * Every two seconds a thread-pool timer polls a local HTTP endpoint. Selected fields are taken
 * from the JSON reply with regular expressions and stored in static fields, and Changed fires only
 * when one of them differs. A reply counts only if its app field is "Valdanex" and its version
 * parses at MinVersion or later. Any other reply, an error or a timeout resets all fields to empty
 * or false. Send posts a command on a pool thread and polls right after, so the new state shows
 * without waiting for the next tick.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace Obdara
{
    /// Pont vers Valdanex, le lecteur audio local. Deux conversations HTTP : une interrogation
    /// périodique de GET /api/player pour la piste en cours, et un POST par commande
    /// (précédent, lecture/pause, suivant). Le port se change au réglage ValdanexPort.
    internal static class ValdanexLink
    {
        /// <summary>
        /// A threading timer held in a static field, so the polling keeps running.
        /// </summary>
        private static Timer _timer;
        private static string VersionKey(string v)
        {
            // Pads the three numbers to six digits and upper-cases the optional letter, so an
            // ordinal compare orders versions. For example, "0.15.30a" gives 000000000015000030A.
            // "0.9.100" gives ...000009..., which sorts lower, and "0.15.30" without a letter
            // sorts just below MinVersion.
            Match m = Regex.Match(v ?? "", @"^(\d{1,6})\.(\d{1,6})\.(\d{1,6})([A-Za-z]?)$");
            return m.Success ? m.Groups[1].Value.PadLeft(6, '0') + m.Groups[2].Value.PadLeft(6, '0') +
                               m.Groups[3].Value.PadLeft(6, '0') + m.Groups[4].Value.ToUpperInvariant() : null;
        }
        /// Plus ancienne version de Valdanex acceptée ; en deçà, le lecteur est tenu pour absent.
        public const string MinVersion = "0.15.30A";
        internal static bool Supported(string version)
        {
            string k = VersionKey(version);
            // A version that doesn't parse is never supported.
            return k != null && string.CompareOrdinal(k, VersionKey(MinVersion)) >= 0;
        }

        /// Écrites par le fil d'interrogation, lues par l'interface sur le sien.
        public static volatile bool Available;
        public static volatile bool Playing;
        public static string AppVersion = "";
        public static string Title = "";
        public static string Artist = "";
        public static string Album = "";
        public static string NextText = "";

        /// <summary>
        /// Read each time a URL is built, so a changed setting applies from the next request.
        /// </summary>
        public static int Port => Settings.GetInt("ValdanexPort", 34565);

        public static event Action Changed;

        public static void Start()
        {
            // Later calls do nothing. A due time of 0 makes the first poll run at once.
            if (_timer == null)
                _timer = new Timer(delegate { Poll(); }, null, 0, 2000);
        }

        private static string Url(string path)
        {
            return "http://127.0.0.1:" + Port + path;
        }

        /// Extraction volontairement modeste d'un champ chaîne, sans analyseur JSON.
        private static string Field(string json, string name)
        {
            // Takes the first occurrence of the key anywhere in the text, and Regex.Unescape turns
            // backslash escapes back into characters. A missing key gives an empty string.
            Match m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : "";
        }

        private static string NextTracks(string json)
        {
            // Finds the array after the "next" key and scans to its matching bracket. Brackets
            // inside strings and escaped characters are skipped, so text like "a]b" does not end
            // it early.
            int k = json.IndexOf("\"next\"", StringComparison.Ordinal);
            if (k < 0 || (k = json.IndexOf('[', k)) < 0) return "";
            int depth = 0, close = -1; bool inStr = false;
            for (int i = k; i < json.Length; i++)
            {
                char c = json[i];
                if (inStr)
                {
                    if (c == '\\') i++; else if (c == '"') inStr = false;
                }
                else if (c == '"') inStr = true;
                else if (c == '[') depth++;
                else if (c == ']' && --depth == 0) { close = i; break; }
            }
            if (close < 0) return "";
            var parts = new System.Collections.Generic.List<string>();
            // Only objects without nested braces match. Each becomes "artist – title", or just the
            // title when the artist is empty.
            foreach (Match m in Regex.Matches(json.Substring(k, close - k + 1), @"\{[^{}]*\}"))
            {
                string title = Field(m.Value, "title"), artist = Field(m.Value, "artist");
                if (title.Length > 0) parts.Add(artist.Length > 0 ? artist + " – " + title : title);
                // At most five tracks are listed.
                if (parts.Count == 5) break;
            }
            return string.Join("  ·  ", parts);
        }

        // One poll at a time: a command's poll and the timer's would otherwise overwrite each other.
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void Poll()
        {
            bool avail = false, playing = false;
            string ver = "", title = "", artist = "", album = "", next = "";
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url("/api/player"));
                // A short timeout and no proxy keep a missing player from stalling the loopback
                // poll.
                req.Timeout = 700;
                req.ReadWriteTimeout = 700;
                req.Proxy = null;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                {
                    string json = sr.ReadToEnd();
                    string v = Field(json, "version");
                    // Replies of 20000 characters or more are ignored, which counts as no player.
                    if (json.Length < 20000 && Field(json, "app") == "Valdanex" && Supported(v))
                    {
                        avail = true; ver = v;
                        playing = Regex.IsMatch(json, @"""playing""\s*:\s*true");
                        title = Field(json, "title"); artist = Field(json, "artist");
                        album = Field(json, "album"); next = NextTracks(json);
                    }
                }
            }
            catch { }
            bool changed = avail != Available || playing != Playing || ver != AppVersion || title != Title ||
                           artist != Artist || album != Album || next != NextText;
            Available = avail; Playing = playing; AppVersion = ver; Title = title;
            Artist = artist; Album = album; NextText = next;
            // Subscribers run on the polling thread, whether that is the timer or a Send worker.
            if (changed && Changed != null) Changed();
        }

        /// Envoie une commande au lecteur, puis réinterroge son état.
        public static void Send(string command)
        {
            // The request runs off the calling thread. A failed command is ignored, but the poll
            // still happens.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url("/api/player/" + command));
                    req.Method = "POST";
                    req.ContentLength = 0;
                    req.Timeout = 1500;
                    req.Proxy = null;
                    using (req.GetResponse()) { }
                }
                catch { }
                Poll();
            });
        }
    }
}
