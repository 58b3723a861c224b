using System.Data;
using CalculProjet;
using FirebirdSql.Data.FirebirdClient;
using Xunit;
using ZalriTix.Commun;

// Les tests partagent l'état statique du programme (Bdd, Globales), ses fichiers communs et ses boîtes de dialogue : un à la fois.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// La base d'un dossier par Bdd et DonneesProjet, comme le programme les appelle : en monoposte (Firebird embarqué,
/// dossier Firebird à côté des tests) et en client/serveur (serveur Firebird 4 sur 127.0.0.1:3110).
/// </summary>
[Collection("Bdd")]
public class BddTests : IDisposable
{
    private readonly string _nom = "TEST_BDD_" + Guid.NewGuid().ToString("N").Substring(0, 8);

    /// <summary>Crée et ouvre un nouveau dossier, puis met sa base à jour comme au démarrage du programme.</summary>
    private void Ouvre(bool serveur = false)
    {
        // "CS" is client/server and "MN" is single-user. The same codes are stored with the
        // dossier.
        Dossiers.Cree(_nom, serveur ? "CS" : "MN");
        Globales.gsNomBase = _nom;
        Globales.RepDossier = Dossiers.Rep(_nom);
        if (serveur)
        {
            // Dossiers.AppliqueConnexionClientServeur, le mot de passe étant celui du serveur de ce poste
            Bdd.BaseLocale = false;
            Parametres.Serveur = "127.0.0.1";
            Parametres.Port = 3110;
            Parametres.Utilisateur = "SYSDBA";
            // The password saved for this PC's server, or, when that is empty, the one in the
            // Firebird install's SYSDBA.password file.
            Parametres.MotDePasse = MotDePasseServeur.Lit() is { Length: > 0 } m ? m : MotDePasseDebian();
            Parametres.FichierBase = Dossiers.BaseSurServeur(_nom);
        }
        else
        {
            Dossiers.ConnexionMonoposte(_nom);
            // Embedded Firebird is available only when its folder sits next to the tests.
            Assert.True(Bdd.Embarque, "Dossier Firebird absent à côté des tests (stubs/firebird/firebird.sh)");
        }
        Bdd.MetAJourBase();
    }

    /// <summary>Le mot de passe SYSDBA que Debian a donné au serveur.</summary>
    private static string MotDePasseDebian() =>
        File.ReadAllLines("/etc/firebird/4.0/SYSDBA.password").First(l => l.StartsWith("ISC_PASSWORD="))
            .Substring("ISC_PASSWORD=".Length).Trim('"');

    public void Dispose()
    {
        // A transaction left open by a failing test is rolled back before the connection closes.
        Bdd.TransactionAnnule();
        Bdd.FermeLecture();
        // Pooled connections keep the base attached, and Firebird refuses to drop an attached
        // base.
        FbConnection.ClearAllPools();
        // An FbException is ignored for the case where the test failed before the base existed.
        try { FbConnection.DropDatabase(Bdd.ChaineConnexion()); } catch (FbException) { }
        // Back to local mode, so the next test does not start on the server.
        Bdd.BaseLocale = true;
        if (Directory.Exists(Dossiers.Rep(_nom))) Directory.Delete(Dossiers.Rep(_nom), true);
    }

    private static long Compte(string sql, params (string, object?)[] p) => Convert.ToInt64(Bdd.Valeur(sql, p));

    private static long Projet(string nom) =>
        Bdd.AjouteId("PROJET", new() { ["NOM"] = nom, ["TERMINE"] = 0, ["DATECREATION"] = DateTime.Now }, "IDPROJET");

    /// <summary>
    /// A null group means a top-level line. DUREE is in minutes.
    /// </summary>
    private static long Etape(long projet, string nom, long? groupe = null, TypeEtape type = TypeEtape.Etape,
                              DateTime? debut = null, int minutes = 0) =>
        Bdd.AjouteId("ETAPE", new()
        {
            ["IDPROJET"] = projet, ["IDGROUPE"] = groupe, ["NOM"] = nom, ["TYPEETAPE"] = (int)type,
            ["DEBUT"] = debut, ["DUREE"] = minutes,
        }, "IDETAPE");

    private static long Personne(string nom, long? groupware = null) =>
        Bdd.AjouteId("PERSONNE", new() { ["NOMPRENOM"] = nom, ["IDGROUPWARE"] = groupware }, "PECLEUNIK");

