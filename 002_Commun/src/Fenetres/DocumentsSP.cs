using System.Data;
using System.Diagnostics;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Documents partagés d'un projet ou d'une étape.<br/>
/// Les fichiers sont stockés dans la base elle-même (table DOCUMENT) pour être partagés ;
/// leur empreinte permet de savoir s'ils changent. Ils sont copiés dans un dossier
/// temporaire quand on les ouvre.
/// </summary>
internal static class DocumentsSP
{
	/// <summary>Taille maximale acceptée : 50 Mo.</summary>
	public const long TailleMaxi = 52428800;

	/// <summary>
	/// Dossier temporaire d'un document.<br/>
	/// Le PC de chacun — plusieurs postes peuvent l'utiliser en même temps.
	/// </summary>
	internal static string DossierTemporaire(long id)
	{
		// One folder per document id, so two documents with the same file name never overwrite
		// each other's copy.
		return Path.Combine(Path.GetTempPath(), "SOFTYGESTPROJET2", "Documents", id.ToString());
	}

	public static DataTable Liste(long idProjet, long idEtape)
	{
		var dt = Bdd.Requete(
			"SELECT D.IDDOCUMENT, D.IDPROJET, D.IDETAPE, D.NOMFICHIER, D.TAILLE, D.AJOUTPAR, " +
			"D.DATEAJOUT, D.DATEMODIF, A.NOMPRENOM AS AJOUTPARNOM, M.NOMPRENOM AS MODIFPARNOM, " +
			"T.NOM AS RDVLIB " +
			"FROM DOCUMENT D LEFT JOIN PERSONNE A ON A.PECLEUNIK = D.AJOUTPAR LEFT JOIN PERSONNE M ON M.PECLEUNIK = D.MODIFPAR LEFT JOIN ETAPE T ON T.IDETAPE = D.IDETAPE " +
			(idEtape != 0 ? "WHERE D.IDETAPE = @I " : "WHERE D.IDPROJET = @I ") + "ORDER BY D.DATEAJOUT DESC, D.IDDOCUMENT DESC",
			("@I", idEtape != 0 ? (object)idEtape : idProjet));
		dt.Columns.Add("TYPE", typeof(string));
		dt.Columns.Add("TAILLETXT", typeof(string));
		dt.Columns.Add("RDV", typeof(string));
		foreach (DataRow r in dt.Rows)
		{
			// l'extension suffit pour le type : pas besoin du contenu
			r["TYPE"] = Path.GetExtension(Convert.ToString(r["NOMFICHIER"]))
				.TrimStart('.').ToUpperInvariant();
			r["TAILLETXT"] = r["TAILLE"] is DBNull ? "" : TailleTexte(Convert.ToInt64(r["TAILLE"]));
			r["RDV"] = r["RDVLIB"] is DBNull ? "" : Convert.ToString(r["RDVLIB"]).Trim();
		}
		// The computed columns must not leave the rows marked as modified.
		dt.AcceptChanges();
		return dt;
	}

	public static string TailleTexte(long octets)
	{
		// Example: 1023 gives "1023 o". 1536 gives "2 Ko" because the "0" format rounds.
		// TailleMaxi gives "50.0 Mo", with the decimal separator set by the current culture.
		if (octets < 1024) return octets + " o";
		if (octets < 1048576) return (octets / 1024d).ToString("0") + " Ko";
		return (octets / 1048576d).ToString("0.0") + " Mo";
	}

	/// <summary>
	/// Contenu d'un fichier, ou null si la lecture a échoué (un message l'explique).
	/// </summary>
	/// <remarks>
	/// La lecture est permise même si le fichier est encore ouvert dans un autre programme.
	/// </remarks>
	internal static byte[] LitFichier(string chemin)
	{
		try
		{
			var fi = new FileInfo(chemin);
			// The size is checked before reading, so an oversized file is never loaded into
			// memory.
			if (fi.Length > TailleMaxi)
			{
				Outils.Erreur("Le fichier « " + fi.Name + " » est trop gros (" + TailleTexte(fi.Length) + ")." +
					Environment.NewLine + "Taille maximale d'un document : " + TailleTexte(TailleMaxi) + ".");
				return null;
			}
			// These share flags let the file be read while another program still has it open for
			// writing or deletion.
			using var fs = new FileStream(chemin, FileMode.Open, FileAccess.Read,
				FileShare.Read | FileShare.Write | FileShare.Delete);
			// The buffer is sized from the opened stream, not from the FileInfo length checked
			// above.
			var b = new byte[fs.Length];
			fs.ReadExactly(b);
			return b;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Outils.Erreur("Impossible de lire le fichier « " + Path.GetFileName(chemin) + " »." +
				Environment.NewLine + Environment.NewLine + ex.Message);
			return null;
		}
	}

