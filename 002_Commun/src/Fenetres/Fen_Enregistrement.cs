/*
 * Runs the licence activation window: on load it shows the machine's registration code in the
 * read-only Code1 fields, restores the saved mail, and either shows a stored activation code
 * locked behind the release button or empties the five Code2 fields for entry. From there the user
 * can send Code1 with the mail, type or paste the activation code, verify it, or release the
 * licence. Every handler goes through Protege, which reports exceptions and restores the cursor.
 * The globals gsNomPC, gsCodeEnregistrement, gsCode1, gsCode2 and gbActivé are written here, and
 * the mail is saved to an ini file on closing.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ZalriTix;
using ZalriTix.Commun;
using static ZalriTix.Commun.Globales;

namespace ZalriTix.Fenetres
{
    public partial class Fen_Enregistrement : Form
    {
        public Fen_Enregistrement()
        {
            InitializeComponent();
            FenetreTitre.AjouteBarreTitre(this);
            PositionFenetre.Memorise(this);

            Theme.StyleBoutonAction(BT_DemandeCode2, "IA_envoi_rouge_24.png", 8);
            Theme.StyleBoutonAction(BT_Coller, "IA_dupliquer_gris_24.png", 8);
            Theme.StyleBoutonAction(BT_Verif, "IA_valider_gris_24.png", 8);
            Theme.StyleBoutonAction(BT_REINIT, "IA_supprimer_gris_24.png", 8);
            foreach (Label l in new[] { TITRE, LIB_INFO_TEL, LIB_INFO_TEL1, LIB_PC }) l.ForeColor = Theme.Gris;

            foreach (ChampSaisie c in Code1) c.AlignementDroite = false;

            // The virtual keyboard types into whichever activation field or mail field last got
            // focus; the Code1 fields are left out because they are read-only.
            foreach (ChampSaisie c in Code2.Append(Sai_Mail))
                c.Saisie.Enter += (s, e) => { FI_CLAVIER.ChampDestination = c.Saisie; };

            // The sizes 8, 8, 16, 16, 8 match each field's MaxLength, so focus jumps once a part
            // is full; the last part sends focus to the verify button.
            AvanceAuto(APARTIE1, 8, APARTIE2.Saisie);
            AvanceAuto(APARTIE2, 8, APARTIE3.Saisie);
            AvanceAuto(APARTIE3, 16, APARTIE4.Saisie);
            AvanceAuto(APARTIE4, 16, APARTIE5.Saisie);
            AvanceAuto(APARTIE5, 8, BT_Verif);

            BT_Coller.Click += (s, e) => Protege(BT_Coller_Clic);
            BT_DemandeCode2.Click += (s, e) => Protege(BT_DemandeCode2_Clic);
            BT_Verif.Click += (s, e) => Protege(BT_Verif_Clic);
            BT_REINIT.Click += (s, e) => Protege(BT_REINIT_Clic);
            // The designer's Load handler was subscribed first, so screen scaling runs before
            // Initialisation.
            Load += (s, e) => Protege(Initialisation);
            FormClosing += (s, e) => MemoriseMail();
        }

        private static string FichierMail => System.IO.Path.Combine(Dossiers.RepDonneesCommun, "ENREGISTREMENT.ini");

        private void MemoriseMail()
        {
            // An empty mail is not written, so the previously saved address is kept; any failure
            // is ignored so that closing the window is never blocked.
            try
            {
                string m = Sai_Mail.Valeur.Trim();
                if (m != "") Outils.IniEcrit("ENREGISTREMENT", "MAIL", m, FichierMail);
            }
            catch (Exception) { }
        }

        private void Protege(Action traitement)
        {
            // The finally block resets the cursor even when a handler throws after switching to
            // WaitCursor.
            try { traitement(); }
            catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>Passe au champ suivant automatiquement quand la saisie atteint la taille maximale.</summary>
        private static void AvanceAuto(ChampSaisie champ, int taille, Control suivant)
        {
            champ.Modification += (s, e) =>
            {
                // Equality fires each time the length reaches the size, e.g. typing the 8th
                // character of APARTIE1 moves to APARTIE2; MaxLength keeps it from going past.
                if (champ.Valeur.Length == taille) suivant.Focus();
            };
        }

        /// <summary>
        /// Empty fields still produce separators, e.g. five empty parts give "----".
        /// </summary>
        private string Code1Saisi => string.Join("-", Code1.Select(c => c.Valeur));
        private string Code2Saisi => string.Join("-", Code2.Select(c => c.Valeur));

        /// <summary>
        /// True gives entry mode with empty fields; false shows the stored code read-only with only
        /// the release button, so the fields are cleared only when true.
        /// </summary>
        private void Code2ASaisir(bool aSaisir)
        {
            BT_Coller.Visible = aSaisir; BT_Verif.Visible = aSaisir; BT_REINIT.Visible = !aSaisir;
            foreach (ChampSaisie c in Code2) c.Enabled = aSaisir;
            BT_DemandeCode2.Enabled = aSaisir;
            if (aSaisir) { foreach (ChampSaisie c in Code2) c.Valeur = ""; }
        }

        private void Initialisation()
        {
            // The keyboard is hidden and the window shrinks by its designer height of 286.
            if (Parametres.NePasUtiliserClavierVirtuel || !Edition.ClavierVirtuel)
            {
                FI_CLAVIER.Visible = false;
                ClientSize = new System.Drawing.Size(ClientSize.Width, ClientSize.Height - 286);
            }
            LIB_NomduPC.Text = Environment.MachineName;
            Sai_Mail.Valeur = Outils.IniLit("ENREGISTREMENT", "MAIL", "", FichierMail);
            Cursor = Cursors.WaitCursor;

            // A valid existing Code1 is reused; otherwise a new one is generated and any
            // activation is reset.
            Licence.CreeFichier();
            string c1 = Licence.Code1Valide();
            if (c1 != "")
            {
                AfficheCode1(c1);
                string c2 = Licence.Code2Memorise();
                // A stored Code2 is shown only if FormatCode2 accepts it, since the loop below
                // reads five dash-separated parts; a malformed stored code triggers a reset of the
                // activation.
                if (c2 != "" && Licence.FormatCode2(c2))
                {
                    string[] p = c2.Split('-');
                    for (int n = 0; n < 5; n++) Code2[n].Valeur = p[n];
                    Code2ASaisir(false);
                }
                else
                {
                    if (c2 != "") Licence.ReinitialiseActivation();
                    Code2ASaisir(true);
                }
            }
            else
            {
                BT_REGEN_Clic();
                Licence.ReinitialiseActivation();
                Code2ASaisir(true);
            }
        }

        /// <summary>
        /// Both arrays are rebuilt on each access; their order drives the indexing and the
        /// dash-joined strings.
        /// </summary>
        private ChampSaisie[] Code2 => new[] { APARTIE1, APARTIE2, APARTIE3, APARTIE4, APARTIE5 };
        private ChampSaisie[] Code1 => new[] { PPARTIE1, PPARTIE2, PPARTIE3, PPARTIE4, PPARTIE5 };

        private void AfficheCode1(string c1)
        {
            // The code needs at least five dash-separated parts or indexing throws, which Protege
            // reports.
            string[] p = c1.Split('-');
            for (int n = 0; n < 5; n++) Code1[n].Valeur = p[n];
        }

        private void BT_REGEN_Clic()
        {
            // The machine name and generated code are also stored in globals for use outside this
            // window.
            gsNomPC = Environment.MachineName;
            gsCodeEnregistrement = Licence.GenereCleEnregistrement(gsNomPC);
            AfficheCode1(gsCodeEnregistrement);
        }

        /// <summary>Colle le n° d'activation copié depuis le mail dans le presse-papiers.</summary>
        private void BT_Coller_Clic()
        {
            // Spaces are removed so "AB - CD" still splits; with fewer than five parts the
            // remaining fields are emptied and extra parts are ignored, e.g. "X-Y" fills fields 1
            // and 2 only.
            string texte = Clipboard.ContainsText() ? Clipboard.GetText().Replace(" ", "").Trim() : "";
            string[] p = texte.Split('-');
            for (int n = 0; n < 5; n++) Code2[n].Valeur = n < p.Length ? p[n] : "";
        }

        private void BT_DemandeCode2_Clic()
        {
            if (Sai_Mail.Valeur.Trim() == "")
            {
                Outils.Info("Vous devez impérativement saisir l'adresse mail que vous nous avez communiquée lors de votre achat.");
                return;
            }
            Cursor = Cursors.WaitCursor;
            // An empty error string means the request was accepted.
            string erreur = Licence.DeposeCode1(Code1Saisi, LIB_NomduPC.Text, Sai_Mail.Valeur.Trim());
            Cursor = Cursors.Default;

            if (erreur != "") Outils.Erreur("Problème d'envoi : " + erreur);
            else
            {
                Outils.Info("Votre demande d'activation a bien été envoyée. Vous serez activé sous peu automatiquement s'il vous reste des licences disponibles.");
                // Automatic activation is started so that the licence can be picked up without
                // coming back to this window.
                ActivationAuto.Demarre();
                Close();
            }
        }

        private void BT_Verif_Clic()
        {
            gsCode2 = Code2Saisi; gsCode1 = Code1Saisi;
            Cursor = Cursors.WaitCursor;
            // A diagnostic of 0 means the codes match; the licence string is then checked before
            // Code2 is saved and gbActivé set.
            int diagnostic = Licence.DiagnosticCode2(gsCode1, gsCode2, Licence.ValeurLogiciel);
            if (diagnostic == 0)
            {
                if (Licence.VerifieLicence(MaChaineLicence))
                {
                    Licence.EnregistreCode2(gsCode2);
                    gbActivé = true;
                    Cursor = Cursors.Default;
                    Outils.Info("Votre code d'enregistrement est bon. Il a bien été pris en compte.");
                    Close();
                }
                else
                {
                    Cursor = Cursors.Default;
                    Outils.Info("Impossible de valider votre enregistrement." + Environment.NewLine + Environment.NewLine +
                        "Soit il est impossible de se connecter à notre serveur de licence pour contrôler, soit votre licence " +
                        "n'est plus active." + Environment.NewLine + Environment.NewLine +
                        "Vérifiez votre connexion internet et/ou contactez nous pour obtenir plus d'information.");
                }
            }
            else
            {
                // A rejected code is cleared from the global so it is not used afterwards.
                gsCode2 = "";
                Cursor = Cursors.Default;
                Outils.Erreur("Le code d'activation est incorrect." + Environment.NewLine + "Vérifiez votre saisie et recommencez." +
                    Environment.NewLine + Environment.NewLine + "(" + Licence.TexteDiagnostic(diagnostic) + ")");
            }
        }

        private void BT_REINIT_Clic()
        {
            if (Sai_Mail.Valeur.Trim() == "")
            {
                Outils.Info("Vous devez impérativement saisir l'adresse mail que vous nous avez communiquée lors de votre achat.");
                return;
            }
            // The first warning depends on whether the mode is "CS"; a second confirmation is
            // always asked before anything is released.
            if (ModeFonctionnement == "CS")
            {
                if (!Outils.OuiNon("Etes vous certain de vouloir procéder au désenregistrement de votre licence ?" +
                        Environment.NewLine + Environment.NewLine + "Tous les utilisateurs connectés actuellement au serveur vont être déconnectés."))
                    return;
            }
            else
            {
                if (!Outils.OuiNon("Etes vous certain de vouloir procéder au désenregistrement de votre licence ?" +
                        Environment.NewLine + Environment.NewLine + "Telralor® se retrouvera en mode <non enregistré>."))
                    return;
            }
            if (!Outils.OuiNon("Dernière confirmation !!!" + Environment.NewLine + Environment.NewLine + "Etes vous certain de vouloir continuer ?")) return;

            // The release key joins a fixed prefix with both dash-joined codes, separated by
            // underscores.
            string cleSysteme = "SELVIVIAPROJET_" + Code1Saisi + "_" + Code2Saisi;
            Cursor = Cursors.WaitCursor;
            string erreur = Licence.Libere(cleSysteme, LIB_NomduPC.Text, Sai_Mail.Valeur.Trim());
            Cursor = Cursors.Default;

            if (erreur == "")
            {
                Outils.Info("La licence a été libérée avec succès." + Environment.NewLine + Environment.NewLine +
                    "Telralor est en mode <DEMO> et le programme va s'arrêter.");
                // After a successful release the whole application exits; on failure only this
                // window closes.
                Application.Exit();
            }
            else
            {
                Outils.Erreur("Echec libération : " + erreur);
                Close();
            }
        }
    }
}
