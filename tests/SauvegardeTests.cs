using System.IO.Compression;
using System.Reflection;
using FirebirdSql.Data.FirebirdClient;
using Xunit;
using ZalriTix.Commun;
using ZalriTix.Fenetres;

namespace Tests;

/// <summary>Les tests de sauvegarde passent seuls : ils changent les globales et la base ouverte, et la restauration
/// finit par fermer le programme.</summary>
[CollectionDefinition(Nom, DisableParallelization = true)]
public class CollectionSauvegarde
{
    public const string Nom = "Sauvegarde";
}

/// <summary>
/// Sauvegarde et restauration (J20–J22) par les fenêtres et SauvegardeAuto comme le programme les appelle,
/// sur un dossier avec des données : monoposte en Firebird embarqué, client/serveur sur le serveur 127.0.0.1:3110.
/// </summary>
[Collection(CollectionSauvegarde.Nom)]
public class SauvegardeTests : IDisposable
{
    private readonly string _nom = "TEST_SAUVE_" + Guid.NewGuid().ToString("N").Substring(0, 8);
    private const string Conges = "INSERT INTO FERMETURE (DU, AU, LIBELLE) VALUES ('2025-08-01', '2025-08-15', 'Congés')";
    private static int NbConges() => Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM FERMETURE WHERE LIBELLE = 'Congés'"));

    /// <summary>Ouvre un nouveau dossier comme le démarrage, avec sa base à jour, une période de fermeture et un ini.</summary>
    private string OuvreDossier(string mode)
    {
        Dossiers.Cree(_nom, mode);
        Globales.gsNomBase = _nom;
        Globales.RepDossier = Dossiers.Rep(_nom);
        Globales.ModeFonctionnement = mode;
        Dossiers.ConnexionMonoposte(_nom);
        if (mode == "CS")
        {
            Bdd.BaseLocale = false;       // Dossiers.AppliqueConnexionClientServeur, avec le mot de passe du serveur de ce poste
            Parametres.Serveur = "127.0.0.1";
            Parametres.Port = 3110;
            Parametres.Utilisateur = "SYSDBA";
            // Substring(13) skips "ISC_PASSWORD=", which is 13 characters, and the surrounding
            // quotes are trimmed.
            Parametres.MotDePasse = MotDePasseServeur.Lit() is { Length: > 0 } m ? m        // celui de /installserveur, ou celui de Debian
                : File.ReadAllLines("/etc/firebird/4.0/SYSDBA.password").First(l => l.StartsWith("ISC_PASSWORD=")).Substring(13).Trim('"');
        }
        Bdd.MetAJourBase();
        // This single closure row is what the restore must bring back, checked as a count of 1.
        Bdd.Execute(Conges);
        Outils.IniEcrit("ECRAN", "ZOOM", "3", Path.Combine(Globales.RepDossier, "ECRAN.INI"));
        return Globales.RepDossier;
    }

    public void Dispose()
    {
        // The theory tests never create the folder, so there is nothing to remove.
        if (!Dossiers.Existe(_nom)) return;
        Bdd.FermeLecture();
        // Pools are cleared before the drop, since a pooled connection keeps the database open.
        FbConnection.ClearAllPools();
        try { FbConnection.DropDatabase(Bdd.ChaineConnexion()); } catch (FbException) { }
        Bdd.BaseLocale = true;
        Globales.ModeFonctionnement = Globales.RepDossier = "";
        Globales.gbActivé = false;
        if (Directory.Exists(Dossiers.Rep(_nom))) Directory.Delete(Dossiers.Rep(_nom), true);
    }

