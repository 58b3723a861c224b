/*
 * Horizontal alignment offers left, centre and right; vertical offers only top and centre.
 */
namespace ZalriTix.Commun
{
    public enum CadrageH
    {
        Gauche,
        Centre,
        Droite
    }

    public enum CadrageV
    {
        Haut,
        Centre
    }
}
