using CalculProjet;

namespace ZalriTix.Fenetres
{
    #region Record auxiliaire
    internal sealed record LigneGantt(long Id, TypeEtape Type, string Nom, string Initiales, int Pourcent);
    #endregion
}
