using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;

namespace ZalriTix.Commun
{
    #region Version démo

    /// <summary>
    /// Version démo : la création est plafonnée (projets, étapes — dates-clés comprises — et collaborateurs),
    /// la suppression d'un projet est interdite.
    /// </summary>
    internal static class LimitesDemo
    {
        public const int Projets = 2;
        public const int Etapes = 20;
        public const int Collaborateurs = 5; // collaborateurs ET ressources matérielles (table PERSONNE)
        public const int Utilisateurs = 2;

        private static int Compte(string sql) { return Convert.ToInt32(Bdd.Valeur(sql)); }

        public static bool RefuseProjet()
        {
            // Returns true, after showing the message, when creation must be refused. The limit is
            // reached at a count of 2, so the third project is refused.
            if (Globales.gbActivé || Compte("SELECT COUNT(*) FROM PROJET") < Projets) return false;
            Outils.Info("En version DEMO, vous ne pouvez pas créer plus de " + Projets + " projets.");
            return true;
        }

        /// <summary>Les étapes de type « jalon » (date-clé) comptent aussi dans la limite.</summary>
        public static bool RefuseEtape()
        {
            // Counts rows whose TYPEETAPE is null or differs from 1.
            if (Globales.gbActivé || Compte("SELECT COUNT(*) FROM ETAPE WHERE COALESCE(TYPEETAPE, 0) <> 1") < Etapes) return false;
            Outils.Info("En version DEMO, vous ne pouvez pas créer plus de " + Etapes + " étapes (dates clés comprises).");
            return true;
        }

        public static bool RefuseCollaborateur()
        {
            if (Globales.gbActivé || Compte("SELECT COUNT(*) FROM PERSONNE") < Collaborateurs) return false;
            Outils.Info("En version DEMO, vous ne pouvez pas créer plus de " + Collaborateurs + " collaborateurs (ressources matérielles ou externes comprises).");
            return true;
        }

        public static bool RefuseUtilisateur(long id)
        {
            if (Globales.gbActivé) return false;
            // The person being edited is excluded, so saving an existing user does not count
            // against itself. With two other users already present, the answer is a refusal. A
            // null RESSOURCE counts as 0.
            int n = Convert.ToInt32(Bdd.Valeur(
                "SELECT COUNT(*) FROM PERSONNE WHERE COALESCE(RESSOURCE, 0) = 0 AND PECLEUNIK <> @P",
                new[] { ("@P", (object)id) }));
            if (n < Utilisateurs) return false;
            Outils.Info("En version DEMO, " + Utilisateurs + " collaborateurs au plus peuvent être utilisateurs de SelviVia Projet."
                + Environment.NewLine + Environment.NewLine
                + "Cochez « Ressource matérielle ou externe » pour celui-ci.");
            return true;
        }

        /// <summary>En démo, la suppression d'un projet est interdite — pour le retirer de la liste, on coche « terminé » dans sa fiche.</summary>
        public static bool RefuseSuppressionProjet()
        {
            if (Globales.gbActivé) return false;
            Outils.Info("En version DEMO, la suppression d'un projet est interdite."
                + Environment.NewLine + Environment.NewLine
                + "Pour le retirer de la liste, cochez « Projet terminé » dans sa fiche.");
            return true;
        }
    }
    #endregion

    #region Calendrier Gantt / Planning (style ERP)
    /// <summary>
    /// Aspect commun du calendrier du Gantt et du panneau latéral « Calendrier » du Planning :
    /// teintes du jour courant, des jours non travaillés, des fonds, cadres et titres.
    /// </summary>
    internal static class Look
    {
        /// <summary>Couleurs du Gantt (jour courant, en-tête du jour courant, jours non travaillés).</summary>
        public const string Aujourdhui = "#E3ECF7", EnteteAujourdhui = "#336699", NonTravaille = "#F1F4F9";
        public static readonly Color Fond = Color.FromArgb(236, 240, 245), Cadre = Color.FromArgb(211, 220, 230),
            FondTitre = Color.FromArgb(227, 236, 245), TexteTitre = Color.FromArgb(51, 82, 115), BarreEtat = Color.FromArgb(213, 223, 234);

