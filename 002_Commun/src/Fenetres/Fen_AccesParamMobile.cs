using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Saisie du code administrateur sur la version mobile : forme
/// mot d'administration + date du jour (<c>dd/MM/yyyy</c>) + heure courante (deux chiffres, 24h).
/// Le mot est lu dans Secrets.ini (<c>CodeAdminMobile</c>), pas dans le programme ; sans lui, aucun code n'est accepté.
/// </summary>
public class Fen_AccesParamMobile : FenetreAccesParam
{
    public Fen_AccesParamMobile() : base("Saisie code admin") { }

    protected override string MotDePasseAttendu()
    {
        // The clock is read once, so the date and the hour come from the same instant even around
        // midnight.
        DateTime maintenant = DateTime.Now;
        string mot = Secrets.Lit("CodeAdminMobile");
        // HH is the 24-hour clock, so the expected code changes every hour.
        return mot == "" ? "" : mot + maintenant.ToString("dd/MM/yyyy") + maintenant.ToString("HH");
    }

    /// <summary>Ouvre cette fenêtre en modal et renvoie sa saisie.</summary>
    public static bool Ouvre(IWin32Window parent) => Ouvre(parent, new Fen_AccesParamMobile());
}
