/*
 * Creates a person in PERSONNE from a civility and an upper-case name, for use from the sign-in
 * screen. OK validates the name, inserts the row and sets SaisieOK before closing. Annuler closes
 * with SaisieOK false. A failed insert shows its message and keeps the window open, so the user
 * can correct the entry.
 */
using System;
using System.Data;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>Création du premier collaborateur depuis l'écran de connexion.</summary>
    public class Fen_PersonneLogin : FenetreTitre
    {
        private readonly ChampCombo Combo_Civilité;
        private readonly ChampSaisie SAI_NOMPRENOM;

        /// <summary>
        /// True only after the insert has succeeded.
        /// </summary>
        public bool SaisieOK { get; private set; }

        public Fen_PersonneLogin() : base("Création du premier Collaborateur", 436, 200, false)
        {
            BoutonsTitre(false, false);
            Combo_Civilité = new ChampCombo
            {
                Name = "Combo_Civilité",
                Libelle = "Civilité",
                LargeurLibelle = 120,
                Location = new System.Drawing.Point(20, 50),
                Size = new System.Drawing.Size(396, 29),
            };
            // In-memory list in which RANG is the stored value and LIBELLE is the displayed text.
            // Setting the value to 1 preselects the first entry.
            var civ = new DataTable();
            civ.Columns.Add("RANG", typeof(int));
            civ.Columns.Add("LIBELLE", typeof(string));
            civ.Rows.Add(1, "Madame");
            civ.Rows.Add(2, "Mademoiselle");
            civ.Rows.Add(3, "Monsieur");
            Combo_Civilité.Remplit(civ, "LIBELLE", "RANG");
            Combo_Civilité.Valeur = 1;
            Controls.Add(Combo_Civilité);
            SAI_NOMPRENOM = new ChampSaisie
            {
                Name = "SAI_NOMPRENOM",
                Libelle = "Nom + prénom",
                LargeurLibelle = 120,
                MaxLength = 50,
                Location = new System.Drawing.Point(20, 85),
                Size = new System.Drawing.Size(396, 29),
            };
            // Letters are converted to upper case as they are typed, and the name is limited to 50
            // characters.
            SAI_NOMPRENOM.Saisie.CharacterCasing = CharacterCasing.Upper;
            Controls.Add(SAI_NOMPRENOM);

            Button BT_OK = BoutonAction("OK", "IA_ok_gris_24.png", 196, 135, 105, 45);
            Button BT_Annuler = BoutonAction("Annuler", "IA_annuler_gris_24.png", 311, 135, 105, 45);

            BT_OK.Click += (s, e) => Protege(VALIDE_Clic);
            BT_Annuler.Click += (s, e) => { SaisieOK = false; Close(); };
            // Focus starts on the civility list.
            Load += (s, e) => Combo_Civilité.Combo.Focus();
        }

        /// <summary>
        /// Shows any exception raised in a button handler instead of letting it escape.
        /// </summary>
        private void Protege(Action traitement)
        {
            try { traitement(); }
            catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
        }

        private void VALIDE_Clic()
        {
            // A name made only of spaces is rejected like an empty one.
            if (SAI_NOMPRENOM.Valeur.Trim() == "")
            {
                Outils.Erreur("Veuillez indiquer le nom/prénom du collaborateur.");
                return;
            }
            if (SAI_NOMPRENOM.Valeur.Contains(';'))
            {
                Outils.Info("Vous ne pouvez pas utiliser le caractère ; dans le nom d'un collaborateur.");
                SAI_NOMPRENOM.Saisie.Focus();
                return;
            }
            try
            {
                // The stored name is trimmed, and CIVILITE receives the RANG of the selected
                // entry, for example 3 for the third entry.
                Bdd.Ajoute("PERSONNE", new System.Collections.Generic.Dictionary<string, object>
                {
                    ["NOMPRENOM"] = SAI_NOMPRENOM.Valeur.Trim(),
                    ["CIVILITE"] = Combo_Civilité.ValeurId,
                });
            }
            catch (Exception ex) { Outils.Erreur(ex.Message); return; }
            SaisieOK = true;
            Close();
        }
    }
}
