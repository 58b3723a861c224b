using System;
using System.Windows.Forms;

namespace ZalriTix.Commun
{
    /// <summary>
    /// Périodes prédéfinies proposées dans les filtres de plage de dates.
    /// </summary>
    public static class PeriodePredefinie
    {
        /// <summary>
        /// Monday maps to 1 and Sunday (DayOfWeek 0) to (0+6)%7+1 = 7, so subtracting NumJour-1
        /// always lands on Monday.
        /// </summary>
        private static int NumJour(DateTime d) => ((int)d.DayOfWeek + 6) % 7 + 1;   // lundi = 1
        /// <summary>
        /// The end is the last day at midnight. February of a leap year gives the 29th.
        /// </summary>
        private static DateTime FinDeMois(DateTime d) => new DateTime(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month));

        /// <summary>
        /// Les périodes passées ou en cours, avec le calcul de leurs deux bornes.
        /// </summary>
        public static readonly (string Libelle, Func<(DateTime Debut, DateTime Fin)> Calcul)[] Periodes =
        {
            ("Aujourd'hui",        () => { var t = DateTime.Today; return (t, t); }),
            ("Hier",               () => { var t = DateTime.Today.AddDays(-1); return (t, t); }),
            ("Semaine courante",   () => { var t = DateTime.Today; var d = t.AddDays(-(NumJour(t) - 1)); return (d, d.AddDays(6)); }),
            ("Semaine précédente", () => { var t = DateTime.Today.AddDays(-7); var d = t.AddDays(-(NumJour(t) - 1)); return (d, d.AddDays(6)); }),
            ("Mois en cours",      () => { var d = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); return (d, FinDeMois(d)); }),
            ("Mois précédent",     () => { var d = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1); return (d, FinDeMois(d)); }),
            ("Année en cours",     () => (new DateTime(DateTime.Today.Year, 1, 1),   new DateTime(DateTime.Today.Year, 12, 31))),
            ("Année précédente",   () => (new DateTime(DateTime.Today.Year - 1, 1, 1), new DateTime(DateTime.Today.Year - 1, 12, 31))),
        };

        /// <summary>
        /// Les périodes à venir. Chacune est ajoutée au menu juste après la
        /// période dont elle porte le libellé.
        /// </summary>
        private static readonly (string Libelle, string LibelleAVenir, Func<(DateTime Debut, DateTime Fin)> Calcul)[] PeriodesAVenir =
        {
            ("Aujourd'hui",      "Demain",            () => { var t = DateTime.Today.AddDays(1);  return (t, t); }),
            ("Semaine courante", "Semaine prochaine", () => { var t = DateTime.Today.AddDays(7);  var d = t.AddDays(-(NumJour(t) - 1)); return (d, d.AddDays(6)); }),
            ("Mois en cours",    "Mois prochain",     () => { var d = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1); return (d, FinDeMois(d)); }),
        };

        /// <summary>
        /// Le menu à bascule des périodes prédéfinies (Aujourd'hui, Hier, les
        /// semaines, les mois, les années), affiché sous le bouton du filtre.
        /// choix(début, fin) reçoit les deux bornes de la période retenue.
        /// </summary>
        public static void Ouvre(Control bouton, Action<DateTime, DateTime> choix, bool aVenir = false)
        {
            var menu = new ContextMenuStrip();
            // Closed fires before the item's Click handler runs. Disposing is posted to the
            // button's message queue so the handler still finds the menu alive, which needs the
            // button's handle to exist.
            menu.Closed += (s, e) => bouton.BeginInvoke(new Action(menu.Dispose));     // après le clic qui l'a fermé
            menu.Font = Theme.Police;
            foreach (var (libelle, calcul) in Periodes)
            {
                menu.Items.Add(libelle, null, (s, e) =>
                {
                    var (debut, fin) = calcul();
                    choix(debut, fin);
                });
                // A venir : la période d'en face, quand elle existe.
                if (aVenir)
                    foreach (var (un, autre, calcul2) in PeriodesAVenir)
                        if (un == libelle)
                            menu.Items.Add(autre, null, (s, e) =>
                            {
                                var (debut, fin) = calcul2();
                                choix(debut, fin);
                            });
            }
            // The menu opens just under the button's bottom edge.
            menu.Show(bouton, new System.Drawing.Point(0, bouton.Height));
        }
    }
}
