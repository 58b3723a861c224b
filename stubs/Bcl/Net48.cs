// Stand-in : surcharges de la BCL récente (.NET 5 et plus) absentes de net48 et de Polyfill,
// appelées par la passerelle PWA. Chacune rend le service avec ce que net48 offre.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace System
{
    public static class StringComparerNet48
    {
        extension(StringComparer)
        {
            /// <summary>Comparateur de chaînes d'une culture avec ses options (StringComparer.Create de .NET 5).</summary>
            public static StringComparer Create(CultureInfo culture, CompareOptions options) => new Comparateur(culture.CompareInfo, options);
        }

        private sealed class Comparateur(CompareInfo info, CompareOptions options) : StringComparer
        {
            public override int Compare(string? x, string? y) => info.Compare(x, y, options);
            public override bool Equals(string? x, string? y) => info.Compare(x, y, options) == 0;
            public override int GetHashCode(string obj) => info.GetSortKey(obj, options).GetHashCode();
        }
    }
}

namespace System.Collections.Concurrent
{
    public static class ConcurrentDictionaryNet48
    {
        /// <summary>Retire la paire seulement si la clé a encore cette valeur (TryRemove(KeyValuePair) de .NET 5).</summary>
        public static bool TryRemove<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> d, KeyValuePair<TKey, TValue> paire) where TKey : notnull
            => ((ICollection<KeyValuePair<TKey, TValue>>)d).Remove(paire);
    }
}

namespace System.Net.WebSockets
{
    public static class WebSocketNet48
    {
        public static Task<WebSocketReceiveResult> ReceiveAsync(this WebSocket ws, byte[] tampon, CancellationToken jeton)
            => ws.ReceiveAsync(new ArraySegment<byte>(tampon), jeton);

        public static Task SendAsync(this WebSocket ws, byte[] donnees, WebSocketMessageType type, bool fin, CancellationToken jeton)
            => ws.SendAsync(new ArraySegment<byte>(donnees), type, fin, jeton);
    }
}
