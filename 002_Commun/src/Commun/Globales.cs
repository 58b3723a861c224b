/*
 * Application-wide mutable state kept as public static fields, read and written directly by any
 * code in the process. It also holds constants for external service endpoints and the currency
 * label used when formatting amounts. LitDevise loads that label from the SOCIETE table into
 * NomDevise. FormatMontant and Montant read NomDevise each time they are called. They therefore
 * show the configured currency only after LitDevise has run, and "€" before that.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace ZalriTix.Commun;

//Ce fichier contient les classes de données globales à l'application

public static class Globales
{
    public static long gnUtilisateur;
    public static long gnRechIdClient;
    public static long IdAutoStocké;
    public static int NumVersion;
    public static DataRow EnregProduitDuplic;
    public static long GVarIdPlanSalle = 0;
    public static long gVarIdNomPlanSalle = 0;
    public static bool bUtilisePlanSalle = false;
    public static bool gbActivé;
    public static int gnPort;
    public static string gsGPWPersonne = "";
    public static bool ControleBDD = false;
    public static string DossierStocké = "";
    /// <summary>
    /// Starts at 0 until some code assigns it.
    /// </summary>
    public static decimal MonCoefPolice = 0;
    public static string RepDossier = "";
    public static string ChampTexte = "SAI_RIEN";

    public static bool bChangementVendeur = false;
    public static bool ChangementTable = false;
    public static long RechNumClientModifie = 0;
    public static string ListeCBI = "";
    public static string ListeCBF = "";

    /// <summary>
    /// PoliceTexte and policegraph are two separate Font objects with identical settings, created
    /// when the class is first used; changing or disposing one does not affect the other.
    /// </summary>
    public static System.Drawing.Font PoliceTexte = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
    public static System.Drawing.Font policegraph = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
    /// <summary>
    /// The only readonly field here: the colour cannot be reassigned, unlike the fonts above it.
    /// </summary>
    public static readonly Color CouleurPoliceGraph = Color.FromArgb(93, 94, 94);
    public static int CasDemandeBanque = 0;
    public static bool CasDemandeCP = false;
    public static bool bUtiliseTPE = false;
    public static bool bBIPS = false;
    public static bool bSaufAdministrateur = false;
    public static string NomdelaCaisse = "";
    public static int ChoixForceMAJ = 1;
    public static bool EnModifTicketRegle = false;
    public static long nIdTicket = 0;
    public static long nIdBL = 0;
    public static long nIdDevis = 0;
    public static long nIdCde = 0;
    public static long nIdTransfert = 0;
    public static string RechPrenomVendeur = "";
    public static string ImpTicket = "";
    public static string ImpA4 = "";
    public static string ImpEtiq = "";

    public static int ValPortCom = 0;
    public static int ValBauds = 0;
    public static int CasAfficheur = 0;
    public static int CasEtiquette = 0;
    public static int CasTiroir = 0;
    public static int HLigneZR = 0;
    public static int LColonneZR = 0;
    public static int HPoliceZR = 0;
    public static string Mess1 = "";
    public static string Mess2 = "";
    public static bool bIconiserFurtive = false;
    public static bool bFormation = false;
    public static bool bPasRenduMonnaie = false;
    public static bool bModeDevis = false;
    public static string VarPrefixeNumerotation = "";
    public static bool bLoginSansPassword = false; // Variable permettant d'indiquer si on se log à l'application ouverte
    public static bool bUtilisationTactile = false;

    /// <summary>
    /// These fields are typed int despite their b prefix and all start at 0.
    /// </summary>
    public static int bMultiClient = 0;
    public static int bMultiCC = 0;
    public static int bMultiPF = 0;
    public static int bMultiProduit = 0;
    public static int bMultiStock = 0;
    public static int bMultiTarif = 0;
    public static string IdentifiantTPVMM = "";
    public static bool EnCoursSynchro = false;

    public static int VarDeviseAffichee = 0; // Sélecteur de devise affichée (0 = euro, 1 = autre devise)
    public static int VarDeviseMemorise = 0; // valeur de VarDeviseAffichee lors de la dernière lecture de la devise
    public static string NomDevise = "€";    // valeur de € ou autre devise selon VarDeviseAffichee

    /// <summary>Lit le nom de la devise affichée (paramètre "DEVISE AFFICHÉE") ; défaut "€".</summary>
    public static void LitDevise()
    {
        // If the query or the conversion throws, NomDevise falls back to "€", even when another
        // currency was loaded earlier.
        try
        {
            // FIRST 1 limits the result to a single row of SOCIETE.
            object v = Bdd.Valeur("SELECT FIRST 1 DEVISEAFFICHEE FROM SOCIETE");
            // An empty table (null) or a NULL column (DBNull) both become ""; other values are
            // trimmed, so "  CHF " gives "CHF".
            string d = v is null || v is DBNull ? "" : Convert.ToString(v).Trim();
            // A blank setting yields the default symbol, so NomDevise is never empty after this
            // call.
            NomDevise = d == "" ? "€" : d;
        }
        catch (Exception) { NomDevise = "€"; }
    }

    /// <summary>Masque de formatage monétaire (Format C# / grilles) : "#,##0.00 '€'".</summary>
    public static string FormatMontant => "#,##0.00 \"" + NomDevise.Replace("\"", "") + "\"";

    /// <summary>Affichage d'un montant : "12,50 €" (espace avant le symbole, style Windows français).</summary>
    public static string Montant(decimal v)
        => v.ToString("#,##0.00", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")) + " " + NomDevise;
    public static string IdDecante = "";
    public static string MaChaineLicence = "";
    public static string sCode1Crypté = "";
    public static string sCode2Crypté = "";
    public static string sCode1Decrypté = "";
    public static string sCode2Décrypté = "";
    public static string gsCodeEnregistrement = "";
    public static string gsCode2 = "";
    public static string gsCode1 = "";
    public static string gsNomPC = "";
    public static string LogicielSelect = "TELRALOR2";
    public static int ValeurLogiciel = 0;
    public static int QL = 1;
    public static bool PCServeur = false;
    public static string ModeFonctionnement = "";
    public static string gsAdresseServeur = "";
    public static string gsUtilisateur = "";
    public static string gsMotdePasse = "";
    public static string gsNomBase = "";
    public static string gsCheminBaseServeur = "";
    public static string gsFichierConfig = "";
    public static string gsScanTokenEnCours = "";
    public static string gsTokenPennylane = "";
    public static string gsErreurSync = "";
    public static int CommentMAJPrixpro = 1;
    public static string gsURLService = "https://webservice.example";
    public static string gsCleAPI = "";
    public static bool gbEstMaitre = false;
    /// <summary>
    /// A computed property: it reads Parametres on every access, so it always reflects the current
    /// setting.
    /// </summary>
    public static bool bNePasUtiliseClavierVirtuel => Parametres.NePasUtiliserClavierVirtuel;
    /// <summary>
    /// Created when the class is first used, so the list starts empty rather than null.
    /// </summary>
    public static List<st_Stock> gtabTousLesStocks = new();
    /// <summary>
    /// These const URLs are compiled into the code that uses them; changing one requires
    /// recompiling its callers.
    /// </summary>
    public const string cURL_SIRENE = "https://api.insee.fr/api-sirene/3.11";
    public const string cURL_VIES = "https://ec.europa.eu/taxation_customs/vies/rest-api/ms";
    /// <summary>
    /// CST_TIMER_SCAN is a constant, while gnTimerScan is a separate mutable field that starts at
    /// 0.
    /// </summary>
    public const int CST_TIMER_SCAN = 1;
    public static int gnTimerScan = 0;
    public const string cURL_PENNYLANE = "https://app.pennylane.com/api/external/v2";
    public static int gnDerniereVersionProduits = 0;
    public static int gnDerniereVersionTarifs = 0;
    public static int gnDerniereVersionStocks = 0;
    public static int gnDerniereVersionClients = 0;
    public static string gsExpéditeur = "";
    public static string gsNomCave = "";
    public static string gsRepFicAt = "";
    /// <summary>
    /// Created when the class is first used, so it is ready before any assignment.
    /// </summary>
    public static STDataFact stMaDataFact = new();
    /// <summary>
    /// The three constants take the distinct values 1, 2 and 3.
    /// </summary>
    public const int cDECADE_1 = 1;
    public const int cDECADE_2 = 2;
    public const int cDECADE_3 = 3;
    public const string cURL_PRODPDP = "https://api.superpdp.tech";
    /// <summary>
    /// Each endpoint path starts with "/" and is meant to be joined to the base address declared
    /// just above.
    /// </summary>
    public const string cENDPOINT_TOKEN = "/oauth2/token";
    public const string cENDPOINT_INVOICES = "/v1.beta/invoices";
    public const string cENDPOINT_TRANSACTIONS = "/v1.beta/b2c_transactions";
    public const string cENDPOINT_PAIEMENTS = "/v1.beta/b2c_payments";
    public static bool bEstConnectealaPA = false;
    public static bool gbFlagPasAssujettiTva = false;
    public const string cCAT_VENTE = "TLB1";
    public const string cROLE_VENDEUR = "SE";
    public static bool CasTicketDejaRemonte = false;
    public static int VarGlobaleQuelBto = 1;
    public static bool VarCasAvoir = false;
}
