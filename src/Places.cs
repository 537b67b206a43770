/*
 * Two network dialogues. PlacesForm takes or recalls an address and hands it to NetPlaces to open,
 * map as a drive letter, save, or start an SFTP, SSH or remote-desktop session. For most of these
 * it closes itself first. SftpForm builds an SftpClient from a parsed sftp address and sends every
 * remote action through Work. Work runs the action and then the folder listing in the background,
 * then redraws the list from the result. _folder and _items keep the last listing, and rename and
 * upload name clashes are checked against it. While Cts is set an operation is running: Connect
 * then cancels it, Work beeps, and the other actions return at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Obdara
{
    /// <summary>Dialogue « Réseau » : adresses, emplacements enregistrés ;
    /// navigation dans le panneau actif.</summary>
    sealed class PlacesForm : ToolForm
    {
        /// <summary>
        /// address holds the typed or selected target; name is the optional label used when saving.
        /// </summary>
        readonly TextBox address, name;
        /// <summary>
        /// Upper-cased first letters of every existing drive, so those letters are never offered
        /// for mapping.
        /// </summary>
        readonly HashSet<char> used;
        readonly ComboBox letter;
        readonly CheckBox reconnect, other;
        readonly Button map;

        /// <summary>
        /// current pre-fills the address box; null becomes an empty string.
        /// </summary>
        public PlacesForm(string current) : base(Lang.T("Réseau", "Network"), 900, 520)
        {
            address = Box(Lang.T("Adresse", "Address"), 430, current ?? "");
            name = Box(Lang.T("Nom", "Name"), 190, "");
            TopButton(Lang.T("Enregistrer", "Save"), delegate
            {
                var a = address.Text.Trim();
                // Empty input, or input containing either of these two control characters, is
                // dropped without a message.
                if (a.Length == 0 || a.IndexOfAny(new[] { '\x1E', '\x1F' }) >= 0) return;
                if (!NetPlaces.IsValid(a))
                {
                    Warn(Lang.T("Adresse incomprise (ne mettez pas le mot de passe dans l'adresse).",
                        "Invalid address (don't put the password in the address)."));
                    return;
                }
                // The trimmed name may be empty; it is passed as is. The list is then refilled so
                // the new entry shows.
                NetPlaces.Put(name.Text.Trim(), a);
                Fill();
            });
            EndRow();

            // Lettres de lecteur libres, de Z vers le bas
            used = new HashSet<char>(DriveInfo.GetDrives().Select(d => char.ToUpperInvariant(d.Name[0])));
            // Range(0, 23) walks from 'Z' down to 'D' ('Z' - 22); letters already in use are
            // removed, and each letter gets a colon, e.g. "Y:".
            var letters = Enumerable.Range(0, 23).Select(i => (char)('Z' - i))
                .Where(c => !used.Contains(c)).Select(c => c + ":").ToArray();
            // With no free letter the combo gets a single empty entry, which the Map handler
            // rejects through l.Length == 0.
            letter = Combo(Lang.T("Lecteur", "Drive"), 60, letters.Length > 0 ? letters : new[] { "" });
            reconnect = Check(Lang.T("Se reconnecter à l'ouverture de session",
                "Reconnect at sign-in"), true);
            other = Check(Lang.T("Autres identifiants", "Other credentials"), false);
            map = TopButton(Lang.T("Connecter le lecteur", "Map drive"), async delegate
            {
                var addr = address.Text.Trim();
                var l = (string)letter.SelectedItem;
                // Trailing slashes are removed only above three characters, so "\\srv\share\"
                // becomes "\\srv\share" while a drive root such as "Z:\" is kept whole.
                if (addr.Length > 3) addr = addr.TrimEnd('\\', '/');
                // An http(s) address counts as WebDAV only if WebDav.ToUnc can turn it into a UNC
                // form; otherwise it must pass NetShare.Is as a share path.
                var webdav = addr.StartsWith("http", StringComparison.OrdinalIgnoreCase) && WebDav.ToUnc(addr) != null;
                if (l.Length == 0 || !webdav && !NetShare.Is(addr))
                {
                    Warn(Lang.T("Pour un lecteur, l'adresse doit être \\\\serveur\\partage ou https://serveur/dossier (le SFTP ne peut pas recevoir de lettre).",
                        "A drive needs \\\\server\\share or https://server/folder (SFTP can't get a drive letter)."));
                    return;
                }
                // The button stays disabled during the await so a second click cannot start
                // another mapping.
                map.Enabled = false;
                // Options are OR-ed bits: reconnect adds 1, other credentials adds 16, so both
                // checked gives 17.
                var ok = await NetPlaces.Connect(this, addr, l,
                    (reconnect.Checked ? 1 : 0)
                    | (other.Checked ? 16 : 0));
                // The dialogue may have been closed while the connection was awaited; touching its
                // controls after that would act on a disposed form.
                if (IsDisposed) return;
                map.Enabled = true;
                if (!ok) return;
                // A name, when given, saves the mapped drive root (e.g. "Z:\") rather than the
                // network address.
                if (name.Text.Trim().Length > 0) NetPlaces.Put(name.Text.Trim(), l + "\\");
                Close();
                // The form closes before the active pane is sent to the new drive root and given
                // focus.
                NetPlaces.ActivePane().Navigate(l + "\\", true);
                NetPlaces.ActivePane().FocusList();
            });
            EndRow();
            Caption(Lang.T("\\\\serveur\\partage    Z:\\dossier    sftp://utilisateur@serveur:22/dossier    ssh://utilisateur@serveur    rdp://utilisateur@serveur    https://serveur/webdav",
                "\\\\server\\share    Z:\\folder    sftp://user@server:22/folder    ssh://user@server    rdp://user@server    https://server/webdav"));

            Column(Lang.T("Nom", "Name"), 260, false);
            Column(Lang.T("Adresse", "Address"), 560, false);
            List.MultiSelect = false;
            // Picking a saved place copies its name and target into the boxes, so it can be
            // edited, saved again or mapped.
            List.SelectedIndexChanged += delegate
            {
                if (List.SelectedItems.Count > 0)
                {
                    name.Text = List.SelectedItems[0].Text;
                    // Marked returns the row's Tag, which Fill sets to the target address.
                    address.Text = Marked();
                }
            };
            List.DoubleClick += delegate { Open(); };
            List.KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    Open();
                }
            };
            // Entrée dans l'adresse : ouvre la saisie, pas l'emplacement sélectionné
            address.KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    // Clearing the selection makes Marked return null, so Open uses the typed text
                    // instead of a highlighted place.
                    List.SelectedItems.Clear();
                    Open();
                }
            };
            BottomButton(Lang.T("Ouvrir", "Open"), Open);
            BottomButton(Lang.T("Connexion SFTP…", "SFTP connection…"), delegate
            {
                var a = address.Text.Trim();
                // Owner is read before Close and passed on, so the SFTP window gets this
                // dialogue's owner.
                var o = Owner;
                Close();
                NetPlaces.OpenSftp(o, a.StartsWith("sftp://", StringComparison.OrdinalIgnoreCase) ? a : null);
            });
            // Sessions interactives SSH ou bureau à distance
            void Session(string scheme)
            {
                var a = address.Text.Trim();
                var i = a.IndexOf("://", StringComparison.Ordinal);
                a = scheme + "://" + (i < 0 ? a : a.Substring(i + 3));
                // The rebuilt address must parse for the chosen scheme; otherwise the dialogue
                // stays open with a hint.
                if (SftpAddress.Parse(a, scheme) == null)
                {
                    Warn(Lang.T("Saisissez d'abord l'adresse : utilisateur@serveur:port",
                        "Type the address first: user@server:port"));
                    return;
                }
                var o = Owner;
                Close();
                NetPlaces.OpenSession(o, a, scheme);
            }
            BottomButton(Lang.T("Terminal SSH…", "SSH terminal…"), () => Session("ssh"));
            BottomButton(Lang.T("Bureau à distance…", "Remote desktop…"), () => Session("rdp"));
            BottomButton(Lang.T("Explorer le réseau", "Browse the network"), delegate
            {
                Close();
                NetPlaces.ActivePane().Navigate(AddressBar.Network, true);
                NetPlaces.ActivePane().FocusList();
            });
            BottomButton(Lang.T("Retirer de la liste", "Remove from list"), delegate
            {
                // Removal works on the selected row's target; with nothing selected it does
                // nothing.
                var a = Marked();
                if (a == null) return;
                NetPlaces.Remove(a);
                Fill();
            });
            BottomButton(Lang.T("Fermer", "Close"), Close);
            Shown += (s, e) => address.Focus();
            Fill();
        }

        /// <summary>
        /// Rebuilds the list from NetPlaces.All: Item1 is the shown name, Item2 the target kept in
        /// Tag. An empty list shows a hint in the status line.
        /// </summary>
        void Fill()
        {
            List.Items.Clear();
            foreach (var place in NetPlaces.All)
            {
                var display = place.Item1;
                var target = place.Item2;
                List.Items.Add(new ListViewItem(new[] { display, target }) { Tag = target });
            }
            Status.Text = List.Items.Count == 0
                ? Lang.T("Saisissez une adresse : « Ouvrir », « Connecter le lecteur » ou « Enregistrer » (les emplacements apparaissent aussi sur la page Accueil).",
                    "Type an address: “Open”, “Map drive” or “Save” (saved locations also show on the Home page).")
                : "";
        }

        string Marked() { return List.SelectedItems.Count > 0 ? (string)List.SelectedItems[0].Tag : null; }

        /// <summary>
        /// A selected place wins over the typed address; an empty result does nothing and leaves
        /// the dialogue open.
        /// </summary>
        void Open()
        {
            var a = Marked() ?? address.Text.Trim();
            if (a.Length == 0) return;
            var owner = Owner;
            Close();
            NetPlaces.Open(owner, a);
        }
    }

    /// <summary>Client SFTP : liste du dossier distant ; F5 copie vers le
    /// panneau actif ou un dossier local.</summary>
    sealed class SftpForm : ToolForm
    {
        readonly TextBox _address, _password;
        readonly Label _where;
        readonly Button _connect;
        /// <summary>
        /// Null until Connect succeeds in parsing an address; Work refuses every remote action
        /// while it is null.
        /// </summary>
        SftpClient _client;
        /// <summary>
        /// Non-null means embedded mode: downloads and uploads use local dialogues rooted here
        /// instead of the active pane.
        /// </summary>
        readonly string _local;
        /// <summary>
        /// Remote folder of the last successful listing, used as the base for every remote
        /// operation.
        /// </summary>
        string _folder = "";
        /// <summary>
        /// Entries of the last listing; the rename and upload clash checks compare against these
        /// names.
        /// </summary>
        List<SftpItem> _items = new List<SftpItem>();

        public SftpForm(string address, string password = "", string local = null)
            : base("SFTP", 860, 580)
        {
            // In embedded mode the name column is narrower, both transfer buttons use file
            // dialogues, and no Close button is added.
            bool embedded = local != null;
            _local = local;
            _address = Box(Lang.T("Adresse", "Address"), 340, address ?? "sftp://");
            _password = Box(Lang.T("Mot de passe", "Password"), 150, "");
            _password.UseSystemPasswordChar = true;
            // The password is set after masking is turned on, so it is never shown in clear text.
            _password.Text = password;
            _connect = TopButton(Lang.T("Connexion", "Connect"), () => Connect());
            EndRow();
            TopButton(Lang.T("↑ Dossier parent", "↑ Parent folder"), () => Up());
            TopButton(Lang.T("Actualiser", "Refresh"), () => Show(_folder));
            TopButton(Lang.T("Nouveau dossier…", "New folder…"), () => NewFolder());
            TopButton(Lang.T("Renommer…", "Rename…"), () => RenameSelected());
            TopButton(Lang.T("Supprimer…", "Delete…"), () => DeleteSelected());
            EndRow();

            _where = Caption(Lang.T("Clé SSH ou agent : laissez le mot de passe vide.",
                "SSH key or agent: leave the password empty."));
            Column(Lang.T("Nom", "Name"), embedded ? 200 : 440, false);
            Column(Lang.T("Taille", "Size"), 110, true);
            Column(Lang.T("Modifié", "Modified"), 140, false);
            List.DoubleClick += (s, e) => OpenSelected();
            List.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; OpenSelected(); }
                else if (e.KeyCode == Keys.Back) { e.SuppressKeyPress = true; Up(); }
                else if (e.KeyCode == Keys.F2) RenameSelected();
                else if (e.KeyCode == Keys.Delete) DeleteSelected();
                else if (e.KeyCode == Keys.F5) Download();
            };
            // Zone des fichiers distants : accepte les fichiers déposés
            List.AllowDrop = true;
            // Drops are refused until connected and unless the data carries file paths.
            List.DragEnter += (s, e) => e.Effect = _client == null || !e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.None : DragDropEffects.Copy;
            List.DragDrop += (s, e) =>
            {
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                // BeginInvoke runs Upload after the drop handler returns, so its confirmation
                // dialogue opens outside the drag-drop event.
                if (files != null) BeginInvoke(new Action(() => Upload(files)));
            };

            BottomButton(embedded ? Lang.T("Télécharger… (F5)", "Download… (F5)")
                : Lang.T("Copier vers le panneau actif (F5)", "Copy to the active pane (F5)"), () => Download());
            BottomButton(embedded ? Lang.T("Envoyer des fichiers…", "Send files…")
                : Lang.T("Envoyer la sélection du panneau actif", "Send the active pane's selection"), () =>
            {
                if (embedded)
                {
                    using (var d = new OpenFileDialog { Multiselect = true, InitialDirectory = _local })
                        if (d.ShowDialog(this) == DialogResult.OK) Upload(d.FileNames);
                    return;
                }
                var p = NetPlaces.ActivePane();
                // In This PC or inside an archive there are no real paths to send, so an empty
                // array makes Upload show its hint.
                Upload(p.IsThisPC || p.IsArchive ? new string[0] : p.SelectedPaths().ToArray());
            });
            BottomButton(Lang.T("Enregistrer l'emplacement", "Save location"), () =>
            {
                var a = SftpAddress.Parse(_address.Text);
                if (a == null) return;
                // The parsed address is stored in its ToString form, with an empty name; the
                // password box is not included.
                NetPlaces.Put("", a.ToString());
                Status.Text = Lang.T("Emplacement enregistré (sans le mot de passe).",
                    "Location saved (without the password).");
            });
            if (!embedded) BottomButton(Lang.T("Fermer", "Close"), Close);

            StartPosition = FormStartPosition.CenterScreen;
            _address.KeyDown += EnterConnects;
            _password.KeyDown += EnterConnects;
            Shown += (s, e) =>
            {
                if (SftpAddress.Parse(_address.Text) != null) _password.Focus();
                else { _address.Focus(); _address.SelectionStart = _address.TextLength; }
            };
        }

        void EnterConnects(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Connect(); }
        }

        /// <summary>Se connecte au serveur (ou annule l'opération en cours).</summary>
        public void Connect()
        {
            // A second press while an operation runs cancels it instead of reconnecting.
            if (Cts != null) { Cts.Cancel(); return; }
            var parsed = SftpAddress.Parse(_address.Text);
            if (parsed == null)
            {
                Warn(Lang.T("Adresse attendue : sftp://utilisateur@serveur:port/dossier",
                    "Expected address: sftp://user@server:port/folder"));
                return;
            }
            // The OpenSSH sftp.exe in the system folder is preferred; if missing, the bare name
            // "sftp" is used.
            var sftp = Path.Combine(Environment.SystemDirectory, "OpenSSH\\sftp.exe");
            _client = new SftpClient
            {
                Address = parsed,
                Password = _password.Text,
                Program = File.Exists(sftp) ? sftp : "sftp",
                AskPassProgram = Application.ExecutablePath,
            };
            _folder = parsed.Folder;
            _items.Clear();
            List.Items.Clear();
            // The old listing is cleared first so nothing stale shows while the start folder is
            // read.
            Show(parsed.Folder);
        }

        /// <summary>
        /// Runs action, if any, and then lists folder on the same client in the background. On
        /// success, _folder and _items are replaced and the list is redrawn.
        /// </summary>
        void Work(string status, Action<SftpClient, CancellationToken> action, string folder)
        {
            if (_client == null) { Status.Text = Lang.T("Connectez-vous d'abord.", "Connect first."); return; }
            if (Cts != null) { System.Media.SystemSounds.Beep.Play(); return; }
            // The client is captured here, so a later Connect that swaps _client does not change
            // the client this operation uses.
            var client = _client;
            Status.Text = status;
            this.Background(_connect, ct =>
            {
                if (action != null) action(client, ct);
                return client.List(folder, ct);
            }, result =>
            {
                // The folder comes back from the listing rather than from the argument, so _folder
                // follows what the listing reports.
                _folder = result.Item1;
                _items = result.Item2;
                _where.Text = client.Address.Destination + " : " + _folder;
                List.BeginUpdate();
                List.Items.Clear();
                foreach (var it in _items)
                    List.Items.Add(new ListViewItem(new[] { it.Name + (it.IsDir ? "/" : it.IsLink ? " →" : ""),
                        it.IsDir ? "" : Fmt.Size(it.Size), it.Date }) { Tag = it });
                List.EndUpdate();
                Status.Text = _items.Count + Lang.T(" élément(s)", " item(s)");
            });
        }

        void Show(string folder)
        {
            Work(Lang.T("Lecture…", "Reading…"), null, folder);
        }

        List<SftpItem> Selected()
        {
            return List.SelectedItems.Cast<ListViewItem>().Select(i => (SftpItem)i.Tag).ToList();
        }

        void OpenSelected()
        {
            var sel = Selected();
            // Only a single selected folder or link opens; links are opened as folders.
            if (sel.Count == 1 && (sel[0].IsDir || sel[0].IsLink)) Show(SftpClient.Join(_folder, sel[0].Name));
        }

        void Up()
        {
            // "/home/u" gives "/home"; "/home" gives index 0 and so "/"; "/" and names with no
            // slash give -1 and nothing happens.
            var i = _folder.TrimEnd('/').LastIndexOf('/');
            if (i >= 0) Show(i == 0 ? "/" : _folder.Substring(0, i));
        }

        /// <summary>
        /// Rejects null or blank names, "." and "..", and any name containing '/'.
        /// </summary>
        static bool ValidName(string n) { return !string.IsNullOrWhiteSpace(n) && n != "." && n != ".." && n.IndexOf('/') < 0; }

        void NewFolder()
        {
            if (_client == null || Cts != null) return;
            var n = Prompt.Ask(this, Lang.T("Nom du nouveau dossier :", "New folder name:"), "", false);
            if (ValidName(n))
            {
                Work(Lang.T("Création…", "Creating…"), (c, ct) => c.MakeFolder(_folder, n, ct), _folder);
            }
        }

        void RenameSelected()
        {
            var sel = Selected();
            if (sel.Count != 1 || Cts != null) return;
            var n = Prompt.Ask(this, Lang.T("Nouveau nom :", "New name:"), sel[0].Name, false);
            if (!ValidName(n) || n == sel[0].Name) return;
            // The clash check is ordinal and case-sensitive, against the last listing only.
            if (_items.Any(i => i.Name == n)) { Warn(Lang.T("Ce nom existe déjà.", "That name already exists.")); return; }
            Work(Lang.T("Renommage…", "Renaming…"), (c, ct) => c.Rename(_folder, sel[0].Name, n, ct), _folder);
        }

        bool Confirm(string text)
        {
            // No is the default button, so pressing Enter does not confirm a deletion or
            // overwrite.
            return MessageBox.Show(this, text, Text, MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        static string Names(IList<string> n)
        {
            // Shows at most ten names; e.g. twelve names show the first ten and then "… (12)".
            return string.Join("\n", n.Take(10)) + (n.Count > 10 ? "\n… (" + n.Count + ")" : "");
        }

        void DeleteSelected()
        {
            var sel = Selected();
            if (sel.Count == 0 || Cts != null) return;
            if (!Confirm(Lang.T("Supprimer définitivement du serveur (dossiers avec leur contenu) ?\n\n",
                "Permanently delete from the server (folders with their contents)?\n\n")
                + Names(sel.Select(i => i.Name).ToList()))) return;
            // Deletion goes through Work, so the folder is listed again afterwards.
            Work(Lang.T("Suppression…", "Deleting…"), (c, ct) => c.Delete(_folder, sel, ct), _folder);
        }

        void Download()
        {
            var sel = Selected();
            if (sel.Count == 0 || Cts != null) return;
            string target;
            if (_local != null)
            {
                using (var d = new FolderBrowserDialog
                {
                    Description = Lang.T("Télécharger dans le dossier", "Download to folder"),
                    SelectedPath = _local
                })
                {
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    target = d.SelectedPath;
                }
            }
            else
            {
                var p = NetPlaces.ActivePane();
                if (p.IsThisPC || p.IsArchive)
                {
                    Warn(Lang.T("Ouvrez dans le panneau actif le dossier où copier.",
                        "Open the destination folder in the active pane."));
                    return;
                }
                target = p.CurrentPath;
            }
            // Remote names with characters Windows forbids stop the whole download before anything
            // is copied.
            var bad = sel.FirstOrDefault(i => i.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0);
            if (bad != null)
            {
                Warn(Lang.T("Nom impossible sous Windows : ", "Name not allowed on Windows: ") + bad.Name);
                return;
            }
            // A name clashes if a file or folder of that name already exists in the target.
            var clash = sel.Select(i => i.Name)
                .Where(n => File.Exists(Path.Combine(target, n)) || Directory.Exists(Path.Combine(target, n))).ToList();
            if (clash.Count > 0 && !Confirm(Lang.T("Déjà présents dans ", "Already in ") + target
                + Lang.T(" ; remplacer les fichiers (les dossiers sont fusionnés) ?\n\n",
                "; replace files (folders are merged)?\n\n") + Names(clash))) return;
            Work(Lang.T("Copie vers ", "Copying to ") + target + "…",
                (c, ct) => c.Download(_folder, sel.Select(i => i.Name).ToList(), target, ct), _folder);
        }

        /// <summary>Envoi de fichiers ou dossiers de la sélection du panneau
        /// actif (ou des fichiers déposés) vers le dossier distant courant.</summary>
        void Upload(string[] files)
        {
            if (Cts != null) return;
            if (files.Length == 0)
            {
                Status.Text = Lang.T("Sélectionnez des fichiers dans le panneau actif.",
                    "Select files in the active pane.");
                return;
            }
            // Trailing backslashes are removed first so a folder path like "C:\data\" yields
            // "data" for the clash check.
            var clash = files.Select(f => Path.GetFileName(f.TrimEnd('\\')))
                .Where(n => _items.Any(i => i.Name == n)).ToList();
            if (clash.Count > 0 && !Confirm(Lang.T("Déjà présents sur le serveur ; remplacer les fichiers (les dossiers sont fusionnés) ?\n\n",
                "Already on the server; replace files (folders are merged)?\n\n") + Names(clash))) return;
            // Full local paths are sent to the current remote folder, which is then listed again.
            Work(Lang.T("Envoi…", "Sending…"), (c, ct) => c.Upload(_folder, files, ct), _folder);
        }
    }
}
