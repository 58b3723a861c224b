/*
 * Asks whether the data folder runs on one PC or in client/server mode, and returns the answer
 * through Choix. OK stores 1 when the monoposte option is selected and 2 otherwise. Annuler stores
 * 0. Both buttons close the window without setting DialogResult, so the caller reads Choix after
 * the window closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Choix du mode de fonctionnement (monoposte ou client/serveur) à la création du dossier.
    /// </summary>
    public class Fen_ModeFonctionnement : FenetreTitre
    {
        /// <summary>1 = Monoposte, 2 = Client/Serveur, 0 = Annulé.</summary>
        public int Choix { get; private set; }

        public Fen_ModeFonctionnement() : base("Choix du mode de fonctionnement de SoftyGest Projet®", 930, 318, false)
        {
            BoutonsTitre(true, false);
            StartPosition = FormStartPosition.CenterParent;

            string NOM = "SoftyGest Projet®";

            Libelle(NOM + " peut fonctionner de 2 façons :"
                + Environment.NewLine + "1) Soit en mode local (monoposte) : les bases de données sont créées sur ce PC et aucun autre PC ne pourra n'y accéder"
                + Environment.NewLine + "2) Soit en mode client/serveur : les bases de données sont créées sur le PC serveur, sur lequel est installé le serveur de données"
                + Environment.NewLine + Environment.NewLine + "Sélectionnez le mode de fonctionnement que vous souhaitez mettre en place :"
                + Environment.NewLine + "NB : vous pourrez modifier ce mode de fonctionnement ultérieurement - Si vous souhaitez seulement évaluer " + NOM + ", préférez la version monoposte.",
                10, 52, 910, 96, ContentAlignment.TopCenter, Theme.PoliceTitre, Color.Black);

            // Checked by default, so pressing OK without changing anything gives Choix 1.
            RadioButton OPT_MONOPOSTE = new RadioButton
            {
                Text = "Monoposte (bases locales)",
                Location = new Point(312, 166),
                Size = new Size(400, 22),
                Checked = true,
                ForeColor = Theme.Gris
            };
            // The text runs over two lines, so the radio button and the text are aligned to the
            // top and the button sits beside the first line.
            RadioButton OPT_CLIENTSERVEUR = new RadioButton
            {
                Text = "Client/Serveur (bases partagées sur un serveur)" + Environment.NewLine + "NB : le serveur de données s'installe sur le PC serveur à la création du dossier",
                Location = new Point(312, 198),
                Size = new Size(500, 40),
                ForeColor = Theme.Gris,
                CheckAlign = ContentAlignment.TopLeft,
                TextAlign = ContentAlignment.TopLeft
            };
            Controls.Add(OPT_MONOPOSTE);
            Controls.Add(OPT_CLIENTSERVEUR);

            BoutonCampinGest BT_Ok = new BoutonCampinGest { Name = "OK", Text = "OK", Location = new Point(383, 264), Size = new Size(78, 23), Principal = true };
            BoutonCampinGest BT_Annuler = new BoutonCampinGest { Name = "BT_Annuler", Text = "Annuler", Location = new Point(470, 264), Size = new Size(78, 23) };
            Controls.Add(BT_Ok);
            Controls.Add(BT_Annuler);

            // The two options are mutually exclusive, so an unchecked monoposte option means
            // client/server.
            BT_Ok.Click += (s, e) => { Choix = OPT_MONOPOSTE.Checked ? 1 : 2; Close(); };
            BT_Annuler.Click += (s, e) => { Choix = 0; Close(); };
            // Enter presses OK. Closing the window any other way leaves Choix at its default of 0,
            // the same as Annuler.
            AcceptButton = BT_Ok;
        }
    }
}
