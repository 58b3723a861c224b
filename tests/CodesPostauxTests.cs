/*
 * Runs the postcode-to-town lookup on input fields the way the company form does. A postcode with
 * one town fills that town at once, and one with several towns opens a choice window. An unknown
 * postcode fills nothing.
 */
using System.Data;
using Syncfusion.WinForms.DataGrid;
using Xunit;
using ZalriTix.Commun;
using ZalriTix.Fenetres;

namespace Tests;

/// <summary>Le code postal qui donne la ville, comme Fiche_Societe l'appelle (Coordonnees.VilleParCodePostal).</summary>
public class CodesPostauxTests
{
    /// <summary>
    /// A new town field is returned on each call, and the postcode field lives only for the call.
    /// </summary>
    private static bool Recherche(string cp, out ChampSaisie ville)
    {
        ville = new ChampSaisie();
        using var champCp = new ChampSaisie { Valeur = cp };
        return CodesPostauxFrance.Recherche(null, champCp, ville, true);
    }

    [Fact]
    public void Code_d_une_seule_commune_donne_sa_ville()
    {
        Assert.True(Recherche("75001", out var ville));
        Assert.Equal("PARIS", ville.Valeur);
    }

    [Fact]
    public void Code_de_plusieurs_communes_les_propose_toutes()
    {
        var proposees = new List<string>();
        // The timer is started before the lookup because the choice window is modal and blocks the
        // call. Each tick looks for that window, reads the offered towns from its grid and closes
        // it without a choice.
        var minuterie = new System.Windows.Forms.Timer { Interval = 50 };
        minuterie.Tick += (s, e) =>
        {
            var f = Application.OpenForms.OfType<Fen_ChoixVille>().FirstOrDefault();
            if (f == null) return;
            minuterie.Stop();
            var table = (DataTable)f.Controls.OfType<SfDataGrid>().Single().DataSource;
            proposees.AddRange(table.Rows.Cast<DataRow>().Select(r => (string)r["VILLE"]));
            f.Close();
        };
        minuterie.Start();
        // Because the window is closed with no town picked, the lookup returns false and the field
        // stays empty.
        Assert.False(Recherche("10200", out var ville));
        Assert.Equal(36, proposees.Count);
        Assert.Contains("BAR SUR AUBE", proposees);
        Assert.Contains("AILLEVILLE", proposees);
        Assert.Equal("", ville.Valeur);
    }

    [Fact]
    public void Code_inconnu_ne_donne_rien()
    {
        Assert.False(Recherche("00000", out var ville));
        Assert.Equal("", ville.Valeur);
    }
}
