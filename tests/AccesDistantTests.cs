using System.Net;
using System.Text;
using RelaisBelvidex;
using ZalriTix.Commun;
using Xunit;

namespace Tests;

/// <summary>
/// Accès à distance sur la boucle locale, avec le service de licence de la collection (port 3115, RelaisPC) : le relais
/// (stand-in) tourne dans le test, et un dossier client/serveur dont ce PC est le serveur a sa base sur 127.0.0.1:3110.
/// </summary>
public sealed class AccesDistantFixture : IDisposable
{
    public const string Cle = "ABCDE-FGHJK-LMNPQ-RSTUV";
    public readonly ServeurRelais Relais = new(IPAddress.Loopback, 0, 0);
    /// <summary>
    /// Six upper-case hex characters from a new GUID give each run its own folder, e.g.
    /// TESTDISTANT3F9A0C.
    /// </summary>
    public readonly string Dossier = "TESTDISTANT" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
    /// <summary>
    /// Kept so Dispose can put the variable back as it was, including unset when this is null.
    /// </summary>
    private readonly string? _relaisAvant = Environment.GetEnvironmentVariable("SOFTYGEST_RELAIS");
    private readonly string _cle = Path.Combine(Dossiers.RepDonneesCommun, "CleDistance.dat");
    /// <summary>
    /// Null means no key file existed before, so Dispose deletes the file instead of rewriting it.
    /// </summary>
    private readonly byte[]? _cleAvant;

    public AccesDistantFixture()
    {
        Relais.Demarre();
        // Read from PortTcp after Demarre, so the address is built only once the relay has
        // started.
        Environment.SetEnvironmentVariable("SOFTYGEST_RELAIS", "127.0.0.1:" + Relais.PortTcp);
        _cleAvant = File.Exists(_cle) ? File.ReadAllBytes(_cle) : null;
        // File.Delete does nothing when the file is absent, so this holds whether or not a key was
        // saved.
        File.Delete(_cle);                                     // aucune clé d'accès distant
        Dossiers.Cree(Dossier, "CS");
        Dossiers.NoteServeurSurCePC(Dossier);
        (Globales.gsNomBase, Globales.gsAdresseServeur, Globales.gnPort) = (Dossier, "127.0.0.1", 3110);
        Globales.gsCheminBaseServeur = Dossiers.BaseSurServeur(Dossier);
        Dossiers.EnregistreConnexionClientServeur(Dossier);
        Bdd.BaseLocale = false;
        (Parametres.Serveur, Parametres.Port, Parametres.Utilisateur) = ("127.0.0.1", 3110, "SYSDBA");
        Parametres.MotDePasse = MotDePasseServeur.Lit();
        Parametres.FichierBase = Globales.gsCheminBaseServeur;
        // The tables must exist before Telephones and RelaisPC read them below.
        Bdd.MetAJourBase();
        Telephones.DistanceDossier = true;
        // Le service relit l'accès à distance : sans clé, le relais refuse ce PC
        Attend(() => { RelaisPC.Relit(); return RelaisPC.Etat.StartsWith(RelaisPC.EtatErreur); });
    }

    /// <summary>Clé d'accès distant valable (appel du test), accès à distance coché : ce PC est relié au relais.</summary>
    public void Relie()
    {
        Telephones.DistanceDossier = true;
        Relais.AccepteCle(Cle, "20991231");
        // The key is tested only when the PC is not already active, so repeated calls from several
        // tests skip that call.
        if (RelaisPC.Etat != RelaisPC.EtatActif)
            Assert.True(RelaisPC.TesteCle(Cle).Ok);
        Attend(() => RelaisPC.Etat == RelaisPC.EtatActif);
    }

    public static void Attend(Func<bool> condition)
    {
        // Polls at most 200 times, 100 ms apart (about 20 s). The final check passes a condition
        // that turns true on the last try, and fails the test on timeout.
        for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(100);
        Assert.True(condition());
    }

