using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using ZalriTix.Commun;
using ZalriTix.Fenetres;
using Syncfusion.Licensing;
using Syncfusion.Windows.Forms;

namespace ZalriTix
{
    internal static class Program
    {
        // Diagnostic de démarrage (voir Etape)
        private static readonly Stopwatch _chrono = Stopwatch.StartNew();
        private static long _precedent;

        // Remise au premier plan de la fenêtre de l'instance déjà ouverte
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
        private const int SW_RESTORE = 9;

        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // ----- Service ou installation du service : pas d'interface, pas d'instance unique --
            if (args.Length > 0)
            {
                // Arguments are compared trimmed and in lower case, so "/Service" works like
                // "/service".
                string mode = args[0].Trim().ToLowerInvariant();
                if (mode == "/service")
                {
                    // Blocks until the service stops. The service never reaches the
                    // single-instance mutex, so it can run alongside the interface.
                    ServiceBase.Run(new Commun.ServiceLicence());
                    return;
                }
                if (mode == "/installservice" || mode == "/desinstallservice")
                {
                    if (!Commun.ServiceLicence.EstAdministrateur())
                    {
                        // The elevated copy receives the same mode, and this copy stops here.
                        Commun.ServiceLicence.RelanceEnAdministrateur(mode);
                        return;
                    }
                    if (mode == "/installservice")
                    {
                        Commun.MotDePasseServeur.Prepare();
                        Commun.ServiceLicence.Installe();
                    }
                    else Commun.ServiceLicence.Desinstalle();
                    return;
                }
                // Installation et initialisation du serveur local (voir InstallationServeur)
                if (mode == "/installserveur")
                {
                    if (!Commun.ServiceLicence.EstAdministrateur())
                    {
                        Commun.ServiceLicence.RelanceEnAdministrateur(mode);
                        return;
                    }
                    Commun.InstallationServeur.Installe();
                    return;
                }
                // Re-création du mot de passe SYSDBA
                if (mode == "/initsysdba")
                {
                    // The result of `InitialiseSysdba` is returned to the caller as the process
                    // exit code.
                    Environment.ExitCode = Commun.InstallationServeur.InitialiseSysdba();
                    return;
                }
            }

