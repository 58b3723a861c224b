/*
 * Runs the phone gateway end to end on the local machine: a relay, a client/server Firebird folder
 * filled with sample data, Passerelle.TourneAsync and a phone paired once. All of this is built by
 * PasserelleFixture and shared by every test in PasserelleTests. Each test opens its own
 * TelephoneEssai, which connects through the relay and sends BONJOUR with a fresh random value. It
 * then exchanges encrypted JSON requests, each numbered by its N counter. The tests check login,
 * rights on progress, rejection of replayed messages, and a document sent up and read back in
 * chunks. Dispose stops the gateway, then restores the environment variable and the globals and
 * removes the database, the folder and the id file.
 */
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using PasserellePwa;
using RelaisBelvidex;
using Xunit;
using ZalriTix.Commun;
using ZalriTix.Fenetres;

namespace Tests;

/// <summary>
/// La passerelle des téléphones sur la boucle locale, comme sur le PC serveur : le service de licence de la collection
/// (port 3115), le relais (stand-in), un dossier client/serveur de ce PC rempli de l'exemple (RemplissageTest :
/// 2 projets, un conflit), la passerelle (Passerelle.TourneAsync), et un téléphone appairé par elle.
/// </summary>
public sealed class PasserelleFixture : IDisposable
{
    /// <summary>
    /// The relay's TCP and WebSocket ports are read back from PortTcp and PortWs after Demarre, not
    /// fixed here.
    /// </summary>
    private readonly ServeurRelais _relais = new(IPAddress.Loopback, 0, 0);
    private readonly CancellationTokenSource _arret = new();
    private readonly Task _passerelle;
    /// <summary>
    /// A random suffix keeps each run's folder and database apart.
    /// </summary>
    private readonly string _dossier = "TESTPWA" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
    /// <summary>
    /// Saved so that Dispose can restore the variable this fixture overrides.
    /// </summary>
    private readonly string? _relaisAvant = Environment.GetEnvironmentVariable("SOFTYGEST_RELAIS");
    private readonly string _idFichier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SOFTYGESTPWA", "passerelle-SOFTYGESTPROJET2.id");
    /// <summary>
    /// Records whether the gateway id file existed before, so Dispose deletes it only if this run
    /// created it.
    /// </summary>
    private readonly bool _idAvant;
    public readonly string Adresse, IdPasserelle, IdTel;
    /// <summary>
    /// The 32-byte key the gateway gives the phone at pairing. Each later connection derives its
    /// session key from it.
    /// </summary>
    public readonly byte[] CleTel;

