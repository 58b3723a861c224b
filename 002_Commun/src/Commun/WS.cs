using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalriTix.Commun
{
    public static class WS
    {
        /// <summary>
        /// One client shared by every call. The timeout is set per request through the cancellation
        /// token below.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        public class Reponse
        {
            public int CodeEtat;
            public string Contenu = "";
            public JsonElement Json;
            public string Erreur = "";
            /// <summary>true si le serveur a répondu { "succes": true }.</summary>
            public bool Succes => Vrai(Json, "succes");
        }

        /// <summary>GET ou POST JSON, en UTF-8, avec la clé API et un user-agent.</summary>
        public static Reponse Envoie(string url, string cleApi, JsonNode corps = null, int delaiMs = 0)
        {
            var r = new Reponse();
            try
            {
                // A null body means GET. Otherwise the request is a POST with a JSON body. A delay
                // of 0 or less falls back to 100 s.
                using (var msg = new HttpRequestMessage(corps == null ? HttpMethod.Get : HttpMethod.Post, url))
                {
                    msg.Headers.TryAddWithoutValidation("X-Api-Key", cleApi);
                    msg.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0");
                    if (corps != null)
                        msg.Content = new StringContent(corps.ToJsonString(), Encoding.UTF8, "application/json");
                    // Timeout manuel : HttpClient.Timeout ne peut pas être changé par requête.
                    using (var cts = new System.Threading.CancellationTokenSource(delaiMs > 0 ? delaiMs : 100000))
                    using (var rep = Http.SendAsync(msg, cts.Token).GetAwaiter().GetResult())
                    {
                        r.CodeEtat = (int)rep.StatusCode;
                        // The body is read for every status, so error pages end up in Contenu.
                        r.Contenu = rep.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    }
                }
            }
            catch (Exception ex)
            {
                // A code of 0 means there was no response at all, including a timeout. Json stays
                // default, so Succes is false.
                r.CodeEtat = 0;
                r.Erreur = ex.Message;
                return r;
            }

            try
            {
                // Clone keeps the element usable on its own after parsing. An empty body also
                // fails here and gives default.
                r.Json = JsonDocument.Parse(r.Contenu).RootElement.Clone();
            }
            catch (JsonException)
            {
                r.Json = default; // pas du JSON (HTML d'erreur, 404 texte...)
            }
            return r;
        }

        // ---------- lecture des réponses ----------

        public static JsonElement Champ(JsonElement e, string nom) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(nom, out var v) ? v : default;

        /// <summary>Le champ en texte, quel que soit son type.</summary>
        public static string Texte(JsonElement e, string nom)
        {
            var v = Champ(e, nom);
            switch (v.ValueKind)
            {
                case JsonValueKind.String: return v.GetString();
                // The raw text keeps the number as sent, so 1.50 stays "1.50".
                case JsonValueKind.Number: return v.GetRawText();
                case JsonValueKind.True: return "1";
                case JsonValueKind.False: return "0";
                default: return "";
            }
        }

        /// <summary>Le champ en nombre : 0 s'il n'est ni un nombre, ni du texte, ni vrai.</summary>
        public static decimal Nombre(JsonElement e, string nom)
        {
            var v = Champ(e, nom);
            // Numbers outside the decimal range fail TryGetDecimal and return 0.
            if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)) return d;
            if (v.ValueKind == JsonValueKind.True) return 1;
            if (v.ValueKind != JsonValueKind.String) return 0;
            return Outils.Val(v.GetString());
        }

        /// <summary>
        /// Truncates toward zero: 2.9 gives 2 and -2.9 gives -2.
        /// </summary>
        public static long Entier(JsonElement e, string nom) => (long)Math.Truncate(Nombre(e, nom));
        public static double Reel(JsonElement e, string nom) => (double)Nombre(e, nom);

        /// <summary>Le champ en vrai ou faux : true, 1 ou "1" en ressortent vrais ; le reste faux.</summary>
        public static bool Vrai(JsonElement e, string nom)
        {
            var v = Champ(e, nom);
            // Only values equal to exactly 1 count as true, so 2 or -1 are false.
            return v.ValueKind == JsonValueKind.True || (v.ValueKind != JsonValueKind.Null && v.ValueKind != JsonValueKind.False
                && Nombre(e, nom) == 1);
        }

        public static IEnumerable<JsonElement> Liste(JsonElement e, string nom)
        {
            var v = Champ(e, nom);
            // Returns an empty list, never null, when the field is missing or is not an array.
            return v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().ToList() : new List<JsonElement>();
        }

        // ---------- construction des requêtes ----------

        /// <summary>Un nombre en décimal, pas en flottant.</summary>
        public static JsonNode Nb(decimal d) => JsonValue.Create(decimal.Parse(Outils.Texte(d), Inv));
        public static JsonNode Nb(double d) => JsonValue.Create(d);
        public static JsonNode Nb(long d) => JsonValue.Create(d);

        /// <summary>Une date en AAAA-MM-JJ, ou du texte vide si absente.</summary>
        public static JsonNode Date(DateTime? d) =>
            d.HasValue ? JsonValue.Create(d.Value.ToString("yyyy-MM-dd", Inv)) : JsonValue.Create("");

        public static JsonNode DateHeure(DateTime? d) =>
            d.HasValue ? JsonValue.Create(d.Value.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", Inv)) : JsonValue.Create("");

        /// <summary>Une date AAAAMMJJ, avec heure éventuelle ("0" ou vide = pas de date) : redevient une vraie date, ou null.</summary>
        public static DateTime? LitDate(string s)
        {
            s = (s ?? "").Trim();
            if (s == "" || s == "0") return null;
            // Separators are dropped before matching. The digit count picks the format: 17, 14, 12
            // or 8. Any other length, or an impossible date, gives null. DateHeure output has 17
            // digits, so it reads back here.
            var chiffres = new string(s.Where(char.IsDigit).ToArray());
            foreach (var fmt in new[] { "yyyyMMddHHmmssfff", "yyyyMMddHHmmss", "yyyyMMddHHmm", "yyyyMMdd" })
                if (chiffres.Length == fmt.Length && DateTime.TryParseExact(chiffres, fmt, Inv, System.Globalization.DateTimeStyles.None, out var d))
                    return d;
            return null;
        }

        /// <summary>Le message à afficher en cas d'erreur HTTP.</summary>
        public static string ErreurHttp(Reponse r) => "Erreur HTTP " + r.CodeEtat.ToString(Inv);
    }
}
