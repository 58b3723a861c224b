namespace CalculProjet;

/// <summary>Type d'une étape du planning.</summary>
public enum TypeEtape
{
    /// <summary>Une étape, avec une durée et des intervenants.</summary>
    Etape,

    /// <summary>Un groupe d'étapes : ses dates sont celles de ses étapes.</summary>
    Groupe,

    /// <summary>Une date-clé (un jalon) : un point du planning, sans durée.</summary>
    DateCle
}

/// <summary>
/// Une étape d'un projet : soit une tâche avec une durée (type <see cref="TypeEtape.Etape"/>),
/// soit un groupe qui se déplie dans un planning (<see cref="TypeEtape.Groupe"/>), soit une
/// date-clé qui marque un point sans durée.
/// </summary>
public sealed class Etape
{
    /// <summary>
    /// Id is the key Planning and the enchainements use. Copie keeps it, so a copy stands for the
    /// same step.
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// Never null by default. Copie carries the same string over.
    /// </summary>
    public string Nom { get; set; } = "";
    /// <summary>
    /// Type drives Planning: a Groupe takes its dates from its members, a DateCle ends at its
    /// Debut, and only an Etape is snapped to working time.
    /// </summary>
    public TypeEtape Type { get; set; }

    /// <summary>Début. Pour un groupe, ne sert que s'il ne contient aucune étape.</summary>
    public DateTime Debut { get; set; }

    /// <summary>
    /// Durée, en minutes de jours d'exécution. Vaut 0 pour une date-clé.
    /// </summary>
    public int DureeMinutes { get; set; }

    /// <summary>Les intervenants affectés (0 ou plusieurs).</summary>
    public long[] Intervenants { get; set; } = [];

    /// <summary>Groupe (du type <see cref="TypeEtape.Groupe"/>) parent, null s'il n'y en a aucun.</summary>
    public long? Groupe { get; set; }

    /// <summary>
    /// Si <see langword="true"/>, le groupe s'affiche en <strong>Étendu</strong>,
    /// Si <see langword="false"/>, le groupe s'affiche en <strong>Réduit</strong>.
    /// Vaut <see langword="true"/> par défaut.
    /// </summary>
    public bool Depliee { get; set; } = true;

    /// <summary>
    /// Si <see langword="true"/>, l'étape ou le groupe ne peut pas être déplacé.
    /// </summary>
    public bool Verrouillee { get; set; }

    /// <summary>Couleur en format '#AARRGGBB'.</summary>
    public string? Couleur { get; set; }

    /// <summary>Rang dans l'ordre des étapes.</summary>
    public int Ordre { get; set; }

    /// <summary>Copie indépendante (même Id).</summary>
    public Etape Copie() => new()
    {
        Id = Id, Nom = Nom, Type = Type, Debut = Debut, DureeMinutes = DureeMinutes,
        Intervenants = (long[])Intervenants.Clone(), Groupe = Groupe, Depliee = Depliee,
        Verrouillee = Verrouillee, Couleur = Couleur, Ordre = Ordre
    };
}
