/*
 * Shows the devices allowed to reach this dossier remotely and manages that access. Fen_Telephones
 * lists the TELEPHONE rows through its base query and adds three things: a checkbox that turns
 * remote access on or off, a field for entering and checking the relay key, and a status line for
 * the relay link. The key and relay checks run on the thread pool. Their results come back on the
 * UI thread and are dropped if the window is already gone. Nouveau creates a pairing code and
 * opens Fen_CodeAppairage, which reads the new row every second until the row gets a key or the
 * code runs out. Fiche_Telephone renames a device.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZalriTix.Commun;
using Timer = System.Windows.Forms.Timer;

namespace ZalriTix.Fenetres
{
    public class Fen_Telephones : TableauSP
    {
        readonly CheckBox CAS_DISTANCE;
        readonly Label _voyant;
        /// <summary>
        /// Runs AfficheRelais every 15 s. It is started only in the Load handler, which is attached
        /// only in client/server mode, and it is stopped and disposed when the form closes.
        /// </summary>
        readonly Timer _minuterieRelais = new Timer { Interval = 15000 };
        readonly TextBox SAI_CLE;
        readonly Label _infoCle;
        /// <summary>
        /// Holds the last result of AfficheCle. ChangeDistance reads it to decide whether the
        /// checkbox stays usable after being unchecked.
        /// </summary>
        bool _cleValable;
        /// <summary>
        /// Set while code changes CAS_DISTANCE.Checked itself, so that ChangeDistance returns at
        /// once instead of treating the change as a user action.
        /// </summary>
        bool _chargement;
        private const bool EssaiDebug = false;

        /// <summary>
        /// The base query turns a NULL or empty CLE into "En attente" and any other value into
        /// "Appairé". Each device therefore shows as pending until it is paired.
        /// </summary>
        public Fen_Telephones()
            : base("Accès à distance : appareils autorisés", 520, 300,
                   "SELECT IDTELEPHONE, NOM, CASE WHEN CLE IS NULL OR CLE = '' THEN 'En attente' ELSE 'Appairé' END AS ETAT, DATEAPPAIRAGE FROM TELEPHONE ORDER BY NOM",
                   "IDTELEPHONE",
                   ("NOM", "Appareil", 0),
                   ("ETAT", "État", 100),
                   ("DATEAPPAIRAGE", "Appairé le", 140))
        {
            // Expired codes are purged on each opening. Any exception is swallowed so the window
            // still opens.
            try { Telephones.PurgeCodesExpires(); } catch (Exception) { }

            // Accès à distance
            ClientSize = new Size(ClientSize.Width, ClientSize.Height + 156);
            TABLE.Size = new Size(520, 300);
            // Stays disabled until AfficheCle has answered, or for good outside client/server
            // mode.
            CAS_DISTANCE = new CheckBox
            {
                Text = "Accès à distance (téléphones et PC portables, hors du bureau)",
                Location = new Point(14, TABLE.Bottom + 66),
                AutoSize = true,
                ForeColor = Theme.Texte,
                Font = Theme.Police,
                UseMnemonic = false,
                Anchor = AnchorStyles.Left | AnchorStyles.Right
            };
            _voyant = new Label
            {
                Location = new Point(32, TABLE.Bottom + 90),
                Size = new Size(540, 20),
                Font = Theme.Police,
                ForeColor = Theme.Gris,
                UseMnemonic = false,
                Anchor = AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(CAS_DISTANCE);
            Controls.Add(_voyant);

            // Clé d'accès distant (saisie et vérification en arrière-plan)
            SAI_CLE = new TextBox
            {
                Location = new Point(140, TABLE.Bottom + 10),
                Size = new Size(230, 26),
                Font = Theme.Police,
                CharacterCasing = CharacterCasing.Upper,
                PlaceholderText = "XXXXX-XXXXX-XXXXX-XXXXX",
                Anchor = AnchorStyles.Left | AnchorStyles.Right
            };
            var valideCle = new ZalriTix.Commun.BoutonCampinGest { Text = "Valider", Location = new Point(376, TABLE.Bottom + 9), Size = new Size(80, 26), Anchor = AnchorStyles.Left | AnchorStyles.Right };
            _infoCle = new Label
            {
                Location = new Point(14, TABLE.Bottom + 40),
                Size = new Size(560, 20),
                Font = Theme.Police,
                ForeColor = Theme.Gris,
                UseMnemonic = false,
                Anchor = AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(new Label
            {
                Text = "Clé d'accès distant",
                Location = new Point(14, TABLE.Bottom + 14),
                AutoSize = true,
                ForeColor = Theme.Gris,
                Font = Theme.Police,
                Anchor = AnchorStyles.Left | AnchorStyles.Right
            });
            Controls.Add(SAI_CLE);
            Controls.Add(valideCle);
            Controls.Add(_infoCle);
            // Clicking the button and pressing Enter in the key box both run ValideCle the same
            // way.
            valideCle.Click += delegate { Protege(ValideCle); };
            SAI_CLE.KeyDown += delegate (object s, KeyEventArgs e)
            {
                // SuppressKeyPress stops Enter from reaching the TextBox after the validation has
                // started.
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Protege(ValideCle); }
            };

            // Aide a la connexion, en bas a droite
            var bouton = new ZalriTix.Commun.BoutonCampinGest
            {
                Text = "Comment ça marche ?",
                Location = new Point(TABLE.Right - 160, TABLE.Bottom + 118),
                Size = new Size(160, 28),
                Anchor = AnchorStyles.Right | AnchorStyles.Bottom
            };
            bouton.Click += delegate
            {
                Protege(delegate
                {
                    using (var f = new FEN_TIPSACCESDISTANT()) { f.ShowDialog(this); }
                });
            };
            Controls.Add(bouton);

            // Autoriser ce PC a se connecter a distance a ce dossier (dossier client/serveur, hors du PC serveur)
            if (Globales.ModeFonctionnement == "CS" && !Globales.PCServeur)
            {
                // Offered only on a client/server dossier and not on the server PC. The caption
                // depends on whether AccesDistant.Identite returns a value for the current base.
                var cePC = new ZalriTix.Commun.BoutonCampinGest
                {
                    Text = AccesDistant.Identite(Globales.gsNomBase) != null
                        ? "Ce PC est autorisé à distance" : "Autoriser ce PC à distance",
                    Location = new Point(TABLE.Right - 160 - 8 - 200, TABLE.Bottom + 118),
                    Size = new Size(200, 28),
                    Anchor = AnchorStyles.Right | AnchorStyles.Bottom
                };
                cePC.Click += delegate
                {
                    Protege(delegate
                    {
                        // Pairing is refused while this PC is connected remotely, because it has
                        // to be done on the server's network.
                        if (AccesDistant.Actif)
                        {
                            Outils.Info("Ce PC est en ce moment connecté à distance." + Environment.NewLine + Environment.NewLine
                                      + "L'autorisation d'un PC se fait au bureau, sur le réseau du PC serveur.");
                            return;
                        }
                        // If this PC is already authorised, the user must confirm before the old
                        // authorisation is replaced. Answering no leaves it unchanged.
                        if (AccesDistant.Identite(Globales.gsNomBase) != null
                            && !Outils.OuiNon("Ce PC est déjà autorisé à se connecter à distance à ce dossier."
                                            + Environment.NewLine + Environment.NewLine
                                            + "Refaire l'autorisation (l'ancienne sera remplacée) ?"))
                            return;
                        // The wait cursor is reset in finally, so a throw from AppaireCePC does
                        // not leave it stuck.
                        Cursor = Cursors.WaitCursor;
                        string retour;
                        try { retour = AccesDistant.AppaireCePC(); }
                        finally { Cursor = Cursors.Default; }
                        cePC.Text = "Ce PC est autorisé à distance";
                        Affiche();
                        Outils.Info(retour);
                    });
                };
                Controls.Add(cePC);
                cePC.BringToFront();
            }

            // L'aide repasse au premier plan
            bouton.BringToFront();
            // The final size, with any optional buttons added, becomes the minimum size.
            MinimumSize = Size;

            // Outside client/server mode everything is disabled and the constructor returns early.
            // The key check, the relay polling and the CheckedChanged handler are then never
            // attached.
            if (Globales.ModeFonctionnement != "CS")
            {
                CAS_DISTANCE.Enabled = false;
                SAI_CLE.Enabled = valideCle.Enabled = false;
                _voyant.Text = "Seulement pour un dossier client/serveur.";
                return;
            }

            // a l'ouverture : la case n'est activee qu'apres verification de la cle en arriere-plan
            CAS_DISTANCE.Enabled = false;
            _chargement = true;
            // The saved value is loaded before CheckedChanged is subscribed, so it cannot trigger
            // ChangeDistance.
            CAS_DISTANCE.Checked = Telephones.DistanceDossier;
            _chargement = false;
            CAS_DISTANCE.CheckedChanged += delegate { Protege(ChangeDistance); };

            // relecture toutes les 15 secondes
            _minuterieRelais.Tick += delegate { AfficheRelais(false); };
            // On Load the key check and an immediate relay read run first, then the 15 s timer
            // takes over.
            Load += delegate { AfficheCle(); AfficheRelais(false); _minuterieRelais.Start(); };
            FormClosed += delegate { _minuterieRelais.Stop(); _minuterieRelais.Dispose(); };
        }

        /// <summary>
        /// A blank server address falls back to localhost. Any other value is trimmed.
        /// </summary>
        static string ServeurDuDossier
            => string.IsNullOrWhiteSpace(Globales.gsAdresseServeur) ? "localhost" : Globales.gsAdresseServeur.Trim();

        void ValideCle()
        {
            // A normalised key must be 23 characters long: four groups of five letters or digits
            // joined by three hyphens, as in the placeholder.
            string cle = RelaisPC.NormaliseCle(SAI_CLE.Text);
            if (cle.Length != 23) { Outils.Info("La clé d'accès distant comporte 20 lettres et chiffres (par exemple ABCDE-FGHJK-LMNPQ-RSTUV)."); return; }
            Cursor = Cursors.WaitCursor; string retour; try { retour = ServiceLicence.ValideCleRelais(ServeurDuDossier, cle); } finally { Cursor = Cursors.Default; }
            // With a limit of 2, everything after the first pipe stays in bits[1]. "OK|aaaammjj"
            // gives the status and the end date, and "REFUS|reason" gives the reason for refusal.
            // A reply with no pipe, or no reply, falls through to the "not responding" error.
            string[] bits = retour.Split('|', 2);
            if (bits[0] == "OK" && bits.Length == 2)
            {
                SAI_CLE.Text = "";
                Outils.Info("Clé d'accès distant enregistrée sur le PC serveur."
                    + Environment.NewLine + Environment.NewLine
                    + (Illimitee(bits[1]) ? "Valable" : "Valable jusqu'au " + DateTexte(bits[1]))
                    + ", pour tous les dossiers de ce PC serveur.");
            }
            else if (bits[0] == "REFUS" && bits.Length == 2)
                Outils.Erreur("Clé refusée : " + bits[1] + ".");
            else
                Outils.Erreur("Le service de licence du PC serveur ne répond pas (" + ServeurDuDossier + ").");
            // Both displays are refreshed whatever the outcome, so the status lines show what the
            // server now holds.
            AfficheCle();
            AfficheRelais(false);
        }

        /// <summary>
        /// A date starting with 9999 means the key has no end date.
        /// </summary>
        static bool Illimitee(string aaaammjj) => aaaammjj.StartsWith("9999");
        /// <summary>
        /// An 8-character aaaammjj becomes jj/mm/aaaa through the three Substring calls. A value of
        /// any other length is shown as received.
        /// </summary>
        static string DateTexte(string aaaammjj)
            => aaaammjj.Length == 8 ? aaaammjj.Substring(6, 2) + "/" + aaaammjj.Substring(4, 2) + "/" + aaaammjj.Substring(0, 4) : aaaammjj;

        void AfficheCle()
        {
            string serveur = ServeurDuDossier;
            Task.Run(() => ServiceLicence.InfoCleRelais(serveur)).ContinueWith(t =>
            {
                // The form may have been closed while the service call was still running, so the
                // result is dropped once it is disposed.
                if (IsDisposed) return;
                // A faulted or cancelled task becomes "", which splits to [""] and lands in the
                // default "unreachable" arm.
                string[] bits = (t.Status == TaskStatus.RanToCompletion ? t.Result : "").Split('|', 2);
                // yyyyMMdd strings are fixed-width digits, so ordinal order matches date order. A
                // key that ends today still counts as valid (>= 0).
                bool valable = bits[0] == "OK" && bits.Length == 2
                    && string.CompareOrdinal(bits[1], DateTime.Today.ToString("yyyyMMdd")) >= 0;
                var (texte, couleur) = bits[0] switch
                {
                    "OK" when valable => ((Illimitee(bits[1]) ? "Clé valable (contrat de maintenance)" : "Clé valable jusqu'au " + DateTexte(bits[1])) + " : tous les dossiers de ce PC serveur", Color.FromArgb(46, 125, 50)),
                    "OK" => ("Clé expirée le " + DateTexte(bits[1]) + " : renouvelez votre contrat de maintenance", Theme.Bordeaux),
                    "REFUS" when bits.Length == 2 => ("Clé refusée : " + bits[1], Theme.Bordeaux),
                    "AUCUNE" => ("Aucune clé : l'accès à distance est réservé au contrat de maintenance Novarel.", Theme.Gris),
                    _ => ("Service de licence du PC serveur injoignable (" + serveur + ")", Theme.Bordeaux)
                };
                _infoCle.Text = texte; _infoCle.ForeColor = couleur;
                _cleValable = valable;
                // When a valid key is missing, the checkbox stays enabled only if it is already
                // checked, so remote access can still be turned off.
                CAS_DISTANCE.Enabled = valable || CAS_DISTANCE.Checked;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        void ChangeDistance()
        {
            if (_chargement) return;
            // Turning access on needs confirmation. If the user refuses, the box is unchecked
            // again under _chargement so this handler does not run a second time.
            if (CAS_DISTANCE.Checked && !Outils.OuiNon(
                    "Les téléphones appairés à ce dossier pourront se connecter hors du bureau, par Internet, en passant par le relais de Novarel."
                    + Environment.NewLine + Environment.NewLine
                    + "Les échanges sont cryptés de bout en bout entre le téléphone et ce PC serveur : le relais ne peut rien lire. Seuls les téléphones appairés ici sont acceptés. Aucun réglage n'est à faire sur la box."
                    + Environment.NewLine + Environment.NewLine
                    + "Le PC serveur doit rester allumé et relié à Internet." + Environment.NewLine + Environment.NewLine + "Activer l'accès à distance ?"))
            {
                _chargement = true; CAS_DISTANCE.Checked = false; _chargement = false;
                return;
            }
            Telephones.DistanceDossier = CAS_DISTANCE.Checked;
            // En desactivant sans cle valable, la case ne peut plus etre recochee
            if (!CAS_DISTANCE.Checked && !_cleValable) CAS_DISTANCE.Enabled = false;
            // relire = true asks the service to reread the key before the status is reported.
            AfficheRelais(true);
        }

        void AfficheRelais(bool relire)
        {
            // Le service relit la cle sur le PC serveur si on le lui demande
            string serveur = ServeurDuDossier;
            Task.Run(() =>
            {
                // The reply to the reread request is ignored. Only the status query that follows
                // is shown.
                if (relire) ServiceLicence.DemandeRelais(serveur, true);
                return ServiceLicence.DemandeRelais(serveur, false);
            }).ContinueWith(t =>
            {
                if (IsDisposed) return;
                // This split has no limit. The last field is taken as the relay id, and only its
                // first 8 characters are shown.
                string[] bits = (t.Status == TaskStatus.RanToCompletion ? t.Result : "").Split('|');
                string idRelais = bits.Length >= 2 ? bits[bits.Length - 1] : "";
                var (texte, couleur) = bits[0] switch
                {
                    "ACTIF" => ("● Liaison avec le relais : active (PC " + (idRelais.Length >= 8 ? idRelais.Substring(0, 8) : idRelais) + ")", Color.FromArgb(46, 125, 50)),
                    "CONNEXION" => ("● Liaison avec le relais : connexion en cours...", Color.FromArgb(224, 138, 0)),
                    "INACTIF" => (CAS_DISTANCE.Checked ? "● Liaison avec le relais : démarrage..." : "● Accès à distance désactivé", Theme.Gris),
                    "ERREUR" => ("● Liaison avec le relais impossible : " + (bits.Length >= 3 ? bits[1] : ""), Theme.Bordeaux),
                    _ => ("● Service de licence du PC serveur injoignable (" + serveur + ")", Theme.Bordeaux)
                };
                _voyant.Text = texte; _voyant.ForeColor = couleur;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        protected override void Nouveau()
        {
            if (Globales.ModeFonctionnement != "CS")
            {
                Outils.Info("Les téléphones Android se connectent au serveur d'un dossier client/serveur." + Environment.NewLine + Environment.NewLine +
                            "Ce dossier est en monoposte : l'ajout d'un téléphone n'est pas possible.");
                return;
            }
            // Item1 is the new row's id and Item2 is the code to display. Both are passed to
            // Fen_CodeAppairage.
            var code = Telephones.CreeCode();
            Modifie = true; // l'état d'un appareil changera une fois appairé
            // The list is refreshed before the dialog so the new pending row appears, and again
            // afterwards to show whether it got paired.
            Affiche();
            using (var f = new Fen_CodeAppairage(code.Item1, code.Item2, Telephones.AdressesServeur())) f.ShowDialog(this);
            Affiche();
        }
        protected override void Modifier()
        {
            // Does nothing when no row is selected, that is when IdSelectionne is 0.
            if (IdSelectionne != 0) OuvreFiche(new Fiche_Telephone(IdSelectionne));
        }
        /// <summary>
        /// Deletes the selected row from the TELEPHONE table.
        /// </summary>
        protected override void Supprimer() => SupprimeLigne("TELEPHONE");
    }

    /// <summary>Renommer un appareil</summary>
    public class Fiche_Telephone : FicheSimple
    {
        readonly ZalriTix.Commun.ChampSaisie SAI_NOM;
        public Fiche_Telephone(long id) : base("Appareil autorisé", 440, 119, "Modif", id, 347, 39)
        {
            SAI_NOM = Saisie("Nom", 12, 45, 324, 29, 60, 80);
        }
        protected override bool Lit()
        {
            // Returns false when the row no longer exists. A NULL NOM is shown as an empty string.
            var l = Bdd.LitRecherchePremier("TELEPHONE", "IDTELEPHONE", Id);
            if (l == null) return false;
            SAI_NOM.Valeur = l["NOM"] is DBNull ? "" : l["NOM"].ToString().Trim();
            return true;
        }
        protected override bool Valide()
        {
            // An empty name is refused. Otherwise only NOM is updated, trimmed, on the row with
            // this Id.
            if (Obligatoire.Refuse(SAI_NOM, "Veuillez indiquer le nom de l'appareil.")) return false;
            Bdd.Modifie("TELEPHONE", new Dictionary<string, object>
            {
                ["NOM"] = SAI_NOM.Valeur.Trim(),
            }, "IDTELEPHONE", Id);
            return true;
        }
    }

    /// <summary>Le code à taper dans l'appli Android</summary>
    public class Fen_CodeAppairage : ZalriTix.Commun.FenetreTitre
    {
        /// <summary>
        /// Id of the TELEPHONE row created for this code. Verifie reads it every second.
        /// </summary>
        readonly long _id;
        readonly Label _etat;
        readonly Timer _minuterie;
        /// <summary>
        /// Deadline fixed at opening: the current time plus ProtocoleTelephone.DureeCodeMinutes.
        /// </summary>
        readonly DateTime _fin;

        /// <summary>
        /// The QR code is shown only when AppWeb.Allumee is true. The window is then 236 + 186 =
        /// 422 pixels high instead of 236.
        /// </summary>
        private static bool AvecQr => ZalriTix.Commun.AppWeb.Allumee;

        const int HauteurQr = 186;

        public Fen_CodeAppairage(long id, string code, List<string> adresses)
            : base("Appairer un appareil", 440, AvecQr ? 236 + HauteurQr : 236, true)
        {
            _id = id;
            _fin = DateTime.Now.AddMinutes(ProtocoleTelephone.DureeCodeMinutes);
            BoutonsTitre(false, false);
            Libelle("Sur l'appareil à autoriser, saisissez ce code :", 14, 44, 412, 22, ContentAlignment.MiddleCenter);
            // The same formatted text is used for the large label and for the QR content, so
            // typing the code or scanning it gives the same value.
            Libelle(ProtocoleTelephone.Affiche(code), 14, 70, 412, 44, ContentAlignment.MiddleCenter,
                new Font(Theme.Police.FontFamily, 24, FontStyle.Bold), Theme.Bordeaux);
            int y = 120;
            if (AvecQr)
            {
                // Le même code, à lire avec l'appareil photo du téléphone
                using (var qr = new QRCoder.QRCodeGenerator())
                using (var donnees = qr.CreateQrCode(ProtocoleTelephone.Affiche(code), QRCoder.QRCodeGenerator.ECCLevel.M))
                using (var png = new System.IO.MemoryStream(new QRCoder.PngByteQRCode(donnees).GetGraphic(6)))
                using (var image = Image.FromStream(png))
                    Controls.Add(new PictureBox
                    {
                        Image = new Bitmap(image), SizeMode = PictureBoxSizeMode.Zoom,     // bitmap autonome : le flux peut être libéré
                        Location = new Point((440 - HauteurQr) / 2, y), Size = new Size(HauteurQr, HauteurQr)
                    });
                // With the QR code shown, y goes from 120 to 310, which moves the text and button
                // rows below it.
                y += HauteurQr + 4;
            }
            Libelle("Valable " + ProtocoleTelephone.DureeCodeMinutes + " minutes, pour un seul appareil.", 14, y, 412, 20,
                ContentAlignment.MiddleCenter, null, Theme.Gris);
            // With no local address found, the message says the device will go through the relay
            // instead.
            Libelle(adresses.Count > 0 ? "Au bureau, le PC serveur est à l'adresse " + string.Join(", ", adresses) + "."
                                       : "Adresse du PC serveur sur le réseau introuvable : l'appareil passera par le relais.",
                14, y + 22, 412, 20, ContentAlignment.MiddleCenter, null, Theme.Gris);
            _etat = Libelle("", 14, y + 50, 412, 22, ContentAlignment.MiddleCenter);
            var fermer = new BoutonCampinGest { Text = "Fermer", Location = new Point(336, y + 80), Size = new Size(90, 28), Principal = true };
            fermer.Click += delegate { Close(); };
            Controls.Add(fermer);
            // Escape triggers the Close button.
            CancelButton = fermer;

            // L'état se relit chaque seconde : l'appareil appairé, ou le code expiré
            _minuterie = new Timer { Interval = 1000 };
            _minuterie.Tick += delegate { Verifie(); };
            Load += delegate { Verifie(); _minuterie.Start(); };
            FormClosed += delegate { _minuterie.Stop(); _minuterie.Dispose(); };
        }

        /// <summary>
        /// Decides the state in order. A non-blank CLE on the row means paired, then a passed
        /// deadline means expired; in both cases the timer stops. Otherwise it shows the time left.
        /// For example, 4 min 7 s left displays "reste 4:07". Exceptions are swallowed, so a failed
        /// read changes nothing and the next tick tries again.
        /// </summary>
        void Verifie()
        {
            try
            {
                var l = Bdd.LitRecherchePremier("TELEPHONE", "IDTELEPHONE", _id);
                bool appaire = l != null && !(l["CLE"] is DBNull) && l["CLE"].ToString().Trim() != "";
                if (appaire)
                {
                    _minuterie.Stop();
                    _etat.ForeColor = Color.FromArgb(46, 125, 50);
                    _etat.Text = "Appareil appairé : " + (l["NOM"] is DBNull ? "" : l["NOM"].ToString().Trim());
                    return;
                }
                if (DateTime.Now > _fin)
                {
                    _minuterie.Stop(); _etat.ForeColor = Theme.Bordeaux;
                    _etat.Text = "Code expiré. Fermez et recommencez.";
                    return;
                }
                var reste = _fin - DateTime.Now;
                _etat.Text = "En attente de l'appareil...   reste " + ((int)reste.TotalMinutes) + ":" + reste.Seconds.ToString("00");
            }
            catch (Exception) { }
        }
    }
}
