using System.Reflection;
using System.Runtime.CompilerServices;

namespace ZalriTix.Commun;

/// <summary>
/// Affichage propre : la touche F11, dans n'importe quelle fenêtre, masque (puis remontre) le bandeau de titre
/// et les menus de toutes les fenêtres de l'application ; une fenêtre ouverte ensuite suit le même affichage.
/// </summary>
public static class AffichagePropre
{
    /// <summary>Vrai quand bandeaux et menus sont masqués.</summary>
    public static bool Actif { get; private set; }

    private static readonly ConditionalWeakTable<Form, object> Branchees = new();

    /// <summary>Branche la touche F11 sur la fenêtre.</summary>
    public static void Active(Form f)
    {
        if (Branchees.TryGetValue(f, out _)) return;
        Branchees.Add(f, new object());
        f.KeyPreview = true;
        f.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.F11) return;
            e.Handled = true;
            Actif = !Actif;
            foreach (Form o in Application.OpenForms) Applique(o);
        };
        f.Load += (_, _) => { if (Actif) Applique(f); };
    }

    /// <summary>Masque ou remontre les menus et le bandeau de titre d'une fenêtre branchée.</summary>
    private static void Applique(Form f)
    {
        if (!Branchees.TryGetValue(f, out _)) return;
        var bandeaux = new List<Control>();
        // Le bandeau d'une FenetreTitre (son champ RADTITRE), ou celui ajouté par AjouteBarreTitre (nommé RADTITRE).
        for (Type? t = f.GetType(); t != null; t = t.BaseType)
            if (t.GetField("RADTITRE", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)?.GetValue(f) is Control c)
                bandeaux.Add(c);
        foreach (Control c in f.Controls)
            if (c is MenuStrip || c.Name == "RADTITRE") bandeaux.Add(c);
        foreach (Control c in bandeaux) c.Visible = !Actif;
    }
}
