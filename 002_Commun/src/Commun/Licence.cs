using System.Data;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ZalriTix.Commun;

/// <summary>
/// La licence du poste : contrôles au démarrage, enregistrement (Code 1 du poste, Code 2 d'activation),
/// activation automatique, libération, et licences flottantes (postes connectés).
/// <para>
/// Le Code 1 (clé d'enregistrement) est propre à ce PC : code logiciel, empreinte du nom du PC, aléa, contrôle.
/// Le Code 2 (n° d'activation) est délivré par notre serveur de licence pour ce Code 1 ; sa dernière partie
/// contrôle la saisie. Un Code 2 bien saisi n'active le poste qu'une fois validé par le serveur de licence
/// (<see cref="VerifieLicence"/>), à l'enregistrement puis à chaque démarrage ; sans cela, version DEMO
/// (voir LimitesDemo).
/// </para>
/// La licence est celle du PC où est la base : en client/serveur, les autres postes la demandent au service
/// de licence du PC serveur.
/// </summary>
public static class Licence
{
    /// <summary>Le code logiciel (voir Secrets).</summary>
    public static string ValeurLogiciel => Secrets.ValeurLogiciel;

    /// <summary>Demande du service de licence : l'état de la licence du PC serveur (réponse de <see cref="CSVerifieCode1"/>).</summary>
    public const string EnteteLicence = "TELRALOR-LICENCE";

    /// <summary>Réponse de <see cref="CSVerifieCode1"/> sans licence active.</summary>
    public const string Demo = "DEMO";

    private const int PortService = 3115;
    private const int DelaiMs = 15000;
    private static readonly int[] TaillesCode2 = { 8, 8, 16, 16, 8 };

    // ------------------------------------------------------------------ Fichier de licence du poste

    /// <summary>LICENCE.ini, dans le dossier des données commun à tous les utilisateurs du PC.</summary>
    private static string Fichier => Path.Combine(Dossiers.RepDonneesCommun, "LICENCE.ini");

    private static string Lit(string cle) => Outils.IniLit("LICENCE", cle, "", Fichier).Trim();
    private static void Ecrit(string cle, string valeur) => Outils.IniEcrit("LICENCE", cle, valeur, Fichier);

    /// <summary>Crée le fichier de licence du poste s'il n'existe pas encore.</summary>
    public static void CreeFichier()
    {
        if (File.Exists(Fichier)) return;
        Directory.CreateDirectory(Dossiers.RepDonneesCommun);
        File.WriteAllText(Fichier, "[LICENCE]" + Environment.NewLine);
    }

