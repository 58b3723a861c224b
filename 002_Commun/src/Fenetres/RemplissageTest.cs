using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CalculProjet;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>Projets d'exemple pour voir l'appli vivre : l'exemple de la maquette (deux projets, trois
/// collaborateurs) et un gros projet de test (trente lots de neuf étapes, des équipes tirées au hasard),
/// pour juger la tenue sous charge.</summary>
internal static class RemplissageTest
{
    /// <summary>Ajoute le projet de test de 300 étapes ; complète au besoin les intervenants (Équipe A à D).</summary>
    public static long RemplitGros(IWin32Window parent)
    {
        // Exact-name guard: a second run adds nothing and returns 0.
        if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PROJET WHERE NOM = @N", ("@N", "Gros projet de test (300 étapes)"))) > 0)
        {
            Outils.Info("« Gros projet de test (300 étapes) » est déjà dans la base.");
            return 0;
        }
        if (!Outils.OuiNon("Ajouter un projet de test de 300 étapes sur environ 24 mois dans ce dossier ?"))
            return 0;

        var cal = DonneesProjet.CalendrierEntreprise();
        // Never below 1, so durations stay positive even if the calendar reports 0 minutes per
        // day.
        var jour = Math.Max(1, cal.MinutesJour);
        // Fixed seed: durations, people and links are drawn the same way on each run; only the
        // dates follow today.
        var hasard = new Random(42);
        // Steps back to Monday: Sunday (0) goes back 6 days, Wednesday (3) goes back 2.
        var lundi = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));   // le lundi de la semaine
        var depart = cal.ProchainTravail(lundi.AddHours(8));
        // Everything below is one transaction: any failure rolls back and rethrows, leaving no
        // partial project.
        Bdd.TransactionDebut();
        try
        {
            var qui = new Dictionary<string, long>();
            // Reuses the first four people by id. The loop below tops up from the current count,
            // so with one existing person it creates Équipe B, C and D.
            var idsPersonnes = Bdd.Requete("SELECT FIRST 4 PECLEUNIK FROM PERSONNE ORDER BY PECLEUNIK").Rows.Cast<System.Data.DataRow>()
                .Select(r => Convert.ToInt64(r["PECLEUNIK"])).ToList();
            var couleurs = new[]
            {
                System.Drawing.Color.FromArgb(47, 111, 204), System.Drawing.Color.FromArgb(46, 139, 87),
                System.Drawing.Color.FromArgb(123, 79, 176), System.Drawing.Color.FromArgb(216, 90, 48)
            };
            for (int i = idsPersonnes.Count; i < 4; i++)
                idsPersonnes.Add(Bdd.AjouteId("PERSONNE", new Dictionary<string, object>
                {
                    ["NOMPRENOM"] = "Équipe " + (char)('A' + i), ["INITIALES"] = "E" + (char)('A' + i),
                    ["RESSOURCE"] = 1, ["COULEUR"] = couleurs[i].ToArgb(), ["HORAIRESPROPRES"] = 0
                }, "PECLEUNIK"));
            // Keys Q0 to Q3 are drawn by hasard.Next(0, 4) below, which needs four entries; the
            // top-up guarantees them.
            for (int i = 0; i < idsPersonnes.Count; i++) qui["Q" + i] = idsPersonnes[i];

            var lignes = new List<Ligne>();
            string? dernierLot = null;
            for (int lot = 1; lot <= 30; lot++)
            {
                var groupe = "G" + lot;
                lignes.Add(new Ligne(groupe, "Lot " + lot, null, 0, null, null, Type: TypeEtape.Groupe));
                var dansLot = new List<string>();
                for (int e = 1; e <= 9; e++)
                {
                    var cle = groupe + "E" + e;
                    // Next(1, 5) gives 1 to 4 days, halved one time in four. With a 480-minute
                    // day, 3 days gives 1440, or 720 when halved.
                    var minutes = hasard.Next(1, 5) * jour / (hasard.Next(0, 4) == 0 ? 2 : 1);   // 1 à 4 jours, parfois divisés par deux
                    var quiEtape = new[] { "Q" + hasard.Next(0, 4) };
                    (string, int)[]? apres;
                    if (e == 1)   // la première étape d'un lot attend le lot d'avant
                        apres = dernierLot is null ? null
                            : [(dernierLot, hasard.Next(0, 3) == 0 ? DonneesProjet.MinutesJourDecalage * hasard.Next(1, 3) : 0)];
                    else if (e % 3 == 0)
                        apres = [(dansLot[^2], 0)];   // un embranchement : deux étapes partent en même temps de celle d'avant
                    else
                        apres = [(dansLot[^1], hasard.Next(0, 5) == 0 ? -jour / 2 : 0)];   // de temps en temps elles se chevauchent
                    lignes.Add(new Ligne(cle, "Étape " + lot + "." + e, groupe, minutes, quiEtape, apres));
                    dansLot.Add(cle);
                }
                var reception = groupe + "R";
                // E8 and E9 both follow E7, so the reception waits for both ends of the last fork.
                lignes.Add(new Ligne(reception, "Réception du lot " + lot, groupe, 0, null, dansLot.TakeLast(2).Select(x => (x, 0)).ToArray(), Type: TypeEtape.DateCle));   // après les deux dernières étapes du lot
                dernierLot = reception;
            }

            var projet = Projet("Gros projet de test (300 étapes)", "Test de charge", System.Drawing.Color.FromArgb(138, 109, 30),
                "Projet de test : 300 lignes sur environ 24 mois.");
            Ecrit(projet, lignes.ToArray(), qui, DonneesProjet.IntervenantsHorairesPropres(), cal, depart);
            Bdd.TransactionFin();
            return projet;
        }
        catch
        {
            Bdd.TransactionAnnule();
            throw;
        }
    }

    public static long Remplit(IWin32Window parent, bool demande = true)
    {
        long Groupe(string nom)
        {
            // Le groupe est repris par son nom s'il existe déjà, sinon créé.
            var id = Bdd.Valeur("SELECT FIRST 1 IDGROUPEPERS FROM GROUPEPERS WHERE NOM = @N", ("@N", nom));
            // Null or DBNull means no such group yet.
            return id is null or DBNull ? Bdd.AjouteId("GROUPEPERS", new Dictionary<string, object> { ["NOM"] = nom }, "IDGROUPEPERS") : Convert.ToInt64(id);
        }
        if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PROJET WHERE NOM = @N", ("@N", "Rénovation cuisine Martin"))) > 0)
        {
            Outils.Info("L'exemple « Rénovation cuisine Martin » est déjà dans la base.");
            return 0;
        }
        // With demande false, the example is added without asking.
        if (demande && !Outils.OuiNon("Ajouter l'exemple de la maquette (2 projets, 3 collaborateurs) dans ce dossier ?"))
            return 0;

        var cal = DonneesProjet.CalendrierEntreprise();
        var jour = Math.Max(1, cal.MinutesJour);
        // Days to rounded minutes: J(0.5m) with a 480-minute day gives 240.
        int J(decimal jours) => (int)Math.Round(jours * jour);

        // On démarre le prochain lundi (aujourd'hui si on est lundi).
        // Si on arrive le lundi après 8 h, mieux vaut la semaine prochaine : un planning qui commence dans le passé
        // forcerait le recalage sur aujourd'hui.
        var lundi = DateTime.Today.AddDays((1 - (int)DateTime.Today.DayOfWeek + 7) % 7);
        if (lundi == DateTime.Today && DateTime.Now.Hour >= 8) lundi = lundi.AddDays(7);
        var depart = cal.ProchainTravail(lundi.AddHours(8));
        Bdd.TransactionDebut();
        try
        {
            var qui = new Dictionary<string, long>();
            var horaires = DonneesProjet.IntervenantsHorairesPropres();
            // Monday to Friday, 8 h to 12 h only.
            var matinsSeuls = new Horaires().Ajoute(Horaires.LundiAVendredi, TimeSpan.FromHours(8), TimeSpan.FromHours(12));

            var ouvriers = Groupe("Ouvriers");
            var sousTraitants = Groupe("Sous-traitants");
            long Perso(string cle, string nom, string ini, bool ressource, long groupe, System.Drawing.Color couleur, bool matins = false)
            {
                // Une personne peut être assignée à plusieurs projets : si elle existe déjà, on la réutilise
                var id = Bdd.Valeur("SELECT FIRST 1 PECLEUNIK FROM PERSONNE WHERE NOMPRENOM = @N", ("@N", nom));
                // Matched on exact NOMPRENOM. A reused person keeps their stored flags, group and
                // color; the arguments only apply on creation.
                var personne = id is null or DBNull
                    ? Bdd.AjouteId("PERSONNE", new Dictionary<string, object>
                    {
                        ["NOMPRENOM"] = nom, ["INITIALES"] = ini, ["RESSOURCE"] = ressource ? 1 : 0, ["IDGROUPEPERS"] = groupe,
                        ["COULEUR"] = couleur.ToArgb(), ["HORAIRESPROPRES"] = matins ? 1 : 0
                    }, "PECLEUNIK")
                    : Convert.ToInt64(id);
                // Horaires du matin seulement, pour une personne créée ici.
                if (matins && id is null or DBNull) { DonneesProjet.EnregistreHoraires(personne, matinsSeuls); horaires.Add(new Intervenant(personne, matinsSeuls)); }
                // Filled for reused people too, so the steps below can always resolve the key.
                qui[cle] = personne;
                return personne;
            }
            Perso("PL", "Paul Lefèvre", "PL", false, ouvriers, System.Drawing.Color.FromArgb(47, 111, 204));
            Perso("MD", "Marie Dubois", "MD", false, ouvriers, System.Drawing.Color.FromArgb(123, 79, 176), matins: true);
            Perso("EL", "Électricité Martin", "EL", true, sousTraitants, System.Drawing.Color.FromArgb(216, 90, 48));
            var cuisine = Projet("Rénovation cuisine Martin", "M. et Mme Martin", System.Drawing.Color.FromArgb(47, 111, 204),
                "Exemple de test : cuisine complète, du relevé de cotes à la remise des clés.");
            var lignes = new[]
            {
                new Ligne("G1", "Préparation", null, 0, null, null, Type: TypeEtape.Groupe),
                new Ligne("VIS", "Visite technique", "G1", 240, ["PL"], null, 100),
                new Ligne("DEV", "Devis et validation", "G1", J(0.5m), ["PL"], [("VIS", 0)], 100),
                new Ligne("CMD", "Commande matériel", "G1", J(1), ["PL"], [("DEV", 0)], 50),
                new Ligne("G2", "Travaux", null, 0, null, null, Type: TypeEtape.Groupe),
                // Plusieurs personnes sur une même étape.
                new Ligne("DEP", "Dépose ancienne cuisine", "G2", J(1), ["PL", "MD"], [("CMD", 0)]),
                new Ligne("PLO", "Plomberie, électricité", "G2", J(2), ["PL", "EL"], [("DEP", 0)]),
                new Ligne("PEI", "Peinture des murs", "G2", J(0.5m), ["MD"], [("DEP", 0)]),
                // La pose attend la plomberie et la peinture.
                new Ligne("POS", "Pose des meubles", "G2", J(2), ["PL", "MD"], [("PLO", 0), ("PEI", 0)], Verrou: true),
                new Ligne("LIV", "Livraison électroménager", "G2", J(1), null, [("POS", -240)]),
                new Ligne("FIN", "Finitions", "G2", J(1), ["MD"], [("POS", 0)]),
                new Ligne("CLE", "Remise des clés", null, 0, null, [("FIN", 60)], Type: TypeEtape.DateCle)
            };
            var plan = Ecrit(cuisine, lignes, qui, horaires, cal, depart);

            // Un deuxième projet sur Paul, qui démarre en même temps que la plomberie de la cuisine :
            // un conflit entre projets.
            var autre = Projet("Chantier Durand", "Mme Durand", System.Drawing.Color.FromArgb(15, 140, 140),
                "Exemple de test : Paul est pris ici en même temps que la plomberie de la cuisine Martin (conflit entre projets).");
            // Temporary ids follow line order, so id 7 is PLO. Reordering lignes changes which
            // step this reads.
            var debutPlomberie = plan[7].Debut;
            // Same qui and horaires as the kitchen, so PL is the same Paul; that overlap is the
            // conflict.
            Ecrit(autre, new[] { new Ligne("SDB", "Reprise salle de bain", null, J(1), ["PL"], null) }, qui, horaires, cal, debutPlomberie);
            Bdd.TransactionFin();
            return cuisine;
        }
        catch
        {
            Bdd.TransactionAnnule();
            throw;
        }
    }

    /// <summary>Projet créé comme via la fenêtre Projets.</summary>
    private static long Projet(string nom, string client, System.Drawing.Color couleur, string commentaire) =>
        Bdd.AjouteId("PROJET", new Dictionary<string, object>
        {
            ["NOM"] = nom, ["CLIENT"] = client, ["COULEUR"] = couleur.ToArgb(), ["TERMINE"] = 0,
            ["COMMENTAIRE"] = commentaire, ["DATECREATION"] = DateTime.Now
        }, "IDPROJET");

    /// <summary>Étapes et assignations créées comme via la fenêtre Étapes, puis recalculées au plus tôt,
    /// comme le fait l'enchaînement en direct.</summary>
    private static Planning Ecrit(long projet, Ligne[] lignes, Dictionary<string, long> qui,
        List<Intervenant> horaires, Calendrier cal, DateTime depart)
    {
        // Temporary ids 1..n in line order, only for the in-memory plan. Database ids come from
        // AjouteId below.
        var num = lignes.Select((l, i) => (l.Cle, (long)(i + 1))).ToDictionary(x => x.Cle, x => x.Item2);
        // Every step starts at depart until the pass below moves it. A Qui key missing from qui
        // throws.
        var etapes = lignes.Select(l => new Etape
        {
            Id = num[l.Cle], Type = l.Type, Debut = depart, DureeMinutes = l.Minutes, Verrouillee = l.Verrou,
            Groupe = l.Groupe is null ? null : num[l.Groupe],
            Intervenants = (l.Qui ?? []).Select(q => qui[q]).ToArray()
        }).ToList();
        // Each Apres entry becomes a link from that predecessor to this line. Unknown keys throw
        // KeyNotFoundException.
        var liens = lignes.Where(l => l.Apres is not null)
            .SelectMany(l => l.Apres!.Select(a => new Enchainement(num[a.Cle], num[l.Cle], a.Decalage))).ToList();
        var plan = new Planning(cal, etapes, liens, horaires, projet);
        // Chaque étape au plus tôt, comme fait le recalcul après un changement en direct.
        foreach (var l in lignes)
        {
            // Single pass in line order. In both data sets each predecessor appears before its
            // successor. A null result keeps depart.
            var t = plan.DebutAuPlusTot(num[l.Cle]);
            if (t is not null) plan[num[l.Cle]].Debut = t.Value;
        }

        var idEnBase = new Dictionary<string, long>();
        var ordre = 0;
        foreach (var l in lignes)
        {
            var e = plan[num[l.Cle]];
            // IDGROUPE reads idEnBase, so a group line must come before its members. Groups get no
            // DEBUT. UNITEDUREE is 1 only when under a day: 240 minutes with a 480-minute day
            // gives 1, and 0 minutes gives 0.
            var id = Bdd.AjouteId("ETAPE", new Dictionary<string, object>
            {
                ["IDPROJET"] = projet, ["IDGROUPE"] = l.Groupe is null ? (object)DBNull.Value : idEnBase[l.Groupe],
                ["ORDRE"] = ++ordre, ["NOM"] = l.Nom, ["TYPEETAPE"] = (int)l.Type,
                ["DEBUT"] = l.Type == TypeEtape.Groupe ? (object)DBNull.Value : e.Debut,
                ["DUREE"] = l.Minutes, ["UNITEDUREE"] = l.Minutes > 0 && l.Minutes < cal.MinutesJour ? 1 : 0,
                ["VERROUILLEE"] = l.Verrou ? 1 : 0, ["POURCENT"] = l.Pourcent
            }, "IDETAPE");
            idEnBase[l.Cle] = id;
            foreach (var q in l.Qui ?? [])
                Bdd.Execute("INSERT INTO ETAPE_PERSONNE (IDETAPE, PECLEUNIK) VALUES (@E, @I)", ("@E", id), ("@I", qui[q]));
        }
        // Links are inserted after all steps, so both ends already have database ids.
        foreach (var l in lignes.Where(x => x.Apres is not null))
            foreach (var (avant, d) in l.Apres!)
                Bdd.Execute("INSERT INTO ENCHAINEMENT (IDAVANT, IDAPRES, DECALAGE) VALUES (@A, @B, @D)",
                    ("@A", idEnBase[avant]), ("@B", idEnBase[l.Cle]), ("@D", d));
        return plan;
    }

    private sealed record Ligne(string Cle, string Nom, string? Groupe, int Minutes,
        string[]? Qui, (string Cle, int Decalage)[]? Apres, int Pourcent = 0, bool Verrou = false,
        TypeEtape Type = TypeEtape.Etape);
}
