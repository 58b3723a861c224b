/*
 * Runs the licence service inside the test process as a shared collection fixture, then checks it
 * over TCP and through direct calls. The fixture makes sure a stored SYSDBA password exists,
 * creates a database on the local Firebird server (port 3110), and registers a client/server
 * folder served by this PC before it starts the service. Tests check the list of connected
 * workstations, taken from open Firebird connections and from single-workstation announcements.
 * They also check that the stored password goes out only to local-network addresses, and that
 * /initsysdba sets a password that opens the folder. Dispose stops the service and undoes the
 * fixture's setup.
 */
using System.Net;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using Xunit;
using ZalriTix.Commun;

namespace Tests;

/// <summary>
/// Les tests qui ont besoin du service de licence rejoignent cette collection : elle passe seule (port 3115, et
/// /initsysdba change un moment le mot de passe SYSDBA).
/// </summary>
[CollectionDefinition(Nom, DisableParallelization = true)]
public class CollectionServiceLicence : ICollectionFixture<ServiceLicenceEnMarche>
{
    /// <summary>
    /// This key must match the [Collection] attribute on the test class so that the tests share
    /// this fixture.
    /// </summary>
    public const string Nom = "Service de licence";
}

/// <summary>Le service de licence lancé dans le processus des tests, sur son port (3115), et un dossier client/serveur servi par ce PC.</summary>
public sealed class ServiceLicenceEnMarche : ServiceLicence
{
    /// <summary>
    /// A random suffix keeps the folder name clear of any folder that already exists.
    /// </summary>
    public readonly string Dossier = "ESSAI SERVICE " + Guid.NewGuid().ToString("N").Substring(0, 8);
    public readonly string Base;
    /// <summary>
    /// When no password is stored yet, the constructor writes one and Dispose deletes it. Otherwise
    /// the existing file is left alone.
    /// </summary>
    private readonly bool _motDePasseAjoute = MotDePasseServeur.Lit() == "";

    /// <summary>
    /// The password file has to be written first, because Chaine reads the stored password when the
    /// database is created.
    /// </summary>
    public ServiceLicenceEnMarche()
    {
        // Sans installation du PC serveur, le mot de passe gardé est celui que Debian a donné au serveur de stubs/firebird.
        if (_motDePasseAjoute)
        {
            // Takes the text between the first pair of double quotes on the ISC_PASSWORD= line.
            string debian = File.ReadAllLines("/etc/firebird/4.0/SYSDBA.password").First(l => l.StartsWith("ISC_PASSWORD=")).Split('"')[1];
            Directory.CreateDirectory(Dossiers.RepDonneesCommun);
            File.WriteAllBytes(FichierMotDePasse, MotDePasseServeur.Dpapi(Encoding.UTF8.GetBytes(debian), true));
        }
        // Spaces in the folder name become underscores in the database file name.
        Base = Path.Combine(Path.GetTempPath(), Dossier.Replace(' ', '_') + ".FDB");
        // Page size 4096 with forced writes, and any database already at that path is overwritten.
        FbConnection.CreateDatabase(Chaine("SOFTYGESTPROJET2-ESSAI"), 4096, true, true);
        Dossiers.Cree(Dossier, "CS");
        Dossiers.NoteServeurSurCePC(Dossier);
        (Globales.gsAdresseServeur, Globales.gnPort, Globales.gsCheminBaseServeur) = ("localhost", 3110, Base);
        Dossiers.EnregistreConnexionClientServeur(Dossier);
        Environment.SetEnvironmentVariable("SOFTYGEST_RELAIS", "127.0.0.1:9");   // RelaisPC : aucun relais ici
        // Starts the service once for the whole collection; Dispose calls OnStop.
        OnStart([]);
    }

    public static string FichierMotDePasse => Path.Combine(Dossiers.RepDonneesCommun, "ServeurFirebird.dat");

    /// <summary>Connexion au dossier d'essai sur le serveur, sous le nom de programme donné (MON$REMOTE_PROCESS).</summary>
    public string Chaine(string programme, string? motDePasse = null) => new FbConnectionStringBuilder
    {
        DataSource = "localhost", Port = 3110, Database = Base, UserID = "SYSDBA", Password = motDePasse ?? MotDePasseServeur.Lit(),
        Charset = "UTF8", Pooling = false, ApplicationName = programme
    }.ToString();

    /// <summary>
    /// Each removal is wrapped in its own try, so one failure does not stop the cleanup that
    /// follows.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        OnStop();
        Environment.SetEnvironmentVariable("SOFTYGEST_RELAIS", null);
        try { Directory.Delete(Dossiers.Rep(Dossier), true); } catch (Exception) { }
        try { FbConnection.DropDatabase(Chaine("SOFTYGESTPROJET2-ESSAI")); } catch (Exception) { }
        if (_motDePasseAjoute) File.Delete(FichierMotDePasse);
        base.Dispose(disposing);
    }
}

