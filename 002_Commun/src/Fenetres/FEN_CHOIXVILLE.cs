/*
 * Single-choice picker that lists postal code and city pairs in a grid. It returns the selected
 * pair through Choix with DialogResult OK, from either the Renvoyer button or a cell double-click.
 * Annuler or Escape returns Cancel and leaves Choix unchanged.
 */
using System.Data;
using Syncfusion.WinForms.DataGrid; using Syncfusion.WinForms.DataGrid.Events; using Syncfusion.WinForms.DataGrid.Enums;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Permet de choisir une ville et son code postal dans une liste. Choix d'une réponse unique.
/// </summary>
public class Fen_ChoixVille : FenetreTitre
{
	readonly SfDataGrid Table_CPVille;
	public (string CP, string Ville) Choix { get; private set; }

	public Fen_ChoixVille(List<(string CP, string Ville)> liste):base("Sélection d'une ville ou d'un code postal",505,570,false) 
	{ 
		BoutonsTitre(true, true);
		StartPosition = FormStartPosition.CenterParent;
		var dt = new DataTable();
		dt.Columns.Add("CP", typeof(string));
		dt.Columns.Add("VILLE", typeof(string));
		// Sorted by city, then postal code, with ordinal comparison, so order follows character
		// codes: uppercase before lowercase, and accented letters after all unaccented ones.
		foreach (var x in liste.OrderBy(x => x.Ville, StringComparer.Ordinal).ThenBy(x => x.CP, StringComparer.Ordinal))
		{
			dt.Rows.Add(x.CP, x.Ville);
		}

		Table_CPVille = new SfDataGrid
		{
			Name = "Table_CPVille",
			Location = new Point(24, 50),
			Size = new Size(450, 457),
			AutoGenerateColumns = false,
			Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
		};
		((System.ComponentModel.ISupportInitialize)Table_CPVille).BeginInit();
		// Columns are declared by hand because AutoGenerateColumns is false; MappingName must
		// match the DataTable columns CP and VILLE.
		Table_CPVille.Columns.Add(new GridTextColumn { MappingName = "CP", HeaderText = "Code Postal", Width = 92 });
		Table_CPVille.Columns.Add(new GridTextColumn { MappingName = "VILLE", HeaderText = "Ville", Width = 339 });
		((System.ComponentModel.ISupportInitialize)Table_CPVille).EndInit();
		Theme.StyleTable(Table_CPVille, false);
		CadrageCampinGest.Applique(Table_CPVille);
		Table_CPVille.DataSource = dt;
		Controls.Add(Table_CPVille); 

		var BT_Annuler = new BoutonCampinGest { Name = "BT_Annuler", Text = "Annuler", Location = new Point(168, 525), Size = new Size(80, 24), Anchor = AnchorStyles.Bottom };
		var BT_Renvoyer = new BoutonCampinGest { Name = "BT_Renvoyer", Text = "Renvoyer", Principal = true, Location = new Point(254, 525), Size = new Size(80, 24), Anchor = AnchorStyles.Bottom };
		Controls.AddRange(new Control[] { BT_Annuler, BT_Renvoyer });
		CancelButton = BT_Annuler;
		BT_Annuler.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
		BT_Renvoyer.Click += (s, e) => Renvoie();
		Table_CPVille.CellDoubleClick += (s, e) => Renvoie();
	}

	/// <summary>
	/// With no selected row, nothing happens and the dialog stays open; a null conversion result
	/// becomes an empty string.
	/// </summary>
	void Renvoie()
	{
		var rv = Table_CPVille.SelectedItem as DataRowView; if (rv == null) { return; }
		Choix = (Convert.ToString(rv.Row["CP"]) ?? "", Convert.ToString(rv.Row["VILLE"]) ?? "");
		DialogResult = DialogResult.OK;
		Close(); 
	}
}
