namespace ZalriTix.Commun;

// Structures des variables globales (voir Globales) : aucun membre n'en est lu dans SoftyGest Projet.

/// <summary>Un stock (liste Globales.gtabTousLesStocks).</summary>
public struct st_Stock
{
}

/// <summary>Les données de facturation en cours (Globales.stMaDataFact).</summary>
public struct STDataFact
{
}
