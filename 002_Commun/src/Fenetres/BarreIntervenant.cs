using System.Drawing;
using CalculProjet;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Une barre du planning de ressources : une étape affectée à un intervenant.
/// </summary>
internal sealed class BarreIntervenant
{
    public long Projet, Etape, Intervenant;
    /// <summary>
    /// These text fields start as empty strings rather than null.
    /// </summary>
    public string NomProjet = "", NomEtape = "", Conflit = "";
    public DateTime Debut, Fin;
    public int DureeMinutes;
    public bool DateCle;
    public Color Couleur;
    internal int Couloir;
}
