/*
 * Draws a Gantt view with one row per collaborator. SetDonnees sorts each collaborator's bars into
 * lanes so overlapping bars stack, and stores the lane count that sets the row's height. OnPaint
 * then draws the rows and bars, header and name column, rebuilding the hit zones each time. The
 * mouse handlers use those zones for hover, tooltip and double-click. Layout and painting use only
 * what the latest SetDonnees stored.
 */
using CalculProjet;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace ZalriTix.Fenetres;

/// <summary>
/// Onglet « Intervenants » : une ligne par collaborateur, les étapes qu'il porte en parallèle sur
/// plusieurs couloirs, et tout chevauchement entre deux de ses étapes signalé en rouge.
/// </summary>
internal sealed class GanttIntervenants : GanttBase
{
    /// <summary>Hauteur d'un couloir : une étape et les espaces autour.</summary>
    private const int Couloir = 26;
    /// <summary>
    /// Padding above and below the lanes of each row, so a row is 2 × 6 + 26 × lanes pixels tall.
    /// </summary>
    private const int MargeLigne = 6;
    private const int LargeurNoms = 220;

    /// <summary>
    /// Colours for bars and names in conflict; the name is red when any of that collaborator's bars
    /// has a non-empty Conflit.
    /// </summary>
    private static readonly Color ConflitFond = Color.FromArgb(247, 193, 193);
    private static readonly Color ConflitBord = Color.FromArgb(163, 45, 45);
    private static readonly Color TraitLigne = Color.FromArgb(237, 241, 245);

    /// <summary>
    /// Vertical scroll offset in pixels; every row's y position is shifted up by its Value.
    /// </summary>
    private readonly VScrollBar _defileV = new() { Dock = DockStyle.Right };
    private List<(long Id, string Nom, Color Couleur)> _intervenants = new();
    private List<BarreIntervenant> _barres = new();
    /// <summary>
    /// Lane count per collaborator id, rebuilt by SetDonnees and read by HauteurLigne.
    /// </summary>
    private readonly Dictionary<long, int> _couloirs = new();
    /// <summary>
    /// Hit rectangles in drawing order, cleared and refilled on every paint, so hit-testing matches
    /// the last painted frame.
    /// </summary>
    private readonly List<(RectangleF Zone, BarreIntervenant Barre)> _zones = new();
    private BarreIntervenant _survolee;

    /// <summary>Double-clic sur une étape : ouvre sa fiche.</summary>
    public event Action<BarreIntervenant> OuvreEtape;

    public GanttIntervenants()
    {
        // The time area starts after the fixed-width name column.
        MargeGauche = LargeurNoms;
        Controls.Add(_defileV);
        _defileV.Scroll += (_, _) => Invalidate();
        _defileV.ValueChanged += (_, _) => Invalidate();
    }

    public void SetDonnees(Calendrier calendrier, List<(long Id, string Nom, Color Couleur)> intervenants, List<BarreIntervenant> barres)
    {
        // The first load centres the timeline ten days after today; later loads keep the user's
        // horizontal position.
        bool premier = _calendrier == null;
        int scrollH = _defile.Value;
        _calendrier = calendrier;
        _intervenants = intervenants ?? new();
        _barres = barres ?? new();
        // Pour chaque collaborateur, une étape qui chevauche une autre des siennes
        // prend un couloir de plus ; sinon elle réutilise un couloir libre.
        _couloirs.Clear();
        // Lane packing per collaborator: bars are taken by start, and fin holds the end time of
        // each lane's last bar. A bar takes the first lane whose end is at or before its start,
        // otherwise a new lane. With A 8–10, B 9–11 and C 10–12: A goes to lane 0, B opens lane 1,
        // and C reuses lane 0 since 10 ≤ 10, giving 2 lanes.
        foreach (var grp in _barres.GroupBy(b => b.Intervenant))
        {
            var fin = new List<DateTime>();
            foreach (var b in grp.OrderBy(b => b.Debut).ThenBy(b => b.Fin))
            {
                // A key date has no span, so it holds its lane for one minute only.
                DateTime sortie = b.DateCle ? b.Debut.AddMinutes(1) : b.Fin;
                int c = fin.FindIndex(t => t <= b.Debut);
                if (c < 0) { fin.Add(sortie); c = fin.Count - 1; }
                else fin[c] = sortie;
                b.Couloir = c;
            }
            _couloirs[grp.Key] = Math.Max(1, fin.Count);
        }
        MetAJourDefilement();
        if (premier) Centre(DateTime.Today.AddDays(10));
        else _defile.Value = Math.Min(scrollH, Math.Max(0, _defile.Maximum - _defile.LargeChange + 1));
        MetAJourDefilementV();
        Invalidate();
    }