    public PasserelleFixture()
    {
        _idAvant = File.Exists(_idFichier);
        _relais.Demarre();
        // The gateway finds the relay through this variable, so it must be set before TourneAsync
        // starts.
        Environment.SetEnvironmentVariable("SOFTYGEST_RELAIS", "127.0.0.1:" + _relais.PortTcp);
        Adresse = "ws://127.0.0.1:" + _relais.PortWs;

        // Le dossier client/serveur dont ce PC est le serveur, avec l'exemple ; Marie Dubois a un profil sans droit sur l'avancement des autres
        Dossiers.Cree(_dossier, "CS");
        Dossiers.NoteServeurSurCePC(_dossier);
        (Globales.gsNomBase, Globales.gsAdresseServeur, Globales.gnPort, Globales.gsCheminBaseServeur) = (_dossier, "127.0.0.1", 3110, Dossiers.BaseSurServeur(_dossier));
        Dossiers.EnregistreConnexionClientServeur(_dossier);
        (Bdd.BaseLocale, Parametres.Serveur, Parametres.Port, Parametres.Utilisateur, Parametres.MotDePasse, Parametres.FichierBase) = (false, "127.0.0.1", 3110, "SYSDBA", MotDePasseServeur.Lit(), Globales.gsCheminBaseServeur);
        Bdd.MetAJourBase();
        RemplissageTest.Remplit(null!, false);
        // Every collaborator gets the password hash of "D", which Login sends by default.
        Bdd.Execute("UPDATE PERSONNE SET LOGIN = @L", ("@L", Demarrage.EmpreinteMotDePasse("D")));
        long profil = Bdd.AjouteId("GROUPWARE", new() { ["NOMGROUPWARE"] = "Chantier", ["A_DOC"] = 1 }, "IDGROUPWARE");
        // The new profile, with A_DOC only, is given to one collaborator. This is the basis of the
        // rights test.
        Bdd.Execute("UPDATE PERSONNE SET IDGROUPWARE = @G WHERE NOMPRENOM = 'Marie Dubois'", ("@G", profil));

        _passerelle = Passerelle.TourneAsync(Adresse, _arret.Token);
        // The gateway id is the last space-separated word of Presentation.
        IdPasserelle = Passerelle.Presentation().Split(' ').Last();

        // Appairage par la passerelle, avec le code affiché par le logiciel (annoncé au relais par ATTEND)
        string code = Telephones.CreeCode().code, alea = ProtocoleTelephone.NouvelAlea(), nom = ProtocoleTelephone.NomVersReseau("Pixel");
        IdTel = ProtocoleTelephone.NouvelAlea();
        byte[] echange = ProtocoleTelephone.CleAppairage(code, alea);
        // Loops until CleTel is set. The relay answers "OK <id>" only once the gateway has
        // announced the code. Until then the loop waits 500 ms, up to 40 times (about 20 s), and
        // then throws.
        for (int i = 0; CleTel == null; i++)
        {
            using ClientWebSocket ws = Ouvre("/ws/appaire?empreinte=" + ProtocoleTelephone.EmpreinteCode(code));
            if (Texte(ws) == "OK " + IdPasserelle)
            {
                // Sends the pairing header, the phone id, the random value, the name and a proof
                // built from the key derived from the code and the random value.
                Relais.EnvoieAsync(ws, string.Join(" ", ProtocoleTelephone.EnteteAppairage, IdTel, alea, nom, ProtocoleTelephone.Preuve(echange, IdTel, "Pixel"))).Wait();
                string hexa = ProtocoleTelephone.Dechiffre(echange, Texte(ws)!).Split('\n')[0];
                // The first line of the decrypted reply is 64 hex characters, two per byte, giving
                // the 32 bytes of CleTel.
                CleTel = Enumerable.Range(0, 32).Select(o => Convert.ToByte(hexa.Substring(2 * o, 2), 16)).ToArray();
            }
            else if (i < 40) Thread.Sleep(500);
            else throw new TimeoutException("La passerelle n'a pas annoncé le code au relais.");
        }
    }

    public ClientWebSocket Ouvre(string chemin)
    {
        ClientWebSocket ws = new();
        // Blocks on the connect, since the fixture and the tests run synchronously.
        ws.ConnectAsync(new Uri(Adresse + chemin), CancellationToken.None).Wait();
        return ws;
    }

    /// <summary>
    /// Reads one text message of at most 12 MiB, blocking until it arrives.
    /// </summary>
    public static string? Texte(WebSocket ws) => Relais.LitTexteAsync(ws, 12 * 1024 * 1024).Result;

    public void Dispose()
    {
        _arret.Cancel();
        // Cancellation can end the task with an exception, so the wait swallows it. The 15 s limit
        // stops a stuck gateway from hanging the cleanup.
        try { _passerelle.Wait(15000); } catch (Exception) { }
        _relais.Dispose();
        Environment.SetEnvironmentVariable("SOFTYGEST_RELAIS", _relaisAvant);
        FirebirdSql.Data.FirebirdClient.FbConnection.ClearAllPools();
        Bdd.FermeLecture();
        // Pools and the read connection are closed first, because open attachments would block
        // DropDatabase.
        try { FirebirdSql.Data.FirebirdClient.FbConnection.DropDatabase(Bdd.ChaineConnexion()); } catch (Exception) { }
        try { Directory.Delete(Dossiers.Rep(_dossier), true); } catch (Exception) { }
        (Bdd.BaseLocale, Globales.gsAdresseServeur) = (true, "");
        if (!_idAvant) File.Delete(_idFichier);
    }
}

/// <summary>Le téléphone d'un test : sa liaison, par le relais, avec la passerelle, et ses demandes chiffrées numérotées.</summary>
public sealed class TelephoneEssai : IDisposable
{
    private readonly ClientWebSocket _ws;
    private readonly byte[] _cle;
    /// <summary>
    /// The last message number used. Demande increments it, and a test can pass it back to replay a
    /// number.
    /// </summary>
    public long N;
    public JsonObject? Accueil;

