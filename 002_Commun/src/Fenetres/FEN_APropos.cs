/*
 * Builds a fixed-size "about" dialog whose value labels stay empty until the form loads, then are
 * filled from the version resource of the running executable. Caption labels and their value
 * labels share the same row positions, and a web link below the publisher block opens the site.
 */
using System.Diagnostics;

using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>Fenêtre « A propos » : affiche les informations de version du logiciel.</summary>
public class FEN_APropos : FenetreTitre
{
	public FEN_APropos() : base("A propos de SoftyGest Projet®",759,332,false) 
	{ 
		BoutonsTitre(true, true);
		StartPosition = FormStartPosition.CenterParent; 
		var gras = new Font("Segoe UI", 9.75f, FontStyle.Bold);
		// Every caption sits at x 15 in bold with the theme colour; only the text, top and width
		// change between calls.
		void ligne(string texte, int y, int l) { Libelle(texte, 15, y, l, 20, ContentAlignment.MiddleLeft, gras, Theme.Bordeaux); }
		ligne("Application :", 53,84); ligne("Version :", 83,58); ligne("Description :", 113, 84); ligne("Copyright :",143,112); ligne("Développée par :",173,112);
		// Value labels start at x 133, right of the widest caption, and reuse the caption's y so
		// each pair lines up.
		Label champ(string nom, int y) { var lib = Libelle("", 133, y, 508, 20, ContentAlignment.MiddleLeft, gras, Theme.Gris); lib.Name = "LIB_" + nom; return lib; }
		var LIB_Libellé6 = champ("Libellé6", 53); var LIB_Libellé7 = champ("Libellé7", 83); var LIB_Libellé8 = champ("Libellé8", 113); var LIB_Libellé9 = champ("Libellé9", 143); var LIB_Libellé11 = champ("Libellé11", 173);
		Libelle("Société Éditeur Exemple" + Environment.NewLine + "Centre d'affaires Exemple - 1 rue de l'Exemple" + Environment.NewLine + "Tél. +33 (0)1 00 00 00 00" + Environment.NewLine + "contact@editeur-logiciel.example", 95, 220, 569, 70, ContentAlignment.TopCenter, gras, Theme.Bordeaux).Name="Lib_ATTENTION1";
		// The link shows the address without its scheme, while the click handler opens the full
		// address.
		var dest = "https://www.editeur-logiciel.example".Replace("https://", "");
		var LIN_SOFTYGEST = new LinkLabel {Name = "BTN_WEB2", Text = dest, Bounds = new Rectangle(259, 288, 241, 24), LinkColor = Theme.Gris, ActiveLinkColor = Theme.Gris, VisitedLinkColor = Theme.Gris, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 10), LinkBehavior = LinkBehavior.AlwaysUnderline, UseMnemonic = false };
		// Under Mono the address goes to xdg-open; elsewhere UseShellExecute lets the system open
		// it. A failure to start is shown to the user rather than escaping the event.
		LIN_SOFTYGEST.LinkClicked += (s, e) => { try { Process.Start(Type.GetType("Mono.Runtime") is null ? new ProcessStartInfo("https://www.editeur-logiciel.example") { UseShellExecute = true } : new ProcessStartInfo("xdg-open", "https://www.editeur-logiciel.example")); /* Mono : xdg-open */ } catch (Exception ex) { Outils.Erreur(ex.Message); } };
		Controls.Add(LIN_SOFTYGEST);
		Load += (s, e) =>
		{
			var info = FileVersionInfo.GetVersionInfo(Application.ExecutablePath);
			var version = info.FileVersion ?? "";
			LIB_Libellé6.Text = info.ProductName ?? "";
			var parties = version.Split(new[] { '.' }, 2);     // la majeure jusqu'au premier point, la mineure après
			LIB_Libellé7.Text = "Version majeure : " + parties[0] + " - version mineure : " + (parties.Length > 1 ? parties[1] : "");
			LIB_Libellé8.Text = info.FileDescription ?? "";
			LIB_Libellé9.Text = info.LegalCopyright ?? "";
			LIB_Libellé11.Text = info.CompanyName ?? "";
		};
	}
}
