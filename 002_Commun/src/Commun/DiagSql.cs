using System.Diagnostics;

namespace ZalriTix.Commun;

/// <summary>
/// Diagnostic des accès à la base : chaque requête de Bdd est chronométrée ; une requête lente est tracée
/// (Trace) avec son texte, sa durée, la durée d'ouverture de la connexion et la pile de l'appelant.
/// </summary>
public static class DiagSql
{
    /// <summary>Au-delà de cette durée, une requête est tracée.</summary>
    public static TimeSpan Seuil = TimeSpan.FromMilliseconds(500);

    /// <summary>Durée de la dernière ouverture de connexion.</summary>
    public static TimeSpan DureeOuverture;

    /// <summary>Top de départ d'une mesure.</summary>
    public static long Debut() => Stopwatch.GetTimestamp();

    /// <summary>Temps écoulé depuis le top de départ.</summary>
    public static TimeSpan Duree(long debut) =>
        TimeSpan.FromTicks((long)((Stopwatch.GetTimestamp() - debut) * ((double)TimeSpan.TicksPerSecond / Stopwatch.Frequency)));

    /// <summary>Mesure d'une requête, close par son Dispose.</summary>
    public static IDisposable Mesure(string sql, long debut) => new MesureSql(sql, debut);

    private sealed class MesureSql(string sql, long debut) : IDisposable
    {
        public void Dispose()
        {
            TimeSpan duree = Duree(debut);
            if (duree < Seuil) return;
            Trace.WriteLine($"SQL lent ({duree.TotalMilliseconds:0} ms, ouverture {DureeOuverture.TotalMilliseconds:0} ms) : {sql}"
                + Environment.NewLine + Environment.StackTrace);
        }
    }
}