            // ----- Instance unique ---------------------------------------------------
            Mutex instanceUnique = new Mutex(true, "Local\\ELMEFEN_Instance", out bool premiere);
            // The mutex lives until `Application.Run` returns, so the name stays taken as long as
            // the main window is open.
            try
            {
                bool changementBase = args.Length > 0 && args[0].Trim().Equals("/changedossier", StringComparison.OrdinalIgnoreCase);
                // Changement de base : l'ancienne instance, juste quittée, rend le mutex sous peu : on l'attend.
                if (!premiere && changementBase)
                {
                    // Waits at most 10 s for the previous instance to release the name. An
                    // `AbandonedMutexException` still hands ownership to this thread, so it counts
                    // as acquiring it.
                    try { premiere = instanceUnique.WaitOne(10000); }
                    catch (AbandonedMutexException) { premiere = true; }
                }
                // Set from the argument whether or not this turns out to be the first instance.
                Fenetres.Fen_ChoixSociete.SansOuvertureAutomatique = changementBase;
                if (!premiere) { ActiveInstanceExistante(); return; }

            // ----- Initialisation habituelle -----------------------------------------
            Parametres.Charger();    // paramètres de connexion et réglages propres au poste (voir Parametres)
            // Clé Syncfusion (voir Secrets)
            string cleSyncfusion = Secrets.Lit("CleSyncfusion");
            // With an empty key, no licence is registered.
            if (cleSyncfusion != "") SyncfusionLicenseProvider.RegisterLicense(cleSyncfusion);
            LocalizationProvider.Provider = new TraductionSyncfusion();
            ApplicationConfiguration.Initialize();
            CasesTelralor.Active();
            // Une erreur non interceptée dans un gestionnaire d'événements d'une fenêtre ne plante plus toute
            // l'application : elle est affichée dans une boîte de dialogue avec sa trace (voir JournalErreurs).
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => JournalErreurs.Affiche(e.Exception, "Une erreur est survenue dans la fenêtre");
            BaseExemple.InstalleSiPremierLancement();

            // Choix de la société
            using (Fen_ChoixSociete selection = new Fen_ChoixSociete())
            {
                if (selection.ShowDialog() != DialogResult.OK) return;
            }

            if (Bdd.BaseLocale && !Bdd.Embarque)    // un mot de passe vide est normal pour la version embarquée
            {
                // The template placeholder counts as a missing password.
                if (Parametres.MotDePasse == "" || Parametres.MotDePasse == "METTRE_MOT_DE_PASSE_ICI")
                {
                    Outils.Erreur("Indiquez le mot de passe Firebird (SYSDBA) dans le fichier connexion.ini," + Environment.NewLine +
                                  "à côté de " + Path.GetFileName(Application.ExecutablePath) + ".");
                    return;
                }
            }
            // At most two passes: the first failure may repair the server and `continue`, but the
            // second pass has `reparable` false, so a new failure returns. Success leaves through
            // `break`.
            for (bool reparable = true; ; reparable = false)    // après une réparation du serveur, la base est rouverte une fois
            try
            {
                Bdd.MetAJourBase();
                Procedures.CreationBases();
                Dossiers.EcritVersion();
                if (Bdd.IndexNonCrees.Count > 0)
                    Outils.Erreur("Certaines clés uniques n'ont pas pu être créées (valeurs en double dans la base) :" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, Bdd.IndexNonCrees));
                break;
            }
            catch (VersionPosteException ex) { Outils.Erreur(ex.Message); return; }
            catch (Exception ex) { Outils.Erreur("Impossible d'ouvrir ou de mettre à jour la base Firebird."
                + Environment.NewLine + Environment.NewLine + ex.Message
                + Environment.NewLine + Environment.NewLine
                + "Vérifiez que Firebird est installé et démarré, et le mot de passe dans connexion.ini.");
                // Sur le PC serveur d'un dossier client/serveur, son serveur de données peut être réparé, puis la base rouverte
                // avec le mot de passe que la réparation a refait
                if (reparable && Globales.ModeFonctionnement == "CS" && Dossiers.ServeurSurCePC(Globales.gsNomBase) && Commun.InstallationServeur.Repare()) { Dossiers.AppliqueConnexionClientServeur(); continue; }
                // Any failure other than a successful repair ends the program.
                return; }
            if (!Licence.ControleDemarrage()) return;
            if (Globales.ModeFonctionnement == "CS" && Globales.gbActivé && !Licence.ControleAcces()) return;
            if (Globales.ModeFonctionnement != "CS" && Globales.gbActivé && !Licence.ControleAccesMonoposte()) return;
            // Only "CS" checks whether this PC is the server. "MN" always marks it as the server.
            if (Globales.ModeFonctionnement == "CS") Licence.ControlePCouServeur(); else if (Globales.ModeFonctionnement == "MN") Globales.PCServeur = true;

            // Poste non activé : activation automatique (voir ActivationAuto)
            if (!Globales.gbActivé) ActivationAuto.Demarre();

            Commun.Demarrage.LitReglages();    // réglages propres au dossier ouvert

            // Connexion de l'utilisateur
            using (Fen_Login connexion = new Fen_Login(false))
            {
                if (connexion.ShowDialog() != DialogResult.OK) return;
            }

            // Contrôle des sauvegardes à l'ouverture
            if (!SauvegardeAuto.ControleOuverture()) return;

            // Fenêtre d'ouverture
            Form fenOuverture = FenetreOuverture();
            fenOuverture.Show();
            // The message loop is not running yet, so the splash is painted now, before the long
            // work of `ApresLogin`.
            fenOuverture.Refresh();
            // The wait cursor is reset when the main window is shown.
            Cursor.Current = Cursors.WaitCursor;

