/*
 * Shows a Gantt chart with one row per collaborator, holding their steps across all projects. It
 * can open any step's form from the chart. The constructor builds a toolbar with zoom, today,
 * print and a hide-finished-projects box above a card hosting GanttIntervenants. On Load the
 * window is maximized, ChargeDonnees fills the chart, PlaceVue restores the last zoom and start
 * date from the .ini file, and MarqueZoom highlights the active zoom. On closing, SauveVue writes
 * that zoom and start date back. Every event handler runs through Protege, so an error is reported
 * without closing the window.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using CalculProjet;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Diagramme de Gantt, une ligne par collaborateur : ses tâches sur tous les projets.
    /// </summary>
    public class Fen_VueIntervenants : FenetreTitre
    {
        /// <summary>
        /// Read by Charge on every reload, so its state at that moment decides which projects
        /// appear.
        /// </summary>
        private readonly CheckBox _masquerTermines;
        private readonly GanttIntervenants _gantt = new GanttIntervenants { Dock = DockStyle.Fill };
        /// <summary>
        /// One entry per zoom value (four), filled by the constructor loop and read by MarqueZoom
        /// to highlight the active one.
        /// </summary>
        private readonly Dictionary<ZoomGantt, BoutonCampinGest> _boutonsZoom = new Dictionary<ZoomGantt, BoutonCampinGest>();
        /// <summary>
        /// Path of the .ini file holding the VUEINTERVENANTS section, also passed to the print
        /// window.
        /// </summary>
        private readonly string _fichierEcran;
        /// <summary>
        /// Used by PlaceVue only when the .ini has no parseable value.
        /// </summary>
        private readonly DateTime _debutDefaut;
        private readonly ZoomGantt _zoomDefaut;

        /// <summary>Vrai si l'utilisateur a validé au moins une étape : l'appelant rafraîchit alors ses listes.</summary>
        public bool Modifie { get; private set; }

        public Fen_VueIntervenants(string fichierEcran, DateTime debutDefaut, ZoomGantt zoomDefaut)
            : base("Vue par collaborateur", 1200, 720)
        {
            _fichierEcran = fichierEcran;
            _debutDefaut = debutDefaut;
            _zoomDefaut = zoomDefaut;
            BoutonsTitre(true, true);

            FlowLayoutPanel barre = new FlowLayoutPanel
            {
                Location = new Point(0, 30), Size = new Size(1200, 44), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.FromArgb(246, 247, 249), Padding = new Padding(10, 7, 10, 0), WrapContents = false
            };
            barre.Controls.Add(new Label { Text = "Zoom", AutoSize = true, Margin = new Padding(4, 7, 6, 0), ForeColor = Theme.Gris, Font = Theme.Police });
            // A foreach variable is fresh on each pass, so each lambda captures its own valeur and
            // each button sets its own zoom.
            foreach (var (valeur, etiquette) in new[] { (ZoomGantt.Heures, "Heures"), (ZoomGantt.Jours, "Jours"), (ZoomGantt.Semaines, "Semaines"), (ZoomGantt.Mois, "Mois") })
            {
                var bouton = new BoutonCampinGest { Text = etiquette, Size = new Size(76, 28), Margin = new Padding(0, 0, 2, 0) };
                bouton.Click += (s, x) => Protege(() => { _gantt.Zoom = valeur; MarqueZoom(); });
                barre.Controls.Add(bouton);
                _boutonsZoom[valeur] = bouton;
            }
            var btnAujourdhui = new BoutonCampinGest { Text = "Aujourd'hui", Size = new Size(96, 28), Margin = new Padding(10, 0, 0, 0) };
            btnAujourdhui.Click += (s, x) => Protege(() => _gantt.Centre(DateTime.Now));
            barre.Controls.Add(btnAujourdhui);
            var btnImprimer = new BoutonCampinGest { Text = "Imprimer...", Size = new Size(100, 28), Margin = new Padding(10, 0, 0, 0) };
            btnImprimer.Click += (s, x) => Protege(() =>
            {
                // The print range runs from midnight of the first visible day to 30 days later.
                // For example, a view starting at 14:30 on day N prints from day N 00:00 to day
                // N+30 00:00.
                DateTime d = _gantt.DebutVisible.Date;
                using (Fen_ImpressionIntervenants f = new Fen_ImpressionIntervenants(_fichierEcran, d, d.AddDays(30), 0))
                {
                    f.ShowDialog(this);
                }
            });
            barre.Controls.Add(btnImprimer);
            // Checked is set in the initializer, before the CheckedChanged handler is attached, so
            // building the window triggers no reload.
            _masquerTermines = new CheckBox
            {
                Text = "Masquer les projets terminés",
                Checked = true,
                AutoSize = true,
                Margin = new Padding(24, 6, 0, 0),
                Font = Theme.Police,
                ForeColor = Theme.Texte
            };
            _masquerTermines.CheckedChanged += (s, x) => Protege(Charge);
            barre.Controls.Add(_masquerTermines);
            Controls.Add(barre);

            // The chart area starts at 74 = 30 (title) + 44 (toolbar) and fills the rest of the
            // 720-pixel height (74 + 646).
            Panel zone = new Panel { Location = new Point(0, 74), Size = new Size(1200, 646), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, BackColor = Look.Fond, Padding = new Padding(10) };
            Panel carte = new Panel { Dock = DockStyle.Fill };
            Look.Carte(carte);
            carte.Controls.Add(_gantt);
            zone.Controls.Add(carte);
            Controls.Add(zone);

            // When the chart reports a view change, MarqueZoom keeps the highlighted button in
            // step with the chart's own zoom.
            _gantt.VueChangee += () => MarqueZoom();
            _gantt.OuvreEtape += (b) => Protege(() => OuvreEtape(b));
            Load += (s, x) => Protege(() =>
            {
                // Data is loaded before the saved zoom and start date are applied, and the
                // highlight comes last so it reflects the restored zoom.
                base.WindowState = FormWindowState.Maximized;
                Charge();
                PlaceVue();
                MarqueZoom();
            });
            // Protege catches any .ini write error, so closing goes on and nothing is saved.
            FormClosing += (s, x) => Protege(SauveVue);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Keys go to the chart first. Normal handling runs only when FlecheFenetre returns
            // false, because of the short-circuit ||.
            return _gantt.FlecheFenetre(keyData, this) || base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>Reprend le zoom et la date de la dernière vue (section VUEINTERVENANTS du .ini), sinon ceux de l'appelant.</summary>
        private void PlaceVue()
        {
            // A missing key yields "", which fails TryParse and falls back to the caller's zoom.
            // The text is the enum name written by SauveVue.
            ZoomGantt zoom = Enum.TryParse(Outils.IniLit("VUEINTERVENANTS", "ZOOM", "", _fichierEcran), out ZoomGantt z) ? z : _zoomDefaut;
            // The minute-precision format is the one SauveVue writes, so the start date
            // round-trips to the minute and seconds are dropped. An empty or malformed value falls
            // back to debutDefaut.
            DateTime debut = DateTime.TryParseExact(Outils.IniLit("VUEINTERVENANTS", "DEBUT", "", _fichierEcran), "yyyyMMddHHmm",
                null, DateTimeStyles.None, out DateTime d) ? d : _debutDefaut;
            _gantt.Zoom = zoom;
            _gantt.DebutVisible = debut;
        }

        private void SauveVue()
        {
            Outils.IniEcrit("VUEINTERVENANTS", "ZOOM", _gantt.Zoom.ToString(), _fichierEcran);
            Outils.IniEcrit("VUEINTERVENANTS", "DEBUT", _gantt.DebutVisible.ToString("yyyyMMddHHmm"), _fichierEcran);
        }

        /// <summary>Ouvre la fenêtre : date de départ du diagramme, zoom de l'appelant ; retourne s'il a changé quelque chose.</summary>
        public static bool Ouvre(IWin32Window parent, string fichierEcran, DateTime debutDefaut, ZoomGantt zoomDefaut)
        {
            // Modifie is read inside the using block, while the form is still alive, before it is
            // disposed.
            using (Fen_VueIntervenants f = new Fen_VueIntervenants(fichierEcran, debutDefaut, zoomDefaut))
            {
                f.ShowDialog(parent);
                return f.Modifie;
            }
        }

        /// <summary>Met en évidence le bouton du zoom effectif.</summary>
        private void MarqueZoom()
        {
            foreach (var (valeur, bouton) in _boutonsZoom)
            {
                bouton.Principal = valeur == _gantt.Zoom;
                // Invalidate forces a repaint so each button shows its new Principal state at
                // once.
                bouton.Invalidate();
            }
        }

        private void Charge()
        {
            var (projets, barres, calendrier) = ChargeDonnees(_masquerTermines.Checked);
            _gantt.SetDonnees(calendrier, projets, barres);
        }

        /// <summary>
        /// Barres des intervenants, aux heures des étapes, dates de fin comprises. Les conflits
        /// sont notés sur les deux barres concernées ; entre projets différents, seulement si
        /// le réglage de l'entreprise le demande.
        /// </summary>
        internal static (List<(long Id, string Nom, Color Couleur)> Projets, List<BarreIntervenant> Barres, Calendrier Calendrier) ChargeDonnees(bool masquerTermines)
        {
            Calendrier calendrier = DonneesProjet.CalendrierEntreprise();
            // Colour integers are read as ARGB with alpha forced to 255, so a stored value with
            // zero alpha is still opaque. A null colour gives a default blue. Termine is true only
            // for a non-null 1. A duplicate IDPROJET would make ToDictionary throw.
            var projets = Bdd.Requete("SELECT IDPROJET, NOM, COULEUR, TERMINE FROM PROJET").Rows.Cast<DataRow>().ToDictionary(r => Convert.ToInt64(r["IDPROJET"]),
                r => (Nom: Convert.ToString(r["NOM"]).Trim(), Couleur: r["COULEUR"] is DBNull ? Color.FromArgb(0x2F, 0x6F, 0xCC) : Color.FromArgb(255, Color.FromArgb(Convert.ToInt32(r["COULEUR"]))), Termine: !(r["TERMINE"] is DBNull) && Convert.ToInt32(r["TERMINE"]) == 1));
            var noms = Bdd.Requete("SELECT IDETAPE, NOM FROM ETAPE").Rows.Cast<DataRow>().ToDictionary(r => Convert.ToInt64(r["IDETAPE"]), r => Convert.ToString(r["NOM"]).Trim());
            // plannings, sauf ceux des projets masqués
            List<Planning> plannings = DonneesProjet.ChargePlannings(calendrier).Where(p => projets.TryGetValue(p.Projet, out var pr) && !(masquerTermines && pr.Termine)).ToList();
            var barres = new List<BarreIntervenant>();

            foreach (Planning p in plannings)
            {
                // Group steps get no bar. Only ordinary steps and key dates are drawn.
                foreach (Etape e in p.Etapes.Where(e => e.Type != TypeEtape.Groupe))
                {
                    // Distinct stops a collaborator listed twice on one step from producing two
                    // bars. Such duplicates would make the ToDictionary keyed on (project, step,
                    // collaborator) throw.
                    foreach (long i in e.Intervenants.Distinct())
                    {
                        // A key date ends where it starts, so its bar has zero length. Other steps
                        // end at p.Fin, which includes the end date. A step without a name gets
                        // "".
                        barres.Add(new BarreIntervenant
                        {
                            Projet = p.Projet,
                            Etape = e.Id,
                            Intervenant = i,
                            Debut = e.Debut,
                            DateCle = e.Type == TypeEtape.DateCle,
                            Fin = e.Type == TypeEtape.DateCle ? e.Debut : p.Fin(e.Id),
                            DureeMinutes = e.DureeMinutes,
                            NomProjet = projets[p.Projet].Nom,
                            NomEtape = noms.GetValueOrDefault(e.Id, ""),
                            Couleur = projets[p.Projet].Couleur
                        });
                    }
                }
            }

            // Conflits dans un même projet, et entre projets si le réglage le demande
            bool entreProjets = DonneesProjet.ConflitsEntreProjets();
            Dictionary<(long, long, long), BarreIntervenant> parCle = barres.ToDictionary(b => (b.Projet, b.Etape, b.Intervenant));
            // Each conflicting pair of occupations is handled once and written onto both bars.
            foreach (var (gauche, droite) in Planning.Conflits(plannings.SelectMany(p => p.Occupations())))
            {
                // A pair is skipped when it spans two projects and the company setting is off, or
                // when either side has no bar, as for a group step.
                if ((!entreProjets && gauche.Projet != droite.Projet)
                    || !parCle.TryGetValue((gauche.Projet, gauche.Etape, gauche.Intervenant), out BarreIntervenant b)
                    || !parCle.TryGetValue((droite.Projet, droite.Etape, droite.Intervenant), out BarreIntervenant c))
                {
                    continue;
                }
                // Each conflict adds "step · project" to the list, separated by commas. For
                // example, a second conflict turns "Pose · A" into "Pose · A, Dépose · B".
                b.Conflit += (b.Conflit == "" ? "" : ", ") + c.NomEtape + " · " + c.NomProjet;
                c.Conflit += (c.Conflit == "" ? "" : ", ") + b.NomEtape + " · " + b.NomProjet;
            }

            // Collaborators with no bar in the visible projects get no row.
            HashSet<long> avecEtapes = new HashSet<long>(barres.Select(b => b.Intervenant));

            // Rows keep the order of DonneesProjet.Collaborateurs(). A null colour gives gray, and
            // alpha is again forced to 255.
            return (DonneesProjet.Collaborateurs().Rows.Cast<DataRow>()
                        .Where(r => avecEtapes.Contains(Convert.ToInt64(r["PECLEUNIK"])))
                        .Select(r => (Id: Convert.ToInt64(r["PECLEUNIK"]),
                                      Nom: Convert.ToString(r["NOMPRENOM"]).Trim(),
                                      Couleur: r["COULEUR"] is DBNull ? Color.Gray : Color.FromArgb(255, Color.FromArgb(Convert.ToInt32(r["COULEUR"])))))
                        .ToList(), barres, calendrier);
        }

        private void OuvreEtape(BarreIntervenant b)
        {
            using (Fiche_Etape f = new Fiche_Etape(b.Projet, b.Etape))
            {
                // A cancelled form changes nothing, so there is no reload.
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // After an accepted edit, Modifie tells the caller to refresh. The reload reruns
                // ChargeDonnees with the current checkbox state, so bars and conflicts are
                // recomputed.
                Modifie = true;
                Charge();
            }
        }

        // Une erreur imprévue est affichée, la fenêtre reste ouverte.
        private void Protege(Action a)
        {
            // JournalErreurs.Affiche reports the exception and execution returns to the message
            // loop.
            try { a(); }
            catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
        }
    }
}
