// Remplace TextBox.PlaceholderText de Windows Forms (.NET Core 3.0 et suivants), absent de .NET Framework 4.8
// et de Mono : le texte d'indication gris d'un champ vide qui n'a pas le focus (ChampSaisie.Indication, Fen_Telephones).
using System.Drawing;
using System.Runtime.CompilerServices;

namespace System.Windows.Forms;

/// <summary>Le texte d'indication d'une zone de texte, posé sur elle dans un libellé gris.</summary>
public static class TexteIndication
{
    private static readonly ConditionalWeakTable<TextBox, Label> Indications = new();

    extension(TextBox t)
    {
        /// <summary>Texte gris affiché tant que la zone est vide et n'a pas le focus.</summary>
        public string PlaceholderText
        {
            get => Indications.TryGetValue(t, out Label? l) ? l.Text : "";
            set
            {
                if (!Indications.TryGetValue(t, out Label? l))
                {
                    l = new Label
                    {
                        Location = new Point(1, 0), AutoSize = true,
                        ForeColor = SystemColors.GrayText, BackColor = t.BackColor, UseMnemonic = false, Cursor = Cursors.IBeam
                    };
                    Label indication = l;
                    void Montre() => indication.Visible = indication.Text != "" && t.Text == "" && !t.Focused;
                    indication.Click += (_, _) => t.Focus();
                    t.TextChanged += (_, _) => Montre();
                    t.GotFocus += (_, _) => Montre();
                    t.LostFocus += (_, _) => Montre();
                    t.BackColorChanged += (_, _) => indication.BackColor = t.BackColor;
                    t.Controls.Add(indication);
                    Indications.Add(t, indication);
                }
                l.Text = value ?? "";
                l.Visible = l.Text != "" && t.Text == "" && !t.Focused;
            }
        }
    }
}