            if (Globales.ModeFonctionnement == "CS") Licence.NotePoste();
            // The splash is closed on failure, since no main window will close it.
            if (!Commun.Demarrage.ApresLogin()) { fenOuverture.Close(); return; }
            var principale = new Fen_Demarrage();
            // Dès qu'elle est montrée, la fenêtre principale est remise au premier plan.
            principale.Shown += delegate
            {
                fenOuverture.Close();
                Cursor.Current = Cursors.Default;
                // Switching `TopMost` on and back off raises the window above the others without
                // leaving it always on top.
                principale.TopMost = true;
                principale.TopMost = false;
                principale.Activate();
            };
            CopieTables.Installe();
            // Surveillance des mises à jour
            MiseAJour.Surveille(principale, "projet-pc", "ELMEFEN.msi");
            Application.Run(principale);
            }
            finally { instanceUnique.Dispose(); }
        }

        /// <summary>La fenêtre d'ouverture (fond bordeaux, texte centré).</summary>
        private static Form FenetreOuverture()
        {
            // The 2-pixel padding lets the bordeaux background show as a frame around the white
            // panel.
            Form fenetre = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.CenterScreen,
                Size = new System.Drawing.Size(380, 120),
                BackColor = Theme.Bordeaux,
                ShowInTaskbar = true,
                Text = "SelviVia Projet",
                Padding = new Padding(2)
            };
            Panel conteneur = new Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.White };
            // `UseMnemonic` is off so an `&` in the folder name is shown as is.
            conteneur.Controls.Add(new Label
            {
                Text = "SelviVia Projet" + Environment.NewLine + Environment.NewLine +
                       "Ouverture du dossier " + Globales.gsNomBase + ", un instant...",
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Font = Theme.PoliceTitre,
                ForeColor = Theme.Texte,
                UseMnemonic = false
            });
            fenetre.Controls.Add(conteneur);
            return fenetre;
        }

        /// <summary>
        /// Marque chronométrée (version DEBUG) : si le dossier de développement existe, ajoute au fichier
        /// diag_demarrage.txt de ce dossier le temps écoulé depuis le début du processus (total) et depuis
        /// la marque précédente (étape).
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        internal static void Etape(string nom)
        {
            try
            {
                const string dossier = @"C:\PROJETS_CLAUDE\SOFTYGESTPROJET";
                if (!System.IO.Directory.Exists(dossier)) return;
                // The step is the time since the previous mark. For example, total 1500 and
                // previous 1200 give step 300 ms.
                long total = _chrono.ElapsedMilliseconds;
                string ligne = DateTime.Now.ToString("HH:mm:ss.fff") + "  total " + total + " ms  étape " + (total - _precedent) + " ms  " + nom + Environment.NewLine;
                _precedent = total;
                System.IO.File.AppendAllText(System.IO.Path.Combine(dossier, "diag_demarrage.txt"), ligne);
            }
            catch (Exception) { /* diagnostic facultatif : jamais bloquant */ }
        }

        /// <summary>Remet en avant la fenêtre de l'instance déjà ouverte.</summary>
        private static void ActiveInstanceExistante()
        {
            // Only processes with the same executable name are considered. Each `Process` object
            // is disposed.
            using (Process moi = Process.GetCurrentProcess())
            foreach (Process autre in Process.GetProcessesByName(moi.ProcessName))
            {
                using (autre)
                {
                    // Skips this process itself. Processes without a main window have a zero
                    // handle and are skipped too. Only the first match is brought forward.
                    if (autre.Id == moi.Id) continue;
                    IntPtr hWnd = autre.MainWindowHandle;
                    if (hWnd == IntPtr.Zero) continue;
                    // A minimised window is restored first, or bringing it forward would leave it
                    // in the taskbar.
                    if (IsIconic(hWnd)) ShowWindow(hWnd, SW_RESTORE);
                    SetForegroundWindow(hWnd);
                    return;
                }
            }
        }
    }
}
