/*
 * Drives the real program windows end to end against a Firebird database. Each test builds a
 * folder and database with a unique name, opens windows and answers their modal dialogs through a
 * timer. It then checks database rows, the global session state and the message texts that were
 * recorded. Pilote is the core: it runs an action that blocks in a modal loop, and its timer ticks
 * inside that loop to answer the dialog on top. Dispose undoes what a test may leave behind, from
 * open main windows and transactions to the database file and the folder, so each test in the
 * shared collection starts from empty globals.
 */
using System.Data;
using System.Reflection;
using FirebirdSql.Data.FirebirdClient;
using Syncfusion.WinForms.DataGrid;
using Xunit;
using ZalriTix.Commun;
using ZalriTix.Fenetres;

namespace Tests;

/// <summary>
/// Le démarrage et la fenêtre principale, par les fenêtres du programme sous Xvfb : dossier, base, premier
/// collaborateur et connexion (J1), projets, lignes et Gantt (J6-J8), vue par collaborateur (J9), changements faits
/// sur un autre poste (J10), règles des fenêtres de paramétrage (J11-J16). Les fenêtres modales sont pilotées par une
/// minuterie ; les messages d'Outils (boîte de message de Mono) sont notés et reçoivent Oui.
/// </summary>
[Collection("Bdd")]
public class DemarrageTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and database
    /// name.
    /// </summary>
    private readonly string _nom = "TEST_DEM_" + Guid.NewGuid().ToString("N").Substring(0, 8);
    /// <summary>
    /// Holds the text of each message box that Pilote answered during this test, in the order they
    /// appeared, across all Pilote calls.
    /// </summary>
    private readonly List<string> _messages = new();

    public void Dispose()
    {
        // Any main window still open is closed and disposed before the database is touched, and
        // the folder global is emptied just before each Close.
        foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f is Fen_Demarrage).ToList()) { Globales.RepDossier = ""; f.Close(); f.Dispose(); }
        Bdd.TransactionAnnule();
        Bdd.FermeLecture();
        // Pooled connections would keep the database open, and clearing them lets the drop go
        // through. A failed drop, for example when the test never created a base, is ignored.
        FbConnection.ClearAllPools();
        try { FbConnection.DropDatabase(Bdd.ChaineConnexion()); } catch (FbException) { }
        // The session globals go back to embedded mode with no folder, base or user, which is the
        // state the next test expects.
        Bdd.BaseLocale = true;
        Globales.RepDossier = Globales.ModeFonctionnement = Globales.gsNomBase = "";
        Globales.gnUtilisateur = 0;
        // The folder may not exist if the test stopped before it was created.
        if (Directory.Exists(Dossiers.Rep(_nom))) Directory.Delete(Dossiers.Rep(_nom), true);
    }

    // ------------------------------------------------------------------ Pilotage des fenêtres

    /// <summary>
    /// Fait l'action ; à chaque tour de la minuterie, la dernière fenêtre modale ouverte passe à repond (hors du tour,
    /// pour qu'elle puisse en ouvrir d'autres), ou, si c'est une boîte de message, son texte est noté et elle reçoit Oui.
    /// </summary>
    private void Pilote(Action action, Action<Form>? repond = null)
    {
        // Message boxes already answered are remembered. Setting DialogResult closes a box only
        // when its modal loop next checks it, so the same box can be seen on several ticks.
        var vues = new HashSet<Form>();
        // A Windows Forms timer ticks only from the message loop, so ticks happen while the action
        // sits in ShowDialog or another modal loop. The using statement disposes the timer as soon
        // as the action returns.
        using var minuterie = new System.Windows.Forms.Timer { Interval = 100 };
        minuterie.Tick += (_, _) =>
        {
            // The last visible modal form is the innermost dialog, the one that is waiting for an
            // answer.
            Form? f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible && x.Modal);
            if (f == null) return;
            // Only Mono's message box has this private field, which holds its text. Any other form
            // is passed to repond on every tick until it closes, so the handlers are wrapped in
            // UneFois or check their own state.
            FieldInfo? texte = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            if (texte != null) { if (vues.Add(f)) { _messages.Add((string)texte.GetValue(f)!); f.DialogResult = DialogResult.Yes; } }
            else if (repond != null) f.BeginInvoke(new Action(() => repond(f)));
        };
        minuterie.Start();
        action();
    }

    /// <summary>Une seule fois par fenêtre de type T.</summary>
    private static Action<Form> UneFois<T>(Action<T> a) where T : Form
    {
        // The set is keyed by form instance, so a later window of the same type is handled again.
        var faites = new HashSet<Form>();
        return f => { if (f is T t && faites.Add(f)) a(t); };
    }

    /// <summary>Une fiche (projet, étape, groupe) : son nom, la première personne cochée, OK.</summary>
    private static Action<Form> Fiche(string nom) => UneFois<FicheSimple>(f =>
    {
        Cherche<ChampSaisie>(f).Valeur = nom;
        // The first checked list is the list of people. Checking its first item assigns the line
        // to the first person, who in these folders is the connected user and the only person.
        if (Tous(f).OfType<CheckedListBox>().FirstOrDefault() is { Visible: true, Items.Count: > 0 } qui) qui.SetItemChecked(0, true);
        Clique(f, "OK");
    });

    /// <summary>
    /// A depth-first walk of every nested control, with each control listed before its own
    /// children, so Cherche returns the outermost match in layout order.
    /// </summary>
    private static IEnumerable<Control> Tous(Control c) => c.Controls.Cast<Control>().SelectMany(x => Tous(x).Prepend(x));
    /// <summary>
    /// First throws when nothing matches, so a missing control fails the test at once.
    /// </summary>
    private static T Cherche<T>(Control c, Func<T, bool>? filtre = null) where T : Control => Tous(c).OfType<T>().First(x => filtre == null || filtre(x));
    private static void Clique(Control c, string texte) => Cherche<Button>(c, b => b.Text == texte).PerformClick();

    /// <summary>
    /// Searches only the drop-down items of the top-level menus, matched on the exact displayed
    /// text.
    /// </summary>
    private static void Menu(Form f, string texte) =>
        f.MainMenuStrip!.Items.Cast<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>()).First(m => m.Text == texte).PerformClick();

    /// <summary>Lève un événement de la fenêtre (le Gantt), comme le fait la souris.</summary>
    private static void Leve(object source, string evenement, params object[] arguments) =>
        ((Delegate)source.GetType().GetField(evenement, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(source)!).DynamicInvoke(arguments);

    private static void Attends(Func<bool> condition, int ms = 10000)
    {
        // Pumps the message loop every 20 ms so the window can load its data. On timeout it
        // returns without error, and the assertion that follows then fails.
        for (var t = DateTime.Now; !condition() && (DateTime.Now - t).TotalMilliseconds < ms;) { Application.DoEvents(); Thread.Sleep(20); }
    }

    // ------------------------------------------------------------------ Dossier et fenêtre principale

    /// <summary>Un dossier neuf (monoposte embarqué, ou client/serveur sur 127.0.0.1:3110), sa base à jour, et un superviseur connecté.</summary>
    private long Dossier(bool serveur = false)
    {
        // Creates the folder in mode CS (client/server) or MN (single-user embedded), then points
        // the globals at it before any database access.
        Dossiers.Cree(_nom, serveur ? "CS" : "MN");
        Globales.gsNomBase = _nom;
        Globales.RepDossier = Dossiers.Rep(_nom);
        Globales.ModeFonctionnement = serveur ? "CS" : "MN";
        Globales.DossierStocké = "";
        if (serveur)
        {
            Bdd.BaseLocale = false;
            Parametres.Serveur = "127.0.0.1";
            Parametres.Port = 3110;
            Parametres.Utilisateur = "SYSDBA";
            // A stored server password is used first. Otherwise the password is read from the
            // local Firebird password file: Substring(13) drops the 13-character ISC_PASSWORD=
            // prefix, and the surrounding quotes are trimmed.
            Parametres.MotDePasse = MotDePasseServeur.Lit() is { Length: > 0 } m ? m
                : File.ReadAllLines("/etc/firebird/4.0/SYSDBA.password").First(l => l.StartsWith("ISC_PASSWORD=")).Substring(13).Trim('"');
            Parametres.FichierBase = Dossiers.BaseSurServeur(_nom);
        }
        else Dossiers.ConnexionMonoposte(_nom);
        // Creates or upgrades the schema, so it needs the folder and connection settings set
        // above.
        Bdd.MetAJourBase();
        // The new person becomes the connected user, so the windows opened next run with that
        // person's rights.
        return Globales.gnUtilisateur = Personne("Jean Test");
    }

    /// <summary>
    /// Returns the generated PECLEUNIK key. A person with no groupware counts as Superviseur, as
    /// the J11 test relies on.
    /// </summary>
    private static long Personne(string nom, long? groupware = null) =>
        Bdd.AjouteId("PERSONNE", new() { ["NOMPRENOM"] = nom, ["INITIALES"] = "JT", ["IDGROUPWARE"] = groupware }, "PECLEUNIK");

    private static Fen_Demarrage Principale()
    {
        var f = new Fen_Demarrage();
        f.Show();
        // The window is shown without a modal loop, then the loop is pumped until the first combo
        // box, the project list, is bound.
        Attends(() => Cherche<ComboBox>(f).DataSource != null);
        return f;
    }

    /// <summary>
    /// Converts the single value a query returns. The names that Id looks up are unique within each
    /// test.
    /// </summary>
    private static long Nombre(string sql, params (string, object?)[] p) => Convert.ToInt64(Bdd.Valeur(sql, p));
    private static long Id(string nom) => Nombre("SELECT IDETAPE FROM ETAPE WHERE NOM = @N", ("@N", nom));
    private static DateTime Debut(long etape) => Convert.ToDateTime(Bdd.Valeur("SELECT DEBUT FROM ETAPE WHERE IDETAPE = @I", ("@I", etape)));

    // ------------------------------------------------------------------ J1

    [Fact]
    public void Creation_du_dossier_sa_base_le_premier_collaborateur_et_la_connexion()
    {
        // A static switch set before the window is built; it stays set for the tests that follow.
        Fen_ChoixSociete.SansOuvertureAutomatique = true;
        DialogResult choix = DialogResult.None;
        using (var selection = new Fen_ChoixSociete())
            Pilote(() => choix = selection.ShowDialog(), f =>
            {
                // The new-folder field is found by the prefix of its label. One handler serves
                // both the selection window and the mode window that Créer opens.
                UneFois<Fen_ChoixSociete>(c => { Cherche<ChampSaisie>(c, s => s.Libelle.StartsWith("Nouveau")).Valeur = _nom; Clique(c, "Créer"); })(f);
                UneFois<Fen_ModeFonctionnement>(m => Clique(m, "OK"))(f);    // monoposte, le choix proposé
            });
        Assert.Equal(DialogResult.OK, choix);
        Assert.Equal(("MN", Dossiers.Rep(_nom), _nom), (Globales.ModeFonctionnement, Globales.RepDossier, Globales.gsNomBase));
        Assert.True(Bdd.BaseLocale && Bdd.Embarque);
        // These are the steps that startup runs after the selection, done here by hand.
        Bdd.MetAJourBase();                                                     // comme Program.Main
        Dossiers.EcritVersion();
        Assert.Equal(1L, Nombre("SELECT MON$CRYPT_STATE FROM MON$DATABASE"));

        // Aucun collaborateur : la connexion fait créer le premier, puis choisir son mot de passe (deux fois).
        int essais = 0;
        // The same handler serves both logins and is called on every tick, so the empty-field
        // checks keep it from typing twice. essais counts password attempts across both logins.
        // The first login uses attempt 1 with "secret". The second login tries attempt 2 with
        // "faux", then attempt 3 with "secret" once the refused field is empty again. The cap of 3
        // stops any further typing.
        Action<Form> connexion = f =>
        {
            // With no collaborator yet, the login first asks for a name, and this creates the
            // first collaborator.
            UneFois<Fen_PersonneLogin>(p => { ((ChampSaisie)p.Controls.Find("SAI_NOMPRENOM", true)[0]).Valeur = "Claire Premier"; Clique(p, "OK"); })(f);
            if (f is not Fen_Login l) return;
            var confirme = (ChampSaisie)l.Controls.Find("ConfirmeCodedePasse", true)[0];
            // The confirmation field appears only when a password is being chosen for the first
            // time.
            if (confirme.Visible) { if (confirme.Valeur == "") { confirme.Valeur = "secret"; Clique(l, "Confirmer"); } }
            else if (((ChampSaisie)l.Controls.Find("CodedePasse", true)[0]) is { Valeur: "" } mdp && essais < 3)
            {
                mdp.Valeur = ++essais == 2 ? "faux" : "secret";                // 2e connexion : un mauvais mot de passe d'abord
                Clique(l, "Valider");
            }
        };
        DialogResult premiere = DialogResult.None, seconde = DialogResult.None;
        using (var l = new Fen_Login(false)) Pilote(() => premiere = l.ShowDialog(), connexion);
        long claire = Nombre("SELECT PECLEUNIK FROM PERSONNE WHERE UPPER(NOMPRENOM) = 'CLAIRE PREMIER'");
        Assert.Equal((DialogResult.OK, claire), (premiere, Globales.gnUtilisateur));
        // Only the hash of the password is stored, and it is compared here after trimming spaces.
        Assert.Equal(Demarrage.EmpreinteMotDePasse("secret"), Convert.ToString(Bdd.Valeur("SELECT LOGIN FROM PERSONNE"))!.Trim());

        // The user is cleared so that the second login has to set it again.
        Globales.gnUtilisateur = 0;
        using (var l = new Fen_Login(false)) Pilote(() => seconde = l.ShowDialog(), connexion);
        Assert.Equal((DialogResult.OK, claire), (seconde, Globales.gnUtilisateur));
        Assert.Contains(_messages, m => m.Contains("n'est pas correct"));
    }

    [Fact]
    public void La_connexion_n_ecrase_pas_le_mot_de_passe_d_un_autre_et_refuse_le_badge_d_un_desactive()
    {
        long jean = Dossier();
        // The first person gets a stored password hash, which must survive the whole test.
        Bdd.Execute("UPDATE PERSONNE SET LOGIN = @L WHERE PECLEUNIK = @P", ("@L", Demarrage.EmpreinteMotDePasse("secret")), ("@P", jean));
        Personne("Bob Nouveau");                                                        // pas encore de mot de passe
        // The badge B2 belongs to a person marked RESSOURCE = 1, and the login must refuse it.
        Bdd.Execute("UPDATE PERSONNE SET RESSOURCE = 1, CODEBARRE = 'B2' WHERE PECLEUNIK = @P", ("@P", Personne("Luc Parti")));
        Bdd.Execute("INSERT INTO SOCIETE (NOMSOCIETE, CHOIXLOGINPC) VALUES ('Essai', 3)");   // badge ou mot de passe
        // Nobody is connected yet, so the login window decides who the user is.
        Globales.gnUtilisateur = 0;
        DialogResult fin = DialogResult.None;
        using (var l = new Fen_Login(true))
            Pilote(() => fin = l.ShowDialog(), UneFois<Fen_Login>(f =>
            {
                // The badge box is private. The badge reader is imitated by setting the box's text
                // and calling the private Badge handler.
                var badge = (TextBox)typeof(Fen_Login).GetField("SAI_ChampCB", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f)!;
                badge.Text = "B2";
                typeof(Fen_Login).GetMethod("Badge", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(f, null);
                var qui = (ChampCombo)f.Controls.Find("USER", true)[0];
                qui.Valeur = "Bob Nouveau";
                ((ChampSaisie)f.Controls.Find("CodedePasse", true)[0]).Valeur = "x";
                Clique(f, "Valider");                                                   // premier mot de passe de Bob : à confirmer
                // The confirmation is then given with another user chosen. The checks below expect
                // it to be refused and that user's stored hash to stay unchanged.
                qui.Valeur = "Jean Test";                                               // puis un autre est choisi dans la liste
                ((ChampSaisie)f.Controls.Find("ConfirmeCodedePasse", true)[0]).Valeur = "x";
                Clique(f, "Confirmer");
                // If the refusal left the window open, cancelling closes it, so the dialog ends
                // with Cancel and no user.
                if (f.Visible) Clique(f, "Annuler");
            }));
        Assert.Equal((DialogResult.Cancel, 0L), (fin, Globales.gnUtilisateur));
        Assert.Contains(_messages, m => m.Contains("ne correspond à aucun utilisateur"));
        Assert.Contains(_messages, m => m.Contains("n'est pas correct"));
        Assert.Equal(Demarrage.EmpreinteMotDePasse("secret"), Convert.ToString(Bdd.Valeur("SELECT LOGIN FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", jean)))!.Trim());
    }

    // ------------------------------------------------------------------ J2

    [Fact]
    public void Un_poste_qui_rejoint_le_serveur_d_un_autre_PC_n_y_installe_rien()
    {
        Fen_ChoixSociete.SansOuvertureAutomatique = true;
        using (var selection = new Fen_ChoixSociete())
            Pilote(() => selection.ShowDialog(), f =>
            {
                UneFois<Fen_ChoixSociete>(c => { Cherche<ChampSaisie>(c, s => s.Libelle.StartsWith("Nouveau")).Valeur = _nom; Clique(c, "Créer"); })(f);
                UneFois<Fen_ModeFonctionnement>(m => { Cherche<RadioButton>(m, r => r.Text.StartsWith("Client")).Checked = true; Clique(m, "OK"); })(f);
                // Client mode with a server address other than this machine's. The connection
                // attempt fails, and Pilote answers its error box.
                UneFois<FenChoixModeTravail>(c => { Cherche<ChampSaisie>(c, s => s.Name == "TXT_ADRESSE_SERVEUR").Valeur = "127.0.0.2"; Clique(c, "Valider"); Clique(c, "Fermer"); })(f);
            });
        Assert.Equal("CS", Dossiers.Mode(_nom));
        Assert.False(Dossiers.ServeurSurCePC(_nom));                           // le serveur est celui de l'autre PC, seulement joint
        Assert.Contains(_messages, m => m.StartsWith("Impossible d'ouvrir la connexion"));
        // No message about installing a server may appear when a server is only joined.
        Assert.DoesNotContain(_messages, m => m.Contains("installé"));
    }

    // ------------------------------------------------------------------ J6 à J9

    [Fact]
    public void Projet_nouveau_puis_modifie_par_la_fenetre_principale()
    {
        Dossier();
        var fen = Principale();
        // The menu opens the project form modally, and Fiche names the project and confirms.
        Pilote(() => Menu(fen, "Nouveau projet..."), Fiche("Maison Test"));
        long projet = Nombre("SELECT IDPROJET FROM PROJET WHERE NOM = 'Maison Test'");
        Assert.Equal(projet, Convert.ToInt64(Cherche<ComboBox>(fen).SelectedValue));    // le nouveau projet est affiché
        // The same Fiche handler, applied to the form of the existing project, renames it.
        Pilote(() => Clique(fen, "Fiche du projet"), Fiche("Maison Leroy"));
        Assert.Equal("Maison Leroy", Convert.ToString(Bdd.Valeur("SELECT NOM FROM PROJET WHERE IDPROJET = @P", ("@P", projet))));
    }

    [Fact]
    public void Lignes_du_projet_etape_groupe_verrou_repli_et_suppression()
    {
        long moi = Dossier();
        // The project is inserted directly so that the main window has one to show.
        Bdd.AjouteId("PROJET", new() { ["NOM"] = "Maison", ["TERMINE"] = 0, ["DATECREATION"] = DateTime.Now }, "IDPROJET");
        var fen = Principale();
        var liste = Cherche<SfDataGrid>(fen);
        // Each button opens its form modally, and Fiche names the line and assigns it to the
        // connected user.
        Pilote(() => Clique(fen, "+ Groupe"), Fiche("Gros oeuvre"));
        Pilote(() => Clique(fen, "+ Étape"), Fiche("Fondations"));           // le groupe choisi la reçoit
        long groupe = Id("Gros oeuvre"), etape = Id("Fondations");
        Assert.Equal(groupe, Nombre("SELECT IDGROUPE FROM ETAPE WHERE IDETAPE = @I", ("@I", etape)));
        Assert.Equal(moi, Nombre("SELECT PECLEUNIK FROM ETAPE_PERSONNE WHERE IDETAPE = @I", ("@I", etape)));

        Clique(fen, "Verrouiller");                                           // la ligne choisie : la nouvelle étape
        Assert.Equal(1L, Nombre("SELECT VERROUILLEE FROM ETAPE WHERE IDETAPE = @I", ("@I", etape)));
        var menu = liste.ContextMenuStrip!;                                   // son menu propose alors de la déverrouiller
        // Runs the menu's Opening logic as a right-click would, because the menu items depend on
        // the selected row.
        typeof(ToolStripDropDown).GetMethod("OnOpening", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(menu, [new System.ComponentModel.CancelEventArgs()]);
        Assert.Contains(menu.Items.Cast<ToolStripItem>(), i => i.Text == "Déverrouiller");
        Clique(fen, "Tout replier");
        Assert.Single(((DataTable)liste.DataSource!).Rows);                  // le groupe seul
        Clique(fen, "Tout déplier");

        // Selects the group row. Deleting it asks for a confirmation that counts its lines; Pilote
        // answers Yes, and both the group and its step are removed.
        TablesSP.Selectionne(liste, "IDETAPE", groupe);
        Pilote(() => liste.ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == "Supprimer").PerformClick());
        Assert.Contains(_messages, m => m.Contains("et les 1 ligne(s) qu'il contient"));
        // Groups are also rows of ETAPE, which is why the count falls to zero.
        Assert.Equal(0L, Nombre("SELECT COUNT(*) FROM ETAPE"));
    }

    [Fact]
    public void Gantt_enchaine_deplace_avec_les_etapes_qui_suivent_et_supprime_le_lien()
    {
        Dossier();
        Bdd.AjouteId("PROJET", new() { ["NOM"] = "Maison", ["TERMINE"] = 0, ["DATECREATION"] = DateTime.Now }, "IDPROJET");
        var fen = Principale();
        Pilote(() => Clique(fen, "+ Étape"), Fiche("Fondations"));
        Pilote(() => Clique(fen, "+ Étape"), Fiche("Murs"));
        long a = Id("Fondations"), b = Id("Murs");
        var gantt = Cherche<GanttControl>(fen);

        // Raised as if a link had been drawn from the end of the first step to the second.
        Leve(gantt, "NouveauLien", a, b);                                     // tracé de la fin de A vers B
        Assert.Equal(1L, Nombre("SELECT COUNT(*) FROM ENCHAINEMENT WHERE IDAVANT = @A AND IDAPRES = @B", ("@A", a), ("@B", b)));
        DateTime debutA = Debut(a), debutB = Debut(b);
        Assert.True(debutB > debutA);                                         // B attend la fin de A

        // The move pushes A one week later, and the window that asks whether the following steps
        // move too is confirmed.
        Pilote(() => Leve(gantt, "Deplacement", a, debutA.AddDays(7), 480), UneFois<Fen_DeplacerAussi>(d => Clique(d, "Valider")));
        Assert.True(Debut(a) > debutA && Debut(b) > Debut(a));                // B a suivi A

        // Removes the link, and Pilote answers the confirmation.
        Pilote(() => Leve(gantt, "SupprimeLien", new CalculProjet.Enchainement(a, b)));
        Assert.Equal(0L, Nombre("SELECT COUNT(*) FROM ENCHAINEMENT"));
    }

    [Fact]
    public void Vue_par_collaborateur_montre_ses_etapes_de_tous_les_projets()
    {
        long moi = Dossier();
        var fen = Principale();
        // Creates two projects, each with one step assigned to the only person, so that person has
        // both steps at the same hours.
        Pilote(() => Menu(fen, "Nouveau projet..."), Fiche("Maison A"));
        Pilote(() => Clique(fen, "+ Étape"), Fiche("Toiture"));
        Pilote(() => Menu(fen, "Nouveau projet..."), Fiche("Maison B"));
        Pilote(() => Clique(fen, "+ Étape"), Fiche("Plomberie"));

        bool vue = false;
        Pilote(() => Clique(fen, "Par collaborateur"), UneFois<Fen_VueIntervenants>(v => { vue = true; v.Close(); }));
        // Loads the same data the window shows, without opening the window.
        var (qui, barres, _) = Fen_VueIntervenants.ChargeDonnees(false);
        Assert.True(vue);
        Assert.Equal(moi, Assert.Single(qui).Id);
        Assert.Equal(new[] { "Plomberie", "Toiture" }, barres.Where(x => x.Intervenant == moi).Select(x => x.NomEtape).OrderBy(n => n));
        Assert.All(barres, x => Assert.NotEqual("", x.Conflit));              // même personne, mêmes heures
    }

    // ------------------------------------------------------------------ J10

    [Fact]
    public void Un_changement_fait_sur_un_autre_poste_apparait_a_la_relecture()
    {
        // Client/server mode, so that a second connection can write to the same base while the
        // window is open.
        Dossier(serveur: true);
        var fen = Principale();
        using (var autre = new FbConnection(Bdd.ChaineConnexion()))                // l'autre poste, sa propre connexion
        {
            autre.Open();
            using var cmd = new FbCommand("INSERT INTO PROJET (NOM, TERMINE, DATECREATION) VALUES ('Projet d''ailleurs', 0, CURRENT_TIMESTAMP)", autre);
            cmd.ExecuteNonQuery();
        }
        var projets = Cherche<ComboBox>(fen);
        // The test does nothing here: the window must reload on its own within the ten seconds of
        // Attends.
        Attends(() => ((DataTable)projets.DataSource!).Rows.Count == 1);
        Assert.Equal("Projet d'ailleurs", Convert.ToString(((DataTable)projets.DataSource!).Rows[0]["NOM"]));
    }

    // ------------------------------------------------------------------ J11 à J16

    [Fact]
    public void Le_dernier_superviseur_ne_se_supprime_pas()
    {
        long superviseur = Dossier();
        // A groupware with only the project right. Its member becomes the connected user, which
        // leaves the first person, who has no groupware, as the only Superviseur.
        long gw = Bdd.AjouteId("GROUPWARE", new() { ["NOMGROUPWARE"] = "Chef", ["CM_PROJET"] = 1 }, "IDGROUPWARE");
        Globales.gnUtilisateur = Personne("Paul Chef", gw);
        using var t = new Fen_PersonneTableau();
        Pilote(() => t.ShowDialog(), UneFois<Fen_PersonneTableau>(f =>
        {
            var table = Cherche<SfDataGrid>(f);
            TablesSP.Selectionne(table, "PECLEUNIK", superviseur);
            // The delete is refused with a message, and the person's row stays.
            table.ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == "Supprimer").PerformClick();
            f.Close();
        }));
        Assert.Contains(_messages, m => m.Contains("dernier \"Superviseur\""));
        Assert.Equal(1L, Nombre("SELECT COUNT(*) FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", superviseur)));

        // Supprimer le groupware de Paul le rend Superviseur : la question le dit avant.
        using var g = new Fen_GroupwareTableau();
        Pilote(() => g.ShowDialog(), UneFois<Fen_GroupwareTableau>(f =>
        {
            // Deleting the groupware asks first and warns how many members would become
            // Superviseur.
            TablesSP.Selectionne(Cherche<SfDataGrid>(f), "IDGROUPWARE", gw);
            Cherche<SfDataGrid>(f).ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == "Supprimer").PerformClick();
            f.Close();
        }));
        Assert.Contains(_messages, m => m.Contains("1 collaborateur(s) de ce groupware deviendront \"Superviseur\""));
    }

    [Fact]
    public void Les_droits_du_groupware_sont_appliques_dans_la_fenetre_principale()
    {
        Dossier();
        // A groupware with no right set, and the connected user belongs to it.
        long gw = Bdd.AjouteId("GROUPWARE", new() { ["NOMGROUPWARE"] = "Lecture" }, "IDGROUPWARE");
        Globales.gnUtilisateur = Personne("Paul Lecteur", gw);
        Bdd.AjouteId("PROJET", new() { ["NOM"] = "Maison", ["TERMINE"] = 0, ["DATECREATION"] = DateTime.Now }, "IDPROJET");
        var fen = Principale();
        bool fiche = false;
        // Records whether a step form or a collaborator window ever opened; each attempt should
        // only show a rights message.
        Pilote(() => Clique(fen, "+ Étape"), f => fiche |= f is Fiche_Etape);
        Pilote(() => Menu(fen, "Collaborateurs..."), f => fiche |= f is Fen_PersonneTableau);
        Assert.False(fiche);
        Assert.Equal(2, _messages.Count(m => m.StartsWith("Vous n'avez pas les droits")));
        Assert.Equal(0L, Nombre("SELECT COUNT(*) FROM ETAPE"));
    }

    [Fact]
    public void Des_horaires_sans_jour_travaille_sont_refuses()
    {
        Dossier();
        // Takes a snapshot of the company-wide hours, those not tied to a person, to compare
        // before and after.
        string Horaires() => string.Join(";", Bdd.Requete("SELECT JOUR, DEBUT, FIN FROM HORAIRE WHERE PECLEUNIK IS NULL ORDER BY JOUR, DEBUT")
            .Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray)));
        string avant = Horaires();
        bool modifie = true;
        int tour = 0;
        Pilote(() => modifie = Fen_HorairesFermetures.Ouvre(null!), f =>
        {
            if (f is not Fen_HorairesFermetures h) return;
            // The first call unchecks every day and confirms. Once the refusal message is
            // answered, the window is seen again and cancelled, so Ouvre reports no change.
            if (tour++ > 0) { Clique(h, "Annuler"); return; }
            // The day check boxes are the labelled ones in the hours grid, and unlabelled boxes
            // are left alone.
            foreach (CheckBox jour in Tous(Cherche<GrilleHoraires>(h)).OfType<CheckBox>().Where(c => c.Text != "")) jour.Checked = false;
            Clique(h, "OK");
        });
        Assert.False(modifie);
        Assert.Contains("Cochez au moins un jour travaillé.", _messages);
        Assert.Equal(avant, Horaires());
        // Makes sure the comparison is made against real default hours and not between two empty
        // snapshots.
        Assert.NotEqual("", avant);
    }
}
