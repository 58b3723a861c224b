using System.Text.Json;
using System.Text.Json.Nodes;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>Niveau de zoom du diagramme de Gantt.</summary>
    public enum ZoomGantt
    {
        /// <summary>
        /// Declared from finest to coarsest, so the underlying values run 0 to 3.
        /// </summary>
        Heures,
        Jours,
        Semaines,
        Mois
    }
}
