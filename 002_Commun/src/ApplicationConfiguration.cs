using System.Runtime.CompilerServices;

namespace ZalriTix;

/// <summary>
/// Equivalent des méthodes de <c>ApplicationConfiguration.Initialize()</c> qu'expose le modèle .NET
/// standard lorsque le fichier source n'est pas généré. Sans cette classe, le projet ne compile pas.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // WinForms rejects this call once any window has been created, so it must run before the
        // first form.
        Application.SetCompatibleTextRenderingDefault(false);
        // Mise à l'échelle selon le réglage d'affichage du système : faite par EchelleEcran
        // (SetHighDpiMode n'existe pas en net48 ni sous Mono).
    }
}
