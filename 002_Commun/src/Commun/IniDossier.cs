using System.IO.Compression;

namespace ZalriTix.Commun;

/// <summary>
/// Les fichiers ini du dossier ouvert (connexion automatique, écran, sauvegarde, version...) dans l'archive de sauvegarde,
/// à côté de la sauvegarde Firebird : ajoutés à la sauvegarde, remis à la restauration.
/// </summary>
public static class IniDossier
{
    /// <summary>Répertoire des fichiers ini dans l'archive.</summary>
    private const string Repertoire = "INI/";

    /// <summary>Ajoute à l'archive les fichiers ini du répertoire du dossier ouvert.</summary>
    public static void Ajoute(ZipArchive archive)
    {
        foreach (string fichier in Directory.GetFiles(Globales.RepDossier))
            if (EstIni(fichier))
                archive.CreateEntryFromFile(fichier, Repertoire + Path.GetFileName(fichier), CompressionLevel.Fastest);
    }

    /// <summary>Remet dans le répertoire du dossier les fichiers ini de l'archive (ils remplacent ceux du même nom).</summary>
    public static void Restaure(ZipArchive archive, string repDossier)
    {
        foreach (ZipArchiveEntry entree in archive.Entries)
            if (entree.FullName.StartsWith(Repertoire, StringComparison.OrdinalIgnoreCase) && EstIni(entree.Name))
                entree.ExtractToFile(Path.Combine(repDossier, entree.Name), true);
    }

    private static bool EstIni(string nom) => string.Equals(Path.GetExtension(nom), ".ini", StringComparison.OrdinalIgnoreCase);
}
