using System.Runtime.CompilerServices;

namespace ZalriTix.Commun;

/// <summary>
/// Les cases à cocher au style TELRALOR, dans toutes les fenêtres de l'application : case plate
/// au liseré bordeaux. Les cases ajoutées plus tard à une fenêtre le prennent aussi.
/// </summary>
public static class CasesTelralor
{
    private static bool _active;
    private static readonly ConditionalWeakTable<Control, object> Traites = new();

    /// <summary>Une fois au démarrage : chaque fenêtre ouverte ensuite a ses cases au style.</summary>
    public static void Active()
    {
        if (_active) return;
        _active = true;
        Application.Idle += (_, _) =>
        {
            foreach (Form f in Application.OpenForms) Parcourt(f);
        };
    }

    private static void Parcourt(Control c)
    {
        if (Traites.TryGetValue(c, out _)) return;
        Traites.Add(c, new object());
        if (c is CheckBox cas && cas.Appearance == Appearance.Normal)
        {
            cas.FlatStyle = FlatStyle.Flat;
            cas.FlatAppearance.BorderColor = Theme.Bordeaux;
            cas.Cursor = Cursors.Hand;
        }
        c.ControlAdded += (_, e) => Parcourt(e.Control);
        foreach (Control enfant in c.Controls) Parcourt(enfant);
    }
}