[Collection(CollectionServiceLicence.Nom)]
public class ServiceLicenceTests(ServiceLicenceEnMarche service)
{
    /// <summary>
    /// Sends the workstation-list header, then reads keys until the end marker or an empty line
    /// arrives.
    /// </summary>
    private static List<string> Postes()
    {
        using var tcp = new System.Net.Sockets.TcpClient("localhost", ServiceLicence.Port);
        var flux = tcp.GetStream();
        TunnelTelephone.EcritLigne(flux, PostesConnectes.EntetePostes);
        var cles = new List<string>();
        for (string l; (l = TunnelTelephone.LitLigne(flux)) != PostesConnectes.FinPostes && l != "";)
            cles.Add(PostesConnectes.Lit(l)!.Cle);
        return cles;
    }

    /// <summary>
    /// The caller owns the open connection and must dispose it.
    /// </summary>
    private static FbConnection Ouvre(string chaine) { var c = new FbConnection(chaine); c.Open(); return c; }

    [Fact]
    public void Les_postes_connectes_aux_dossiers_du_serveur_sont_listes()
    {
        string telephone = Guid.NewGuid().ToString("N").ToUpperInvariant();
        // Two connections under different application names: a program path that should list as a
        // PC key, and the phone prefix that should list as a TEL key.
        using (Ouvre(service.Chaine(@"C:\Program Files\SoftyGest Projet\SOFTYGESTPROJET2.exe")))
        using (Ouvre(service.Chaine(ProtocoleTelephone.PrefixeProgramme + telephone)))
        {
            var cles = Postes();
            Assert.Contains("TEL|" + telephone, cles);
            Assert.Contains(cles, c => c.StartsWith("PC|" + Environment.MachineName.ToUpperInvariant()));
        }
        // Pooling is off, so disposing the connection really closes it, and the phone drops out of
        // the list.
        Assert.DoesNotContain("TEL|" + telephone, Postes());
    }

    [Fact]
    public void Un_poste_monoposte_s_annonce_puis_quitte_la_liste()
    {
        ServiceLicence.EnvoieLigne("localhost", PresenceMonoposte.Entete + " " + PostesConnectes.Ligne(PresenceMonoposte.Poste(false)));
        Assert.Contains(PresenceMonoposte.Cle, Postes());
        ServiceLicence.EnvoieLigne("localhost", PresenceMonoposte.EnteteFin + " " + PresenceMonoposte.Cle);
        Assert.DoesNotContain(PresenceMonoposte.Cle, Postes());
    }

    [Fact]
    public void Le_mot_de_passe_garde_va_aux_postes_du_reseau_local_seulement()
    {
        string mdp = ServiceLicence.DemandeMotDePasse("localhost");
        Assert.Equal(MotDePasseServeur.Lit(), mdp);
        using (Ouvre(service.Chaine("SOFTYGESTPROJET2-ESSAI", mdp))) { }
        var reponse = new MemoryStream();
        // An address outside the local network gets back only a newline, with no password.
        ServiceLicence.Repond(reponse, ServiceLicence.EnteteMotDePasse, IPAddress.Parse("198.51.100.20"));   // un poste d'Internet
        Assert.Equal("\n", Encoding.UTF8.GetString(reponse.ToArray()));
    }

    [Fact]
    public void Initsysdba_fixe_un_mot_de_passe_qui_ouvre_le_dossier_client_serveur()
    {
        // The current password and file contents are saved so the finally block can put them back.
        string avant = MotDePasseServeur.Lit();
        byte[] fichier = File.ReadAllBytes(ServiceLicenceEnMarche.FichierMotDePasse);
        try
        {
            Assert.Equal(0, InstallationServeur.InitialiseSysdba());   // /initsysdba
            // Clears the cached password so the next read picks up the one /initsysdba just set.
            MotDePasseServeur.OublieCache();
            Assert.True(Dossiers.ConnexionClientServeur(service.Dossier));   // le mot de passe vient du service
            Assert.NotEqual(avant, Parametres.MotDePasse);
            Assert.True(Bdd.BaseExiste());
        }
        finally
        {
            // Le serveur reprend le mot de passe d'avant, pour les tests suivants.
            using (var c = Ouvre(service.Chaine("SOFTYGESTPROJET2-ESSAI")))
            using (var cmd = new FbCommand("ALTER USER SYSDBA PASSWORD '" + avant.Replace("'", "''") + "'", c)) cmd.ExecuteNonQuery();
            // Restores the file, clears the cache and the pools, and resets the local-base flag,
            // so the tests that follow see the state from before.
            File.WriteAllBytes(ServiceLicenceEnMarche.FichierMotDePasse, fichier);
            MotDePasseServeur.OublieCache();
            FbConnection.ClearAllPools();
            Bdd.BaseLocale = true;
        }
    }
}
