using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Fenêtre de saisie du code administrateur, avec clavier affiché à l'écran. Chaque spécialisation
/// fournit le mot de passe attendu.
/// </summary>
public abstract class FenetreAccesParam : Form
{
    /// <summary>
    /// Masked input, capped at 250 characters; the text typed here is compared as is with
    /// MotDePasseAttendu.
    /// </summary>
    protected readonly ChampSaisie Sai_PassWord;
    private readonly ClavierTactile FI_CLAVIER;

    /// <summary>Le mot de passe accepté par cette fenêtre — chaque spécialisation connaît sa propre règle.</summary>
    protected abstract string MotDePasseAttendu();

    public bool Resultat { get; private set; }

    protected FenetreAccesParam(string titre)
    {
        // Subscribed before PrepareClavier, so on Load it runs first and the later shrink uses the
        // keyboard height as it stands after this handler.
        Load += (_, _) => EchelleEcran.Applique(this);
        Text = titre;
        Name = GetType().Name;    // propre à chaque spécialisation
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Color.White;
        Font = Theme.Police;
        ClientSize = new Size(1018, 416);
        PositionFenetre.Memorise(this, null);

        Sai_PassWord = new ChampSaisie
        {
            Name = "Sai_PassWord",
            Location = new Point(13, 15),
            Size = new Size(548, 33),
            Libelle = "Mot de passe",
            LargeurLibelle = 125,
            MaxLength = 250,
            TabIndex = 0
        };
        Sai_PassWord.Saisie.UseSystemPasswordChar = true;   // saisie masquée
        Controls.Add(Sai_PassWord);

        Button OK = new Button { Name = "OK", Text = "OK", Location = new Point(903, 12), Size = new Size(110, 45), TabIndex = 1 };
        Theme.StyleBoutonAction(OK, "IA_ok_gris_24.png");
        Button Annuler = new Button { Name = "Annuler", Text = "Annuler", Location = new Point(903, 63), Size = new Size(110, 45), TabIndex = 2 };
        Theme.StyleBoutonAction(Annuler, "IA_annuler_gris_24.png");
        Controls.Add(OK); Controls.Add(Annuler);
        AcceptButton = OK; CancelButton = Annuler;

        FI_CLAVIER = new ClavierTactile
        {
            Name = "FI_CLAVIER",
            Location = new Point(-1, 129),
            Size = new Size(1020, 286),
            TabStop = false      // le clavier ne prend jamais le focus : garde le champ de saisie en cours éditable
        };
        Controls.Add(FI_CLAVIER);
        // The keyboard's target is set again each time the field gets focus, so typing on the
        // keyboard always lands in this field.
        Sai_PassWord.Saisie.Enter += (_, _) => { FI_CLAVIER.ChampDestination = Sai_PassWord.Saisie; };
        FI_CLAVIER.ChampDestination = Sai_PassWord.Saisie;
        OK.Click += (_, _) => OK_Clic();
        // Cancel and closing the window both leave Resultat false; only a matching password sets
        // it to true.
        Annuler.Click += (_, _) => { Resultat = false; Close(); };
        Load += PrepareClavier;
        // Focus is given at Shown because the field cannot take focus before the window exists on
        // screen.
        Shown += (_, _) => Sai_PassWord.Saisie.Focus();
    }

    protected virtual string MessageIndisponible => "Le mot de passe saisi n'est pas correct.";

    private void OK_Clic()
    {
        string saisi = Sai_PassWord.Saisie.Text;
        // Input made only of spaces counts as empty; other blank characters do not count as empty.
        if (saisi.Replace(" ", "") == "") { Outils.Info("Vous n'avez rien saisi."); Sai_PassWord.Saisie.Focus(); return; }

        string attendu = MotDePasseAttendu();
        // An empty expected password means access is unavailable: no input can match it, and a
        // specialisation can reword the message.
        if (attendu == "") { Outils.Info(MessageIndisponible); return; }
        // Exact ordinal comparison, case-sensitive and with spaces kept.
        if (string.Equals(saisi, attendu, StringComparison.Ordinal))
        {
            Resultat = true;
            Close();
        }
        else Outils.Info("Le mot de passe saisi n'est pas correct.");
    }

    /// <summary>Ouvre cette fenêtre en modal et renvoie sa saisie.</summary>
    protected static bool Ouvre(IWin32Window parent, FenetreAccesParam f)
    {
        // The window passed in is disposed once closed, so a caller must create a new one for each
        // opening.
        using (f)
        {
            f.ShowDialog(parent);
            return f.Resultat;
        }
    }

    private void PrepareClavier(object? s, EventArgs e)
    {
        // Clavier virtuel non utilisé : il est masqué et la fenêtre réduite d'autant.
        if (Globales.bNePasUtiliseClavierVirtuel || !Edition.ClavierVirtuel)
        {
            FI_CLAVIER.Visible = false;
            // Without the keyboard the client height drops by the keyboard's height, for example
            // 416 − 286 = 130 at the design size.
            ClientSize = new Size(ClientSize.Width, ClientSize.Height - FI_CLAVIER.Height);
        }
        else Outils.VerifClavier();
    }
}
