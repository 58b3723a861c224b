namespace ZalriTix.Commun;

/// <summary>
/// Message discret qui apparaît en bas à droite de l'écran sans prendre la main, puis disparaît seul
/// (un clic le ferme plus tôt). Plusieurs messages s'empilent.
/// </summary>
public static class Toast
{
    private static readonly List<Form> Ouverts = new();

    /// <summary>Affiche le message quelques secondes (plus longtemps si dureeLongue), en bas de l'écran ou en haut (enHaut).</summary>
    public static void Affiche(string message, bool dureeLongue, bool enHaut)
    {
        var f = new FenetreToast();
        var texte = new Label
        {
            Text = message, AutoSize = false, Location = new Point(14, 12),
            ForeColor = Color.White, BackColor = Color.Transparent, Font = Theme.Police, UseMnemonic = false
        };
        // Le texte mesuré coupé à 360 px (PreferredSize ne compte pas toutes les lignes sous Mono)
        texte.Size = TextRenderer.MeasureText(message, Theme.Police, new Size(360, 0), TextFormatFlags.WordBreak);
        f.Controls.Add(texte);
        f.ClientSize = new Size(texte.Width + 28, texte.Height + 24);

        Form? active = Form.ActiveForm;
        Rectangle zone = (active != null ? Screen.FromControl(active) : Screen.PrimaryScreen).WorkingArea;
        int decalage = Ouverts.Sum(o => o.Height + 8);
        f.Location = new Point(zone.Right - f.Width - 16,
            enHaut ? zone.Top + 16 + decalage : zone.Bottom - f.Height - 16 - decalage);

        var minuterie = new System.Windows.Forms.Timer { Interval = dureeLongue ? 7000 : 4000 };
        minuterie.Tick += (_, _) => f.Close();
        texte.Click += (_, _) => f.Close();
        f.Click += (_, _) => f.Close();
        f.FormClosed += (_, _) => { minuterie.Dispose(); Ouverts.Remove(f); f.Dispose(); };
        Ouverts.Add(f);
        f.Show();
        minuterie.Start();
    }

    /// <summary>La fenêtre du message : sans bordure, au-dessus des autres, sans prendre le focus ni la barre des tâches.</summary>
    private sealed class FenetreToast : Form
    {
        public FenetreToast()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Theme.Texte;
            AutoScaleMode = AutoScaleMode.None;
            Cursor = Cursors.Hand;
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x8 /* WS_EX_TOPMOST */ | 0x80 /* WS_EX_TOOLWINDOW */;
                return cp;
            }
        }
    }
}
