using System.Drawing;
using System.Globalization;
using CalculProjet;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Base commune des deux chronogrammes (projet, planning de ressources) : dessin des
/// fonds calendaires et de la règle du temps, défilement, zoom, entête cliquable,
/// survol, déplacement au clavier.
/// </summary>
internal abstract class GanttBase : Control
{
    protected readonly HScrollBar _defile = new() { Dock = DockStyle.Bottom };
    protected readonly ToolTip _bulle = new() { InitialDelay = 300, ReshowDelay = 100 };
    protected string _texteBulle = "";
    protected ZoomGantt _zoom = ZoomGantt.Jours;
    /// <summary>Date de l'axe pour la valeur de défilement 0 (lundi de la fenêtre…).</summary>
    protected DateTime _origine = DateTime.Today.AddDays(-7);
    /// <summary>Largeur de la colonne gauche (noms) à laquelle le chronogramme doit s'aligner.</summary>
    protected int MargeGauche;
    /// <summary>Hauteur de la règle du temps.</summary>
    public int HauteurEntete = 48;
    protected CalculProjet.Calendrier? _calendrier;

    protected static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    protected static readonly Color NonTravaille = ColorTranslator.FromHtml(Look.NonTravaille);
    protected static readonly Color HeuresCreuses = Color.FromArgb(248, 250, 252);
    protected static readonly Color FondAujourdhui = ColorTranslator.FromHtml(Look.Aujourdhui);
    protected static readonly Color EnteteAujourdhui = ColorTranslator.FromHtml(Look.EnteteAujourdhui);
    protected static readonly Color TraitGrille = Color.FromArgb(227, 232, 238);
    protected static readonly Color TraitHeure = Color.FromArgb(240, 243, 247);
    protected static readonly Color TexteJour = Color.FromArgb(27, 43, 60);

    /// <summary>Intervalle de dates (bornes incluses) dont le calendrier est dessiné.</summary>
    protected abstract (DateTime Debut, DateTime Fin) Etendue();

    /// <summary>
    /// Déclenché quand l'affichage du temps change (zoom, saut aujourd'hui…) : la
    /// fenêtre parent relaie l'information à l'autre chronogramme pour les garder alignés.
    /// </summary>
    public event Action? VueChangee;
    protected void SignaleVue() => VueChangee?.Invoke();