    public TelephoneEssai(PasserelleFixture f, string idTel, string? alea = null)
    {
        _ws = f.Ouvre("/ws/tel?pc=" + f.IdPasserelle);
        Assert.Equal("OK", PasserelleFixture.Texte(_ws));
        // The random value is kept in Alea, so that a test can open a second connection with the
        // same value and so the same key.
        Alea = alea ??= ProtocoleTelephone.NouvelAlea();
        _cle = ProtocoleTelephone.CleConnexion(f.CleTel, alea);
        Relais.EnvoieAsync(_ws, "BONJOUR " + idTel + " " + alea).Wait();
        Premier = PasserelleFixture.Texte(_ws);
        // INCONNU comes in clear text. Any other first message is the encrypted greeting.
        if (Premier != ProtocoleTelephone.Inconnu) Accueil = Dechiffre(Premier);
    }

    public string? Premier { get; }
    public string Alea { get; }

    private JsonObject? Dechiffre(string? brut) => brut == null ? null : (JsonObject)JsonNode.Parse(ProtocoleTelephone.Dechiffre(_cle, brut))!;

    public JsonObject? Lit() => Dechiffre(PasserelleFixture.Texte(_ws));

    public JsonObject? Demande(JsonObject d, long? n = null)
    {
        // Uses the given number if there is one, otherwise the next one, and sends the request
        // encrypted with the session key.
        d["n"] = n ?? ++N;
        Relais.EnvoieAsync(_ws, ProtocoleTelephone.Chiffre(_cle, d.ToJsonString())).Wait();
        return Lit();
    }

    /// <summary>Identifie le collaborateur (mot de passe « D » de l'exemple) ; rend son id.</summary>
    public long Login(string nom, string mdp = "D")
    {
        // Looks up the collaborator's id by name from the list, then logs in with the hash of the
        // password and asserts that the login was accepted.
        long id = Demande(new() { ["op"] = "collaborateurs" })!["liste"]!.AsArray().First(c => c!["nom"]!.GetValue<string>() == nom)!["id"]!.GetValue<long>();
        Assert.True(Demande(new() { ["op"] = "login", ["id"] = id, ["empreinte"] = Demarrage.EmpreinteMotDePasse(mdp) })!["ok"]!.GetValue<bool>());
        return id;
    }

    public void Dispose() => _ws.Dispose();
}

[Collection(CollectionServiceLicence.Nom)]
public sealed class PasserelleTests : IClassFixture<PasserelleFixture>
{
    private readonly PasserelleFixture F;
    public PasserelleTests(PasserelleFixture f) => F = f;

    /// <summary>
    /// Step names are unique in the sample data, so the first value is the step's id.
    /// </summary>
    private static long Etape(string nom) => Convert.ToInt64(Bdd.Valeur("SELECT IDETAPE FROM ETAPE WHERE NOM = @N", ("@N", nom)));

    [Fact]
    public void Un_appareil_inconnu_recoit_INCONNU()
    {
        using TelephoneEssai t = new(F, ProtocoleTelephone.NouvelAlea());
        Assert.Equal(ProtocoleTelephone.Inconnu, t.Premier);
    }

    [Fact]
    public void Un_appareil_appaire_se_connecte_s_identifie_et_lit_les_projets()
    {
        using TelephoneEssai t = new(F, F.IdTel);
        Assert.True(t.Accueil!["ok"]!.GetValue<bool>());
        long marie = t.Demande(new() { ["op"] = "collaborateurs" })!["liste"]!.AsArray().First(c => c!["nom"]!.GetValue<string>() == "Marie Dubois")!["id"]!.GetValue<long>();
        // A wrong password returns mauvais set to true rather than an error, and the session stays
        // usable for the next login.
        Assert.Equal(true, t.Demande(new() { ["op"] = "login", ["id"] = marie, ["empreinte"] = Demarrage.EmpreinteMotDePasse("X") })!["mauvais"]!.GetValue<bool>());
        t.Login("Marie Dubois");

        JsonObject c = t.Demande(new() { ["op"] = "contexte" })!;
        JsonObject cuisine = (JsonObject)c["projets"]!.AsArray().First(p => p!["nom"]!.GetValue<string>() == "Rénovation cuisine Martin")!;
        List<JsonNode> lignes = c["lignes"]![cuisine["id"]!.ToString()]!.AsArray().ToList()!;
        JsonNode plomberie = lignes.First(l => l["nom"]!.GetValue<string>() == "Plomberie, électricité");
        // The project's end is the latest end of its lines. As text, the dates compare in the same
        // order as the dates themselves.
        Assert.Equal(lignes.Max(l => l["fin"]!.GetValue<string>()), cuisine["fin"]!.GetValue<string>());
        Assert.True(string.CompareOrdinal(plomberie["fin"]!.GetValue<string>(), plomberie["debut"]!.GetValue<string>()) > 0);
        Assert.Contains("Reprise salle de bain", plomberie["conflit"]!.GetValue<string>());   // Paul, pris sur le chantier Durand
        Assert.True(cuisine["nbConflits"]!.GetValue<int>() > 0);
    }

