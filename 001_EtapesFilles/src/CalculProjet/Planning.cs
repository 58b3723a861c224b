namespace CalculProjet;

/// <summary>
/// Un planning : des étapes sur un calendrier d'entreprise, des enchaînements entre
/// elles, et les affectations à des intervenants.
///
/// Une étape normale vit sur le calendrier de son unique intervenant s'il a un horaire
/// propre, sinon sur celui de l'entreprise. Un groupe n'a pas de dates propres : il prend les
/// dates extrêmes de ses étapes (récursivement pour les groupes dans les groupes). Une
/// date-clé a une date libre et une durée nulle.
/// </summary>
public sealed class Planning
{
    /// <summary>
    /// Holds copies made by Etape.Copie, so changes here never reach the caller's objects.
    /// </summary>
    private readonly Dictionary<long, Etape> _etapes;
    private readonly List<Enchainement> _liens;
    private readonly Dictionary<long, Intervenant> _intervenants;

    public long Projet { get; }
    public Calendrier Entreprise { get; }

    public Planning(Calendrier entreprise, IEnumerable<Etape> etapes,
                    IEnumerable<Enchainement>? liens = null,
                    IEnumerable<Intervenant>? intervenants = null, long projet = 0)
    {
        Entreprise = entreprise ?? throw new ArgumentNullException(nameof(entreprise));
        // A duplicate Id makes ToDictionary throw. The same holds for intervenants below.
        _etapes = etapes.ToDictionary(e => e.Id, e => e.Copie());
        _liens = (liens ?? []).ToList();
        _intervenants = (intervenants ?? []).ToDictionary(i => i.Id);
        Projet = projet;
    }

    public Etape this[long id] => _etapes[id];
    public IReadOnlyCollection<Etape> Etapes => _etapes.Values;
    public IReadOnlyList<Enchainement> Enchainements => _liens;

    /// <summary>Le calendrier qui fixe les dates d'une étape.</summary>
    public Calendrier CalendrierDe(Etape e)
    {
        // An own calendar applies only with exactly one intervenant, known here, whose horaires
        // are not empty. Company closures are kept through AvecHoraires.
        if (e.Intervenants is [{ } premier] && _intervenants.TryGetValue(premier, out var intervenant)
            && intervenant.HorairesPropres is { } h && !h.Vide)
        {
            return Entreprise.AvecHoraires(intervenant.HorairesPropres);
        }
        return Entreprise;
    }

