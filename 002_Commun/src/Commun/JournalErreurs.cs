using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Windows.Forms;

namespace ZalriTix.Commun
{
    // Journal des erreurs : le logiciel l'écrit tout seul dès qu'une erreur se produit,
    // un fichier "Erreurs.txt" dans le dossier des données communes.
    // Comme ça, en cas d'erreur chez l'utilisateur, on demande ce fichier — on n'attend
    // plus que l'erreur se reproduise alors qu'elle est repartie.
    public static class JournalErreurs
    {
        public const string NomFichier = "Erreurs.txt";

        // Dossier des données communes ;
        // à défaut de pouvoir l'écrire, on retombe sur le dossier des données locales.
        public static string Fichier => Path.Combine(Dossiers.RepDonneesCommun, NomFichier);

        // Affiche l'erreur à l'utilisateur ET la note dans le journal.
        public static void Affiche(Exception ex, string debut = "Une erreur est survenue dans la fenêtre")
        {
            Note(ex);
            // The entry is written before the dialog is shown, so it exists whatever the dialog
            // does.
            Outils.Erreur(debut + Environment.NewLine + ex.Message);
        }

        // Note l'erreur dans le journal (sans rien afficher — pour ce qui a déjà été affiché).
        public static void Note(Exception ex)
        {
            try
            {
                string ecran = "";
                // The window title is optional. A failure reading it must not stop the entry from
                // being written.
                try { ecran = Form.ActiveForm?.Text ?? ""; } catch { }

                var sb = new StringBuilder();
                sb.AppendLine("==== " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "   PC " + Environment.MachineName + "   Windows " + Environment.UserName);
                sb.AppendLine("Collaborateur : " + Globales.gsGPWPersonne + "   Dossier : " + Globales.gsNomBase + " (" + Globales.ModeFonctionnement + ")");
                sb.AppendLine("Fenêtre : " + ecran + "   Version : " + Application.ProductVersion);
                sb.AppendLine(ex.ToString());
                sb.AppendLine();

                // If the shared folder cannot be written, the entry goes to the local application
                // data folder. If both writes fail, the entry is lost without any message.
                if (!Ecrit(Fichier, sb.ToString()))
                    Ecrit(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                       "ELMEFEN", NomFichier), sb.ToString());
            }
            catch { /* le journal ne doit jamais faire planter le logiciel */ }
        }

        private static bool Ecrit(string fichier, string texte)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(fichier));

                // Le fichier partagé ne doit pas grossir sans fin : au-delà de 1 Mo,
                // le dernier troncon est classé dans "Erreurs.ancien.txt".
                var fi = new FileInfo(fichier);
                // The size is checked before appending, so the file can pass 1,000,000 bytes by
                // one entry. Only one old file is kept, and each rotation overwrites it.
                if (fi.Exists && fi.Length > 1_000_000)
                    File.Move(fichier, Path.Combine(fi.DirectoryName, "Erreurs.ancien.txt"), true);

                File.AppendAllText(fichier, texte, Encoding.UTF8);
                return true;
            }
            catch { return false; }
        }
    }
}