    /// <summary>Les n premiers chiffres hexadécimaux (majuscules) de l'empreinte SHA-256 du texte.</summary>
    private static string Empreinte(string texte, int n)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(texte))).Replace("-", "").Substring(0, n);
    }

    private static bool Hexa(string s, int longueur) => s.Length == longueur && s.All(Uri.IsHexDigit);

    // ------------------------------------------------------------------ Code 1 (clé d'enregistrement du poste)

    /// <summary>
    /// Nouveau Code 1 pour ce PC : code logiciel, empreinte du nom du PC, aléa, contrôle (4-8-8-4-4).
    /// Il est mémorisé ; l'activation précédente n'y correspond plus.
    /// </summary>
    public static string GenereCleEnregistrement(string nomPC)
    {
        byte[] alea = new byte[6];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(alea);
        string h = BitConverter.ToString(alea).Replace("-", "");
        string code = ValeurLogiciel + "-" + Empreinte((nomPC ?? "").Trim().ToUpperInvariant(), 8) + "-" + h.Substring(0, 8) + "-" + h.Substring(8);
        code += "-" + Empreinte(code, 4);
        CreeFichier();
        Ecrit("CODE1", code);
        Ecrit("CODE2", "");
        return code;
    }

    /// <summary>Le Code 1 mémorisé s'il est bien celui de ce PC et de ce logiciel ; vide sinon.</summary>
    public static string Code1Valide()
    {
        string c1 = Lit("CODE1").ToUpperInvariant();
        string[] p = c1.Split('-');
        if (p.Length != 5 || p[0] != ValeurLogiciel || !Hexa(p[2], 8) || !Hexa(p[3], 4)) return "";
        if (p[1] != Empreinte(Environment.MachineName.Trim().ToUpperInvariant(), 8)) return "";   // Code 1 d'un autre PC
        if (p[4] != Empreinte(string.Join("-", p, 0, 4), 4)) return "";                            // Code 1 altéré
        return c1;
    }

    // ------------------------------------------------------------------ Code 2 (n° d'activation)

    /// <summary>Le Code 2 mémorisé sur ce poste (vide s'il n'y en a pas).</summary>
    public static string Code2Memorise() => Lit("CODE2");

    public static void EnregistreCode2(string code2) => Ecrit("CODE2", (code2 ?? "").Trim().ToUpperInvariant());

    /// <summary>Le poste perd son activation : il repasse en version DEMO.</summary>
    public static void ReinitialiseActivation()
    {
        CreeFichier();
        Ecrit("CODE2", "");
        Globales.gsCode2 = "";
        Globales.MaChaineLicence = "";
        Globales.gbActivé = false;
    }

    /// <summary>Cinq parties de 8, 8, 16, 16 et 8 chiffres hexadécimaux, séparées par des tirets.</summary>
    public static bool FormatCode2(string code2)
    {
        string[] p = (code2 ?? "").Trim().Split('-');
        if (p.Length != TaillesCode2.Length) return false;
        for (int n = 0; n < p.Length; n++) if (!Hexa(p[n], TaillesCode2[n])) return false;
        return true;
    }

    /// <summary>
    /// Contrôle du Code 2 saisi pour ce Code 1 : 0 s'il est bon (la chaîne de licence, MaChaineLicence, est alors
    /// prête pour <see cref="VerifieLicence"/>), sinon le n° du défaut (voir <see cref="TexteDiagnostic"/>).
    /// </summary>
    public static int DiagnosticCode2(string code1, string code2, string valeurLogiciel)
    {
        if (!FormatCode2(code2)) return 1;
        code1 = (code1 ?? "").Trim().ToUpperInvariant();
        if (code1 == "" || code1 != Code1Valide()) return 2;
        string[] p = code2.Trim().ToUpperInvariant().Split('-');
        if (p[4] != Empreinte(code1 + "|" + string.Join("-", p, 0, 4) + "|" + valeurLogiciel, 8)) return 3;
        Globales.MaChaineLicence = "SELVIVIAPROJET_" + code1 + "_" + string.Join("-", p);
        return 0;
    }

    public static string TexteDiagnostic(int diagnostic) => diagnostic switch
    {
        1 => "le code d'activation doit avoir 5 parties de 8, 8, 16, 16 et 8 caractères (chiffres et lettres A à F)",
        2 => "le Code 1 n'est pas celui de ce poste",
        3 => "le code d'activation ne correspond pas au Code 1",
        _ => "diagnostic " + diagnostic,
    };

    // ------------------------------------------------------------------ Serveur de licence (web service)

    /// <summary>
    /// L'adresse d'une opération du serveur de licence : Globales.gsURLService, sauf autre adresse réglée dans
    /// connexion.ini ([EDITEUR] LICENCE).
    /// </summary>
    private static string Adresse(string operation) =>
        Outils.IniLit("EDITEUR", "LICENCE", Globales.gsURLService, Parametres.Fichier).TrimEnd('/') + "/licences/" + operation;

    /// <summary>Une demande au serveur de licence, avec le code logiciel et la clé API (Globales.gsCleAPI, sinon Secrets.ini).</summary>
    private static WS.Reponse Envoie(string operation, JsonObject corps)
    {
        corps["logiciel"] = ValeurLogiciel;
        return WS.Envoie(Adresse(operation), Globales.gsCleAPI != "" ? Globales.gsCleAPI : Secrets.Lit("CleAPI"), corps, DelaiMs);
    }

    /// <summary>Vide si le serveur a accepté ; sinon la raison : réseau, HTTP ou message du serveur.</summary>
    private static string Erreur(WS.Reponse r)
    {
        if (r.CodeEtat == 0) return r.Erreur;
        if (r.CodeEtat == 200 && r.Succes) return "";
        string message = WS.Texte(r.Json, "message");
        return message != "" ? message : r.CodeEtat != 200 ? WS.ErreurHttp(r) : "refus du serveur de licence";
    }

    /// <summary>
    /// Envoie le Code 1 chez l'éditeur (demande d'activation) : vide si la demande est reçue, sinon l'erreur.
    /// Le Code 2 viendra par l'activation automatique (<see cref="PollingActivation"/>).
    /// </summary>
    public static string DeposeCode1(string code1, string nomPC, string mail) =>
        Erreur(Envoie("depot", new JsonObject { ["code1"] = code1, ["poste"] = nomPC, ["mail"] = mail }));

    /// <summary>
    /// La chaîne de licence est-elle active sur notre serveur de licence ? Faux aussi quand le serveur ne peut pas
    /// être joint. Le nombre de licences (QL) est celui que le serveur indique.
    /// </summary>
    public static bool VerifieLicence(string chaine)
    {
        if (string.IsNullOrEmpty(chaine)) return false;
        var r = Envoie("verification", new JsonObject { ["licence"] = chaine, ["poste"] = Environment.MachineName });
        if (Erreur(r) != "") return false;
        Globales.QL = (int)Math.Max(1, WS.Entier(r.Json, "licences"));
        return true;
    }

    /// <summary>Libère la licence de ce poste sur le serveur : vide si c'est fait (le poste repasse en DEMO), sinon l'erreur.</summary>
    public static string Libere(string cleSysteme, string nomPC, string mail)
    {
        string erreur = Erreur(Envoie("liberation", new JsonObject { ["licence"] = cleSysteme, ["poste"] = nomPC, ["mail"] = mail }));
        if (erreur == "") ReinitialiseActivation();
        return erreur;
    }

    /// <summary>
    /// Sonde de l'activation automatique : notre serveur a-t-il délivré le Code 2 du Code 1 de ce poste ?
    /// 1 : poste activé ; -1 : plus rien à attendre (pas de Code 1, refus) ; 0 : à redemander.
    /// Ne lève jamais d'exception (appelée par une minuterie).
    /// </summary>
    public static int PollingActivation()
    {
        try
        {
            string code1 = Code1Valide();
            if (code1 == "") return -1;
            var r = Envoie("activation", new JsonObject { ["code1"] = code1, ["poste"] = Environment.MachineName });
            if (r.CodeEtat == 0) return 0;                                       // serveur injoignable : on redemandera
            if (Erreur(r) != "") return WS.Vrai(r.Json, "attente") ? 0 : -1;     // demande pas encore traitée, ou refusée
            string code2 = WS.Texte(r.Json, "code2");
            if (DiagnosticCode2(code1, code2, ValeurLogiciel) != 0 || !VerifieLicence(Globales.MaChaineLicence)) return -1;
            EnregistreCode2(code2);
            Globales.gsCode1 = code1;
            Globales.gsCode2 = code2;
            Globales.gbActivé = true;
            return 1;
        }
        catch (Exception) { return -1; }
    }

    // ------------------------------------------------------------------ Contrôles au démarrage

    /// <summary>La licence de ce PC : Code 1 du poste, Code 2 bien formé pour lui, et validée par le serveur de licence.</summary>
    private static bool LicenceDuPC()
    {
        Globales.MaChaineLicence = "";
        string code1 = Code1Valide(), code2 = Code2Memorise();
        if (code1 == "" || code2 == "") return false;
        if (DiagnosticCode2(code1, code2, ValeurLogiciel) != 0) return false;
        Globales.gsCode1 = code1;
        Globales.gsCode2 = code2;
        if (VerifieLicence(Globales.MaChaineLicence)) return true;
        Globales.MaChaineLicence = "";
        return false;
    }

    /// <summary>Vrai si la base du dossier ouvert est sur ce PC (monoposte, ou PC serveur).</summary>
    private static bool BaseSurCePC()
    {
        if (Globales.ModeFonctionnement != "CS" || Dossiers.ServeurSurCePC(Globales.gsNomBase)) return true;
        string adresse = (Globales.gsAdresseServeur ?? "").Trim();
        if (adresse.Equals("localhost", StringComparison.OrdinalIgnoreCase) || adresse == "127.0.0.1" || adresse == "::1"
            || adresse.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return true;
        try
        {
            return System.Net.IPAddress.TryParse(adresse, out var ip)
                && System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()).Any(l => l.Equals(ip));
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Contrôle de la licence au démarrage : Globales.gbActivé et QL. Sans licence active, le programme démarre
    /// en version DEMO. Faux (démarrage arrêté) si la licence ne peut pas être contrôlée.
    /// </summary>
    public static bool ControleDemarrage()
    {
        Globales.gbActivé = false;
        Globales.QL = 1;
        try
        {
            CreeFichier();
            if (BaseSurCePC())
            {
                bool enregistree = Code2Memorise() != "";
                Globales.gbActivé = LicenceDuPC();
                if (enregistree && !Globales.gbActivé)
                    Outils.Info("La licence enregistrée sur ce poste n'a pas pu être validée par notre serveur de licence." + Environment.NewLine + Environment.NewLine +
                        "SoftyGest Projet® démarre en version DEMO.");
            }
            else
            {
                // Poste client : la licence est celle du PC serveur, donnée par son service de licence.
                string reponse;
                try { reponse = DemandeService(Globales.gsAdresseServeur, EnteteLicence, null).FirstOrDefault() ?? ""; }
                catch (Exception) { reponse = ""; }
                int sep = reponse.LastIndexOf('_');
                Globales.gbActivé = reponse.StartsWith(Dossiers.NomLogiciel) && sep > 0 && int.TryParse(reponse.Substring(sep + 1), out Globales.QL) && Globales.QL > 0;
                if (!Globales.gbActivé) Globales.QL = 1;
            }
            return true;
        }
        catch (Exception ex)
        {
            Outils.Erreur("Le contrôle de la licence est impossible." + Environment.NewLine + Environment.NewLine + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// L'état de la licence de ce PC, tel que le service de licence le donne aux postes et aux téléphones :
    /// « SOFTYGESTPROJET2_&lt;nombre de licences&gt; », ou DEMO.
    /// </summary>
    public static string CSVerifieCode1()
    {
        try { return LicenceDuPC() ? Dossiers.NomLogiciel + "_" + Globales.QL : Demo; }
        catch (Exception) { return Demo; }
    }

    private const string MessageLicencesEpuisees =
        "Le nombre de licences flottantes disponibles est épuisé." + "\n\n" +
        "Vous ne pouvez pas vous connecter pour le moment au serveur." + "\n\n" +
        "Veuillez essayer à nouveau plus tard.";

    /// <summary>Client/serveur, licence active : une licence flottante doit rester pour ce poste.</summary>
    public static bool ControleAcces()
    {
        int autres = Postes().Count(p => !p.CetAppareil);
        if (autres < Globales.QL) return true;
        Outils.Erreur(MessageLicencesEpuisees);
        return false;
    }

    /// <summary>
    /// Monoposte, licence active : les postes comptés par le service de licence de ce PC (PC serveur d'autres
    /// dossiers) doivent laisser une licence à ce poste, qui s'annonce ensuite au service (voir PresenceMonoposte).
    /// </summary>
    public static bool ControleAccesMonoposte()
    {
        int autres = PostesDuService("localhost").Count(p => !p.Cle.Equals(PresenceMonoposte.Cle, StringComparison.OrdinalIgnoreCase));
        if (autres >= Globales.QL)
        {
            Outils.Erreur(MessageLicencesEpuisees);
            return false;
        }
        PresenceMonoposte.Demarre();
        return true;
    }

    /// <summary>Client/serveur : ce PC est-il le PC serveur du dossier ?</summary>
    public static void ControlePCouServeur() => Globales.PCServeur = BaseSurCePC();

    // ------------------------------------------------------------------ Postes connectés (licences flottantes)

    /// <summary>Note le collaborateur connecté et l'heure, pour le poste de cette connexion (table POSTECONNECTE).</summary>
    public static void NotePoste()
    {
        try
        {
            string? cle = PostesConnectes.CleCourante(Connexions(), Dossiers.NomLogiciel);
            if (cle == null) return;
            Bdd.Execute(PostesConnectes.SqlNote, ("@P", cle), ("@U", Globales.gnUtilisateur), ("@D", DateTime.Now));
        }
        catch (Exception) { /* noter le poste n'empêche pas de travailler */ }
    }

    private static string Texte(object v) => v is DBNull || v == null ? "" : Convert.ToString(v).Trim();

    /// <summary>Les connexions actuelles à la base du dossier.</summary>
    private static List<(string Hote, string Programme, bool Courante, DateTime? Depuis)> Connexions() =>
        Bdd.Requete(PostesConnectes.SqlConnexions).Rows.Cast<DataRow>()
            .Select(r => (Texte(r[0]), Texte(r[1]), Convert.ToInt32(r[2]) == 1, r[3] is DateTime d ? d : (DateTime?)null)).ToList();

    /// <summary>Les postes connectés au dossier ouvert, nommés d'après TELEPHONE et POSTECONNECTE (sinon TELEPHONE seul).</summary>
    private static List<PostesConnectes.Poste> PostesDuDossier()
    {
        var connexions = Connexions();
        DataTable noms;
        try { noms = Bdd.Requete(PostesConnectes.SqlNoms); }
        catch (Exception) { noms = Bdd.Requete(PostesConnectes.SqlNomsSansCollaborateurs); }
        return PostesConnectes.Liste(connexions,
            noms.Rows.Cast<DataRow>().Select(r => (Texte(r[0]), Texte(r[1]), Texte(r[2]))).ToList(), Dossiers.NomLogiciel);
    }

    /// <summary>Les postes que compte le service de licence d'un PC serveur, tous dossiers ; aucun s'il ne répond pas.</summary>
    private static List<PostesConnectes.Poste> PostesDuService(string serveur)
    {
        try { return DemandeService(serveur, PostesConnectes.EntetePostes, PostesConnectes.FinPostes).Select(PostesConnectes.Lit).Where(p => p != null).ToList()!; }
        catch (Exception) { return new(); }
    }

    /// <summary>
    /// Les postes qui occupent une licence : ceux du dossier ouvert et, en client/serveur, ceux des autres dossiers
    /// du PC serveur (service de licence).
    /// </summary>
    public static List<PostesConnectes.Poste> Postes()
    {
        var postes = PostesDuDossier();
        return Globales.ModeFonctionnement == "CS" ? PostesConnectes.Fusion(postes, PostesDuService(Globales.gsAdresseServeur)) : postes;
    }

    /// <summary>Les autres postes connectés au dossier ouvert (libellés).</summary>
    public static List<string> AutresPostesDuDossier() => PostesDuDossier().Where(p => !p.CetAppareil).Select(p => p.Libelle).ToList();

    /// <summary>
    /// Une demande au service de licence d'un PC (port 3115, par le tunnel en accès à distance) : la première ligne
    /// de réponse si fin est null, sinon les lignes jusqu'à la ligne de fin.
    /// </summary>
    private static List<string> DemandeService(string serveur, string ligne, string? fin)
    {
        var (hote, port) = AccesDistant.Cible(serveur, PortService);
        using var tcp = new TcpClient();
        if (!tcp.ConnectAsync(hote, port).Wait(3000)) throw new IOException("Le service de licence du PC serveur ne répond pas.");
        tcp.ReceiveTimeout = 15000;
        using var flux = tcp.GetStream();
        byte[] d = Encoding.UTF8.GetBytes(ligne + "\n");
        flux.Write(d, 0, d.Length);
        using var lecteur = new StreamReader(flux, Encoding.UTF8);
        var lignes = new List<string>();
        for (string? l = lecteur.ReadLine(); l != null; l = lecteur.ReadLine())
        {
            l = l.Trim();
            if (fin == null) { lignes.Add(l); break; }
            if (l == fin) break;
            if (l != "") lignes.Add(l);
        }
        return lignes;
    }
}
