using System.Globalization;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalriTix.Commun;

/// <summary>
/// Outils communs à toutes les fenêtres : les messages à l'utilisateur (aucune fenêtre n'appelle MessageBox
/// elle-même), les fichiers ini, les nombres lus dans du texte ou dans la base, le clavier et la fenêtre principale.
/// </summary>
public static class Outils
{
    /// <summary>Titre des messages.</summary>
    private const string Titre = "SoftyGest Projet";

    // ---------- messages ----------

    /// <summary>Message d'information, avec le seul bouton OK.</summary>
    public static void Info(string message)
        => MessageBox.Show(message, Titre, MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>Message d'erreur, avec le seul bouton OK.</summary>
    public static void Erreur(string message)
        => MessageBox.Show(message, Titre, MessageBoxButtons.OK, MessageBoxIcon.Error);

    /// <summary>Question fermée : vrai si l'utilisateur répond Oui.</summary>
    public static bool OuiNon(string message)
        => MessageBox.Show(message, Titre, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    /// <summary>
    /// Message d'information qui se ferme tout seul au bout du délai (en centièmes de seconde),
    /// ou plus tôt par son bouton OK.
    /// </summary>
    public static void InfoDelai(string message, int delai)
    {
        using var f = new Form
        {
            Text = Titre, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
            ShowInTaskbar = false, StartPosition = FormStartPosition.CenterScreen, BackColor = Color.White,
            AutoScaleMode = AutoScaleMode.None, Font = Theme.Police
        };
        var texte = new Label { Text = message, AutoSize = true, MaximumSize = new Size(460, 0), Location = new Point(16, 16), ForeColor = Theme.Texte, UseMnemonic = false };
        var ok = new Button { Text = "OK", Size = new Size(88, 28), DialogResult = DialogResult.OK };
        f.Controls.Add(texte);
        f.Controls.Add(ok);
        f.AcceptButton = ok;
        f.CancelButton = ok;
        f.Load += (_, _) =>
        {
            f.ClientSize = new Size(Math.Max(texte.Right + 16, 240), texte.Bottom + 64);
            ok.Location = new Point((f.ClientSize.Width - ok.Width) / 2, texte.Bottom + 20);
        };
        using var minuterie = new System.Windows.Forms.Timer { Interval = Math.Max(1, delai * 10) };
        minuterie.Tick += (_, _) => { minuterie.Stop(); f.Close(); };
        f.Shown += (_, _) => minuterie.Start();
        f.ShowDialog();
    }

    // ---------- fichiers ini ----------

    /// <summary>
    /// La valeur d'une clé d'un fichier ini ; la valeur par défaut si le fichier, la section ou la clé manque.
    /// Sections et clés sans distinction de casse, valeur sans ses espaces ni ses guillemets autour.
    /// </summary>
    public static string IniLit(string section, string cle, string defaut, string fichier)
    {
        try
        {
            if (!File.Exists(fichier)) return defaut;
            bool dansSection = false;
            foreach (string ligne in LitIni(fichier, out _))
            {
                string l = ligne.Trim();
                if (l.StartsWith("[") && l.EndsWith("]"))
                {
                    dansSection = string.Equals(l.Substring(1, l.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                int egal = l.IndexOf('=');
                if (!dansSection || egal <= 0 || !string.Equals(l.Substring(0, egal).Trim(), cle, StringComparison.OrdinalIgnoreCase)) continue;
                string valeur = l.Substring(egal + 1).Trim();
                if (valeur.Length >= 2 && valeur.StartsWith("\"") && valeur.EndsWith("\"")) valeur = valeur.Substring(1, valeur.Length - 2);
                return valeur;
            }
            return defaut;
        }
        catch (Exception) { return defaut; }
    }

    /// <summary>
    /// Écrit une clé dans un fichier ini (le répertoire, le fichier et la section sont créés au besoin).
    /// Renvoie faux si l'écriture n'a pas pu se faire.
    /// </summary>
    public static bool IniEcrit(string section, string cle, string valeur, string fichier)
    {
        try
        {
            Encoding encodage = Encoding.Default;
            var lignes = File.Exists(fichier) ? LitIni(fichier, out encodage) : new List<string>();
            int debutSection = -1, finSection = lignes.Count, place = -1;
            for (int i = 0; i < lignes.Count; i++)
            {
                string l = lignes[i].Trim();
                if (l.StartsWith("[") && l.EndsWith("]"))
                {
                    if (debutSection >= 0) { finSection = i; break; }
                    if (string.Equals(l.Substring(1, l.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase)) debutSection = i;
                    continue;
                }
                int egal = l.IndexOf('=');
                if (debutSection >= 0 && egal > 0 && string.Equals(l.Substring(0, egal).Trim(), cle, StringComparison.OrdinalIgnoreCase)) place = i;
            }
            string nouvelle = cle + "=" + (valeur ?? "");
            if (place >= 0) lignes[place] = nouvelle;
            else if (debutSection >= 0)
            {
                // Après la dernière ligne non vide de la section.
                int i = finSection;
                while (i - 1 > debutSection && lignes[i - 1].Trim() == "") i--;
                lignes.Insert(i, nouvelle);
            }
            else
            {
                lignes.Add("[" + section + "]");
                lignes.Add(nouvelle);
            }
            string? rep = Path.GetDirectoryName(Path.GetFullPath(fichier));
            if (!string.IsNullOrEmpty(rep)) Directory.CreateDirectory(rep);
            File.WriteAllLines(fichier, lignes, encodage);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Les lignes d'un fichier ini, dans son encodage (celui de sa marque d'ordre d'octets, sinon celui du poste).</summary>
    private static List<string> LitIni(string fichier, out Encoding encodage)
    {
        using var lecteur = new StreamReader(fichier, Encoding.Default, true);
        var lignes = new List<string>();
        for (string? l = lecteur.ReadLine(); l != null; l = lecteur.ReadLine()) lignes.Add(l);
        encodage = lecteur.CurrentEncoding;
        return lignes;
    }

    // ---------- nombres et textes ----------

    /// <summary>
    /// Le nombre d'un texte saisi ou d'une valeur de la base : 0 pour rien (null, DBNull, texte sans nombre).
    /// Dans un texte, les espaces sont ignorés, la virgule vaut le point et seul le nombre du début compte.
    /// </summary>
    public static decimal Val(object? valeur)
    {
        switch (valeur)
        {
            case null:
            case DBNull:
                return 0;
            case string s:
                return ValTexte(s);
            case bool b:
                return b ? 1 : 0;
            case BigInteger g:
                return (decimal)g;
            case sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal:
                return Convert.ToDecimal(valeur, CultureInfo.InvariantCulture);
            default:
                return ValTexte(Convert.ToString(valeur, CultureInfo.InvariantCulture) ?? "");
        }
    }

    private static decimal ValTexte(string texte)
    {
        var t = new StringBuilder();
        foreach (char c in texte)
            if (!char.IsWhiteSpace(c)) t.Append(c == ',' ? '.' : c);
        string x = t.ToString();
        int i = 0;
        if (i < x.Length && (x[i] == '-' || x[i] == '+')) i++;
        bool point = false;
        while (i < x.Length && ((x[i] >= '0' && x[i] <= '9') || (x[i] == '.' && !point)))
        {
            if (x[i] == '.') point = true;
            i++;
        }
        decimal.TryParse(x.Substring(0, i), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal d);
        return d;
    }

    /// <summary>Le texte d'un nombre, point décimal et sans zéros inutiles (lisible par Val et par decimal.Parse invariant).</summary>
    public static string Texte(decimal nombre) => nombre.ToString("0.############################", CultureInfo.InvariantCulture);

    /// <summary>Les n premiers caractères d'un texte (le texte entier s'il est plus court).</summary>
    public static string Left(string texte, int n)
    {
        texte ??= "";
        return texte.Length <= n ? texte : texte.Substring(0, Math.Max(0, n));
    }

    /// <summary>
    /// Deux valeurs de la base égales : les nombres se comparent par leur valeur quel que soit leur type
    /// (int, long, decimal...), null et DBNull ne valent que null et DBNull.
    /// </summary>
    public static bool ValeursEgales(object? a, object? b)
    {
        if (a is null or DBNull) return b is null or DBNull;
        if (b is null or DBNull) return false;
        if (EstNombre(a) && EstNombre(b)) return Val(a) == Val(b);
        return Equals(a, b);
    }

    private static bool EstNombre(object v)
        => v is sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal or BigInteger;

    // ---------- clavier ----------

    /// <summary>Vrai si la lampe Verr. Num. est allumée.</summary>
    public static bool VerrNumActif() => Control.IsKeyLocked(Keys.NumLock);

    /// <summary>
    /// Avec le clavier virtuel : le clavier du PC est remis en minuscules (Verr. Maj. éteint),
    /// comme le demande la consigne du clavier virtuel.
    /// </summary>
    public static void VerifClavier()
    {
        // Sans user32 (Mono), la lampe ne se commande pas.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT || !Control.IsKeyLocked(Keys.CapsLock)) return;
        keybd_event(0x14, 0x45, 0u, UIntPtr.Zero);   // 0x14 = VK_CAPITAL, 0x45 = scancode
        keybd_event(0x14, 0x45, 2u, UIntPtr.Zero);   // 2 = KEYEVENTF_KEYUP
    }

    [DllImport("user32.dll")] private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

    // ---------- fenêtres ----------

    /// <summary>Réduit l'application : sa fenêtre principale, avec elle les fenêtres qu'elle possède.</summary>
    public static void ReduitApplication(Form f)
    {
        Form principale = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : f;
        principale.WindowState = FormWindowState.Minimized;
        if (f != principale && f.Visible && f.ShowInTaskbar) f.WindowState = FormWindowState.Minimized;
    }

    /// <summary>
    /// Une fenêtre sans bordure agrandie couvre tout l'écran, barre des tâches comprise :
    /// elle s'arrête ici à la zone de travail de son écran (la zone de notification reste visible).
    /// </summary>
    public static void MaximisationZoneTravail(Form f)
    {
        PropertyInfo? limite = typeof(Form).GetProperty("MaximizedBounds", BindingFlags.Instance | BindingFlags.NonPublic);
        void Limite() { if (f.WindowState != FormWindowState.Maximized) limite?.SetValue(f, Screen.FromControl(f).WorkingArea); }
        f.Load += (_, _) => Limite();
        f.LocationChanged += (_, _) => Limite();
    }
}