	/// <summary>Empreinte SHA256 d'un fichier, ou null s'il ne peut pas être lu.</summary>
	internal static string EmpreinteFichier(string chemin)
	{
		try
		{
			using var fs = new FileStream(chemin, FileMode.Open, FileAccess.Read,
				FileShare.Read | FileShare.Write | FileShare.Delete);
			return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	/// <summary>Nom de fichier, raccourci s'il dépasse le maximum prévu par la base.</summary>
	internal static string Nom(string chemin)
	{
		var n = Path.GetFileName(chemin);
		if (n.Length <= 250) return n;
		string ext = Path.GetExtension(n);
		// Keeps the extension. Example: a 260-character name ending in ".docx" becomes its first
		// 245 characters plus ".docx", which is 250.
		return n.Substring(0, 250 - ext.Length) + ext;
	}

	/// <summary>
	/// User 0 means nobody is logged in, so NULL is stored.
	/// </summary>
	private static object Utilisateur => Globales.gnUtilisateur != 0 ? Globales.gnUtilisateur : (object)DBNull.Value;

	/// <summary>Ajoute les fichiers donnés à un projet/étape.</summary>
	public static int Ajoute(long idProjet, long idEtape, IEnumerable<string> fichiers)
	{
		// A project id of 0 means the project is not saved yet. A step id of 0 is stored as NULL.
		if (idProjet == 0)
		{
			Outils.Info("Enregistrez d'abord le projet.");
			return 0;
		}
		if (!Droits.Autorise("A_DOC")) return 0;
		int n = 0;
		foreach (string f in fichiers)
		{
			// A drag and drop can include folders.
			if (Directory.Exists(f))
			{
				Outils.Info("« " + Path.GetFileName(f) + " » est un dossier : seuls les fichiers peuvent être ajoutés.");
				continue;
			}
			if (DocumentsDistants.TypeInterdit(f))
			{
				Outils.Info("« " + Path.GetFileName(f) + " » n'est pas ajouté." + Environment.NewLine +
					Environment.NewLine + "Les programmes, scripts et raccourcis ne sont pas acceptés comme documents (sécurité).");
				continue;
			}
			byte[] donnees = LitFichier(f);
			// LitFichier has already shown why. The file is skipped and not counted.
			if (donnees == null) continue;
			string nom = Nom(f);
			if (AccesDistant.Actif)
			{
				AvecJauge("Envoi de « " + nom + " »", p =>
					DocumentsDistants.Envoie(AccesDistant.FluxDocuments, idProjet, idEtape, 0, Globales.gnUtilisateur, nom, donnees, p));
			}
			else
			{
				Bdd.Execute("INSERT INTO DOCUMENT (IDPROJET, IDETAPE, NOMFICHIER, TAILLE, EMPREINTE, CONTENU, AJOUTPAR, DATEAJOUT) " +
					"VALUES (@C, @T, @N, @L, @E, @D, @P, @H)",
					("@C", idProjet), ("@T", idEtape != 0 ? (object)idEtape : DBNull.Value), ("@N", nom), ("@L", (long)donnees.Length),
					("@E", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(donnees))), ("@D", donnees),
					("@P", Utilisateur), ("@H", DateTime.Now));
			}
			n++;
		}
		// Only files actually added are counted. Callers refresh only when this is above 0.
		return n;
	}

	/// <summary>Sélection de fichiers via la boîte de l'explorateur.</summary>
	public static int AjouteParChoix(IWin32Window parent, long idProjet, long idEtape)
	{
		if (idProjet == 0)
		{
			Outils.Info("Enregistrez d'abord le projet.");
			return 0;
		}
		if (!Droits.Autorise("A_DOC")) return 0;
		using var dlg = new OpenFileDialog { Title = "Ajouter des documents", Multiselect = true, Filter = "Tous les fichiers (*.*)|*.*" };
		return dlg.ShowDialog(parent) == DialogResult.OK ? Ajoute(idProjet, idEtape, dlg.FileNames) : 0;
	}

	/// <summary>Ouvre un document avec le programme du PC.</summary>
	public static void Ouvre(long id)
	{
		if (id == 0) return;
		var t = Bdd.Requete("SELECT NOMFICHIER, EMPREINTE FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id));
		if (t.Rows.Count == 0)
		{
			Outils.Info("Ce document n'existe plus : il a dû être supprimé sur un autre poste.");
			return;
		}
		var r = t.Rows[0];

		// Dossier temporaire propre à ce document, sur CE poste
		string dossier = DossierTemporaire(id);
		Directory.CreateDirectory(dossier);
		// Removes every character not allowed in a file name. A name made only of such characters
		// gives "", hence the fallback below.
		string nomLocal = string.Concat(Convert.ToString(r["NOMFICHIER"]).Split(Path.GetInvalidFileNameChars()));
		if (nomLocal == "") nomLocal = "document";
		// on bloque les types dangereux (programmes, scripts, raccourcis)
		if (DocumentsDistants.TypeInterdit(nomLocal))
		{
			Outils.Info("Les programmes, scripts et raccourcis ne sont pas acceptés comme documents (sécurité).");
			return;
		}
		// The type check above is done on the cleaned name, which is the one actually written and
		// opened.
		string chemin = Path.Combine(dossier, nomLocal);

		// copie déjà faite : si elle a été modifiée, on propose de la prendre telle quelle
		bool prendreLaLocale = false;
		if (File.Exists(chemin))
		{
			string empreinte = EmpreinteFichier(chemin);
			// Case-insensitive because ToHexString gives uppercase and the stored hash may not be.
			// If the local copy cannot be hashed (null), nobody is asked and the database version
			// is written over it.
			if (empreinte != null && !string.Equals(empreinte, Convert.ToString(r["EMPREINTE"]), StringComparison.OrdinalIgnoreCase))
				prendreLaLocale = Outils.OuiNon(
					"Ce document a été modifié sur ce PC, mais la modification n'est pas encore enregistrée dans le logiciel." +
					Environment.NewLine + Environment.NewLine +
					"Oui : ouvrir la copie modifiée (pour l'enregistrer ensuite avec « Remplacer »)." + Environment.NewLine +
					"Non : ouvrir le document tel qu'il est dans le logiciel (la modification sera perdue).");
		}
		if (!prendreLaLocale)
		{
			byte[] donnees;
			if (!AccesDistant.Actif)
			{
				// A NULL content becomes an empty file rather than an error.
				donnees = Bdd.Valeur("SELECT CONTENU FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id)) as byte[] ?? Array.Empty<byte>();
			}
			else
			{
				// téléchargement du document par l'accès distant
				donnees = AvecJauge("Lecture de « " + nomLocal + " »", p =>
					DocumentsDistants.Lit(AccesDistant.FluxDocuments, id, p).Donnees);
			}
			// When the copy is locked, for example still open in its program, it is not rewritten
			// and the existing local copy is opened instead.
			try { File.WriteAllBytes(chemin, donnees); } catch (IOException) { /* on ouvre quand même la copie existante */ }
		}

		SurveillanceDocuments.Surveille(id);
		try
		{
			// Type.GetType("Mono.Runtime") is non-null only under Mono.
			Process.Start(Type.GetType("Mono.Runtime") is null ? new ProcessStartInfo(chemin) { UseShellExecute = true } : new ProcessStartInfo("xdg-open", "\"" + chemin + "\"")); // Mono n'ouvre pas un document par le shell : xdg-open le fait
		}
		catch (Exception ex)
		{
			Outils.Erreur("Aucun programme de ce PC ne sait ouvrir ce type de document (" + Path.GetExtension(nomLocal) + ")." +
				Environment.NewLine + Environment.NewLine + ex.Message);
		}
	}

	/// <summary>Remplace le contenu d'un document par un autre fichier.</summary>
	public static bool Remplace(IWin32Window parent, long id)
	{
		if (id == 0) return false;
		var t = Bdd.Requete("SELECT NOMFICHIER, AJOUTPAR FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id));
		if (t.Rows.Count == 0)
		{
			Outils.Info("Ce document n'existe plus : il a dû être supprimé sur un autre poste.");
			return false;
		}
		// M_DOC pour ses propres documents, M_DOCAUTRE pour ceux des autres
		bool leMien = !(t.Rows[0]["AJOUTPAR"] is DBNull) && Convert.ToInt64(t.Rows[0]["AJOUTPAR"]) == Globales.gnUtilisateur;
		if (!Droits.Autorise(leMien ? "M_DOC" : "M_DOCAUTRE")) return false;
		string nom = Convert.ToString(t.Rows[0]["NOMFICHIER"]);

		string dossier = DossierTemporaire(id);
		using var dlg = new OpenFileDialog { Title = "Remplacer « " + nom + " » par...", Filter = "Tous les fichiers (*.*)|*.*" };
		// Starts in the document's temporary folder so the copy edited after Ouvre is easy to
		// pick.
		if (Directory.Exists(dossier)) dlg.InitialDirectory = dossier;
		if (dlg.ShowDialog(parent) != DialogResult.OK) return false;
		if (DocumentsDistants.TypeInterdit(dlg.FileName))
		{
			Outils.Info("Les programmes, scripts et raccourcis ne sont pas acceptés comme documents (sécurité).");
			return false;
		}
		byte[] donnees = LitFichier(dlg.FileName);
		if (donnees == null) return false;
		if (!Outils.OuiNon("Remplacer le document « " + nom + " » par « " + Path.GetFileName(dlg.FileName) + " » ?" +
			Environment.NewLine + Environment.NewLine + "L'ancien contenu sera perdu.")) return false;
		// The document takes the new file's name as well as its content.
		Enregistre(id, Nom(dlg.FileName), donnees);
		return true;
	}

	/// <summary>Enregistre un contenu de document (envoi compris).</summary>
	internal static void Enregistre(long id, string nom, byte[] donnees)
	{
		// Remote mode sends with project and step set to 0 and the existing id, and returns before
		// the local UPDATE.
		if (AccesDistant.Actif)
		{
			AvecJauge("Envoi de « " + nom + " »", p =>
				DocumentsDistants.Envoie(AccesDistant.FluxDocuments, 0, 0, id, Globales.gnUtilisateur, nom, donnees, p));
			// prévient les panneaux ouverts
			SurveillanceDocuments.Modifies?.Invoke();
			return;
		}
		Bdd.Execute("UPDATE DOCUMENT SET NOMFICHIER = @N, TAILLE = @L, EMPREINTE = @E, CONTENU = @D, MODIFPAR = @P, DATEMODIF = @H WHERE IDDOCUMENT = @I",
			("@N", nom), ("@L", (long)donnees.Length),
			("@E", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(donnees))), ("@D", donnees),
			("@P", Utilisateur), ("@H", DateTime.Now), ("@I", id));
		// prévient les panneaux ouverts
		SurveillanceDocuments.Modifies?.Invoke();
	}

	/// <summary>
	/// Exécute un transfert de documents (envoi ou téléchargement) avec une <b>jauge réelle</b>
	/// : la boîte Jauge affiche le pourcentage réel, alimenté par les rapports du transfert.
	/// Le transfert est exécuté en arrière-plan et l'interface fait tourner sa boucle de
	/// messages en attendant (le code appelant reste bloqué, comme avec une fenêtre modale).
	/// </summary>
	private static T AvecJauge<T>(string titre, Func<Action<long, long>, T> transfert)
	{
		// La fenêtre active est désactivée pendant le transfert
		System.Windows.Forms.Form mere = System.Windows.Forms.Form.ActiveForm;
		if (mere != null) mere.Enabled = false;
		Fen_Jauge jauge = Fen_Jauge.OuvreFille(mere);
		try
		{
			long dernier = -1; // pour ne repeindre que si le % change
			var tache = System.Threading.Tasks.Task.Run(() => transfert((fait, total) =>
			{
				// Runs on the transfer's background thread. A total of zero or less shows 100 and
				// avoids dividing by zero. Example: 512 of 2048 bytes gives 25; the next report
				// only repaints if it gives something other than 25, so the UI is not flooded with
				// BeginInvoke calls.
				long pourcent = total <= 0 ? 100 : fait * 100 / total;
				if (pourcent == dernier || jauge.IsDisposed) return;
				dernier = pourcent;
				try
				{
					// The gauge may close between the IsDisposed test and this call. BeginInvoke
					// then throws, which the catch below ignores.
					jauge.BeginInvoke(new Action(() => jauge.Progression((int)pourcent, 100, titre + " : " + pourcent + " %")));
				}
				catch (InvalidOperationException) { } // jauge déjà fermée
			}));
			// On fait tourner la boucle de messages en attendant la fin du transfert (jauge réactive)
			while (!tache.IsCompleted)
			{
				// Pumps messages so the gauge repaints while the caller stays blocked. The parent
				// form was disabled above, so clicks cannot start a second action meanwhile. The
				// 20 ms sleep keeps the loop from spinning the CPU.
				System.Windows.Forms.Application.DoEvents();
				System.Threading.Thread.Sleep(20);
			}
			// GetResult rethrows the transfer's own exception, not an AggregateException. The
			// finally block still closes the gauge and re-enables the form.
			return tache.GetAwaiter().GetResult();
		}
		finally
		{
			jauge.Close();
			jauge.Dispose();
			// The parent form may have been disposed while messages were pumped.
			if (mere != null && !mere.IsDisposed) { mere.Enabled = true; mere.Activate(); }
		}
	}

	/// <summary>Supprime un document après confirmation.</summary>
	public static bool Supprime(long id, string nom)
	{
		if (id == 0 || !Droits.Autorise("S_DOC")) return false;
		if (!Outils.OuiNon("Voulez-vous vraiment supprimer le document « " + nom + " » ?")) return false;
		Bdd.Execute("DELETE FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id));
		return true;
	}

	/// <summary>Nombre de documents d'un projet (pastille de l'onglet).</summary>
	public static int Nombre(long idProjet)
	{
		return Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM DOCUMENT WHERE IDPROJET = @C", ("@C", idProjet)));
	}
}

/// <summary>
/// Grille des documents + glisser-déposer des fichiers depuis l'explorateur Windows.
/// </summary>
internal class PanneauDocuments : Panel
{
	private readonly Syncfusion.WinForms.DataGrid.SfDataGrid _table;
	private readonly Label _message;
	private long _idProjet;
	private long _idEtape;
	private readonly List<BoutonCampinGest> _boutons = new();

	public PanneauDocuments(bool compact = false)
	{
		Dock = DockStyle.Fill;
		BackColor = Color.White;
		// version compacte : moins de colonnes, plus étroites
		_table = compact
			? TablesSP.Table(this, 0, 0, 580, 110, AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
				("NOMFICHIER", "Document", 0, null), ("TAILLETXT", "Taille", 65, null), ("DATEAJOUT", "Ajouté le", 105, "dd/MM/yyyy HH:mm"),
				("AJOUTPARNOM", "Ajouté par", 120, null))
			: TablesSP.Table(this, 0, 0, 980, 150, AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
				("NOMFICHIER", "Document", 0, null), ("TYPE", "Type", 60, null), ("TAILLETXT", "Taille", 75, null),
				("RDV", "Étape", 190, null), ("DATEAJOUT", "Ajouté le", 115, "dd/MM/yyyy HH:mm"), ("AJOUTPARNOM", "Ajouté par", 140, null),
				("DATEMODIF", "Remplacé le", 115, "dd/MM/yyyy HH:mm"), ("MODIFPARNOM", "Remplacé par", 140, null));
		_table.Dock = DockStyle.Fill;
		_message = new Label { Dock = DockStyle.Fill, Visible = false, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Gris, Font = Theme.Police, UseMnemonic = false };
		Controls.Add(_message);

		var barre = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Color.White };
		int x = 4;
		BoutonCampinGest Bouton(string texte, int largeur, Action action)
		{
			var b = new BoutonCampinGest { Text = texte, Location = new Point(x, 4), Size = new Size(largeur, 26) };
			b.Click += (_, _) => Protege(action);
			barre.Controls.Add(b);
			_boutons.Add(b);
			x += largeur + 6;
			return b;
		}
		var bAjouter = Bouton("Ajouter...", compact ? 80 : 90, () =>
		{
			if (DocumentsSP.AjouteParChoix(FindForm(), _idProjet, _idEtape) > 0) Rafraichit();
		});
		bAjouter.Principal = true;
		Bouton("Ouvrir", compact ? 66 : 80, () => DocumentsSP.Ouvre(IdSelectionne));
		Bouton("Remplacer...", compact ? 90 : 100, () => { if (DocumentsSP.Remplace(FindForm(), IdSelectionne)) Rafraichit(); });
		Bouton("Supprimer", compact ? 80 : 90, () => { if (DocumentsSP.Supprime(IdSelectionne, NomSelectionne)) Rafraichit(); });
		if (compact)
		{
			// place insuffisante pour le texte d'aide, remplacé par une infobulle
			new ToolTip().SetToolTip(bAjouter, "Glissez des fichiers ici pour les ajouter. Un document ouvert, modifié puis enregistré vous sera proposé à l'enregistrement.");
		}
		else
		{
			barre.Controls.Add(new Label
			{
				Text = "Glissez des fichiers ici pour les ajouter. Un document ouvert, modifié puis enregistré vous sera proposé à l'enregistrement.",
				Location = new Point(x + 8, 9), AutoSize = true, ForeColor = Theme.Gris, Font = Theme.Police, UseMnemonic = false
			});
		}
		Controls.Add(barre);
		// Docking follows z-order. The fill controls must be in front so they take the space left
		// under the top bar.
		_table.BringToFront();
		_message.BringToFront();

		// Rafraîchissement quand un document est modifié
		Action maj = () =>
		{
			// _idProjet is 0 while the panel is blocked, so there is nothing to reload.
			if (IsDisposed || _idProjet == 0) return;
			Protege(Rafraichit);
		};
		SurveillanceDocuments.Modifies += maj;
		// The event is static. Without unsubscribing, it would keep a disposed panel alive and
		// keep calling it.
		Disposed += (_, _) => SurveillanceDocuments.Modifies -= maj;

		// double-clic sur une ligne = ouvrir
		_table.CellDoubleClick += (s, e) =>
		{
			// Double-clicks on header rows are ignored.
			if (e.DataRow.RowType == Syncfusion.WinForms.DataGrid.Enums.RowType.DefaultRow) Protege(() => DocumentsSP.Ouvre(IdSelectionne));
		};

		// les fichiers peuvent être déposés sur le panneau, la barre ou la grille
		foreach (Control c in new Control[] { this, barre, _table, _table.TableControl })
		{
			c.AllowDrop = true;
			c.DragEnter += (_, e) =>
				e.Effect = e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
			c.DragDrop += (_, e) =>
			{
				object o = e.Data?.GetData(DataFormats.FileDrop);
				if (o is not string[] fichiers || fichiers.Length == 0) return;
				// A blocked panel explains why instead of adding files.
				if (_message.Visible) { Outils.Info(_message.Text); return; }
				Protege(() =>
				{
					FindForm()?.Activate();
					Cursor = Cursors.WaitCursor;
					int n;
					try { n = DocumentsSP.Ajoute(_idProjet, _idEtape, fichiers); }
					finally { Cursor = Cursors.Default; }
					if (n > 0) Rafraichit();
				});
			};
		}
	}

	/// <summary>Identifiant du document sélectionné.</summary>
	private long IdSelectionne => TablesSP.Id(_table, "IDDOCUMENT");

	private string NomSelectionne => _table.SelectedItem is DataRowView d ? Convert.ToString(d["NOMFICHIER"]) : "";

	/// <summary>Affiche les documents d'un projet (et d'une étape).</summary>
	public void Affiche(long idProjet, long idEtape = 0)
	{
		_idProjet = idProjet;
		_idEtape = idEtape;
		_message.Visible = false;
		_table.Visible = true;
		foreach (var b in _boutons) b.Enabled = true;
		Rafraichit();
	}

	/// <summary>Bloque l'onglet et affiche la raison à la place de la liste.</summary>
	public void Bloque(string raison)
	{
		_idProjet = 0;
		_idEtape = 0;
		_table.DataSource = null;
		_table.Visible = false;
		_message.Text = raison;
		_message.Visible = true;
		foreach (var b in _boutons) b.Enabled = false;
	}

	/// <summary>Recharge la liste des documents.</summary>
	public void Rafraichit()
	{
		// The selection is read before the reload and restored after it, when that document still
		// exists.
		long id = IdSelectionne;
		_table.DataSource = _idProjet == 0 ? null : DocumentsSP.Liste(_idProjet, _idEtape);
		if (id != 0) TablesSP.Selectionne(_table, "IDDOCUMENT", id);
	}

	/// <summary>Exécute une action ; toute erreur (base perdue, fichier disparu…) est affichée.</summary>
	private void Protege(Action action)
	{
		try { action(); }
		catch (Exception ex) { Cursor = Cursors.Default; JournalErreurs.Affiche(ex, "Une erreur est survenue avec les documents"); }
	}
}