        /// <summary>Panneau de carte avec liseré : le fond passe en « cadre », le Padding de 1 le fait apparaître en bordure fine.</summary>
        public static void Carte(Panel p) { p.BackColor = Cadre; p.Padding = new Padding(1); }
    }
    #endregion
    #region Largeurs des colonnes (mémorisées, comme les grilles du Gantt / planning)
    /// <summary>
    /// Mémoire des colonnes d'un SfDataGrid : ordre, largeurs et tri sont restaurés à l'ouverture
    /// et enregistrés à la fermeture de la fenêtre, dans Software\BELVIDEX\ElmeFen\Tables\&lt;fenêtre&gt;\&lt;grille&gt;.
    /// Quand le tableau change de largeur, la variation est répartie sur les colonnes visibles : aucun trou, pas d'ascenseur horizontal.
    /// </summary>
    public static class MemoireColonnes
    {
        public static void Active(SfDataGrid t)
        {
            bool branchee = false;
            double derniere = t.Width;
            var exactes = new System.Collections.Generic.Dictionary<object, double>();
            // derniere holds the previous width, so each resize passes only the change. A resize
            // from 800 to 850 gives Ajuste +50.
            t.SizeChanged += (s, e) => { Ajuste(t, t.Width - derniere, exactes); derniere = t.Width; };
            t.HandleCreated += (s, e) =>
            {
                if (branchee) return; // recréation du handle (passage en plein écran…) : on n'empile pas
                Form f = t.FindForm();
                // Without a form or a grid name there is no registry key, so nothing is restored
                // or saved.
                if (f == null || string.IsNullOrEmpty(t.Name)) return;
                branchee = true;
                string cle = "Software\\BELVIDEX\\ELMEFEN\\Tables\\" + Procedures.NomFenetre(f) + "\\" + t.Name;
                // Largeur 0 : aucun enregistrement pour cette table — pas d'ajustement de restauration.
                int regLargeur = Restaure(t, cle);
                // Saved column widths fit the saved table width, so the difference to the current
                // width is spread over them. A grid saved at 800 and opened at 1000 shares out
                // +200.
                if (regLargeur > 0) Ajuste(t, t.Width - regLargeur, exactes);
                derniere = t.Width;
                f.FormClosing += (s2, e2) => Sauve(t, cle);
                // Différé : la largeur réelle des colonnes n'est connue qu'une réception de message plus tard.
                t.BeginInvoke(new Action(() =>
                {
                    // Les colonnes « Fill » sont figées à leur largeur réelle : Ajuste répartit
                    // ensuite les variations de largeur du tableau.
                    foreach (GridColumn cl in t.Columns)
                    {
                        // Ajuste stops at the first visible Fill column. These columns are given
                        // fixed widths so it can scale them.
                        if (cl.AutoSizeColumnsMode == AutoSizeColumnsMode.Fill)
                        {
                            double l = cl.ActualWidth > 0 ? cl.ActualWidth : cl.Width;
                            cl.AutoSizeColumnsMode = AutoSizeColumnsMode.None;
                            cl.Width = Math.Round(l);
                        }
                    }
                    // Widths were just rewritten, so earlier fractional widths no longer apply.
                    exactes.Clear();
                    derniere = t.Width;
                }));
            };
        }

