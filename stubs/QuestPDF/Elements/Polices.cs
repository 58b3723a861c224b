// Stand-in : QuestPDF (non servi ici), les polices : le résolveur de polices de PDFsharp
// (PdfSharp.Fonts.IFontResolver) lit les polices de Debian (fonts-liberation2, fonts-dejavu) sous
// /usr/share/fonts, plus celles enregistrées par FontManager. Les familles demandées par les états
// sont prises chez leurs équivalents métriques : Arial et Helvetica chez Liberation Sans,
// Times New Roman chez Liberation Serif, Courier New chez Liberation Mono, Verdana et Tahoma chez DejaVu Sans.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
    /// <summary>Une police prête : fonte PDFsharp, couleur, hauteur de ligne et largeurs mesurées.</summary>
    internal sealed class Police
    {
        private static readonly Dictionary<string, Police> Cache = new();
        private static XGraphics? _mesureur;

        public readonly XFont Fonte;
        public readonly XBrush? Pinceau;
        public readonly float Montee, Descente, HauteurLigne;
        private readonly Dictionary<string, float> _largeurs = new();

        private Police(TextStyle style)
        {
            var taille = style.Taille ?? 12;
            Fonte = new XFont(style.Famille ?? "Arial", taille, style.Gras == true ? XFontStyleEx.Bold : XFontStyleEx.Regular,
                new XPdfFontOptions(PdfFontEncoding.Unicode));
            Pinceau = Toile.Pinceau(style.Couleur ?? "#000000");
            var m = Fonte.Metrics;
            Montee = (float)(Math.Abs(m.Ascent) * taille / m.UnitsPerEm);
            Descente = (float)(Math.Abs(m.Descent) * taille / m.UnitsPerEm);
            HauteurLigne = style.Interligne is { } f ? taille * f : Montee + Descente;
        }

        public static Police De(TextStyle style)
        {
            Polices.Prepare();
            var cle = $"{style.Famille}|{style.Taille}|{style.Gras}|{style.Couleur}|{style.Interligne}";
            lock (Cache)
            {
                if (!Cache.TryGetValue(cle, out var p))
                    Cache[cle] = p = new Police(style);
                return p;
            }
        }

        public float Largeur(string texte)
        {
            if (_largeurs.TryGetValue(texte, out var l))
                return l;
            _mesureur ??= XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards, null);
            l = (float)_mesureur.MeasureString(texte, Fonte).Width;
            if (_largeurs.Count < 5000)
                _largeurs[texte] = l;
            return l;
        }
    }

    /// <summary>Le résolveur de polices donné à PDFsharp.</summary>
    internal sealed class Polices : IFontResolver
    {
        private static readonly object Verrou = new();
        private static bool _pret;

        /// <summary>Polices enregistrées par FontManager : famille (minuscules) → style → fichier.</summary>
        private static readonly Dictionary<string, Dictionary<(bool Gras, bool Italique), string>> Enregistrees = new();

        private static Dictionary<string, string>? _fichiersDebian;

        /// <summary>Familles demandées → famille Debian de mêmes métriques.</summary>
        private static readonly Dictionary<string, string> Equivalents = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Arial"] = "LiberationSans",
            ["Helvetica"] = "LiberationSans",
            ["Liberation Sans"] = "LiberationSans",
            ["Times New Roman"] = "LiberationSerif",
            ["Times"] = "LiberationSerif",
            ["Liberation Serif"] = "LiberationSerif",
            ["Courier New"] = "LiberationMono",
            ["Courier"] = "LiberationMono",
            ["Liberation Mono"] = "LiberationMono",
            ["Verdana"] = "DejaVuSans",
            ["Tahoma"] = "DejaVuSans",
            ["DejaVu Sans"] = "DejaVuSans",
        };

        public static void Prepare()
        {
            lock (Verrou)
            {
                if (_pret)
                    return;
                GlobalFontSettings.FontResolver = new Polices();
                _pret = true;
            }
        }

        /// <summary>Enregistre un fichier de police sous la famille écrite dans sa table « name ».</summary>
        public static void Enregistre(string fichier)
        {
            var (famille, gras, italique) = LitEntete(File.ReadAllBytes(fichier), Path.GetFileNameWithoutExtension(fichier));
            lock (Verrou)
            {
                if (!Enregistrees.TryGetValue(famille.ToLowerInvariant(), out var styles))
                    Enregistrees[famille.ToLowerInvariant()] = styles = new();
                styles[(gras, italique)] = fichier;
            }
        }

        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        {
            lock (Verrou)
            {
                if (Enregistrees.TryGetValue(familyName.ToLowerInvariant(), out var styles))
                {
                    if (styles.TryGetValue((bold, italic), out var f))
                        return new FontResolverInfo(f);
                    if (styles.TryGetValue((false, false), out f))
                        return new FontResolverInfo(f, bold, italic);
                }
            }

            var famille = Equivalents.TryGetValue(familyName, out var e) ? e : familyName.Replace(" ", "");
            var fichier = FichierDebian(famille, bold, italic) ?? FichierDebian("LiberationSans", bold, italic)
                          ?? FichierDebian("DejaVuSans", bold, italic);
            return fichier is null ? null : new FontResolverInfo(fichier);
        }

        /// <summary>Le nom de face rendu par ResolveTypeface est le chemin du fichier.</summary>
        public byte[]? GetFont(string faceName) => File.ReadAllBytes(faceName);

        private static string? FichierDebian(string famille, bool gras, bool italique)
        {
            if (_fichiersDebian is null)
            {
                _fichiersDebian = new(StringComparer.OrdinalIgnoreCase);
                if (Directory.Exists("/usr/share/fonts"))
                    foreach (var f in Directory.EnumerateFiles("/usr/share/fonts", "*.ttf", SearchOption.AllDirectories))
                        _fichiersDebian[Path.GetFileName(f)] = f;
            }
            // Liberation : -Regular, -Bold, -Italic, -BoldItalic ; DejaVu : (rien), -Bold, -Oblique, -BoldOblique.
            var nom = famille.StartsWith("DejaVu", StringComparison.OrdinalIgnoreCase)
                ? famille + (gras ? italique ? "-BoldOblique" : "-Bold" : italique ? "-Oblique" : "") + ".ttf"
                : famille + "-" + (gras ? italique ? "BoldItalic" : "Bold" : italique ? "Italic" : "Regular") + ".ttf";
            return _fichiersDebian.TryGetValue(nom, out var chemin) ? chemin : null;
        }

        /// <summary>Famille (table « name », id 1 sinon 16) et style (table « head », macStyle) d'un fichier TrueType/OpenType.</summary>
        private static (string Famille, bool Gras, bool Italique) LitEntete(byte[] o, string nomFichier)
        {
            int U16(int i) => (o[i] << 8) | o[i + 1];
            long U32(int i) => ((long)o[i] << 24) | ((long)o[i + 1] << 16) | ((long)o[i + 2] << 8) | o[i + 3];

            var debut = 0;
            if (o.Length > 16 && o[0] == 't' && o[1] == 't' && o[2] == 'c' && o[3] == 'f')
                debut = (int)U32(12); // collection : la première police

            int tableName = -1, tableHead = -1;
            var nb = U16(debut + 4);
            for (var t = 0; t < nb; t++)
            {
                var r = debut + 12 + t * 16;
                var tag = System.Text.Encoding.ASCII.GetString(o, r, 4);
                if (tag == "name") tableName = (int)U32(r + 8);
                if (tag == "head") tableHead = (int)U32(r + 8);
            }

            string? famille = null, typo = null;
            if (tableName >= 0)
            {
                var n = U16(tableName + 2);
                var chaines = tableName + U16(tableName + 4);
                for (var i = 0; i < n; i++)
                {
                    var r = tableName + 6 + i * 12;
                    int plateforme = U16(r), langue = U16(r + 4), id = U16(r + 6), longueur = U16(r + 8), decalage = U16(r + 10);
                    if (id != 1 && id != 16)
                        continue;
                    var valeur = plateforme == 3 || plateforme == 0
                        ? System.Text.Encoding.BigEndianUnicode.GetString(o, chaines + decalage, longueur)
                        : System.Text.Encoding.ASCII.GetString(o, chaines + decalage, longueur);
                    var anglais = plateforme == 3 && langue == 0x409; // le nom anglais l'emporte sur les noms traduits
                    if (id == 16) typo = anglais || typo is null ? valeur : typo;
                    else famille = anglais || famille is null ? valeur : famille;
                }
            }
            var style = tableHead >= 0 ? U16(tableHead + 44) : 0;
            return (famille ?? typo ?? nomFichier, (style & 1) != 0, (style & 2) != 0);
        }
    }
}
