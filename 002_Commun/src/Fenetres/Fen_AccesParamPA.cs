using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Saisie du code administrateur sur la version PA : les huit derniers caractères de la chaîne de
/// licence (<c>MaChaineLicence</c>), renvoyés <strong>à l'envers</strong>.
/// Exemple : 30102023 → mot de passe 32020103.
/// </summary>
public class Fen_AccesParamPA : FenetreAccesParam
{
    public Fen_AccesParamPA() : base("Saisie code admin") { }

    protected override string MotDePasseAttendu()
    {
        string licence = Globales.MaChaineLicence ?? "";
        // Licences of eight characters or fewer are used whole, so "12345" gives "54321"; a null
        // licence counts as empty.
        string derniers8 = licence.Length > 8 ? licence.Substring(licence.Length - 8) : licence;
        char[] renversement = new char[derniers8.Length];
        for (int i = 0; i < renversement.Length; i++) renversement[i] = derniers8[renversement.Length - 1 - i];
        return new string(renversement);
    }

    /// <summary>Ouvre cette fenêtre en modal et renvoie sa saisie.</summary>
    public static bool Ouvre(IWin32Window parent) => Ouvre(parent, new Fen_AccesParamPA());
}
