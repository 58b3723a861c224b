using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Saisie du code administrateur sur la version mobile : forme
/// <c>SELVIVIA</c> + date du jour (<c>dd/MM/yyyy</c>) + heure courante (deux chiffres, 24h).
/// </summary>
public class Fen_AccesParamMobile : FenetreAccesParam
{
    public Fen_AccesParamMobile() : base("Saisie code admin") { }

    protected override string MotDePasseAttendu()
    {
        DateTime maintenant = DateTime.Now;
        return "SELVIVIA" + maintenant.ToString("dd/MM/yyyy") + maintenant.ToString("HH");
    }

    /// <summary>Ouvre cette fenêtre en modal et renvoie sa saisie.</summary>
    public static bool Ouvre(IWin32Window parent) => Ouvre(parent, new Fen_AccesParamMobile());
}
