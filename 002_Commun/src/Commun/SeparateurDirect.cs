using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>
/// Glissé direct du séparateur d'un SplitContainer : le SplitterDistance suit la souris en continu.
/// Pendant le glissé, IsSplitterFixed coupe la barre native. Tag = "SeparateurDirect" garantit un
/// branchement unique (plusieurs Active successifs sur le même SplitContainer sont sans effet).
/// </summary>
public static class SeparateurDirect
{
    // Séparateurs en cours de glissé.
    private static readonly HashSet<SplitContainer> EnCours = new();

    public static bool EnGlissement(SplitContainer s) => EnCours.Contains(s);

    /// <summary>Active tous les SplitContainer situés sous le contrôle donné.</summary>
    public static void ActiveTous(Control racine)
    {
        foreach (Control c in racine.Controls)
        {
            if (c is SplitContainer s) Active(s);
            ActiveTous(c);
        }
    }

    public static void Active(SplitContainer s, Action? fin = null)
    {
        if (s.Tag is string tag && tag == "SeparateurDirect") return;
        s.Tag = "SeparateurDirect";         // marque du branchement
        int depart = 0;                  // coordonnée du clic au départ du glissé
        int distanceDepart = 0;
        s.MouseDown += (o, e) =>
        {
            if (e.Button != MouseButtons.Left || s.IsSplitterFixed
                || !s.SplitterRectangle.Contains(e.Location)) return;
            EnCours.Add(s);
            s.IsSplitterFixed = true;         // barre native coupée
            depart = s.Orientation == Orientation.Horizontal ? e.Y : e.X;
            distanceDepart = s.SplitterDistance;
            s.Cursor = s.Orientation == Orientation.Horizontal ? Cursors.HSplit : Cursors.VSplit;
        };
        s.MouseMove += (o, e) =>
        {
            if (!EnCours.Contains(s)) return;
            // MouseUp perdu hors fenêtre : le glissé s'arrête une fois le bouton relâché
            if (e.Button != MouseButtons.Left) { Termine(s, fin); return; }
            int lim = (s.Orientation == Orientation.Horizontal ? s.Height : s.Width)
                      - s.SplitterWidth - s.Panel2MinSize;
            int d = Math.Max(s.Panel1MinSize, Math.Min(lim,
                distanceDepart + (s.Orientation == Orientation.Horizontal ? e.Y : e.X) - depart));
            if (d != s.SplitterDistance && d >= 0) { s.SplitterDistance = d; s.Update(); }
        };
        s.SplitterMoved += (o, e) => s.Invalidate(false);
        s.MouseUp += (o, e) => { if (EnCours.Contains(s)) Termine(s, fin); };
        s.MouseCaptureChanged += (o, e) => { if (EnCours.Contains(s) && !s.Capture) Termine(s, fin); };
    }

    /// <summary>Séparateur fin : fond blanc, ligne d'épaisseur donnée dessinée au milieu de la barre,
    /// raccourcie de margeDroite à son extrémité. SplitterWidth inchangé.</summary>
    public static void BarreFine(SplitContainer s, int margeDroite = 0, int epaisseur = 4)
    {
        s.BackColor = s.Panel1.BackColor = s.Panel2.BackColor = Color.White;
        s.Paint += (o, e) =>
        {
            Rectangle b = s.SplitterRectangle;
            using var fond = new SolidBrush(Theme.Separateur);
            if (s.Orientation == Orientation.Horizontal)
                e.Graphics.FillRectangle(fond, b.X, b.Y + (b.Height - epaisseur) / 2,
                    Math.Max(0, b.Width - margeDroite), epaisseur);
            else
                e.Graphics.FillRectangle(fond, b.X + (b.Width - epaisseur) / 2, b.Y,
                    epaisseur, Math.Max(0, b.Height - margeDroite));
        };
        s.Resize += (o, e) => s.Invalidate(false);
    }

    private static void Termine(SplitContainer s, Action? fin)
    {
        EnCours.Remove(s);
        s.IsSplitterFixed = false;
        s.Cursor = Cursors.Default;
        fin?.Invoke();
    }
}
