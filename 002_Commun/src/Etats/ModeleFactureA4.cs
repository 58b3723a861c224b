using System.Collections.Generic;

namespace ZalriTix.Etats
{
    // Toutes les variables de la facture.
    public sealed class DonneesFactureA4
    {
        public string GenCode = "", Societe = "", NomClient = "", Adresse = "", CodePostal = "", Ville = "", Pays = "";
        public string Siren = "", Intracom = "";
        public byte[] Logo;
        public string LibDate = "", LibPiece = "", LibCodeClient = "", LibDelai = "", LibEcheance = "", LibModePaiement = "";
        public decimal TotHT, TotTVA, TotTTC, TotAcompte, NetARegler;
        public readonly List<(string Ref, string Designation, string Unite, decimal Qte, decimal Pu, decimal Remise, decimal MontantHT, decimal TauxTVA)> Lignes = new();
        public readonly List<(decimal Taux, decimal Base, decimal Montant)> Tva = new();
        public readonly List<(string Libelle, decimal Montant)> Reglements = new();
        public string Commentaire = "", InfosLegales = "", Coordonnees = "";
    }

    // Facture, format A4 : nom du modèle, titres des colonnes, position du numéro de page, décimales du prix unitaire, police des infos.
    public sealed record ModeleFactureA4(string Nom, string[] Titres, float YNumeroPage, int DecimalesPU, string PoliceInfos);
}
