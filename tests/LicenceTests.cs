/*
 * Tests the licence rules against real state: the shared globals, a throwaway Firebird database
 * and the LICENCE.ini entries. Each test sets the globals it needs, and Dispose puts the mode and
 * server address back and deletes every database file a test created. Messages runs an action
 * while a WinForms timer closes each modal form and counts them, so a test can assert how many
 * warnings a check raised. The server test starts a local Python script, reachable over TCP, and
 * points the licence URL at it. The client/server test opens two Firebird attachments so that
 * Licence can see other connected posts.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using FirebirdSql.Data.FirebirdClient;
using Xunit;
using ZalriTix.Commun;

namespace Tests;

/// <summary>Les tests de licence passent seuls : ils changent les globales, la base ouverte et LICENCE.ini.</summary>
[CollectionDefinition(Nom, DisableParallelization = true)]
public class CollectionLicence
{
    /// <summary>
    /// Shared by CollectionDefinition and the Collection attribute, so the name is written once and
    /// the two cannot drift apart.
    /// </summary>
    public const string Nom = "Licence";
}

/// <summary>Version DEMO, Code 1 / Code 2, serveur de licence (son remplaçant refuse tout), postes connectés.</summary>
[Collection(CollectionLicence.Nom)]
public class LicenceTests : IDisposable
{
    /// <summary>
    /// Every database file a test creates, so that Dispose can delete it even when the test fails.
    /// </summary>
    private readonly List<string> _bases = new();

    public void Dispose()
    {
        // The read connection and the pooled connections both hold the database file open, so they
        // are closed before the delete loop. Otherwise File.Delete would fail silently in its
        // empty catch.
        Bdd.FermeLecture();
        FbConnection.ClearAllPools();
        foreach (var b in _bases) try { File.Delete(b); } catch (Exception) { }
        Globales.ModeFonctionnement = "";
        Globales.gsAdresseServeur = "";
    }

    /// <summary>Lance l'action en fermant chaque message qu'elle affiche ; rend le nombre de messages.</summary>
    private static int Messages(Action action)
    {
        int n = 0;
        // A WinForms timer ticks only while a message loop runs. The tick therefore fires inside
        // any modal loop that the action opens on this thread. A count of 0 means no modal form
        // stayed open long enough for a 100 ms tick.
        using var minuterie = new System.Windows.Forms.Timer { Interval = 100 };
        minuterie.Tick += (_, _) =>
        {
            // The modal forms are copied to a list before any is closed, because Close changes
            // Application.OpenForms during the loop.
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) { f.Close(); n++; }
        };
        minuterie.Start();
        action();
        return n;
    }

    /// <summary>Un dossier monoposte neuf (Firebird embarqué), sa base à jour.</summary>
    private void DossierMonoposte()
    {
        Globales.ModeFonctionnement = "MN";
        Bdd.BaseLocale = true;
        // A GUID in the file name gives each test its own database, so rows left over from another
        // run cannot change the counts.
        Parametres.FichierBase = Path.Combine(Path.GetTempPath(), "LICENCE_" + Guid.NewGuid().ToString("N") + ".FDB");
        _bases.Add(Parametres.FichierBase);
        Bdd.MetAJourBase();
    }

    /// <summary>
    /// Passes the key column last, as AjouteId expects, and returns the id of the new row.
    /// </summary>
    private static long Ajoute(string table, string cle, Dictionary<string, object?> rubriques) => Bdd.AjouteId(table, rubriques, cle);

    [Fact]
    public void Demarrage_sans_licence_en_demo()
    {
        // Clears any earlier activation so that start-up takes the path used when no licence is
        // present.
        Licence.ReinitialiseActivation();
        Globales.ModeFonctionnement = "MN";
        Assert.Equal(0, Messages(() => Assert.True(Licence.ControleDemarrage())));
        Assert.False(Globales.gbActivé);
        // In DEMO, QL is 1, which allows a single post.
        Assert.Equal(1, Globales.QL);
        Assert.Equal(Licence.Demo, Licence.CSVerifieCode1());
    }

    [Fact]
    public void Limites_demo_refusent_a_leur_borne()
    {
        DossierMonoposte();
        Globales.gbActivé = false;
        int Compte(string sql) => Convert.ToInt32(Bdd.Valeur(sql));

        long projet = 0;
        // Adds rows until the count is one below the limit. For example, with a limit of 3 the
        // loop stops at 2 rows, and one more row then reaches the limit.
        while (Compte("SELECT COUNT(*) FROM PROJET") < LimitesDemo.Projets - 1)
            projet = Ajoute("PROJET", "IDPROJET", new() { ["NOM"] = "Projet " + Guid.NewGuid().ToString("N") });
        Assert.False(LimitesDemo.RefuseProjet());
        projet = Ajoute("PROJET", "IDPROJET", new() { ["NOM"] = "Dernier projet" });
        Assert.Equal(1, Messages(() => Assert.True(LimitesDemo.RefuseProjet())));

        // The count leaves out TYPEETAPE 1, so group rows never move the total toward the limit.
        while (Compte("SELECT COUNT(*) FROM ETAPE WHERE COALESCE(TYPEETAPE, 0) <> 1") < LimitesDemo.Etapes - 1)
            Ajoute("ETAPE", "IDETAPE", new() { ["IDPROJET"] = projet, ["NOM"] = "Étape", ["TYPEETAPE"] = 0 });
        // The group leaves the counted total at the limit minus one, so RefuseEtape must still
        // answer false.
        Ajoute("ETAPE", "IDETAPE", new() { ["IDPROJET"] = projet, ["NOM"] = "Groupe", ["TYPEETAPE"] = 1 });   // un groupe ne compte pas
        Assert.False(LimitesDemo.RefuseEtape());
        // TYPEETAPE 2 does count, so this row brings the total up to the limit.
        Ajoute("ETAPE", "IDETAPE", new() { ["IDPROJET"] = projet, ["NOM"] = "Date clé", ["TYPEETAPE"] = 2 });
        Assert.Equal(1, Messages(() => Assert.True(LimitesDemo.RefuseEtape())));

        while (Compte("SELECT COUNT(*) FROM PERSONNE") < LimitesDemo.Collaborateurs - 1)
            Ajoute("PERSONNE", "PECLEUNIK", new() { ["NOMPRENOM"] = "Collaborateur " + Guid.NewGuid().ToString("N").Substring(0, 8) });
        Assert.False(LimitesDemo.RefuseCollaborateur());
        // The count query covers every PERSONNE row, so a row marked RESSOURCE still uses up a
        // collaborator slot.
        Ajoute("PERSONNE", "PECLEUNIK", new() { ["NOMPRENOM"] = "Ressource", ["RESSOURCE"] = 1 });
        Assert.Equal(1, Messages(() => Assert.True(LimitesDemo.RefuseCollaborateur())));

        // Deleting a project is refused outright while not activated, whatever the counts are.
        Assert.Equal(1, Messages(() => Assert.True(LimitesDemo.RefuseSuppressionProjet())));
    }

    [Fact]
    public void Code2_mal_forme_ou_faux_refuse()
    {
        // GenereCleEnregistrement makes the Code 1 for the named machine, and Code1Valide returns
        // it only while it matches this PC.
        string code1 = Licence.GenereCleEnregistrement(Environment.MachineName);
        Assert.Equal(code1, Licence.Code1Valide());
        // Each rejected sample differs from the accepted one in a single way: an empty string, a
        // missing fifth group, a non-hex character, or a second group one digit short.
        foreach (string c in new[] { "", "12345678-12345678-1234567890ABCDEF-1234567890ABCDEF", "1234567G-12345678-1234567890ABCDEF-1234567890ABCDEF-12345678",
                                     "12345678-1234567-1234567890ABCDEF-1234567890ABCDEF-12345678" })
        {
            Assert.False(Licence.FormatCode2(c));
            // DiagnosticCode2 returns 1 whenever the format check fails, before any comparison
            // with Code 1.
            Assert.Equal(1, Licence.DiagnosticCode2(code1, c, Licence.ValeurLogiciel));
        }
        const string bienForme = "12345678-9ABCDEF0-1234567890ABCDEF-FEDCBA0987654321-0BADC0DE";
        Assert.True(Licence.FormatCode2(bienForme));
        // The format is right but the code is wrong for this Code 1, so the result is 3.
        Assert.Equal(3, Licence.DiagnosticCode2(code1, bienForme, Licence.ValeurLogiciel));
        // Code 1 d'un autre PC
        Licence.GenereCleEnregistrement("AUTRE-PC");
        Assert.Equal("", Licence.Code1Valide());
        // Once Code1Valide is empty, the diagnosis is 2 even though the Code 2 is well formed.
        Assert.Equal(2, Licence.DiagnosticCode2(code1, bienForme, Licence.ValeurLogiciel));
    }

    /// <summary>Le chemin de ce fichier source : le dépôt est au-dessus.</summary>
    private static string Depot([CallerFilePath] string source = "") => Path.GetDirectoryName(Path.GetDirectoryName(source))!;

    [Fact]
    public void Enregistrement_et_activation_refuses_par_le_serveur_de_licence()
    {
        // Le remplaçant du serveur de licence, sur ce PC ; connexion.ini y mène (réglage [EDITEUR] LICENCE).
        int port = 18090;
        // Depot climbs two levels from this source file's path, which is filled in at build, to
        // reach the repository holding the stubs folder.
        using var serveur = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Depot(), "stubs", "licence", "serveur_licence.py") + "\" " + port) { UseShellExecute = false })!;
        try
        {
            // The licence address is read from Parametres.Fichier, so it is pointed at the local
            // port before any Licence call.
            Outils.IniEcrit("EDITEUR", "LICENCE", "http://127.0.0.1:" + port, Parametres.Fichier);
            // Polls for at most 50 × 100 ms, that is 5 s, until a TCP connect succeeds. If the
            // script never answers, the test goes on anyway.
            for (int i = 0; i < 50 && !Joignable(port); i++) Thread.Sleep(100);
            Licence.ReinitialiseActivation();
            string code1 = Licence.GenereCleEnregistrement(Environment.MachineName);

            Assert.Equal("Licence refusée par le serveur de licence.", Licence.DeposeCode1(code1, Environment.MachineName, "client@exemple.fr"));
            // A return of -1 means the refusal stops automatic activation.
            Assert.Equal(-1, Licence.PollingActivation());     // l'activation automatique s'arrête sur le refus
            Assert.False(Licence.VerifieLicence("SELVIVIAPROJET_" + code1 + "_12345678-9ABCDEF0-1234567890ABCDEF-FEDCBA0987654321-0BADC0DE"));
            Assert.Equal("Licence refusée par le serveur de licence.", Licence.Libere("SELVIVIAPROJET_" + code1 + "_", Environment.MachineName, "client@exemple.fr"));

            Globales.ModeFonctionnement = "MN";
            // Even after a refusal, start-up still succeeds, silently and without activation.
            Assert.Equal(0, Messages(() => Assert.True(Licence.ControleDemarrage())));
            Assert.False(Globales.gbActivé);
        }
        finally
        {
            // Restores the licence address in finally, so a failed assertion does not leave the
            // ini pointing at the dead port.
            Outils.IniEcrit("EDITEUR", "LICENCE", Globales.gsURLService, Parametres.Fichier);
            serveur.Kill();
        }
    }

    private static bool Joignable(int port)
    {
        // Any exception from the connect, such as a refused connection, counts as not reachable.
        try { using var t = new System.Net.Sockets.TcpClient(); t.Connect("127.0.0.1", port); return true; }
        catch (Exception) { return false; }
    }

    [Fact]
    public void Postes_connectes_et_licences_flottantes_en_client_serveur()
    {
        // Un dossier client/serveur sur le serveur Firebird de ce PC (127.0.0.1:3110)
        string mdp = MotDePasseServeur.Lit();
        // When MotDePasseServeur has nothing stored, the password is taken from the quoted value
        // of the ISC_PASSWORD line in the local Firebird password file.
        if (mdp == "") mdp = File.ReadAllLines("/etc/firebird/4.0/SYSDBA.password").First(l => l.StartsWith("ISC_PASSWORD=")).Split('"')[1];
        (Globales.ModeFonctionnement, Globales.gsAdresseServeur) = ("CS", "127.0.0.1");
        (Bdd.BaseLocale, Parametres.Serveur, Parametres.Port, Parametres.Utilisateur, Parametres.MotDePasse) = (false, "127.0.0.1", 3110, "SYSDBA", mdp);
        Parametres.FichierBase = Path.Combine(Path.GetTempPath(), "LICENCE_CS_" + Guid.NewGuid().ToString("N") + ".FDB");
        _bases.Add(Parametres.FichierBase);
        Bdd.MetAJourBase();
        // CODETEL matches the suffix of the phone connection's ApplicationName. This is how Postes
        // can name that post after the TELEPHONE row.
        Bdd.Execute("INSERT INTO TELEPHONE (NOM, CODETEL, CLE) VALUES ('Pixel', 'A1B2C3D4A1B2C3D4A1B2C3D4A1B2C3D4', 'X')");

        // Deux postes : le programme sur un PC (son exe), un téléphone par la passerelle.
        FbConnection Connecte(string programme)
        {
            // Pooling is off so that each call makes its own attachment, which closes for real
            // when it is disposed. ApplicationName is what identifies the post.
            var c = new FbConnection(new FbConnectionStringBuilder { DataSource = "127.0.0.1", Port = 3110, Database = Parametres.FichierBase,
                UserID = "SYSDBA", Password = mdp, Charset = "UTF8", Pooling = false, ApplicationName = programme }.ToString());
            c.Open();
            return c;
        }
        using var pc = Connecte(Path.Combine(AppContext.BaseDirectory, "SOFTYGESTPROJET2.exe"));
        using var telephone = Connecte("ELMEFEN-ANDROID-A1B2C3D4A1B2C3D4A1B2C3D4A1B2C3D4");

        // Postes is expected to list the two attachments opened here, the PC program and the
        // phone.
        var postes = Licence.Postes();
        Assert.Equal(2, postes.Count);
        Assert.Contains(postes, p => p.Cle.StartsWith("PC|"));
        Assert.Contains(postes, p => p.Appareil == "Téléphone Pixel");
        Assert.Equal(2, Licence.AutresPostesDuDossier().Count);

        // With two other posts connected, a QL of 3 admits this one and a QL of 2 refuses it with
        // one message.
        Globales.QL = 3;
        Assert.True(Licence.ControleAcces());
        Globales.QL = 2;
        Assert.Equal(1, Messages(() => Assert.False(Licence.ControleAcces())));
    }
}
