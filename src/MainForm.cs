/*
 * Builds and runs the main window of a file manager: one to four side-by-side groups of tabbed
 * file panes, a command toolbar, an optional function-key bar, a folder tree on the left, a
 * preview pane on the right and a transfer queue panel at the bottom. The constructor wires each
 * toolbar button, menu item and shortcut to a small set of private actions. Most of them act on
 * _active, the pane last activated, and on Other, the current pane of the next group. Copies and
 * moves go through the shared TransferQueue, whose events are posted back to the UI thread to
 * refresh panes, folder sizes and the queue panel. Settings are read in the constructor and the
 * Load handler and written back in OnFormClosing under per-side key prefixes. Several options take
 * effect by saving a setting and restarting the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Obdara
{
	/// <summary>
	/// Obdara - navigateur de fichiers a deux panneaux
	/// </summary>
	internal sealed class MainForm : Form
	{
		/// <summary>
		/// Settings key prefixes indexed by pane group, so a group's values live under keys such as
		/// LeftPath or RightSort. The constructor clamps the pane count to 1..4, which keeps every
		/// Sides[i] lookup in range.
		/// </summary>
		static readonly string[] Sides = { "Left", "Right", "Third", "Fourth" };

		private TitleStrip _strip;
		private ToolStripDropDownButton _favsBtn;
		private readonly ToolStripMenuItem _miHidden, _miAutoSizes, _miFKeys, _miQueue, _miReplace, _miRowSelect, _miLink;
		private ToolStripDropDownButton smart, favs;
		private ToolStripButton sumButton;
		private ToolStripMenuItem miDesktop, miUpdate;
		/// <summary>
		/// One PaneTabs per group, from left to right. Its length is the pane count for the whole
		/// run, and changing that count goes through Relaunch.
		/// </summary>
		private readonly PaneTabs[] _tabs;
		/// <summary>
		/// Assigned only in SetActive. It stays null until the Load handler activates the first
		/// group's current tab.
		/// </summary>
		private FilePane _active;
		private NavPane _navPane;
		private ToolStripMenuItem _miNav;
		private SplitContainer _side;
		private PreviewPanel _preview;
		private ToolStripMenuItem _miPreview, _miThumbs;
		/// <summary>
		/// Preview width remembered while the preview is collapsed, so reopening it restores the
		/// last width. OnFormClosing saves it.
		/// </summary>
		private int _previewWidth;
		/// <summary>
		/// Queue panel height remembered while the queue is collapsed. ShowQueue reads it when
		/// reopening and writes it when hiding.
		/// </summary>
		private int _queueHeight;
		private readonly SplitContainer _outer;
		private readonly QueuePanel _queuePanel;
		private readonly ToolStrip _commands, _fkeys;
		/// <summary>
		/// Every split container made by BuildSplits. Because a container is added after its
		/// recursive call returns, the innermost comes first. With two panes the list holds the
		/// single splitter whose ratio is saved as "Split".
		/// </summary>
		private readonly List<SplitContainer> _splits = new List<SplitContainer>();
		private readonly TransferQueue _queue = new TransferQueue();
		/// <summary>
		/// Each look has its own settings key, so the navigation pane can be visible in one look
		/// and hidden in the other.
		/// </summary>
		private static string NavKey => Ui.Explorer ? "NavPane" : "NavPaneStd";
		/// <summary>
		/// Drive buttons currently in the toolbar, kept so RefreshDrives can remove and dispose
		/// them before it builds new ones.
		/// </summary>
		private readonly List<ToolStripItem> _driveBtns = new List<ToolStripItem>();

		/// <summary>
		/// Builds the UI in a fixed order: toolbar items, then pane groups and split containers,
		/// preview and queue panels, function-key bar and docked controls, then queue and link
		/// events. Restoring tabs and splitter ratios waits for Load, when the containers have
		/// their real sizes. Each element of args is a starting path for the group at the same
		/// index.
		/// </summary>
		public MainForm(string[] args)
		{
			// helpers de construction des barres
			ToolStripMenuItem Tool(string text, string keys, Action onClick) =>
				new ToolStripMenuItem(text, null, (_, __) => onClick()) { ShortcutKeyDisplayString = keys };
			// Drop-down button with a glyph image, padding and the themed renderer. In the
			// Explorer look it is used for the New, Sort and View menus.
			ToolStripDropDownButton Drop(string text, char glyph, Color ft) => new ToolStripDropDownButton(text, Ui.Glyph(glyph, ft, Ui.CmdIcon))
			{
				ShowDropDownArrow = true,
				Padding = new Padding(Ui.S(4), Ui.S(2), Ui.S(4), Ui.S(2)),
				DropDown = { Renderer = new ExplorerRenderer() }
			};
			// entrée de menu qui ouvre un dossier dans le panneau actif
			ToolStripMenuItem MenuItemFor(string path, string hint = null) =>
				new ToolStripMenuItem(path.Replace("&", "&&"), null, (_, __) =>
				{
					// MenuItemFor doubles '&' so that folder names containing it are not read as
					// mnemonic markers in the menu text. The click opens the folder in whichever
					// pane is active when it is clicked, not when the item was built.
					_active.Navigate(path, true);
					_active.FocusList();
				}) { ShortcutKeyDisplayString = hint };
			// Strips surrounding quotes and spaces, so a shell-quoted argument such as "\"D:\\My
			// Files\"" becomes D:\My Files before it is used as a pane path.
			args = args.Select(a => a.Trim('"', ' ')).ToArray();
			Text = "Obdara";
			// NetPlaces receives a delegate rather than a pane, so each call sees the pane that is
			// active at that moment. Remote sessions it starts are routed to OpenSession.
			NetPlaces.ActivePane = () => _active;
			NetPlaces.StartSession = OpenSession;
			Font = Ui.Font;
			BackColor = Ui.Back;
			ForeColor = Ui.Fore;
			// Sizes throughout this form go through Ui.S, so no automatic form scaling is applied
			// on top of them.
			AutoScaleMode = AutoScaleMode.None;
			KeyPreview = false;
			// If the embedded icon cannot be loaded, the failure is ignored and the window keeps
			// its default icon.
			try { Icon = new Icon(typeof(MainForm).Assembly.GetManifestResourceStream("Obdara.ico")); } catch { }
			MinimumSize = new Size(Ui.S(640), Ui.S(400));

			FilePane.ShowHidden = Settings.GetBool("ShowHidden", true);
			FilePane.AutoSizes = Settings.GetBool("AutoSizes", true);
			ExplorerListView.RowSelect = Settings.GetBool("RowSelect", true);
			// Clamps the stored pane count: a stored 0 gives 1 group and a stored 7 gives 4.
			int nPanes = Math.Max(1, Math.Min(4, Settings.GetInt("Panes", 2)));
			_tabs = new PaneTabs[nPanes];

			// barre d'outils
			_commands = new ToolStrip
			{
				Dock = DockStyle.Top,
				GripStyle = ToolStripGripStyle.Hidden,
				Renderer = new ExplorerRenderer(),
				BackColor = Ui.Chrome,
				ImageScalingSize = new Size(Ui.S(Ui.CmdIcon), Ui.S(Ui.CmdIcon)),
				Padding = new Padding(Ui.S(8), Ui.S(4), Ui.S(8), Ui.S(4)),
				Font = Ui.Font
			};
			// Command text is a blue tone in the Explorer look, with a lighter blue in dark mode.
			// The standard look uses the ink color.
			var cmdTextColor = Ui.Explorer ? (Ui.Dark ? Color.FromArgb(96, 176, 240) : Color.FromArgb(0, 103, 192)) : Ui.Ink;
			// bouton des favoris automatiques
			var smartBtn = new ToolStripDropDownButton(null, Ui.Glyph('\xE734', Color.FromArgb(0, 120, 215), Ui.CmdIcon))
			{
				ShowDropDownArrow = false,
				ToolTipText = Lang.T("Favoris automatiques : les 10 dossiers les plus ouverts", "Smart favorites: the 10 most opened folders")
			};
			smartBtn.DropDown.Renderer = new ExplorerRenderer();
			// Placeholder entry so the drop-down has content before its first opening.
			// DropDownOpening replaces it each time.
			smartBtn.DropDownItems.Add("…");
			// Rebuilt on every opening so that the list and its visit counts reflect Favorites at
			// that moment.
			smartBtn.DropDownOpening += (_, ___) =>
			{
				smartBtn.DropDownItems.Clear();
				var top = Favorites.Top(10);
				// Each folder shows its count as the shortcut hint, so a folder opened 12 times
				// reads "12 ×".
				foreach (var kv in top) smartBtn.DropDownItems.Add(MenuItemFor(kv.Key, kv.Value + " \u00d7"));
				// With no recorded folders, a single disabled line is shown and the clear command
				// is left out.
				if (top.Count == 0) smartBtn.DropDownItems.Add(new ToolStripMenuItem(Lang.T("(aucun dossier pour l'instant)", "(no folders yet)"))
					{ Enabled = false });
				else
				{
					smartBtn.DropDownItems.Add(new ToolStripSeparator());
					smartBtn.DropDownItems.Add(Lang.T("Effacer les favoris automatiques", "Clear smart favorites"), null,
						(_, __) => Favorites.ClearSmart());
				}
			};
			smart = smartBtn;
			favs = new ToolStripDropDownButton(null, Ui.Glyph('\xE735', Color.FromArgb(220, 160, 20), Ui.CmdIcon))
			{
				ShowDropDownArrow = false,
				ToolTipText = Lang.T("Favoris", "Favorites")
			};
			_favsBtn = favs;
			favs.DropDown.Renderer = new ExplorerRenderer();
			favs.DropDownItems.Add("…");
			favs.DropDownOpening += (_, ___) =>
			{
				favs.DropDownItems.Clear();
				// cur is captured when the menu opens, so Toggle acts on that folder even if
				// another pane becomes active before the click.
				var cur = _active.CurrentPath;
				// Toggling is disabled when the active pane has no path or is showing This PC. In
				// that case isFav is false and the item reads "Add".
				bool canToggle = cur != null && !_active.IsThisPC;
				bool isFav = canToggle && Favorites.IsManual(cur);
				// item d'état en tête : l'ajout / le retrait se fait juste ici
				favs.DropDownItems.Add(new ToolStripMenuItem(isFav
					? Lang.T("Retirer ce dossier des favoris", "Remove this folder from favorites")
					: Lang.T("Ajouter ce dossier aux favoris", "Add this folder to favorites"),
					null, (_, __) => Favorites.Toggle(cur)) { Enabled = canToggle });
				var manual = Favorites.Manual;
				// The separator is added only when manual favorites follow it.
				if (manual.Count > 0) favs.DropDownItems.Add(new ToolStripSeparator());
				foreach (var p in manual)
					favs.DropDownItems.Add(MenuItemFor(p, null));
			};

			// --------- OUTILS ---------
			var toolsDrop = new ToolStripDropDownButton(Lang.T("Outils", "Tools"), Ui.Glyph('\xE90F', cmdTextColor, Ui.CmdIcon))
			{
				Padding = new Padding(Ui.S(4), Ui.S(2), Ui.S(4), Ui.S(2))
			};
			// Passing the collapsed state turns this into a toggle: a collapsed preview is shown,
			// and a visible one is hidden.
			_miPreview = Tool(Lang.T("Panneau d'aperçu", "Preview pane"), "Ctrl+P", () => ShowPreview(_side.Panel2Collapsed));
			_miThumbs = Tool(Lang.T("Vue en vignettes (panneau actif)", "Thumbnail view (active pane)"), "Ctrl+G", ToggleThumbnails);
			toolsDrop.DropDownItems.AddRange(new ToolStripItem[]
			{
				Tool(Lang.T("Renommage en masse…", "Batch rename…"), "Ctrl+M", BatchRenameSelection),
				new ToolStripSeparator(),
				Tool(Lang.T("Rechercher dans ce dossier et ses sous-dossiers…", "Search this folder and subfolders…"), "Ctrl+Shift+F", () => OpenSearch(SearchForm.ScopeTree)),
				Tool(Lang.T("Rechercher sur tous les disques…", "Search all drives…"), "Ctrl+K", () => OpenSearch(SearchForm.ScopeComputer)),
				Tool(Lang.T("Rechercher les doublons…", "Find duplicates…"), "Ctrl+Shift+D", FindDuplicates),
				Tool(Lang.T("Comparer et synchroniser les panneaux…", "Compare and synchronize panes…"), "Ctrl+Shift+C", ComparePanes),
				Tool(Lang.T("Sommes de contrôle MD5 / SHA-256…", "MD5 / SHA-256 checksums…"), "Ctrl+Shift+H", Checksums),
				new ToolStripSeparator(),
				_miPreview, _miThumbs
			});
			// Syncs the check mark with the active pane each time the menu opens, since the
			// thumbnail state belongs to each pane.
			toolsDrop.DropDownOpening += (_, __) => _miThumbs.Checked = _active.ThumbnailView;
			toolsDrop.DropDown.Renderer = new ExplorerRenderer();

			// somme de contrôle des fichiers sélectionnés (colonne Checksum)
			sumButton = CmdButton("Checksum", '\xE73E', Color.FromArgb(150, 90, 200),
				Lang.T("Calculer MD5 ou SHA-256 des fichiers sélectionnés (colonne Checksum)", "Compute MD5 or SHA-256 of the selected files (Checksum column)"), () =>
				{
					// A new menu is built on every click. Its check mark shows the algorithm
					// currently held by ChecksumColumn.Algo.
					var menu = new ContextMenuStrip { Renderer = new ExplorerRenderer() };
					foreach (var algo in new[] { "MD5", "SHA-256" })
					{
						menu.Items.Add(new ToolStripMenuItem(algo, null, (_, __) =>
						{
							_active.ComputeChecksums(algo);
							_active.FocusList();
						}) { Checked = ChecksumColumn.Algo == algo });
					}
					// Disposal is posted to the message queue so the menu is not disposed while
					// its own Closed event is still running.
					menu.Closed += (_, __) => BeginInvoke((Action)menu.Dispose);
					// Opens the menu directly under the Checksum button, using the button's bounds
					// within the toolbar.
					menu.Show(_commands, new Point(sumButton.Bounds.Left, sumButton.Bounds.Bottom));
				});

			// The Explorer look gets a layout with drop-downs for New, Sort and View. The standard
			// look below has flat buttons plus sync and Explorer shortcuts.
			if (Ui.Explorer)
			{
				var newDrop = Drop(null, '\xE8F4', Color.FromArgb(220, 160, 20));
				newDrop.ToolTipText = Lang.T("Nouveau (dossier, onglet)", "New (folder, tab)");
				newDrop.DisplayStyle = ToolStripItemDisplayStyle.Image;
				// icône composite : dossier + pastille verte « + »
				using (var baseIcon = Ui.Glyph('\xE8F4', Color.FromArgb(220, 160, 20), Ui.CmdIcon))
				{
					// Draws a green disc with a white plus over the bottom-right part of the
					// folder glyph. With a 20-pixel icon, d = 11, the disc is (9,9,10,10), its
					// center is (14,14), each arm reaches a = 2 pixels from the center, and the
					// pen is max(1.5, 11/7) ≈ 1.57 wide.
					var icon = new Bitmap(baseIcon.Width, baseIcon.Height);
					using (var g = Graphics.FromImage(icon))
					{
						g.SmoothingMode = SmoothingMode.AntiAlias;
						g.DrawImage(baseIcon, 0, 0);
						int d = icon.Width * 11 / 20;
						var rect = new Rectangle(icon.Width - d, icon.Height - d, d - 1, d - 1);
						using (var bg = new SolidBrush(Color.FromArgb(16, 150, 70)))
							g.FillEllipse(bg, rect);
						using (var pen = new Pen(Color.White, Math.Max(1.5f, d / 7f)))
						{
							int cx = rect.X + rect.Width / 2, cy = rect.Y + rect.Height / 2, a = rect.Width / 4;
							g.DrawLine(pen, cx - a, cy, cx + a, cy);
							g.DrawLine(pen, cx, cy - a, cx, cy + a);
						}
					}
					newDrop.Image = icon;
				}
				// Both entries act on the active pane at click time: F7-style new folder, or a new
				// tab in the active group at the same path.
				newDrop.DropDownItems.Add(new ToolStripMenuItem(Lang.T("Dossier", "Folder"), Ui.Glyph('\xE8F4', Color.FromArgb(220, 160, 20), 16),
					(_, __) => _active.NewFolder()) { ShortcutKeyDisplayString = "F7" });
				newDrop.DropDownItems.Add(new ToolStripMenuItem(Lang.T("Onglet", "Tab"), null,
					(_, __) => ActiveTabs.NewTab(_active.CurrentPath, true).FocusList()) { ShortcutKeyDisplayString = "Ctrl+N" });

				// trier
				Func<ToolStripDropDownButton> makeSort = () =>
				{
					// Rebuilt on each opening so the checks match the active pane. The column
					// index passed to SortTo is the position in names: 0 name, 1 date modified, 2
					// type, 3 size.
					var drop = Drop(Lang.T("Trier", "Sort"), '\xE8CB', cmdTextColor);
					drop.DropDownOpening += (_, ___) =>
					{
						drop.DropDownItems.Clear();
						string[] names = { Lang.T("Nom", "Name"), Lang.T("Date de modification", "Date modified"), "Type", Lang.T("Taille", "Size") };
						for (int i = 0; i < names.Length; i++)
						{
							// Copy of the loop variable for the click closure. Capturing i
							// directly would give every item its final value, 4.
							int col = i;
							drop.DropDownItems.Add(new ToolStripMenuItem(names[i], null,
								(_, __) => _active.SortTo(col, _active.SortAscending)) { Checked = _active.SortColumn == i });
						}
						drop.DropDownItems.Add(new ToolStripSeparator());
						// Ascending and Descending keep the current sort column and change only
						// the direction.
						drop.DropDownItems.Add(new ToolStripMenuItem(Lang.T("Croissant", "Ascending"), null,
							(_, __) => _active.SortTo(_active.SortColumn, true)) { Checked = _active.SortAscending });
						drop.DropDownItems.Add(new ToolStripMenuItem(Lang.T("Décroissant", "Descending"), null,
							(_, __) => _active.SortTo(_active.SortColumn, false)) { Checked = !_active.SortAscending });
					};
					return drop;
				};

				// afficher
				Func<ToolStripDropDownButton> makeView = () =>
				{
					// View menu, rebuilt on each opening so every check reflects the current
					// state.
					var drop = Drop(Lang.T("Afficher", "View"), '\xE8A9', cmdTextColor);
					drop.DropDownOpening += (_, ___) =>
					{
						drop.DropDownItems.Clear();
						// Details and Thumbnails switch every pane in every group. The Ctrl+G
						// shortcut switches only the active pane.
						drop.DropDownItems.Add(new ToolStripMenuItem(Lang.T("Détails", "Details"), null,
							(_, __) => { foreach (var p in AllPanes) p.ThumbnailView = false; })
						{ Checked = !_active.ThumbnailView });
						drop.DropDownItems.Add(new ToolStripMenuItem(Lang.T("Vignettes", "Thumbnails"), null,
							(_, __) => { foreach (var p in AllPanes) p.ThumbnailView = true; })
						{ Checked = _active.ThumbnailView, ShortcutKeyDisplayString = "Ctrl+G" });
						drop.DropDownItems.Add(new ToolStripSeparator());
						drop.DropDownItems.Add(new ToolStripMenuItem(Lang.T("Volet de navigation (dossiers à gauche)", "Navigation pane (folders on the left)"), null,
							(_, __) => ToggleNavPane()) { Checked = _navPane.Visible, ShortcutKeyDisplayString = "Ctrl+B" });
						drop.DropDownItems.Add(new ToolStripMenuItem(Lang.T("Volet d'aperçu (contenu du fichier)", "Preview pane (file contents)"), null,
							(_, __) => ShowPreview(_side.Panel2Collapsed)) { Checked = !_side.Panel2Collapsed, ShortcutKeyDisplayString = "Ctrl+P" });
						drop.DropDownItems.Add(new ToolStripSeparator());
						var showMenu = new ToolStripMenuItem(Lang.T("Afficher", "Show"));
						showMenu.DropDown.Renderer = new ExplorerRenderer();
						showMenu.DropDownItems.Add(new ToolStripMenuItem(Lang.T("Éléments masqués", "Hidden items"), null,
							(_, __) => ToggleHidden()) { Checked = FilePane.ShowHidden, ShortcutKeyDisplayString = "Ctrl+H" });
						// Toggles the function-key bar and keeps the matching Options item in
						// step. The visibility is saved only in OnFormClosing.
						showMenu.DropDownItems.Add(new ToolStripMenuItem(Lang.T("Barre des touches de fonction", "Function key bar"), null,
							(_, __) => { _fkeys.Visible = !_fkeys.Visible; _miFKeys.Checked = _fkeys.Visible; }) { Checked = _fkeys.Visible });
						showMenu.DropDownItems.Add(new ToolStripMenuItem(Lang.T("Taille des dossiers automatique", "Automatic folder sizes"), null,
							(_, __) => ToggleAutoSizes()) { Checked = FilePane.AutoSizes });
						drop.DropDownItems.Add(showMenu);
					};
					return drop;
				};

				// transfert
				_commands.Items.AddRange(new ToolStripItem[]
				{
					newDrop,
					new ToolStripSeparator(),
					CmdButton(Lang.T("Copier vers", "Copy to"), '\xE8C8', Color.FromArgb(0, 120, 215),
						Lang.T("Copier la sélection vers l'autre panneau (F5)", "Copy the selection to the other pane (F5)"), () => TransferToOther(JobKind.Copy)),
					CmdButton(Lang.T("Déplacer vers", "Move to"), '\xE8DE', Color.FromArgb(0, 120, 215),
						Lang.T("Déplacer la sélection vers l'autre panneau (F6)", "Move the selection to the other pane (F6)"), () => TransferToOther(JobKind.Move)),
					CmdButton(Lang.T("Renommer", "Rename"), '\xE8AC', cmdTextColor,
						Lang.T("Renommer (F2)", "Rename (F2)"), () => _active.BeginRename()),
					CmdButton(null, '\xEB05', cmdTextColor,
						Lang.T("Calculer la taille des dossiers sélectionnés, ou de tous (F3)", "Compute the size of selected folders, or all (F3)"), () => _active.ComputeSizes(true), false),
					sumButton,
					toolsDrop,
					CmdButton(null, '\xE8AB', cmdTextColor,
						Lang.T("Échanger les panneaux (Ctrl+U)", "Swap panes (Ctrl+U)"), SwapPanes, false),
					new ToolStripSeparator(),
					CmdButton(null, '\xE8C6', cmdTextColor,
						Lang.T("Couper (Ctrl+X)", "Cut (Ctrl+X)"), () => _active.CopyToClipboard(true), false),
					CmdButton(null, '\xE8C8', cmdTextColor,
						Lang.T("Copier (Ctrl+C)", "Copy (Ctrl+C)"), () => _active.CopyToClipboard(false), false),
					CmdButton(null, '\xE77F', cmdTextColor,
						Lang.T("Coller (Ctrl+V) — via la file de transferts", "Paste (Ctrl+V) — via the transfer queue"), () => _active.Paste(), false),
					CmdButton(null, '\xE74D', cmdTextColor,
						Lang.T("Supprimer (Suppr / F8) — Maj pour supprimer définitivement", "Delete (Del / F8) — Shift to delete permanently"),
						() => _active.DeleteSelected(ModifierKeys.HasFlag(Keys.Shift)), false),
					new ToolStripSeparator(),
					makeSort(),
					makeView(),
					new ToolStripSeparator(),
					CmdButton(null, '\xE946', cmdTextColor,
						Lang.T("Propriétés (Alt+Entrée)", "Properties (Alt+Enter)"), () => _active.ShowProperties(), false),
					CmdButton(null, '\xE8B3', cmdTextColor,
						Lang.T("Sélectionner tout (Ctrl+A)", "Select all (Ctrl+A)"), () => _active.SelectAll(), false),
					CmdButton(null, '\xE739', cmdTextColor,
						Lang.T("Inverser la sélection", "Invert selection"), () => _active.InvertSelection(), false),
					CmdButton(null, '\xE72C', cmdTextColor,
						Lang.T("Actualiser (Ctrl+R)", "Refresh (Ctrl+R)"), () => _active.Reload(true), false),
					favs,
					CmdButton(null, '\xE756', cmdTextColor,
						Lang.T("Ouvrir un terminal ici", "Open a terminal here"), OpenTerminal, false),
					CmdButton(null, '\xE774', cmdTextColor,
						Lang.T("Réseau : lecteur réseau, emplacements, SFTP, WebDAV (Ctrl+Maj+E)", "Network: map a drive, locations, SFTP, WebDAV (Ctrl+Shift+E)"), ShowPlaces, false)
				});
			}
			else
			{
				// --------- barre standard ----------
				_commands.Items.AddRange(new ToolStripItem[]
				{
					CmdButton(Lang.T("Nouveau dossier", "New folder"), '\xE8F4', Color.FromArgb(220, 160, 20),
						Lang.T("Nouveau dossier (F7 / Ctrl+Maj+N)", "New folder (F7 / Ctrl+Shift+N)"), () => _active.NewFolder()),
					new ToolStripSeparator(),
					CmdButton(Lang.T("Copier vers", "Copy to"), '\xE8C8', Color.FromArgb(0, 120, 215),
						Lang.T("Copier la sélection vers l'autre panneau (F5)", "Copy the selection to the other pane (F5)"), () => TransferToOther(JobKind.Copy)),
					CmdButton(Lang.T("Déplacer vers", "Move to"), '\xE8DE', Color.FromArgb(0, 120, 215),
						Lang.T("Déplacer la sélection vers l'autre panneau (F6)", "Move the selection to the other pane (F6)"), () => TransferToOther(JobKind.Move)),
					CmdButton(Lang.T("Renommer", "Rename"), '\xE8AC', cmdTextColor,
						Lang.T("Renommer (F2)", "Rename (F2)"), () => _active.BeginRename()),
					CmdButton(Lang.T("Tailles", "Sizes"), '\xEB05', Color.FromArgb(16, 137, 62),
						Lang.T("Calculer la taille des dossiers sélectionnés, ou de tous (F3)", "Compute the size of selected folders, or all (F3)"), () => _active.ComputeSizes(true)),
					sumButton,
					toolsDrop,
					CmdButton(null, '\xE8AB', cmdTextColor,
						Lang.T("Échanger les panneaux (Ctrl+U)", "Swap panes (Ctrl+U)"), SwapPanes, false),
					new ToolStripSeparator(),
					CmdButton(null, '\xE8C6', cmdTextColor,
						Lang.T("Couper (Ctrl+X)", "Cut (Ctrl+X)"), () => _active.CopyToClipboard(true), false),
					CmdButton(null, '\xE8C8', cmdTextColor,
						Lang.T("Copier (Ctrl+C)", "Copy (Ctrl+C)"), () => _active.CopyToClipboard(false), false),
					CmdButton(null, '\xE77F', cmdTextColor,
						Lang.T("Coller (Ctrl+V) — via la file de transferts", "Paste (Ctrl+V) — via the transfer queue"), () => _active.Paste(), false),
					CmdButton(null, '\xE74D', cmdTextColor,
						Lang.T("Supprimer (Suppr / F8) — Maj pour supprimer définitivement", "Delete (Del / F8) — Shift to delete permanently"),
						() => _active.DeleteSelected(ModifierKeys.HasFlag(Keys.Shift)), false),
					CmdButton(null, '\xE946', cmdTextColor,
						Lang.T("Propriétés (Alt+Entrée)", "Properties (Alt+Enter)"), () => _active.ShowProperties(), false),
					CmdButton(null, '\xE8B3', cmdTextColor,
						Lang.T("Sélectionner tout (Ctrl+A)", "Select all (Ctrl+A)"), () => _active.SelectAll(), false),
					CmdButton(null, '\xE739', cmdTextColor,
						Lang.T("Inverser la sélection", "Invert selection"), () => _active.InvertSelection(), false),
					CmdButton(null, '\xE72C', cmdTextColor,
						Lang.T("Actualiser (Ctrl+R)", "Refresh (Ctrl+R)"), () => _active.Reload(true), false),
					smart,
					favs,
					new ToolStripSeparator(),
					new ToolStripSeparator(),
					new ToolStripSeparator(),
					CmdButton(null, '\xE895', cmdTextColor,
						Lang.T("Même dossier dans l'autre panneau (Ctrl+=)", "Same folder in the other pane (Ctrl+=)"), SyncOther, false),
					CmdButton(null, '\xE756', cmdTextColor,
						Lang.T("Ouvrir un terminal ici", "Open a terminal here"), OpenTerminal, false),
					CmdButton(null, '\xEC50', cmdTextColor,
						Lang.T("Ouvrir ce dossier dans l'Explorateur Windows", "Open this folder in Windows Explorer"), OpenInExplorer, false),
					CmdButton(null, '\xE8CE', cmdTextColor,
						Lang.T("Réseau : lecteur réseau, emplacements, SFTP, WebDAV (Ctrl+Maj+E)", "Network: map a drive, locations, SFTP, WebDAV (Ctrl+Shift+E)"), ShowPlaces, false)
				});
			}


		// bandeau du lien Valdanex (état, morceau en cours, suivants)
		_strip = new TitleStrip(this);
		// The link strip option starts from the "Valdanex" setting, and defaults to on.
		_miLink = new ToolStripMenuItem(Lang.T("Afficher et contrôler Valdanex (en ligne, morceau, suivants)",
			"Show and control Valdanex (online, track, next)")) { Checked = Settings.GetBool("Valdanex", true) };
		// The item has no automatic check-on-click, so the handler flips Checked itself, saves it
		// right away and redraws the strip.
		_miLink.Click += (_, __) => { _miLink.Checked = !_miLink.Checked; Settings.Set("Valdanex", _miLink.Checked); UpdateLink(); };
		// Drive buttons are inserted right after the favorites button. This happens before the
		// right-aligned options, language and theme items are added.
		RefreshDrives();

			// --------- OPTIONS (engrenage, tout à droite) ---------
			var optDrop = new ToolStripDropDownButton(null, Ui.Glyph('\xE712', Ui.Ink, Ui.CmdIcon))
			{
				Alignment = ToolStripItemAlignment.Right,
				ToolTipText = "Options",
				ShowDropDownArrow = false
			};
			// Same toggle pattern as the preview: the collapsed state of the queue panel decides
			// whether it opens.
			_miQueue = new ToolStripMenuItem(Lang.T("File de transferts", "Transfer queue"), null, (_, __) => ShowQueue(_outer.Panel2Collapsed))
			{ ShortcutKeyDisplayString = "Ctrl+T" };
			_miHidden = new ToolStripMenuItem(Lang.T("Afficher les éléments masqués", "Show hidden items"), null, (_, __) => ToggleHidden())
			{
				Checked = FilePane.ShowHidden,
				ShortcutKeyDisplayString = "Ctrl+H"
			};
			_miAutoSizes = new ToolStripMenuItem(Lang.T("Calculer automatiquement la taille des dossiers", "Compute folder sizes automatically"),
				null, (_, __) => ToggleAutoSizes())
			{
				Checked = FilePane.AutoSizes
			};
			// RowSelect is a static flag shared by all lists. After flipping it, each pane's List
			// is cast to ExplorerListView and re-applies the mode, so open panes change at once.
			_miRowSelect = new ToolStripMenuItem(Lang.T("Sélection sur la ligne entière (sinon sur le nom du fichier)", "Select the whole row (otherwise the file name only)"),
				null, (_, __) =>
				{
					ExplorerListView.RowSelect = !ExplorerListView.RowSelect;
					_miRowSelect.Checked = ExplorerListView.RowSelect;
					foreach (var p in AllPanes) ((ExplorerListView)p.List).ApplyRowSelect();
				})
			{
				Checked = ExplorerListView.RowSelect
			};
			_miFKeys = new ToolStripMenuItem(Lang.T("Barre des touches de fonction", "Function key bar"), null, (_, __) =>
			{
				_fkeys.Visible = !_fkeys.Visible;
				_miFKeys.Checked = _fkeys.Visible;
			})
			{
				// Starts from the saved visibility. With no saved value, the bar shows only in the
				// standard look.
				Checked = Settings.GetBool("FKeys", !Ui.Explorer)
			};
			// Asks for the inverse of the current check state, then reads Enabled back, so the
			// check reflects what actually took effect. Any exception is shown in a message box
			// and leaves the check unchanged.
			_miReplace = new ToolStripMenuItem(Lang.T("Remplacer l'Explorateur Windows (dossiers et lecteurs)", "Replace Windows Explorer (folders and drives)"), null, (_, __) =>
			{
				try
				{
					ExplorerReplace.Set(!_miReplace.Checked);
					_miReplace.Checked = ExplorerReplace.Enabled;
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message, "Obdara", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			})
			{
				Checked = ExplorerReplace.Enabled
			};
			// Same pattern as the Explorer replacement item: request the change, read the real
			// state back, and report exceptions.
			miDesktop = new ToolStripMenuItem(Lang.T("Double-clic sur le Bureau : ouvrir Obdara", "Double-click on the desktop opens Obdara"), null, (_, __) =>
			{
				try
				{
					DesktopLaunch.Set(!miDesktop.Checked);
					miDesktop.Checked = DesktopLaunch.Enabled;
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message, "Obdara", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			})
			{
				Checked = DesktopLaunch.Enabled
			};
			optDrop.DropDownItems.AddRange(new ToolStripItem[]
			{
				_miQueue, _miHidden, _miAutoSizes, _miRowSelect, _miFKeys, new ToolStripSeparator(),
				_miReplace, miDesktop,
				new ToolStripMenuItem(Lang.T("À propos de Obdara", "About Obdara"), null, (_, __) => About())
			});
			// Index 4 places the link item just before the function-key bar item.
			optDrop.DropDownItems.Insert(4, _miLink);
			miUpdate = new ToolStripMenuItem(Lang.T("Vérifier les mises à jour au démarrage", "Check for updates at startup"), null,
				(_, __) => { miUpdate.Checked = !miUpdate.Checked; Settings.Set("UpdateCheck", miUpdate.Checked); })
			{
				Checked = Settings.GetBool("UpdateCheck", true)
			};
			// Inserting at Count - 1 puts each later item before About. Every further insert lands
			// after the previous one, so About stays last.
			optDrop.DropDownItems.Insert(optDrop.DropDownItems.Count - 1, miUpdate);
			var panesMenu = new ToolStripMenuItem(Lang.T("Nombre de panneaux (redémarre Obdara)", "Number of panes (restarts Obdara)"));
			for (int n = 1; n <= 4; n++)
			{
				int k = n;
				// Choosing the current count does nothing. Any other count is saved and the
				// process restarts.
				panesMenu.DropDownItems.Add(new ToolStripMenuItem(n.ToString(), null, (_, __) =>
				{
					if (k != nPanes) Relaunch("Panes", k);
				}) { Checked = k == nPanes });
			}
			panesMenu.DropDown.Renderer = new ExplorerRenderer();
			optDrop.DropDownItems.Insert(optDrop.DropDownItems.Count - 1, panesMenu);
			var miOp = new ToolStripMenuItem(Lang.T("Transparence de la fenêtre", "Window transparency"));
			// The stored percentage is clamped to 30..100: a stored 20 gives Opacity 0.3, and 150
			// gives fully opaque.
			Opacity = Math.Max(30, Math.Min(100, Settings.GetInt("Opacity", 100))) / 100.0;
			foreach (int p in new[] { 100, 90, 80, 70, 60, 50, 40 })
			{
				// Labels show transparency, not opacity, so p = 80 reads "20 %". The check
				// compares the rounded current opacity with p.
				var it = new ToolStripMenuItem(p == 100 ? Lang.T("Aucune (opaque)", "None (opaque)") : (100 - p) + " %")
				{
					Checked = Math.Round(Opacity * 100) == p
				};
				it.Click += (_, __) =>
				{
					Opacity = p / 100.0;
					Settings.Set("Opacity", p);
					// Unchecks every sibling and checks the chosen one, keeping a single selection
					// in the submenu.
					foreach (ToolStripMenuItem o in miOp.DropDownItems) o.Checked = o == it;
				};
				miOp.DropDownItems.Add(it);
			}
			miOp.DropDown.Renderer = new ExplorerRenderer();
			optDrop.DropDownItems.Insert(optDrop.DropDownItems.Count - 1, miOp);
			// The look is switched by restarting with the other value.
			var miLook = new ToolStripMenuItem(Lang.T("Affichage Explorateur Windows (sinon standard Obdara) — redémarre", "Windows Explorer look (otherwise standard Obdara) — restarts"),
				null, (_, __) => Relaunch("Look", Ui.Explorer ? "Standard" : "Explorer")) { Checked = Ui.Explorer };
			optDrop.DropDownItems.Insert(optDrop.DropDownItems.Count - 1, miLook);
			_miNav = new ToolStripMenuItem(Lang.T("Volet de navigation (dossiers à gauche)", "Navigation pane (folders on the left)"),
				null, (_, __) => ToggleNavPane())
			{
				Checked = Settings.GetBool(NavKey, Ui.Explorer),
				ShortcutKeyDisplayString = "Ctrl+B"
			};
			optDrop.DropDownItems.Insert(optDrop.DropDownItems.Count - 1, _miNav);
			optDrop.DropDown.Renderer = new ExplorerRenderer();
			_commands.Items.Add(optDrop);
			// The button names the language it switches to. The click saves the negated English
			// flag and restarts.
			_commands.Items.Add(new ToolStripButton(Lang.En ? "FR" : "EN", null, (_, __) => Relaunch("English", !Lang.En))
			{
				Alignment = ToolStripItemAlignment.Right,
				ToolTipText = Lang.T("Switch to English", "Passer en français")
			});
			// bascule clair / sombre (juste à gauche du FR/EN)
			_commands.Items.Add(new ToolStripButton(null, Ui.Glyph(Ui.Dark ? '\xE706' : '\xE708', Ui.Ink, Ui.CmdIcon),
				(_, __) => Relaunch("Dark", !Ui.Dark))
			{
				Alignment = ToolStripItemAlignment.Right,
				ToolTipText = Ui.Dark ? Lang.T("Mode clair", "Light mode") : Lang.T("Mode sombre", "Dark mode")
			});

			// panneaux : des onglets côte à côte, séparés par des volets réglables
			for (int i = 0; i < nPanes; i++)
			{
				// Copy of the loop index for the pane factory closure, which runs later each time
				// a tab opens in this group.
				int idx = i;
				_tabs[idx] = new PaneTabs(() =>
				{
					// All panes share one queue. OtherPane resolves the neighbouring group when it
					// is called, so it follows tab switches.
					var p = new FilePane { Queue = _queue };
					p.OtherPane = () => OtherOf(p);
					p.Activated += x => SetActive(x);
					p.PathChanged += x =>
					{
						// Visits are counted only after startup, so folders restored at launch are
						// not counted. This PC and archive views are never counted.
						if (_started && !x.IsThisPC && !x.IsArchive) Favorites.Visit(x.CurrentPath);
						// Only the active pane drives the navigation tree. Its home view is
						// reported as AddressBar.Home rather than a path.
						if (x == _active) _navPane?.SetCurrent(x.IsHome ? AddressBar.Home : x.CurrentPath);
					};
					// hérite des préférences de l'onglet d'où il est ouvert
					var from = _tabs[idx]?.Current;
					// from is the group's current tab. It, or _tabs[idx] itself while the group is
					// being built, can be null for the first tab. In that case the per-side
					// settings, such as LeftColumns or RightSort, are used instead of copying the
					// neighbour.
					p.ColumnWidths = from?.ColumnWidths ?? Settings.Get(Sides[idx] + "Columns");
					p.ColumnOrder = from?.ColumnOrder ?? Settings.Get(Sides[idx] + "ColumnOrder");
					p.FontSize = from?.FontSize ?? Settings.GetInt(Sides[idx] + "FontSize", 9);
					p.ThumbnailView = from?.ThumbnailView ?? Settings.GetBool(Sides[idx] + "Thumbs", false);
					p.SetSort(from?.SortColumn ?? Settings.GetInt(Sides[idx] + "Sort", 0),
						from?.SortAscending ?? Settings.GetBool(Sides[idx] + "Asc", true));
					return p;
				}) { Dock = DockStyle.Fill };
				// le changement d'onglet au clavier (Ctrl+Tab) active le panneau montré
				_tabs[idx].CurrentChanged += p => SetActive(p);
			}
			// Nests the groups in split containers and records each one in _splits.
			Control split = BuildSplits(0);

			// Opening a folder from the queue panel navigates the pane that is active at that
			// moment.
			_queuePanel = new QueuePanel(_queue) { Dock = DockStyle.Fill };
			_queuePanel.CloseRequested += () => ShowQueue(false);
			_queuePanel.OpenFolderRequested += p => { _active.Navigate(p, true); _active.FocusList(); };
			// Top area for the panes, bottom area for the queue. FixedPanel.Panel2 keeps the queue
			// height fixed when the window is resized.
			_outer = new SplitContainer
			{
				Dock = DockStyle.Fill,
				Orientation = Orientation.Horizontal,
				SplitterWidth = Ui.S(5),
				BackColor = Ui.Splitter,
				FixedPanel = FixedPanel.Panel2,
				TabStop = false
			};

			// volet latéral à droite : aperçu d'un fichier
			_preview = new PreviewPanel { Dock = DockStyle.Fill };
			_preview.CloseRequested += () => ShowPreview(false);
			// Pane area on the left and preview on the right. FixedPanel.Panel2 keeps the preview
			// width when the window is resized.
			_side = new SplitContainer
			{
				Dock = DockStyle.Fill,
				Orientation = Orientation.Vertical,
				SplitterWidth = Ui.S(5),
				BackColor = Ui.Splitter,
				FixedPanel = FixedPanel.Panel2,
				TabStop = false
			};
			_side.Panel1.BackColor = _side.Panel2.BackColor = Ui.Back;
			_side.Panel1.Controls.Add(split);
			_side.Panel2.Controls.Add(_preview);
			// Starts collapsed. Load shows it if the "Preview" setting was on.
			_side.Panel2Collapsed = true;
			_previewWidth = Settings.GetInt("PreviewWidth", Ui.S(340));
			// suit la sélection du panneau actif
			var previewTimer = new Timer { Interval = 300 };
			// Polls every 300 ms instead of listening to selection events. It does nothing while
			// the preview is hidden or before a pane is active.
			previewTimer.Tick += (_, __) =>
			{
				if (!_side.Panel2Collapsed && _active != null)
					_preview.Preview(_active.CursorEntry, _active.IsArchive);
			};
			previewTimer.Enabled = true;
			// Nesting: _outer.Panel1 holds _side, whose Panel1 holds the pane splits. The queue
			// panel sits below the preview and panes together.
			_outer.Panel1.Controls.Add(_side);
			_outer.Panel2.Controls.Add(_queuePanel);
			_outer.Panel2Collapsed = true;

			// barre des touches de fonction (style Total Commander) en bas
			_fkeys = new ToolStrip
			{
				Dock = DockStyle.Bottom,
				GripStyle = ToolStripGripStyle.Hidden,
				Renderer = new ExplorerRenderer(),
				BackColor = Ui.Back,
				Padding = new Padding(Ui.S(4), Ui.S(1), Ui.S(4), Ui.S(1)),
				Visible = _miFKeys.Checked
			};
			// Adds a text-only button labelled with the key and its action. The keys themselves
			// are handled in ProcessCmdKey.
			void FK(string key, string label, Action a)
			{
				_fkeys.Items.Add(new ToolStripButton(key + "  " + label, null, (_, __) => a())
				{
					DisplayStyle = ToolStripItemDisplayStyle.Text,
					Padding = new Padding(Ui.S(6), 0, Ui.S(6), 0)
				});
			}
			FK("F2", Lang.T("Renommer", "Rename"), () => _active.BeginRename());
			FK("F3", Lang.T("Tailles", "Sizes"), () => _active.ComputeSizes(true));
			FK("F5", Lang.T("Copier →", "Copy →"), () => TransferToOther(JobKind.Copy));
			FK("F6", Lang.T("Déplacer →", "Move →"), () => TransferToOther(JobKind.Move));
			FK("F7", Lang.T("Nouveau dossier", "New folder"), () => _active.NewFolder());
			FK("F8", Lang.T("Supprimer", "Delete"), () => _active.DeleteSelected(false));
			// With a single group Other is null, so the active pane just takes focus again.
			FK("Tab", Lang.T("Autre panneau", "Other pane"), () => SetActive(Other ?? _active).FocusList());
			FK("Ctrl+T", Lang.T("File de transferts", "Transfer queue"), () => ShowQueue(_outer.Panel2Collapsed));

			// A one-pixel line docked under the toolbar.
			var bottomLine = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Ui.Line };
			// Docking is resolved from the last-added control back to the first. _fkeys and
			// _commands, added last, take the outer edges, bottomLine sits under the toolbar, the
			// navigation pane takes the left edge, and _outer, added first, fills what remains.
			Controls.Add(_outer);
		// volet de navigation à gauche (arborescence des dossiers)
		_navPane = new NavPane { Dock = DockStyle.Left, Visible = Settings.GetBool(NavKey, Ui.Explorer) };
		_navPane.NavigateRequested += p => { _active.Navigate(p, true); _active.FocusList(); };
		_navPane.ContextMenuStrip = new ContextMenuStrip { Renderer = new ExplorerRenderer() };
		_navPane.ContextMenuStrip.Items.Add(new ToolStripMenuItem(
			Lang.T("Masquer le volet de navigation", "Hide the navigation pane"), null, (_, __) => ToggleNavPane())
		{ ShortcutKeyDisplayString = "Ctrl+B" });
		Controls.Add(_navPane);
		Controls.Add(bottomLine);
		Controls.Add(_commands);
		Controls.Add(_fkeys);

			// parle à la file : demande du choix, retransmission au fil, relance admin
			_queue.ResolveConflict = (job, info) => (ConflictChoice)Invoke((Func<ConflictChoice>)(() =>
			{
				// Invoke blocks the queue's calling thread until the dialog returns, so the
				// transfer waits for the user's answer. The queue panel is opened first so the job
				// in conflict is in view.
				ShowQueue(true);
				return ConflictForm.Ask(this, job, info);
			}));
			_queue.JobChanged += job =>
			{
				// The event can come before the handle exists or after disposal, and BeginInvoke
				// needs a live handle; it can also go away between the check and BeginInvoke, so a
				// failure there is ignored. Work is posted to the UI thread.
				if (IsDisposed || !IsHandleCreated) return;
				// OnJobChanged runs first to refresh the display. RetryAsAdmin may then mark the
				// job Done and call OnJobChanged again.
				try { BeginInvoke((Action)(() => { OnJobChanged(job); RetryAsAdmin(job); })); } catch (InvalidOperationException) { }
			};
			// Same guard as for queue events. Any exception from BeginInvoke is ignored.
			ValdanexLink.Changed += () => { if (!IsDisposed && IsHandleCreated) { try { BeginInvoke((Action)UpdateLink); } catch { } } };
			UpdateLink();
			// The strip is drawn once with the current state before the link starts raising
			// Changed.
			ValdanexLink.Start();

			// titre de la fenêtre : suit la progression globale
			var titleTimer = new Timer { Interval = 1000 };
			titleTimer.Tick += (_, __) =>
			{
				// A negative percentage means there is nothing to report, and the title stays
				// plain. A value of 42 gives "Obdara — 42 %". The title is assigned only when it
				// changes.
				int pct = _queuePanel.OverallPercent();
				string t = pct >= 0 ? "Obdara — " + pct + " %" : "Obdara";
				if (Text != t) Text = t;
			};
			titleTimer.Enabled = true;

			// Bounds are restored before the form is shown, so StartPosition can still take
			// effect.
			RestoreWindow();
			// Toggling TopMost on and off brings the new window in front of others without leaving
			// it always on top.
			Shown += (_, __) => { TopMost = true; TopMost = false; Activate(); };
			Load += (_, __) =>
			{
				// "Split" is stored per mille: 500 gives a ratio of 0.5. It is read only for
				// exactly two groups. Other counts keep the equal ratios set by BuildSplits.
				if (_splits.Count > 0 && nPanes == 2) _splits[0].Tag = Settings.GetInt("Split", 500) / 1000.0;
				// The preview is shown before the ratios are applied, because showing it narrows
				// the pane area the ratios are measured on.
				if (Settings.GetBool("Preview", false)) ShowPreview(true);
				foreach (var s in _splits) ApplyRatio(s);
				// Read before ShowQueue, which sizes the reopened panel from _queueHeight.
				_queueHeight = Settings.GetInt("QueueHeight", Ui.S(200));
				if (Settings.GetBool("Queue", true)) ShowQueue(true);
				for (int i = 0; i < nPanes; i++)
				{
					// An argument replaces the visible tab of the group at the same index. With
					// one argument, only the first group changes and the others restore their
					// saved paths.
					RestoreTabs(_tabs[i], Sides[i], i < args.Length ? args[i] :
						Settings.Get(Sides[i] + "Path", DefaultPath(i)), i < args.Length);
				}
				SetActive(_tabs[0].Current);
				_tabs[0].Current.FocusList();
				// Set last, so the restores above do not count as favorite visits in the
				// PathChanged handler.
				_started = true;
				if (Settings.GetBool("UpdateCheck", true)) CheckUpdate();
			};
		}

		/// <summary>
		/// True only when the link is available and the user has left the strip enabled.
		/// </summary>
		private bool LinkOn => ValdanexLink.Available && _miLink.Checked;

		/// <summary>
		/// Builds the strip text from the link state. Offline gives a fixed message. Otherwise the
		/// version is followed by the song: an artist "A" with a paused title "T" gives "♪ A – T
		/// (paused)", and an empty title gives "nothing playing". next stays empty unless NextText
		/// has content.
		/// </summary>
		private void UpdateLink()
		{
			string text; string next = "";
			if (!ValdanexLink.Available)
				text = Lang.T("Valdanex hors ligne", "Valdanex offline");
			else
			{
				string song = ValdanexLink.Title.Length > 0
					? "♪ " + (ValdanexLink.Artist.Length > 0 ? ValdanexLink.Artist + " – " : "") + ValdanexLink.Title
					  + (ValdanexLink.Playing ? "" : Lang.T(" (pause)", " (paused)"))
					: Lang.T("rien en lecture", "nothing playing");
				text = "Valdanex " + ValdanexLink.AppVersion + "  ·  " + song;
				if (ValdanexLink.NextText.Length > 0)
					next = Lang.T("Suivants : ", "Next: ") + ValdanexLink.NextText;
			}
			_strip.SetState(_miLink.Checked, LinkOn, ValdanexLink.Available, ValdanexLink.Playing, text, next);
		}

		/// <summary>
		/// Queries the latest version on a worker thread. The continuation runs on the UI thread
		/// through a scheduler captured here, which must happen while the UI thread is calling.
		/// </summary>
		private void CheckUpdate()
		{
			var scheduler = System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext();
			System.Threading.Tasks.Task.Run(() => UpdateCheck.Latest())
				.ContinueWith(t =>
				{
					string latest = t.Result;
					// Stops if the window has closed meanwhile, or if the reported version is not
					// newer than the running one.
					if (IsDisposed || !UpdateCheck.IsNewer(latest, UpdateCheck.Current)) return;
					// A version the user declined once is not offered again. Answering No records
					// it under "UpdateSkipped".
					if (Settings.Get("UpdateSkipped") == latest) return;
					string msg = Lang.T("Obdara " + latest + " est disponible (vous avez la " + UpdateCheck.Current
						+ ").\n\nOuvrir la page de téléchargement ?",
						"Obdara " + latest + " is available (you have " + UpdateCheck.Current
						+ ").\n\nOpen the download page?");
					if (MessageBox.Show(this, msg, Lang.T("Mise à jour", "Update"),
						MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
					{
						try { Process.Start(UpdateCheck.Page); } catch { }
					}
					else Settings.Set("UpdateSkipped", latest);
				}, scheduler);
		}

		// relance Obdara avec une option changée (écrite avant la fermeture,
		// rétablie si la fermeture est annulée)
		private void Relaunch(string key, object value)
		{
			// Saves the old value, writes the new one and closes. OnFormClosing saves settings, so
			// the new value is on disk before the new process starts.
			string old = Settings.Get(key);
			Settings.Set(key, value);
			Close();
			// If the close went through, the form is disposed and a new instance is started. If
			// the user cancelled because transfers were pending, the old value is put back in
			// memory.
			if (IsDisposed) Process.Start(Application.ExecutablePath);
			else Settings.Set(key, old);
		}

		// Reconstruit les boutons des lecteurs dans la barre, juste après les favoris
		private void RefreshDrives()
		{
			// Removes and disposes the previous drive buttons, so repeated device-change messages
			// do not accumulate buttons.
			foreach (var d in _driveBtns) { _commands.Items.Remove(d); d.Dispose(); }
			_driveBtns.Clear();
			// Drive buttons go right after the favorites button. at advances with each insert so
			// the drives keep the order GetDrives returns.
			int at = _commands.Items.IndexOf(_favsBtn) + 1;
			foreach (var d in DriveInfo.GetDrives())
			{
				// A root such as "C:\" becomes the button text "C:".
				string letter = d.Name.TrimEnd('\\');
				string label = "";
				string root = d.Name;
				if (d.DriveType != DriveType.Network)
				{
					// The volume label is read only for non-network drives that report ready. Any
					// exception leaves the label empty.
					try { if (d.IsReady) label = d.VolumeLabel; } catch { }
				}
				char icon = d.DriveType == DriveType.Network ? '\xE8CE'
					: d.DriveType == DriveType.Removable ? '\xE88E'
					: d.DriveType == DriveType.CDRom ? '\xE958' : '\xEDA2';
				var b = new ToolStripButton(letter, Ui.Glyph(icon, Color.FromArgb(0, 120, 215), Ui.CmdIcon),
					(_, __) =>
					{
						_active.Navigate(root, true);
						_active.FocusList();
					})
				{
					// Without a label, the trailing spaces are trimmed, leaving only the root in
					// the tooltip.
					ToolTipText = (root + "  " + label).TrimEnd(),
					DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
					Padding = new Padding(Ui.S(2), Ui.S(2), Ui.S(2), Ui.S(2))
				};
				_commands.Items.Insert(at++, b);
				_driveBtns.Add(b);
			}
		}

		// WM_DEVICECHANGE : un volume est apparu / disparu
		protected override void WndProc(ref Message m)
		{
			// The base handler runs first so the message gets its normal processing.
			base.WndProc(ref m);
			// The toolbar is rebuilt later through BeginInvoke, outside the message handling. The
			// _favsBtn check skips messages that arrive before the toolbar exists.
			if (m.Msg == 0x219 && IsHandleCreated && _favsBtn != null)
				BeginInvoke((Action)RefreshDrives);
		}

		// garde la barre de titre cohérente avec le thème (mode sombre)
		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			int dark = Ui.Dark ? 1 : 0;
			// Passes 1 in dark mode and 0 otherwise. A failing native call is ignored and leaves
			// the default title bar.
			try { Native.DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int)); } catch { }
		}

		// chemin restauré introuvable (ou partage qui ne répond pas) :
		// on repart du dossier de l'utilisateur
		private static string SafePath(string path)
		{
			// Special views (This PC, Network, Home) pass through unchanged. Any other path falls
			// back to the user profile when NetShare.Answers rejects it, or when it is neither an
			// existing directory nor a path that Archives.Split can divide. For example, a deleted
			// "D:\Old" restores as the profile folder.
			return path != AddressBar.ThisPC && path != AddressBar.Network && path != AddressBar.Home
				&& (!NetShare.Answers(path) || !(Directory.Exists(path) || Archives.Split(path, out _, out _)))
				? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : path;
		}

		// Restaure les onglets d'un côté (clés <côté>Tabs / <côté>Tab). Sans
		// onglets mémorisés, un seul onglet sur le chemin donné. Un chemin passé
		// en argument remplace l'onglet rendu visible.
		private static void RestoreTabs(PaneTabs tabs, string side, string path, bool fromArgs)
		{
			// Saved tab paths are joined with a control character that Windows paths cannot
			// contain. Empty pieces are dropped, so a missing setting gives an empty list.
			var saved = (Settings.Get(side + "Tabs") ?? "").Split('\u001f').Where(p => p.Length > 0).ToList();
			int idx = Settings.GetInt(side + "Tab", 0);
			// With no saved tabs, the given path becomes the only tab.
			if (saved.Count == 0) { saved.Add(path); idx = 0; }
			// The saved index is clamped to the list: with two tabs and a stored index of 5, tab 1
			// is shown.
			idx = Math.Max(0, Math.Min(idx, saved.Count - 1));
			// A command-line path replaces only the tab that will be visible. The other saved tabs
			// are kept.
			if (fromArgs) saved[idx] = path;
			foreach (var p in saved) tabs.NewTab(SafePath(p), false);
			// Selects after all tabs exist, so the shown tab is the one that was visible at the
			// last close.
			tabs.Select(tabs.Panes[idx]);
		}

		/// <summary>
		/// Every pane in every group, including tabs that are not shown.
		/// </summary>
		private IEnumerable<FilePane> AllPanes => _tabs.SelectMany(t => t.Panes);
		/// <summary>
		/// The group holding the active pane. First throws if no group contains it, so this needs
		/// _active to be set.
		/// </summary>
		private PaneTabs ActiveTabs => _tabs.First(t => t.Panes.Contains(_active));

		// Applique un ratio sur un SplitContainer, en gardant les tailles mini
		private static void ApplyRatio(SplitContainer sp)
		{
			// Tag holds the splitter ratio as a boxed double. With Width 1000 and Tag 0.5, d =
			// 500.
			int d = (int)(sp.Width * (double)sp.Tag);
			// Applied only when d leaves both panels above their minimum sizes. Out-of-range
			// values and any error from the setter leave the splitter where it is.
			if (d > sp.Panel1MinSize && d < sp.Width - sp.Panel2MinSize - sp.SplitterWidth)
				try { sp.SplitterDistance = d; } catch { }
		}

		// Crée la zone des onglets : du plus à gauche au plus à droite,
		// séparés par des volets réglables (ratios égaux).
		private Control BuildSplits(int from)
		{
			// The last group is returned as is, ending the recursion. A single group therefore
			// gets no split container.
			if (from == _tabs.Length - 1) return _tabs[from];
			// The ratio 1/(remaining groups) gives equal widths. With three groups, the outer
			// split takes 1/3 for the first group, and the inner split halves the remaining two
			// thirds.
			var sp = new SplitContainer
			{
				Dock = DockStyle.Fill,
				Orientation = Orientation.Vertical,
				SplitterWidth = Ui.S(5),
				BackColor = Ui.Splitter,
				TabStop = false,
				Tag = 1.0 / (_tabs.Length - from)
			};
			sp.Panel1.BackColor = sp.Panel2.BackColor = Ui.Back;
			sp.Panel1.Controls.Add(_tabs[from]);
			sp.Panel2.Controls.Add(BuildSplits(from + 1));
			// Dragging stores the new ratio. The width check avoids dividing by zero while the
			// container has no size.
			sp.SplitterMoved += (_, __) => { if (sp.Width > 0) sp.Tag = sp.SplitterDistance / (double)sp.Width; };
			// Resizing re-applies the stored ratio, so the groups keep their proportions as the
			// window changes size.
			sp.Resize += (_, __) => ApplyRatio(sp);
			_splits.Add(sp);
			return sp;
		}

		// Autre panneau par rapport à un panneau donné (suivant le présent,
		// rebouclant depuis le dernier sur le premier).
		private FilePane OtherOf(FilePane p)
		{
			// With a single group there is no other pane, and callers treat null as "nothing to
			// do".
			if (_tabs.Length < 2) return null;
			int i = Array.FindIndex(_tabs, t => t.Panes.Contains(p));
			// The next group, wrapping to the first: with three groups, group 2 maps to group 0. A
			// pane found in no group gives null.
			return i >= 0 ? _tabs[(i + 1) % _tabs.Length].Current : null;
		}

		// L'autre panneau que le panneau actif
		private FilePane Other => OtherOf(_active);

		private FilePane SetActive(FilePane pane)
		{
			// Every pane's IsActive is set, hidden tabs included, so exactly one pane is marked
			// active.
			_active = pane;
			// The navigation tree follows the newly active pane. The pane is returned so calls can
			// be chained, as in SetActive(x).FocusList().
			foreach (var p in AllPanes) p.IsActive = (p == pane);
			_navPane?.SetCurrent(pane.IsHome ? AddressBar.Home : pane.CurrentPath);
			return pane;
		}

		// Transfert du contenu du panneau actif vers l'autre panneau.
		private void TransferToOther(JobKind kind)
		{
			// Works on the active pane and the current tab of the next group.
			var src = _active;
			var dst = Other;
			// Beeps with a single group, since there is no target.
			if (dst == null) { System.Media.SystemSounds.Beep.Play(); return; }
			// ni ce PC ni une archive comme destination
			if (src.SelectedEntries().Count == 0 || src.IsThisPC
				|| dst.IsThisPC || dst.IsArchive
				|| dst.CurrentPath == null || (src.IsArchive && kind == JobKind.Move))
			{ System.Media.SystemSounds.Beep.Play(); return; }
			// Converts the selection into a list of paths. An empty result also beeps.
			List<string> files = src.MaterializeSelection();
			if (files.Count == 0)
			{
				System.Media.SystemSounds.Beep.Play();
				return;
			}
			string dest = dst.CurrentPath;
			// A move into the folder the files are already in beeps. A copy to the same folder is
			// queued, and its name clashes go through conflict resolution.
			if (string.Equals(src.CurrentPath, dest, StringComparison.OrdinalIgnoreCase)
				&& kind == JobKind.Move)
			{
				System.Media.SystemSounds.Beep.Play();
				return;
			}
			// Conflicts are set to Ask, so the queue's ResolveConflict callback decides each one.
			_queue.Enqueue(kind, files, dest, ConflictChoice.Ask);
		}

		// L'onglet courant, ou un nouvel onglet s'il porte déjà une session
		private static FilePane Free(PaneTabs tabs)
		{
			// A tab already holding a remote session is left as is, and a new tab opens at its
			// path. For example, a group showing an SSH session gets a second tab for the next
			// session.
			return tabs.Current.HasSession ? tabs.NewTab(tabs.Current.CurrentPath, true) : tabs.Current;
		}

		// Session distante dans un panneau : bureau à distance (RDP),
		// ou SSH (fichiers SFTP à gauche, terminal à droite)
		private void OpenSession(FilePane from, SftpAddress a, string scheme, string password)
		{
			// RDP sessions replace a pane with a remote desktop view. Any other scheme opens the
			// SSH layout below.
			if (scheme == "rdp")
			{
				var view = new RdpView(a, password);
				var pane = Free(_tabs.First(t => t.Panes.Contains(from)));
				string label = "RDP " + a.Destination;
				// si la session se coupe d'elle-même, le volet revient aux fichiers seul
				view.Disconnected += () =>
				{
					// The handler may run off the UI thread, so closing is posted through
					// BeginInvoke. The check skips panes that are already disposed.
					if (!pane.IsDisposed) BeginInvoke((Action)(() =>
					{
						pane.CloseSession();
						pane.FocusList();
						MessageBox.Show(this, Lang.T("Session Bureau à distance terminée ou refusée : ",
							"Remote desktop session ended or refused: ") + a.Destination, "Obdara");
					}));
				};
				// Registers the view, the focus action and the close action. Closing returns the
				// pane to its file list.
				pane.ShowSession(label, view, view.FocusRemote, () => { pane.CloseSession(); pane.FocusList(); });
				SetActive(pane);
				// Starting is posted after the view is placed in the pane.
				BeginInvoke((Action)view.Start);
				return;
			}
			var left = Free(_tabs.First(t => t.Panes.Contains(from)));
			// From This PC, local file operations start in the Downloads folder. Otherwise they
			// start in the pane's folder, and "" is used if neither is known.
			string place = left.IsThisPC ? Native.KnownFolder(Native.FOLDERID_Downloads) : left.CurrentPath;
			var files = new SftpForm(a.ToString(), password, place ?? "")
			{
				TopLevel = false,
				FormBorderStyle = FormBorderStyle.None,
				MinimumSize = Size.Empty,
				Visible = true
			};
			var terminal = new SshTerminal(a, password);
			// The container is given the pane's size first, so the SplitterDistance set after
			// ShowSession is measured against a real width.
			var container = new SplitContainer
			{
				FixedPanel = FixedPanel.Panel1,
				BackColor = Ui.Splitter,
				Size = left.Size
			};
			container.Panel1.BackColor = container.Panel2.BackColor = Ui.Back;
			files.Dock = terminal.Dock = DockStyle.Fill;
			container.Panel1.Controls.Add(files);
			container.Panel2.Controls.Add(terminal);
			left.ShowSession("SSH " + a.Destination, container,
				() => terminal.Terminal.Focus(), () => { left.CloseSession(); left.FocusList(); });
			// Gives the file side two fifths: a 1000-pixel container splits at 400, and never
			// below Panel1MinSize.
			container.SplitterDistance = Math.Max(container.Panel1MinSize, container.Width * 2 / 5);
			SetActive(left);
			// Terminal start, SFTP connection and focus are posted so they run after the container
			// is shown.
			BeginInvoke((Action)(() => { terminal.Start(); files.Connect(); terminal.Terminal.Focus(); }));
		}

		private void ShowPreview(bool show)
		{
			// The width is saved only when a visible preview is hidden, so repeated hide calls do
			// not overwrite it.
			if (!show && !_side.Panel2Collapsed) _previewWidth = _side.Panel2.Width;
			_side.Panel2Collapsed = !show;
			_miPreview.Checked = show;
			// Hiding also clears the preview with a null entry, and skips all resizing.
			if (!show) { _preview.Preview(null, false); return; }
			// The width is capped at half the side area and kept at or above Ui.S(180). With a
			// remembered width of 340 in a 1200-pixel area with a 5-pixel splitter, the splitter
			// goes to 1200 - 340 - 5 = 855.
			int want = Math.Max(Ui.S(180), Math.Min(_previewWidth, _side.Width / 2));
			// The left side keeps at least Ui.S(200). Exceptions from an out-of-range distance are
			// swallowed, leaving the default split.
			try { _side.SplitterDistance = Math.Max(Ui.S(200), _side.Width - want - _side.SplitterWidth); }
			catch (InvalidOperationException) { }
			catch (ArgumentException) { }
		}

		/// <summary>
		/// Ctrl+B : volet de navigation à gauche (arborescence des dossiers)
		/// </summary>
		private void ToggleNavPane()
		{
			// Guards calls made before the navigation pane is created.
			if (_navPane == null) return;
			_navPane.Visible = !_navPane.Visible;
			// Saved at once under the key of the current look.
			Settings.Set(NavKey, _navPane.Visible);
			_miNav.Checked = _navPane.Visible;
		}

		// Ctrl+G / bouton Vue : vignettes ou détails dans le panneau actif
		private void ToggleThumbnails()
		{
			// Only the active pane changes. Focus returns to its list so keys keep working.
			_active.ThumbnailView = !_active.ThumbnailView;
			_active.FocusList();
		}

		// le dossier du panneau actif, s'il s'y prête (pas de ce PC, pas d'archive)
		private static bool RealFolder(FilePane p) => p != null && p.CurrentPath != null
			&& !p.IsThisPC && !p.IsArchive;

		/// <summary>
		/// Shared informational box for commands that need a real folder open.
		/// </summary>
		private void NeedFolder(string text) => MessageBox.Show(this, text,
			"Obdara", MessageBoxButtons.OK, MessageBoxIcon.Information);

		// Ctrl+M : renommage en masse de la sélection du panneau actif
		private void BatchRenameSelection()
		{
			var pane = _active;
			// The selection is read only from a real folder. SelectionOrFiles is expected to fall
			// back to the whole folder, and null or empty shows a hint.
			var sel = RealFolder(pane) ? pane.SelectionOrFiles() : null;
			if (sel == null || sel.Count == 0)
			{
				NeedFolder(Lang.T("Ouvrez un dossier et sélectionnez les fichiers à renommer.",
					"Open a folder and select the files to rename."));
				return;
			}
			using (var dlg = new RenameForm(sel)) dlg.ShowDialog(this);
			// Reloads after the dialog closes to show the new names.
			pane.Reload(false);
		}

		// Ctrl+Maj+F / Ctrl+K : recherche de fichiers (portée 1 = dossier, 2 = disques)
		private void OpenSearch(int scope)
		{
			// depuis une archive, on cherche autour du dossier qui la contient
			string folder = _active.IsThisPC ? null : _active.IsArchive
				? Path.GetDirectoryName(Archives.Split(_active.CurrentPath, out var archive, out _) ? archive : _active.CurrentPath)
				: _active.CurrentPath;
			// For This PC, folder is null. The callback navigates the pane active when a result is
			// picked, with the file preselected. If GetDirectoryName gives null, as for a root,
			// the path itself is opened.
			var form = new SearchForm(folder, scope, path =>
			{
				// ouvre le dossier contenant, le fichier pré-sélectionné
				_active.Navigate(Path.GetDirectoryName(path) ?? path, true, path);
				Activate();
				_active.FocusList();
			});
			form.StartPosition = FormStartPosition.CenterScreen;
			// Modeless and owned by this window, so searching does not block the panes.
			form.Show(this);
		}

		// Ctrl+Maj+D : doublons du dossier du panneau actif (+ sources croisées
		// avec l'autre panneau s'il regarde un autre dossier)
		private void FindDuplicates()
		{
			// Needs a folder on disk. This PC and archives get a hint instead.
			if (!RealFolder(_active))
			{
				NeedFolder(Lang.T("Ouvrez d'abord le dossier à analyser.",
					"Open the folder to scan first."));
				return;
			}
			// The other pane's folder is added as a second source only when it is a real folder
			// different from the active one, ignoring case.
			string extra = RealFolder(Other)
				&& !string.Equals(Other.CurrentPath, _active.CurrentPath, StringComparison.OrdinalIgnoreCase)
				? Other.CurrentPath : null;
			// After the dialog, each group's current tab is reloaded, since files may have been
			// deleted in either place.
			using (var dlg = new DuplicatesForm(_active.CurrentPath, extra)) dlg.ShowDialog(this);
			// la vue et l'autre panneau suivent d'éventuelles suppressions
			foreach (var t in _tabs) t.Current.Reload(true);
		}

		// Ctrl+Maj+H / menu Outils : sommes de contrôle MD5 / SHA-256
		// des fichiers sélectionnés, ou du dossier entier
		private void Checksums()
		{
			// Keeps files only: folders, drives and header rows are filtered out of the selection,
			// or out of the whole folder.
			var files = RealFolder(_active)
				? _active.SelectionOrFiles().Where(e => !e.IsDir && !e.IsDrive && !e.IsHeader).ToList()
				: null;
			if (files == null || files.Count == 0)
			{
				NeedFolder(Lang.T("Ouvrez un dossier et sélectionnez les fichiers à vérifier.",
					"Open a folder and select the files to check."));
				return;
			}
			using (var dlg = new ChecksumForm(files)) dlg.ShowDialog(this);
		}

		// Ctrl+Maj+C : compare les deux panneaux visibles et propose
		// de les synchroniser
		private void ComparePanes()
		{
			// Needs two real folders that differ, ignoring case. The same folder in both panes
			// shows a hint.
			var left = _active;
			var right = Other;
			if (!RealFolder(left) || !RealFolder(right)
				|| string.Equals(left.CurrentPath, right.CurrentPath, StringComparison.OrdinalIgnoreCase))
			{
				NeedFolder(Lang.T("Ouvrez deux dossiers différents dans deux panneaux.",
					"Open two different folders in two panes."));
				return;
			}
			// Orders the pair by screen position, so the dialog's left side is the pane further
			// left whichever one is active.
			if (left.PointToScreen(Point.Empty).X
				> right.PointToScreen(Point.Empty).X)
				(left, right) = (right, left);
			// The queue is passed to the dialog so it can enqueue its synchronization.
			using (var dlg = new CompareForm(left.CurrentPath, right.CurrentPath, _queue)) dlg.ShowDialog(this);
		}

		private void OnJobChanged(TransferJob job)
		{
			// A waiting job opens a hidden queue panel, so queued or blocked work is visible.
			if (job.State == JobState.Waiting && _outer.Panel2Collapsed) ShowQueue(true);
			_queuePanel.RefreshNow();
			// Checksum jobs read files without changing them, so they skip size invalidation and
			// reloads.
			if (job.Kind != JobKind.Checksum)
			{
				// la taille d'un dossier a pu changer : on l'oublie partout,
				// y compris dans l'autre panneau, qui peut pointer le même dossier
				if (job.IsFinished || job.State == JobState.Running)
				{
					// Sizes are forgotten while a job runs as well as when it ends, so folder
					// sizes shown keep up with partial transfers.
					DirSizes.Invalidate(job.DestDir);
					foreach (var s in job.Sources) DirSizes.Invalidate(s);
					foreach (var p in AllPanes) p.RefreshSizesDisplay();
				}
			}
			if (job.IsFinished && job.Kind != JobKind.Checksum)
			{
				// le contenu du dossier d'arrivée ou de départ a changé sur
				// disque : on relit les panneaux qui montrent l'un des deux
				foreach (var pane in AllPanes)
				{
					if (pane.CurrentPath == null || pane.IsThisPC) continue;
					bool atDest = string.Equals(pane.CurrentPath, job.DestDir, StringComparison.OrdinalIgnoreCase);
					// A pane counts as a source when its folder is the parent of any source. The
					// source C:\a\f.txt matches a pane at C:\a.
					bool atSource = job.Sources.Any(s => string.Equals(Path.GetDirectoryName(s),
						pane.CurrentPath, StringComparison.OrdinalIgnoreCase));
					if (atDest || atSource) pane.Reload(true);
				}
				// A job that finished with errors or failed reopens the queue so the result is
				// visible.
				if (job.State == JobState.DoneWithErrors || job.State == JobState.Failed)
					ShowQueue(true);
			}
		}

		private void ShowQueue(bool show)
		{
			// The height is saved only when a visible panel is hidden.
			if (!show && !_outer.Panel2Collapsed) _queueHeight = _outer.Panel2.Height;
			bool wasCollapsed = _outer.Panel2Collapsed;
			_outer.Panel2Collapsed = !show;
			_miQueue.Checked = show;
			// The splitter is moved only when the panel goes from hidden to shown, so a show call
			// on an open panel keeps the height the user dragged.
			if (show && wasCollapsed)
			{
				// The height is capped at half the window area and kept at or above Ui.S(120).
				// With 200 remembered in a 700-pixel area and a 5-pixel splitter, the splitter
				// goes to 700 - 200 - 5 = 495. Errors are ignored.
				int want = Math.Max(Ui.S(120), Math.Min(_queueHeight, _outer.Height / 2));
				try { _outer.SplitterDistance = Math.Max(Ui.S(100), _outer.Height - want - _outer.SplitterWidth); }
				catch { }
			}
		}

		// Echanger les panneaux (les deux premiers uniquement)
		private void SwapPanes()
		{
			// Only the first two groups take part. With one group this does nothing.
			if (_tabs.Length < 2) return;
			var a = _tabs[0].Current;
			var b = _tabs[1].Current;
			// Both paths are read before either pane navigates, so the second navigation still
			// gets the first pane's old folder.
			string pa = a.CurrentPath, pb = b.CurrentPath;
			a.Navigate(pb, true);
			b.Navigate(pa, true);
		}

		// Même dossier que le panneau actif dans l'autre panneau
		private void SyncOther()
		{
			// With a single group Other is null and nothing happens.
			Other?.Navigate(_active.CurrentPath, true);
		}

		// Load terminé (les panneaux sont restaurés)
		private bool _started;

		// "Afficher les éléments masqués" : mémorisé, concerne tous les panneaux
		private void ToggleHidden()
		{
			// The flag is static, so it applies to every pane. It is saved on close.
			FilePane.ShowHidden = !FilePane.ShowHidden;
			_miHidden.Checked = FilePane.ShowHidden;
			// Every tab reloads, including hidden ones, so each list matches the new setting.
			foreach (var p in AllPanes) p.Reload(true);
		}

		// Calcul auto des tailles de dossiers (mémorisé)
		private void ToggleAutoSizes()
		{
			FilePane.AutoSizes = !FilePane.AutoSizes;
			_miAutoSizes.Checked = FilePane.AutoSizes;
			// Turning the option on starts a size pass in each group's current tab. Turning it off
			// leaves existing sizes as they are.
			if (FilePane.AutoSizes) foreach (var t in _tabs) t.Current.ComputeSizes(false);
		}

		// Ouvre un terminal (Windows Terminal si dispo, sinon cmd) dans le dossier courant
		private void OpenTerminal()
		{
			// This PC has no folder, so no terminal opens.
			if (_active.IsThisPC) return;
			string dir = _active.CurrentPath;
			try
			{
				// wt.exe with "-d ." opens in the working directory. If that fails to start,
				// cmd.exe is tried in the same folder, and a second failure is ignored.
				Process.Start(new ProcessStartInfo("wt.exe", "-d .")
				{ WorkingDirectory = dir, UseShellExecute = true });
			}
			catch
			{
				try { Process.Start(new ProcessStartInfo("cmd.exe") { WorkingDirectory = dir, UseShellExecute = true }); }
				catch { }
			}
		}

		private void ShowPlaces()
		{
			// Takes the server-and-share prefix of a UNC path, so "\\srv\docs\sub" gives
			// "\\srv\docs". Any other path gives null.
			var m = Regex.Match(_active.CurrentPath ?? "", @"^\\\\[^\\?]+\\[^\\]+");
			using (var dlg = new PlacesForm(m.Success ? m.Value : null)) dlg.ShowDialog(this);
			// ce PC et Mes dossiers doivent refléter les lecteurs fraîchement montés
			foreach (var p in AllPanes)
				if (p.CurrentPath == AddressBar.ThisPC || p.IsHome) p.Reload(true);
		}

		// Ouvre le dossier courant dans l'Explorateur Windows
		private void OpenInExplorer()
		{
			try
			{
				// The Network and This PC views map to shell folders. Other paths are quoted so
				// that spaces survive as one argument.
				Process.Start("explorer.exe", _active.CurrentPath == AddressBar.Network ? "shell:NetworkPlacesFolder"
					: _active.IsThisPC ? "shell:MyComputerFolder" : "\"" + _active.CurrentPath + "\"");
			}
			catch { }
		}

		// transfert refusé faute de droits : relancé par le shell (élévation)
		private void RetryAsAdmin(TransferJob job)
		{
			// Acts only on finished, uncanceled jobs flagged as needing elevation.
			if (!job.IsFinished || !job.NeedsAdmin || job.State == JobState.Canceled) return;
			// The flag is cleared first, so a later change event for the same job does not retry
			// it again.
			job.NeedsAdmin = false;
			// Keeps only sources that still exist. After a partial move, some may already be gone.
			var files = job.Sources.Where(s => File.Exists(s) || Directory.Exists(s)).ToList();
			// Nothing changes if no source remains or the shell transfer reports failure, so the
			// job keeps its original state.
			if (files.Count == 0 || !Native.ShellTransfer(Handle, files, job.DestDir, job.Kind == JobKind.Move)) return;
			// Errors are cleared under a lock on the list, which the queue shares. The job is then
			// marked Done and the display refreshed.
			lock (job.Errors) job.Errors.Clear();
			job.State = JobState.Done;
			OnJobChanged(job);
		}

		// Bouton de la barre de commandes : glyphe, texte facultatif, info-bulle
		internal static ToolStripButton CmdButton(string text, char glyph, Color c,
			string tip, Action a, bool showText = true)
		{
			// With showText false, only the glyph is drawn and the text goes unused. The tooltip
			// then carries the label.
			return new ToolStripButton(text, Ui.Glyph(glyph, c, Ui.CmdIcon), (_, __) => a())
			{
				ToolTipText = tip,
				DisplayStyle = showText ? ToolStripItemDisplayStyle.ImageAndText : ToolStripItemDisplayStyle.Image,
				Padding = new Padding(Ui.S(4), Ui.S(2), Ui.S(4), Ui.S(2))
			};
		}

		// dossier de départ d'un panneau : Téléchargements pour le deuxième,
		// sinon le dossier de l'utilisateur
		internal static string DefaultPath(int i)
		{
			// Group 1, the second, opens Downloads. When that known folder cannot be found, it
			// opens This PC. Every other group opens the user profile.
			if (i != 1) return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
			return Native.KnownFolder(Native.FOLDERID_Downloads) ?? AddressBar.ThisPC;
		}

		private void About()
		{
			// The build date comes from an assembly metadata entry keyed "BuildDate". Without one,
			// the title shows only the version.
			string built = typeof(MainForm).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
				.Cast<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "BuildDate")?.Value ?? "";
			string text = "Obdara " + UpdateCheck.Current + (built.Length > 0 ? " — " + built : "") + "\n\n"
				+ (Lang.En
					? "Lightweight dual-pane file manager.\n\nShortcuts:\n"
					+ "  Tab  switch pane\n"
					+ "  F2  rename      F3  folder sizes\n"
					+ "  F5  copy to the other pane\n"
					+ "  F6  move to the other pane\n"
					+ "  F7  new folder      F8 / Del  delete\n"
					+ "  Ctrl+C / X / V  clipboard (Explorer compatible)\n"
					+ "  Ctrl+T  transfer queue      Ctrl+H  hidden items\n"
					+ "  Ctrl+L  address bar      Ctrl+F  filter\n"
					+ "  Ctrl+U  swap panes      Ctrl+=  same folder\n"
					+ "  Ctrl+N / Ctrl+W  new / close tab      Ctrl+Tab  next tab\n"
					+ "  Backspace  parent folder\n"
					+ "  Middle-click a folder  open it in the other pane\n"
					+ "  Ctrl+M  batch rename      Ctrl+Shift+F / Ctrl+K  search\n"
					+ "  Ctrl+Shift+D  duplicates      Ctrl+Shift+C  compare panes\n"
					+ "  Ctrl+Shift+H  MD5 / SHA-256 checksums\n"
					+ "  Ctrl+P  preview      Ctrl+G  thumbnails      Ctrl+Shift+S  SFTP      Ctrl+Shift+E  network\n"
					+ "  Right-click a column header  choose columns"
					: "Explorateur de fichiers léger à deux panneaux.\n\nRaccourcis :\n"
					+ "  Tab  changer de panneau\n"
					+ "  F2  renommer      F3  taille des dossiers\n"
					+ "  F5  copier vers l'autre panneau\n"
					+ "  F6  déplacer vers l'autre panneau\n"
					+ "  F7  nouveau dossier      F8 / Suppr  supprimer\n"
					+ "  Ctrl+C / X / V  presse-papiers (compatible Explorateur)\n"
					+ "  Ctrl+T  file de transferts      Ctrl+H  éléments masqués\n"
					+ "  Ctrl+L  barre d'adresse      Ctrl+F  filtrer\n"
					+ "  Ctrl+U  échanger les panneaux      Ctrl+=  même dossier\n"
					+ "  Ctrl+N / Ctrl+W  nouvel onglet / fermer      Ctrl+Tab  onglet suivant\n"
					+ "  Retour arrière  dossier parent\n"
					+ "  Clic molette sur un dossier  l'ouvrir dans l'autre panneau\n"
					+ "  Ctrl+M  renommage en masse      Ctrl+Maj+F / Ctrl+K  rechercher\n"
					+ "  Ctrl+Maj+D  doublons      Ctrl+Maj+C  comparer les panneaux\n"
					+ "  Ctrl+Maj+H  sommes de contrôle MD5 / SHA-256\n"
					+ "  Ctrl+P  aperçu      Ctrl+G  vignettes      Ctrl+Maj+S  SFTP      Ctrl+Maj+E  réseau\n"
					+ "  Clic droit sur un en-tête  choisir les colonnes");
			// The shortcut list here is text only. ProcessCmdKey and the pane controls handle the
			// keys.
			ShowAbout(text);
		}

		// fenêtre À propos : texte, contact, dossier de configuration
		private void ShowAbout(string text)
		{
			// A plain dialog built in code and disposed on return. Its height is fixed later from
			// the measured content.
			using (var f = new Form
			{
				Text = Lang.T("À propos de Obdara", "About Obdara"), StartPosition = FormStartPosition.CenterParent,
				FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
				ShowInTaskbar = false, BackColor = Ui.Back, ForeColor = Ui.Fore, Font = Ui.Font,
				ClientSize = new Size(Ui.S(520), Ui.S(530))
			})
			{
				var ok = new Button
				{
					Text = "OK", DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat,
					BackColor = Ui.Hover, ForeColor = Ui.Fore, Size = new Size(Ui.S(90), Ui.S(28)),
					Dock = DockStyle.None
				};
				ok.FlatAppearance.BorderColor = Ui.Border;
				var lb = new Label
				{
					Text = text, AutoSize = false, Location = new Point(Ui.S(20), Ui.S(16)),
					Size = new Size(f.ClientSize.Width - Ui.S(40), 0), ForeColor = Ui.Fore, BackColor = Ui.Back,
					UseMnemonic = false
				};
				// Measures the wrapped text at the label width and adds a small margin, so the
				// label is exactly as tall as the text.
				lb.Height = TextRenderer.MeasureText(text, f.Font, new Size(lb.Width, 0),
					TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + Ui.S(6);
				var dev = new Label
				{
					Text = Lang.T("Développé par Alex Martin", "Developed by Alex Martin"),
					Left = lb.Left, Top = lb.Bottom + Ui.S(8), Width = lb.Width,
					Height = Ui.Font.Height + Ui.S(4), ForeColor = Ui.Fore
				};
				var link = new LinkLabel
				{
					Left = lb.Left, Top = dev.Bottom, Width = lb.Width, Height = Ui.Font.Height + Ui.S(4),
					Text = "Contact : https://contact.example/",
					ForeColor = Ui.Fore, LinkColor = Color.FromArgb(70, 150, 235),
					ActiveLinkColor = Color.FromArgb(70, 150, 235)
				};
				// LinkArea starts right after the "Contact : " prefix and spans the address, so
				// only the address is clickable. Clicking opens it through the shell, and failures
				// are ignored.
				link.LinkArea = new LinkArea("Contact : ".Length, "https://contact.example/".Length);
				link.LinkClicked += (_, __) =>
				{
					try { Process.Start(new ProcessStartInfo("https://contact.example/")
						{ UseShellExecute = true }); } catch { }
				};
				// The configuration label is narrowed by the OK button's width, so the button fits
				// beside it on the last row.
				var cfg = new Label
				{
					Left = lb.Left, Top = link.Bottom + Ui.S(10), Width = lb.Width - ok.Width - Ui.S(10),
					Height = Ui.Font.Height * 2 + Ui.S(4), ForeColor = Ui.Fore,
					Text = Lang.T("Dossier de configuration : ", "Configuration folder: ")
						+ Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obdara")
				};
				// The client height shrinks to end below the last label, and OK is placed in the
				// bottom-right corner of that final size.
				f.ClientSize = new Size(f.ClientSize.Width, cfg.Bottom + Ui.S(16));
				ok.Location = new Point(f.ClientSize.Width - ok.Width - Ui.S(16), f.ClientSize.Height - ok.Height - Ui.S(14));
				f.Controls.AddRange(new Control[] { lb, dev, link, cfg, ok });
				// OK is both the accept and cancel button, so Enter and Escape both close the
				// dialog.
				f.AcceptButton = ok; f.CancelButton = ok;
				f.ShowDialog(this);
			}
		}

		// Filet : raccourcis n'agissant jamais pendant une session distante
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			// During any remote session, returning false lets keys go on to the focused session
			// control, so none of the shortcuts below fire.
			if (AllPanes.Any(p => p.InSession)) return false;
			// Tab and the F8 keys act only when some group's current pane reports InContent, so
			// elsewhere they keep their usual meaning.
			bool inPanel = _tabs.Any(t => t.Current.InContent);
			// While a current pane is editing, for example during a rename, keys go straight to
			// the base handler so the editor receives them.
			if (_tabs.Any(t => t.Current.IsEditing)) { return base.ProcessCmdKey(ref msg, keyData); }
			switch (keyData)
			{
				case Keys.Tab:
					// Switching panes with a single group falls through to the default Tab
					// handling.
					if (inPanel && Other != null) { SetActive(Other).FocusList(); return true; }
					break;

				case Keys.Alt | Keys.Home:
					_active.Navigate(AddressBar.Home, true); _active.FocusList();
					return true; // accueil : Mes dossiers

				case Keys.F3:
					_active.ComputeSizes(true); return true;

				case Keys.F5:
					// via la file de transferts
					TransferToOther(JobKind.Copy);
					return true;

				case Keys.F6:
					// via la file de transferts
					TransferToOther(JobKind.Move);
					return true;

				case Keys.F7:
					_active.NewFolder(); return true;

				case Keys.F8:
					// seulement quand la liste d'un panneau a le focus
					if (inPanel) { _active.DeleteSelected(false); return true; }
					break;

				case Keys.F8 | Keys.Shift:
					// Shift+F8 deletes without the recycle bin, unlike plain F8.
					if (inPanel) { _active.DeleteSelected(true); return true; } // sans la corbeille
					break;

				case Keys.Control | Keys.T:
					ShowQueue(_outer.Panel2Collapsed); return true;

				case Keys.Control | Keys.H:
					ToggleHidden(); return true;

				case Keys.Control | Keys.U:
					SwapPanes();
					return true;

				case Keys.Control | Keys.M:
					BatchRenameSelection();
					return true;

				case Keys.Control | Keys.Shift | Keys.F:
					OpenSearch(SearchForm.ScopeTree);
					return true;

				case Keys.Control | Keys.K:
					OpenSearch(SearchForm.ScopeComputer);
					return true;

				case Keys.Control | Keys.Shift | Keys.D:
					FindDuplicates();
					return true;

				case Keys.Control | Keys.Shift | Keys.C:
					ComparePanes();
					return true;

				case Keys.Control | Keys.Shift | Keys.H:
					Checksums();
					return true;

				case Keys.Control | Keys.Shift | Keys.E:
					ShowPlaces();
					return true;

				case Keys.Control | Keys.Shift | Keys.S:
					NetPlaces.OpenSftp(this, null);
					return true;

				case Keys.Control | Keys.P:
					ShowPreview(_side.Panel2Collapsed);
					return true;

				case Keys.Control | Keys.G:
					ToggleThumbnails();
					return true;

				case Keys.Control | Keys.B:
					// Ctrl+B is left to the default handling if the navigation pane does not
					// exist.
					if (_navPane != null)
					{
						ToggleNavPane();
						return true;
					}
					break;

				case Keys.Control | Keys.N:
					ActiveTabs.NewTab(_active.CurrentPath, true).FocusList();
					return true;

				case Keys.Control | Keys.W:
					// Focuses the pane that is active after the close. This expects CloseTab to
					// activate another pane through CurrentChanged.
					ActiveTabs.CloseTab(_active);
					_active.FocusList();
					return true;

				case Keys.Control | Keys.Tab:
					// The CurrentChanged handler set in the constructor makes the newly shown tab
					// active.
					ActiveTabs.Cycle(1);
					return true;

				case Keys.Control | Keys.Shift | Keys.Tab:
					ActiveTabs.Cycle(-1);
					return true;

				case Keys.Control | Keys.Oemplus:
					SyncOther();
					return true;
			}
			// Keys not listed go to the base handler, and from there to menus and controls.
			return base.ProcessCmdKey(ref msg, keyData);
		}

		private void RestoreWindow()
		{
			// The saved bounds have the form "x,y,width,height". The defaults set below apply when
			// the value is missing or rejected.
			string b = Settings.Get("Bounds");
			StartPosition = FormStartPosition.WindowsDefaultLocation;
			Size = new Size(Ui.S(1280), Ui.S(780));
			if (b != null)
			{
				// The stored format is "x,y,width,height". An unreadable number becomes 0, which
				// fails the size check below.
				var n = b.Split(',').Select(x => int.TryParse(x, out int v) ? v : 0).ToArray();
				// Both width and height must be above 200. For example, "100,50,0,900" is
				// rejected, and "abc,0,800,600" gives x = 0.
				if (n.Length == 4 && n[2] > 200 && n[3] > 200)
				{
					var rect = new Rectangle(n[0], n[1], n[2], n[3]);
					// Restored only if the rectangle overlaps some screen's working area. A window
					// saved on a monitor that has since been removed opens at the default
					// location.
					if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(rect)))
					{
						StartPosition = FormStartPosition.Manual;
						Bounds = rect;
					}
				}
			}
			// Maximizing comes last, so the restored bounds become the size used when the window
			// is restored.
			if (Settings.GetBool("Maximized", false)) WindowState = FormWindowState.Maximized;
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// With unfinished jobs the user is asked first. Answering No cancels the close and
			// returns before anything is saved, which lets Relaunch put its old value back.
			if (_queue.Jobs.Any(j => !j.IsFinished))
			{
				var rep = MessageBox.Show(this,
					Lang.T("Des transferts sont en cours ou en attente.\nQuitter quand même (ils seront interrompus) ?",
						"Transfers are running or pending.\nQuit anyway (they will be interrupted)?"),
					"Obdara", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
				if (rep != DialogResult.Yes) { e.Cancel = true; return; }
			}
			// Every job is cancelled once closing is confirmed, including jobs that have already
			// finished.
			foreach (var j in _queue.Jobs) _queue.Cancel(j);

			// When maximized or minimized, RestoreBounds is saved instead of Bounds, so the next
			// start restores the normal-size rectangle.
			var rb = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
			Settings.Set("Bounds", rb.X + "," + rb.Y + "," + rb.Width + "," + rb.Height);
			Settings.Set("Maximized", WindowState == FormWindowState.Maximized);
			for (int i = 0; i < _tabs.Length; i++)
			{
				var tabs = _tabs[i];
				var p = tabs.Current;
				string side = Sides[i];
				Settings.Set(side + "Path", p.CurrentPath);
				// tous les onglets du panneau, et celui qui est rendu visible
				Settings.Set(side + "Tabs", string.Join("\u001f", tabs.Panes.Select(x => x.CurrentPath)));
				// Position of the visible tab, read back as the "Tab" index.
				Settings.Set(side + "Tab", tabs.Panes.ToList().IndexOf(p));
				Settings.Set(side + "FontSize", p.FontSize);
				Settings.Set(side + "Thumbs", p.ThumbnailView);
				Settings.Set(side + "Columns", p.ColumnWidths);
				Settings.Set(side + "ColumnOrder", p.ColumnOrder);
				Settings.Set(side + "Sort", p.SortColumn);
				Settings.Set(side + "Asc", p.SortAscending);
			}
			if (_splits.Count > 0 && _tabs.Length == 2)
				Settings.Set("Split", (int)((double)_splits[0].Tag * 1000));
			Settings.Set("Queue", !_outer.Panel2Collapsed);
			Settings.Set("Preview", !_side.Panel2Collapsed);
			// While the preview is collapsed, the remembered width is saved. Otherwise the live
			// width is saved. The queue height below follows the same rule.
			Settings.Set("PreviewWidth", _side.Panel2Collapsed ? _previewWidth : _side.Panel2.Width);
			Settings.Set("QueueHeight", _outer.Panel2Collapsed ? _queueHeight : _outer.Panel2.Height);
			Settings.Set("ShowHidden", FilePane.ShowHidden);
			Settings.Set("AutoSizes", FilePane.AutoSizes);
			Settings.Set("RowSelect", ExplorerListView.RowSelect);
			Settings.Set("FKeys", _fkeys.Visible);
			// Settings are written in one save after all values are set, before the base closing
			// logic runs.
			Settings.Save();
			base.OnFormClosing(e);
		}
	}
}
