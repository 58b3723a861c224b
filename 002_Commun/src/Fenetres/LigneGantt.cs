/*
 * Immutable record grouping an id, step type, name, initials and an integer percent, compared by
 * value.
 */
using CalculProjet;

namespace ZalriTix.Fenetres
{
    internal sealed record LigneGantt(long Id, TypeEtape Type, string Nom, string Initiales, int Pourcent);
}