    /// <summary>
    /// With no bars the range collapses to today alone.
    /// </summary>
    protected override (DateTime Debut, DateTime Fin) Etendue()
        => _barres.Count == 0
            ? (DateTime.Today, DateTime.Today)
            : (_barres.Min(b => b.Debut), _barres.Max(b => b.Fin));

    /// <summary>
    /// A collaborator with no lane entry, meaning no bars, still gets one lane.
    /// </summary>
    private int HauteurLigne(long id)
        => MargeLigne * 2 + Couloir * (_couloirs.TryGetValue(id, out var c) ? c : 1);

    private int HauteurTotale => _intervenants.Sum(i => HauteurLigne(i.Id));
    /// <summary>
    /// Space left for rows after the time header and the horizontal scrollbar; never negative.
    /// </summary>
    private int HauteurVisible => Math.Max(0, ClientSize.Height - HauteurEntete - _defile.Height);

    /// <summary>
    /// Maximum is the total row height and LargeChange the visible height, so the thumb is sized to
    /// the visible share. The scrollbar is only enabled when the rows overflow, and Value is pulled
    /// back when a resize or new data shrinks the content.
    /// </summary>
    private void MetAJourDefilementV()
    {
        int h = HauteurTotale, v = HauteurVisible;
        _defileV.Minimum = 0;
        _defileV.LargeChange = Math.Max(1, v);
        _defileV.SmallChange = Couloir;
        _defileV.Maximum = Math.Max(0, h);
        _defileV.Enabled = h > v;
        _defileV.Value = Math.Min(_defileV.Value, Math.Max(0, h - v));
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        MetAJourDefilementV();
    }

