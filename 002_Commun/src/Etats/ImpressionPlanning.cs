using System;
using System.Collections.Generic;
using CalculProjet;

namespace ZalriTix.Etats;

/// <summary>Une ligne imprimable : donnees du planning plus les drapeaux deja calcules.</summary>
public sealed record LigneImpression(
    long Id, TypeEtape Type, string Nom, int Niveau,
    DateTime? Debut, DateTime? Fin, string Qui, int Pourcent,
    bool Verrouillee, bool Conflit);

/// <summary>La societe (Parametrage > Societe) en tete des imprimes : nom, adresse, code postal et ville, logo.</summary>
public sealed record SocieteImprimee(string Nom, string Adresse, string Ville, byte[]? Logo);

/// <summary>
/// Filled field by field. Calendrier must be set before printing, because the Gantt asks it about
/// every day shown. Liens holds row Id pairs.
/// </summary>
public sealed class DonneesImpressionGantt
{
    public string Projet = "";
    public string Client = "";
    public SocieteImprimee? Societe;
    public DateTime Du, Au;
    public string FinPrevue = "";
    public Calendrier Calendrier = null!;
    public List<LigneImpression> Lignes = new();
    public List<(long Precede, long Apres)> Liens = new();
    public bool A3;
    public bool UnePage;
}
