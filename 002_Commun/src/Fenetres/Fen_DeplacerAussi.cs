/*
 * A dialog shown after a period has been moved, letting the user choose which related steps to
 * move as well. The caller passes (id, label) pairs for chained steps and for steps that started
 * during the moved one. Ids are kept in parallel lists in the same order as the checklist items.
 * After OK, the caller reads the two checked-id properties.
 */
using ZalriTix.Commun;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace ZalriTix.Fenetres;

/// <summary>
/// Choix des voisins a deplacer aussi lors d'un deplacement de periode (--même jour / --debut à cheval). Etapes enchainees pre-cochees.
/// </summary>
internal class Fen_DeplacerAussi : FenetreTitre {
    private readonly CheckedListBox _enchainees, _pendant;
    private readonly List<long> _idsEnchainees, _idsPendant;

    /// <summary>
    /// Pairs ids with checklist rows by index, so ids and items must be added in the same order and
    /// never reordered. An empty input yields an empty list.
    /// </summary>
    public List<long> EnchaineesCochees => _idsEnchainees.Where((_, i) => _enchainees.GetItemChecked(i)).ToList();
    public List<long> PendantCochees => _idsPendant.Where((_, i) => _pendant.GetItemChecked(i)).ToList();

    public Fen_DeplacerAussi(string nom, List<(long id, string lib)> enchainees, List<(long id, string lib)> pendant)
        : base("Déplacer aussi", 520, 420, false) {
        StartPosition = FormStartPosition.CenterParent;
        _idsEnchainees = enchainees.Select(x => x.id).ToList();
        _idsPendant = pendant.Select(x => x.id).ToList();
        // UseMnemonic is off so an ampersand in the name is shown as-is rather than becoming an
        // access key.
        Controls.Add(new Label {
            Text = "« " + nom + " » a été déplacée. Déplacer aussi :", Location = new Point(16, 42), Size = new Size(488, 20),
            Font = Theme.PoliceTitre, ForeColor = Theme.Texte, UseMnemonic = false });
        Controls.Add(new Label { Text = "Étapes enchaînées", Location = new Point(16, 70), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Gris });
        _enchainees = new CheckedListBox { Location = new Point(16, 90), Size = new Size(488, 130), CheckOnClick = true, Font = Theme.Police, BorderStyle = BorderStyle.FixedSingle };
        // Chained steps start checked.
        foreach (var (_, lib) in enchainees) _enchainees.Items.Add(lib, true);
        Controls.Add(_enchainees);
        Controls.Add(new Label { Text = "Étapes qui démarraient pendant (en même temps ou à cheval)", Location = new Point(16, 228), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Gris });
        _pendant = new CheckedListBox { Location = new Point(16, 248), Size = new Size(488, 110), CheckOnClick = true, Font = Theme.Police, BorderStyle = BorderStyle.FixedSingle };
        // Overlapping steps start unchecked, so the user must opt in.
        foreach (var (_, lib) in pendant) _pendant.Items.Add(lib, false);
        Controls.Add(_pendant);
        var valider = new BoutonCampinGest { Text = "Valider", Location = new Point(320, 378), Size = new Size(88, 28), Principal = true };
        var annuler = new BoutonCampinGest { Text = "Annuler", Location = new Point(416, 378), Size = new Size(88, 28) };
        // DialogResult is set before Close so that ShowDialog returns OK to the caller.
        valider.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
        annuler.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(valider);
        Controls.Add(annuler);
        // Enter and Escape run the same handlers as the two buttons.
        AcceptButton = valider; CancelButton = annuler;
    }
}