    /// <summary>
    /// The same schema checks run on the embedded base and on the server.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Nouvelle_base_tables_identite_cryptage_et_compteur_de_modifications(bool serveur)
    {
        Ouvre(serveur);
        // Only user tables: system tables have RDB$SYSTEM_FLAG set.
        var tables = Bdd.Requete("SELECT TRIM(RDB$RELATION_NAME) AS NOM FROM RDB$RELATIONS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0")
            .Rows.Cast<DataRow>().Select(r => Convert.ToString(r["NOM"])).ToList();
        Assert.All(ScriptBase.Tables, t => Assert.Contains(t.Nom, tables));
        // A state of 1 means the base is fully encrypted.
        Assert.Equal(1, Compte("SELECT MON$CRYPT_STATE FROM MON$DATABASE"));

        long avant = Bdd.CompteurModifications();
        long id = Projet("Rénovation");
        Assert.True(id > 0);
        Assert.Equal("Rénovation", Bdd.LitRecherchePremier("PROJET", "IDPROJET", id)!["NOM"]);
        // Any insert must move the counter that other PCs use to notice changes.
        Assert.True(Bdd.CompteurModifications() > avant);
    }

    [Fact]
    public void Version_du_poste_gardee_par_la_base()
    {
        Ouvre();
        // An increment of 0 reads the sequence without changing it.
        long poste = Convert.ToInt64(Bdd.Valeur("SELECT GEN_ID(SEQ_VERSIONPROG, 0) FROM RDB$DATABASE"));
        // Each part takes three digits: 2 | 000 | 006 | 000.
        Assert.Equal(2_000_006_000, poste);   // 2.0.6.0, la version du programme
        // Base plus ancienne : portée à la version du poste à l'ouverture suivante.
        Bdd.Valeur("SELECT GEN_ID(SEQ_VERSIONPROG, -5000) FROM RDB$DATABASE");
        // After the -5000 above, the base is at 2_000_001_000. Opening raises it back to the PC's
        // version.
        Bdd.MetAJourBase();
        Assert.Equal(poste, Convert.ToInt64(Bdd.Valeur("SELECT GEN_ID(SEQ_VERSIONPROG, 0) FROM RDB$DATABASE")));
        // Base notée par une version plus récente : ce poste est refusé.
        Bdd.Valeur("SELECT GEN_ID(SEQ_VERSIONPROG, 1000) FROM RDB$DATABASE");
        // After +1000, the base claims a newer program than this one, and opening is refused.
        Assert.Throws<VersionPosteException>(() => Bdd.MetAJourBase());
    }

    [Fact]
    public void Colonne_absente_d_une_table_existante_ajoutee_a_l_ouverture_suivante()
    {
        Ouvre();
        Projet("Cuisine");
        // Dropping the column mimics a base made by an older program. The next MetAJourBase must
        // add it back.
        Bdd.Execute("ALTER TABLE PROJET DROP ORDRELIBRE");
        Bdd.MetAJourBase();
        Bdd.Execute("UPDATE PROJET SET ORDRELIBRE = 1");
        Assert.Equal(1, Compte("SELECT FIRST 1 ORDRELIBRE FROM PROJET"));
    }

    [Fact]
    public void Suppressions_en_cascade()
    {
        // The cascades are declared in the schema, so they are checked on the server base.
        Ouvre(serveur: true);
        long projet = Projet("Cuisine");
        long groupe = Etape(projet, "Travaux", type: TypeEtape.Groupe);
        long dansGroupe = Etape(projet, "Dépose", groupe);
        long seule = Etape(projet, "Pose");
        long paul = Personne("Paul");
        Bdd.Execute("INSERT INTO ETAPE_PERSONNE (IDETAPE, PECLEUNIK) VALUES (@E, @I)", ("@E", seule), ("@I", paul));
        Bdd.Execute("INSERT INTO ENCHAINEMENT (IDAVANT, IDAPRES, DECALAGE) VALUES (@A, @B, 0)", ("@A", dansGroupe), ("@B", seule));
        // One document attached to the project only (no step), one to the step "Pose".
        foreach (var e in new object?[] { null, seule })
            Bdd.Execute("INSERT INTO DOCUMENT (IDPROJET, IDETAPE, NOMFICHIER, CONTENU) VALUES (@C, @T, 'plan.pdf', @D)",
                ("@C", projet), ("@T", e), ("@D", new byte[] { 1, 2 }));

        // Une étape supprimée : ses enchaînements partent, ses documents restent sur le projet
        Bdd.Execute("DELETE FROM ETAPE WHERE IDETAPE = @I", ("@I", seule));
        // The only link pointed at the deleted step.
        Assert.Equal(0, Compte("SELECT COUNT(*) FROM ENCHAINEMENT"));
        // The deleted step's document is kept, detached from any step, next to the project-only
        // one: 2 in all.
        Assert.Equal(2, Compte("SELECT COUNT(*) FROM DOCUMENT WHERE IDPROJET = @P AND IDETAPE IS NULL", ("@P", projet)));
        // Un groupe supprimé emporte ses lignes
        Bdd.Execute("DELETE FROM ETAPE WHERE IDETAPE = @I", ("@I", groupe));
        // "Pose" is already gone, so removing the group and its one line leaves no step at all.
        Assert.Equal(0, Compte("SELECT COUNT(*) FROM ETAPE"));

        // Un collaborateur supprimé est retiré de ses étapes
        long etape = Etape(projet, "Finitions");
        Bdd.Execute("INSERT INTO ETAPE_PERSONNE (IDETAPE, PECLEUNIK) VALUES (@E, @I)", ("@E", etape), ("@I", paul));
        Bdd.Execute("DELETE FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", paul));
        Assert.Equal(0, Compte("SELECT COUNT(*) FROM ETAPE_PERSONNE"));

