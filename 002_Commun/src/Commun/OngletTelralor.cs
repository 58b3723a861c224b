namespace ZalriTix.Commun;

/// <summary>Onglets au style TELRALOR (police du thème).</summary>
public class OngletTelralor : TabControl
{
    public OngletTelralor()
    {
        Font = Theme.Police;
        Padding = new Point(12, 4);
    }
}
