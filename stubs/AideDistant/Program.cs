// Stand-in : AideDistantBELVIDEX.exe, l'outil de prise de contrôle à distance de la Société O.2.C, livré à côté du
// logiciel (menu ? › « Prise de contrôle à distance (Société O.2.C) »). L'outil de l'éditeur ne peut pas être eu ici :
// ce remplaçant ouvre seulement une petite fenêtre qui dit ce qu'il remplace ; il ne refait pas la prise de contrôle.
using System.Drawing;
using System.Windows.Forms;

Application.EnableVisualStyles();
var fenetre = new Form
{
    Text = "Prise de contrôle à distance (Société O.2.C)",
    ClientSize = new Size(420, 120),
    StartPosition = FormStartPosition.CenterScreen,
    FormBorderStyle = FormBorderStyle.FixedDialog,
    MaximizeBox = false
};
fenetre.Controls.Add(new Label
{
    Text = "Remplaçant de AideDistantBELVIDEX.exe, l'outil de prise de contrôle à distance de la Société O.2.C." + Environment.NewLine + Environment.NewLine
        + "La prise de contrôle à distance n'est pas disponible ici.",
    Dock = DockStyle.Fill,
    Padding = new Padding(12),
    UseMnemonic = false
});
Application.Run(fenetre);
