/*
 * Runs the sign-in dialog, which accepts a password, a badge scan, or both, depending on a company
 * setting. The constructor reads that mode and lays out the controls. Showing the form calls
 * Initialisation, which first tries to sign in automatically using the name stored in
 * LOGINAUTO.ini. Failing that, it fills the user list from the PERSONNE table, or opens the
 * first-user creation window when no active person exists. Every successful path ends in
 * Identifie, which sets the global user name and key, returns OK and closes the form.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Connexion : sélection du collaborateur (combo), mot de passe ou badge, sur un seul écran.
    /// </summary>
    public class Fen_Login : FenetreTitre
    {
        private readonly Label Lib_baseExemple;
        private readonly ChampCombo USER;
        private readonly ChampSaisie CodedePasse;
        private readonly ChampSaisie ConfirmeCodedePasse;
        private readonly CheckBox INT_MEMO;
        private readonly BoutonCampinGest BT_Nouveau, BT_Annuler, BT_Valider, Bt_Confirmer;
        /// <summary>
        /// Name read from LOGINAUTO.ini; an empty string or "0" means there is no automatic
        /// sign-in.
        /// </summary>
        private string _idAutoStocké;
        /// <summary>
        /// Fixed in the constructor to a value from 1 to 3, and drives which controls are shown.
        /// </summary>
        private readonly int _modeLogin;
        /// <summary>
        /// True when switching user: automatic sign-in is skipped and Annuler closes without
        /// asking.
        /// </summary>
        private readonly bool _changement;
        private readonly TextBox SAI_ChampCB;

        /// <summary>
        /// Section and key are both LOGINAUTO, and the value is a NOMPRENOM rather than a numeric
        /// key.
        /// </summary>
        private string FichierLoginAuto => Path.Combine(Globales.RepDossier, "LOGINAUTO.ini");

        public Fen_Login(bool changement = false)
            : base(changement ? "Changement d'utilisateur" : "Connexion à SoftyGest Projet®", 461, 263, false)
        {
            _changement = changement;
            // Any failure in either query falls back to mode 1. A null result becomes 1 through
            // the null-coalescing operator, and out-of-range values are clamped, so 0 gives 1 and
            // 5 gives 3.
            try
            {
                // Modes : 1 = mot de passe seul, 2 = badge seul, 3 = badge ou mot de passe
                _modeLogin = Math.Clamp(Convert.ToInt32(Bdd.Valeur("SELECT FIRST 1 COALESCE(CHOIXLOGINPC, 1) FROM SOCIETE") ?? 1), 1, 3);
                // Filet de sécurité : les modes badge exigent au moins un badge en base ; sinon mot de passe seul.
                if (_modeLogin != 1 && Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PERSONNE WHERE COALESCE(TRIM(CODEBARRE), '') <> ''")) == 0)
                    _modeLogin = 1;
            }
            catch (Exception) { _modeLogin = 1; }
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;

            var info = new ToolTip();

            # region Bases Exemple
            Lib_baseExemple = new Label()
            {
                Text = "En mode Bases Exemple : le mot de passe est la lettre D en majuscule",
                Location = new Point(1, 46),
                Size = new Size(459, 29),
                BackColor = Theme.Bordeaux,
                ForeColor = Color.White,
                Font = Theme.PoliceTitre,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0),
                UseMnemonic = false,
                Visible = false
            };
            // Stays hidden unless Initialisation finds the database named EXEMPLE.
            Controls.Add(Lib_baseExemple);
            #endregion

            USER = new ChampCombo
            {
                Name = "USER",
                Libelle = "Nom d'utilisateur",
                LargeurLibelle = 125,
                Location = new Point(65, 95),
                Size = new Size(330, 26),
            };
            Controls.Add(USER);

            CodedePasse = new ChampSaisie
            {
                Name = "CodedePasse",
                Libelle = "Mot de passe :",
                LargeurLibelle = 125,
                Location = new Point(65, 127),
                Size = new Size(330, 30),
            };
            ConfirmeCodedePasse = new ChampSaisie
            {
                Name = "ConfirmeCodedePasse",
                Libelle = "Confirmation :",
                LargeurLibelle = 125,
                Location = new Point(65, 161),
                Size = new Size(330, 30),
                Visible = false
            };
            // Both password fields mask what is typed.
            foreach (var c in new[] { CodedePasse, ConfirmeCodedePasse })
            {
                c.Saisie.UseSystemPasswordChar = true;
                Controls.Add(c);
            }

            INT_MEMO = new CheckBox
            {
                Name = "INT_MEMO",
                Text = "Se souvenir de moi sur ce PC",
                Location = new Point(190, 166),
                Size = new Size(205, 22),
                ForeColor = Theme.Gris
            };
            info.SetToolTip(INT_MEMO, "Si cette option est cochée, SoftyGest Projet se souviendra de vous lors de votre prochaine connexion." + Environment.NewLine + "Vous n'aurez pas à vous identifier sur cet appareil." + Environment.NewLine + Environment.NewLine + "Ce paramétrage sera annulable dans le logiciel par le menu ? puis <Annuler automatisme de connexion sur ce PC>");
            Controls.Add(INT_MEMO);

            // All four buttons sit on one row. Valider and Confirmer share x 237, so only one of
            // them is shown at a time.
            BT_Nouveau = Bouton("BT_Nouveau", "Nouveau",11, false);
            BT_Annuler = Bouton("BT_Annuler", "Annuler",141, false);
            BT_Valider = Bouton("BT_Valider", "Valider",237, true);
            Bt_Confirmer = Bouton("Bt_Confirmer", "Confirmer",237, true);
            Bt_Confirmer.Visible = false;


            BT_Valider.Click += (s, e) => Protege(BT_Valider_Clic);
            Bt_Confirmer.Click += (s, e) => Protege(Bt_Confirmer_Clic);
            BT_Nouveau.Click += (s, e) => Protege(BT_Nouveau_Clic);
            BT_Annuler.Click += (s, e) =>
            {
                // When not switching user, cancelling quits the application, so the user is asked
                // to confirm first.
                if (_changement || Outils.OuiNon("Etes-vous sûr de vouloir quitter SoftyGest Projet ?"))
                { DialogResult = DialogResult.Cancel; Close(); }
            };

            #region Badge (masqué en mode 1)
            // The badge field and its label exist in every mode but are visible only in modes 2
            // and 3.
            SAI_ChampCB = new TextBox { Location = new Point(190, 97), Size = new Size(205, 24), UseSystemPasswordChar = true, Visible = _modeLogin != 1 };
            Label badgeLibelle = new Label { Text = "Badge :", Location = new Point(65, 100), Size = new Size(125, 20), ForeColor = Theme.Gris, Visible = _modeLogin != 1 };
            Controls.Add(SAI_ChampCB);
            Controls.Add(badgeLibelle);
            info.SetToolTip(SAI_ChampCB, "Scannez votre badge (code-barres de votre fiche collaborateur)");
            // Enter in the badge field runs Badge. The form-level handler below ignores Enter
            // while this field has focus, so the scan is not also treated as Valider.
            SAI_ChampCB.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.Handled = e.SuppressKeyPress = true;
                    Protege(Badge);
                }
            };
            #endregion

            // Badge only: the user list, password field and Valider are hidden, and the badge row
            // at y 97 takes the place of the user list at y 95.
            if (_modeLogin == 2)
            {
                USER.Visible = CodedePasse.Visible = false;
                BT_Valider.Visible = false;
            }
            else if (_modeLogin == 3)
            {
                // Badge et mot de passe : une ligne de plus pour la saisie du code-barres en tête
                ClientSize = new Size(ClientSize.Width, ClientSize.Height + 40);
                // Shifts the password controls down to make room for the badge row: for example,
                // the user list moves from y 95 to 135 and the buttons from 213 to 253.
                foreach (var c in new Control[] { USER, CodedePasse, ConfirmeCodedePasse, INT_MEMO, BT_Nouveau, BT_Annuler, BT_Valider, Bt_Confirmer })
                    c.Top += 40;
            }
            USER.Combo.SelectionChangeCommitted += (s, e) => CodedePasse.Saisie.Focus();
            // Entrée valide, où que soit le focus ; dans la liste déroulante ou le champ badge,
            // la touche garde son rôle naturel (choisir / valider le badge)
            KeyDown += (s, e) =>
            {
                // An open drop-down list and the badge field keep their own handling of Enter.
                if (e.KeyCode != Keys.Enter || USER.Combo.DroppedDown || SAI_ChampCB.Focused)
                    return;
                e.Handled = e.SuppressKeyPress = true;
                // During the first-password step Confirmer is visible, so Enter confirms instead
                // of validating.
                if (Bt_Confirmer.Visible) Protege(Bt_Confirmer_Clic);
                else Protege(BT_Valider_Clic);
            };
            // Runs on Shown, so the window is already displayed when automatic sign-in closes it
            // or when the creation window opens over it.
            Shown += (s, e) => Protege(Initialisation);
        }

        private BoutonCampinGest Bouton(string nom, string texte, int x, bool principal)
        {
            var b = new BoutonCampinGest
            {
                Name = nom,
                Text = texte,
                Location = new Point(x, 213),
                Size = new Size(80, 24),
                Principal = principal
            };
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Keeps exceptions inside event handlers: the error is shown and the form stays open.
        /// </summary>
        private void Protege(Action traitement)
        {
            try { traitement(); }
            catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
        }

        /// <summary>
        /// Counts only people whose RESSOURCE is null or 0. The user list, Badge and
        /// IdentificationAuto use the same active-person filter.
        /// </summary>
        private static int NbPersonnes()
            => Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PERSONNE WHERE COALESCE(RESSOURCE, 0) = 0"));

        /// <summary>
        /// Trimmed name from the user list; it serves as the PERSONNE lookup key and as the value
        /// saved for automatic sign-in.
        /// </summary>
        private string Selection => USER.ValeurTexte.Trim();

        private void Initialisation()
        {
            _idAutoStocké = Outils.IniLit("LOGINAUTO", "LOGINAUTO", "", FichierLoginAuto).Trim();
            if (!_changement && _idAutoStocké != "" && _idAutoStocké != "0")
            {
                // IdentificationAuto sets the result to OK only when it signs the person in;
                // otherwise the normal screen is prepared.
                IdentificationAuto();
                if (DialogResult == DialogResult.OK) return;
            }
            if (Globales.gsNomBase.Equals("EXEMPLE", StringComparison.OrdinalIgnoreCase))
                Lib_baseExemple.Visible = true;
            // With at least one active person, the list is filled and focus goes to the badge
            // field in modes 2 and 3, or to the password field in mode 1.
            if (NbPersonnes() != 0)
            {
                AffichePersonnes();
                BT_Nouveau.Visible = false;
                if (_modeLogin != 1) SAI_ChampCB.Focus(); else CodedePasse.Saisie.Focus();
            }
            else
                BT_Nouveau_Clic();
        }

        private void AffichePersonnes()
        {
            // The display value and the stored value are both NOMPRENOM, and the first name in
            // order is preselected.
            DataTable dt = Bdd.Requete("SELECT NOMPRENOM FROM PERSONNE WHERE COALESCE(RESSOURCE, 0) = 0 ORDER BY " + Bdd.Alpha("NOMPRENOM"));
            USER.Remplit(dt, "NOMPRENOM", "NOMPRENOM");
            if (dt.Rows.Count > 0)
                USER.Valeur = dt.Rows[0]["NOMPRENOM"];
        }

        private void Identifie(DataRow p)
        {
            // These two globals are the result of the dialog: the trimmed name and the PECLEUNIK
            // key of the person.
            Globales.gsGPWPersonne = Convert.ToString(p["NOMPRENOM"]).Trim();
            Globales.gnUtilisateur = Convert.ToInt64(p["PECLEUNIK"]);
            DialogResult = DialogResult.OK;
            Close();
        }

        private void MemoriseLogin()
        {
            // Does nothing unless "remember me" is checked, and then saves the selected name so
            // the next start signs in automatically.
            if (!INT_MEMO.Checked) return;
            Outils.IniEcrit("LOGINAUTO", "LOGINAUTO", Selection, FichierLoginAuto);
            _idAutoStocké = Selection;
        }

        private void Badge()
        {
            string code = SAI_ChampCB.Text.Trim();
            if (code == "") return;
            DataRow p = Bdd.LitRecherchePremier("PERSONNE", "CODEBARRE", code);
            // A person marked as a resource is rejected with the same message as an unknown code,
            // and the field is cleared for a new scan.
            if (p == null || !(p["RESSOURCE"] is DBNull || Convert.ToInt32(p["RESSOURCE"]) == 0))     // désactivé (ressource) : comme inconnu
            {
                Outils.Info("Le code-barre ne correspond à aucun utilisateur.");
                SAI_ChampCB.Text = ""; SAI_ChampCB.Focus();
                return;
            }
            if (INT_MEMO.Checked)
                Outils.IniEcrit("LOGINAUTO", "LOGINAUTO", Convert.ToString(p["NOMPRENOM"]).Trim(), FichierLoginAuto);
            Identifie(p);
        }

        private void BT_Nouveau_Clic()
        {
            // The creation window's SaisieOK is not read here; the fresh count of active people
            // decides what happens next.
            using (Fen_PersonneLogin f = new Fen_PersonneLogin())
                f.ShowDialog(this);
            if (NbPersonnes() != 0)
            {
                BT_Nouveau.Visible = false;
                AffichePersonnes();
                USER.Combo.Focus();
                // Opens the list so the newly created person can be picked straight away.
                USER.Combo.DroppedDown = true;
            }
            else
            {
                // With still no active person, the dialog closes with Cancel.
                Outils.Info("Vous n'avez pas créé le premier utilisateur. Le programme va maintenant être fermé.");
                DialogResult = DialogResult.Cancel;
                Close();
            }
        }

        private void BT_Valider_Clic()
        {
            if (Selection == "")
            {
                Outils.Info("Vous n'avez pas sélectionné un collaborateur.");
                USER.Combo.Focus();
                return;
            }
            if (CodedePasse.Valeur.Trim() == "")
            {
                Outils.Info("Le mot de passe est obligatoire.");
                CodedePasse.Saisie.Focus();
                return;
            }
            DataRow p = Bdd.LitRecherchePremier("PERSONNE", "NOMPRENOM", Selection);
            // If no row matches the name, nothing happens.
            if (p == null) return;
            string enBase = p["LOGIN"] is DBNull ? "" : Convert.ToString(p["LOGIN"]).Trim();
            // A null or blank LOGIN means no password has been set yet, so the form switches to
            // the confirmation step instead of checking the password.
            if (enBase == "")
            {
                // Premier démarrage de ce collaborateur : le mot de passe est choisi ici
                INT_MEMO.Visible = false;
                ConfirmeCodedePasse.Visible = true;
                Bt_Confirmer.Visible = true;
                BT_Valider.Visible = false;
                ConfirmeCodedePasse.Saisie.Focus();
            }
            else if (enBase == Demarrage.EmpreinteMotDePasse(CodedePasse.Valeur))
            {
                MemoriseLogin();
                Identifie(p);
            }
            else
            {
                Outils.Info("Le mot de passe que vous avez saisi n'est pas correct." + Environment.NewLine + Environment.NewLine + "Veuillez resaisir votre mot de passe.");
                CodedePasse.Valeur = "";
                CodedePasse.Saisie.Focus();
            }
        }

        private void Bt_Confirmer_Clic()
        {
            // The two entries are compared exactly, including spaces and case.
            if (CodedePasse.Valeur != ConfirmeCodedePasse.Valeur)
            {
                Outils.Info("Le mot de passe que vous avez saisi n'est pas identique au premier." + Environment.NewLine + Environment.NewLine + "Veuillez saisir à nouveau votre code.");
                ConfirmeCodedePasse.Valeur = "";
                ConfirmeCodedePasse.Saisie.Focus();
                return;
            }
            string empreinte = Demarrage.EmpreinteMotDePasse(CodedePasse.Valeur);
            // Seulement s'il n'a pas encore de mot de passe : un autre choisi entre-temps dans la liste se connecte avec le sien
            if (Bdd.Execute("UPDATE PERSONNE SET LOGIN = @L WHERE NOMPRENOM = @ID AND (LOGIN IS NULL OR LOGIN = '')",
                ("@L", empreinte), ("@ID", Selection)) == 0) { BT_Valider_Clic(); return; }
            // The UPDATE returns 0 when the person already has a LOGIN, and BT_Valider_Clic then
            // checks the typed password against that existing fingerprint.
            MemoriseLogin();
            // Reads the row again so Identifie gets the person's name and key.
            Identifie(Bdd.LitRecherchePremier("PERSONNE", "NOMPRENOM", Selection));
        }

        private void IdentificationAuto()
        {
            var p = Bdd.LitRecherchePremier("PERSONNE", "NOMPRENOM", _idAutoStocké);
            // Only an active person, whose RESSOURCE is null or 0, is signed in.
            if (p != null && (p["RESSOURCE"] is DBNull || Convert.ToInt32(p["RESSOURCE"]) == 0))
            {
                Identifie(p);
                return;
            }
            // Collaborateur introuvable ou désactivé : on l'oublie
            Outils.IniEcrit("LOGINAUTO", "LOGINAUTO", "0", FichierLoginAuto);
        }
    }
}
