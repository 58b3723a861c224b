/*
 * Tests the shared helpers in isolation, each on fresh input. The ini read and write tests use a
 * file in a folder that does not exist yet. The number tests cover user text and the value types
 * that Firebird returns. A small FenetreTitre subclass gives access to the protected caption label
 * so a drag can be simulated through reflection. The last tests check the error log file and the
 * histogram's drawing of negative values.
 */
using System.Data;
using System.Numerics;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using ZalriTix.Commun;

namespace Tests;

/// <summary>Les outils communs (ini, nombres, valeurs de la base), la fenêtre à bandeau et le journal des erreurs.</summary>
public class OutilsTests
{
    /// <summary>
    /// A new GUID folder with a sub-folder below it, so IniEcrit must create the missing
    /// directories on the first write.
    /// </summary>
    private static string FichierEssai() => Path.Combine(Path.GetTempPath(), "OutilsTests-" + Guid.NewGuid().ToString("N"), "sous", "ECRAN.INI");

    [Fact]
    public void IniEcrit_cree_le_fichier_et_IniLit_relit_chaque_cle()
    {
        string f = FichierEssai();
        Assert.True(Outils.IniEcrit("ECRAN", "ZOOM", "2", f));
        Assert.True(Outils.IniEcrit("SAUVEGARDE", "REPERTOIRE", @"D:\Sauvegardes", f));
        // Writing an existing key replaces its value in place, so ZOOM is stored only once, as 3.
        Assert.True(Outils.IniEcrit("ECRAN", "ZOOM", "3", f));    // remplace, n'ajoute pas
        // A new key goes at the end of its own section, before [SAUVEGARDE], as the exact line
        // order in the last assertion checks.
        Assert.True(Outils.IniEcrit("ECRAN", "PROJET", "12", f)); // dans sa section
        // Section and key are looked up without regard to case.
        Assert.Equal("3", Outils.IniLit("ecran", "zoom", "", f));
        Assert.Equal("12", Outils.IniLit("ECRAN", "PROJET", "", f));
        Assert.Equal(@"D:\Sauvegardes", Outils.IniLit("SAUVEGARDE", "REPERTOIRE", "", f));
        Assert.Equal(new[] { "[ECRAN]", "ZOOM=3", "PROJET=12", "[SAUVEGARDE]", @"REPERTOIRE=D:\Sauvegardes" }, File.ReadAllLines(f));
    }

    [Fact]
    public void IniLit_rend_le_defaut_sans_fichier_section_ou_cle()
    {
        string f = FichierEssai();
        Assert.Equal("0", Outils.IniLit("ECRAN", "PROJET", "0", f));
        Outils.IniEcrit("ECRAN", "PROJET", "", f);
        // A key that exists with an empty value returns "" and not the default. Only a missing
        // file, section or key gives the default.
        Assert.Equal("", Outils.IniLit("ECRAN", "PROJET", "0", f));     // clé présente et vide
        Assert.Equal("0", Outils.IniLit("ECRAN", "LIGNE", "0", f));
        Assert.Equal("0", Outils.IniLit("LOGINAUTO", "PROJET", "0", f));
    }

    [Fact]
    public void Val_lit_le_texte_saisi_et_les_valeurs_de_la_base()
    {
        Assert.Equal(12.5m, Outils.Val("12,5"));
        // The narrow no-break space is skipped as a thousands separator, and the text after the
        // number is ignored.
        Assert.Equal(1234.56m, Outils.Val("1\u202f234,56 €"));
        Assert.Equal(-3m, Outils.Val(" -3 jours"));
        Assert.Equal(0m, Outils.Val("abc"));
        Assert.Equal(0m, Outils.Val(DBNull.Value));
        Assert.Equal(10m, Outils.Val(10L));
        Assert.Equal(2.25m, Outils.Val(2.25));
        // This value is above long.MaxValue, so Val must convert a BigInteger, such as an Int128
        // SUM, without overflowing.
        Assert.Equal(170141183460469231731m, Outils.Val(BigInteger.Parse("170141183460469231731")));  // SUM en Int128
    }

    [Fact]
    public void ValeursEgales_compare_les_nombres_quel_que_soit_leur_type()
    {
        Assert.True(Outils.ValeursEgales(5, 5L));
        // Numbers are compared by value across types, so a decimal 5.0 equals a short 5.
        Assert.True(Outils.ValeursEgales(5.0m, (short)5));
        Assert.False(Outils.ValeursEgales(5, 6L));
        Assert.True(Outils.ValeursEgales(DBNull.Value, null));
        // DBNull equals null but not zero, so an empty column is never confused with 0.
        Assert.False(Outils.ValeursEgales(DBNull.Value, 0));
        Assert.True(Outils.ValeursEgales("M.", "M."));
    }

    private sealed class FenetreEssai : FenetreTitre
    {
        public FenetreEssai() : base("Essai", 400, 300) { BoutonsTitre(); }
        /// <summary>
        /// Exposes the protected caption label so the test can send mouse events to it.
        /// </summary>
        public Label Bandeau => RADTITRE;
    }

    [Fact]
    public void FenetreTitre_s_ouvre_se_deplace_par_son_bandeau_et_se_ferme()
    {
        var f = new FenetreEssai();
        f.Show();
        Application.DoEvents();
        Point avant = f.Location;
        MethodInfo Souris(string nom) => typeof(Control).GetMethod(nom, BindingFlags.Instance | BindingFlags.NonPublic)!;
        // OnMouseDown and OnMouseMove are protected, so they are called by reflection. The cursor
        // moves from (50,10) to (80,30), so the form should move by (30,20).
        Souris("OnMouseDown").Invoke(f.Bandeau, [new MouseEventArgs(MouseButtons.Left, 1, 50, 10, 0)]);
        Souris("OnMouseMove").Invoke(f.Bandeau, [new MouseEventArgs(MouseButtons.Left, 0, 80, 30, 0)]);
        Assert.Equal(new Point(avant.X + 30, avant.Y + 20), f.Location);
        f.Close();
        // Close on a form shown without ShowDialog disposes it once the message queue has been
        // pumped.
        Application.DoEvents();
        Assert.True(f.IsDisposed);
    }

    [Fact]
    public void JournalErreurs_note_l_erreur_dans_son_fichier()
    {
        string marque = "Erreur d'essai " + Guid.NewGuid();
        // Fills the collaborator name that the log line reads.
        Globales.gsGPWPersonne = "Claire Journal";                           // le collaborateur connecté (Fen_Login)
        JournalErreurs.Note(new InvalidOperationException(marque));
        Assert.Contains("Collaborateur : Claire Journal   Dossier : ", File.ReadAllText(JournalErreurs.Fichier));
        Assert.Contains(marque, File.ReadAllText(JournalErreurs.Fichier));
    }

    [Fact]
    public void Histogramme_de_valeurs_toutes_negatives_garde_ses_barres_sous_le_zero_dans_la_zone()
    {
        var h = new Histogramme();
        h.Ajoute("a", -5);
        h.Ajoute("b", -10);
        using Bitmap image = h.Dessine(200, 150)!;
        // The top 20 rows hold the title and the top tick. A pixel of the bar colour there would
        // mean a negative bar was drawn above zero, outside the plot.
        for (int y = 0; y < 20; y++)                 // au-dessus de la zone du graphe (titre, graduation du haut)
            for (int x = 0; x < image.Width; x++)
                Assert.NotEqual(h.Couleur.ToArgb(), image.GetPixel(x, y).ToArgb());
    }
}
