using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using ZalriTix.Etats;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace ZalriTix.Commun;

public static class Impression
{
    /// <summary>
    /// Set only at the end of Prepare, so a failure part-way lets the next call try again.
    /// </summary>
    private static bool _pret;

    /// <summary>Communs à tous les états : la licence et les polices.</summary>
    public static void Prepare()
    {
        if (_pret)
        {
            return;
        }

        QuestPDF.Settings.License = LicenseType.Professional;

        // Polices des états, prises dans le dossier des polices de Windows quand elles y sont.
        string dossierPolices = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

        foreach (string nom in ZalriTix.Commun.PolicesEtat.Fichiers)
        {
            string fichier = Path.Combine(dossierPolices, nom);

            // A font missing from the system folder is skipped without error.
            if (File.Exists(fichier))
            {
                FontManager.RegisterFontFromFile(fichier);
            }
        }

        _pret = true;
    }

    /// <summary>Indique si l'imprimante nommée est installée sur ce poste.</summary>
    public static bool ImprimanteInstallee(string imprimante)
    {
        if (string.IsNullOrWhiteSpace(imprimante))
        {
            return false;
        }

        foreach (object? nom in PrinterSettings.InstalledPrinters)
        {
            // Printer names are compared without regard to case.
            if (string.Equals(nom as string, imprimante, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Envoi direct à une imprimante nommée, sans boîte de dialogue.</summary>
    public static void Imprime(IDocument etat, string imprimante, bool noirEtBlanc = false)
    {
        Prepare();

        PrinterSettings reglages = new()
        {
            PrinterName = imprimante
        };

        PrintDocument document = new()
        {
            PrinterSettings = reglages,
            PrintController = new StandardPrintController(),
            DocumentName = "GARRANO",
            OriginAtMargins = false
        };

        using (document)
        {
            // Un état sur papier porte son propre format et ses marges : il se dessine lui-même,
            // à la résolution de l'imprimante.
            if (etat is IEtatPapier papier)
            {
                document.PrintPage += (_, e) =>
                {
                    papier.Dessine(new Feuille(e.Graphics, e.Graphics.DpiX));

                    // A paper state always fits on a single page.
                    e.HasMorePages = false;
                };

                document.Print();

                return;
            }

            // Les autres états sont rendus en images, une par page. La résolution de l'imprimante
            // est plafonnée à 300 dpi : au-delà, l'impression s'alourdit sans texte plus net.
            int dpi = Math.Min(300, Resolution(reglages));

            List<Bitmap> pages = [];

            foreach (byte[] octets in etat.GenerateImages(new ImageGenerationSettings
            {
                RasterDpi = dpi,
                ImageFormat = ImageFormat.Png
            }))
            {
                using MemoryStream flux = new(octets);
                using Bitmap image = new(flux);

                // Noir et blanc : chaque pixel passe au noir ou au blanc selon sa luminosité.
                pages.Add(noirEtBlanc ? NoirEtBlanc(image) : new Bitmap(image));
            }

            // La feuille prend le format des pages de l'état (A4 ou A3, en largeur ou en hauteur).
            if (pages.Count > 0)
            {
                document.DefaultPageSettings.Landscape = pages[0].Width > pages[0].Height;
                // Picks the paper whose width, in hundredths of an inch, is within 3 of the
                // shorter side of the page. For example, 2480 px at 300 dpi gives 826.7, against
                // 827 for A4. If none matches, the current size is kept.
                document.DefaultPageSettings.PaperSize = reglages.PaperSizes.Cast<PaperSize>().FirstOrDefault(f =>
                    Math.Abs(f.Width - Math.Min(pages[0].Width, pages[0].Height) * 100f / dpi) < 3) ?? document.DefaultPageSettings.PaperSize;
            }

            try
            {
                int page = 0;

                document.PrintPage += (_, e) =>
                {
                    // The page counter is shared across the PrintPage calls, which come in page
                    // order.
                    Bitmap image = pages[page];

                    // Des pixels nets, jamais lissés : les traits fins gardent leur noir.
                    e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

                    // Taille en centièmes de pouce : l'image garde sur le papier la taille de son
                    // rendu à la résolution choisie.
                    e.Graphics.DrawImage(image,
                        new RectangleF(0, 0, image.Width * 100f / dpi, image.Height * 100f / dpi));

                    page++;
                    e.HasMorePages = page < pages.Count;
                };

                document.Print();
            }
            finally
            {
                // Runs even if Print throws, so the page bitmaps are always released.
                foreach (Bitmap image in pages)
                {
                    image.Dispose();
                }
            }
        }
    }

    /// <summary>Résolution de l'imprimante réglée, en dpi (203 si le pilote ne précise rien).</summary>
    private static int Resolution(PrinterSettings reglages)
    {
        try
        {
            int x = reglages.DefaultPageSettings.PrinterResolution.X;

            if (x > 0) return x;

            int c = 0;
            foreach (PrinterResolution r in reglages.PrinterResolutions)
            {
                c = Math.Max(c, r.X);
            }

            if (c > 0) return c;
        }
        catch (Exception) // le pilote refuse de répondre
        {
        }

        return 203;
    }

    /// <summary>Image réduite au noir et blanc pur : un pixel dont la luminosité est sous 150
    /// devient noir, les autres blancs.</summary>
    private static Bitmap NoirEtBlanc(Bitmap source)
    {
        // Copie en 24 bits sur fond blanc : la boucle ci-dessous lit trois octets par pixel.
        Bitmap resultat = new(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (Graphics g = Graphics.FromImage(resultat))
        {
            g.Clear(System.Drawing.Color.White);
            // Drawing onto white turns transparent areas white rather than black.
            g.DrawImage(source, 0, 0, source.Width, source.Height);
        }

        // Réécriture des octets des pixels, chaque pixel modifié directement (seuil de luminosité
        // pondérée < 150).
        Rectangle zone = new(0, 0, resultat.Width, resultat.Height);
        System.Drawing.Imaging.BitmapData donnees = resultat.LockBits(zone,
            System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

        try
        {
            int taille = Math.Abs(donnees.Stride) * resultat.Height;
            byte[] octets = new byte[taille];
            System.Runtime.InteropServices.Marshal.Copy(donnees.Scan0, octets, 0, taille);

            for (int y = 0; y < resultat.Height; y++)
            {
                // Rows are padded to a multiple of 4 bytes, so offsets use Stride rather than
                // Width*3. A width of 5 takes 15 bytes but has a stride of 16.
                int rangee = y * donnees.Stride;

                for (int x = 0; x < resultat.Width; x++)
                {
                    int i = rangee + (x * 3);

                    // In 24-bit data the bytes run blue, green, red, hence the 114/587/299 weights
                    // in that order. Pure red (0,0,255) gives 76, which becomes black.
                    byte noir = (byte)((((octets[i] * 114) + (octets[i + 1] * 587) + (octets[i + 2] * 299)) / 1000) < 150
                                       ? 0 : 255);

                    octets[i] = octets[i + 1] = octets[i + 2] = noir;
                }
            }

            System.Runtime.InteropServices.Marshal.Copy(octets, 0, donnees.Scan0, taille);
        }
        finally
        {
            resultat.UnlockBits(donnees);
        }

        return resultat;
    }

    public static void EnPDF(IDocument etat, string fichier)
    {
        Prepare();

        etat.GeneratePdf(fichier);
    }

    /// <summary>Aperçu d'un état dans le lecteur PDF, en fenêtre modale.</summary>
    public static void Apercu(IWin32Window parent, IDocument etat, string titre)
    {
        Prepare();

        using MemoryStream flux = new(etat.GeneratePdf());

        using Form form = new()
        {
            Text = titre,
            StartPosition = FormStartPosition.CenterParent,
            Size = new System.Drawing.Size(1000, 800),
            ShowInTaskbar = false,
            Icon = Form.ActiveForm?.Icon
        };

        Syncfusion.Windows.Forms.PdfViewer.PdfViewerControl lecteur = new()
        {
            Dock = DockStyle.Fill
        };

        form.Controls.Add(lecteur);
        // The stream must stay open while the dialog is shown; it is disposed only once ShowDialog
        // returns.
        lecteur.Load(flux);

        form.ShowDialog(parent);
    }
}
