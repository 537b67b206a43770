/*
 * Keeps a list of named network places in the settings and opens any address. sftp addresses go to
 * an SftpForm; ssh and rdp addresses ask for a password and go to StartSession; everything else is
 * navigated in the active pane, and web addresses are first turned into their WebDAV UNC form. The
 * list is one settings string, and every change loads it, edits it and saves it whole. ActivePane
 * and StartSession must be assigned before Open, OpenSession or Connect run. NetShare and WebDav
 * supply the share test and the URL conversion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Obdara
{
    /// <summary>Emplacements réseau enregistrés (nom et adresse, dans les réglages) et
    /// ouverture d'une adresse : dossier, partage, WebDAV, SFTP, SSH ou bureau à distance.</summary>
    static class NetPlaces
    {
        public static Func<FilePane> ActivePane;
        public static Action<FilePane, SftpAddress, string, string> StartSession;

        /// <summary>
        /// Records are separated by Sep and a name from its address by Kv, so a place is stored as
        /// name, Kv, address, with Sep before the next place.
        /// </summary>
        private const char Sep = '\x1F', Kv = '\x1E';      // comme les favoris
        private static readonly string[] Schemes = { "sftp", "ssh", "rdp" };

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2W(Native.NETRESOURCE resource, string password, string user, int flags);

        /// <summary>
        /// A missing or empty setting splits into one empty record, which has a single field and
        /// fails the Length == 2 filter, so the list comes back empty. Malformed records are
        /// dropped the same way.
        /// </summary>
        private static List<(string Name, string Address)> Load() =>
            (Settings.Get("Places") ?? "").Split(Sep).Select(r => r.Split(Kv)).Where(p => p.Length == 2)
                .Select(p => (p[0], p[1])).ToList();

        private static void Save(List<(string Name, string Address)> places) =>
            Settings.Set("Places", string.Join(Sep.ToString(), places.Select(p => p.Name + Kv + p.Address)));

        /// <summary>Sans nom, l'adresse en tient lieu.</summary>
        public static IEnumerable<(string Name, string Address)> All =>
            Load().Select(p => (p.Name.Length > 0 ? p.Name : p.Address, p.Address));

        /// <summary>Ce que <see cref="Open"/> sait ouvrir ; jamais une adresse avec mot de passe.</summary>
        public static bool IsValid(string address) =>
            NetShare.Is(address) || Regex.IsMatch(address, @"^[A-Za-z]:[\\/]") || WebDav.ToUnc(address) != null
            || Schemes.Any(s => SftpAddress.Parse(address, s) != null);

        /// <summary>Une adresse déjà enregistrée prend le nouveau nom.</summary>
        public static void Put(string name, string address)
        {
            // Removing before appending keeps one entry per address and moves a renamed place to
            // the end.
            var places = Load();
            places.RemoveAll(p => p.Address == address);
            places.Add((name, address));
            Save(places);
        }

        public static void Remove(string address)
        {
            var places = Load();
            places.RemoveAll(p => p.Address == address);
            Save(places);
        }

        public static void Open(Form owner, string address)
        {
            // Order matters: sftp is tried first, then ssh, then rdp, and only an address none of
            // them parses reaches the pane.
            if (SftpAddress.Parse(address, "sftp") != null) { OpenSftp(owner, address); return; }
            foreach (var scheme in new[] { "ssh", "rdp" })
                if (SftpAddress.Parse(address, scheme) != null) { OpenSession(owner, address, scheme); return; }
            var pane = ActivePane();
            // An http(s) address is navigated as its WebDAV UNC path. When ToUnc rejects it, for
            // example because credentials are in the URL, the raw text is navigated instead.
            pane.Navigate(address.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? WebDav.ToUnc(address) ?? address : address, true);
            pane.FocusList();
        }

        public static void OpenSftp(Form owner, string address) => new SftpForm(address).Show(owner);

        public static void OpenSession(Form owner, string address, string scheme)
        {
            var a = SftpAddress.Parse(address, scheme);
            var password = Prompt.Ask(owner, Lang.T("Mot de passe de ", "Password for ") + a.Destination
                + (scheme == "ssh" ? Lang.T(" (vide : clé SSH ou agent)", " (empty: SSH key or agent)") : ""), "", true);
            // Null means the prompt was cancelled. An empty password still starts the session.
            if (password != null) StartSession(ActivePane(), a, scheme, password);
        }

        /// <summary>Connecte un lecteur réseau (flags : 1 reconnexion, 16 autres identifiants).</summary>
        public static async Task<bool> Connect(Form owner, string address, string letter, int flags)
        {
            string user = null, password = null;
            // Flag 16 asks for other credentials, and a cancel at either prompt returns false
            // before anything is mapped. Without it, user and password stay null and the current
            // logon's credentials are used.
            if ((flags & 16) != 0)
            {
                user = Prompt.Ask(owner, Lang.T("Utilisateur (DOMAINE\\nom) :", "User (DOMAIN\\name):"), "", false);
                password = user == null ? null : Prompt.Ask(owner, Lang.T("Mot de passe :", "Password:"), "", true);
                if (password == null) return false;
            }
            var resource = new Native.NETRESOURCE
            {
                dwType = 1,   // RESOURCETYPE_DISK
                lpLocalName = letter,
                lpRemoteName = address.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? WebDav.ToUnc(address) : address
            };
            // The call can block on a slow or absent server, so it runs on the thread pool and the
            // window stays responsive.
            int error = await Task.Run(() => WNetAddConnection2W(resource, password, user, flags));
            if (error == 0) return true;
            MessageBox.Show(owner, Lang.T("Lecteur non connecté : ", "Drive not mapped: ") + new Win32Exception(error).Message,
                "Obdara", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    static class NetShare
    {
        /// <summary>
        /// Matches \\server\share at the start of a path. The server part may not contain "?",
        /// which rules out \\?\ paths, and the match ends with the share name.
        /// </summary>
        private static readonly Regex Share = new Regex(@"^\\\\[^\\?]+\\[^\\]+");

        /// <summary>\\serveur\partage (pas \\?\).</summary>
        public static bool Is(string path) => Share.IsMatch(path ?? "");

        /// <summary>Faux quand le partage d'un chemin \\serveur ne répond pas vite ; vrai pour tout autre chemin.</summary>
        public static bool Answers(string path)
        {
            var m = Share.Match(path ?? "");
            // Only the \\server\share prefix is probed, on a pool thread, for at most 1500 ms. A
            // slow probe gives false but keeps running in the background. Any finished probe gives
            // true, even when Directory.Exists returned false.
            return !m.Success || Task.Run(() => Directory.Exists(m.Value)).Wait(1500);
        }
    }

    static class WebDav
    {
        /// <summary>https://serveur:port/dossier → \\serveur@SSL@port\DavWWWRoot\dossier ; null sinon
        /// (ni http ni https, ou identifiants dans l'adresse).</summary>
        public static string ToUnc(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != "http" && u.Scheme != "https"
                || u.UserInfo.Length > 0) return null;
            return @"\\" + u.Host + (u.Scheme == "https" ? "@SSL" : "") + (u.IsDefaultPort ? "" : "@" + u.Port)
                + @"\DavWWWRoot" + Uri.UnescapeDataString(u.AbsolutePath).TrimEnd('/').Replace('/', '\\');
        }
    }
}