    protected GanttBase()
    {
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable, true);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 8.25f);
        Controls.Add(_defile);
        // Scroll fires only when the user moves the bar, so only that case notifies the other
        // chart. ValueChanged also fires on assignments from code, and it only repaints, so
        // syncing does not echo back.
        _defile.Scroll += (_, _) => { Invalidate(); VueChangee?.Invoke(); };
        _defile.ValueChanged += (_, _) => Invalidate();
    }

    // ── Repères du temps ─────────────────────────────────────────────────────

    /// <summary>
    /// Vrai quand le défilement du temps est géré ailleurs : les flèches du clavier
    /// ne font alors pas défiler ce chronogramme.
    /// </summary>
    protected virtual bool Glisse => false;

    /// <summary>
    /// Réaction d'une molette SANS ctrl ni majuscule, laissée aux classes dérivées.
    /// </summary>
    protected virtual void MoletteSimple(int delta) { }

    /// <summary>Pixels par minute selon le zoom courant.</summary>
    protected double PxMinute => _zoom switch
    {
        ZoomGantt.Heures => 20.0 / 30,
        ZoomGantt.Jours => 0.05,
        ZoomGantt.Semaines => 0.0125,
        _ => 1.0 / 360,
    };

    /// <summary>Changer le zoom sans que le temps « saute » : l'instant au centre est conservé.</summary>
    public ZoomGantt Zoom
    {
        get => _zoom;
        set
        {
            if (_zoom == value) return;
            // The centre instant is read before the zoom changes, because Instant depends on
            // PxMinute.
            var au = Instant(MargeGauche + (ClientSize.Width - MargeGauche) / 2);     // le centre de la zone des barres, celui de Centre
            _zoom = value;
            MetAJourDefilement();
            Centre(au);
            Invalidate();
        }
    }

    /// <summary>Premier instant visible à gauche de la zone des barres.</summary>
    public DateTime DebutVisible
    {
        get => Instant(MargeGauche);
        set
        {
            // Maximum − LargeChange + 1 is the highest Value the scrollbar reaches by hand. The
            // outer Max keeps the upper bound from dropping below Minimum.
            _defile.Value = Math.Clamp((int)((value - _origine).TotalMinutes * PxMinute),
                _defile.Minimum, Math.Max(_defile.Minimum, _defile.Maximum - _defile.LargeChange + 1));
            Invalidate();
        }
    }

    /// <summary>Zone des barres, sous la règle du temps et au-dessus de la barre de défilement.</summary>
    protected Rectangle ZoneBarres =>
        new(0, HauteurEntete, ClientSize.Width, Math.Max(0, ClientSize.Height - HauteurEntete - _defile.Height));

    /// <summary>
    /// X and Instant are inverses. For example, at the Jours zoom a date 10 days after _origine
    /// sits at 14400 × 0.05 = 720 px, minus the scroll value, plus MargeGauche.
    /// </summary>
    protected float X(DateTime t) => (float)((t - _origine).TotalMinutes * PxMinute - _defile.Value + MargeGauche);
    protected DateTime Instant(float x) => _origine.AddMinutes((x - MargeGauche + _defile.Value) / PxMinute);

    /// <summary>Centre une date sur la zone des barres.</summary>
    public void Centre(DateTime t)
    {
        // This is the scroll value that puts t at MargeGauche plus half the bar width, the same
        // point the Zoom setter reads.
        var pos = (int)((t - _origine).TotalMinutes * PxMinute) - (ClientSize.Width - MargeGauche) / 2;
        _defile.Value = Math.Clamp(pos, _defile.Minimum, Math.Max(_defile.Minimum, _defile.Maximum - _defile.LargeChange + 1));
        Invalidate();
    }

    // ── Dessin partagé ────────────────────────────────────────────────────────

    /// <summary>
    /// Fonds calendaires : non-travaillé / heures creuses / aujourd'hui, grille verticale,
    /// trait à l'instant présent.
    /// </summary>
    protected void DessineFonds(Graphics g, Rectangle zone)
    {
        // One extra day past the right edge is included, so the partly visible last day gets its
        // fill.
        var premier = Instant(0).Date;
        var dernier = Instant(ClientSize.Width).Date.AddDays(1);
        using var nonTravaille = new SolidBrush(NonTravaille);
        using var heuresCreuses = new SolidBrush(HeuresCreuses);
        using var aujourdhui = new SolidBrush(FondAujourdhui);
        bool fondJour = _zoom is ZoomGantt.Heures or ZoomGantt.Jours;
        for (var d = premier; d <= dernier; d = d.AddDays(1))
        {
            var x1 = X(d);
            var x2 = X(d.AddDays(1));
            // Today's tint overrides the non-worked tint, but only at the hour and day zooms.
            // _calendrier must be set before painting.
            if (fondJour && d == DateTime.Today)
                g.FillRectangle(aujourdhui, x1, zone.Top, x2 - x1, zone.Height);
            else if (!_calendrier!.JourTravaille(DateOnly.FromDateTime(d)))
                g.FillRectangle(nonTravaille, x1, zone.Top, x2 - x1, zone.Height);
            else if (_zoom == ZoomGantt.Heures)
            {
                // à l'heure près : les heures hors des plages ouvrées du jour sont teintées
                var cur = d;
                foreach (var p in _calendrier.Horaires.Du(d.DayOfWeek))
                {
                    g.FillRectangle(heuresCreuses, X(cur), zone.Top, X(d + p.Debut) - X(cur), zone.Height);
                    cur = d + p.Fin;
                }
                g.FillRectangle(heuresCreuses, X(cur), zone.Top, x2 - X(cur), zone.Height);
            }
        }
        if (_zoom == ZoomGantt.Heures)
        {
            using var fin = new Pen(TraitHeure);
            for (var h = premier; h <= dernier; h = h.AddHours(1))
                if (h.Hour != 0) g.DrawLine(fin, X(h), zone.Top, X(h), zone.Bottom);
        }
        using var grille = new Pen(TraitGrille);
        for (var d = premier; d <= dernier; d = d.AddDays(1))
        {
            bool trait = _zoom switch
            {
                ZoomGantt.Semaines => d.DayOfWeek == DayOfWeek.Monday,
                ZoomGantt.Mois => d.Day == 1,
                _ => true,
            };
            if (trait) g.DrawLine(grille, X(d), zone.Top, X(d), zone.Bottom);
        }
        // At the day zoom, today is already a tinted column, so the now-line is left out.
        if (_zoom != ZoomGantt.Jours)
        {
            using var maintenant = new Pen(EnteteAujourdhui);
            var x = X(DateTime.Now);
            g.DrawLine(maintenant, x, zone.Top, x, zone.Bottom);
        }
    }

    /// <summary>
    /// Règle du temps à deux bandeaux : le haut nomme la grande unité (jour, semaine,
    /// mois, année), le bas est la graduation du zoom courant.
    /// </summary>
    protected void DessineEntete(Graphics g)
    {
        int H = HauteurEntete;
        int M = H / 2;                     // ligne du bas : la graduation du zoom
        int Largeur = ClientSize.Width;

        // fond blanc, bandeau du haut teinté
        g.FillRectangle(Brushes.White, 0, 0, Largeur, H);
        using (var bandeau = new SolidBrush(Look.FondTitre))
            g.FillRectangle(bandeau, 0, 0, Largeur, M);
        using var cadre = new Pen(Look.Cadre);
        using var nonTravaille = new SolidBrush(NonTravaille);
        using var fondTitre = new SolidBrush(Look.FondTitre);
        using var aujourdhui = new SolidBrush(EnteteAujourdhui);
        using var grasMois = new Font("Segoe UI", 9f, FontStyle.Bold);
        using var petit = new Font("Segoe UI", 8.25f);
        var grisHeure = Color.FromArgb(138, 150, 163);

        // The scan starts 370 days left of the edge, so a year, month or week whose start is off
        // screen still gets its label. At the month zoom a year can begin up to 365 days earlier.
        var premier = Instant(0).Date.AddDays(-370);
        var dernier = Instant(Largeur).Date.AddDays(1);
        var auj = DateTime.Today;

        for (var d = premier; d <= dernier; d = d.AddDays(1))
        {
            // 1) bandeau du HAUT : la grande unité
            DateTime fin;
            string txt;
            switch (_zoom)
            {
                case ZoomGantt.Heures:
                    fin = d.AddDays(1);
                    txt = Majuscule(d.ToString("dddd d MMMM yyyy", Fr)); break;
                case ZoomGantt.Jours:
                    if (d.DayOfWeek != DayOfWeek.Monday) continue;
                    fin = d.AddDays(7);
                    txt = "Semaine " + ISOWeek.GetWeekOfYear(d) + "  ·  " + Majuscule(d.ToString("MMMM yyyy", Fr)); break;
                case ZoomGantt.Semaines:
                    if (d.Day != 1) continue;
                    fin = d.AddMonths(1);
                    txt = Majuscule(d.ToString("MMMM yyyy", Fr)); break;
                case ZoomGantt.Mois:
                    if (d.DayOfYear != 1) continue;
                    fin = d.AddYears(1);
                    txt = d.Year.ToString(); break;
                default: continue;
            }
            int x1 = (int)X(d), x2 = (int)X(fin);
            if (x2 <= 0 || x1 >= Largeur) continue;
            g.DrawLine(cadre, x1, 0, x1, M);
            // When a cell starts off screen, its label is pinned 8 px from the left edge.
            int xt = Math.Max(x1, 0) + 8;
            TextRenderer.DrawText(g, txt, grasMois, new Rectangle(xt, 0, Math.Max(0, Math.Min(x2, Largeur) - xt - 4), M), Look.TexteTitre,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        // 2) bandeau du BAS : la graduation du zoom courant
        if (_zoom == ZoomGantt.Heures)
        {
            // The hour loop starts at the day of the left edge, not 370 days earlier, which would
            // mean about 8,900 iterations.
            for (var h = Instant(0).Date; h <= dernier; h = h.AddHours(1))
            {
                int a1 = (int)X(h), a2 = (int)X(h.AddHours(1));
                if (a2 <= 0 || a1 >= Largeur) continue;
                bool ouvree = HeureTravaillee(h);
                if (!ouvree)
                    g.FillRectangle(nonTravaille, a1, M + 1, a2 - a1, M - 2);
                g.DrawLine(cadre, a1, M, a1, H);
                TextRenderer.DrawText(g, h.Hour + " h", petit, new Rectangle(a1, M, a2 - a1, M), ouvree ? TexteJour : grisHeure,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            }
        }
        else
        {
            for (var d = premier; d <= dernier; d = d.AddDays(1))
            {
                DateTime fin;
                string txt;
                switch (_zoom)
                {
                    case ZoomGantt.Jours:
                        fin = d.AddDays(1);
                        txt = Majuscule(d.ToString("ddd", Fr).TrimEnd('.')) + " " + d.Day; break;
                    case ZoomGantt.Semaines:
                        if (d.DayOfWeek != DayOfWeek.Monday) continue;
                        fin = d.AddDays(7);
                        txt = "S" + ISOWeek.GetWeekOfYear(d) + "  " + d.ToString("dd/MM"); break;
                    case ZoomGantt.Mois:
                        if (d.Day != 1) continue;
                        fin = d.AddMonths(1);
                        txt = Majuscule(d.ToString("MMM", Fr).TrimEnd('.')); break;
                    default: continue;
                }
                int b1 = (int)X(d), b2 = (int)X(fin);
                if (b2 <= 0 || b1 >= Largeur) continue;
                var cell = new Rectangle(b1, M, b2 - b1, M);
                bool courant = auj >= d && auj < fin;
                bool weekendOuFerie = _zoom == ZoomGantt.Jours && !_calendrier!.JourTravaille(DateOnly.FromDateTime(d));
                Color couleurTexte = TexteJour;
                if (courant && _zoom == ZoomGantt.Jours)
                {
                    g.FillRectangle(aujourdhui, b1, M + 1, b2 - b1, M - 1);
                    couleurTexte = Color.White;
                }
                else if (courant)      // semaine ou mois : simple teinte, la date reste visible
                    g.FillRectangle(fondTitre, b1, M + 1, b2 - b1, M - 1);
                else if (weekendOuFerie)
                {
                    g.FillRectangle(nonTravaille, b1, M + 1, b2 - b1, M - 1);
                    couleurTexte = grisHeure;
                }
                g.DrawLine(cadre, b1, M, b1, H);
                // In the weeks zoom, below 70 px only the week number before the first space is
                // kept.
                if (_zoom == ZoomGantt.Semaines && b2 - b1 < 70)
                    txt = txt.Split(' ')[0]; // en semaines : « S23 » seul quand ça ne tient pas
                TextRenderer.DrawText(g, txt, courant ? grasMois : petit, cell, couleurTexte,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            }
        }
        g.DrawLine(cadre, 0, M, Largeur, M);             // séparation entre les deux bandeaux
        g.DrawLine(cadre, 0, H - 1, Largeur, H - 1);     // les lignes du dessous commencent sous l'entête
    }

    /// <summary>L'heure tombe dans une plage d'horaires ouvrée ?</summary>
    protected bool HeureTravaillee(DateTime t) =>
        _calendrier!.JourTravaille(DateOnly.FromDateTime(t))
        && _calendrier.Horaires.Du(t.DayOfWeek).Any(p => t.TimeOfDay >= p.Debut && t.TimeOfDay < p.Fin);

    protected static string Majuscule(string s) =>
        string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0], Fr) + s[1..];

    /// <summary>
    /// Case de la règle du temps sous la souris, site à zoomer au clic et libellé de
    /// l'infobulle ; null hors entête, avant la zone des barres (la gauche est
    /// occupée par les noms de lignes) ou quand aucun autre zoom n'est proposé.
    /// </summary>
    protected (ZoomGantt Zoom, DateTime Site, string Texte)? CaseEntete(Point p)
    {
        if (p.X < MargeGauche) return null;
        if (p.Y < 0 || p.Y >= HauteurEntete) return null;
        bool haut = p.Y < HauteurEntete / 2;
        var t = Instant(p.X);
        var brut = t.Date;
        ZoomGantt? cible = _zoom switch
        {
            ZoomGantt.Heures => haut ? ZoomGantt.Jours : (ZoomGantt?)null,
            ZoomGantt.Jours => haut ? ZoomGantt.Semaines : ZoomGantt.Heures,
            ZoomGantt.Semaines => haut ? ZoomGantt.Mois : ZoomGantt.Jours,
            _ => haut ? (ZoomGantt?)null : ZoomGantt.Semaines,
        };
        switch (cible)
        {
            case ZoomGantt.Heures:
            {
                // une heure avant la reprise du travail ce jour-là, sinon 7 h
                var reprise = _calendrier?.ProchainTravail(brut) ?? brut.AddHours(8);
                return (ZoomGantt.Heures,
                    reprise.Date == brut ? reprise.AddHours(-1) : brut.AddHours(7),
                    "Cliquez pour afficher le " + brut.ToString("dddd dd/MM", Fr) + " heure par heure");
            }
            case ZoomGantt.Jours:
                // (DayOfWeek + 6) % 7 counts the days since Monday: Monday 1 gives 0, Thursday 4
                // gives 3, and Sunday 0 gives 6.
                return (ZoomGantt.Jours, brut.AddDays(-(((int)brut.DayOfWeek + 6) % 7)),
                    "Cliquez pour afficher la semaine " + ISOWeek.GetWeekOfYear(brut.AddDays(-(((int)brut.DayOfWeek + 6) % 7))) + " jour par jour");
            // à la semaine : ramener le premier du mois au lundi
            // reculerait de plus d'une semaine et cadrerait le mois précédent
            case ZoomGantt.Semaines:
                return (ZoomGantt.Semaines, new DateTime(brut.Year, brut.Month, 1),
                    "Cliquez pour afficher " + new DateTime(brut.Year, brut.Month, 1).ToString("MMMM yyyy", Fr) + " semaine par semaine");
            case ZoomGantt.Mois:
                return (ZoomGantt.Mois, new DateTime(brut.Year, 1, 1),
                    "Cliquez pour afficher " + brut.Year + " mois par mois");
            default:
                return null;
        }
    }

    protected void DefileTemps(int sens)
    {
        _defile.Value = Math.Clamp(_defile.Value + sens * _defile.SmallChange, _defile.Minimum,
            Math.Max(_defile.Minimum, _defile.Maximum - _defile.LargeChange + 1));
        Invalidate();
        VueChangee?.Invoke();
    }

    /// <summary>Recale les bornes et la page de défilement sur l'étendue et la largeur courantes.</summary>
    protected void MetAJourDefilement()
    {
        var (min, max) = Etendue();
        if (DateTime.Today < min) min = DateTime.Today;
        if (DateTime.Today > max) max = DateTime.Today;
        min = min.Date.AddDays(-14);                              // petite marge avant
        // This uses the same days-since-Monday formula, so _origine is always a Monday at least 14
        // days before the earliest date.
        _origine = min.AddDays(-(((int)min.DayOfWeek + 6) % 7));  // caler sur un lundi
        // The range extends 62 days past the last date. At the day zoom, 100 days come to 100 ×
        // 1440 × 0.05 = 7200 px.
        int totalPx = (int)((max.Date.AddDays(62) - _origine).TotalMinutes * PxMinute);
        _defile.Minimum = 0;
        _defile.LargeChange = Math.Max(1, ClientSize.Width);
        _defile.SmallChange = Math.Max(1, ClientSize.Width / 10);
        // Maximum is at least LargeChange, so the clamp bound Maximum − LargeChange + 1 is at
        // least 1.
        _defile.Maximum = Math.Max(_defile.LargeChange, totalPx);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Without a calendar there is nothing to lay out yet.
        if (_calendrier is null) return;
        int avant = _defile.Value;
        MetAJourDefilement();
        // The previous position is kept, clamped to the new, possibly shorter, range.
        _defile.Value = Math.Min(avant, Math.Max(0, _defile.Maximum - _defile.LargeChange + 1));
    }

    /// <summary>
    /// Clic sur la règle du temps : on ZOOME sur la case cliquée — libellé du HAUT =
    /// zoom plus large, libellé du BAS = zoom plus fin (cf. CaseEntete).
    /// </summary>
    protected bool ClicEntete(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && CaseEntete(e.Location) is var c && c is not null)
        {
            // Setting _zoom directly skips the centring of the Zoom setter. The range is
            // recomputed first so that Site converts at the new scale.
            _zoom = c.Value.Zoom;
            MetAJourDefilement();
            DebutVisible = c.Value.Site;
            // Clearing the text lets the next hover show a tooltip again.
            _texteBulle = "";
            _bulle.Hide(this);
            VueChangee?.Invoke();
            return true;
        }
        return false;
    }

    protected bool SurvolEntete(MouseEventArgs e)
    {
        if (CaseEntete(e.Location) is var c && c is not null)
        {
            Cursor = Cursors.Hand;   // les libellés se comportent comme des liens
            // The tooltip is shown again only when the label changes, not on every mouse move.
            if (c.Value.Texte != _texteBulle)
            {
                _texteBulle = c.Value.Texte;
                _bulle.Show(c.Value.Texte, this, e.X + 14, e.Y + 18, 6000);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Without this, focus navigation would consume Left and Right before OnKeyDown sees them.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Left or Keys.Right || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is Keys.Left or Keys.Right && !Glisse)
        {
            e.Handled = true;
            DefileTemps(e.KeyCode == Keys.Left ? -1 : 1);
        }
    }

    public bool FlecheFenetre(Keys touches, Form fenetre)
    {
        if (touches is not (Keys.Left or Keys.Right) || Glisse || !Visible) return false;
        Control? pointe = fenetre.ActiveControl;                      // sous-contrôle actif
        while (pointe is ContainerControl cc && cc.ActiveControl is not null) pointe = cc.ActiveControl;
        if (pointe is TextBoxBase or ComboBox or NumericUpDown or DateTimePicker) return false;   // saisie en cours
        DefileTemps(touches == Keys.Left ? -1 : 1);
        return true;
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if ((ModifierKeys & Keys.Control) != 0)
        {
            // This relies on the enum order Heures < Jours < Semaines < Mois. Wheeling up zooms
            // in, and the value is clamped at both ends. VueChangee is raised even when the zoom
            // is unchanged.
            Zoom = (ZoomGantt)Math.Clamp((int)_zoom + (e.Delta > 0 ? -1 : 1), (int)ZoomGantt.Heures, (int)ZoomGantt.Mois);
            VueChangee?.Invoke();
        }
        else if ((ModifierKeys & Keys.Shift) != 0)
            DefileTemps(-Math.Sign(e.Delta));           // majuscule + molette : défile le temps
        else
            MoletteSimple(e.Delta);
    }
}