    public void Dispose()
    {
        // Remote access is stopped and RelaisPC reread before the relay itself is disposed.
        AccesDistant.Arrete();
        Telephones.DistanceDossier = false;
        RelaisPC.Relit();
        Relais.Dispose();
        Environment.SetEnvironmentVariable("SOFTYGEST_RELAIS", _relaisAvant);
        // Pools are cleared first so no pooled connection stays attached when the database is
        // dropped.
        FirebirdSql.Data.FirebirdClient.FbConnection.ClearAllPools();
        Bdd.FermeLecture();
        try { FirebirdSql.Data.FirebirdClient.FbConnection.DropDatabase(Bdd.ChaineConnexion()); } catch (Exception) { }
        try { Directory.Delete(Dossiers.Rep(Dossier), true); } catch (Exception) { }
        Bdd.BaseLocale = true;
        Globales.gsAdresseServeur = "";
        if (_cleAvant == null) File.Delete(_cle);
        else File.WriteAllBytes(_cle, _cleAvant);
    }
}

/// <summary>
/// Shares the collection named by CollectionServiceLicence.Nom with the other tests that use the
/// licence service.
/// </summary>
[Collection(CollectionServiceLicence.Nom)]
public sealed class AccesDistantTests : IClassFixture<AccesDistantFixture>
{
    private readonly AccesDistantFixture F;
    public AccesDistantTests(AccesDistantFixture f) => F = f;

    /// <summary>La demande d'appairage d'un appareil, telle que l'application l'envoie, et la réponse du PC serveur.</summary>
    private static string Appaire(string code, bool parRelais = false)
    {
        string id = ProtocoleTelephone.NouvelAlea(), alea = ProtocoleTelephone.NouvelAlea();
        string nom = ProtocoleTelephone.NomVersReseau("Téléphone de test");
        // The proof covers the name after a round trip through NomDepuisReseau, as the phone
        // client builds it.
        string preuve = ProtocoleTelephone.Preuve(ProtocoleTelephone.CleAppairage(code, alea), id, ProtocoleTelephone.NomDepuisReseau(nom));
        using MemoryStream s = new();
        // RepondAppairage writes its reply to the stream, which is decoded as UTF-8 and trimmed
        // for comparison.
        Telephones.RepondAppairage(s, id + " " + alea + " " + nom + " " + preuve, parRelais);
        return Encoding.UTF8.GetString(s.ToArray()).Trim();
    }

    [Fact]
    public void AppaireCePC_EnregistreLaCleEtUseLeCode()
    {
        Telephones.DistanceDossier = true;
        Assert.Contains("autorisé", AccesDistant.AppaireCePC());
        var idn = AccesDistant.Identite(F.Dossier)!.Value;
        var l = Bdd.LitRecherchePremier("TELEPHONE", "CODETEL", idn.Id)!;
        Assert.Equal(BitConverter.ToString(idn.Cle).Replace("-", ""), l["CLE"].ToString());
        Assert.Equal("", l["CODEAPPAIRAGE"].ToString());
        Assert.Equal(RelaisPC.IdRelais, idn.IdRelais);
    }

    [Fact]
    public void Appairage_CodeFauxExpireOuDejaServiRefuse()
    {
        var (id, code) = Telephones.CreeCode();
        Assert.Equal("REFUS", Appaire(ProtocoleTelephone.NouveauCode()));
        Assert.NotEqual("REFUS", Appaire(code));
        Assert.Equal("REFUS", Appaire(code));                  // le code ne sert qu'une fois
        var (id2, code2) = Telephones.CreeCode();
        // Moving DATECODE six minutes into the past makes this fresh code count as expired.
        Bdd.Execute("UPDATE TELEPHONE SET DATECODE = @D WHERE IDTELEPHONE = @I", ("@D", DateTime.Now.AddMinutes(-6)), ("@I", id2));
        Assert.Equal("REFUS", Appaire(code2));
    }

    [Fact]
    public void AccesDistantDecoche_RefuseNONDISTANT()
    {
        var (_, code) = Telephones.CreeCode();
        Telephones.DistanceDossier = false;
        try
        {
            // With remote access off, a request that came by the relay gets NonDistant instead of
            // REFUS.
            Assert.Equal(ProtocoleTelephone.NonDistant, Appaire(code, parRelais: true));
            Assert.NotEqual("REFUS", Appaire(code));           // le refus n'a pas usé le code
            // Picks the first phone row that has a key, so the device just paired.
            string idTel = Convert.ToString(Bdd.Valeur("SELECT FIRST 1 CODETEL FROM TELEPHONE WHERE CLE <> ''"))!.Trim();
            Assert.Null(Telephones.CleDistance(idTel));          // le tunnel ne trouve pas sa clé
        }
        finally { Telephones.DistanceDossier = true; }
    }