    [Fact]
    public void L_avancement_de_sa_propre_etape_seulement_sans_le_droit()
    {
        using TelephoneEssai t = new(F, F.IdTel);
        t.Login("Marie Dubois");
        // The profile has no right over other people's progress, but a collaborator may still set
        // their own step.
        Assert.True(t.Demande(new() { ["op"] = "pourcent", ["id"] = Etape("Peinture des murs"), ["pourcent"] = 40 })!["ok"]!.GetValue<bool>());
        JsonObject refus = t.Demande(new() { ["op"] = "pourcent", ["id"] = Etape("Visite technique"), ["pourcent"] = 10 })!;
        Assert.False(refus["ok"]!.GetValue<bool>());
        Assert.Contains("droits", refus["message"]!.GetValue<string>());
        Assert.Equal(40, Convert.ToInt32(Bdd.Valeur("SELECT POURCENT FROM ETAPE WHERE NOM = 'Peinture des murs'")));
        // The refused step keeps its earlier value.
        Assert.Equal(100, Convert.ToInt32(Bdd.Valeur("SELECT POURCENT FROM ETAPE WHERE NOM = 'Visite technique'")));
    }

    [Fact]
    public void Un_numero_de_message_rejoue_met_fin_a_la_session()
    {
        using TelephoneEssai t = new(F, F.IdTel);
        t.Login("Paul Lefèvre");
        // Reusing the number of the last request gets no reply and the update is not applied. The
        // connection is dropped.
        Assert.Null(t.Demande(new() { ["op"] = "pourcent", ["id"] = Etape("Dépose ancienne cuisine"), ["pourcent"] = 30 }, t.N));
        Assert.Equal(0, Convert.ToInt32(Bdd.Valeur("SELECT POURCENT FROM ETAPE WHERE NOM = 'Dépose ancienne cuisine'")));

        // La connexion entière rejouée (même aléa, donc même clé) n'est pas obéie.
        using TelephoneEssai rejeu = new(F, F.IdTel, t.Alea);
        Assert.Null(rejeu.Accueil);
    }

    [Fact]
    public void Un_document_monte_par_morceaux_et_revient()
    {
        using TelephoneEssai t = new(F, F.IdTel);
        t.Login("Marie Dubois");
        byte[] doc = new byte[70000];
        // A fixed seed keeps the 70000 bytes the same on every run.
        new Random(5).NextBytes(doc);
        // docenvoi declares the name, the size and an uppercase hex SHA-256 before any content is
        // sent.
        Assert.True(t.Demande(new() { ["op"] = "docenvoi", ["idEtape"] = Etape("Finitions"), ["nom"] = "photo.jpg", ["taille"] = doc.Length,
            ["empreinte"] = BitConverter.ToString(SHA256.Create().ComputeHash(doc)).Replace("-", "") })!["ok"]!.GetValue<bool>());
        // Chunks of 32768 bytes start at 0, 32768 and 65536, so the last one holds 4464 bytes.
        for (int i = 0; i < doc.Length; i += 32768)
            Assert.True(t.Demande(new() { ["op"] = "docmorceau", ["contenu"] = Convert.ToBase64String(doc, i, Math.Min(32768, doc.Length - i)) })!["ok"]!.GetValue<bool>());
        long id = t.Demande(new() { ["op"] = "docfin" })!["id"]!.GetValue<long>();

        Assert.Equal(doc.Length, t.Demande(new() { ["op"] = "docinfo", ["id"] = id })!["taille"]!.GetValue<int>());
        List<byte> lu = new();
        // Each request starts where the bytes received so far end, so the loop stops once all
        // 70000 bytes are back.
        while (lu.Count < doc.Length)
            lu.AddRange(Convert.FromBase64String(t.Demande(new() { ["op"] = "doclit", ["id"] = id, ["debut"] = lu.Count, ["longueur"] = 50000 })!["contenu"]!.GetValue<string>()));
        Assert.Equal(doc, lu.ToArray());
    }
}
