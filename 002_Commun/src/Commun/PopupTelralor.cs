using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZalriTix.Commun
{
    // Affichage des popups : placés près d'un champ ou de la souris, tenus
    // ouverts jusqu'à leur fermeture, et refermés par un clic en dehors.
    public static class PopupTelralor
    {
        [DllImport("user32.dll")]
        private static extern bool WaitMessage();

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        /// <summary>
        /// Place le prochain popup montré par Affiche : à gauche ou à droite du
        /// champ, au-dessus ou en dessous. La fenêtre est bornée à l'écran.
        /// </summary>
        public static void PositionSelonChamp(Control champ, bool droite, bool haut)
            => _position = f =>
            {
                var r = champ.RectangleToScreen(champ.ClientRectangle);
                Place(f,
                    x: droite ? r.Left : r.Right - f.Width,
                    y: haut ? r.Top - f.Height : r.Bottom,
                    ecran: Screen.FromControl(champ).WorkingArea);
            };

        /// <summary>Position selon l'endroit où se trouve la souris. Même règle que
        /// PositionSelonChamp : la fenêtre est bornée à l'écran, où qu'on clique.</summary>
        public static void PositionSelonSouris(bool droite, bool haut)
            => _position = f =>
            {
                var p = Cursor.Position;
                Place(f,
                    x: droite ? p.X : p.X - f.Width,
                    y: haut ? p.Y - f.Height : p.Y,
                    ecran: Screen.FromPoint(p).WorkingArea);
            };

        private static void Place(Form f, int x, int y, Rectangle ecran)
        {
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new Point(
                Math.Max(ecran.Left, Math.Min(x, ecran.Right - f.Width)),
                Math.Max(ecran.Top, Math.Min(y, ecran.Bottom - f.Height)));
        }

        private static Action<Form> _position;

        public static void Affiche(Form popup, IWin32Window parent)
        {
            var placement = _position;
            _position = null;
            placement?.Invoke(popup);

            // Un clic en dehors de la fenêtre la referme.
            var proprietaire = parent as Form ?? Form.ActiveForm;
            var cliqueDehors = new ClicDehors(popup);
            Application.AddMessageFilter(cliqueDehors);
            try
            {
                ReleaseCapture();
                if (proprietaire != null && proprietaire != popup)
                    popup.Show(proprietaire);
                else
                    popup.Show();
                popup.Activate();

                // Attend la fermeture du popup en continuant de traiter les messages.
                while (!popup.IsDisposed && popup.Visible)
                {
                    Application.DoEvents();
                    if (!popup.IsDisposed && popup.Visible)
                        WaitMessage();
                }
            }
            finally
            {
                Application.RemoveMessageFilter(cliqueDehors);
            }
        }

        private sealed class ClicDehors : IMessageFilter
        {
            private const int WM_LBUTTONDOWN = 0x0201;
            private const int WM_RBUTTONDOWN = 0x0204;
            private const int WM_MBUTTONDOWN = 0x0207;
            private const int WM_NCLBUTTONDOWN = 0x00A1;
            private const int WM_NCRBUTTONDOWN = 0x00A4;
            private readonly Form _popup;

            public ClicDehors(Form popup) => _popup = popup;

            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg != WM_LBUTTONDOWN && m.Msg != WM_RBUTTONDOWN
                    && m.Msg != WM_MBUTTONDOWN && m.Msg != WM_NCLBUTTONDOWN
                    && m.Msg != WM_NCRBUTTONDOWN)
                    return false;
                if (_popup.IsDisposed || !_popup.Visible)
                    return false;

                // Un clic sur le popup ou sur une fenêtre qui lui appartient ne
                // le ferme pas ; un clic sur une autre fenêtre le ferme.
                var controle = Control.FromChildHandle(m.HWnd);
                var fenetreCliquee = controle as Form ?? controle?.FindForm();
                if (fenetreCliquee == null || fenetreCliquee == _popup)
                    return false;
                for (var proprietaire = fenetreCliquee.Owner; proprietaire != null; proprietaire = proprietaire.Owner)
                    if (proprietaire == _popup) return false;

                if (!_popup.Enabled)
                    return true;   // Désactivé : le clic est avalé sans fermer.
                _popup.Close();
                return true;
            }
        }
    }
}
