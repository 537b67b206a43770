using System;
using System.IO;
using System.Net;

namespace Obdara
{
    /// <summary>Looks at the release site for a newer version - that's where new releases are put.</summary>
    static class UpdateCheck
    {
        /// <summary>The page the new version can be downloaded from.</summary>
        public const string Page = "https://updates.example/app/";

        private const string Url = "https://updates.example/app/version.txt";

        public static string Current =>
            typeof(UpdateCheck).Assembly.GetName().Version.ToString(3);

        /// <summary>Reads one key's version from the version file.</summary>
        internal static string Parse(string text, string key)
        {
            foreach (var line in (text ?? "").Split('\n'))
            {
                var l = line.Trim();
                if (l.StartsWith(key + "=", StringComparison.Ordinal) &&
                    Version.TryParse(l.Substring(key.Length + 1), out var v) &&
                    v.Build >= 0 && v.Revision < 0)
                    return v.ToString(3);
            }
            return null;
        }

        /// <summary>
        /// False when either value can't be parsed.
        /// </summary>
        public static bool IsNewer(string latest, string current) =>
            Version.TryParse(latest, out var l) && Version.TryParse(current, out var c) && l > c;

        public static string Latest()
        {
            try
            {
                // The OR adds TLS 1.2 without removing the protocols already enabled. This setting
                // applies to the whole process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(Url);
                req.Timeout = 5000;
                req.ReadWriteTimeout = 5000;
                req.UserAgent = "Obdara";
                using (var resp = req.GetResponse())
                using (var read = new StreamReader(resp.GetResponseStream()))
                {
                    var buf = new char[2000]; // the file is a few lines; no need for a while loop
                    // Up to 2000 characters are read; anything past them is ignored.
                    var n = read.ReadBlock(buf, 0, buf.Length);
                    return Parse(new string(buf, 0, n), "windows");
                }
            }
            catch
            {
                // Any failure returns null, the same result as a file without the key.
                return null;
            }
        }
    }
}
