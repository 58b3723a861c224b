/*
 * Edits one closing period in the FERMETURE table, made of a start date, an end date and an
 * optional label. Creation presets the start date to today, Lit loads an existing row by Id, and
 * Valide checks both dates before writing them. An id of 0 gives the "Création" titles.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>Saisie d'un jour fermé (du … au …, par jours entiers).
    /// Les deux dates sont obligatoires.</summary>
    public class Fiche_Fermeture : FicheSimple
    {
        private readonly ChampDate Du;
        private readonly ChampDate Au;
        private readonly ChampSaisie Libelle;

        public Fiche_Fermeture(long id) : base(
            id == 0 ? "Nouveau jour fermé" : "Jour fermé", 430, 170,
            id == 0 ? "Création" : "Modif", id, 334, 44)
        {
            Du = Ajoute(new ChampDate { Libelle = "Du", LargeurLibelle = 60, Location = new System.Drawing.Point(16, 46), Size = new System.Drawing.Size(200, 28) });
            Au = Ajoute(new ChampDate { Libelle = "Au", LargeurLibelle = 60, Location = new System.Drawing.Point(16, 80), Size = new System.Drawing.Size(200, 28) });
            Libelle = Saisie("Libellé", 16, 114, 300, 28, largeurLib: 60, max: 100);
            Libelle.Indication = "Ex. : congés d'été";

            Du.Modification += (s, e) =>
            {
                // Keeps the range valid while typing. When Du is set and Au is empty or earlier,
                // Au takes Du's value, so a one-day closure needs only one date. For example,
                // setting Du to the 10th while Au holds the 5th moves Au to the 10th.
                if (Du.Valeur != null && (Au.Valeur == null || Au.Valeur < Du.Valeur)) Au.Valeur = Du.Valeur;
            };
        }

        protected override void Creation() => Du.Valeur = DateTime.Today;

        protected override bool Lit()
        {
            DataRow r = Bdd.LitRecherchePremier("FERMETURE", "IDFERMETURE", Id);
            // Returns false when no row has this Id.
            if (r == null) return false;
            Du.Valeur = Convert.ToDateTime(r["DU"]);
            Au.Valeur = Convert.ToDateTime(r["AU"]);
            Libelle.Valeur = Txt(r["LIBELLE"]);
            return true;
        }

        protected override bool Valide()
        {
            if (Du.Valeur == null || Au.Valeur == null)
            {
                Outils.Info("Indiquez les dates du et au.");
                return false;
            }
            // Equal dates pass this check, so a single-day closure is allowed.
            if (Au.Valeur < Du.Valeur)
            {
                Outils.Info("La date « au » doit être le même jour que « du » ou après.");
                return false;
            }
            // .Date drops any time part, so whole days are stored.
            var v = new Dictionary<string, object>
            {
                ["DU"] = Du.Valeur.Value.Date,
                ["AU"] = Au.Valeur.Value.Date,
                ["LIBELLE"] = VideEnNull(Libelle.Valeur)
            };
            // Inserts a new row in creation mode. Otherwise it updates the row whose IDFERMETURE
            // matches Id.
            if (ModeOuverture == "Création") Bdd.Ajoute("FERMETURE", v);
            else Bdd.Modifie("FERMETURE", v, "IDFERMETURE", Id);
            return true;
        }
    }
}