        /// <summary>Reporte une variation de largeur du tableau sur les colonnes visibles, au pro-rata de leur largeur : la somme des colonnes reste égale à la largeur visible, et donc pas d'ascenseur horizontal.</summary>
        private static void Ajuste(SfDataGrid t, double delta, System.Collections.Generic.Dictionary<object, double> exactes)
        {
            // A change under half a pixel is ignored.
            if (Math.Abs(delta) < 0.5 || t.Columns.Count == 0) return;
            double total = 0;
            foreach (GridColumn c in t.Columns)
            {
                if (!c.Visible) continue;
                if (c.AutoSizeColumnsMode == AutoSizeColumnsMode.Fill) return; // une colonne au remplissage absorbe déjà la variation
                total += Exacte(c, exactes);
            }
            if (total <= 0) return;
            // Les flottants sont mémorisés (exactes) : écrire c.Width aussitôt tronquerait chaque cycle
            // de 0,4 px (cycle étroit → large), et le total des largeurs finirait par dépasser la zone
            // visible — papillotement d'ascenseur horizontal au déplacement de la ligne de séparation.
            foreach (GridColumn c in t.Columns)
            {
                if (!c.Visible) continue;
                double e = Exacte(c, exactes);
                // Pro-rata example: columns of 100 and 300 (total 400) with delta +40 become 110
                // and 330. The 15 px floor takes precedence over the share.
                double nv = Math.Max(15, e + delta * e / total); // 15 px au minimum par colonne
                exactes[c] = nv;
                c.Width = Math.Round(nv);
            }
        }

        private static double Exacte(GridColumn c, System.Collections.Generic.Dictionary<object, double> exactes)
        {
            double e;
            // The stored fractional width is used only while its rounding still equals the
            // displayed width. If the width was changed elsewhere, the displayed width wins.
            return exactes.TryGetValue(c, out e) && Math.Abs(Math.Round(e) - c.Width) < 0.01 ? e : c.Width;
        }

        private static int Restaure(SfDataGrid t, string cle)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(cle))
                {
                    if (k == null) return 0;
                    var ordre = Convert.ToString(k.GetValue("Ordre") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries);
                    int p = 0;
                    foreach (string nom in ordre)
                    {
                        int i = Indice(t, nom);
                        if (i < 0) continue;
                        // Saved names are moved to the front in saved order, and names no longer
                        // in the grid are skipped. Columns not listed keep their relative order
                        // after them.
                        if (i != p) t.Columns.Move(i, p);
                        p++;
                    }
                    foreach (string paire in Convert.ToString(k.GetValue("Largeurs") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Splitting at the last '=' parses the width even if a name contains '='.
                        // Invariant culture means a '.' decimal point, as written by Sauve.
                        int v = paire.LastIndexOf('=');
                        if (v <= 0) continue;
                        int i = Indice(t, paire.Substring(0, v));
                        double l;
                        if (i >= 0 && t.Columns[i].Visible && double.TryParse(paire.Substring(v + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out l) && l > 0)
                            t.Columns[i].Width = Math.Round(l);
                    }
                    var sort = Convert.ToString(k.GetValue("Tri") ?? "");
                    if (sort != "")
                    {
                        // The current sort is replaced only when a sort was saved. An empty Tri
                        // value leaves the grid's sort unchanged.
                        t.SortColumnDescriptions.Clear();
                        foreach (string s in sort.Split(';', StringSplitOptions.RemoveEmptyEntries))
                        {
                            int v = s.LastIndexOf(':');
                            if (v > 0 && Indice(t, s.Substring(0, v)) >= 0)
                                t.SortColumnDescriptions.Add(new SortColumnDescription { ColumnName = s.Substring(0, v), SortDirection = s.Substring(v + 1) == "D" ? ListSortDirection.Descending : ListSortDirection.Ascending });
                        }
                    }
                    int lt;
                    // A missing or unreadable value, or any exception, gives 0, and Active then
                    // skips the width adjustment.
                    return int.TryParse(Convert.ToString(k.GetValue("LargeurTable") ?? ""), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out lt) ? lt : 0;
                }
            }
            catch { return 0; }
        }