    /// <summary>
    /// One wheel notch scrolls three lanes (78 px) in the direction of the sign only, whatever the
    /// magnitude of delta.
    /// </summary>
    protected override void MoletteSimple(int delta)
    {
        if (!_defileV.Enabled) return;
        int max = Math.Max(0, _defileV.Maximum - _defileV.LargeChange + 1);
        _defileV.Value = Math.Clamp(_defileV.Value - Math.Sign(delta) * 3 * Couloir, 0, max);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Color.White);
        if (_calendrier == null) return;
        int largeur = ClientSize.Width - _defileV.Width;
        int basH = ClientSize.Height - _defile.Height;
        var zoneL = new Rectangle(MargeGauche, HauteurEntete, Math.Max(0, largeur - MargeGauche), Math.Max(0, basH - HauteurEntete));
        _zones.Clear();
        // Backgrounds are clipped to the time area including the header band; the rows are then
        // clipped below the header.
        g.SetClip(new Rectangle(MargeGauche, 0, zoneL.Width, basH));
        DessineFonds(g, zoneL);
        g.SetClip(zoneL);
        using var trait = new Pen(TraitLigne);
        // Les lignes : chacune sa hauteur (ses couloirs).
        int y = HauteurEntete - _defileV.Value;
        // Row positions are recorded so the name column, drawn later, lines up with the same y
        // values.
        var lignes = new List<(int Y, int H, (long Id, string Nom, Color Couleur) I)>();
        foreach (var it in _intervenants)
        {
            int h = HauteurLigne(it.Id);
            lignes.Add((y, h, it));
            // Only rows that intersect the visible band are drawn, but y still advances for hidden
            // rows.
            if (y + h >= HauteurEntete && y <= basH)
            {
                g.DrawLine(trait, MargeGauche, y + h - 1, largeur, y + h - 1);
                // Les barres sont dessinées dans l'ordre des débuts : le texte de chacune
                // s'arrête là où commence la suivante.
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Bars are drawn per lane, sorted by start, and each one's text may run up to 8 px
                // before the next bar in the same lane begins; the last bar may run to the right
                // edge.
                foreach (var barres in _barres.Where(b => b.Intervenant == it.Id).GroupBy(b => b.Couloir))
                {
                    var dans = barres.OrderBy(b => b.Debut).ToList();
                    for (int k = 0; k < dans.Count; k++)
                        DessineBarre(g, dans[k], y + 6 + dans[k].Couloir * Couloir,
                            k + 1 < dans.Count ? X(dans[k + 1].Debut) - 8 : largeur);
                }
                g.SmoothingMode = SmoothingMode.None;
            }
            y += h;
        }
        // L'entête du temps, puis la colonne des noms par-dessus.
        g.SetClip(new Rectangle(MargeGauche, 0, zoneL.Width, HauteurEntete));
        DessineEntete(g);
        g.ResetClip();
        g.FillRectangle(Brushes.White, 0, HauteurEntete, MargeGauche, basH - HauteurEntete);
        g.SetClip(new Rectangle(0, HauteurEntete, MargeGauche, Math.Max(0, basH - HauteurEntete)));
        using var fontNom = new Font("Segoe UI", 9f);
        foreach (var (yLigne, hauteur, intervenant) in lignes)
        {
            if (yLigne + hauteur < HauteurEntete || yLigne > basH) continue;
            g.DrawLine(trait, 0, yLigne + hauteur - 1, MargeGauche, yLigne + hauteur - 1);
            // MargeLigne + 13 is the vertical centre of the first 26 px lane, so the dot and name
            // sit beside lane 0 even when the row is taller.
            int yNom = yLigne + MargeLigne + 13;     // le nom du haut, pas celui du milieu
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var b = new SolidBrush(intervenant.Couleur)) g.FillEllipse(b, 12, yNom - 6, 12, 12);
            g.SmoothingMode = SmoothingMode.None;
            bool enConflit = _barres.Any(b => b.Intervenant == intervenant.Id && b.Conflit != "");
            TextRenderer.DrawText(g, intervenant.Nom, fontNom,
                new Rectangle(32, yLigne + MargeLigne, MargeGauche - 40, Couloir),
                enConflit ? ConflitBord : TexteJour, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
        g.ResetClip();
        // The top-left corner is painted last, over both the header and the name column.
        using (var back = new SolidBrush(ZalriTix.Commun.Look.FondTitre)) g.FillRectangle(back, 0, 0, MargeGauche, HauteurEntete);
        using var bord = new Pen(ZalriTix.Commun.Look.Cadre);
        using var titre = new Font("Segoe UI", 9f, FontStyle.Bold);
        TextRenderer.DrawText(g, "Collaborateur", titre,
            new Rectangle(12, 0, MargeGauche - 16, HauteurEntete), ZalriTix.Commun.Look.TexteTitre,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        g.DrawLine(bord, 0, HauteurEntete - 1, MargeGauche, HauteurEntete - 1);
        g.DrawLine(bord, MargeGauche - 1, 0, MargeGauche - 1, basH);
        // Shown when the collaborator list is empty, even if bars were passed in.
        if (_intervenants.Count == 0)
            TextRenderer.DrawText(g, "Aucun collaborateur n'a d'étape sur les projets affichés.", fontNom,
                new Rectangle(MargeGauche, HauteurEntete, zoneL.Width, 80), Color.Gray,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    private static string TexteBarre(BarreIntervenant b) => b.NomEtape + " · " + b.NomProjet;

    /// <summary>
    /// Draws one bar at top y and records its hit zone. limite is the x where the next bar in the
    /// lane starts, which caps any text placed to the right.
    /// </summary>
    private void DessineBarre(Graphics g, BarreIntervenant b, int y, float limite)
    {
        float x = X(b.Debut);
        bool enConflit = b.Conflit != "";
        bool survol = ReferenceEquals(b, _survolee);
        // A key date is a vertical stroke with a triangular flag; its text goes to the right only
        // when at least 30 px fit before limite.
        if (b.DateCle)
        {
            using var trait = new Pen(TexteJour, 1.5f);
            using var mat = new SolidBrush(enConflit ? ConflitBord : b.Couleur);
            g.DrawLine(trait, x, y + 3, x, y + Couloir - 5);
            g.FillPolygon(mat, [new PointF(x, y + 3), new PointF(x + 11, y + 7), new PointF(x, y + 11)]);
            var zone = new RectangleF(x - 4, y + 2, 16, 20);
            _zones.Add((zone, b));
            int larg = (int)(limite - x - 14);
            if (larg >= 30) TextRenderer.DrawText(g, TexteBarre(b) + "  " + b.Debut.ToString("dd/MM HH:mm"), Font,
                new Rectangle((int)x + 14, y, larg, Couloir - 2), enConflit ? ConflitBord : TexteJour,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            return;
        }
        // Bars are at least 3 px wide so very short or zero-length steps stay visible and
        // clickable.
        float xF = Math.Max(X(b.Fin), x + 3);
        var r = new RectangleF(x, y + 3, xF - x, Couloir - 6);
        _zones.Add((r, b));
        // Un fond très clair de la couleur du projet, la couleur elle-même pour le bord ;
        // en conflit, fond rouge et un trait plein de la couleur du projet sur la gauche.
        Color fond = enConflit ? ConflitFond : Melange(b.Couleur, Color.White, 0.55f);
        Color bord = enConflit ? ConflitBord : b.Couleur;
        using (var back = new SolidBrush(fond)) g.FillRectangle(back, r);
        // Le trait, sur le bord vertical de gauche.
        if (enConflit)
        {
            using var mat = new SolidBrush(b.Couleur);
            g.FillRectangle(mat, r.X, r.Y, Math.Min(5, r.Width), r.Height);
        }
        using (var p = new Pen(bord, survol || enConflit ? 1.5f : 1f))
            g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
        string txt = TexteBarre(b);
        var fmt = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
        // Text goes inside bars at least 60 px wide; narrower bars put it to their right if 30 px
        // are free before limite.
        if (r.Width >= 60)
            TextRenderer.DrawText(g, txt, Font, Rectangle.Round(new RectangleF(r.X + 8, r.Y, r.Width - 10, r.Height)),
                enConflit ? ConflitBord : TexteJour, fmt);
        else
        {
            int libre = (int)(limite - r.Right - 4);
            if (libre >= 30) TextRenderer.DrawText(g, txt, Font, new Rectangle((int)r.Right + 4, (int)r.Y, libre, (int)r.Height),
                enConflit ? ConflitBord : TexteJour, fmt);
        }
    }

    /// <summary>
    /// Linear blend per channel, truncated to int; alpha is not blended.
    /// </summary>
    private static Color Melange(Color a, Color b, float partB)
        => Color.FromArgb((int)(a.R + (b.R - a.R) * partB), (int)(a.G + (b.G - a.G) * partB), (int)(a.B + (b.B - a.B) * partB));

    /// <summary>
    /// Points in the name column or header never hit a bar. Zones are scanned from last to first so
    /// the bar drawn on top wins. Each zone is widened by 2 px.
    /// </summary>
    private BarreIntervenant BarreSous(Point p)
    {
        if (p.X < MargeGauche || p.Y < HauteurEntete) return null;
        for (int i = _zones.Count - 1; i >= 0; i--)
            if (RectangleF.Inflate(_zones[i].Zone, 2, 2).Contains(p)) return _zones[i].Barre;
        return null;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();   // sinon le focus reste à la barre de droite et la molette ne parle plus au bon onglet
        ClicEntete(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (SurvolEntete(e)) return;
        var b = BarreSous(e.Location);
        Cursor = b != null ? Cursors.Hand : Cursors.Default;
        // Repaints only when the hovered bar changes, which toggles the thicker outline.
        if (!ReferenceEquals(b, _survolee))
        {
            _survolee = b;
            Invalidate();
        }
        string texte = b == null ? "" : Bulle(b);
        // The tooltip is only reshown when its text changes, so it does not move while the pointer
        // stays on one bar.
        if (texte != _texteBulle)
        {
            _texteBulle = texte;
            if (texte == "") _bulle.Hide(this);
            else _bulle.Show(texte, this, e.X + 14, e.Y + 18, 8000);
        }
    }

    /// <summary>
    /// Clearing the stored text lets the next hover show the tooltip again.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _texteBulle = "";
        _bulle.Hide(this);
        if (_survolee != null)
        {
            _survolee = null;
            Invalidate();
        }
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        var b = BarreSous(e.Location);
        if (b != null) OuvreEtape?.Invoke(b);
    }

    /// <summary>
    /// Tooltip text: project, step, dates as a key date or a start → end span, the conflicting
    /// steps when Conflit is non-empty, and the double-click hint.
    /// </summary>
    private static string Bulle(BarreIntervenant b)
    {
        string t = b.NomProjet + Environment.NewLine + b.NomEtape + Environment.NewLine
            + (b.DateCle
                ? "Date clé : " + b.Debut.ToString("ddd dd/MM HH:mm", Fr)
                : b.Debut.ToString("ddd dd/MM HH:mm", Fr) + " → " + b.Fin.ToString("ddd dd/MM HH:mm", Fr));
        if (b.Conflit != "") t += Environment.NewLine + "En même temps que : " + b.Conflit;
        return t + Environment.NewLine + "Double-clic : fiche de l'étape";
    }
}