    /// <summary>Ce PC portable, autorisé, ouvre le dossier hors du bureau : son serveur (bureau.invalid) ne répond pas, on passe par le relais.</summary>
    private void ADistance(Action action)
    {
        F.Relie();
        // Pairs this PC only when no identity is stored or its relay id is not 32 characters long.
        if (AccesDistant.Identite(F.Dossier)?.IdRelais is not { Length: 32 })
            AccesDistant.AppaireCePC();
        var idn = AccesDistant.Identite(F.Dossier)!.Value;
        TunnelTelephone.OuvreDepuisTelephone(idn.IdRelais, idn.Id, idn.Cle, 'L').Tuyau.Dispose();   // sinon Choisit afficherait l'erreur
        AccesDistant.Choisit(F.Dossier, "bureau.invalid", 3110);
        // Points Bdd at the unreachable host too, so its connections must go through the tunnel.
        Parametres.Serveur = "bureau.invalid";
        try
        {
            Assert.True(AccesDistant.Actif);
            action();
        }
        finally
        {
            AccesDistant.Arrete();
            Parametres.Serveur = "127.0.0.1";
            // Cleared so later tests do not reuse connections opened through the now-stopped
            // tunnel.
            FirebirdSql.Data.FirebirdClient.FbConnection.ClearAllPools();
        }
    }

    [Fact]
    public void RequeteParLeTunnel()
    {
        ADistance(() =>
        {
            Assert.Equal("127.0.0.1", AccesDistant.Cible("bureau.invalid", 3110).Hote);
            Assert.Equal(1, Convert.ToInt32(Bdd.Valeur("SELECT FIRST 1 DISTANCE FROM PARAMTEL")));
            // MON$REMOTE_PROCESS shows this connection was opened by the program name AccesDistant
            // uses for the tunnel.
            Assert.Equal(AccesDistant.NomProgramme, Convert.ToString(Bdd.Valeur(
                "SELECT MON$REMOTE_PROCESS FROM MON$ATTACHMENTS WHERE MON$ATTACHMENT_ID = CURRENT_CONNECTION")));
        });
    }

    [Fact]
    public void DocumentParLeTunnel()
    {
        long projet = Bdd.AjouteId("PROJET", new() { ["NOM"] = "Projet distant" }, "IDPROJET");
        // 200 000 'x' plus "fin" makes 200 003 bytes, so the comparison also checks that the tail
        // survives the round trip.
        byte[] contenu = Encoding.UTF8.GetBytes(new string('x', 200000) + "fin");
        ADistance(() =>
        {
            long id = DocumentsDistants.Envoie(AccesDistant.FluxDocuments, projet, 0, 0, 0, "note.txt", contenu);
            var (nom, lu) = DocumentsDistants.Lit(AccesDistant.FluxDocuments, id);
            Assert.Equal("note.txt", nom);
            Assert.Equal(contenu, lu);
        });
    }

    [Fact]
    public void SansCleValable_LeRelaisRefuse()
    {
        F.Relie();
        Assert.Equal((false, "clé d'accès distant inconnue"), RelaisPC.TesteCle("ZZZZZ-ZZZZZ-ZZZZZ-ZZZZZ"));
        // A key date in the past: the relay drops this PC, and InfoCleRelais reports it as
        // expired.
        F.Relais.AccepteCle(AccesDistantFixture.Cle, "20000101");        // fin du contrat de maintenance
        try
        {
            AccesDistantFixture.Attend(() => RelaisPC.Etat.StartsWith(RelaisPC.EtatErreur));
            Assert.Equal("REFUS|clé d'accès distant expirée depuis le 01/01/2000 (contrat de maintenance)", ServiceLicence.InfoCleRelais("127.0.0.1"));
            // Without a stored identity, a new random id still lets the tunnel attempt be made and
            // refused.
            var idn = AccesDistant.Identite(F.Dossier) ?? (ProtocoleTelephone.NouvelAlea(), new byte[32], RelaisPC.IdRelais);
            var e = Assert.ThrowsAny<IOException>(() => TunnelTelephone.OuvreDepuisTelephone(idn.IdRelais, idn.Id, idn.Cle, 'F'));
            Assert.Contains("n'est pas relié au relais", e.Message);
        }
        finally { F.Relie(); }
    }
}
