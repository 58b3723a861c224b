using System.Data;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading;

using ELMEFEN.Donnees;

namespace ZalriTix.Commun;

/// <summary>
/// Procédures utilitaires partagées de CampinGest.
///
/// On y trouve les routines génériques réutilisables :
///   - Nom de fenêtre pour les préférences,
///   - Vérification des droits du groupware,
///   - Journal des opérations sur facture,
///   - Code à barres et lampe Verr. Maj. pour le lecteur,
///   - Procédures diverses.
///
/// Parle à l'API INSEE Sirene et au service VIES de la Commission Européenne
/// pour vérifier l'existence légale d'un client professionnel.
///   - SIREN : 9 chiffres. Clé API INSEE requise (portail-api.insee.fr).
///   - SIRET : 14 chiffres. SIREN + NIC (5 chiffres suffixe).
///   - TVA UE : service VIES, sans authentification.
/// </summary>
public static class Procedures
{
    /// <summary>Retour chariot pour les messages de dialogue.</summary>
    private const string RC = "\r\n";

    // URL des API utilisées
    private const string cURL_SIRENE = "https://api.insee.fr/api-sirene/3.11";
    private const string cURL_VIES = "https://ec.europa.eu/taxation_customs/vies/rest-api/ms";

    // Etat des touches du clavier, utilisé pour caractériser la lampe Verr. Maj. en cas de lecteur de codes à barres
    [System.Runtime.InteropServices.DllImport("user32.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Winapi)]
    private static extern short GetKeyState(int nVirtKey);

    [System.Runtime.InteropServices.DllImport("user32.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Winapi)]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);

    public static void InitialiserTokenPennylane()
    {
    }

    /// <summary>
    /// Retourne le nom de la fenêtre à utiliser pour la lecture et sauvegarde des préférences.
    ///
    /// Si la feuille a une AccessibleName définie, on l'utilise
    /// (les '\' sont remplacés par '-', qui ne sont pas autorisés dans
    /// un nom de section d'INI). Sinon, on prend le nom de la classe
    /// C# (équivalent au Name() de VB6).
    /// </summary>
    public static string NomFenetre(System.Windows.Forms.Form f)
    {
        // The name becomes part of the registry key in PositionFenetre, where a '\' would create a
        // subkey. Forms of the same class without an AccessibleName share one entry.
        if (!string.IsNullOrEmpty(f.AccessibleName))
            return f.AccessibleName.Replace("\\", "-");
        return f.GetType().Name;
    }

    public static void CreationBases()
    {
    }

    /// <summary>
    /// Lit la clé API INSEE depuis les secrets (Secrets.Lit).
    /// </summary>
    public static stSessionINSEE SessionINSEE()
    {
        return new stSessionINSEE
        {
            sCleAPI = Secrets.Lit("CleINSEE")
        };
    }

    // Client HTTP statique pour réutiliser le pool de connexions entre
    // les appels INSEE et VIES. Évite l'overhead du handshake TLS à
    // chaque vérification SIREN/SIRET.
    private static readonly HttpClient HttpApi = new();

    /// <summary>
    /// Effectue un GET sur l'API. Retourne le code HTTP et le corps,
    /// ou 0 et le message d'erreur en cas d'exception.
    /// </summary>
    private static (int Code, string Contenu) HttpGet(string url, params (string Nom, string Valeur)[] entetes)
    {
        try
        {
            using var requete = new HttpRequestMessage(HttpMethod.Get, url);
            requete.Headers.TryAddWithoutValidation("Accept", "application/json");
            foreach (var (nom, valeur) in entetes)
                requete.Headers.TryAddWithoutValidation(nom, valeur);
            using var reponse = HttpApi.SendAsync(requete).GetAwaiter().GetResult();
            // The status is returned for every response, including 4xx and 5xx. The body is kept
            // for the error messages.
            return ((int)reponse.StatusCode, reponse.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }
        catch (Exception ex)
        {
            // Code 0 means no HTTP response was received. It reaches the default branches of the
            // callers along with the exception text.
            return (0, ex.Message);
        }
    }

    /// <summary>
    /// Analyse une réponse JSON. Retourne un JsonElement par défaut si le
    /// contenu n'est pas un JSON correct.
    /// </summary>
    private static JsonElement LitJson(string contenu)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(contenu);
            // The element is cloned because the document is disposed when leaving the using block.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// Indique si un champ JSON est vide ou vaut "0".
    /// </summary>
    private static bool Vide(JsonElement e, string nom)
    {
        string s = WS.Texte(e, nom);
        // "0" counts as empty, for both text fields and numeric fields.
        return s == "" || s == "0";
    }

    /// <summary>
    /// Retire les espaces de début et de fin ; une chaîne nulle donne "".
    /// </summary>
    private static string SansEspace(string s) => (s ?? "").Trim();

    /// <summary>
    /// Valide le format d'un SIREN sans appel réseau.
    ///
    /// Utile pour valider côté client avant d'envoyer requête à l'API
    /// (économise des quotas et affiche de l'erreur plus vite).
    /// </summary>
    public static bool ValiderFormatSIREN(string? sSIREN)
    {
        // Only the ends are trimmed, so " 123456789 " is accepted but "123 456 789" is rejected.
        string s = SansEspace(sSIREN ?? "");
        return s.Length == 9 && s.All(char.IsDigit);
    }

    /// <summary>
    /// Valide le format d'un SIRET sans appel réseau.
    /// </summary>
    public static bool ValiderFormatSIRET(string? sSIRET)
    {
        string s = SansEspace(sSIRET ?? "");
        return s.Length == 14 && s.All(char.IsDigit);
    }

    /// <summary>
    /// Traduit un code HTTP de l'API Sirene en message d'erreur.
    /// </summary>
    private static void ErreurSirene(int code, string libelle, string valeur, string contenu)
    {
        switch (code)
        {
            case 404:
                Outils.Erreur($"{libelle} {valeur} inconnu dans le répertoire Sirene.");
                break;
            case 401:
                Outils.Erreur("Token expire - reconnexion nécessaire.");
                break;
            case 429:
                Outils.Erreur("Quota dépassé (30 req/min) - réessayez dans quelques instants.");
                break;
            case 403:
                Outils.Erreur("Accès refusé - vérifiez votre souscription sur portail-api.insee.fr");
                break;
            default:
                Outils.Erreur($"Erreur API Sirene [{code.ToString(CultureInfo.InvariantCulture)}] : " + contenu);
                break;
        }
    }

    /// <summary>
    /// Vérifie un SIREN auprès de l'API INSEE Sirene.
    ///
    /// Elle vérifie l'existence légale d'une entreprise française et renvoie
    /// raison sociale, code APE, date création, état actuel
    /// (actif/cessé). Lit la première période du tableau
    /// <c>periodesUniteLegale</c>.
    /// </summary>
    public static stInfoEntreprise verifierSiren(stSessionINSEE stSession, string sSIREN)
    {
        // On any failure the result keeps an empty sSIREN. Callers should check that field, not
        // the other fields.
        var stInfo = new stInfoEntreprise();
        sSIREN = SansEspace(sSIREN);

        if (!ValiderFormatSIREN(sSIREN))
        {
            Outils.Erreur("SIREN invalide - doit contenir exactement 9 chiffres.");
            return stInfo;
        }

        var (iCode, sContenu) = HttpGet($"{cURL_SIRENE}/siren/{sSIREN}",
            ("X-INSEE-Api-Key-Integration", stSession.sCleAPI));

        if (iCode != 200) { ErreurSirene(iCode, "SIREN", sSIREN, sContenu); return stInfo; }

        JsonElement uniteLegale = WS.Champ(LitJson(sContenu), "uniteLegale");
        // Only the first period is read. An empty list gives a default element, so the fields read
        // from it come back empty.
        JsonElement periode = WS.Liste(uniteLegale, "periodesUniteLegale").FirstOrDefault();

        stInfo.sSIREN = sSIREN;
        stInfo.sRaisonSociale = WS.Texte(periode, "denominationUniteLegale");
        stInfo.sDateCreation = WS.Texte(uniteLegale, "dateCreationUniteLegale");
        // Only "A" counts as active. A missing state counts as ceased and shows the message for a
        // ceased company.
        stInfo.bActif = WS.Texte(periode, "etatAdministratifUniteLegale") == "A";
        stInfo.sCodeAPE = WS.Texte(periode, "activitePrincipaleUniteLegale");

        // Si pas de raison sociale on passe sur le prénom et le nom de l'entreprise individuelle
        if (stInfo.sRaisonSociale == "")
            stInfo.sRaisonSociale = SansEspace(WS.Texte(uniteLegale, "prenom1UniteLegale") + " " + WS.Texte(uniteLegale, "nomUniteLegale"));

        if (!stInfo.bActif)
        {
            stInfo.sDateCessation = WS.Texte(uniteLegale, "dateFermetureUniteLegale");
            Outils.Erreur("Entreprise cessee" + (stInfo.sDateCessation != "" ? " depuis le " + stInfo.sDateCessation : "."));
        }
        else
        {
            Outils.Info("SIREN valide :" + RC + "Raison sociale : " + stInfo.sRaisonSociale + RC + "Code APE : " + stInfo.sCodeAPE + RC + "Créée le : " + stInfo.sDateCreation);
        }

        return stInfo;
    }

    /// <summary>
    /// Vérifie un SIRET auprès de l'API Sirene.
    ///
    /// Renvoie l'adresse complète du SIRET (rue, CP, ville), la raison
    /// sociale (héritée de l'unité légale), état actuel,
    /// siège ou pas.
    /// </summary>
    /// <param name="toast">Notification discrète en cas de succès.</param>
    public static stInfoEtablissement VerifierSIRET(stSessionINSEE stSession, string sSIRET, Action<string>? toast = null)
    {
        var stInfo = new stInfoEtablissement();
        sSIRET = SansEspace(sSIRET);

        if (!ValiderFormatSIRET(sSIRET))
        {
            Outils.Erreur("SIRET invalide - doit contenir exactement 14 chiffres.");
            return stInfo;
        }

        var (iCode, sContenu) = HttpGet($"{cURL_SIRENE}/siret/{sSIRET}",
            ("X-INSEE-Api-Key-Integration", stSession.sCleAPI));

        if (iCode != 200) { ErreurSirene(iCode, "SIRET", sSIRET, sContenu); return stInfo; }

        JsonElement etablissement = WS.Champ(LitJson(sContenu), "etablissement");
        JsonElement adresse = WS.Champ(etablissement, "adresseEtablissement");
        JsonElement uniteLegale = WS.Champ(etablissement, "uniteLegale");
        JsonElement periode = WS.Liste(etablissement, "periodesEtablissement").FirstOrDefault();

        stInfo.sSIRET = sSIRET;
        // The slice is valid because the 14-digit check above has passed.
        stInfo.sSIREN = sSIRET[..9];
        stInfo.bActif = WS.Texte(periode, "etatAdministratifEtablissement") == "A";
        stInfo.bSiegeSocial = WS.Vrai(etablissement, "etablissementSiege");
        stInfo.sCodeAPE = WS.Texte(etablissement, "activitePrincipaleEtablissement");
        stInfo.sPays = "FR";

        stInfo.sRaisonSociale = Vide(uniteLegale, "denominationUniteLegale")
            ? "" : WS.Texte(uniteLegale, "denominationUniteLegale");

        // Si pas de raison sociale on passe sur le prénom usuel
        // (à défaut le premier prénom) + nom de l'entreprise individuelle
        if (stInfo.sRaisonSociale == "")
        {
            string pre = WS.Texte(uniteLegale, "prenomUsuelUniteLegale");
            if (pre == "") pre = WS.Texte(uniteLegale, "prenom1UniteLegale");
            stInfo.sRaisonSociale = SansEspace(pre + " " + WS.Texte(uniteLegale, "nomUniteLegale"));
        }
        if (stInfo.sRaisonSociale == "")
            stInfo.sRaisonSociale = SansEspace(WS.Texte(uniteLegale, "prenom1UniteLegale") + " " + WS.Texte(uniteLegale, "nomUniteLegale"));

        string numero = Vide(adresse, "numeroVoieEtablissement") ? "" : WS.Texte(adresse, "numeroVoieEtablissement");
        string complement = Vide(adresse, "complementAdresseEtablissement") ? "" : WS.Texte(adresse, "complementAdresseEtablissement");
        stInfo.sAdresse = SansEspace(numero + " " + complement + " "
            + WS.Texte(adresse, "typeVoieEtablissement") + " " +
            WS.Texte(adresse, "libelleVoieEtablissement"));
        stInfo.sCP = WS.Texte(adresse, "codePostalEtablissement");
        stInfo.sVille = WS.Texte(adresse, "libelleCommuneEtablissement");

        // On success only the optional toast is shown, with no message box, unlike verifierSiren.
        if (!stInfo.bActif)
            Outils.Erreur("Etablissement fermé.");
        else if (toast != null)
            toast("SIRET valide de l'entreprise : " + stInfo.sRaisonSociale);

        return stInfo;
    }

    /// <summary>
    /// Vérifie un SIRET auprès de l'API Sirene et demande confirmation
    /// avant la mise à jour de la fiche client.
    ///
    /// Le remplissage des champs de la partie appelante n'est pas dans cette fonction.
    /// </summary>
    /// <param name="toast">Notification discrète en cas de succès.</param>
    public static stInfoEtablissement? RemplirFicheClientDepuisSIRET(stSessionINSEE stSession,
                                         string sSIRET, Action<string>? toast = null)
    {
        stInfoEtablissement stInfo = VerifierSIRET(stSession, sSIRET, toast);

        // Returns null on any lookup failure, for a closed establishment, or when the user
        // declines the update.
        if (stInfo.sSIRET == "" || !stInfo.bActif)
            return null;

        if (Outils.OuiNon(
            "Les informations récupérées sur cette entreprise sont :" + RC + RC +
             "Société : " + stInfo.sRaisonSociale + RC +
             "SIREN : " + stInfo.sSIREN + RC +
             "SIRET : " + stInfo.sSIRET + RC +
             "Adresse : " + stInfo.sAdresse + RC +
             "Code postal : " + stInfo.sCP + RC +
             "Ville : " + stInfo.sVille + RC + RC +
             "Souhaitez vous mettre la fiche à jour ?") == false)  return null;

        return stInfo;
    }

    /// <summary>
    /// Calcule le numéro de TVA intracommunautaire français
    /// avec sa clé algorithmique.
    /// </summary>
    public static string CalculerINTRAFR(string sSIREN)
    {
        // Example: for SIREN 123456789, 123456789 % 97 = 39, then (12 + 3 × 39) % 97 = 129 % 97 =
        // 32, which gives "FR32123456789".
        long lSiren = (long)Outils.Val(sSIREN);
        long lCle = (12 + 3 * (lSiren % 97)) % 97;
        // The "00" format keeps keys below 10 at two digits, for example 5 becomes "05".
        return "FR" + lCle.ToString("00", CultureInfo.InvariantCulture) + sSIREN;
    }

    /// <summary>
    /// Découpe un numéro TVA intracom. complet en code pays
    /// (2 lettres) + numéro.
    /// </summary>
    public static void DecouperNumeroTVA(string sNumeroTVA, out string sCodePays, out string sNumero)
    {
        string n = SansEspace((sNumeroTVA ?? "").ToUpperInvariant());
        // Example: "fr32123456789" gives "FR" and "32123456789". A single character goes entirely
        // into the country code and leaves the number empty.
        sCodePays = n.Length >= 2 ? n[..2] : n;
        sNumero = n.Length >= 2 ? n[2..] : "";
    }

    /// <summary>
    /// Valide le format général d'un numéro de TVA intracommunautaire.
    /// Accepte tout code pays de 2 lettres majuscules suivi d'un numéro.
    /// </summary>
    public static bool ValiderFormatTVA(string? sNumeroTVA)
    {
        string n = SansEspace((sNumeroTVA ?? "").ToUpperInvariant());
        // Only the two leading letters are checked. The minimum of 4 characters requires at least
        // two characters after the country code.
        return n.Length >= 4 && n[0] >= 'A' && n[0] <= 'Z' && n[1] >= 'A' && n[1] <= 'Z';
    }

    /// <summary>
    /// Vérifie un numéro de TVA intracommunautaire via le service VIES de la
    /// Commission Européenne, sans authentification.
    /// </summary>
    public static stInfoTVAIntracom VerifierTVAIntracom(string? sNumeroTVA)
    {
        var stInfo = new stInfoTVAIntracom();
        string n = SansEspace((sNumeroTVA ?? "").ToUpperInvariant());

        if (!ValiderFormatTVA(n))
        {
            Outils.Erreur("Numéro TVA invalide - doit commencer par le code pays (ex: BE, FR, DE...)");
            return stInfo;
        }

        DecouperNumeroTVA(n, out string sCodePays, out string sNumeroSansPays);

        // These fields are filled before the network call, so they are set even when the check
        // fails. Use bValide to know whether it succeeded.
        stInfo.sNumeroTVA = n;
        stInfo.sCodePays = sCodePays;
        stInfo.sNumeroSansPays = sNumeroSansPays;

        // VIES takes the country code and the number separately in its path.
        var (iCode, sContenu) = HttpGet($"{cURL_VIES}/{sCodePays}/vat/{sNumeroSansPays}");

        // Status HTTP 200 OK
        switch (iCode)
        {
            case 200:
                JsonElement res = LitJson(sContenu);
                // When userError is missing, empty or "0", the switch is skipped. Any value other
                // than "VALID" returns with bValide still false.
                if (!Vide(res, "userError"))
                {
                    switch (WS.Texte(res, "userError"))
                    {
                        // Réponse valide
                        case "VALID":
                            break;

                        // Trop de requêtes simultanées vers cet état membre
                        case "MS_MAX_CONCURRENT_REQ":
                            Outils.Erreur($"Le service de vérification TVA de ce pays est momentanément saturé.{RC}Réessayez dans quelques secondes.");
                            return stInfo;

                        // Etat membre indisponible
                        case "MS_UNAVAILABLE":
                            Outils.Erreur("Le service de vérification TVA de ce pays est temporairement indisponible.");
                            return stInfo;

                        // Saisie invalide
                        case "INVALID_INPUT":
                            Outils.Erreur("Format du numéro TVA invalide.");
                            return stInfo;

                        // Autre erreur
                        default:
                            Outils.Erreur("Erreur VIES : " + WS.Texte(res, "userError"));
                            return stInfo;
                    }
                }
                // The name and address are read only when the response carries them, so they can
                // stay empty even for a valid number.
                stInfo.bValide = WS.Vrai(res, "isValid");
                stInfo.sDateConsultation = WS.Texte(res, "requestDate");

                // Certains états ne communiquent pas le nom et l'adresse de l'entreprise
                if (!Vide(res, "name")) stInfo.sNomEntreprise = WS.Texte(res, "name");
                if (!Vide(res, "address")) stInfo.sAdresse = WS.Texte(res, "address");

                if (stInfo.bValide)
                {

                    Outils.Info("Numéro TVA valide :" + RC +
                        "Numéro : " + n + RC +
                        "Pays : " + sCodePays + RC +
                        "Entreprise : " + stInfo.sNomEntreprise + RC +
                        "Adresse : " + stInfo.sAdresse + RC +
                        "Consulté le : " + stInfo.sDateConsultation);

                }
                else
                {
                    Outils.Erreur("Numéro TVA invalide ou inactif : " + n + RC +
                        "Vérifiez le numéro communiqué par votre client.");
                }
                break;

            // Status HTTP 404 : numéro inconnu
            case 404:
                Outils.Erreur($"Numéro TVA introuvable : {n}{RC}Le code pays {sCodePays} est peut-être incorrect.");
                break;

            // Status HTTP 400 : requête invalide
            case 400:
                Outils.Erreur("Requête invalide - vérifiez le format du numéro TVA.");
                break;

            // Status HTTP 500 ou 503 : service momentanément indisponible
            case 500:
            case 503:
                Outils.Erreur("Service VIES temporairement indisponible." + RC +
                    "Réessayez dans quelques instants." + RC +
                    "Note : certains pays ont des périodes de maintenance.");
                break;

            // Autre status, erreur générale
            default:
                Outils.Erreur($"Erreur API VIES [{iCode.ToString(CultureInfo.InvariantCulture)}] : {sContenu}");
                break;
        }

        return stInfo;
    }

    /// <summary>
    /// Vérifie si l'utilisateur courant possède un droit d'accès donné.
    ///
    /// La logique :
    /// 1) Sans groupware (PERSONNE.IDGROUPWARE = 0 ou NULL) => accès accordé.
    /// 2) Avec groupware, vérifie le booléen de la colonne correspondante
    ///    du droit dans la table GROUPWARE.
    /// </summary>
    /// <remarks>
    /// Seuls les droits de la liste <see cref="DroitsGroupware"/> sont acceptés
    /// comme nom de colonne.
    /// </remarks>
    public static bool VerifGroupware(string? droit)
    {
        DataRow? ligne = Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", Globales.gnUtilisateur);
        if (ligne == null)
            return false;

        // A NULL or 0 group means the user has every right. A user with no PERSONNE row gets none.
        long idGw = ligne["IDGROUPWARE"] is DBNull ? 0L : Convert.ToInt64(ligne["IDGROUPWARE"]);
        if (idGw == 0)
            return true;

        // The list uses ordinal comparison, so the right must be written with exactly the casing
        // used in DroitsGroupware.
        if (droit == null || !DroitsGroupware.Contains(droit))
            return false;

        // The right is placed in the SQL text because a parameter cannot name a column. Only names
        // that passed the list check above get here.
        object? val = Bdd.Valeur(
            $"SELECT {droit.ToUpperInvariant()} FROM GROUPWARE WHERE IDGROUPWARE = @ID",
            ("@ID", idGw));
        // Only a stored value equal to 1 grants the right. NULL, a missing row or any other value
        // refuses it.
        return val != null && val != DBNull.Value && Convert.ToInt32(val) == 1;
    }

    /// <summary>
    /// La liste se doit de correspondre à la table GROUPWARE.
    /// </summary>
    private static readonly HashSet<string> DroitsGroupware = new(StringComparer.Ordinal)
    {
        "C_Client", "C_Produit",
        "M_Client", "M_Produit", "S_Client", "S_Produit",
        "A_Groupware", "A_Caisse", "A_ParamCaisse", "A_TVA", "C_Fournisseur",
        "M_Fournisseur", "S_Fournisseur", "A_Collaborateur", "A_Fidelite",
        "A_Produit", "A_Client", "A_Facturation", "CA_Cloture", "A_Stock",
        "A_NUMEROPIECE", "A_EtatRequete", "A_Journal", "CA_Ticket",
        "CA_ModifRegle", "CA_ReglementTicket", "CA_Stock", "CA_AjoutEspece",
        "CA_RetraitEspece", "CA_Tiroir", "CA_CreerAvoir", "CA_VoirPF",
        "CA_OffrirProduitPF", "CA_ModifProduitPF", "CA_SupprPF", "CA_OffrirPF",
        "CA_Remise", "MAXREMISE", "CA_Prix", "A_Sauvegarde", "A_Restaure",
        "A_Licence", "C_CCA", "M_CCA", "V_CCA", "I_CCA", "R_CCA", "S_CCA",
        "G_CCA", "STAT_Periode", "STAT_Compta", "STAT_GrapheCA", "STAT_Diverses",
        "STAT_Frequentation", "STAT_Marge", "STAT_Jour", "STAT_Cloture",
        "CA_Rembourse", "CA_TicketNul", "CA_Echange", "CA_Reprendre", "A_Piece",
        "A_Fournisseur", "A_Commande", "A_CdeenCours", "A_Solde", "A_Remise",
        "A_Cadeau", "S_ProduitSolde", "C_Commande", "S_CommandeVal",
        "S_CommandeAtt", "CF_Reception", "CF_Reliquat", "CF_ModifQ", "CF_Prix",
        "CF_Remise", "A_ImportArticle", "A_ImportClient", "A_ImportFournisseur",
        "A_Etiquette", "A_Publipostage", "C_Publipostage", "M_Publipostage",
        "A_EtatStock", "A_Inventaire", "A_Reception", "C_MVSTOCK", "M_MVSTOCK",
        "S_MVSTOCK", "I_Client", "I_EtiquetteCF", "I_Adresse",
        "I_EtiquetteProduit", "R_Facture", "A_RemiseaClient", "S_RemiseaClient",
        "C_PrixPromo", "M_PrixPromo", "S_PrixPromo", "M_Password", "A_Banque",
        "C_Remise", "M_Remise", "S_Remise", "A_RemiseCheque", "I_Remise",
        "STAT_Reglement", "I_Reglement", "A_ParametrageSMS", "A_AnalyseCampagne",
        "A_EnvoiSMSSeul", "M_HistoSMS", "I_AnalyseCampagne", "A_BaseSMS",
        "C_BaseSMS", "M_BaseSMS", "S_BaseSMS", "A_CampagneSMS", "M_CBCF",
        "A_VALEURFACIALE",
        "A_MAGASIN",
        "C_DEVIS", "S_DEVIS", "A_DEVIS",
        "C_ESPECES", "S_ESPECES", "STAT_SOLDECAISSE",
        "A_FORFAIT",
        "C_UTILISATION", "M_UTILISATION", "S_UTILISATION",
        "A_TOUCHERAPIDE",
        "A_MODEPAIEMENT",
        "A_BASTICKET",
        "A_NOMTARIF", "A_TARIFDECLINAISON",
        "V_PAPMP",
        "A_FAMILLE", "A_FORMAT", "A_VENTEVERRE",
        "A_MESSAGEMAIL", "A_SMTP",
        "A_FREQUENCESAUVEGARDE", "A_MODEFONCTIONNEMENT", "A_BASECRITIQUE",
        "A_BASEPREFERENCE", "A_IMPORTREGION", "A_IMPORTAPPELLATION",
        "C_CEPAGEPRODUIT", "M_CEPAGEPRODUIT", "S_CEPAGEPRODUIT",
        "C_METSPRODUIT", "S_METSPRODUIT",
        "A_TYPECLIENT",
        "C_CRITIQUEPRODUIT", "M_CRITIQUEPRODUIT", "S_CRITIQUEPRODUIT",
        "A_DECLINEVERRE", "A_CEPAGE", "A_SSFAMILLE", "A_PAYS", "A_REGION",
        "A_SSREGION", "A_DOMAINE", "A_APPELLATION", "A_CLASSEMENT", "A_COULEUR",
        "A_MILLESIME", "A_DEGRE", "A_UNITE", "A_FORFAITVENDU", "A_ANALYSEVERRE",
        "A_TCD", "A_JALCAISSE", "A_INTEGRITE", "A_EXPORTPRODUIT", "A_EXPORTCLIENT",
        "A_FAAEXPORT", "A_HISTOVENTE", "A_METS",
        "A_DETAILVENTECAISSE", "A_PREFERENCECLIENT", "A_PREFERENCEPRODUIT",
        "A_MEUBLE", "A_MEUBLEPRODUIT", "A_TB", "A_IMPORTCLASSEMENT",
        "A_BL", "S_BL", "A_MAIL", "A_TRANSFERT", "A_ETIQUETTEVIN_PHOTO", "A_FACTURX",
        "A_QRCODE_VENDEUR", "A_QRCODE_STATS", "A_FACTURE_PA", "A_STATUT_FACT_PA",
        "A_ENVOI_ANCIENNE_CC"
    };

    /// <summary>
    /// Génère un code à barres pour étiquettes, ticket, etc.
    ///
    /// Format : code + date (aaMMjj) + heure (HHmmss) + centièmes de seconde.
    /// </summary>
    public static string GenCodeBarre(int code)
    {
        DateTime now = DateTime.Now;
        // Cutting "yyyyMMdd" from index 2 keeps the six characters yyMMdd.
        string date = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture).Substring(2, 6);
        // Milliseconds divided by 10 give centiseconds from 0 to 99, always written on two digits.
        // The result is the code's digits followed by 14 characters, so code 12 gives 16
        // characters.
        string heure = now.ToString("HHmmss", CultureInfo.InvariantCulture) + (now.Millisecond / 10).ToString("00", CultureInfo.InvariantCulture);

        // Attente de 40 ms pour que deux générations successives ne donnent pas le même code.
        Thread.Sleep(40);

        // The 40 ms pause before returning is longer than one centisecond, so two calls made one
        // after the other on the same thread do not give the same code.
        return code.ToString(CultureInfo.InvariantCulture) + date + heure;
    }

    /// <summary>
    /// Remplace les tabulations par des espaces et retire les espaces en début et en fin de chaîne.
    /// </summary>
    public static string NettoyerChaine(string? chaine)
    {
        string s = chaine ?? "";
        s = s.Replace("\t", " ");
        return s.Trim();
    }

    /// <summary>
    /// Allume la lampe Verr. Maj. si elle est éteinte, pour la lecture des codes à barres des articles.
    /// </summary>
    public static void VerifClavierCodeBarre()
    {
        // Lecteur de codes à barres non utilisé
        if (Globales.ChoixForceMAJ == 2)
            return;

        // The low bit of GetKeyState shows whether Caps Lock is on. A press followed by a release
        // toggles it, so this is done only when the lamp is off.
        if ((GetKeyState(0x14) & 1) == 0) // 0x14 = VK_CAPITAL
        {
            keybd_event(0x14, 0x45, 0u, UIntPtr.Zero); // 0x14 = VK_CAPITAL, 0x45 = scancode
            keybd_event(0x14, 0x45, 2u, UIntPtr.Zero); // 2 = KEYEVENTF_KEYUP
        }
    }

    /// <summary>
    /// Indique qu'une fenêtre n'a pas encore été migrée vers la nouvelle base de données. Montre un message à l'utilisateur.
    /// </summary>
    /// <param name="nomFenetre"> Nom de la fenêtre, repris dans le message. </param>
    /// <returns> Toujours false. </returns>
    public static bool FenetrePasMigree(string nomFenetre)
    {
        Outils.Info("Fenêtre pas encore migrée : " + nomFenetre);
        return false;
    }

    /// <summary>
    /// Écrit une ligne dans la table LOGJOURNAL.
    /// </summary>
    /// <param name="casOperation">12 : Abandon, 13 : Enregistrement,
    ///        3 (mod. PU), 4 (nouvel article), 16 (PDF).</param>
    /// <param name="numeroFacture">Numéro de la facture concernée.</param>
    /// <param name="varPrixInitial">Utilisé en mode 3.</param>
    /// <param name="clientNomPrenom"> Nom et prénom du client. </param>
    public static void EcritureLog(int casOperation, object numeroFacture,
                                   object varProduit, object varRemise,
                                   object varPrixInitial, object varPrixCorrige, string clientNomPrenom = "")
    {
        string sNumeroFacture = EnTexte(numeroFacture);
        string sProduit = EnTexte(varProduit);
        string sRemise = EnTexte(varRemise);
        string sPrixInit = EnTexte(varPrixInitial);
        string sPrixCorr = EnTexte(varPrixCorrige);

        // Codes outside 1 to 18 write nothing. Each code reuses the generic parameters
        // differently, for example sRemise holds a quantity in 5 and an amount in 8.
        string? sDescriptif = casOperation switch
        {
            1 => $"Suppression du produit {sProduit} sur Facture n° {sNumeroFacture}",
            2 => $"Remise de {sRemise} % sur produit {sProduit} sur Facture n° {sNumeroFacture}",
            3 => $"Modification du prix unitaire du produit {sProduit} de {sPrixInit} en {sPrixCorr} sur Facture n° {sNumeroFacture}",
            4 => $"Ajout de {sPrixCorr} {sProduit} au prix unitaire de {sPrixInit} avec une remise de {sRemise} sur Facture n° {sNumeroFacture}",
            5 => $"Augmentation de {sRemise} la quantité du produit {sProduit} sur Facture n° {sNumeroFacture}",
            6 => $"Diminution de 1 la quantité du produit {sProduit} sur Facture n° {sNumeroFacture}",
            7 => $"Modification de la quantité par la touche Q du produit {sProduit} sur Facture n° {sNumeroFacture} ({sRemise})",
            8 => $"Règlement Facture par {sProduit} d'un montant de {sRemise} {Globales.NomDevise} sur Facture n° {sNumeroFacture}",
            9 => $"Modification d'un règlement sur Facture n° {sNumeroFacture} par {sProduit} d'un montant de {sRemise}",
            10 => $"Chargement pour consultation/modification de la Facture n° {sNumeroFacture}",
            11 => $"Changement du champ <Date> de la facture n° {sNumeroFacture}{sProduit}",
            12 => $"Facture n° {sNumeroFacture} libérée sans modification/création/enregistrement",
            13 => $"Enregistrement d'une nouvelle Facture n° {sNumeroFacture}",
            14 => $"Enregistrement de la Facture n° {sNumeroFacture} déjà existante avec toutes les modifications éventuelles précédentes",
            15 => $"Lancement impression de la Facture n° {sNumeroFacture}",
            16 => $"Génération de la Facture n° {sNumeroFacture} en PDF",
            17 => $"Sauvegarde des données dans {sNumeroFacture}",
            18 => $"Clôture journalière réalisée le {sNumeroFacture} pour la journée du {sProduit}",
            _ => null,
        };

        if (sDescriptif is null)
            return;

        // The description is cut to 250 characters and the machine name to 51.
        if (sDescriptif.Length > 250)
            sDescriptif = sDescriptif.Substring(0, 250);

        string nomPC = Environment.MachineName;
        Bdd.Ajoute("LOGJOURNAL", new Dictionary<string, object?>
        {
            ["DATEHEURELOG"] = DateTime.Now,
            ["DESCRIPTIF"] = sDescriptif,
            ["PERSONNE"] = Globales.gsGPWPersonne,
            ["TYPELOG"] = casOperation,
            ["NOMPC"] = Outils.Left(nomPC, 51),
        });
    }

    /// <summary>
    /// Numbers of every listed type go through decimal so that they share one format. The '/' in
    /// the date format is the current culture's date separator.
    /// </summary>
    private static string EnTexte(object? v) => v switch
    {
        null => "",
        decimal or double or float or int or long or short => Outils.Texte(Convert.ToDecimal(v)),
        DateTime d => d.ToString("dd/MM/yyyy HH:mm"),
        _ => Convert.ToString(v) ?? "",
    };
}
