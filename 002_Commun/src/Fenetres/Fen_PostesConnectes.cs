/*
 * Shows which devices are connected to the data folder and how many floating licences they use.
 * Affiche runs when the window is shown and again on each Actualiser click. It asks Licence.Postes
 * for the list and writes a summary line based on the running mode and activation state. It then
 * lists one line per device, or a placeholder when the list is empty.
 */
using System;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>Surveillance des licences flottantes : liste des postes connectés au dossier.</summary>
    public class Fen_PostesConnectes : FenetreTitre
    {
        private readonly Label _resume;
        private readonly ListBox _liste;

        public Fen_PostesConnectes() : base("Licences flottantes : postes connectés", 520, 380, false)
        {
            StartPosition = FormStartPosition.CenterParent;

            _resume = new Label { Location = new System.Drawing.Point(14, 42), Size = new System.Drawing.Size(492, 24), ForeColor = Theme.Texte, Font = Theme.Police, UseMnemonic = false };
            Controls.Add(_resume);
            // The list is display-only because items cannot be selected.
            _liste = new ListBox { Location = new System.Drawing.Point(14, 70), Size = new System.Drawing.Size(492, 200), Font = Theme.Police, SelectionMode = SelectionMode.None };
            Controls.Add(_liste);
            Controls.Add(new Label
            {
                Text = "Chaque PC, téléphone ou PC portable connecté au dossier occupe une licence, quel que soit le nombre de fenêtres ouvertes. Un poste coupé brutalement (Wi-Fi perdu, PC éteint) peut rester compté quelques minutes.",
                Location = new System.Drawing.Point(14, 276),
                Size = new System.Drawing.Size(492, 60),
                ForeColor = Theme.Gris,
                Font = Theme.Police,
                UseMnemonic = false
            });

            var BT_Actualiser = new BoutonCampinGest { Text = "Actualiser", Location = new System.Drawing.Point(320, 342), Size = new System.Drawing.Size(90, 28) };
            var BT_Fermer = new BoutonCampinGest { Text = "Fermer", Location = new System.Drawing.Point(416, 342), Size = new System.Drawing.Size(90, 28), Principal = true };
            Controls.Add(BT_Actualiser);
            Controls.Add(BT_Fermer);
            // Escape closes the window just like Fermer.
            CancelButton = BT_Fermer;
            BT_Fermer.Click += (s, e) => Close();
            BT_Actualiser.Click += (s, e) => Affiche();
            Shown += (s, e) => Affiche();
        }

        private void Affiche()
        {
            try
            {
                // The wait cursor is restored in the finally block, even when the query fails.
                Cursor = Cursors.WaitCursor;
                // Licence.Postes is queried in every mode, and the list below is filled even when
                // the summary says monoposte.
                var l = Licence.Postes();
                // Any mode other than "CS" shows the monoposte text. In "CS" mode with activation,
                // 3 devices and QL 5 give "Licences utilisées : 3 sur 5"; without activation, the
                // demo text is shown.
                _resume.Text = Globales.ModeFonctionnement != "CS"
                    ? "Mode monoposte : une seule licence, sur ce PC."
                    : (Globales.gbActivé
                        ? "Licences utilisées : " + l.Count + " sur " + Globales.QL
                        : "Version DEMO : pas de licence enregistrée.");
                _liste.Items.Clear();
                foreach (var p in l)
                    _liste.Items.Add(p.Libelle);
                if (l.Count == 0)
                    _liste.Items.Add("Aucun poste connecté.");
            }
            catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
            finally { Cursor = Cursors.Default; }
        }
    }
}
