namespace ELMEFEN.Donnees;

// Les fiches d'échange des vérifications d'entreprise (voir Procedures) : API Sirene de l'INSEE et service VIES.
// Chaque texte part vide ; les appels les remplissent de ce qu'ils ont lu.

/// <summary>Session de l'API Sirene : la clé d'intégration.</summary>
public class stSessionINSEE
{
    public string sCleAPI = "";
}

/// <summary>Unité légale lue par son SIREN.</summary>
public class stInfoEntreprise
{
    public string sSIREN = "";
    public string sRaisonSociale = "";
    public string sDateCreation = "";
    public string sDateCessation = "";
    public string sCodeAPE = "";
    public bool bActif;
}

/// <summary>Établissement lu par son SIRET.</summary>
public class stInfoEtablissement
{
    public string sSIRET = "";
    public string sSIREN = "";
    public string sRaisonSociale = "";
    public string sCodeAPE = "";
    public string sAdresse = "";
    public string sCP = "";
    public string sVille = "";
    public string sPays = "";
    public bool bActif;
    public bool bSiegeSocial;
}

/// <summary>Numéro de TVA intracommunautaire vérifié par VIES.</summary>
public class stInfoTVAIntracom
{
    public string sNumeroTVA = "";
    public string sCodePays = "";
    public string sNumeroSansPays = "";
    public string sNomEntreprise = "";
    public string sAdresse = "";
    public string sDateConsultation = "";
    public bool bValide;
}