        private static void Sauve(SfDataGrid t, string cle)
        {
            // A failure to save is ignored so it never blocks closing the window.
            try
            {
                var ordre = new System.Collections.Generic.List<string>();
                var largeurs = new System.Collections.Generic.List<string>();
                foreach (GridColumn c in t.Columns)
                {
                    // The order includes hidden columns, but widths cover visible ones only, which
                    // is all Restaure applies.
                    if (string.IsNullOrEmpty(c.MappingName)) continue;
                    ordre.Add(c.MappingName);
                    if (c.Visible) largeurs.Add(c.MappingName + "=" + c.Width.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                }
                var sort = new System.Collections.Generic.List<string>();
                foreach (SortColumnDescription s in t.SortColumnDescriptions)
                    sort.Add(s.ColumnName + ":" + (s.SortDirection == ListSortDirection.Descending ? "D" : "A"));
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(cle))
                {
                    k.SetValue("Ordre", string.Join(";", ordre)); k.SetValue("Largeurs", string.Join(";", largeurs));
                    k.SetValue("Tri", string.Join(";", sort));
                    k.SetValue("LargeurTable", t.Width.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            catch { }
        }

        private static int Indice(SfDataGrid t, string mappingName)
        {
            for (int i = 0; i < t.Columns.Count; i++) if (t.Columns[i].MappingName == mappingName) return i;
            return -1;
        }
    }
    #endregion
    #region Menus déroulants Telralor
    /// <summary>
    /// Menus déroulants des fenêtres Telralor Projet : barre bordeaux, titre survolé ou ouvert en
    /// bordeaux foncé, texte blanc ; les déroulants sont sur fond blanc.
    /// </summary>
    public sealed class RenduMenuTelralor : ToolStripProfessionalRenderer
    {
        public static readonly Color BordeauxFonce = Color.FromArgb(139, 22, 48);
        private static readonly Color Survol = Color.FromArgb(240, 232, 234);

        public RenduMenuTelralor() : base(new Couleurs()) { this.RoundedEdges = false; }

        public static void Applique(MenuStrip menu)
        {
            menu.Renderer = new RenduMenuTelralor();
            menu.BackColor = Theme.Bordeaux;
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            // Only the top menu bar is painted here. Drop-downs keep the professional renderer
            // with the colours of Couleurs.
            if (e.ToolStrip is MenuStrip)
            {
                using (var b = new SolidBrush(Theme.Bordeaux)) e.Graphics.FillRectangle(b, e.AffectedBounds);
                return;
            }
            base.OnRenderToolStripBackground(e);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            if (e.ToolStrip is MenuStrip) return;
            base.OnRenderToolStripBorder(e);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            if (!(e.Item.Owner is MenuStrip))
            {
                base.OnRenderMenuItemBackground(e);
                return;
            }
            // Item drawing uses item coordinates starting at 0,0, hence the rectangle from
            // Point.Empty.
            var zone = new Rectangle(Point.Empty, e.Item.Size);
            using (var b = new SolidBrush(e.Item.Selected || e.Item.Pressed ? BordeauxFonce : Theme.Bordeaux))
                e.Graphics.FillRectangle(b, zone);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // White text is used only on the bar. Drop-down items keep the default text colour on
            // their white background.
            if (e.Item.Owner is MenuStrip) e.TextColor = Color.White;
            base.OnRenderItemText(e);
        }

        private sealed class Couleurs : ProfessionalColorTable
        {
            public override Color MenuItemSelected { get { return Survol; } }
            public override Color MenuItemSelectedGradientBegin { get { return Survol; } }
            public override Color MenuItemSelectedGradientEnd { get { return Survol; } }
            public override Color MenuItemBorder { get { return Survol; } }
            public override Color MenuItemPressedGradientBegin { get { return BordeauxFonce; } }
            public override Color MenuItemPressedGradientEnd { get { return BordeauxFonce; } }
            public override Color MenuBorder { get { return Color.FromArgb(208, 208, 208); } }
            public override Color ToolStripDropDownBackground { get { return Color.White; } }
            public override Color ImageMarginGradientBegin { get { return Color.White; } }
            public override Color ImageMarginGradientMiddle { get { return Color.White; } }
            public override Color ImageMarginGradientEnd { get { return Color.White; } }
        }
    }
    #endregion
    #region Mise à jour de l'application
    /// <summary>
    /// Vérification de mise à jour : un fichier texte est lu à l'ouverture sur la page Téléchargement
    /// du site et, si une version plus récente est indiquée pour l'application courante, un bandeau
    /// discret apparaît (sans bloquer, jamais d'erreur affichée).
    /// </summary>
    internal static class MiseAJour
    {
        public static string AdresseVersions => Outils.IniLit("EDITEUR", "VERSIONS", "https://www.selvivia.example/telecharger/versions.txt", Parametres.Fichier); // réglable dans connexion.ini
        private const string DossierTelechargement = "https://www.selvivia.example/telecharger/";

        /// <summary>versions.txt : une ligne par application, « CLE=version » (ex. TELRALOR_PROJET=2.3.4). En mode C/S, seul le poste où le serveur est installé est avisé.</summary>
        public static void Surveille(Form fenetre, string cle, string fichierInstallation)
        {
            // Shown, pas Load : le bandeau est un contrôle bas de fenêtre, il ne doit apparaître qu'une fois la
            // fenêtre affichée.
            fenetre.Shown += async (s, e) =>
            {
                try
                {
                    var moi = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
                    if (moi == null || moi.Build <= 0) return; // 0.0.0.0 : poste de développement
                    if (Globales.ModeFonctionnement == "CS" && !InstallationServeur.ServeurInstalle) return;
                    string texte;
                    using (var http = new System.Net.Http.HttpClient())
                    {
                        http.Timeout = TimeSpan.FromSeconds(8);
                        texte = await http.GetStringAsync(AdresseVersions + "?t=" + DateTime.Now.Ticks); // hors cache CDN
                    }
                    System.Version site = null;
                    // The key is compared without case, and if several lines match the last one
                    // wins. Lines whose version does not parse are skipped.
                    foreach (string ligne in texte.Split('\n'))
                    {
                        string l = ligne.Trim();
                        System.Version v;
                        if (l.StartsWith(cle + "=", StringComparison.OrdinalIgnoreCase)
                            && System.Version.TryParse(l.Substring(cle.Length + 1).Trim(), out v)) site = v;
                    }
                    if (site == null || site <= moi || fenetre.IsDisposed) return;
                    AfficheBandeau(fenetre, site, fichierInstallation);
                }
                catch (Exception)
                {
                    // Pas de réseau, DNS en échec, site indisponible : ni erreur ni bruit — on passe son chemin.
                }
            };
        }

        private static void AfficheBandeau(Form fenetre, Version site, string fichierInstallation)
        {
            Panel bandeau = new Panel { Height = 36, BackColor = Color.FromArgb(255, 243, 205), Location = new Point(0, fenetre.ClientSize.Height - 36), Width = fenetre.ClientSize.Width, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
            Font fontAvis = new Font("Segoe UI", 10);
            // ToString(3) needs at least three parts. A two-part version such as 2.3 throws here,
            // the Shown handler catches it, and no banner appears.
            Label texte = new Label { Text = "Une nouvelle version de SelviVia Projet (" + site.ToString(3) + ") est disponible.", AutoSize = true, Location = new Point(14, 9), Font = fontAvis, ForeColor = Color.FromArgb(92, 69, 0) };
            // The position uses the banner width before it is added. The right anchor keeps the
            // button at that distance on resize.
            Button bouton = new Button { Text = "Télécharger", Width = 120, Height = 26, Font = fontAvis, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(51, 102, 153), ForeColor = Color.White, Cursor = Cursors.Hand, Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(bandeau.Width - 170, 5) };
            bouton.FlatAppearance.BorderSize = 0;
            bouton.Click += (s, e) => { try { System.Diagnostics.Process.Start(Type.GetType("Mono.Runtime") is null ? new System.Diagnostics.ProcessStartInfo(DossierTelechargement + fichierInstallation) { UseShellExecute = true } : new System.Diagnostics.ProcessStartInfo("xdg-open", DossierTelechargement + fichierInstallation)); /* Mono : xdg-open */ } catch (Exception) { } };
            Label fermer = new Label { Text = "×", AutoSize = false, Width = 30, Height = 36, TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand, Font = new Font("Segoe UI", 13), ForeColor = Color.FromArgb(92, 69, 0), Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(bandeau.Width - 40, 0) };
            fermer.Click += (s, e) => { fenetre.Controls.Remove(bandeau); bandeau.Dispose(); };
            bandeau.Controls.AddRange(new Control[] { texte, bouton, fermer });
            fenetre.Controls.Add(bandeau);
            // Without this, docked controls would draw over the banner.
            bandeau.BringToFront();
        }
    }
    #endregion
    #region Contrôle du mot de passe du serveur Firebird
    /// <summary>
    /// Mot de passe du serveur Firebird : généré une fois pour toutes à l'installation, défini sur
    /// SYSDBA, puis conservé dans le dossier de données commun — cryptage DPAPI machine, en clair uniquement
    /// en mémoire. Les postes clients le demandent au service de licence (ci-dessous).
    /// </summary>
    internal static class MotDePasseServeur
    {
        public const string Utilisateur = "SYSDBA";
        // Sur les postes du développeur, le mot de passe est lu dans les paramètres de connexion ;
        // ailleurs, ce dossier n'existe pas : le secret est alors généré puis utilisé.
        private const string DossierSecretsDeveloppeur = @"C:\PROJETS_PRIVES\SOFTYGESTPROJET\SECRETS";
        [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool CryptProtectData(ref DATA_BLOB entree, string description, ref DATA_BLOB entropie,
            IntPtr reserve, IntPtr invite, int options, ref DATA_BLOB sortie);
        [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool CryptUnprotectData(ref DATA_BLOB entree, IntPtr description, ref DATA_BLOB entropie,
            IntPtr reserve, IntPtr invite, int options, ref DATA_BLOB sortie);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr h);
        private const int CRYPTPROTECT_UI_FORBIDDEN = 1, CRYPTPROTECT_LOCAL_MACHINE = 4;

        private static string Fichier { get { return Path.Combine(Dossiers.RepDonneesCommun, "ServeurFirebird.dat"); } }

        /// <summary>Appelé par l'installeur : génère (ou lit, sur un poste de développement) le mot de passe, le pose sur SYSDBA puis l'enregistre.</summary>
        public static string Prepare()
        {
            try
            {
                string mdp;
                // Whether this folder exists is the only thing that decides the path: the password
                // comes from the connection parameters instead of being generated.
                if (Directory.Exists(DossierSecretsDeveloppeur))
                {
                    Parametres.Charger();
                    mdp = Parametres.MotDePasse;
                    if (mdp == "") return @"Mot de passe SYSDBA absent de C:\PROJETS_PRIVES\SOFTYGESTPROJET\SECRETS\connexion.ini.";
                    InitialiseSysdba(mdp);
                }
                else
                {
                    mdp = Genere();
                    InitialiseSysdba(mdp);
                }
                Directory.CreateDirectory(Dossiers.RepDonneesCommun);
                // The file is written only after SYSDBA accepted the password, because a throw
                // from InitialiseSysdba skips it.
                File.WriteAllBytes(Fichier, Dpapi(Encoding.UTF8.GetBytes(mdp), true));
                // Returns "" on success, otherwise the error message. No exception leaves this
                // method.
                return "";
            }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>Le mot de passe du serveur, pour les opérations d'administration. Vide s'il n'a pas pu être lu.</summary>
        public static string Lit()
        {
            // Returns "" when the file is missing or cannot be decrypted. The LocalMachine scope
            // makes a file copied from another machine undecryptable.
            try { return File.Exists(Fichier) ? Encoding.UTF8.GetString(Dpapi(File.ReadAllBytes(Fichier), false)) : ""; }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// This must stay identical for Protect and Unprotect. Changing it makes existing
        /// ServeurFirebird.dat files unreadable.
        /// </summary>
        private static readonly byte[] Entropie = Encoding.UTF8.GetBytes("TELRALOR3|SERVEUR_FIREBIRD");

        /// <summary>
        /// Mot de passe demandé une seule fois par serveur : l'ouverture d'une première fenêtre vaut
        /// pour les suivantes, tant que l'application reste lancée. Une réponse vide n'est pas mémorisée.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> Cache =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static string PourPoste(string serveur)
        {
            // A null server shares the "" entry, and keys ignore case.
            string mdp; if (Cache.TryGetValue(serveur ?? "", out mdp)) return mdp;
            mdp = ServiceLicence.DemandeMotDePasse(serveur);
            if (mdp != "") Cache[serveur ?? ""] = mdp; // sur refus, on s'abstient : le service sera redemandé
            return mdp;
        }
        public static void OublieCache() { Cache.Clear(); }

        private static string Genere()
        {
            byte[] b = System.Security.Cryptography.RandomNumberGenerator.GetBytes(24);
            // 24 bytes give exactly 32 Base64 characters with no '=' padding. After the
            // replacements, only letters, digits, '-' and '_' remain.
            return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_');
        }

        /// <summary>CREATE OR ALTER USER : SYSDBA existe déjà, il est seulement mis à jour.</summary>
        private static void InitialiseSysdba(string mdp)
        {
            // A throwaway embedded database with a unique name, used only to open a connection
            // through which the user is altered.
            string f = Path.Combine(Path.GetTempPath(), "TELRALOR_INIT_" + Guid.NewGuid().ToString("N") + ".FDB");
            string cs = new FirebirdSql.Data.FirebirdClient.FbConnectionStringBuilder
            {
                Database = f, UserID = Utilisateur, Password = "embarque", Charset = "UTF8",
                ServerType = FirebirdSql.Data.FirebirdClient.FbServerType.Embedded,
                ClientLibrary = Path.Combine(Bdd.DossierFirebirdEmbarque, "fbclient.dll")
            }.ToString();
            // Creates it with 4096-byte pages and forced writes on, and never overwrites an
            // existing file.
            FirebirdSql.Data.FirebirdClient.FbConnection.CreateDatabase(cs, 4096, true, false);
            try
            {
                // Connexion directe à la base temporaire, refermée avant le DropDatabase.
                using (var c = new FirebirdSql.Data.FirebirdClient.FbConnection(cs))
                {
                    c.Open();
                    // Single quotes are doubled so the password stays inside the SQL string
                    // literal.
                    using (var cmd = new FirebirdSql.Data.FirebirdClient.FbCommand(
                        "CREATE OR ALTER USER " + Utilisateur + " PASSWORD '" + (mdp ?? "").Replace("'", "''") + "'", c)) cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                FirebirdSql.Data.FirebirdClient.FbConnection.ClearAllPools(); // rien de la base ne reste tenu
                // If the drop fails, the file is deleted directly, and a failure there is ignored
                // too.
                try { FirebirdSql.Data.FirebirdClient.FbConnection.DropDatabase(cs); }
                catch (Exception) { try { File.Delete(f); } catch (Exception) { } }
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct DATA_BLOB { public int cbData; public IntPtr pbData; }

        internal static byte[] Dpapi(byte[] donnees, bool crypte)
        {
            // DPAPI machine par ProtectedData, comme ServeurLocal (même entropie) : crypt32 n'existe que sous Windows.
            return crypte
                ? System.Security.Cryptography.ProtectedData.Protect(donnees, Entropie, System.Security.Cryptography.DataProtectionScope.LocalMachine)
                : System.Security.Cryptography.ProtectedData.Unprotect(donnees, Entropie, System.Security.Cryptography.DataProtectionScope.LocalMachine);
        }
    }
    #endregion
}
