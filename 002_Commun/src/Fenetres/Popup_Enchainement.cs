/*
 * Lets the user choose which listed step this one waits for and an offset, then exposes them
 * through Avant and Decalage once OK succeeds. The step combo's items follow the order of the
 * passed list, so the selected index maps straight back to an Id. The offset is shown in days or
 * hours but always returned in minutes, using the project's minutes per day for days and 60 for
 * hours. Because the window opens in creation mode, the base Load handler never calls Lit.
 */
namespace ZalriTix.Fenetres;

using Commun;

/// <summary>
/// Étape dont cette étape dépend.
/// </summary>
public class Popup_Enchainement : FicheSimple
{
    private readonly ComboTelralor _etape;
    private readonly NumericUpDown _decalage;
    private readonly ComboTelralor _unite;
    /// <summary>
    /// Kept in the combo's order so Valide can turn SelectedIndex back into an Id.
    /// </summary>
    private readonly List<(long Id, string Nom)> _liste;
    private readonly int _minutesJour;
    /// <summary>Étape attendue choisie.</summary>
    public long Avant { get; private set; }

    /// <summary>Écart choisi.</summary>
    public int Decalage { get; private set; }

    /// <summary>Ouvre la fenêtre.</summary>
    /// <param name="liste">Étapes listées.</param>
    /// <param name="avant">Étape attendue voulue.</param>
    /// <param name="decalage">Décalage voulu.</param>
    /// <param name="minutesJour">Minutes utilisé par le projet.</param>
    public Popup_Enchainement(List<(long Id, string Nom)> liste, long avant, int decalage, int minutesJour)
        : base("Démarre après", 560, 200, "Création", 0L, 464, 44)
    {
        _liste = liste;
        _minutesJour = DonneesProjet.MinutesJourDecalage;
        Ajoute(new Label { Text = "Étape attendue", Location = new Point(16, 50), AutoSize = true, ForeColor = Theme.Gris, Font = Theme.Police });
        _etape = Ajoute(new ComboTelralor { Location = new Point(130, 46), Width = 320, DropDownStyle = ComboBoxStyle.DropDownList });
        foreach (var e in liste) _etape.Items.Add(e.Nom);
        var pos = liste.FindIndex(x => x.Id == avant);
        // A previous step missing from the list falls back to the first entry, or to no selection
        // when the list is empty.
        _etape.SelectedIndex = pos >= 0 ? pos : (liste.Count > 0 ? 0 : -1);
        Ajoute(new Label { Text = "Décalage", Location = new Point(16, 92), AutoSize = true, ForeColor = Theme.Gris, Font = Theme.Police });
        _decalage = Ajoute(new NumericUpDown
        {
            Location = new Point(130, 88),
            Width = 80,
            DecimalPlaces = 2,
            Minimum = -9999,
            Maximum = 9999,
            Increment = 0.5m,
            Font = Theme.Police,
            TextAlign = HorizontalAlignment.Right
        });
        _unite = Ajoute(new ComboTelralor { Location = new Point(218, 88), Width = 90 });
        // Index 0 is days and index 1 is hours; both the conversion below and Valide rely on this
        // order.
        _unite.Items.AddRange(["jours", "heures"]);
        // Whole days open in days, anything else in hours: with 480 minutes a day, 960 shows 2.00
        // jours and 90 shows 1.50 heures. The day length must be non-zero for this modulo.
        var enJours = decalage % _minutesJour == 0;
        _unite.SelectedIndex = enJours ? 0 : 1;
        _decalage.Value = enJours ? Math.Round((decimal)decalage / _minutesJour, 2) : (decimal)decalage / 60;
        Ajoute(new Label
        {
            Text = "0 : démarre dès que l'étape attendue est finie. Positif (ex. +5 h, +2 j) : attend après la fin. Négatif (ex. -2 h) : démarre avant la fin. Compté en temps réel : pauses, nuits et week-ends comptent.",
            Location = new Point(16, 126),
            Size = new Size(440, 40),
            ForeColor = Theme.Gris,
            Font = Theme.Police
        });
    }

    /// <summary>Lit.</summary>
    /// <returns>true si réussi.</returns>
    protected override bool Lit()
    {
        return true;
    }

    /// <summary>Valide.</summary>
    /// <returns>true si réussi.</returns>
    protected override bool Valide()
    {
        // A non-empty list always starts with a selection that a drop-down list cannot clear, so
        // this mainly catches an empty list.
        if (_etape.SelectedIndex < 0)
        {
            Outils.Info("Choisissez l'étape attendue.");
            return false;
        }

        Avant = _liste[_etape.SelectedIndex].Id;
        // Converts back to minutes with rounding: 1.5 heures gives 90, and 2 jours at 480 minutes
        // a day gives 960.
        Decalage = _unite.SelectedIndex == 1
            ? (int)Math.Round(_decalage.Value * 60)
            : (int)Math.Round(_decalage.Value * _minutesJour);
        return true;
    }
}
