/*
 * Draws a Gantt chart for one planning and turns mouse and key input into requests raised as
 * events, such as moving a bar, linking two bars, or deleting or editing an arrow; it never
 * changes the planning itself. The host supplies the data through SetDonnees and the screen
 * rectangle of each row through RectangleLigne, while the base class provides the time-to-pixel
 * mapping, zoom, scrollbar and header. OnPaint draws the background, row lines, arrows, bars, drag
 * preview and header, in that order, so bars cover arrows. A drag goes through OnMouseDown (hit
 * test with Touche, state saved), OnMouseMove (preview updated) and OnMouseUp (event raised only
 * if the pointer really moved).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using CalculProjet;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>Dessin et manipulation du diagramme de Gantt : zone unique, barres superposées au-dessus des lignes et flèches entre deux lignes.</summary>
#pragma warning disable CA1051, CA1062
internal class GanttControl : GanttBase
{
    /// <summary>
    /// Null until SetDonnees is called; painting and most mouse handlers return early while it is
    /// null.
    /// </summary>
    Planning _planning;
    List<LigneGantt> _lignes = [];
    /// <summary>
    /// _conflits holds ids drawn in red and _orange holds ids drawn in orange; where an id is in
    /// both sets, the red conflict style wins.
    /// </summary>
    HashSet<long> _conflits = [], _orange = [];
    Dictionary<long, string> _textesConflit = [];
    /// <summary>
    /// Id of the selected row, compared with LigneGantt.Id when drawing, hit testing and raising
    /// LigneChoisie.
    /// </summary>
    long _choisie;
    /// <summary>
    /// Index in _lignes of the bar being dragged; it is set when a drag starts and read by the
    /// move, release and preview code.
    /// </summary>
    int _ligneGlissee = -1;
    /// <summary>Flèche choisie par un clic (mise en évidence, suppression à la touche Suppr).</summary>
    Enchainement _flecheChoisie;
    /// <summary>
    /// Kind of drag in progress; Aucune means no drag, and the base class sees this state through
    /// Glisse.
    /// </summary>
    ActionSouris _action;
    /// <summary>
    /// _depart is where the button went down and _souris is the latest pointer position during a
    /// drag.
    /// </summary>
    Point _depart, _souris;
    /// <summary>
    /// Trial start and duration shown by the preview; they start from the step's own values and are
    /// compared with them on release.
    /// </summary>
    DateTime _debutGlisse;
    int _dureeGlisse;
    /// <summary>
    /// Becomes true once the pointer has moved more than 3 px on either axis; until then no preview
    /// is drawn and no event is raised.
    /// </summary>
    bool _aBouge;

    /// <summary>Renvoie la rangée de ligne (à l'échelle) d'un index.</summary>
    public Func<int, Rectangle> RectangleLigne = _ => Rectangle.Empty;
    /// <summary>Une ligne a été choisie par un clic sur la colonne gauche.</summary>
    public event Action<long> LigneChoisie;
    /// <summary>Un double-clic sur la colonne ou la barre demande l'ouverture de la fiche de l'étape.</summary>
    public event Action<long> OuvreFiche;
    /// <summary>Un clic droit demande le menu d'une ligne.</summary>
    public event Action<long, Point> MenuLigne;
    /// <summary>Déplacement d'une barre au relâchement : id, nouveau début, durée (minutes).</summary>
    public event Action<long, DateTime, int> Deplacement;
    /// <summary>Un lien a été tiré entre deux barres : avant, après.</summary>
    public event Action<long, long> NouveauLien;
    /// <summary>Une flèche a été cliquée puis Suppr : suppression demandée.</summary>
    public event Action<Enchainement> SupprimeLien;
    /// <summary>Double-clic sur une flèche : modification du décalage demandée.</summary>
    public event Action<Enchainement> ModifieLien;
    /// <summary>Faux : affichage pour consultation, sans déplacement, étirement ni lien.</summary>
    public bool PeutModifier = true;

    // Couleurs (logique Projet).
    static readonly Color FondEntete = Color.FromArgb(246, 247, 249), TexteEntete = Color.FromArgb(91, 100, 116),
        Trait = Color.FromArgb(221, 226, 234), TraitLeger = Color.FromArgb(237, 241, 245),
        Barre = Color.FromArgb(191, 213, 242), Fait = Color.FromArgb(47, 111, 204), BordChoisi = Color.FromArgb(31, 79, 153),
        GroupeCouleur = Color.FromArgb(58, 63, 75), Drapeau = Color.FromArgb(216, 90, 48), ConflitFond = Color.FromArgb(247, 193, 193),
        ConflitBord = Color.FromArgb(163, 45, 45), OrangeFond = Color.FromArgb(251, 217, 180), OrangeBord = Color.FromArgb(194, 65, 12),
        Fleche = Color.FromArgb(91, 100, 116), Aujourdhui = Color.FromArgb(216, 90, 48);

    /// <summary>
    /// Time span covered by the chart: earliest start to latest end over non-group steps. Groups
    /// are left out because their dates come from DatesGroupe. With no planning, or only groups,
    /// both bounds are today.
    /// </summary>
    protected override (DateTime Debut, DateTime Fin) Etendue()
    {
        var debut = DateTime.Today;
        var fin = DateTime.Today;
        if (_planning != null && _planning.Etapes.Any(e => e.Type != TypeEtape.Groupe))
        {
            var etapes = _planning.Etapes.Where(e => e.Type != TypeEtape.Groupe).ToList();
            debut = etapes.Min(e => e.Debut);
            fin = etapes.Max(e => _planning.Fin(e.Id));
        }
        return (debut, fin);
    }

    public void SetDonnees(Planning planning, Calendrier calendrier, List<LigneGantt> lignes, HashSet<long> conflits, Dictionary<long, string> textesConflit, HashSet<long> orange, long choisie)
    {
        // True when the project changes, including the first call, when _planning is still null.
        bool nouveau = _planning?.Projet != planning?.Projet;
        // Scroll position read before MetAJourDefilement changes the scrollbar range, so the view
        // of the same project stays in place.
        var pos = _defile.Value;
        _planning = planning;
        _calendrier = calendrier;
        _lignes = lignes ?? [];
        _conflits = conflits ?? [];
        _textesConflit = textesConflit ?? [];
        _orange = orange ?? [];
        _choisie = choisie;
        // An arrow that is no longer among the links is unselected, so Delete cannot report a link
        // that has disappeared.
        if (_flecheChoisie != null && _planning?.Enchainements.Contains(_flecheChoisie) != true)
            _flecheChoisie = null;
        MetAJourDefilement();
        if (nouveau)
            Centre(DateTime.Today.AddDays(_zoom == ZoomGantt.Jours ? 0 : 10));
        else
            _defile.Value = Math.Min(pos, Math.Max(0, _defile.Maximum - _defile.LargeChange + 1));
        Invalidate();
    }

    public void Choisit(long id) { _choisie = id; Invalidate(); }

    /// <summary>Centre la vue sur une étape si elle est hors de la partie visible.</summary>
    public void MontreEtape(long id)
    {
        // Ids that are not steps of the planning are ignored.
        if (_planning == null || !_planning.Etapes.Any(e => e.Id == id)) return;
        var debut = _planning.Debut(id);
        var fin = _planning.Fin(id);
        var x = X(debut);
        // Recentres only when the bar is wholly off-screen: its end is left of 0 or its start is
        // past the right edge. A bar that is partly visible is left alone.
        if (X(fin) < 0 || x > ClientSize.Width) Centre(debut);
    }

    /// <summary>
    /// -1 when no row carries this id; callers test for it before indexing.
    /// </summary>
    int Index(long id) => _lignes.FindIndex(l => l.Id == id);

    (DateTime Debut, DateTime Fin)? Dates(LigneGantt l) => l.Type == TypeEtape.Groupe
        ? _planning.DatesGroupe(l.Id)
        : (_planning[l.Id].Debut, _planning.Fin(l.Id));

    /// <summary>Rectangle de la barre d'une ligne à l'instant indiqué (prochain horaire travaillé pour un j/h).</summary>
    RectangleF RectBarre(int i, DateTime? debut = null, DateTime? fin = null)
    {
        // An empty rectangle means nothing to draw or hit, and every caller tests IsEmpty.
        if (i < 0 || _planning == null) return RectangleF.Empty;
        var z = RectangleLigne(i);
        // Rows for which the host returns an empty rectangle get no bar.
        if (z.IsEmpty) return RectangleF.Empty;
        var l = _lignes[i];
        // A group with no dates yields null, so it gets no bar.
        var dates = Dates(l);
        if (dates == null) return RectangleF.Empty;
        // Explicit dates let the drag preview reuse the same geometry with trial dates instead of
        // the stored ones.
        var du = debut ?? dates.Value.Debut;
        var au = fin ?? dates.Value.Fin;
        // The width is forced to at least 2 px, so a zero-length step still shows: start and end
        // both at x 100 give a right edge of 102.
        float x = X(du), droit = Math.Max(X(au), x + 2);
        // Groups get a thin 8 px band centred in the row; key dates get a fixed 16 px box starting
        // 7 px before the date, so the flag pole sits on the date; steps fill the row less 5 px at
        // top and bottom.
        return l.Type switch
        {
            TypeEtape.Groupe => new RectangleF(x, z.Top + z.Height / 2f - 4, droit - x, 8),
            TypeEtape.DateCle => new RectangleF(x - 7, z.Top + 4, 16, z.Height - 8),
            _ => new RectangleF(x, z.Top + 5, droit - x, z.Height - 10),
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Color.White);
        // Both the planning and the calendar are needed before anything beyond the white
        // background is drawn.
        if (_planning == null || _calendrier == null) return;
        g.SmoothingMode = SmoothingMode.None;
        var zone = ZoneBarres;
        // The clip leaves out the horizontal scrollbar strip at the bottom.
        g.SetClip(new Rectangle(0, 0, ClientSize.Width, ClientSize.Height - _defile.Height));
        DessineFonds(g, zone);
        DessineLignes(g, zone);
        // Anti-aliasing is enabled only for the slanted or curved shapes (arrowheads, flags,
        // circles) and is disabled again before the header.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Arrows are drawn before bars so that bars paint over the arrow ends.
        DessineFleches(g);
        for (int i = 0; i < _lignes.Count; i++) DessineBarre(g, i);
        DessineGlisse(g);
        g.SmoothingMode = SmoothingMode.None;
        // The header is drawn last so it covers anything drawn beneath it.
        DessineEntete(g);
    }

    void DessineLignes(Graphics g, Rectangle zone)
    {
        using var trait = new Pen(TraitLeger);
        using var fondChoisi = new SolidBrush(Color.FromArgb(234, 241, 251));
        for (int i = 0; i < _lignes.Count; i++)
        {
            var z = RectangleLigne(i);
            if (z.IsEmpty) continue;
            // The selected row is tinted across the whole width, not just its bar.
            if (_lignes[i].Id == _choisie) g.FillRectangle(fondChoisi, 0, z.Top, ClientSize.Width, z.Height);
            // The separator is one pixel above the row's bottom, inside the row's own rectangle.
            g.DrawLine(trait, 0, z.Bottom - 1, ClientSize.Width, z.Bottom - 1);
        }
    }

    /// <summary>
    /// autre lets a caller draw the bar at a given rectangle instead of the one computed from the
    /// row's dates.
    /// </summary>
    void DessineBarre(Graphics g, int i, RectangleF? autre = null)
    {
        var l = _lignes[i];
        var b = autre ?? RectBarre(i);
        // Bars more than 20 px off-screen are skipped; the margin keeps flags and labels that
        // stick out beside a bar drawn.
        if (b.IsEmpty || b.Right < -20 || b.Left > ClientSize.Width + 20) return;
        bool choisie = l.Id == _choisie;
        switch (l.Type)
        {
            case TypeEtape.Groupe:
                using (var pinceau = new SolidBrush(GroupeCouleur)) g.FillRectangle(pinceau, b);
                break;
            case TypeEtape.DateCle:
                // x is the pole position, which equals the key date's X because RectBarre moved
                // the box 7 px to the left.
                float x = b.Left + 7, y = b.Top;
                using (var tige = new Pen(GroupeCouleur, 1.6f))
                {
                    g.DrawLine(tige, x, y, x, b.Bottom);
                    // Five-point pennant with a notch at x + 8, hanging from the top of the pole.
                    var drap = new[] { new PointF(x + 1, y + 1), new PointF(x + 11, y + 1), new PointF(x + 8, y + 5), new PointF(x + 11, y + 9), new PointF(x + 1, y + 9) };
                    // The flag turns orange when the key date is in the orange set.
                    using (var pinceau = new SolidBrush(_orange.Contains(l.Id) ? OrangeBord : Drapeau)) g.FillPolygon(pinceau, drap);
                    // The label shows the key date's own start; it turns red when the date is in
                    // conflict.
                    Texte(g, b.Right + 4, b, _planning[l.Id].Debut.ToString("dd/MM HH:mm"), _conflits.Contains(l.Id));
                    if (choisie) using (var cadre = new Pen(BordChoisi) { DashStyle = DashStyle.Dot })
                            g.DrawRectangle(cadre, b.X - 2, b.Y - 1, b.Width + 4, b.Height + 2);
                }
                break;
            default:
                var e = _planning[l.Id];
                bool conflit = _conflits.Contains(l.Id), orange = _orange.Contains(l.Id);
                // Colour precedence is conflict, then orange, then the normal bar colour; the
                // border and progress colours follow the same order.
                var fond = conflit ? ConflitFond : orange ? OrangeFond : Barre;
                var bord = conflit ? ConflitBord : orange ? OrangeBord : BordChoisi;
                using (var pinceau = new SolidBrush(fond)) g.FillRectangle(pinceau, b);
                // Progress fill, capped at 100 %: 40 % of a 200 px bar fills 80 px from the left.
                if (l.Pourcent > 0)
                {
                    using var p = new SolidBrush(conflit ? ConflitBord : orange ? OrangeBord : Fait);
                    g.FillRectangle(p, b.X, b.Y, b.Width * Math.Min(100, l.Pourcent) / 100f, b.Height);
                }
                // Locked steps get a dashed border and a padlock; unlocked steps get a solid
                // border only when they are in conflict or orange.
                if (e.Verrouillee)
                {
                    using var p = new Pen(bord, 1.5f) { DashStyle = DashStyle.Dash };
                    g.DrawRectangle(p, b.X, b.Y, b.Width, b.Height);
                    // Cadenas dans la barre, à gauche.
                    Cadenas(g, b.X + 4, b.Y + b.Height / 2f - 6, bord);
                }
                else if (conflit || orange)
                    using (var p = new Pen(bord, 1.5f)) g.DrawRectangle(p, b.X, b.Y, b.Width, b.Height);
                // The selection frame sits 2 px outside the bar, and the link circle is drawn only
                // when editing is allowed.
                if (choisie) using (var p = new Pen(BordChoisi, 2)) { g.DrawRectangle(p, b.X - 2, b.Y - 2, b.Width + 4, b.Height + 4); if (PeutModifier) Rond(g, b); }
                // The label is the row's initials, placed right of the bar.
                Texte(g, b.Right + 6, b, l.Initiales, conflit);
                break;
        }
    }

    /// <summary>Texte à droite de la barre, décalé pour laisser la place du rond d'édition quand on peut modifier.</summary>
    void Texte(Graphics g, float x, RectangleF b, string t, bool conflit)
    {
        // A null or empty label draws nothing.
        if (string.IsNullOrEmpty(t)) return;
        using var pinceau = new SolidBrush(conflit ? ConflitBord : TexteEntete);
        // The 10 px shift clears the link circle, which spans Right + 3 to Right + 13, when it can
        // be shown; this vertically centres the text on the bar.
        g.DrawString(t, Font, pinceau, x + (PeutModifier ? 10 : 0), b.Y + b.Height / 2f - Font.Height / 2f);
    }

    /// <summary>
    /// Link circle 10 px across, 3 px right of the bar and vertically centred; Touche tests it
    /// grown by 3 px on each side.
    /// </summary>
    static RectangleF RectRond(RectangleF b) => new(b.Right + 3, b.Y + b.Height / 2f - 5, 10, 10);

    static void Rond(Graphics g, RectangleF b)
    {
        var r = RectRond(b);
        using var pinceau = new SolidBrush(Color.White);
        using var p = new Pen(BordChoisi, 1.5f);
        g.FillEllipse(pinceau, r); g.DrawEllipse(p, r);
    }

    /// <summary>
    /// Padlock as a 9×7 body starting 5 px down, topped by the upper half of a 5×8 ellipse for the
    /// shackle.
    /// </summary>
    static void Cadenas(Graphics g, float x, float y, Color c)
    {
        using var p = new Pen(c, 1.3f);
        g.DrawRectangle(p, x, y + 5, 9, 7);
        g.DrawArc(p, x + 2, y, 5, 8, 180, 180);
    }

    /// <summary>Parcours d'une flèche : coude simple s'il y a la place, sinon contour par un rail.</summary>
    PointF[] Chemin(Enchainement l)
    {
        // Returns null when either end has no row or no drawable bar; both callers skip null
        // paths.
        int pi = Index(l.Avant), di = Index(l.Apres);
        if (pi < 0 || di < 0) return null;
        var pb = RectBarre(pi);
        var db = RectBarre(di);
        if (pb.IsEmpty || db.IsEmpty) return null;
        float y1 = pb.Y + pb.Height / 2, y2 = db.Y + db.Height / 2;
        // Key dates connect at their pole; other rows leave from the right edge of the predecessor
        // and arrive at the left edge of the successor.
        float x1 = _lignes[pi].Type == TypeEtape.DateCle ? pb.Left + 7 : pb.Right;
        float x2 = _lignes[di].Type == TypeEtape.DateCle ? db.Left + 7 : db.Left;
        // Contour : passe au-dessus ou au-dessous de la barre d'arrivée (rail à une marge des barres).
        float rail = y1 < y2 ? db.Top - 3 : db.Bottom + 3;
        // With at least 12 px between ends, the path is a 4-point elbow. Otherwise it detours
        // along the rail: with x1 100 and x2 105 it goes to 108, to the rail, back left to 97,
        // then to the target row and ends at 104. Ending at x2 − 1 puts the arrowhead tip against
        // the bar.
        return x2 - x1 >= 12
            ? [new(x1, y1), new(x1 + 8, y1), new(x1 + 8, y2), new(x2 - 1, y2)]
            : [new(x1, y1), new(x1 + 8, y1), new(x1 + 8, rail), new(x2 - 8, rail), new(x2 - 8, y2), new(x2 - 1, y2)];
    }

    void DessineFleches(Graphics g)
    {
        // Relies on _planning being set, which OnPaint checks before calling.
        foreach (var l in _planning.Enchainements)
        {
            var pts = Chemin(l);
            if (pts == null) continue;
            // The selected arrow is drawn thicker and in the selection colour.
            bool choisie = l.Equals(_flecheChoisie);
            var couleur = choisie ? BordChoisi : Fleche;
            using var pointe = new AdjustableArrowCap(4, 4);
            using var p = new Pen(couleur, choisie ? 2.2f : 1.2f) { CustomEndCap = pointe };
            g.DrawLines(p, pts);
            // A non-zero offset gets a label on a white box, placed 12 px left of the arrow's end
            // and vertically centred on it.
            if (l.DecalageMinutes != 0)
            {
                var label = TexteDecalage(l.DecalageMinutes);
                var bout = pts[^1];
                var taille = g.MeasureString(label, Font);
                var x = bout.X - 12 - taille.Width;
                var y = bout.Y - taille.Height / 2;
                using var fond = new SolidBrush(Color.White);
                using var texte = new SolidBrush(TexteEntete);
                g.FillRectangle(fond, x, y, taille.Width, taille.Height);
                g.DrawString(label, Font, texte, x, y);
            }
        }
    }

    /// <summary>Libellé court d'un décalage, avec les jours du calendrier quand il y en a.</summary>
    string TexteDecalage(int minutes) => DonneesProjet.TexteDecalage(minutes, _calendrier.MinutesJour);

    (int Ligne, Zone Zone) Touche(Point p)
    {
        // Points in the header hit nothing; header clicks are left to ClicEntete and SurvolEntete.
        if (p.Y < HauteurEntete) return (-1, Zone.Rien);
        // Le rond d'édition de la barre choisie, à droite, hors du corps.
        var choisie = Index(_choisie);
        // The link circle is tested first because it lies outside the bar's body; it counts only
        // where it is drawn and can be used, on an editable Etape row that is selected.
        if (choisie >= 0 && PeutModifier && _lignes[choisie].Type == TypeEtape.Etape)
        {
            var b = RectBarre(choisie);
            var rond = RectRond(b);
            rond.Inflate(3, 3);
            if (!b.IsEmpty && rond.Contains(p)) return (choisie, Zone.Rond);
        }
        // The first row whose vertical span holds the point decides the result, so a click in the
        // empty part of a row still returns that row, with Zone.Rien.
        for (int i = 0; i < _lignes.Count; i++)
        {
            var z = RectangleLigne(i);
            if (z.IsEmpty || p.Y < z.Top || p.Y >= z.Bottom) continue;
            var b = RectBarre(i);
            if (b.IsEmpty) return (i, Zone.Rien);
            var zone = b;
            // The hit area is the bar grown by 3 px horizontally and 4 px vertically.
            zone.Inflate(3, 4);
            if (!zone.Contains(p)) return (i, Zone.Rien);
            // The last 6 px of an Etape bar are its stretch handle; other types have no edge zone.
            if (_lignes[i].Type == TypeEtape.Etape && p.X >= b.Right - 6) return (i, Zone.Bord);
            return (i, Zone.Corps);
        }
        return (-1, Zone.Rien);
    }

    /// <summary>Flèche sous le curseur (à ~4 px près), ou null.</summary>
    Enchainement FlecheSous(Point p)
    {
        // With no planning there are no arrows to hit.
        foreach (var l in _planning?.Enchainements ?? [])
        {
            var pts = Chemin(l);
            if (pts == null) continue;
            // Returns the first link with any segment within 4 px, so where arrows overlap, the
            // order of Enchainements decides.
            for (int i = 0; i + 1 < pts.Length; i++)
                if (DistanceSegment(p, pts[i], pts[i + 1]) <= 4) return l;
        }
        return null;
    }

    /// <summary>
    /// Distance to a segment: the point is projected on it, the position is clamped to [0,1] to
    /// stay between the ends, and a zero-length segment falls back to a. For a(0,0), b(10,0),
    /// p(15,3): t = 1.5 becomes 1, the nearest point is (10,0), and the distance is about 5.83.
    /// </summary>
    static float DistanceSegment(Point p, PointF a, PointF b)
    {
        float dx = b.X - a.X, dy = b.Y - a.Y;
        float t = dx == 0 && dy == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / (dx * dx + dy * dy), 0, 1);
        float px = a.X + t * dx - p.X, py = a.Y + t * dy - p.Y;
        return (float)Math.Sqrt(px * px + py * py);
    }

    /// <summary>Arrondit un moment à la graduation la plus proche du zoom, en suivant les horaires.</summary>
    DateTime Arrondi(DateTime t) => _zoom switch
    {
        ZoomGantt.Heures => t.Date.AddMinutes(Math.Round(t.TimeOfDay.TotalMinutes / 15) * 15),
        ZoomGantt.Jours => t.Date.AddHours(Math.Round(t.TimeOfDay.TotalHours)),
        _ => PlusProcheTravail(t), // semaines : début d'horaire travaillé le plus proche
    };

    /// <summary>
    /// Looks at working days from four days before to four days after, over each schedule's start
    /// time, and keeps the closest one; t itself is returned when none is found, and on a tie the
    /// earlier candidate stays.
    /// </summary>
    DateTime PlusProcheTravail(DateTime t)
    {
        DateTime meilleur = t;
        double ecart = double.MaxValue;
        for (var j = t.Date.AddDays(-4); j <= t.Date.AddDays(4); j = j.AddDays(1))
            if (_calendrier.JourTravaille(DateOnly.FromDateTime(j)))
                foreach (var p in _calendrier.Horaires.Du(j.DayOfWeek))
                {
                    double d = Math.Abs((j + p.Debut - t).TotalMinutes);
                    if (d < ecart) { ecart = d; meilleur = j + p.Debut; }
                }
        return meilleur;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Taking focus lets Delete and Escape reach OnKeyDown after a click.
        Focus();
        if (ClicEntete(e)) return;
        if (_planning == null) return;
        var (ligne, zone) = Touche(e.Location);
        Enchainement fleche;
        // Arrows are picked only outside bars. A hit on an arrow ends the click there; a miss
        // clears the arrow selection and, if a row was hit, goes on to select that row.
        if (zone == Zone.Rien) // les flèches ne se cliquent pas sur une barre
        {
            fleche = FlecheSous(e.Location);
            _flecheChoisie = fleche;
            Invalidate();
            if (fleche != null || ligne < 0) return;
        }
        else
            _flecheChoisie = null;
        if (ligne < 0) return;
        var l = _lignes[ligne];
        // LigneChoisie is raised only when the selection really changes.
        if (l.Id != _choisie)
        {
            _choisie = l.Id;
            LigneChoisie?.Invoke(l.Id);
            Invalidate();
        }
        if (e.Button == MouseButtons.Right)
        {
            // A right click selects the row first, then asks the host for its menu.
            MenuLigne?.Invoke(l.Id, e.Location);
            return;
        }
        // A drag starts only on a left click on a bar, edge or circle of a non-group row while
        // editing is allowed.
        if (e.Button != MouseButtons.Left || zone == Zone.Rien || !PeutModifier || l.Type == TypeEtape.Groupe) return;
        var etape = _planning[l.Id];
        // A locked step can still start a link from its circle but cannot be moved or stretched.
        if (etape.Verrouillee && zone != Zone.Rond) return;
        _action = zone switch
        {
            Zone.Bord => ActionSouris.Etire,
            Zone.Rond => ActionSouris.Lien,
            _ => ActionSouris.Deplace,
        };
        // Snapshot of the drag: row, press point, and the step's current start and duration as a
        // base for the preview.
        _ligneGlissee = ligne;
        _depart = _souris = e.Location;
        _debutGlisse = etape.Debut;
        _dureeGlisse = etape.DureeMinutes;
        _aBouge = false;
        // Mouse capture keeps move and release events coming while the pointer is outside the
        // control.
        Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_planning == null) return;
        if (_action != ActionSouris.Aucune)
        {
            _souris = e.Location;
            if (Math.Abs(_souris.X - _depart.X) > 3 || Math.Abs(_souris.Y - _depart.Y) > 3) _aBouge = true;
            var etape = _planning[_lignes[_ligneGlissee].Id];
            // X → minutes avec le pas de l'échelle (x = minutes × pas).
            double minutes = (_souris.X - _depart.X) / PxMinute;
            if (_action == ActionSouris.Deplace)
                _debutGlisse = Arrondi(etape.Debut.AddMinutes(minutes));
            else if (_action == ActionSouris.Etire)
            {
                var cal = _planning.CalendrierDe(etape);
                var fin = Arrondi(_planning.Fin(etape.Id).AddMinutes(minutes));
                // The duration counts working minutes from the first working moment at or after
                // the start to the rounded end, with a floor of 15 minutes.
                _dureeGlisse = Math.Max(15, cal.MinutesEntre(cal.ProchainTravail(etape.Debut), fin));
            }
            Invalidate();
            return;
        }
        if (SurvolEntete(e)) return;
        var (ligne, zone) = Touche(e.Location);
        // The cursor shows what a press would do: resize on an unlocked edge, move on an unlocked
        // non-group body, cross on the circle, hand over an arrow.
        Cursor = zone switch
        {
            Zone.Bord when PeutModifier && ligne >= 0 && !_planning[_lignes[ligne].Id].Verrouillee => Cursors.SizeWE,
            Zone.Corps when PeutModifier && ligne >= 0 && _lignes[ligne].Type != TypeEtape.Groupe && !_planning[_lignes[ligne].Id].Verrouillee => Cursors.SizeAll,
            Zone.Rond => Cursors.Cross,
            _ => FlecheSous(e.Location) != null ? Cursors.Hand : Cursors.Default,
        };
        // The tooltip describes the bar under the pointer or, when there is none, the arrow under
        // it, or is empty.
        var bulle = ligne < 0 || zone == Zone.Rien ? (FlecheSous(e.Location) is { } f ? BulleFleche(f) : "") : Bulle(_lignes[ligne]);
        // The tooltip is shown again only when its text changes, so it is not restarted with a
        // fresh 6-second timeout at each mouse move.
        if (bulle != _texteBulle)
        {
            _texteBulle = bulle;
            if (bulle == "") _bulle.Hide(this);
            else _bulle.Show(bulle, this, e.X + 14, e.Y + 18, 6000);
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Clearing the stored text makes the next hover show the tooltip again, even on the same
        // bar.
        _texteBulle = "";
        _bulle.Hide(this);
    }

    /// <summary>Bulle de la barre : le nom et les dates de l'étape ou de la clé, ou l'étendue du groupe.</summary>
    string Bulle(LigneGantt l)
    {
        var dates = Dates(l);
        // A row without dates shows only its name.
        if (dates == null) return l.Nom;
        var ligne = l.Nom + Environment.NewLine;
        if (l.Type != TypeEtape.DateCle)
            ligne += "Du " + dates.Value.Debut.ToString("ddd dd/MM HH:mm", Fr) + " au " + dates.Value.Fin.ToString("ddd dd/MM HH:mm", Fr);
        else
            ligne += "Date clé : " + dates.Value.Debut.ToString("dddd dd/MM/yyyy à HH:mm", Fr);
        if (l.Type == TypeEtape.Etape) ligne += Environment.NewLine + $"{l.Pourcent} % fait";
        if (!string.IsNullOrEmpty(l.Initiales)) ligne += Environment.NewLine + $"Qui : {l.Initiales}";
        // The Any check comes first so the indexer is used only for ids that are steps of the
        // planning.
        if (_planning.Etapes.Any(e => e.Id == l.Id) && _planning[l.Id].Verrouillee) ligne += Environment.NewLine + "Verrouillée";
        if (_textesConflit.TryGetValue(l.Id, out var conflit)) ligne += Environment.NewLine + conflit;
        if (_orange.Contains(l.Id)) ligne += Environment.NewLine + "Chevauche une étape verrouillée";
        return ligne;
    }

    /// <summary>Bulle d'une flèche : de quelle étape à quelle étape le lien, le décalage, et à propos de suppression.</summary>
    string BulleFleche(Enchainement f)
    {
        // An id with no row gives an empty name.
        string Nom(long id) => _lignes.FirstOrDefault(l => l.Id == id)?.Nom ?? "";
        var ligne = $"« {Nom(f.Apres)} » démarre après « {Nom(f.Avant)} »";
        if (f.DecalageMinutes != 0) ligne += Environment.NewLine + "Décalage : " + TexteDecalage(f.DecalageMinutes);
        return ligne + Environment.NewLine + "Double-clic : modifier le décalage ; Suppr : supprimer";
    }

    enum ActionSouris { Aucune, Deplace, Etire, Lien }
    enum Zone { Rien, Corps, Bord, Rond }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_action == ActionSouris.Aucune) return;
        var action = _action;
        // The drag is cleared and capture released before anything else, so the control returns to
        // its idle state whatever follows.
        _action = ActionSouris.Aucune;
        Capture = false;
        var etape = _planning[_lignes[_ligneGlissee].Id];
        Invalidate();
        // A press without moving past the 3 px threshold raises nothing.
        if (!_aBouge) return; // simple clic : rien à déplacer ni à lier
        if (action == ActionSouris.Lien)
        {
            var (lig, zone) = Touche(e.Location);
            // A link needs a drop on the bar of another non-group row; the circle zone can only
            // belong to the source step itself, which the id test rejects.
            if (lig >= 0 && zone != Zone.Rien && _lignes[lig].Id != etape.Id && _lignes[lig].Type != TypeEtape.Groupe)
                NouveauLien?.Invoke(etape.Id, _lignes[lig].Id);
        }
        else if (_debutGlisse != etape.Debut || _dureeGlisse != etape.DureeMinutes)
            Deplacement?.Invoke(etape.Id, _debutGlisse, _dureeGlisse);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (_planning == null) return;
        var (ligne, zone) = Touche(e.Location);
        // A double click on a bar opens the step's form even in read-only mode; editing an arrow's
        // offset needs PeutModifier.
        if (ligne >= 0 && zone != Zone.Rien) OuvreFiche?.Invoke(_lignes[ligne].Id);
        else if (FlecheSous(e.Location) is { } f && PeutModifier) ModifieLien?.Invoke(f);
    }

    /// <summary>
    /// Delete is declared an input key so that OnKeyDown receives it.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData == Keys.Delete || base.IsInputKey(keyData);

    /// <summary>
    /// Lets the base class know a drag is in progress.
    /// </summary>
    protected override bool Glisse => _action != ActionSouris.Aucune;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // The link is only reported for deletion; it disappears once the host calls SetDonnees
        // without it.
        if (e.KeyCode == Keys.Delete && _flecheChoisie != null && PeutModifier)
        {
            e.Handled = true;
            SupprimeLien?.Invoke(_flecheChoisie);
        }
        // Escape cancels a drag without raising any event, and the repaint removes the preview.
        if (e.KeyCode == Keys.Escape && _action != ActionSouris.Aucune)
        {
            _action = ActionSouris.Aucune;
            Capture = false;
            Invalidate();
        }
    }

    /// <summary>Molette simple : faire défiler les barres (remontée / descente) avec l'écran.</summary>
    public event Action<int> MoletteVerticale;
    /// <summary>
    /// A plain wheel turn is passed to the host, which scrolls the rows.
    /// </summary>
    protected override void MoletteSimple(int delta) => MoletteVerticale?.Invoke(delta);

    /// <summary>Aperçu de la barre en cours de glissement (déplacement plein, étirement au bord).</summary>
    void DessineGlisse(Graphics g)
    {
        // No preview until the pointer has passed the move threshold.
        if (_action == ActionSouris.Aucune || !_aBouge || _ligneGlissee < 0) return;
        var etape = _planning[_lignes[_ligneGlissee].Id];
        if (_action == ActionSouris.Lien)
        {
            // Ligne de lien jusqu'au curseur : un clic sur un rond sans glisser ne lie rien (pas de trait d'aperçu).
            var b0 = RectBarre(_ligneGlissee);
            using var pointe = new AdjustableArrowCap(4, 4);
            using var trait = new Pen(BordChoisi, 1.5f) { DashStyle = DashStyle.Dash, CustomEndCap = pointe };
            // Dashed line from the circle's centre, 8 px right of the bar, to the pointer.
            g.DrawLine(trait, b0.Right + 8, b0.Y + b0.Height / 2, _souris.X, _souris.Y);
            return;
        }
        var cal = _planning.CalendrierDe(etape);
        // For steps, the preview start moves to the next working time and its end comes from the
        // calendar and the trial duration; key dates have no length, so start and end are equal.
        var debut = etape.Type == TypeEtape.Etape ? cal.ProchainTravail(_debutGlisse) : _debutGlisse;
        var fin = etape.Type == TypeEtape.Etape ? cal.Fin(debut, _dureeGlisse) : debut;
        var b = RectBarre(_ligneGlissee, debut, fin);
        if (b.IsEmpty) return;
        using (var pin = new SolidBrush(Color.FromArgb(110, Fait))) g.FillRectangle(pin, b);
        using (var p = new Pen(BordChoisi, 1.5f) { DashStyle = DashStyle.Dot }) g.DrawRectangle(p, b.X, b.Y, b.Width, b.Height);
        // The label above the preview shows only the date for a key date and a start-to-end range
        // for other types.
        var t = etape.Type == TypeEtape.DateCle ? debut.ToString("ddd dd/MM HH:mm", Fr) : debut.ToString("ddd dd/MM HH:mm", Fr) + " → " + fin.ToString("ddd dd/MM HH:mm", Fr);
        var taille = g.MeasureString(t, Font);
        using var fond = new SolidBrush(Color.FromArgb(240, 29, 35, 48));
        using var blanc = new SolidBrush(Color.White);
        g.FillRectangle(fond, b.X, b.Y - taille.Height - 4, taille.Width + 8, taille.Height + 2);
        g.DrawString(t, Font, blanc, b.X + 4, b.Y - taille.Height - 3);
    }
}