    /// <summary>Convertit des jours d'exécution en minutes, selon la journée de l'entreprise.</summary>
    public int MinutesDeJours(decimal jours) => (int)Math.Round(jours * Entreprise.MinutesJour, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Date de fin. Pour un groupe : fin la plus tardive de ses étapes. Pour une date-clé :
    /// la date (elle marque un point, elle ne dure pas). Pour une étape : début + durée.
    /// </summary>
    public DateTime Fin(long id)
    {
        var e = _etapes[id];
        // A group with no dated member falls back to its own Debut.
        if (e.Type == TypeEtape.Groupe) return DatesGroupe(id)?.Fin ?? e.Debut;
        if (e.Type == TypeEtape.DateCle) return e.Debut;
        return CalendrierDe(e).Fin(e.Debut, e.DureeMinutes);
    }

    /// <summary>Date de début. Pour un groupe : début de sa première étape dans le temps.</summary>
    public DateTime Debut(long id)
    {
        var e = _etapes[id];
        return e.Type == TypeEtape.Groupe ? DatesGroupe(id)?.Debut ?? e.Debut : e.Debut;
    }

    /// <summary>Début et fin d'un groupe, calculés sur ses étapes (récursif pour les sous-groupes).</summary>
    public (DateTime Debut, DateTime Fin)? DatesGroupe(long idGroupe)
    {
        DateTime? debut = null, fin = null;
        // Only direct children are read here. Subgroups recurse, and an empty subgroup is skipped
        // rather than counted by its own Debut.
        foreach (var e in _etapes.Values.Where(x => x.Groupe == idGroupe))
        {
            DateTime d, f;
            if (e.Type == TypeEtape.Groupe)
            {
                if (DatesGroupe(e.Id) is not var (gd, gf)) continue;
                (d, f) = (gd, gf);
            }
            else (d, f) = (e.Debut, Fin(e.Id));
            if (debut is null || d < debut) debut = d;
            if (fin is null || f > fin) fin = f;
        }
        return debut is null ? null : (debut.Value, fin!.Value);
    }

    /// <summary>
    /// Début le plus tôt possible : la dernière fin d'antécédent + le décalage, puis on
    /// cale sur la prochaine minute de travail du calendrier de l'étape.
    /// </summary>
    public DateTime? DebutAuPlusTot(long id)
    {
        var e = _etapes[id];
        DateTime? possible = null;
        // Links whose predecessor is not in this planning are ignored.
        foreach (var l in _liens.Where(l => l.Apres == id && _etapes.ContainsKey(l.Avant)))
        {
            // AddMinutes adds clock minutes. The calendar only comes in through the snap at the
            // end.
            var d = Fin(l.Avant).AddMinutes(l.DecalageMinutes);
            if (possible is null || d > possible) possible = d;
        }
        // Null means no known predecessor, and callers then keep the current Debut.
        if (possible is null) return null;
        // Only an Etape is snapped to working time. A DateCle or group keeps the exact instant.
        return e.Type == TypeEtape.Etape ? CalendrierDe(e).ProchainTravail(possible.Value) : possible;
    }

    /// <summary>True si la liaison avant→après rendrait le réseau cyclique.</summary>
    public bool CreeraitBoucle(long avant, long apres)
    {
        // A link from a step to itself is always a loop.
        if (avant == apres) return true;
        // The new link closes a cycle exactly when avant is already reachable from apres.
        return Successeurs(apres).Contains(avant);
    }

    /// <summary>Étapes atteignables depuis id en suivant les enchaînements.</summary>
    private HashSet<long> Successeurs(long id)
    {
        HashSet<long> atteintes = [];
        Stack<long> pile = [];
        pile.Push(id);
        while (pile.Count > 0)
        {
            var courant = pile.Pop();
            foreach (var l in _liens.Where(l => l.Avant == courant))
                if (atteintes.Add(l.Apres)) pile.Push(l.Apres);
        }
        return atteintes;
    }

    /// <summary>
    /// Étapes en aval de id dans l'ordre où les déplacer (prédécesseurs avant successeurs),
    /// en s'arrêtant aux verrouillées qui bloquent la chaîne.
    /// </summary>
    public List<long> EnchaineesApres(long id)
    {
        HashSet<long> atteintes = [];
        Stack<long> pile = [];
        pile.Push(id);
        while (pile.Count > 0)
        {
            var courant = pile.Pop();
            foreach (var l in _liens.Where(l => l.Avant == courant && _etapes.ContainsKey(l.Apres)))
            {
                // A locked successor is neither returned nor explored, so the chain stops there.
                if (_etapes[l.Apres].Verrouillee) continue;
                if (atteintes.Add(l.Apres)) pile.Push(l.Apres);
            }
        }
        // Un groupe n'est jamais enchaîné : ce sont ses étapes qu'on déplace.
        return OrdreEnchainements(atteintes).Where(x => _etapes[x].Type != TypeEtape.Groupe).ToList();
    }

    /// <summary>Écart réel d'un enchaînement, en minutes (négatif si le successeur démarre avant la fin).</summary>
    public int EcartReel(long avant, long apres, DateTime? debutDonne = null)
    {
        var arrivee = debutDonne ?? _etapes[apres].Debut;
        var fin = Fin(avant);
        var e = _etapes[apres];
        // With overlap, or when the successor is not an Etape, this is the plain clock gap,
        // rounded.
        if (arrivee <= fin || e.Type != TypeEtape.Etape) return (int)Math.Round((arrivee - fin).TotalMinutes);
        var cal = CalendrierDe(e);
        // Stepping back one working minute and forward one clock minute gives the end of the last
        // working minute before arrivee. Example: hours 08:00–17:00, fin Friday 17:00, arrivee
        // Monday 08:00: back to Friday 16:59, then 17:00, so the gap is 0.
        var derniereMinute = cal.Ajoute(arrivee, -1).AddMinutes(1);
        return Math.Max(0, (int)Math.Round((derniereMinute - fin).TotalMinutes));
    }

    /// <summary>Étapes qui démarraient avant la fin de id : l'exécutant ne peut qu'une chose à la fois.</summary>
    public List<long> DemarraientPendant(long id)
    {
        // A step with zero length only catches steps starting at the very same instant.
        var debut = _etapes[id].Debut;
        var fin = Fin(id);
        var enchainees = Successeurs(id);
        return _etapes.Values
            .Where(e => e.Id != id && !e.Verrouillee && e.Type != TypeEtape.Groupe
                        && !enchainees.Contains(e.Id)
                        && (fin > debut ? e.Debut >= debut && e.Debut < fin : e.Debut == debut))
            .OrderBy(e => e.Debut).Select(e => e.Id).ToList();
    }

    /// <summary>Ordre topologique (prédécesseurs en premier, au plus tôt d'abord en cas d'égalité).</summary>
    private List<long> OrdreEnchainements(IEnumerable<long> ids)
    {
        HashSet<long> reste = [.. ids];
        List<long> ordre = [];
        while (reste.Count > 0)
        {
            // Only links between ids still in reste count as predecessors.
            List<long> sansPredecesseurInterne = reste
                .Where(x => !_liens.Any(l => l.Apres == x && reste.Contains(l.Avant)))
                .OrderBy(x => _etapes[x].Debut).ThenBy(x => x).ToList();
            // If no id is free, the rest forms a cycle. It is appended by Debut so the loop always
            // ends.
            if (sansPredecesseurInterne.Count == 0) { ordre.AddRange(reste.OrderBy(x => _etapes[x].Debut)); break; }
            ordre.AddRange(sansPredecesseurInterne);
            reste.ExceptWith(sansPredecesseurInterne);
        }
        return ordre;
    }

    /// <summary>
    /// Déplace une étape et repropage sur une copie du planning, puis rapporte les
    /// changements à appliquer rien que si l'utilisateur valide.
    /// <paramref name="enchaineesCochees"/> : celles qu'il a choisi de déplacer ;
    /// <paramref name="pendantCochees"/> : celles qui démarraient pendant qu'elle s'exécutait.
    /// </summary>
    public ResultatDeplacement Deplace(long id, DateTime nouveauDebut, int nouvelleDuree,
                                       IEnumerable<long>? enchaineesCochees = null,
                                       IEnumerable<long>? pendantCochees = null,
                                       bool decalagesReels = false)
    {
        var cible = _etapes[id];
        if (cible.Type == TypeEtape.Groupe)
            throw new InvalidOperationException("Un groupe ne se déplace pas : ses dates viennent de ses étapes.");
        if (cible.Verrouillee) throw new InvalidOperationException("Cette étape est verrouillée.");
        // Simulation sur une copie : on calcule les changements sans rien toucher à l'état du planning.
        var travail = new Planning(Entreprise, _etapes.Values, _liens, _intervenants.Values, Projet);
        var c = travail._etapes[id];

        var ancienDebut = c.Debut;
        // Taken before the changes, because the shift for overlapping steps is measured against
        // it.
        var ancienneFin = travail.Fin(id);
        var duree = c.DureeMinutes;

        // A DateCle never has a duration, and a negative duration is clamped to 0.
        c.DureeMinutes = cible.Type == TypeEtape.DateCle ? 0 : Math.Max(0, nouvelleDuree);
        c.Debut = cible.Type == TypeEtape.Etape ? travail.CalendrierDe(c).ProchainTravail(nouveauDebut) : nouveauDebut;

        // Décalage à appliquer aux étapes qui démarraient pendant son exécution.
        int deltaDemarrant = c.DureeMinutes == duree ? Entreprise.MinutesEntre(ancienDebut, c.Debut)
                                                     : Entreprise.MinutesEntre(ancienneFin, travail.Fin(id));
        // The shift is in working minutes on the company calendar: the start shift if the duration
        // is unchanged, the end shift otherwise. Each step is then snapped on its own calendar.
        foreach (var autre in pendantCochees ?? [])
        {
            if (!travail._etapes.TryGetValue(autre, out var e) || e.Verrouillee || e.Type == TypeEtape.Groupe || autre == id) continue;
            var nouveau = Entreprise.Ajoute(e.Debut, deltaDemarrant);
            e.Debut = e.Type == TypeEtape.Etape ? travail.CalendrierDe(e).ProchainTravail(nouveau) : nouveau;
        }

        // Propagation des enchaînements cochés, antécédents d'abord.
        var cochees = new HashSet<long>(enchaineesCochees ?? []);
        // Topological order, so DebutAuPlusTot reads predecessors that are already moved.
        foreach (var autre in travail.OrdreEnchainements(cochees.Where(travail._etapes.ContainsKey)))
        {
            var e = travail._etapes[autre];
            if (e.Verrouillee || e.Type == TypeEtape.Groupe || autre == id) continue;
            if (travail.DebutAuPlusTot(autre) is { } possible) e.Debut = possible;
        }

        var resultat = new ResultatDeplacement();
        if (decalagesReels)
        {
            // Mode « Décalages réels » : l'enchaînement qui arrive sur l'étape déplacée, ou sur
            // une de celles qui démarraient pendant son exécution, prend l'écart réel constaté.
            var chevauchantes = new HashSet<long>((pendantCochees ?? []).Where(travail._etapes.ContainsKey)) { id };
            // An index loop, because entries are replaced in place.
            for (int i = 0; i < travail._liens.Count; i++)
            {
                var l = travail._liens[i];
                if (!chevauchantes.Contains(l.Apres) || !travail._etapes.TryGetValue(l.Avant, out var precedent)
                    || precedent.Type == TypeEtape.Groupe) continue;
                var suivant = travail._etapes[l.Apres];
                if (suivant.Verrouillee || suivant.Type == TypeEtape.Groupe) continue;
                // Measured after propagation, on the moved dates.
                var ecart = travail.EcartReel(l.Avant, l.Apres);
                if (ecart != l.DecalageMinutes)
                {
                    // Keyed by (Avant, Apres), so duplicate links with the same pair share one
                    // value.
                    resultat.Decalages[(l.Avant, l.Apres)] = ecart;
                    travail._liens[i] = l with { DecalageMinutes = ecart };
                }
            }
        }

        // Every Id in travail also exists here, since travail was built from these steps.
        foreach (var e in travail._etapes.Values)
        {
            var origine = _etapes[e.Id];
            if (e.Debut != origine.Debut || e.DureeMinutes != origine.DureeMinutes)
                resultat.Changements[e.Id] = (e.Debut, e.DureeMinutes);
        }
        // Enchaînements encore non respectés alors que l'une des deux est verrouillée.
        resultat.ChevauchementsVerrouillees.AddRange(
            travail.EnchainementsNonRespectes().Where(l =>
                (travail._etapes[l.Avant].Verrouillee || travail._etapes[l.Apres].Verrouillee)
                && (resultat.Changements.ContainsKey(l.Avant) || resultat.Changements.ContainsKey(l.Apres))));
        // Nothing in this planning has changed yet. Applique does that.
        return resultat;
    }

    /// <summary>Applique les changements simulés au planning réel (après validation).</summary>
    public void Applique(ResultatDeplacement r)
    {
        // Each Id must exist in this planning, or the indexer throws.
        foreach (var (id, (debut, duree)) in r.Changements)
        {
            _etapes[id].Debut = debut;
            _etapes[id].DureeMinutes = duree;
        }
        // Every link with a matching pair gets the new offset.
        for (int i = 0; i < _liens.Count; i++)
            if (r.Decalages.TryGetValue((_liens[i].Avant, _liens[i].Apres), out var d))
                _liens[i] = _liens[i] with { DecalageMinutes = d };
    }

    /// <summary>Enchaînements dont le successeur démarre avant que le prédécesseur ne soit fini.</summary>
    public List<Enchainement> EnchainementsNonRespectes() =>
        _liens.Where(l => _etapes.ContainsKey(l.Avant) && _etapes.ContainsKey(l.Apres)
                          && _etapes[l.Apres].Type != TypeEtape.Groupe
                          && _etapes[l.Avant].Type != TypeEtape.Groupe
                          && _etapes[l.Apres].Debut < Fin(l.Avant).AddMinutes(l.DecalageMinutes))
              .ToList();

    // --- Conflits de ressources ---

    /// <summary>Toutes les occupations (intervenant × étape) du planning.</summary>
    public IEnumerable<Occupation> Occupations() =>
        _etapes.Values.Where(e => e.Type == TypeEtape.Etape && e.DureeMinutes > 0)
               .SelectMany(e => e.Intervenants.Distinct().Select(i =>
                   new Occupation(Projet, e.Id, i, e.Debut, Fin(e.Id))));

    /// <summary>Paires d'occupations qui se chevauchent pour un même intervenant (hors même étape).</summary>
    public static List<(Occupation, Occupation)> Conflits(IEnumerable<Occupation> occupations)
    {
        List<(Occupation, Occupation)> conflits = [];
        foreach (var groupe in occupations.GroupBy(o => o.Intervenant))
        {
            // The list is sorted by Debut, so the inner loop can stop at the first start that is
            // not before liste[i].Fin. A start equal to the other's end is not a conflict.
            var liste = groupe.OrderBy(o => o.Debut).ToList();
            for (int i = 0; i < liste.Count; i++)
                for (int j = i + 1; j < liste.Count && liste[j].Debut < liste[i].Fin; j++)
                    if (liste[i].Projet != liste[j].Projet || liste[i].Etape != liste[j].Etape)
                        conflits.Add((liste[i], liste[j]));
        }
        return conflits;
    }
}
