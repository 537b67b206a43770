using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Obdara
{
    /// <summary>Volet de navigation (Ctrl+B) : Accueil, l'accès rapide, Ce PC et ses lecteurs, Réseau ;
    /// un dossier liste ses sous-dossiers quand on le déplie.</summary>
    sealed class NavPane : UserControl
    {
        private readonly TreeView _tree;
        private readonly TreeNode _home, _pc, _net;

        public event Action<string> NavigateRequested;

        public NavPane()
        {
            Width = Ui.S(220);
            _tree = new TreeView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, Font = Ui.Font,
                BackColor = Ui.Back, ForeColor = Ui.Fore, HideSelection = false, ShowLines = false,
                FullRowSelect = true, ItemHeight = Ui.S(24) };
            _home = new TreeNode(Lang.T("Accueil", "Home")) { Tag = AddressBar.Home };
            _pc = new TreeNode(Lang.T("Ce PC", "This PC")) { Tag = AddressBar.ThisPC };
            _net = new TreeNode(Lang.T("Réseau", "Network")) { Tag = AddressBar.Network };
            _tree.Nodes.Add(_home);
            foreach (var (name, path) in AddressBar.Places()) _tree.Nodes.Add(Folder(name, path));
            _tree.Nodes.Add(_pc);
            foreach (var d in DriveInfo.GetDrives()) _pc.Nodes.Add(Folder(SysIcons.DisplayName(d.Name), d.Name));
            _pc.Expand();
            _tree.Nodes.Add(_net);

            // les sous-dossiers sont lus à chaque dépliage (Ce PC garde ses lecteurs)
            _tree.BeforeExpand += (s, e) => { if (e.Node != _pc) Fill(e.Node); };
            // un clic (hors du +/-) ou le clavier mène le panneau actif au nœud ; SetCurrent ne passe par aucun des deux
            _tree.NodeMouseClick += (s, e) =>
            {
                if (e.Button == MouseButtons.Left && _tree.HitTest(e.Location).Location != TreeViewHitTestLocations.PlusMinus)
                    NavigateRequested?.Invoke((string)e.Node.Tag);
            };
            _tree.AfterSelect += (s, e) => { if (e.Action == TreeViewAction.ByKeyboard) NavigateRequested?.Invoke((string)e.Node.Tag); };
            Controls.Add(_tree);
            // caché, le volet n'a pu ni ajuster l'arbre à sa taille ni le faire défiler jusqu'au dossier courant
            VisibleChanged += delegate
            {
                if (!Visible) return;
                PerformLayout();
                _tree.SelectedNode?.EnsureVisible();
            };
        }

        // un dossier, avec un enfant d'attente pour montrer le + avant la lecture
        private static TreeNode Folder(string name, string path)
        {
            var node = new TreeNode(name) { Tag = path };
            node.Nodes.Add("…");
            return node;
        }

        private static void Fill(TreeNode node)
        {
            string folder = (string)node.Tag;
            node.Nodes.Clear();
            try
            {
                // comme AddressBar : sans dossiers cachés ni système, dans l'ordre naturel ("2" avant "10")
                var subs = Native.Enumerate(folder).Where(e => e.IsDirectory && (e.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0).Select(e => e.Name).ToList();
                subs.Sort(Native.StrCmpLogicalW);
                node.Nodes.AddRange(subs.Select(n => Folder(n, Path.Combine(folder, n))).ToArray());
            }
            catch (Exception) { }   // dossier illisible : rien à déplier
        }

        /// <summary>Sélectionne le nœud du dossier du panneau actif en dépliant ses parents, sans lever NavigateRequested.</summary>
        public void SetCurrent(string path)
        {
            TreeNode node = path == AddressBar.Home ? _home : path == AddressBar.ThisPC ? _pc : path == AddressBar.Network ? _net : null;
            if (node == null && !string.IsNullOrEmpty(path))
            {
                // le chemin et ses parents, du plus profond à la racine : "C:\A\B", "C:\A", "C:\"
                var chain = new List<string>();
                for (string p = path; !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p)) chain.Add(p);
                // la racine la plus profonde (accès rapide ou lecteur), puis on descend dossier par dossier
                var roots = _tree.Nodes.Cast<TreeNode>().Concat(_pc.Nodes.Cast<TreeNode>()).Where(n => n != _pc && n != _home && n != _net).ToList();
                int i = chain.FindIndex(p => (node = roots.FirstOrDefault(n => Same(n, p))) != null);
                for (i--; node != null && i >= 0; i--)
                {
                    if (!node.IsExpanded) node.Expand();   // un nœud déjà ouvert garde ce que l'utilisateur y a déplié
                    var child = node.Nodes.Cast<TreeNode>().FirstOrDefault(n => Same(n, chain[i]));
                    if (child == null) break;   // caché, archive… : on reste sur le parent
                    node = child;
                }
            }
            _tree.SelectedNode = node;
            node?.EnsureVisible();
        }

        private static bool Same(TreeNode node, string path) => string.Equals(node.Tag as string, path, StringComparison.OrdinalIgnoreCase);
    }
}
