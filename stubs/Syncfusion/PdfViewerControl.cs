// Stand-in : le lecteur PDF PdfViewerControl de Syncfusion Essential Studio Windows Forms (produit payant,
// non servi ici), Syncfusion.Windows.Forms.PdfViewer. Les pages sont changées en images par pdftoppm
// (poppler-utils) puis montrées l'une sous l'autre, centrées, dans une zone qui défile.
using System.Diagnostics;
using System.IO;

namespace Syncfusion.Windows.Forms.PdfViewer
{
    public class PdfViewerControl : Panel
    {
        private const int Marge = 12;   // autour et entre les pages
        private readonly List<PictureBox> _pages = new();

        public PdfViewerControl()
        {
            AutoScroll = true;
            BackColor = Color.FromArgb(128, 128, 128);
        }

        /// <summary>Charge le document PDF et montre ses pages.</summary>
        public void Load(Stream stream)
        {
            string dossier = Path.Combine(Path.GetTempPath(), "PdfViewer-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            try
            {
                string fichier = Path.Combine(dossier, "document.pdf");
                using (FileStream f = File.Create(fichier)) stream.CopyTo(f);
                var info = new ProcessStartInfo("pdftoppm", "-r 96 -png \"" + fichier + "\" \"" + Path.Combine(dossier, "page") + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true
                };
                using (Process p = Process.Start(info)!)
                {
                    string erreur = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    if (p.ExitCode != 0) throw new IOException("Le document PDF ne peut pas être affiché : " + erreur.Trim());
                }
                foreach (PictureBox page in _pages) { Controls.Remove(page); page.Image?.Dispose(); page.Dispose(); }
                _pages.Clear();
                // pdftoppm numérote page-1.png, page-2.png... sur une largeur fixe : l'ordre alphabétique est celui des pages.
                foreach (string image in Directory.GetFiles(dossier, "page-*.png").OrderBy(x => x, StringComparer.Ordinal))
                {
                    Bitmap bitmap;
                    using (Image lue = Image.FromFile(image)) bitmap = new Bitmap(lue); // le fichier est libéré
                    var page = new PictureBox { Image = bitmap, Size = bitmap.Size, BackColor = Color.White };
                    _pages.Add(page);
                    Controls.Add(page);
                }
                PerformLayout();
            }
            finally
            {
                Directory.Delete(dossier, true);
            }
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int y = Marge + AutoScrollPosition.Y;
            int largeur = _pages.Count == 0 ? 0 : _pages.Max(p => p.Width);
            foreach (PictureBox page in _pages)
            {
                page.Location = new Point(Math.Max(Marge, (ClientSize.Width - page.Width) / 2) + AutoScrollPosition.X, y);
                y += page.Height + Marge;
            }
            AutoScrollMinSize = new Size(largeur + 2 * Marge, y - AutoScrollPosition.Y);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) foreach (PictureBox page in _pages) page.Image?.Dispose();
            base.Dispose(disposing);
        }
    }
}
