using CalculProjet;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>Grille des horaires de travail : pour chaque jour, les plages matin et après-midi
/// travaillées.</summary>
internal class GrilleHoraires : Panel
{
    /// <summary>
    /// Same index order as Noms; Lit finds a day's label through its position here.
    /// </summary>
    private static readonly DayOfWeek[] Ordre =
    [
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday]; // Lundi d'abord
    private static readonly string[] Noms = ["Lundi", "Mardi", "Mercredi", "Jeudi", "Vendredi", "Samedi", "Dimanche"];

    /// <summary>
    /// Holds the controls of one day row, linked back to its day so reading and display need no
    /// position lookup.
    /// </summary>
    private sealed class LigneJour
    {
        public DayOfWeek Jour;
        public CheckBox Travaille = null!;
        public CheckBox ApresMidi = null!;
        public DateTimePicker MatinDe = null!, MatinA = null!, ApmDe = null!, ApmA = null!;
    }

    private readonly List<LigneJour> _lignes = [];

    public GrilleHoraires()
    {
        Size = new Size(470, 268);
        BackColor = Color.White;
        Label L(string t, int x, int y)
        {
            var l = new Label { Text = t, Location = new Point(x, y), AutoSize = true, ForeColor = Theme.Gris, Font = Theme.Police };
            Controls.Add(l);
            return l;
        }
        DateTimePicker H(int x, int y, int h)
        {
            var d = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true,
                Location = new Point(x, y), Width = 66, Value = DateTime.Today.AddHours(h), Font = Theme.Police };
            Controls.Add(d);
            return d;
        }
        L("Jour", 4, 4); L("Matin", 118, 4); L("Après-midi", 300, 4);
        for (int i = 0; i < 7; i++)
        {
            // Rows start 28 px down, below the headings, and are spaced 34 px apart.
            int y = 28 + i * 34;
            var l = new LigneJour { Jour = Ordre[i] };
            l.Travaille = new CheckBox { Text = Noms[i], Location = new Point(4, y + 2), Width = 104, Font = Theme.Police, ForeColor = Theme.Texte };
            Controls.Add(l.Travaille);
            // New rows default to 08:00–12:00 and 14:00–18:00.
            l.MatinDe = H(118, y, 8); L("à", 190, y + 4); l.MatinA = H(206, y, 12);
            l.ApresMidi = new CheckBox { Location = new Point(286, y + 4), Width = 16 };
            Controls.Add(l.ApresMidi);
            l.ApmDe = H(306, y, 14); L("à", 378, y + 4); l.ApmA = H(394, y, 18);
            // Checking the day also checks the afternoon and unchecking clears it, then the
            // enabled state is refreshed.
            l.Travaille.CheckedChanged += (s, e) => { l.ApresMidi.Checked = l.Travaille.Checked; Active(l); };
            l.ApresMidi.CheckedChanged += (s, e) => Active(l);
            _lignes.Add(l);
        }
    }

    /// <summary>
    /// Morning pickers and the afternoon box follow the day box; afternoon pickers need both boxes
    /// checked.
    /// </summary>
    private static void Active(LigneJour l)
    {
        bool v = l.Travaille.Checked;
        l.MatinDe.Enabled = l.MatinA.Enabled = l.ApresMidi.Enabled = v;
        l.ApmDe.Enabled = l.ApmA.Enabled = v && l.ApresMidi.Checked;
    }

    /// <summary>
    /// Pickers hold a full DateTime, so a stored time of day is placed on today's date.
    /// </summary>
    private static DateTime A(TimeSpan t) => DateTime.Today.Add(t);

    /// <summary>Affiche les horaires.</summary>
    public void Affiche(Horaires? h)
    {
        foreach (var l in _lignes)
        {
            // A null schedule shows every day as not worked; the first range fills the morning,
            // the second the afternoon, and any further range is not shown.
            IReadOnlyList<Plage> p = h?.Du(l.Jour) ?? Array.Empty<Plage>();
            l.Travaille.Checked = p.Count > 0;
            // Setting the day box fires its handler, which copies its state to the afternoon box;
            // the next line then sets the afternoon box from the real range count.
            if (p.Count > 0) { l.MatinDe.Value = A(p[0].Debut); l.MatinA.Value = A(p[0].Fin); }
            l.ApresMidi.Checked = p.Count > 1;
            if (p.Count > 1) { l.ApmDe.Value = A(p[1].Debut); l.ApmA.Value = A(p[1].Fin); }
            Active(l);
        }
    }

    /// <summary>Retourne les horaires saisis, ou null si invalides.</summary>
    public Horaires? Lit()
    {
        // Unchecked days are skipped; the first invalid day shows a message and the whole read
        // returns null.
        var h = new Horaires();
        foreach (var l in _lignes)
        {
            if (!l.Travaille.Checked)
            {
                continue;
            }
            var amDe = l.MatinDe.Value.TimeOfDay;
            var amA = l.MatinA.Value.TimeOfDay;
            var pmDe = l.ApmDe.Value.TimeOfDay;
            var pmA = l.ApmA.Value.TimeOfDay;
            string jour = Noms[Array.IndexOf(Ordre, l.Jour)];
            if (amA <= amDe)
            {
                Outils.Info(jour + " : l'heure de fin du matin doit être après l'heure de début.");
                return null;
            }
            if (l.ApresMidi.Checked)
            {
                if (pmA <= pmDe)
                {
                    Outils.Info(jour + " : l'heure de fin de l'après-midi doit être après l'heure de début.");
                    return null;
                }
                // The afternoon may start exactly when the morning ends, since only a strictly
                // earlier start is refused.
                if (pmDe < amA)
                {
                    Outils.Info(jour + " : l'après-midi doit commencer après la fin du matin.");
                    return null;
                }
            }
            h.Ajoute(l.Jour, Tronque(amDe), Tronque(amA));
            if (l.ApresMidi.Checked)
            {
                h.Ajoute(l.Jour, Tronque(pmDe), Tronque(pmA));
            }
        }
        // Every day unchecked leaves the schedule empty, which is refused.
        if (h.Vide)
        {
            Outils.Info("Cochez au moins un jour travaillé.");
            return null;
        }
        return h;
    }

    /// <summary>
    /// Drops seconds and fractions, e.g. 08:30:45 becomes 08:30:00, so stored ranges hold whole
    /// minutes.
    /// </summary>
    private static TimeSpan Tronque(TimeSpan t) => new(t.Hours, t.Minutes, 0);
}