        // Un projet supprimé emporte ses lignes, leurs liens et ses documents
        long autre = Etape(projet, "Réception");
        Bdd.Execute("INSERT INTO ENCHAINEMENT (IDAVANT, IDAPRES, DECALAGE) VALUES (@A, @B, 0)", ("@A", etape), ("@B", autre));
        Bdd.Execute("DELETE FROM PROJET WHERE IDPROJET = @I", ("@I", projet));
        // One count over the three tables. Any leftover row makes it non-zero.
        Assert.Equal(0, Compte("SELECT (SELECT COUNT(*) FROM ETAPE) + (SELECT COUNT(*) FROM ENCHAINEMENT) + (SELECT COUNT(*) FROM DOCUMENT) FROM RDB$DATABASE"));
    }

    [Fact]
    public void Planning_ecrit_par_Bdd_relu_par_DonneesProjet_avec_horaires_et_jours_fermes()
    {
        Ouvre();
        var lundi = new DateTime(2030, 1, 7);   // lundi ; le mardi 8 est fermé
        Bdd.Ajoute("FERMETURE", new() { ["DU"] = lundi.AddDays(1), ["AU"] = lundi.AddDays(1), ["LIBELLE"] = "Pont" });
        long marie = Personne("Marie");
        // Without this flag, her own hours would be ignored and the company's would apply.
        Bdd.Execute("UPDATE PERSONNE SET HORAIRESPROPRES = 1 WHERE PECLEUNIK = @P", ("@P", marie));
        // Her own hours: mornings only, 8:00 to 12:00, Monday to Friday.
        DonneesProjet.EnregistreHoraires(marie, new Horaires().Ajoute(Horaires.LundiAVendredi, TimeSpan.FromHours(8), TimeSpan.FromHours(12)));
        long projet = Projet("Cuisine");
        // 960 minutes at 480 per day: Monday 8:00–18:00, Tuesday skipped, Wednesday until 18:00.
        long depose = Etape(projet, "Dépose", debut: lundi.AddHours(8), minutes: 960);
        // 480 minutes in 4-hour mornings: Monday 8:00–12:00, then Wednesday 8:00–12:00.
        long peinture = Etape(projet, "Peinture", debut: lundi.AddHours(8), minutes: 480);
        Bdd.Execute("INSERT INTO ETAPE_PERSONNE (IDETAPE, PECLEUNIK) VALUES (@E, @I)", ("@E", peinture), ("@I", marie));
        // The link is only loaded and compared below. Its 60-minute offset does not move the dates
        // checked.
        Bdd.Execute("INSERT INTO ENCHAINEMENT (IDAVANT, IDAPRES, DECALAGE) VALUES (@A, @B, 60)", ("@A", depose), ("@B", peinture));

        var plan = DonneesProjet.ChargePlanning(projet);
        Assert.Equal(480, plan.Entreprise.MinutesJour);                      // horaires de l'entreprise de la base neuve
        Assert.Equal(lundi.AddDays(2).AddHours(18), plan.Fin(depose));      // 2 jours, le mardi fermé sauté
        Assert.Equal(lundi.AddDays(2).AddHours(12), plan.Fin(peinture));    // horaires propres : les matins seulement
        Assert.Equal(new[] { marie }, plan[peinture].Intervenants);
        Assert.Equal(new Enchainement(depose, peinture, 60), Assert.Single(plan.Enchainements));
    }

    [Fact]
    public void Droits_lus_du_groupware_du_collaborateur()
    {
        Ouvre();
        // Only CM_PROJET is granted. P_GROUPWARE is not set at all.
        long gw = Bdd.AjouteId("GROUPWARE", new() { ["NOMGROUPWARE"] = "Ouvriers", ["CM_PROJET"] = 1, ["S_PROJET"] = 0 }, "IDGROUPWARE");
        long ouvrier = Personne("Paul", gw);
        // No groupware means superviseur, with every right.
        long superviseur = Personne("Marie");
        Assert.True(Droits.VerifGroupware("CM_PROJET", ouvrier));
        Assert.False(Droits.VerifGroupware("S_PROJET", ouvrier));
        Assert.False(Droits.VerifGroupware("P_GROUPWARE", ouvrier));   // réservé au superviseur
        Assert.True(Droits.VerifGroupware("S_PROJET", superviseur));
        Assert.True(Droits.VerifGroupware("P_GROUPWARE", superviseur));
    }
}
