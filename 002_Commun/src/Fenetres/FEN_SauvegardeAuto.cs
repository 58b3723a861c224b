/*
 * Dialog for setting where automatic backups go and the maximum number of days between them; it
 * also shows the last recorded backup. The constructor lays out the controls, then fills them from
 * the stored settings in SauvegardeAuto. The browse button stores the folder as its network path,
 * so the read-only field only changes through that picker. Valide runs its checks in order: folder
 * present, network path, at least one day, write test. Only after all of them pass does it save
 * and close with OK. In mandatory mode the window is taller, shows an extra notice, and asks
 * before the user closes it without a saved folder.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    // Paramétrage et état de la sauvegarde automatique.
    // 'obligatoire' : à l'ouverture en réseau, SoftyGest exige un dossier de sauvegarde pour fonctionner.
    public class FEN_SauvegardeAuto : FenetreTitre
    {
        private readonly ChampSaisie SAI_REP, SAI_JOURS;
        private readonly bool _obligatoire;

        public FEN_SauvegardeAuto(bool obligatoire = false) : base("Répertoire de sauvegarde", 695, obligatoire ? 400 : 370)
        {
            _obligatoire = obligatoire;
            if (obligatoire) StartPosition = FormStartPosition.CenterScreen;
            // y is the running top of the next block and grows by each block's height plus a gap;
            // with no notice the folder field sits at 116 and the day count at 166.
            int y = 50;
            if (obligatoire)
            {
                Libelle("En réseau, le logiciel sauvegarde les données à la fermeture d'un poste quand la dernière sauvegarde est trop ancienne. Indiquez où la ranger.",
                    23, y, 650, 40, ContentAlignment.TopLeft, Theme.PoliceTitre);
                y += 40;
            }
            Libelle("Dossier partagé dans Windows, visible depuis tous les postes. Il peut être sur le PC serveur : mettez-le alors dans la sauvegarde automatique de l'entreprise (disque externe, NAS, cloud).",
                23, y, 650, 58, ContentAlignment.TopLeft);
            y += 66;
            SAI_REP = new ChampSaisie { Name = "SAI_REP", Location = new System.Drawing.Point(23, y), Size = new System.Drawing.Size(609, 31), Libelle = "Dossier :", LargeurLibelle = 103, LectureSeule = true };
            Controls.Add(SAI_REP);
            // The 40-pixel button is raised 4 pixels so it stays centred on the 31-pixel field.
            var btnSel = new Button { Name = "BTN_SEL", Location = new System.Drawing.Point(641, y - 4), Size = new System.Drawing.Size(40, 40) };
            Theme.StyleBoutonImage(btnSel, "IA_recherche_fichier_disque_gris_24.png");
            Controls.Add(btnSel);
            y += 50;
            SAI_JOURS = new ChampSaisie { Name = "SAI_JOURS", Location = new System.Drawing.Point(23, y), Size = new System.Drawing.Size(260, 31), Libelle = "Sauvegarde tous les", LargeurLibelle = 160, MaxLength = 4, AlignementDroite = true };
            Controls.Add(SAI_JOURS);
            Libelle("jours au plus", 290, y + 6, 200, 22);
            y += 40;
            // A null result means no backup has been recorded; the workstation name is added only
            // when it is non-empty.
            var derniere = SauvegardeAuto.Derniere();
            Libelle(derniere != null
                ? "Dernière sauvegarde : " + derniere.Value.Date.ToString("dd/MM/yyyy à HH:mm") + (derniere.Value.Poste != "" ? " (poste " + derniere.Value.Poste + ")" : "")
                : "Aucune sauvegarde notée pour le moment.",
                23, y, 650, 22, ContentAlignment.TopLeft, null, Theme.Gris);

            // The buttons are placed from the client height set by the base constructor, so they
            // follow the 400 or 370 height.
            int yBtn = ClientSize.Height - 60;
            var btnOk = BoutonAction("OK", "IA_ok_gris_24.png", 238, yBtn);
            btnOk.Name = "BTN_OK";
            btnOk.Click += (s, e) => Valide();
            AcceptButton = btnOk;
            var btnAnnuler = BoutonAction(obligatoire ? "Quitter" : "Annuler", "IA_annuler_gris_24.png", 350, yBtn);
            btnAnnuler.Name = "BTN_Annuler";
            btnAnnuler.Click += (s, e) => Close();
            CancelButton = btnAnnuler;
            btnSel.Click += (s, e) => Choisit();

            SAI_REP.Valeur = SauvegardeAuto.Dossier();
            SAI_JOURS.Valeur = SauvegardeAuto.Jours().ToString();
        }

        private void Choisit()
        {
            using var fb = new FolderBrowserDialog { Description = "Répertoire de sauvegarde (dossier partagé)" };
            if (SAI_REP.Valeur != "") fb.SelectedPath = SAI_REP.Valeur;
            // A cancelled dialog or an empty selection leaves the current folder unchanged.
            if (fb.ShowDialog(this) != DialogResult.OK || fb.SelectedPath == "") return;
            // Le dossier choisi est ramené à son chemin réseau.
            string choisi = SauvegardeAuto.CheminReseau(fb.SelectedPath, out string erChoix);
            // A null result means the folder has no network path; erChoix carries the message
            // shown instead.
            if (choisi == null) { Outils.Info(erChoix); return; }
            SAI_REP.Valeur = choisi;
        }

        private void Valide()
        {
            // Le dossier doit être sur le réseau.
            string rep = SauvegardeAuto.CheminReseau(SAI_REP.Valeur, out string er);
            // The blank check is tested before rep, so an empty field gets this message rather
            // than the network error.
            if (SAI_REP.Valeur.Trim() == "")
            { Outils.Info("Choisissez le dossier de sauvegarde."); return; }
            if (rep == null)
            { Outils.Info(er); return; }
            // The cast drops any fraction, so 1.9 becomes 1 and anything under 1 is refused.
            int jours = (int)Outils.Val(SAI_JOURS.Valeur);
            if (jours < 1)
            { Outils.Info("Indiquez un nombre de jours (1 au moins)."); return; }
            // Le poste doit pouvoir écrire dans le dossier : essai d'écriture.
            Cursor = Cursors.WaitCursor;
            // An empty string means the test write succeeded; any other value is the message to
            // show.
            er = SauvegardeAuto.EssaiEcriture(rep);
            Cursor = Cursors.Default;
            if (er != "") { Outils.Info(er); return; }
            SauvegardeAuto.Enregistre(rep, jours);
            // DialogResult is set to OK before Close, so OnFormClosing lets the close through
            // without asking.
            DialogResult = DialogResult.OK;
            Close();
        }

        // A l'ouverture en réseau : fermer sans dossier demande confirmation de quitter le logiciel.
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The question only appears when the user closes the window; answering no cancels the
            // close and keeps the dialog open.
            if (_obligatoire && DialogResult != DialogResult.OK && e.CloseReason == CloseReason.UserClosing
                && !Outils.OuiNon("Sans dossier de sauvegarde, SoftyGest Projet ne peut pas s'ouvrir en réseau." + RC + RC + "Quitter le logiciel ?"))
            { e.Cancel = true; return; }
            base.OnFormClosing(e);
        }

        private static readonly string RC = Environment.NewLine;
    }
}
