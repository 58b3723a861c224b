// Stand-in : QuestPDF (non servi ici), le texte : morceaux stylés, coupure en lignes, lignes limitées
// avec points de suspension, passage d'une page à l'autre ligne par ligne, numéros de page.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
    internal enum Special
    {
        Aucun,
        PageCourante,
        TotalPages
    }

    /// <summary>Un morceau de texte et son propre style.</summary>
    internal sealed class Morceau
    {
        public string Texte = "";
        public TextStyle Style = TextStyle.Vide;
        public Special Special;
    }

    internal sealed class Texte : Element
    {
        public readonly List<Morceau> Morceaux = [];
        public TextStyle Defaut = TextStyle.Vide;
        public int? LignesMax;
        public string Suspension = "";
        public bool CoupeNimporteOu;

        private int _premiere; // première ligne pas encore dessinée
        private float _cleLargeur = float.NaN;
        private int _clePage = -1, _cleTotal = -1;
        private List<LigneTexte> _lignes = [];

        private sealed class Bout
        {
            public string Texte = "";
            public Police Police = null!;
            public float Largeur;
        }

        private sealed class LigneTexte
        {
            public readonly List<Bout> Bouts = [];
            public float Largeur, Hauteur, Base;
        }

        private Police PoliceDe(TextStyle style)
            => Police.De(style.Sur(Defaut).Sur(Contexte.Courant.StylePage).Sur(TextStyle.Base));

        public override Mesure Mesure(float largeur, float hauteur) => Parcours(largeur, hauteur, null);

        public override void Dessine(float x, float y, float largeur, float hauteur) => Parcours(largeur, hauteur, (x, y));

        private Mesure Parcours(float largeur, float hauteur, (float X, float Y)? dessin)
        {
            var lignes = Lignes(largeur);
            if (_premiere >= lignes.Count)
                return Elements.Mesure.Entier(0, 0);
            float haut = 0, large = 0;
            var n = 0;
            for (var i = _premiere; i < lignes.Count; i++)
            {
                var ligne = lignes[i];
                if (haut + ligne.Hauteur > hauteur + Eps)
                    break;
                if (dessin is { } d && Gfx is { } g)
                {
                    var x = d.X;
                    foreach (var b in ligne.Bouts)
                    {
                        if (b.Texte != "" && b.Police.Pinceau is { } p)
                            g.DrawString(b.Texte, b.Police.Fonte, p, x, d.Y + haut + ligne.Base, XStringFormats.BaseLineLeft);
                        x += b.Largeur;
                    }
                }
                haut += ligne.Hauteur;
                large = Math.Max(large, ligne.Largeur);
                n++;
            }
            if (n == 0)
                return Elements.Mesure.Renvoi;
            var fin = _premiere + n == lignes.Count;
            if (dessin is not null)
                _premiere += n;
            return fin ? Elements.Mesure.Entier(large, haut) : Elements.Mesure.Partiel(large, haut);
        }

        public override void Raz() => _premiere = 0;

        private List<LigneTexte> Lignes(float largeur)
        {
            var ctx = Contexte.Courant;
            if (largeur == _cleLargeur && ctx.NumeroPage == _clePage && ctx.TotalPages == _cleTotal)
                return _lignes;
            _cleLargeur = largeur;
            _clePage = ctx.NumeroPage;
            _cleTotal = ctx.TotalPages;
            _lignes = Dispose(largeur);
            return _lignes;
        }

        /// <summary>Coupe le texte en lignes de <paramref name="largeurMax"/> au plus : aux espaces,
        /// ou n'importe où pour un mot plus long qu'une ligne (ou partout si demandé).</summary>
        private List<LigneTexte> Dispose(float largeurMax)
        {
            var lignes = new List<LigneTexte>();
            var ligne = new LigneTexte();
            var police = PoliceDe(Morceaux.FirstOrDefault()?.Style ?? TextStyle.Vide);

            foreach (var m in Morceaux)
            {
                police = PoliceDe(m.Style);
                var texte = m.Special switch
                {
                    Special.PageCourante => Contexte.Courant.NumeroPage.ToString(),
                    Special.TotalPages => Contexte.Courant.TotalPages.ToString(),
                    _ => m.Texte
                };

                // Lines break only at spaces and tabs, or inside a word too long for the line. A
                // hyphen is therefore not a break point here, as it is under QuestPDF's Unicode
                // line breaking.
                foreach (var jeton in Jetons(texte))
                {
                    if (jeton == "\n")
                    {
                        Termine(lignes, ligne, police);
                        ligne = new LigneTexte();
                        continue;
                    }
                    var espace = jeton[0] is ' ' or '\t';
                    var l = police.Largeur(jeton);
                    if (ligne.Largeur + l <= largeurMax + Eps)
                    {
                        Ajoute(ligne, jeton, police, l);
                        continue;
                    }
                    if (espace)
                    {
                        // Une espace en bout de ligne : la ligne s'arrête là.
                        Termine(lignes, ligne, police);
                        ligne = new LigneTexte();
                        continue;
                    }
                    if (!CoupeNimporteOu && ligne.Bouts.Count > 0)
                    {
                        Termine(lignes, ligne, police);
                        ligne = new LigneTexte();
                        if (l <= largeurMax + Eps)
                        {
                            Ajoute(ligne, jeton, police, l);
                            continue;
                        }
                    }

                    // Le mot est coupé où il faut.
                    var reste = jeton;
                    while (reste != "")
                    {
                        var n = 0;
                        while (n < reste.Length && ligne.Largeur + police.Largeur(reste.Substring(0, n + 1)) <= largeurMax + Eps)
                            n++;
                        if (n == 0 && ligne.Bouts.Count == 0)
                            n = 1;
                        if (n > 0)
                        {
                            var morceau = reste.Substring(0, n);
                            Ajoute(ligne, morceau, police, police.Largeur(morceau));
                            reste = reste.Substring(n);
                        }
                        if (reste != "")
                        {
                            Termine(lignes, ligne, police);
                            ligne = new LigneTexte();
                        }
                    }
                }
            }
            Termine(lignes, ligne, police);

            if (LignesMax is { } max && lignes.Count > max)
            {
                lignes.RemoveRange(max, lignes.Count - max);
                if (max > 0 && Suspension != "")
                    Suspend(lignes[max - 1], largeurMax);
            }
            return lignes;
        }

        /// <summary>Raccourcit la dernière ligne gardée pour y mettre les points de suspension.</summary>
        private void Suspend(LigneTexte ligne, float largeurMax)
        {
            var police = ligne.Bouts.Count > 0 ? ligne.Bouts[^1].Police : PoliceDe(TextStyle.Vide);
            var l = police.Largeur(Suspension);
            while (ligne.Bouts.Count > 0 && ligne.Largeur + l > largeurMax + Eps)
            {
                var b = ligne.Bouts[^1];
                if (b.Texte.Length <= 1)
                    ligne.Bouts.RemoveAt(ligne.Bouts.Count - 1);
                else
                {
                    b.Texte = b.Texte.Substring(0, b.Texte.Length - 1).TrimEnd(' ');
                    b.Largeur = b.Police.Largeur(b.Texte);
                }
                ligne.Largeur = ligne.Bouts.Sum(x => x.Largeur);
            }
            Ajoute(ligne, Suspension, police, l);
        }

        private static void Ajoute(LigneTexte ligne, string texte, Police police, float largeur)
        {
            if (ligne.Bouts.Count > 0 && ligne.Bouts[^1].Police == police)
            {
                var b = ligne.Bouts[^1];
                b.Texte += texte;
                b.Largeur += largeur;
            }
            else
                ligne.Bouts.Add(new Bout { Texte = texte, Police = police, Largeur = largeur });
            ligne.Largeur += largeur;
        }

        /// <summary>Ferme une ligne : espaces de fin ôtées, hauteur et ligne de base calculées.</summary>
        private static void Termine(List<LigneTexte> lignes, LigneTexte ligne, Police police)
        {
            while (ligne.Bouts.Count > 0)
            {
                var b = ligne.Bouts[^1];
                var t = b.Texte.TrimEnd(' ', '\t');
                if (t == b.Texte)
                    break;
                if (t == "")
                    ligne.Bouts.RemoveAt(ligne.Bouts.Count - 1);
                else
                {
                    b.Texte = t;
                    b.Largeur = b.Police.Largeur(t);
                }
            }
            ligne.Largeur = ligne.Bouts.Sum(b => b.Largeur);

            var haute = ligne.Bouts.Count > 0 ? ligne.Bouts.OrderByDescending(b => b.Police.HauteurLigne).First().Police : police;
            ligne.Hauteur = haute.HauteurLigne;
            ligne.Base = (haute.HauteurLigne - (haute.Montee + haute.Descente)) / 2 + haute.Montee;
            lignes.Add(ligne);
        }

        /// <summary>Mots, suites d'espaces et retours à la ligne. Les espaces insécables restent dans les mots.</summary>
        private static IEnumerable<string> Jetons(string texte)
        {
            var i = 0;
            while (i < texte.Length)
            {
                var c = texte[i];
                if (c == '\r')
                {
                    i++;
                    continue;
                }
                if (c == '\n')
                {
                    i++;
                    yield return "\n";
                    continue;
                }
                var espace = c is ' ' or '\t';
                var debut = i;
                while (i < texte.Length && texte[i] != '\n' && texte[i] != '\r' && (texte[i] is ' ' or '\t') == espace)
                    i++;
                yield return texte.Substring(debut, i - debut);
            }
        }
    }
}
