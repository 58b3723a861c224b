using System.Globalization;

namespace ZalriTix.Fenetres;

using Commun;

/// <summary>
/// Socle des fiches saisie d'une table paramètre.
/// La communication avec la base est dans la couche Données ; ici il ne reste
/// que les contrôles et l'affichage.
/// </summary>
public abstract class FicheSimple : FenetreTitre
{
    /// <summary>Mode d'ouverture.</summary>
    protected readonly string ModeOuverture;

    /// <summary>Identifiant saisi.</summary>
    protected long Id;

    // champ désigné par la fiche, sinon le premier champ dans l'ordre
    // visuel ; c'est lui qui reçoit le focus à l'ouverture.
    /// <summary>Champ à focaliser.</summary>
    protected Control? ChampInitial;

    /// <summary>Remplit la fenêtre depuis la base.</summary>
    /// <returns>true si réussi.</returns>
    protected abstract bool Lit();

    /// <summary>Enregistre les valeurs.</summary>
    /// <returns>true si réussi.</returns>
    protected abstract bool Valide();

    /// <summary>Bulles d'aide des contrôles.</summary>
    protected readonly ToolTip Bulle = new();

    /// <summary>Ouvre la fenêtre.</summary>
    /// <param name="titre">Libellé de la fenêtre.</param>
    /// <param name="largeur">Largeur voulue.</param>
    /// <param name="hauteur">Hauteur voulue.</param>
    /// <param name="mode">Mode d'ouverture.</param>
    /// <param name="id">Clé de la ligne affichée.</param>
    /// <param name="xOk">Colonne des boutons à droite.</param>
    /// <param name="yOk">Ligne du bouton de validation.</param>
    protected FicheSimple(string titre, int largeur, int hauteur, string mode, long id, int xOk, int yOk)
        : base(titre, largeur, hauteur, false)
    {
        ModeOuverture = mode;
        Id = id;
        StartPosition = FormStartPosition.CenterParent;
        // Both buttons share column xOk, with Annuler 30 pixels below OK (24 high plus a 6-pixel
        // gap).
        var ok = new BoutonCampinGest { Text = "OK", Location = new Point(xOk, yOk), Size = new Size(80, 24), Principal = true };
        var annuler = new BoutonCampinGest { Text = "Annuler", Location = new Point(xOk, yOk + 30), Size = new Size(80, 24) };
        Controls.Add(ok);
        Controls.Add(annuler);
        // Escape triggers Annuler.
        CancelButton = annuler;
        annuler.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };
        // An exception in Valide is shown by Protege and leaves the window open. OK is set only
        // when Valide returns true.
        ok.Click += (_, _) => Protege(() =>
        {
            if (Valide())
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        });
        Load += (_, _) => Protege(() =>
        {
            // In creation nothing is read. In other modes a failed Lit (empty table or key not
            // found) closes the window before it is shown.
            if (ModeOuverture != "Création" && !Lit())
            {
                Outils.Info("Le fichier ne contient aucun enregistrement.");
                Close();
                return;
            }

            // Creation runs only in creation. ApresInitialisation runs in every mode, after Lit or
            // Creation.
            if (ModeOuverture == "Création") Creation();
            ApresInitialisation();
        });
        // le champ qui reçoit l'attention à l'ouverture est le champ
        // désigné par la fiche, sinon le premier dans l'ordre visuel.
        Shown += (_, _) =>
        {
            // A text or combo box that already holds the focus keeps it.
            if (ActiveControl is TextBoxBase or ComboBox) return;
            Control? destination = ChampInitial ?? PremierChamp(this);
            // ChampSaisie is a composite, so the focus goes to its inner Saisie box.
            if (destination is ChampSaisie s)
                s.Saisie.Focus();
            else
                destination?.Focus();
        };
    }

    /// <summary> Dans l'ordre visuel (haut en bas, gauche à droite),
    /// le premier champ saisissable visible et actif ; les autres conteneurs
    /// sont parcourus. Pour les onglets, seul l'onglet actif est parcouru.</summary>
    private static Control? PremierChamp(Control parent)
    {
        Control? meilleur = null;
        Point pm = Point.Empty;
        void Cherche(Control p)
        {
            foreach (Control c in p.Controls)
            {
                // Hidden or disabled controls are skipped together with everything inside them.
                if (!c.Visible || !c.Enabled) continue;
                if (c is TabControl onglet)
                {
                    // seul l'onglet actif est parcouru
                    if (onglet.SelectedTab != null) Cherche(onglet.SelectedTab);
                }
                else if (c is ChampSaisie cs ? !cs.LectureSeule
                    : c is ChampCombo or ComboBox ? true
                    : c is TextBoxBase tb ? !tb.ReadOnly && c.Parent is not ChampSaisie
                    : false)
                {
                    // Positions are converted to the window's coordinates so that fields in
                    // different containers can be compared.
                    Point pc = parent.PointToClient(c.Parent.PointToScreen(c.Location));
                    // le champ le plus haut (à peu près à la même hauteur, le plus à gauche) gagne
                    if (meilleur == null || pc.Y < pm.Y - 4
                        || (Math.Abs(pc.Y - pm.Y) <= 4 && pc.X < pm.X))
                    {
                        meilleur = c;
                        pm = pc;
                    }
                }
                else if (c is not (ChampSaisie or ChampCombo))
                    // un conteneur passif (panneau, barre à outils…) est parcouru
                    Cherche(c);
            }
        }
        Cherche(parent);
        return meilleur;
    }

    /// <summary>Affiche une erreur imprévue sans fermer la fenêtre.</summary>
    /// <param name="traitement">Le geste à protéger.</param>
    protected void Protege(Action traitement)
    {
        try
        {
            traitement();
        }
        catch (Exception ex)
        {
            JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre");
        }
    }

    /// <summary>Texte d'une valeur lue.</summary>
    /// <param name="v">Valeur lue.</param>
    /// <returns>Texte obtenu.</returns>
    protected static string Txt(object? v)
    {
        // DBNull and null both give an empty string.
        return v is DBNull or null ? "" : Convert.ToString(v) ?? "";
    }

    /// <summary>Nombre stocké ou vide.</summary>
    /// <param name="v">Valeur lue.</param>
    /// <returns>Nombre stocké ou vide.</returns>
    protected static decimal Dec(object? v)
    {
        // Absent values read as 0, so absent and zero cannot be told apart.
        return v is DBNull or null ? 0m : Convert.ToDecimal(v);
    }

    /// <summary>Texte ou valeur absente.</summary>
    /// <param name="v">Valeur saisie.</param>
    /// <returns>Texte obtenu.</returns>
    protected static object VideEnNull(string v)
    {
        // Whitespace-only text is stored as DBNull. Any other text is stored untrimmed.
        return v.Trim() == "" ? DBNull.Value : v;
    }

    /// <summary> Écran non encore traduit : le dire plutôt qu'afficher des données d'exemple.</summary>
    /// <param name="fenetre">Fenêtre ouverte.</param>
    protected static void AFaire(string fenetre)
    {
        Outils.Info($"Cette fonction ({fenetre} de SelviVia Projet3) n'est pas encore traduite dans SelviVia Projet4.");
    }

    /// <summary>Initialise les champs d'une création.</summary>
    protected virtual void Creation()
    {
    }

    /// <summary> Recalage après lecture ; la présentation liée au mode (titre,
    /// champs en lecture seule) se fait ici.</summary>
    protected virtual void ApresInitialisation()
    {
    }

    /// <summary>Ajoute un contrôle et le renvoie pour la saisie du code.</summary>
    /// <typeparam name="T">Contrôle demandé.</typeparam>
    /// <param name="c">Contrôle visuel.</param>
    /// <returns>Contrôle concerné.</returns>
    protected T Ajoute<T>(T c) where T : Control
    {
        Controls.Add(c);
        return c;
    }

    /// <summary>Champ avec libellé à gauche.</summary>
    /// <param name="lib">Libellé affiché.</param>
    /// <param name="x">Position horizontale.</param>
    /// <param name="y">Position verticale.</param>
    /// <param name="l">Largeur voulue.</param>
    /// <param name="h">Hauteur voulue.</param>
    /// <param name="largeurLib">Largeur réservée au libellé.</param>
    /// <param name="max">Longueur maximale acceptée.</param>
    /// <returns>Contrôle concerné.</returns>
    protected ChampSaisie Saisie(string lib, int x, int y, int l, int h, int largeurLib, int max = 0)
    {
        return Ajoute(new ChampSaisie
        {
            Libelle = lib,
            LargeurLibelle = largeurLib,
            Location = new Point(x, y),
            Size = new Size(l, h),
            MaxLength = max
        });
    }

    /// <summary> Champ montant. Saisie « 5000 » → « 5 000,00 » suivi de la devise
    /// enregistrée, à la sortie du champ.</summary>
    /// <param name="lib">Libellé affiché.</param>
    /// <param name="x">Position horizontale.</param>
    /// <param name="y">Position verticale.</param>
    /// <param name="l">Largeur voulue.</param>
    /// <param name="largeurLib">Largeur réservée au libellé.</param>
    /// <returns>Contrôle concerné.</returns>
    protected ChampSaisie Montant(string lib, int x, int y, int l, int largeurLib)
    {
        var c = Saisie(lib, x, y, l, 28, largeurLib);
        c.AlignementDroite = true;
        // On leaving, the currency name and "€" are stripped and the value is reformatted in fr-FR
        // whatever the current culture. Example: "5000" becomes "5 000,00" followed by the
        // currency name.
        c.Saisie.Leave += (_, _) => c.Valeur =
            (Outils.Val(c.Valeur.Replace(Globales.NomDevise, "").Replace("€", ""))
                .ToString("N2", CultureInfo.GetCultureInfo("fr-FR")) + " " + Globales.NomDevise);
        return c;
    }

    /// <summary> Lit un montant saisi (en € ou dans la devise) comme nombre.</summary>
    /// <param name="c">Contrôle visuel.</param>
    /// <returns>Montant lu.</returns>
    protected static decimal ValMontant(ChampSaisie c)
    {
        // Plain, no-break and narrow no-break spaces are all removed, because fr-FR grouping may
        // use either of the latter. This reads back what Montant and AfficheMontant wrote.
        return Outils.Val(c.Valeur.Replace(Globales.NomDevise, "").Replace("€", "").Replace(" ", "").Replace("\u00a0", "").Replace("\u202f", ""));
    }

    /// <summary>Affiche la valeur saisie.</summary>
    /// <param name="c">Contrôle visuel.</param>
    /// <param name="v">Valeur saisie.</param>
    protected static void AfficheMontant(ChampSaisie c, decimal v)
    {
        // Same format as Montant, so ValMontant can read the value back.
        c.Valeur = v.ToString("N2", CultureInfo.GetCultureInfo("fr-FR")) + " " + Globales.NomDevise;
    }

    // bouton + à la suite d'un champ liste : ouvre la fenêtre d'ajout de la valeur
    /// <summary>+ ouvre la fenêtre de saisie d'un nouvel élément.</summary>
    /// <param name="x">Position horizontale.</param>
    /// <param name="y">Position verticale.</param>
    /// <param name="aide">Texte explicatif.</param>
    /// <param name="clic">Action associée.</param>
    /// <returns>Contrôle concerné.</returns>
    protected BoutonCampinGest Plus(int x, int y, string aide, Action clic)
    {
        var b = Ajoute(new BoutonCampinGest
        {
            Location = new Point(x, y),
            Size = new Size(24, 22),
            Image = ImagesCampinGest.Charge("IA_Nouveau_Bleu_16.png", 0)
        });
        // Text fallback when the image cannot be loaded.
        if (b.Image == null) b.Text = "+";
        Bulle.SetToolTip(b, aide);
        b.Click += (_, _) => Protege(clic);
        return b;
    }

    /// <summary> Affiche le message et renvoie le focus au champ concerné.</summary>
    /// <param name="c">Contrôle visuel.</param>
    /// <param name="message">Message affiché.</param>
    /// <returns>Toujours false.</returns>
    protected static bool Refuse(Control c, string message)
    {
        Outils.Info(message);
        c.Focus();
        // Always false, so a control check can end with "return Refuse(...)".
        return false;
    }
}

/// <summary>Contrôle des champs obligatoires.</summary>
internal static class Obligatoire
{
    /// <summary>Refuse un champ laissé vide : message puis focus sur la saisie.</summary>
    /// <param name="c">Champ contrôlé.</param>
    /// <param name="message">Message affiché.</param>
    /// <returns>true si le champ est vide.</returns>
    public static bool Refuse(ChampSaisie c, string message)
    {
        // Whitespace-only counts as empty. The return is inverted: true means refused.
        if (c.Valeur.Trim() != "") return false;
        Outils.Info(message);
        c.Saisie.Focus();
        return true;
    }
}