    /// <summary>Fait l'action en répondant aux messages qu'elle ouvre (Oui aux questions) ; rend leurs textes.</summary>
    private static List<string> Messages(Action action)
    {
        var textes = new List<string>();
        var vus = new HashSet<Form>();
        // A modal dialog blocks action(). This WinForms timer still ticks every 100 ms inside the
        // dialog's loop, and answers it.
        using var minuterie = new System.Windows.Forms.Timer { Interval = 100 };
        minuterie.Tick += (_, _) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                var texte = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);   // MessageBox de Mono
                // This skips forms that are not modal, forms that are not messages, and forms
                // already answered. Since vus.Add fails the second time, each text is recorded
                // once.
                if (!f.Modal || (texte == null && f.GetType() != typeof(Form)) || !vus.Add(f)) continue;           // Form simple : Outils.InfoDelai
                textes.Add(texte != null ? (string)texte.GetValue(f) : string.Join(" ", f.Controls.OfType<Label>().Select(l => l.Text)));
                // Questions get Yes. Plain forms have only OK.
                f.DialogResult = texte != null ? DialogResult.Yes : DialogResult.OK;
            }
        };
        minuterie.Start();
        action();
        // Pending events are pumped so that the last answered dialogs actually close.
        Application.DoEvents();
        return textes;
    }

    private static void Clique(Form f, string bouton = "BTN_OK")
    {
        // The form is shown first, because PerformClick raises Click only on a button that can be
        // selected.
        f.Show();
        ((Button)f.Controls.Find(bouton, true)[0]).PerformClick();
    }

    /// <summary>Restaure le fichier par la fenêtre ; <paramref name="fin"/> : Abort si elle demande la fermeture du programme.</summary>
    private static List<string> Restaure(string fichier, DialogResult fin) => Messages(() =>
    {
        using var f = new FEN_Restaure();
        ((ChampSaisie)f.Controls.Find("SAI_FIC", true)[0]).Valeur = fichier;
        Clique(f);
        Assert.Equal(fin, f.DialogResult);
    });

    [Fact]
    public void Sauvegarde_du_menu_puis_restauration_ramene_la_ligne_effacee_et_les_ini()
    {
        string rep = OuvreDossier("MN");
        string cible = Directory.CreateDirectory(Path.Combine(rep, "sauvegardes")).FullName;
        Outils.IniEcrit("SAUVEGARDE", "REPERTOIRE", cible, Path.Combine(rep, "SAUVEGARDE.INI"));

        Messages(() => { using var f = new FEN_Sauvegarde(); Clique(f); });

        string zip = Directory.GetFiles(cible, "*.zip").Single();
        Assert.StartsWith("SelviVia Projet-" + Globales.gsNomBase + "-", Path.GetFileName(zip));
        using (var archive = ZipFile.OpenRead(zip))
        {
            Assert.True(archive.Entries.Single(e => e.FullName.EndsWith(".fbk")).Length > 0);
            Assert.Contains(archive.Entries, e => e.Name.Equals("ECRAN.INI", StringComparison.OrdinalIgnoreCase));
        }
        // The backup writes today's date to SAUVEGARDE.INI as yyyyMMdd.
        Assert.Equal(DateTime.Today.ToString("yyyyMMdd"), Outils.IniLit("SAUVEGARDE", "DATE", "", Path.Combine(rep, "SAUVEGARDE.INI")));

        // These changes come after the backup, so the restore must undo both the deleted row and
        // the zoom.
        Bdd.Execute("DELETE FROM FERMETURE");
        Outils.IniEcrit("ECRAN", "ZOOM", "1", Path.Combine(rep, "ECRAN.INI"));
        var messages = Restaure(zip, DialogResult.Abort);      // le programme se ferme ensuite (Fen_Demarrage)

        Assert.Contains(messages, m => m.Contains("restauration des données s'est bien déroulée"));
        Assert.Equal(1, NbConges());
        Assert.Equal("3", Outils.IniLit("ECRAN", "ZOOM", "", Path.Combine(rep, "ECRAN.INI")));
    }

    [Fact]
    public void Une_sauvegarde_tronquee_fait_echouer_la_restauration_au_lieu_de_l_attendre_sans_fin()
    {
        OuvreDossier("MN");
        var flux = new MemoryStream();
        ServiceFirebird.Sauvegarde(Bdd.ChaineConnexion(), flux);
        // The stream is halved to truncate the backup. The 60 s bound turns a hang into a failure,
        // because a timed-out Wait returns without throwing.
        flux.SetLength(flux.Length / 2);
        flux.Position = 0;
        var cible = new FbConnectionStringBuilder(Bdd.ChaineConnexion());
        // The restore goes next to the open database under another name, so the source stays
        // untouched.
        cible.Database = Path.Combine(Path.GetDirectoryName(cible.Database)!, "TRONQUEE.FDB");
        var restauration = Task.Run(() => ServiceFirebird.Restaure(cible.ToString(), flux, (int)FirebirdSql.Data.Services.FbRestoreFlags.Create));
        try { Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(() => restauration.Wait(60000)).InnerException); }
        finally { try { FbConnection.DropDatabase(cible.ToString()); } catch (FbException) { } }
    }

    [Theory]
    [InlineData("SelviVia Projet-AUTREDOSSIER-2.0.6.0-20250101.zip", "pas une bonne sauvegarde")]
    [InlineData("SelviVia Projet-{0}-99.0.0.0-20250101.zip", "version plus récente")]
    public void Restauration_refuse_un_autre_dossier_et_une_version_plus_recente(string nom, string refus)
    {
        Globales.gsNomBase = _nom;
        // The files do not exist, so the refusal can come only from the name: a different folder,
        // or a newer version.
        var messages = Restaure(Path.Combine(Path.GetTempPath(), string.Format(nom, Globales.gsNomBase)), DialogResult.None);
        Assert.Contains(refus, Assert.Single(messages));     // refusé avant la question de confirmation
    }

    [Fact]
    public void Sauvegarde_auto_a_la_fermeture_une_fois_quand_due_pas_sous_reservation()
    {
        string reseau = Directory.CreateDirectory(Path.Combine(OuvreDossier("CS"), "reseau")).FullName;
        Globales.gbActivé = true;       // version activée (la sauvegarde automatique ne concerne pas la démo)
        SauvegardeAuto.Enregistre(reseau, 10);

        // A reservation one hour old is respected. One three hours old is treated as abandoned.
        Bdd.Execute("UPDATE PARAMDOSSIER SET SAUVEENCOURS = DATEADD(-1 HOUR TO CURRENT_TIMESTAMP)");   // un autre poste sauvegarde
        SauvegardeAuto.Fermeture(null);
        Assert.Empty(Directory.GetFiles(reseau));
        Assert.Null(SauvegardeAuto.Derniere());

        Bdd.Execute("UPDATE PARAMDOSSIER SET SAUVEENCOURS = DATEADD(-3 HOUR TO CURRENT_TIMESTAMP)");   // réservation abandonnée
        SauvegardeAuto.Fermeture(null);
        string zip = Directory.GetFiles(reseau, "*.zip").Single();
        using (var archive = ZipFile.OpenRead(zip)) Assert.True(archive.Entries.Single(e => e.FullName.EndsWith(".fbk")).Length > 0);
        var derniere = SauvegardeAuto.Derniere();
        Assert.Equal((DateTime.Today, Environment.MachineName), (derniere.Value.Date.Date, derniere.Value.Poste));

        File.Delete(zip);
        // Deleting the zip does not make a backup due again on the same day.
        SauvegardeAuto.Fermeture(null);     // sauvegarde du jour : plus due
        Assert.Empty(Directory.GetFiles(reseau));
    }
}
