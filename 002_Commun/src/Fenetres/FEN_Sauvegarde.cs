using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using ZalriTix.Commun;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Sauvegarde et restauration du noyau Firebird : on passe par le service système (backup/restore), pas par des copies de fichiers.
    /// On sort un unique fichier .fbk à l'intérieur de l'archive zip.
    /// La restauration est en deux temps : d'abord on essaie sur un fichier provisoire,
    /// c'est seulement s'il n'y a aucun problème qu'on recommence sur la vraie base — la base actuelle n'est touchée que s'il n'y avait pas d'erreur avant.
    /// </summary>
    internal static class SauvegardeFirebird
    {
        /// <summary>Nom de l'entrée de données dans l'archive.</summary>
        public static string NomEntree { get { return "SelviVia Projet-" + Globales.gsNomBase + ".fbk"; } }

        /// <summary>
        /// La version (avant-dernier bloc du nom) d'une archive du programme, "" si le nom ne suit pas la forme commune.
        /// </summary>
        public static string VersionDansNom(string nomFichier)
        {
            string nom = Path.GetFileNameWithoutExtension(nomFichier ?? "");
            int finDernier = nom.LastIndexOf('-');
            // A dash at index 0 would make the next search start at -1, which throws on a
            // non-empty string. With no dash or only a leading dash, the result is "".
            if (finDernier <= 0) return "";
            int finPrecedent = nom.LastIndexOf('-', finDernier - 1);
            // With a single dash, there is no earlier block, so the result is "" as well.
            return finPrecedent >= 0 ? nom.Substring(finPrecedent + 1, finDernier - finPrecedent - 1) : "";
        }

        /// <summary>
        /// La version du programme actuellement lancé (FileVersion de l'exe, ex : 2.1.0.0).
        /// </summary>
        public static string VersionProgramme()
        {
            // A missing FileVersion or a read error gives "". The archive name then has an empty
            // version block, and the restore version check is skipped.
            try { return FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileVersion ?? ""; }
            catch (Exception) { return ""; }
        }

        public static string NomArchive()
        {
            // The name is prefix-base-version-yyyyMMdd.zip. VersionDansNom relies on the version
            // staying second to last, and FEN_Restaure checks the prefix. Two backups on the same
            // day get the same name.
            return "SelviVia Projet-" + Globales.gsNomBase + "-" + VersionProgramme() + "-" + DateTime.Today.ToString("yyyyMMdd") + ".zip";
        }

        /// <summary>
        /// La copie en ligne de la base en cours dans l'archive (compression Fastest).
        /// </summary>
        public static void Sauvegarde(ZipArchive archive)
        {
            // The entry name must end in .fbk, because the restore looks up the entry by that
            // extension, not by its full name.
            using (Stream s = archive.CreateEntry(NomEntree, CompressionLevel.Fastest).Open())
            {
                ServiceFirebird.Sauvegarde(Bdd.ChaineConnexion(), s);
            }
        }

        /// <summary>
        /// Peu importe comment l'archive choisie s'appelle chez l'utilisateur : on se fie au contenu (première entrée .fbk).
        /// </summary>
        public static ZipArchiveEntry EntreeSauvegarde(ZipArchive archive)
        {
            // Only the first .fbk entry is used. The result is null when there is none, and the
            // caller must check for that.
            return archive.Entries.FirstOrDefault(e => e.FullName.EndsWith(".fbk", StringComparison.OrdinalIgnoreCase));
        }

        public static void Restaure(ZipArchiveEntry entree, string chaineConnexion, FbRestoreFlags mode)
        {
            using (Stream s = entree.Open())
            {
                ServiceFirebird.Restaure(chaineConnexion, s, (int)mode);
            }
        }
    }

    public class FEN_Sauvegarde : FenetreTitre
    {
        /// <summary>
        /// The chosen directory and the date of the last backup are kept in a file of the current
        /// folder, so each folder remembers its own directory.
        /// </summary>
        private static string FichierIni => Path.Combine(Globales.RepDossier, "SAUVEGARDE.INI");
        private static readonly string RC = Environment.NewLine;
        /// <summary>Saisie du répertoire qui recevra l'archive .zip de sauvegarde.</summary>
        private readonly ChampSaisie SAI_REP;
        /// <summary>Libellé du nom du fichier de sauvegarde.</summary>
        private readonly Label LIB_NomSauvegarde;

        public FEN_Sauvegarde() : base("Sauvegarde des bases de données", 695, 343)
        {
            Libelle("Où souhaitez-vous sauvegarder les bases de données ?", 23, 66, 499, 20, ContentAlignment.MiddleLeft, Theme.PoliceTitre);
            SAI_REP = new ChampSaisie
            {
                Name = "SAI_REP",
                Location = new Point(23, 94),
                Size = new Size(609, 31),
                Libelle = "Répertoire :",
                LargeurLibelle = 103,
                LectureSeule = true
            };
            Controls.Add(SAI_REP);
            var BTN_SEL = new Button { Name = "BTN_SEL", Location = new Point(641, 90), Size = new Size(40, 40) };
            Theme.StyleBoutonImage(BTN_SEL, "IA_recherche_fichier_disque_gris_24.png");
            Controls.Add(BTN_SEL);
            LIB_NomSauvegarde = Libelle("Nom de la sauvegarde si chemin choisi", 23, 136, 633, 65, ContentAlignment.MiddleLeft, Theme.PoliceTitre);
            LIB_NomSauvegarde.Name = "LIB_NomSauvegarde";
            LIB_NomSauvegarde.Visible = false;

            Control BTN_Ok = BoutonAction("OK", "IA_ok_gris_24.png", 238, 276, 106, 45);
            BTN_Ok.Name = "BTN_OK";
            Button BTN_Annuler = BoutonAction("Annuler", "IA_annuler_gris_24.png", 350, 276, 106, 45);
            BTN_Annuler.Name = "BTN_Annuler";

            BTN_SEL.Click += (s, e) => BTN_SEL_Clic();
            BTN_Ok.Click += (s, e) => BTN_OK_Clic();
            BTN_Annuler.Click += (s, e) => Close();
            CancelButton = BTN_Annuler;

            SAI_REP.Valeur = Outils.IniLit("SAUVEGARDE", "REPERTOIRE", "", FichierIni);
            // A value of spaces only counts as "no directory", and the file name is then not
            // shown.
            if (SAI_REP.Valeur.Replace(" ", "") != "")
            {
                AfficheNom();
            }
        }

        /// <summary>Le fichier zip dans le répertoire choisi.</summary>
        private string NomFichierSauvegarde()
        {
            return Path.Combine(SAI_REP.Valeur, SauvegardeFirebird.NomArchive());
        }

        private void AfficheNom()
        {
            LIB_NomSauvegarde.Text = "Le fichier de sauvegarde sera :" + RC + NomFichierSauvegarde();
            LIB_NomSauvegarde.Visible = true;
        }

        private void BTN_SEL_Clic()
        {
            using (var diBoite = new FolderBrowserDialog
            {
                Description = "Sélectionnez un répertoire",
                SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            })
            {
                if (diBoite.ShowDialog(this) == DialogResult.OK && diBoite.SelectedPath != "")
                {
                    SAI_REP.Valeur = diBoite.SelectedPath;
                    Outils.IniEcrit("SAUVEGARDE", "REPERTOIRE", SAI_REP.Valeur, FichierIni);
                    AfficheNom();
                }
            }
        }

        private void BTN_OK_Clic()
        {
            if (SAI_REP.Valeur.Replace(" ", "") == "")
            {
                Outils.Info("Vous n'avez pas sélectionné de répertoire pour la sauvegarde.");
                return;
            }
            Cursor = Cursors.WaitCursor;
            string nomFichier = NomFichierSauvegarde();
            FileStream flux;
            try
            {
                // FileMode.Create truncates an archive of the same name, so a second backup on the
                // same day replaces the first. The file is opened before the wait window, so this
                // failure needs no window to close.
                flux = new FileStream(nomFichier, FileMode.Create, FileAccess.ReadWrite);  // on efface le fichier de sauvegarde s'il existe déjà
            }
            catch (Exception)
            {
                Outils.InfoDelai("Impossible de créer le fichier d'archive.", 300);
                Cursor = Cursors.Default;
                Close();
                return;
            }
            var frmAttendSauve = FEN_AttenteSauvegarde.OuvreFille(this);
            try
            {
                // The ZipArchive is disposed before the stream. Its disposal writes the zip
                // directory, so a failure while finishing the file is still caught below.
                using (flux)
                using (var archive = new ZipArchive(flux, ZipArchiveMode.Create))
                {
                    SauvegardeFirebird.Sauvegarde(archive);            // copie en ligne des bases en cours (Firebird Services)
                    IniDossier.Ajoute(archive);
                }
            }
            catch (Exception except)
            {
                frmAttendSauve.Close(); frmAttendSauve.Dispose();
                // A partial archive is deleted so that it is never mistaken for a valid backup.
                try { File.Delete(nomFichier); } catch (Exception) { }
                Cursor = Cursors.Default;
                Outils.Erreur("La sauvegarde des bases de données n'a pas pu se faire." + RC + RC + except.Message);
                Close();
                return;
            }
            // The date is recorded only after the archive was fully written.
            Outils.IniEcrit("SAUVEGARDE", "DATE", DateTime.Today.ToString("yyyyMMdd"), FichierIni);
            try                                                                                      // note partagée du dossier réseau s'il en est un
            {
                // A failure to record the shared note does not undo or report the backup, which
                // already succeeded.
                if (SauvegardeAuto.EstDossierRegle(SAI_REP.Valeur)) SauvegardeAuto.NoteSauvegarde();
            }
            catch (Exception) { }
            FEN_Restaure.RecalculeStatistiquesIndex();
            frmAttendSauve.Close(); frmAttendSauve.Dispose();
            Outils.InfoDelai("La sauvegarde des données s'est bien déroulée." + RC + RC + "Pensez-bien à mettre votre sauvegarde sur un support externe ! (disque dur, clé usb, cloud) car une sauvegarde laissée sur votre disque dur ne sert à rien en cas de panne ou de vol du PC", 500);
            Cursor = Cursors.Default;
            Close();
        }
    }

    public class FEN_Restaure : FenetreTitre
    {
        private static readonly string RC = Environment.NewLine;
        /// <summary>Saisie du fichier d'archive à restaurer.</summary>
        private readonly ChampSaisie SAI_FIC;

        public FEN_Restaure() : base("Restauration des bases de données", 693, 290)
        {
            Libelle("Où se trouve l'archive contenant les bases de données à restaurer ?", 23, 58, 499, 20, ContentAlignment.MiddleLeft, Theme.PoliceTitre);
            SAI_FIC = new ChampSaisie
            {
                Name = "SAI_FIC",
                Location = new Point(23, 85),
                Size = new Size(607, 31),
                Libelle = "Fichier :",
                LargeurLibelle = 68,
                LectureSeule = true
            };
            Controls.Add(SAI_FIC);
            var BTN_SEL = new Button { Name = "BTN_SEL", Location = new Point(631, 81), Size = new Size(40, 40) };
            Theme.StyleBoutonImage(BTN_SEL, "IA_recherche_fichier_disque_gris_24.png");
            Controls.Add(BTN_SEL);
            var LIB_Libellé2 = Libelle("ATTENTION : Restaurer une archive implique que les bases de données actuelles utilisées par le logiciel seront effacées et remplacées par celles de l'archive." + RC + "Le programme sera fermé à l'issu de la restauration.", 23, 130, 622, 65, ContentAlignment.MiddleLeft, Theme.PoliceTitre);
            LIB_Libellé2.Name = "LIB_Libellé2";

            Control BTN_Ok = BoutonAction("OK", "IA_ok_gris_24.png", 237, 230, 106, 45);
            BTN_Ok.Name = "BTN_OK";
            Button BTN_Annuler = BoutonAction("Annuler", "IA_annuler_gris_24.png", 349, 230, 106, 45);
            BTN_Annuler.Name = "BTN_Annuler";

            BTN_SEL.Click += (s, e) => BTN_SEL_Clic();
            BTN_Ok.Click += (s, e) => BTN_OK_Clic();
            BTN_Annuler.Click += (s, e) => Close();
            CancelButton = BTN_Annuler;
        }

        private void BTN_SEL_Clic()
        {
            using (var ofdFichier = new OpenFileDialog
            {
                Title = "Sélectionnez un fichier...",
                Filter = "Tous fichiers (*.*)|*.*",
                CheckFileExists = true,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            })
            {
                if (ofdFichier.ShowDialog(this) == DialogResult.OK && ofdFichier.FileName != "")
                {
                    SAI_FIC.Valeur = ofdFichier.FileName;
                }
            }
        }

        private void BTN_OK_Clic()
        {
            string nomFichier = SAI_FIC.Valeur;
            if (nomFichier.Replace(" ", "") == "")
            {
                Outils.Info("Vous n'avez pas sélectionné de répertoire pour la sauvegarde.");
                return;
            }
            // The checks are ordinal and case-sensitive, so a renamed archive or one ending in
            // ".ZIP" is refused before being opened.
            if (!Path.GetFileName(nomFichier).StartsWith("SelviVia Projet-" + Globales.gsNomBase, StringComparison.Ordinal))
            {
                Outils.Info("Le fichier que vous avez sélectionné n'est pas une bonne sauvegarde pour cette version ou ce dossier de" + RC + "Telralor®.");
                return;
            }
            if (!nomFichier.EndsWith(".zip", StringComparison.Ordinal))
            {
                Outils.Info("Le fichier que vous avez sélectionné n'est pas un fichier d'archive valide.");
                return;
            }
            string versionFichier = SauvegardeFirebird.VersionDansNom(Path.GetFileName(nomFichier));
            if (System.Version.TryParse(versionFichier, out var versionSauvegarde)
                && System.Version.TryParse(SauvegardeFirebird.VersionProgramme(), out var versionProgramme)
                && versionSauvegarde > versionProgramme)
            {
                Outils.Info("Cette sauvegarde vient d'une version plus récente de SelviVia Projet (" + versionFichier + ")." + RC + RC +
                    "Version installée ici : " + versionProgramme + "." + RC + RC +
                    "Mettez d'abord le logiciel à jour, puis relancez la restauration.");
                return;
            }
            if (!Outils.OuiNon("Etes vous certain de vouloir procéder à la restauration de l'archive sélectionnée ?")) return;
            ZipArchive archive;
            try { archive = ZipFile.OpenRead(nomFichier); }
            catch (Exception) { Outils.Info("Le chemin indiqué ou le nom de l'archive est introuvable." + RC + RC + "Veuillez sélectionner à nouveau l'emplacement de votre archive."); return; }
            using (archive)
            {
                // The entry is found by content, not by name: the first .fbk entry.
                var entree = SauvegardeFirebird.EntreeSauvegarde(archive);
                if (entree == null)
                {
                    Outils.Info("Le fichier que vous avez sélectionné n'est pas un fichier d'archive valide.");
                    return;
                }
                var frmAttendSauve = FEN_AttenteSauvegarde.OuvreFille(this);
                Cursor = Cursors.WaitCursor;

                string erreur = RestaureBase(entree, out bool baseTouchee);
                // The folder's ini files are restored only after a successful database restore,
                // and only in "MN" mode.
                if (erreur == "" && Globales.ModeFonctionnement == "MN")    // poste unique : on remet aussi les fichiers ini du dossier
                {
                    IniDossier.Restaure(archive, Globales.RepDossier);
                }

                frmAttendSauve.Close(); frmAttendSauve.Dispose();
                Cursor = Cursors.Default;
                if (erreur != "")
                {
                    Outils.Info("La restauration des données n'a pas pu se faire." + RC + RC + erreur);
                    // Once the real database may have been partly replaced, the window closes with
                    // Abort so that the program stops. Otherwise the user can try again.
                    if (baseTouchee) DialogResult = DialogResult.Abort;     // restauration commencée mais pas aboutie : on ferme tout de suite (voir Fen_Demarrage)
                    return;
                }
            }
            Outils.InfoDelai("La restauration des données s'est bien déroulée." + RC + RC + "Le programme va maintenant vérifier les données et les mettre à jour.", 300);
            var frmJauge = Fen_Jauge.OuvreFille(this);
            string erreurMaj = "";
            try { Bdd.MetAJourBase(); } catch (Exception except) { erreurMaj = except.Message; }
            frmJauge.Close(); frmJauge.Dispose();
            if (erreurMaj != "")
            {
                Outils.Info("Un problème de mise à jour des données a été rencontré." + RC + RC + "Contactez le fournisseur de l'application pour vérification des bases et indiquez lui le message suivant : " + RC + RC + erreurMaj);
            }
            // Abort is also returned on success: after a restore, the program always closes.
            DialogResult = DialogResult.Abort;      // le programme est fermé par l'appelant, une fois la fenêtre refermée (Application.Exit depuis la fenêtre modale bloque Mono)
        }

        /// <summary>
        /// Recalcule les statistiques des index utilisateur (SET STATISTICS), fait après restauration et sauvegarde. Silencieux en cas d'erreur.
        /// </summary>
        internal static void RecalculeStatistiquesIndex()
        {
            try
            {
                // Only user indexes are included. COALESCE counts a null RDB$SYSTEM_FLAG as a user
                // index, and TRIM removes the padding of the CHAR name column.
                foreach (DataRow ligne in Bdd.Requete("SELECT TRIM(RDB$INDEX_NAME) AS NOM FROM RDB$INDICES WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0").Rows)
                {
                    // The name is a quoted identifier with inner quotes doubled, so mixed-case
                    // names or names with quotes still work.
                    Bdd.Execute("SET STATISTICS INDEX \"" + (Convert.ToString(ligne["NOM"]) ?? "").Replace("\"", "\"\"") + "\"");
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// La vraie base n'est touchée que s'il n'y a pas eu d'erreur sur la base provisoire.
        /// </summary>
        private static string RestaureBase(ZipArchiveEntry entree, out bool baseTouchee)
        {
            baseTouchee = false;
            string chaineVraie = Bdd.ChaineConnexion();
            var builder = new FbConnectionStringBuilder(chaineVraie);
            string repDonnees = Path.GetDirectoryName(builder.Database) ?? "";
            // The trial database sits beside the real one. For example, D:\Data\BASE.FDB gives
            // D:\Data\BASE_RESTAURATION.FDB.
            builder.Database = Path.Combine(repDonnees, Path.GetFileNameWithoutExtension(builder.Database) + "_RESTAURATION.FDB");
            string chaineProvisoire = builder.ToString();
            try
            {
                SupprimeBase(chaineProvisoire);     // un fichier d'une restauration échouée précédemment
                // The trial restore with Create only checks that the .fbk can be restored. The
                // real database is not involved yet.
                SauvegardeFirebird.Restaure(entree, chaineProvisoire, FbRestoreFlags.Create);
                SupprimeBase(chaineProvisoire);     // ménage (la restauration a réussi : plus besoin de ce fichier de travail)

                // This process's own connections and pooled connections are closed, so they cannot
                // stop the Replace from dropping the real database.
                Bdd.FermeLecture();     // on déconnecte la base actuelle avant de la remplacer
                FbConnection.ClearAllPools();
                // This is set before the Replace. Any exception from here on means the real
                // database may be left half restored.
                baseTouchee = true;
                SauvegardeFirebird.Restaure(entree, chaineVraie, FbRestoreFlags.Replace);
                return "";
            }
            catch (Exception erreur)
            {
                // The trial file is removed after every failure, including one during the trial
                // restore itself.
                try { SupprimeBase(chaineProvisoire); } catch (Exception) { }
                // Firebird refuse de restaurer par-dessus si quelqu'un d'autre est connecté à la base
                if (erreur.Message.Contains("could not drop database", StringComparison.OrdinalIgnoreCase))
                {
                    // The message means the drop was refused, so the real database was not
                    // replaced. The flag is therefore reset even though the Replace was attempted.
                    baseTouchee = false;
                    return "La base de données est encore utilisée (autre poste ou autre programme connecté). Fermez-les puis relancez la restauration." + RC + RC + erreur.Message;
                }
                return erreur.Message;
            }
        }

        private static void SupprimeBase(string chaineConnexion)
        {
            // Errors are ignored, for example when there is no file to drop.
            try { FbConnection.DropDatabase(chaineConnexion); } catch (Exception) { }
        }
    }
    /// <summary>
    /// Automatisme de sauvegarde en mode réseau (version poste) : à la fermeture d'un poste, si le dossier de sauvegarde réglé par le responsable
    /// n'a pas eu de sauvegarde depuis le nombre de jours indiqué et que ce poste peut écrire dedans, l'archive y est faite toute seule.
    /// Concurrence : les postes ne se voient pas, donc on réserve la sauvegarde dans la base avant de la faire.
    /// </summary>
    public static class SauvegardeAuto
    {
        public const int JoursParDefaut = 10;
        private static readonly string RC = Environment.NewLine;

        /// <summary>Concerné ici : version poste réseau, activée, accès distant inactif.</summary>
        public static bool Concerne { get { return Globales.ModeFonctionnement == "CS" && Globales.gbActivé && !AccesDistant.Actif; } }

        private static void LigneExiste()
        {
            // Creates the single settings row with the default day count when the table is empty,
            // so the UPDATEs below have a row to change.
            if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PARAMDOSSIER")) == 0)
                Bdd.Execute("INSERT INTO PARAMDOSSIER (SAUVEJOURS) VALUES (@J)", ("@J", JoursParDefaut));
        }

        /// <summary>Dossier réseau des sauvegardes de la première ligne (vide si aucun réglé).</summary>
        public static string Dossier()
        {
            // Only the lowest IDPARAMDOSSIER row is read. A read error counts as "no folder set".
            try { return (Convert.ToString(Bdd.Valeur("SELECT FIRST 1 SAUVEREP FROM PARAMDOSSIER ORDER BY IDPARAMDOSSIER")) ?? "").Trim(); }
            catch (Exception) { return ""; }
        }

        /// <summary>Nombre de jours (10 par défaut si pas de ligne, valeur inférieure à 1 ou erreur de lecture).</summary>
        public static int Jours()
        {
            // Zero, a negative number, a null or a read error all give the default of 10 days.
            try { int j = (int)Outils.Val(Bdd.Valeur("SELECT FIRST 1 SAUVEJOURS FROM PARAMDOSSIER ORDER BY IDPARAMDOSSIER")); return j > 0 ? j : JoursParDefaut; }
            catch (Exception) { return JoursParDefaut; }
        }

        /// <summary>Dernière sauvegarde constatée (date et poste), null si aucune.</summary>
        public static (DateTime Date, string Poste)? Derniere()
        {
            var t = Bdd.Requete("SELECT FIRST 1 SAUVEDATE, SAUVEPOSTE FROM PARAMDOSSIER ORDER BY IDPARAMDOSSIER");
            // The result is null when there is no row or the date was never recorded.
            if (t.Rows.Count == 0 || t.Rows[0]["SAUVEDATE"] is DBNull) return null;
            return (Convert.ToDateTime(t.Rows[0]["SAUVEDATE"]), (Convert.ToString(t.Rows[0]["SAUVEPOSTE"]) ?? "").Trim());
        }

        public static void Enregistre(string dossier, int jours)
        {
            LigneExiste();
            // There is no WHERE clause: every row gets the folder and the day count.
            Bdd.Execute("UPDATE PARAMDOSSIER SET SAUVEREP = @R, SAUVEJOURS = @J",
                ("@R", dossier), ("@J", jours));
        }

        /// <summary>Note que ce poste vient de faire la sauvegarde (fermeture comme menu).</summary>
        public static void NoteSauvegarde()
        {
            LigneExiste();
            // Clearing SAUVEENCOURS releases the reservation taken in Fermeture. The machine name
            // is cut to the column's width.
            Bdd.Execute("UPDATE PARAMDOSSIER SET SAUVEDATE = CURRENT_TIMESTAMP, SAUVEPOSTE = @P, SAUVEENCOURS = NULL",
                ("@P", Bdd.CoupePourColonne("PARAMDOSSIER", "SAUVEPOSTE", Environment.MachineName)));
        }

        /// <summary>
        /// Ce répertoire (de la fenêtre de sauvegarde) est-il le dossier réglé par le responsable ? Comparaison sous forme de chemin réseau si possible :
        /// un partage se désigne de bien des façons.
        /// </summary>
        public static bool EstDossierRegle(string repertoire)
        {
            // Only the network mode has a folder set by the manager. In any other mode, the result
            // is always false.
            if (Globales.ModeFonctionnement != "CS") return false;
            string dossier = Dossier();
            if (dossier == "" || string.IsNullOrWhiteSpace(repertoire)) return false;
            // A folder that cannot be seen as shared is compared as typed. Trailing backslashes
            // and letter case are ignored on both sides.
            string r = CheminReseau(repertoire, out _) ?? repertoire;     // un partage vu au chemin local du poste se ramène à \\serveur\partage\...
            return string.Equals(r.TrimEnd('\\'), dossier.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        #region Mise du dossier choisi sous forme de chemin réseau

        /// <summary>
        /// Le chemin réseau (\\serveur\partage\...) du dossier saisi : tel quel si UNC, résolu si lecteur réseau ou dossier partagé du poste local.
        /// </summary>
        /// <param name="erreur">Message si le dossier n'est pas ou pas vu comme partagé (on exige le réseau pour du multi-poste).</param>
        public static string CheminReseau(string chemin, out string erreur)
        {
            erreur = "";
            chemin = (chemin ?? "").Trim();
            // Device paths become empty, so they fall through to the "not shared" error.
            if (chemin.StartsWith("\\\\?\\") || chemin.StartsWith("\\\\.\\")) chemin = "";     // chemins de périphérique : refusés
            // A UNC path is kept as typed, apart from its trailing backslashes.
            if (chemin.StartsWith("\\\\")) return chemin.TrimEnd('\\');
            if (chemin.Length >= 2 && chemin[1] == ':')
            {
                string lecteur = chemin.Substring(0, 2).ToUpperInvariant();
                // lecteur réseau mappé sur un partage
                try
                {
                    if (new System.IO.DriveInfo(lecteur).DriveType == System.IO.DriveType.Network)
                    {
                        // The buffer holds 512 characters. WNetGetConnection returns 0 on success
                        // and fills it with the remote name.
                        var taille = 512;
                        var sb = new System.Text.StringBuilder(taille);
                        // For example, Z: mapped to \\srv\share turns Z:\Sauve into
                        // \\srv\share\Sauve.
                        if (WNetGetConnection(lecteur, sb, ref taille) == 0 && sb.ToString().StartsWith("\\\\"))
                            return (sb.ToString().TrimEnd('\\') + chemin.Substring(2)).TrimEnd('\\');
                    }
                }
                catch (Exception) { }
                // dossier partagé du poste local
                string local = PartageLocal(chemin);
                // A drive letter that is neither mapped nor in a local share ends up with the
                // error below. This includes any failure of DriveInfo or mpr.dll, which is caught
                // above.
                if (local != null) return local;
            }
            // hors Windows : dossier d'un montage réseau, ou exporté par ce poste (/etc/exports), vu au même chemin par tous les postes
            if (chemin.StartsWith("/") && PartageUnix(chemin) is string unix) return unix;
            erreur =
                "Ce dossier n'est pas partagé sur le réseau." + RC + RC +
                "Partagez-le d'abord dans Windows : clic droit sur le dossier > Propriétés > onglet Partage > Partager. " +
                "Choisissez-le ensuite de nouveau ici." + RC + RC +
                "Il doit être visible depuis tous les postes (il peut être sur le PC serveur).";
            // The result is null only with erreur filled in. Callers must not use the path then.
            return null;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, System.Text.StringBuilder remoteName, ref int length);

        /// <summary>\\MACHINE\partage\... si le chemin est dans un dossier partagé du registre de ce poste (le partage le plus précis l'emporte, partages cachés exclus).</summary>
        private static string PartageLocal(string chemin)
        {
            try
            {
                string dossier = Path.GetFullPath(chemin).TrimEnd('\\');
                string meilleurNom = null, meilleurChemin = null;
                using (var partages = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Shares"))
                {
                    if (partages == null) return null;
                    foreach (string nom in partages.GetValueNames())
                    {
                        // Shares whose names end with $ are skipped, so an administrative share
                        // never becomes the result.
                        if (nom.EndsWith("$")) continue;
                        if (!(partages.GetValue(nom) is string[] valeurs)) continue;
                        // Each share value is a list of "Key=value" lines. Only the Path= line is
                        // used.
                        string racine = valeurs.FirstOrDefault(v => v.StartsWith("Path=", StringComparison.OrdinalIgnoreCase))?.Substring(5).TrimEnd('\\');
                        if (string.IsNullOrEmpty(racine)) continue;
                        if (dossier.Equals(racine, StringComparison.OrdinalIgnoreCase) || dossier.StartsWith(racine + "\\", StringComparison.OrdinalIgnoreCase)
                            || racine.Length == 2 && dossier.StartsWith(racine, StringComparison.OrdinalIgnoreCase))     // partage de tout un lecteur
                        {
                            // The longest matching root wins. With shares A at D:\Data and B at
                            // D:\Data\Sauve, D:\Data\Sauve\X gives \\MACHINE\B\X.
                            if (meilleurChemin == null || racine.Length > meilleurChemin.Length) { meilleurNom = nom; meilleurChemin = racine; }
                        }
                    }
                }
                return meilleurNom == null ? null : (@"\\" + Environment.MachineName + "\\" + meilleurNom + dossier.Substring(meilleurChemin.Length)).TrimEnd('\\');
            }
            catch (Exception) { return null; }
        }

        /// <summary>Hors Windows : le chemin complet s'il est sur un montage réseau (nfs, cifs...) ou dans un dossier exporté par ce poste (/etc/exports), sinon null.</summary>
        private static string PartageUnix(string chemin)
        {
            try
            {
                string dossier = Path.GetFullPath(chemin).TrimEnd('/');
                // The longest mount point that prefixes the folder is chosen. The added "/" keeps
                // /mnt/a from matching /mnt/ab.
                var montage = DriveInfo.GetDrives().Where(d => (dossier + "/").StartsWith(d.Name.TrimEnd('/') + "/")).OrderByDescending(d => d.Name.Length).FirstOrDefault();
                if (montage?.DriveType == DriveType.Network) return dossier;
                string[] exports = File.Exists("/etc/exports") ? File.ReadAllLines("/etc/exports") : new string[0];
                // Only the first field of each exports line is kept. Blank lines and "#" lines
                // fail the "/" test and never match.
                return exports.Select(l => l.Trim().Split(' ', '\t')[0].TrimEnd('/')).Any(r => r.StartsWith("/") && (dossier + "/").StartsWith(r + "/")) ? dossier : null;
            }
            catch (Exception) { return null; }
        }

        #endregion

        #region Écriture et sauvegarde

        /// <summary>Rien si ce poste peut écrire dans le dossier ; sinon le message à afficher.</summary>
        public static string EssaiEcriture(string dossier)
        {
            try
            {
                if (!Directory.Exists(dossier)) return "Le dossier " + dossier + " est introuvable depuis ce poste.";
                // A unique file name lets several machines test the same folder at once without
                // clashing.
                string f = Path.Combine(dossier, "essai_" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(f, "essai");
                File.Delete(f);
                return "";
            }
            catch (Exception erreur) { return "Ce poste ne peut pas écrire dans le dossier " + dossier + "." + RC + RC + erreur.Message; }
        }

        /// <summary>
        /// À l'ouverture : s'il n'y a pas encore de dossier réglé, on propose de le faire à qui en a le droit,
        /// sinon on dit de demander au responsable. Retourne false si le réglage proposé a été abandonné.
        /// </summary>
        public static bool ControleOuverture()
        {
            // The result is true when this machine is not concerned or a folder is already set.
            // Only an abandoned settings dialog gives false.
            if (!Concerne || Dossier() != "") return true;
            if (!Droits.VerifGroupware("P_SAUVEGARDE"))
            {
                Outils.Info("Le dossier de sauvegarde réseau n'est pas encore réglé." + RC + RC +
                    "Demandez à votre responsable de le faire (menu « ? » > Répertoire de sauvegarde).");
                return true;
            }
            using var dlg = new FEN_SauvegardeAuto(true);
            return dlg.ShowDialog() == DialogResult.OK;
        }

        /// <summary>Appelée quand un poste se ferme : si le dossier attend la sauvegarde, on la fait (avec la fenêtre d'attente). Message seulement en cas d'échec.</summary>
        public static void Fermeture(IWin32Window parent)
        {
            if (!Concerne) return;
            string dossier = Dossier();
            if (dossier == "") return;
            int jours = Jours();
            int reserve;
            try
            {
                LigneExiste();
                // Reservation: the UPDATE changes the row only if the backup is due and no
                // reservation younger than 2 hours exists, so one closing machine gets a count
                // above 0. A reservation older than 2 hours is taken over. The comparison is
                // strict: with 10 days, a backup 10 days old is not due, and one 11 days old is.
                reserve = Bdd.Execute("UPDATE PARAMDOSSIER SET SAUVEENCOURS = CURRENT_TIMESTAMP " +
                    "WHERE (SAUVEDATE IS NULL OR CURRENT_DATE - CAST(SAUVEDATE AS DATE) > @J) " +
                    "AND (SAUVEENCOURS IS NULL OR SAUVEENCOURS < DATEADD(-2 HOUR TO CURRENT_TIMESTAMP))",
                    ("@J", jours));
            }
            catch (Exception) { return; }     // base déjà fermée ou inaccessible
            if (reserve == 0) return;         // pas à faire ou déjà en cours (réservation de moins de 2 h)
            string erreur = EssaiEcriture(dossier);
            // The archive is attempted only if the write test passed. Either message is shown
            // below.
            if (erreur == "") erreur = Sauvegarde(dossier, parent);
            if (erreur == "")
            {
                NoteSauvegarde();
                return;
            }
            // The reservation is released on failure, so the next closing machine retries instead
            // of waiting 2 hours.
            try { Bdd.Execute("UPDATE PARAMDOSSIER SET SAUVEENCOURS = NULL"); } catch (Exception) { }
            Outils.Erreur("La sauvegarde automatique des données n'a pas pu se faire." + RC + RC + erreur + RC + RC +
                "Elle sera retentée à la prochaine fermeture d'un poste. Prévenez votre responsable si ce message revient.");
        }

        /// <summary>Même processus que la sauvegarde du menu (FEN_Sauvegarde). Retourne "" si tout s'est bien passé.</summary>
        private static string Sauvegarde(string dossier, IWin32Window parent)
        {
            string nomArchive = SauvegardeFirebird.NomArchive();
            string nomFichier = Path.Combine(dossier, nomArchive);
            var frmAttendSauve = FEN_AttenteSauvegarde.OuvreFille(parent);
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                using (var flux = new FileStream(nomFichier, FileMode.Create, FileAccess.ReadWrite))
                using (var archive = new ZipArchive(flux, ZipArchiveMode.Create))
                {
                    SauvegardeFirebird.Sauvegarde(archive);            // copie en ligne des bases en cours (Firebird Services)
                    IniDossier.Ajoute(archive);
                }
                // Index statistics are recalculated only after a complete archive, as in the menu
                // backup.
                FEN_Restaure.RecalculeStatistiquesIndex();
                return "";
            }
            catch (Exception except)
            {
                try { File.Delete(nomFichier); } catch (Exception) { }
                return except.Message;
            }
            finally
            {
                // The wait window and cursor are reset on every path, including failure.
                frmAttendSauve.Close(); frmAttendSauve.Dispose();
                Cursor.Current = Cursors.Default;
            }
        }

        #endregion
    }
}
