using ZalriTix.Commun;

namespace ZalriTix.Etats
{
    /// <summary>État d'impression d'une fenêtre : sait dessiner son contenu sur une <see cref="Feuille"/>.</summary>
    public interface IEtatPapier
    {
        /// <summary>Dessine tout l'état sur la feuille et retourne le repère Y où il se termine.</summary>
        float Dessine(Feuille feuille);
    }
}
