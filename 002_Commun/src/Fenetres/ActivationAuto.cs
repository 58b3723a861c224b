using System;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Sonde périodique de l'activation de la licence (toutes les 5 s, jusqu'à activation).
    /// Arrête la sonde quand la licence est obtenue ou quand l'activation est abandonnée.
    /// </summary>
    public static class ActivationAuto
    {
        private static System.Windows.Forms.Timer _timer;
        private static bool _enCours;

        /// <summary>Déclenché quand la licence est obtenue.</summary>
        public static event System.Action ActivationReussie;

        public static void Demarre()
        {
            // Only one probe at a time: repeated calls do nothing while a timer exists. After an
            // abandon (-1) the field is cleared, so a later call starts a new probe.
            if (_timer != null) return;
            _timer = new System.Windows.Forms.Timer { Interval = 5 * 1000 };
            _timer.Tick += async (s, e) =>
            {
                // Ticks keep firing every 5 s during the awaited poll; this skips them so polls
                // never overlap.
                if (_enCours) return;
                if (Globales.gbActivé) { _timer.Stop(); return; }
                _enCours = true;
                int resultat;
                // The flag is cleared even if the poll throws.
                try { resultat = await System.Threading.Tasks.Task.Run(Licence.PollingActivation); }
                finally { _enCours = false; }
                // 1 means the licence was obtained, -1 means activation was abandoned; any other
                // value keeps polling.
                if (resultat == 1) { _timer.Stop(); ActivationReussie?.Invoke(); }
                else if (resultat == -1) { _timer.Stop(); _timer = null; }
            };
            _timer.Start();
        }
    }
}
