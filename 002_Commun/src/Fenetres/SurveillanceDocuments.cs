/*
 * Watches per-document subfolders of a temp directory. Once a file has stopped changing, it asks
 * the user whether to save it as the new version of that document in the database. The first
 * Surveille call starts a file watcher and a one-second UI timer. Watcher events, raised on a
 * worker thread, only record the id and time in _enAttente. The timer's Propose, on the UI thread,
 * picks ids quiet for 1.5 s and calls Examine. Verrou guards both dictionaries shared by the two
 * threads.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Surveille le dossier temporaire où les documents sont ouverts sur le poste, et propose d'enregistrer dans la base
/// les nouvelles versions des fichiers modifiés.
/// </summary>
internal static class SurveillanceDocuments
{
	public static Action Modifies;

	static readonly object Verrou = new object();
	static readonly Dictionary<long, DateTime> _enAttente = new Dictionary<long, DateTime>();
	/// <summary>
	/// Per document, the fingerprint the user declined or had no right to save, so the same content
	/// is not proposed again.
	/// </summary>
	static readonly Dictionary<long, string> _refuse = new Dictionary<long, string>();
	static FileSystemWatcher _veille;
	static System.Windows.Forms.Timer _minuterie;
	/// <summary>
	/// Set while Propose works through the ready ids, so a tick arriving during that work returns
	/// at once.
	/// </summary>
	static bool _enCours;

	static string Racine
	{
		get { return Path.Combine(Path.GetTempPath(), "SOFTYGESTPROJET2", "Documents"); }
	}

	/// <summary>Fait en sorte que les modifications futures du document soient proposées à l'utilisateur.</summary>
	public static void Surveille(long id)
	{
		// Calling again for an id clears its earlier refusal; the watcher and timer are created
		// only on the first call.
		lock (Verrou) { _refuse.Remove(id); }
		if (_veille != null) { return; }
		Directory.CreateDirectory(Racine);
		_veille = new FileSystemWatcher(Racine)
		{
			IncludeSubdirectories = true,
			NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
		};
		_veille.Changed += Change;
		_veille.Created += Change;
		_veille.Renamed += Change;
		_veille.EnableRaisingEvents = true;
		_minuterie = new System.Windows.Forms.Timer { Interval = 1000 };
		_minuterie.Tick += (s, e) => Propose();
		_minuterie.Start();
	}

	static bool Ignore(string nom)
	{
		return nom.StartsWith("~") || nom.StartsWith(".") || nom.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>S'exécute sur un fil de travail.</summary>
	static void Change(object sender, FileSystemEventArgs e)
	{
		// Only paths shaped as id/file directly under the root count: "42/report.docx" gives id
		// 42. Deeper paths, non-numeric folders and ignored names are dropped.
		var portions = Path.GetRelativePath(Racine, e.FullPath).Split(Path.DirectorySeparatorChar);
		if (portions.Length != 2 || !long.TryParse(portions[0], out long id) || Ignore(portions[1])) { return; }
		// Each event overwrites the time, so a burst of writes delays the check until 1.5 s after
		// the last one.
		lock (Verrou) { _enAttente[id] = DateTime.Now; }
	}

	static void Propose()
	{
		// Nothing is proposed while none of the application's forms is active.
		if (_enCours || Form.ActiveForm == null) { return; }
		List<long> prets;
		lock (Verrou) { prets = _enAttente.Where(kv => (DateTime.Now - kv.Value).TotalSeconds >= 1.5).Select(kv => kv.Key).ToList(); }
		if (prets.Count == 0) { return; }
		_enCours = true;
		try
		{
			foreach (var id in prets)
			{
				// An id leaves the queue only when Examine returns true; false keeps it for a
				// later tick.
				if (Examine(id)) { lock (Verrou) { _enAttente.Remove(id); } }
			}
		}
		catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue avec les documents"); }
		finally { _enCours = false; }
	}

	/// <summary>Propose d'enregistrer la nouvelle version. S'exécute sur le fil de l'interface.</summary>
	static bool Examine(long id)
	{
		string racine = DocumentsSP.DossierTemporaire(id);
		if (!Directory.Exists(racine)) { return true; }
		var fichier = new DirectoryInfo(racine).GetFiles()
			.Where(f => !Ignore(f.Name) && !DocumentsDistants.TypeInterdit(f.Name))
			.OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
		if (fichier == null) { return true; }
		string empreinte = DocumentsSP.EmpreinteFichier(fichier.FullName);
		// A null fingerprint returns false, so the id is retried on a later tick.
		if (empreinte == null) { return false; }

		var fiche = Bdd.Requete("SELECT NOMFICHIER, EMPREINTE, AJOUTPAR FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id));
		if (fiche.Rows.Count == 0) { return true; }
		if (string.Equals(empreinte, Convert.ToString(fiche.Rows[0]["EMPREINTE"]), StringComparison.OrdinalIgnoreCase)) { return true; }
		lock (Verrou) { if (_refuse.TryGetValue(id, out string deja) && deja == empreinte) { return true; } }

		string nom = Convert.ToString(fiche.Rows[0]["NOMFICHIER"]);
		if (!Outils.OuiNon("Le document « " + nom + " » a été modifié sur ce PC." + Environment.NewLine + Environment.NewLine +
			"Enregistrer la nouvelle version dans SoftyGest Projet ? L'ancienne sera remplacée."))
		{
			lock (Verrou) { _refuse[id] = empreinte; }
			return true;
		}
		// The right checked depends on who added the document: M_DOC for the current user,
		// M_DOCAUTRE otherwise; a null AJOUTPAR counts as another user.
		bool soi = !(fiche.Rows[0]["AJOUTPAR"] is DBNull) &&
			Convert.ToInt64(fiche.Rows[0]["AJOUTPAR"]) == Globales.gnUtilisateur;
		if (!Droits.Autorise(soi ? "M_DOC" : "M_DOCAUTRE"))
		{
			lock (Verrou) { _refuse[id] = empreinte; }
			return true;
		}
		byte[] octets = DocumentsSP.LitFichier(fichier.FullName);
		if (octets == null) { return true; }
		string extension = fichier.Extension;
		// The stored name keeps its base but takes the edited file's extension: "plan.doc" saved
		// from a .docx file becomes "plan.docx".
		string nouveau = string.Equals(Path.GetExtension(nom), extension, StringComparison.OrdinalIgnoreCase)
			? nom : Path.GetFileNameWithoutExtension(nom) + extension;
		DocumentsSP.Enregistre(id, nouveau, octets);
		Toast.Affiche("Document « " + nouveau + " » enregistré.", false, false);
		return true;
	}
}
