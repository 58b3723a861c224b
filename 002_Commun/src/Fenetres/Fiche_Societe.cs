/*
 * Edits the company record in the SOCIETE table, whose fields and logo appear on printed
 * documents. The static Ouvre checks the A_SOCIETE right, counts the rows and opens the form in
 * "Création" mode when the table is empty, or in "Modif" mode otherwise. Lit loads the first row
 * into the fields and keeps the stored name in _nomActuel, and Valide uses that name as the key
 * when it updates the row. Valide builds a dictionary from column names to values, then inserts or
 * updates according to the mode. The logo travels as bytes: ChoisitLogo reads a file, Vignette
 * shrinks and re-encodes it, and AfficheLogo stores the bytes in _logo and shows a preview.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>Coordonnées de l'entreprise, reprises sur les imprimés
    /// (Gantt, fiches des collaborateurs...).</summary>
    public class Fiche_Societe : FicheSimple
    {
        /// <summary>
        /// Bytes that Valide writes to the LOGO column; null means no logo and is saved as DBNull.
        /// Only AfficheLogo sets this field.
        /// </summary>
        private byte[] _logo;                       // le logo actuellement affiché / à enregistrer
        private readonly ChampSaisie NomSociete, Adresse, CodePostal, Ville, Pays, Telephone,
            EMail, SiteWeb, Siret, Naf, Rcs, TvaIntra, Divers;
        private readonly PictureBox Img_Logo;
        /// <summary>
        /// Company name as read by Lit. Valide uses it as the WHERE value of the update, so
        /// renaming the company still targets the row that was loaded. It stays empty when nothing
        /// has been read.
        /// </summary>
        private string _nomActuel = "";

        /// <summary>
        /// The mode is "Création" or "Modif" when the form is opened through Ouvre, and Valide
        /// checks it through ModeOuverture.
        /// </summary>
        public Fiche_Societe(string mode) : base("Paramétrage des coordonnées de votre entreprise", 900, 560, mode, 0, 806, 44)
        {
            Ajoute(new Label { Text = "Les informations saisies ci-dessous seront reprises sur les imprimés (Gantt, fiches des collaborateurs...).",
                Location = new Point(16, 44), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Gris });

            NomSociete = SaisieLigne("Société", 16, 70, 500, 250);
            // Adresse and Divers are built directly as multiline fields 56 px high, because
            // SaisieLigne always passes a height of 28.
            Adresse = Ajoute(new ChampSaisie { Libelle = "Adresse", LargeurLibelle = 100, Location = new Point(16, 104), Size = new Size(500, 56), MaxLength = 250, Multiligne = true });
            CodePostal = SaisieLigne("Code postal", 16, 166, 210, 10);
            // Ville, Naf and TvaIntra pass a narrower label width (50 or 70 instead of 100) so
            // they fit beside another field on the same row.
            Ville = SaisieLigne("Ville", 236, 166, 280, 100, 50);
            Pays = SaisieLigne("Pays", 16, 200, 500, 100);
            Telephone = SaisieLigne("Téléphone", 16, 244, 250, 20);
            EMail = SaisieLigne("E-mail", 16, 278, 500, 250);
            SiteWeb = SaisieLigne("Site web", 16, 312, 500, 250);
            Siret = SaisieLigne("Siret", 16, 356, 250, 20);
            Naf = SaisieLigne("Code NAF", 276, 356, 240, 20, 70);
            Rcs = SaisieLigne("R.C.S.", 16, 390, 250, 50);
            TvaIntra = SaisieLigne("N° Intracom", 276, 390, 240, 50, 70);
            Divers = Ajoute(new ChampSaisie { Libelle = "Divers", LargeurLibelle = 100, Location = new Point(16, 424), Size = new Size(500, 56), MaxLength = 250, Multiligne = true });
            // When the postal code field loses focus holding five digits and the town is empty,
            // the town is looked up. A failed lookup leaves the town field free to type in.
            Coordonnees.VilleParCodePostal(this, CodePostal, Ville);

            // Logo à droite.
            Ajoute(new Label { Text = "Logo de la société", Location = new Point(540, 70), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Gris });
            Img_Logo = Ajoute(new PictureBox { Location = new Point(540, 92), Size = new Size(330, 130), BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White, SizeMode = PictureBoxSizeMode.Zoom });
            BoutonCampinGest bLogo = Ajoute(new BoutonCampinGest { Text = "Choisir le logo...", Location = new Point(540, 228), Size = new Size(150, 24) });
            // The handler runs through Protege, so an exception from the file dialog is reported
            // instead of escaping the click event.
            bLogo.Click += (s, e) => Protege(ChoisitLogo);
            BoutonCampinGest bAucun = Ajoute(new BoutonCampinGest { Text = "Aucun", Location = new Point(698, 228), Size = new Size(90, 24) });
            // "Aucun" clears _logo and the preview. The database column is cleared only when the
            // form is validated.
            bAucun.Click += (s, e) => AfficheLogo(null);

            ChampInitial = NomSociete;
        }

        /// <summary>Choix d'une image.</summary>
        private void ChoisitLogo()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "Sélectionnez le logo de votre société...";
                dlg.Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif|Tous les fichiers|*.*";
                // Cancelling the dialog keeps the current logo.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The file is reduced to at most 800 px on its longest side and roughly
                    // 200,000 bytes before it is shown and stored. A read or decode error lands in
                    // the catch, and the previous logo stays in place.
                    byte[] brut = File.ReadAllBytes(dlg.FileName);
                    AfficheLogo(Vignette(brut, 800, 200_000));
                }
                catch (Exception)
                {
                    Outils.Info("Ce fichier n'est pas une image lisible.");
                }
            }
        }

        /// <summary>Réduit le logo pour l'enregistrement : on ramène le plus grand côté à
        /// <paramref name="Cote"/> px (jamais d'agrandissement) puis on réencode en JPEG,
        /// en baissant la qualité tant que le résultat dépasse <paramref name="Limite"/> octets.
        /// Une image déjà assez petite et assez légère est rendue telle quelle.</summary>
        internal static byte[] Vignette(byte[] source, int Cote = 400, int Limite = 50_000)
        {
            // Both streams stay open for as long as img is used, because a GDI+ image loaded from
            // a stream can read from it later.
            using (var ms = new MemoryStream(source))
            using (Image img = Image.FromStream(ms))
            {
                // The original bytes are returned in their original format, so a small PNG or GIF
                // is not converted to JPEG.
                if (source.Length <= Limite && img.Width <= Cote && img.Height <= Cote) return source;   // déjà à la bonne taille
                // For example, a 1600×400 image with Cote 800 gives coef 0.5 and a size of
                // 800×200. A 300×100 image gives min(1, 2.67) = 1, so it keeps its size and is
                // only re-encoded because it was too heavy.
                double coef = Math.Min(1.0, (double)Cote / Math.Max(img.Width, img.Height));
                // Max(1, …) keeps a very thin image from reaching zero. A 4000×1 image scaled by
                // 0.2 would round to a height of 0, which a Bitmap cannot have.
                int L = Math.Max(1, (int)Math.Round(img.Width * coef));
                int H = Math.Max(1, (int)Math.Round(img.Height * coef));
                using (var cible = new Bitmap(L, H))
                {
                    using (Graphics g = Graphics.FromImage(cible))
                    {
                        g.Clear(Color.White);     // un JPEG n'a pas de transparence : on aplatit sur du blanc
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        g.DrawImage(img, 0, 0, L, H);
                    }
                    ImageCodecInfo jpeg = System.Linq.Enumerable.First(ImageCodecInfo.GetImageEncoders(),
                        c => c.FormatID == ImageFormat.Jpeg.Guid);
                    byte[] resultat = null;
                    // The qualities tried are 85, 70, 55 and 40, and the loop stops at the first
                    // result within Limite. If even quality 40 is too large, that result is
                    // returned anyway, so the output can exceed Limite.
                    for (long q = 85; q >= 40; q -= 15)
                    {
                        using (var encodeur = new EncoderParameters(1))
                        {
                            encodeur.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, q);
                            using (var flux = new MemoryStream())
                            {
                                cible.Save(flux, jpeg, encodeur);
                                resultat = flux.ToArray();
                                if (resultat.Length <= Limite) break;
                            }
                        }
                    }
                    return resultat;
                }
            }
        }

        /// <summary>
        /// An empty array is treated like null. The old image is detached from the PictureBox
        /// before being disposed, so the control never paints a disposed image.
        /// </summary>
        private void AfficheLogo(byte[] octets)
        {
            _logo = octets != null && octets.Length > 0 ? octets : null;
            Image ancienne = Img_Logo.Image;
            Img_Logo.Image = null;
            ancienne?.Dispose();
            if (_logo != null)
            {
                try
                {
                    // The Bitmap copy lets the stream close while the preview stays valid. If the
                    // bytes cannot be decoded, _logo still holds them and Valide will save them;
                    // only the preview is missing.
                    using (var ms = new MemoryStream(_logo))
                    using (var image = Image.FromStream(ms))
                        Img_Logo.Image = new Bitmap(image);   // bitmap autonome : libère le flux
                }
                catch (Exception) { /* image illisible : pas d'aperçu */ }
            }
        }

        protected override bool Lit()
        {
            // FIRST 1 limits the result to a single row, so only one company is read. When the
            // table is empty, Lit returns false and the fields stay blank.
            DataTable t = Bdd.Requete("SELECT FIRST 1 * FROM SOCIETE");
            if (t.Rows.Count == 0) return false;
            DataRow r = t.Rows[0];
            _nomActuel = Txt(r["NOMSOCIETE"]);
            NomSociete.Valeur = _nomActuel;
            Adresse.Valeur = Txt(r["ADRESSE"]);
            CodePostal.Valeur = Txt(r["CODEPOSTAL"]);
            Ville.Valeur = Txt(r["VILLE"]);
            Pays.Valeur = Txt(r["PAYS"]);
            Telephone.Valeur = Txt(r["TELEPHONE"]);
            EMail.Valeur = Txt(r["EMAIL"]);
            SiteWeb.Valeur = Txt(r["SITEWEB"]);
            Siret.Valeur = Txt(r["SIRET"]);
            Naf.Valeur = Txt(r["NAF"]);
            Rcs.Valeur = Txt(r["RCS"]);
            TvaIntra.Valeur = Txt(r["TVAINTRA"]);
            Divers.Valeur = Txt(r["DIVERS"]);
            // A binary LOGO value comes back as byte[]; DBNull becomes null through the as cast,
            // which means no logo.
            AfficheLogo(r["LOGO"] as byte[]);
            return true;
        }

        protected override bool Valide()
        {
            // Validation stops here when the name check refuses the field.
            if (Obligatoire.Refuse(NomSociete, "Le nom de votre société est obligatoire.")) return false;
            // The keys are SOCIETE column names. The name is trimmed, the other text fields go
            // through VideEnNull, and a missing logo is written as DBNull.
            var v = new Dictionary<string, object>
            {
                ["NOMSOCIETE"] = NomSociete.Valeur.Trim(),
                ["ADRESSE"] = VideEnNull(Adresse.Valeur),
                ["CODEPOSTAL"] = VideEnNull(CodePostal.Valeur),
                ["VILLE"] = VideEnNull(Ville.Valeur),
                ["PAYS"] = VideEnNull(Pays.Valeur),
                ["TELEPHONE"] = VideEnNull(Telephone.Valeur),
                ["EMAIL"] = VideEnNull(EMail.Valeur),
                ["SITEWEB"] = VideEnNull(SiteWeb.Valeur),
                ["SIRET"] = VideEnNull(Siret.Valeur),
                ["NAF"] = VideEnNull(Naf.Valeur),
                ["RCS"] = VideEnNull(Rcs.Valeur),
                ["TVAINTRA"] = VideEnNull(TvaIntra.Valeur),
                ["DIVERS"] = VideEnNull(Divers.Valeur),
                ["LOGO"] = (object)_logo ?? DBNull.Value,
            };
            try
            {
                // In "Modif" mode, the update targets the row whose NOMSOCIETE equals the name
                // read by Lit, not the newly typed name.
                if (ModeOuverture == "Création") Bdd.Ajoute("SOCIETE", v);
                else Bdd.Modifie("SOCIETE", v, "NOMSOCIETE", _nomActuel);
            }
            catch (Exception ex)
            {
                // The message depends on the mode, and the database error text is appended on a
                // new line. Returning false reports that the save did not happen.
                Outils.Info((ModeOuverture == "Création" ? "Impossible d'ajouter un enregistrement" : "Impossible de modifier l'enregistrement")
                            + Environment.NewLine + ex.Message);
                return false;
            }
            return true;
        }

        // ---- Ouverture -------------------------------------------------------
        /// <summary>Ouvre la fiche en création si la table est vide, en modification sinon.</summary>
        public static bool Ouvre(IWin32Window parent)
        {
            // Without the A_SOCIETE right, nothing opens and the method returns false.
            if (!Droits.Autorise("A_SOCIETE")) return false;
            // A row count of zero selects creation mode; any other count selects modification of
            // the first row. The method returns true only when the dialog closes with OK.
            bool cree = Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM SOCIETE")) == 0;
            using (var f = new Fiche_Societe(cree ? "Création" : "Modif"))
                return f.ShowDialog(parent) == DialogResult.OK;
        }

        /// <summary>
        /// Single-line field of height 28, with max as the maximum input length and a default label
        /// width of 100.
        /// </summary>
        private ChampSaisie SaisieLigne(string lib, int x, int y, int l, int max, int largeurLib = 100)
            => Saisie(lib, x, y, l, 28, largeurLib: largeurLib, max: max);
    }
}
