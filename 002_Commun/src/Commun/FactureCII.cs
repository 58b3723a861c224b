namespace ZalriTix.Commun;

/// <summary>Une facture Factur-X telle que FacturX.LitXml la lit du XML CII : en-tête, lignes,
/// vendeur et acheteur, TVA, échéance et totaux.</summary>
public sealed class FactureCII
{
    public string Profil = "", Numero = "", Devise = "";
    /// <summary>
    /// Nullable, so an absent date stays distinct from a real one. Every other field starts out
    /// empty or zero.
    /// </summary>
    public DateTime? Date, Echeance;
    public readonly List<string> Notes = new();
    public readonly List<Ligne> Lignes = new();
    public Partie Vendeur = new(), Acheteur = new();
    /// <summary>
    /// One tuple per VAT rate, with its taxable base and tax amount.
    /// </summary>
    public readonly List<(decimal Taux, decimal Base, decimal Montant)> Tva = new();
    public decimal TotalHT, TotalTVA, TotalTTC, NetAPayer;

    /// <summary>Une ligne d'article.</summary>
    public sealed class Ligne
    {
        public string Num = "", Libelle = "";
        public decimal PrixUnitaireHT, Quantite, TauxTva, TotalHT;
    }

    /// <summary>Le vendeur ou l'acheteur.</summary>
    public sealed class Partie
    {
        public string Nom = "", Siren = "", Email = "", Adresse = "", CP = "", Ville = "", Pays = "", Tva = "";
    }
}
