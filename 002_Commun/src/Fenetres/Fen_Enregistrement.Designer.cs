using System.Drawing;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    partial class Fen_Enregistrement
    {
        private System.ComponentModel.IContainer components = null;

        private Label TITRE;
        private Label LIB_infoInternet;
        private Label LIB_INFO_TEL;
        private ChampSaisie PPARTIE1;
        private ChampSaisie PPARTIE2;
        private ChampSaisie PPARTIE3;
        private ChampSaisie PPARTIE4;
        private ChampSaisie PPARTIE5;
        private Label SPPARTIE1;
        private Label SPPARTIE2;
        private Label SPPARTIE3;
        private Label SPPARTIE4;
        private ChampSaisie Sai_Mail;
        private Button BT_DemandeCode2;
        private Label LIB_INFO_TEL1;
        private Label LIB_PC;
        private Label LIB_NomduPC;
        private ChampSaisie APARTIE1;
        private ChampSaisie APARTIE2;
        private ChampSaisie APARTIE3;
        private ChampSaisie APARTIE4;
        private ChampSaisie APARTIE5;
        private Button BT_Coller;
        private Button BT_Verif;
        private Button BT_REINIT;
        private ClavierTactile FI_CLAVIER;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            TITRE = new Label();
            LIB_infoInternet = new Label();
            LIB_INFO_TEL = new Label();
            PPARTIE1 = new ChampSaisie();
            PPARTIE2 = new ChampSaisie();
            PPARTIE3 = new ChampSaisie();
            PPARTIE4 = new ChampSaisie();
            PPARTIE5 = new ChampSaisie();
            SPPARTIE1 = new Label();
            SPPARTIE2 = new Label();
            SPPARTIE3 = new Label();
            SPPARTIE4 = new Label();
            Sai_Mail = new ChampSaisie();
            BT_DemandeCode2 = new Button();
            LIB_INFO_TEL1 = new Label();
            LIB_PC = new Label();
            LIB_NomduPC = new Label();
            APARTIE1 = new ChampSaisie();
            APARTIE2 = new ChampSaisie();
            APARTIE3 = new ChampSaisie();
            APARTIE4 = new ChampSaisie();
            APARTIE5 = new ChampSaisie();
            BT_Coller = new Button();
            BT_Verif = new Button();
            BT_REINIT = new Button();
            FI_CLAVIER = new ClavierTactile();
            SuspendLayout();
            // 
            // TITRE
            // 
            TITRE.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            TITRE.Location = new Point(259, 4);
            TITRE.Name = "TITRE";
            TITRE.Size = new Size(500, 29);
            TITRE.Text = "Activation de Telralor®";
            TITRE.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // LIB_infoInternet
            // 
            LIB_infoInternet.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            LIB_infoInternet.ForeColor = Color.Red;
            LIB_infoInternet.Location = new Point(24, 35);
            LIB_infoInternet.Name = "LIB_infoInternet";
            LIB_infoInternet.Size = new Size(971, 26);
            LIB_infoInternet.Text = "Attention : vous devez impérativement être connecté à internet pour pouvoir utiliser cette fenêtre de gestion de la licence de Telralor®";
            LIB_infoInternet.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // LIB_INFO_TEL
            // 
            LIB_INFO_TEL.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            LIB_INFO_TEL.Location = new Point(357, 74);
            LIB_INFO_TEL.Name = "LIB_INFO_TEL";
            LIB_INFO_TEL.Size = new Size(172, 20);
            LIB_INFO_TEL.Text = "Code d'enregistrement :";
            // 
            // PPARTIE1
            // 
            PPARTIE1.LargeurLibelle = 0;
            PPARTIE1.LectureSeule = true;
            PPARTIE1.Location = new Point(357, 95);
            PPARTIE1.Name = "PPARTIE1";
            PPARTIE1.Size = new Size(45, 24);
            PPARTIE1.TabStop = false;
            // 
            // PPARTIE2
            // 
            PPARTIE2.LargeurLibelle = 0;
            PPARTIE2.LectureSeule = true;
            PPARTIE2.Location = new Point(408, 95);
            PPARTIE2.Name = "PPARTIE2";
            PPARTIE2.Size = new Size(72, 24);
            PPARTIE2.TabStop = false;
            // 
            // PPARTIE3
            // 
            PPARTIE3.LargeurLibelle = 0;
            PPARTIE3.LectureSeule = true;
            PPARTIE3.Location = new Point(486, 95);
            PPARTIE3.Name = "PPARTIE3";
            PPARTIE3.Size = new Size(72, 24);
            PPARTIE3.TabStop = false;
            // 
            // PPARTIE4
            // 
            PPARTIE4.LargeurLibelle = 0;
            PPARTIE4.LectureSeule = true;
            PPARTIE4.Location = new Point(564, 95);
            PPARTIE4.Name = "PPARTIE4";
            PPARTIE4.Size = new Size(45, 24);
            PPARTIE4.TabStop = false;
            // 
            // PPARTIE5
            // 
            PPARTIE5.LargeurLibelle = 0;
            PPARTIE5.LectureSeule = true;
            PPARTIE5.Location = new Point(615, 95);
            PPARTIE5.Name = "PPARTIE5";
            PPARTIE5.Size = new Size(45, 24);
            PPARTIE5.TabStop = false;
            // 
            // SPPARTIE1
            // 
            SPPARTIE1.Location = new Point(402, 98);
            SPPARTIE1.Size = new Size(8, 16);
            SPPARTIE1.Text = "-";
            // 
            // SPPARTIE2
            // 
            SPPARTIE2.Location = new Point(480, 98);
            SPPARTIE2.Size = new Size(8, 16);
            SPPARTIE2.Text = "-";
            // 
            // SPPARTIE3
            // 
            SPPARTIE3.Location = new Point(558, 98);
            SPPARTIE3.Size = new Size(8, 16);
            SPPARTIE3.Text = "-";
            // 
            // SPPARTIE4
            // 
            SPPARTIE4.Location = new Point(609, 98);
            SPPARTIE4.Size = new Size(8, 16);
            SPPARTIE4.Text = "-";
            // 
            // Sai_Mail
            // 
            Sai_Mail.Libelle = "Saisissez l'adresse mail renseignée lors de votre commande";
            Sai_Mail.LibelleEnHaut = true;
            Sai_Mail.Indication = "Saisie obligatoire";
            Sai_Mail.Location = new Point(271, 127);
            Sai_Mail.Name = "Sai_Mail";
            Sai_Mail.Size = new Size(354, 46);
            Sai_Mail.TabIndex = 1;
            // 
            // BT_DemandeCode2
            // 
            BT_DemandeCode2.Enabled = false;
            BT_DemandeCode2.Location = new Point(631, 127);
            BT_DemandeCode2.Name = "BT_DemandeCode2";
            BT_DemandeCode2.Size = new Size(130, 45);
            BT_DemandeCode2.TabIndex = 2;
            BT_DemandeCode2.Text = "Envoi Code 1\r\nchez l'éditeur";
            // 
            // LIB_INFO_TEL1
            // 
            LIB_INFO_TEL1.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            LIB_INFO_TEL1.Location = new Point(240, 188);
            LIB_INFO_TEL1.Name = "LIB_INFO_TEL1";
            LIB_INFO_TEL1.Size = new Size(539, 19);
            LIB_INFO_TEL1.Text = "Indiquez dans les champs suivants le n° d'activation qui vous a été communiqué :";
            LIB_INFO_TEL1.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // LIB_PC
            // 
            LIB_PC.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            LIB_PC.Location = new Point(288, 212);
            LIB_PC.Name = "LIB_PC";
            LIB_PC.Size = new Size(93, 19);
            LIB_PC.Text = "Nom du PC :";
            // 
            // LIB_NomduPC
            // 
            LIB_NomduPC.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            LIB_NomduPC.ForeColor = Color.FromArgb(173, 29, 58);
            LIB_NomduPC.Location = new Point(387, 209);
            LIB_NomduPC.Name = "LIB_NomduPC";
            LIB_NomduPC.Size = new Size(378, 22);
            // 
            // APARTIE1
            // 
            APARTIE1.Libelle = "1";
            APARTIE1.LargeurLibelle = 10;
            APARTIE1.MaxLength = 8;
            APARTIE1.Location = new Point(315, 242);
            APARTIE1.Name = "APARTIE1";
            APARTIE1.Size = new Size(95, 30);
            APARTIE1.TabIndex = 3;
            // 
            // APARTIE2
            // 
            APARTIE2.Libelle = "2";
            APARTIE2.LargeurLibelle = 10;
            APARTIE2.MaxLength = 8;
            APARTIE2.Location = new Point(414, 242);
            APARTIE2.Name = "APARTIE2";
            APARTIE2.Size = new Size(95, 30);
            APARTIE2.TabIndex = 4;
            // 
            // APARTIE3
            // 
            APARTIE3.Libelle = "3";
            APARTIE3.LargeurLibelle = 10;
            APARTIE3.MaxLength = 16;
            APARTIE3.Location = new Point(513, 242);
            APARTIE3.Name = "APARTIE3";
            APARTIE3.Size = new Size(190, 30);
            APARTIE3.TabIndex = 5;
            // 
            // APARTIE4
            // 
            APARTIE4.Libelle = "4";
            APARTIE4.LargeurLibelle = 10;
            APARTIE4.MaxLength = 16;
            APARTIE4.Location = new Point(315, 275);
            APARTIE4.Name = "APARTIE4";
            APARTIE4.Size = new Size(190, 30);
            APARTIE4.TabIndex = 6;
            // 
            // APARTIE5
            // 
            APARTIE5.Libelle = "5";
            APARTIE5.LargeurLibelle = 11;
            APARTIE5.MaxLength = 8;
            APARTIE5.Location = new Point(513, 275);
            APARTIE5.Name = "APARTIE5";
            APARTIE5.Size = new Size(95, 30);
            APARTIE5.TabIndex = 7;
            // 
            // BT_Coller
            // 
            BT_Coller.Location = new Point(357, 308);
            BT_Coller.Name = "BT_Coller";
            BT_Coller.Size = new Size(304, 42);
            BT_Coller.TabIndex = 8;
            BT_Coller.Text = "Si vous avez reçu le n° d'activation par mail, copiez le dans le mail, puis cliquez ici";
            // 
            // BT_Verif
            // 
            BT_Verif.Location = new Point(357, 353);
            BT_Verif.Name = "BT_Verif";
            BT_Verif.Size = new Size(304, 42);
            BT_Verif.TabIndex = 9;
            BT_Verif.Text = "Vérification du n° d'activation saisi";
            // 
            // BT_REINIT
            // 
            BT_REINIT.Location = new Point(357, 353);
            BT_REINIT.Name = "BT_REINIT";
            BT_REINIT.Size = new Size(304, 42);
            BT_REINIT.TabIndex = 10;
            BT_REINIT.Text = "Supprimer la licence activée sur ce poste";
            BT_REINIT.Visible = false;
            // 
            // FI_CLAVIER
            // 
            FI_CLAVIER.Location = new Point(-1, 403);
            FI_CLAVIER.Name = "FI_CLAVIER";
            FI_CLAVIER.Size = new Size(1020, 286);
            FI_CLAVIER.TabStop = false;
            // 
            // Fen_Enregistrement
            // 
            AutoScaleMode = AutoScaleMode.None;
            Load += (_, _) => EchelleEcran.Applique(this);
            BackColor = Color.White;
            ClientSize = new Size(1018, 689);
            Controls.Add(TITRE);
            Controls.Add(LIB_infoInternet);
            Controls.Add(LIB_INFO_TEL);
            Controls.Add(PPARTIE1);
            Controls.Add(PPARTIE2);
            Controls.Add(PPARTIE3);
            Controls.Add(PPARTIE4);
            Controls.Add(PPARTIE5);
            Controls.Add(SPPARTIE1);
            Controls.Add(SPPARTIE2);
            Controls.Add(SPPARTIE3);
            Controls.Add(SPPARTIE4);
            Controls.Add(Sai_Mail);
            Controls.Add(BT_DemandeCode2);
            Controls.Add(LIB_INFO_TEL1);
            Controls.Add(LIB_PC);
            Controls.Add(LIB_NomduPC);
            Controls.Add(APARTIE1);
            Controls.Add(APARTIE2);
            Controls.Add(APARTIE3);
            Controls.Add(APARTIE4);
            Controls.Add(APARTIE5);
            Controls.Add(BT_Coller);
            Controls.Add(BT_Verif);
            Controls.Add(BT_REINIT);
            Controls.Add(FI_CLAVIER);
            Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "Fen_Enregistrement";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Enregistrer/desenregistrer une licence";
            ResumeLayout(false);
        }
    }
}
