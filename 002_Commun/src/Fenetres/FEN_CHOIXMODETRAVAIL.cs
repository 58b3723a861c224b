/*
 * Collects a data server address and port for a given folder, checks them, and stores them in the
 * shared Globales values. When the address designates this PC, it installs the server locally. It
 * then updates the database and saves the connection only if that succeeds. The caller reads
 * DialogResult: OK after a successful connection, Cancel when closed from the menu, and Abort when
 * the user confirms quitting the application.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Permet de saisir les paramètres de connexion à un serveur de données.
/// </summary>
public class FenChoixModeTravail : FenetreTitre
{
	readonly string _nomDossier;
	readonly ChampSaisie TXT_ADRESSE_SERVEUR;
	readonly ChampSaisie TXT_NUM_PORT;
	readonly ChampSaisie TXT_NOM_BASE;

	/// <summary>
	/// depuisMenu only changes the Close button: true cancels at once, false asks for confirmation
	/// and returns Abort.
	/// </summary>
	public FenChoixModeTravail(string nomDossier, bool depuisMenu = false) : base("Paramètres de connexion au serveur",500,189,false) 
	{ 
		_nomDossier = nomDossier;
		StartPosition = FormStartPosition.CenterParent; 
		Libelle("Saisissez ici les paramètres du serveur de données à utiliser.", 13, 40, 474, 20, ContentAlignment.MiddleLeft, null, Color.Black); 
		TXT_ADRESSE_SERVEUR = new ChampSaisie { Name = "TXT_ADRESSE_SERVEUR", Libelle = "Adresse IP ou nom du serveur :", LargeurLibelle = 195, Location = new Point(13, 72), Size = new Size(366, 28) };
		TXT_NUM_PORT = new ChampSaisie { Name = "TXT_NUM_PORT", Libelle = "Port :", LargeurLibelle = 46, Location = new Point(386, 72), Size = new Size(104, 28) };
		TXT_NUM_PORT.Saisie.TextAlign = HorizontalAlignment.Right;
		TXT_NOM_BASE = new ChampSaisie { Name = "TXT_NOM_BASE", Libelle = "Nom de la Base de Données :", LargeurLibelle = 195, Location = new Point(13, 104), Size = new Size(366, 28) };
		TXT_NOM_BASE.Saisie.ReadOnly = true;
		foreach (ChampSaisie champ in new[] { TXT_ADRESSE_SERVEUR, TXT_NUM_PORT, TXT_NOM_BASE }) { Controls.Add(champ); }
		var BTN_Fermer = new BoutonCampinGest { Name="BTN_Fermer", Text = "Fermer", Location = new Point(168, 148), Size = new Size(80, 23)};
		var BTN_Valid = new BoutonCampinGest { Name="Valider", Text = "Valider", Location = new Point(255, 148), Size = new Size(78, 23), Principal = true };
		Controls.Add(BTN_Fermer); Controls.Add(BTN_Valid);
		BTN_Valid.Click += (s, e) => VérifieModeParamétrageCS();
		BTN_Fermer.Click += (s, e) => { if (depuisMenu) { DialogResult = DialogResult.Cancel; Close(); } else if (Outils.OuiNon("Etes-vous sûr de vouloir fermer l'application ?")) { DialogResult = DialogResult.Abort; Close(); } };
		AcceptButton = BTN_Valid;
		Load += (s, e) => Initialisation();
	}

	void Initialisation()
	{
		TXT_ADRESSE_SERVEUR.Valeur = Globales.gsAdresseServeur;
		// A stored port of 0 or less is shown as the default 3110.
		TXT_NUM_PORT.Valeur = Globales.gnPort > 0 ? Globales.gnPort.ToString() : 3110.ToString();
		TXT_NOM_BASE.Valeur = _nomDossier;
		TXT_ADRESSE_SERVEUR.Saisie.Focus();
	}

	/// <summary>
	/// Restores the normal cursor after a failed check and puts focus on the field to correct.
	/// </summary>
	void Reprise(ChampSaisie champ)
	{
		Cursor = Cursors.Default;
		champ.Saisie.Focus();
	}

	/// <summary>
	/// Order matters here. The globals are written before the install and connection calls so that
	/// those calls see the new values. The connection is recorded only after MetAJourBase succeeds.
	/// </summary>
	void VérifieModeParamétrageCS()
	{
		if (TXT_ADRESSE_SERVEUR.Valeur.Trim() == "")
		{
			Outils.Erreur("Vous devez saisir l'adresse IP ou le nom de la machine du serveur de données");
			Reprise(TXT_ADRESSE_SERVEUR); return;
		}
		var portLu = int.TryParse(TXT_NUM_PORT.Valeur.Trim(), out int port);
		if (!portLu  || port == 0)
		{
			Outils.Erreur("Vous devez saisir le numéro de port sur lequel le serveur de données est connecté");
			Reprise(TXT_NUM_PORT); return;
		}
		Globales.gsAdresseServeur = TXT_ADRESSE_SERVEUR.Valeur.Trim();
		Globales.gnPort = port;
		Globales.gsNomBase = _nomDossier;
		// An existing server-side base path is kept; only an empty one is derived from the folder
		// name.
		if (Globales.gsCheminBaseServeur == "") { Globales.gsCheminBaseServeur = Dossiers.BaseSurServeur(_nomDossier); }
		// Le serveur de données s'installe sur le PC serveur, celui que l'adresse désigne ; les autres postes s'y connectent seulement
		bool serveurIci = Fen_Demarrage.AdresseDeCePC(Globales.gsAdresseServeur);
		// Installation is tried only when the address is this PC and the server is not yet
		// installed; an empty string means no error. A failed install is reported, but the
		// connection attempt still goes ahead.
		string erreurs = serveurIci && !InstallationServeur.ServeurInstalle ? InstallationServeur.InstalleAvecAutorisation() : "";
		if (erreurs != "") Outils.Erreur("Le serveur de données n'a pas pu être installé sur ce PC." + Environment.NewLine + Environment.NewLine + erreurs);
		Dossiers.AppliqueConnexionClientServeur();
		Cursor = Cursors.WaitCursor;
		// Any exception here leaves the dialog open, with focus on the address and nothing saved.
		try { Bdd.MetAJourBase(); }
		catch (Exception ex) { Outils.Erreur("Impossible d'ouvrir la connexion" + Environment.NewLine + Environment.NewLine + "Il y a deux raisons possibles :" + Environment.NewLine + "1 - Vous avez fait une erreur en saisissant un des paramètres demandés" + Environment.NewLine + "2 - Vous n'avez pas les droits de création de base de données" + Environment.NewLine + Environment.NewLine + ex.Message); Reprise(TXT_ADRESSE_SERVEUR); return; }
		Cursor = Cursors.Default;
		Dossiers.EnregistreConnexionClientServeur(_nomDossier);
		// Only the PC the address designates records that it hosts the server for this folder.
		if (serveurIci) Dossiers.NoteServeurSurCePC(_nomDossier);
		DialogResult = DialogResult.OK;
		Close();
	}
}
