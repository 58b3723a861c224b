/*
 * Shows a fixed French explanation of remote access through a relay, meant for the client's
 * network administrator, in a read-only text box with buttons to copy the text and to close the
 * window. The static Texte property is the single source of the wording. Both the text box and the
 * clipboard take it after each "\n" is turned into Environment.NewLine, so what is shown and what
 * is pasted stay identical. Closing works through the button, the Escape key (CancelButton) or
 * Enter and Space once focus has moved to that button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>Explication de l'accès distant par relais, destinée à l'informaticien client.</summary>
    public class FEN_TIPSACCESDISTANT : FenetreTitre
    {
        public FEN_TIPSACCESDISTANT()
            : base("Besoin d'un accès distant ? Accès distant sécurisé par relais", 1024, 700, true)
        {
            // CenterParent places the window over its owner when it is opened with
            // ShowDialog(owner).
            StartPosition = FormStartPosition.CenterParent;
            BoutonsTitre(false, false);

            // A Windows multiline TextBox breaks lines only on "\r\n", so a bare "\n" would not
            // start a new line. Texte holds no "\r", which means the Replace never doubles a line
            // break.
            TextBox corps = new TextBox { Text = Texte.Replace("\n", Environment.NewLine) };
            corps.Multiline = true;
            // With ReadOnly, the text can still be selected and copied by hand but not edited.
            corps.ReadOnly = true;
            corps.BorderStyle = BorderStyle.None;
            // A read-only TextBox otherwise takes the grey control background, so white is set
            // again to keep it looking like a page.
            corps.BackColor = Color.White;
            // The box starts below the title strip and stops above the buttons. Its right edge is
            // at 14 + 996 = 1010, leaving the same 14-pixel margin on a 1024-wide window. Its
            // bottom is at 44 + 604 = 648, just above the buttons at 656.
            corps.Location = new Point(14, 44);
            corps.Size = new Size(996, 604);
            corps.Font = Theme.Police;
            // The text is taller than 604 pixels, so the box needs a vertical scroll bar.
            corps.ScrollBars = ScrollBars.Vertical;
            // Tabbing skips the text box, so the keyboard moves only between the two buttons.
            corps.TabStop = false;
            Controls.Add(corps);

            // Buttons are right-aligned on the text's edge: 774 + 136 = 910, then a 10-pixel gap,
            // and "Fermer" spans 920 to 920 + 90 = 1010.
            BoutonCampinGest copier = new BoutonCampinGest { Text = "Copier le texte", Location = new Point(774, 656), Size = new Size(136, 28) };
            copier.Click += (s, x) =>
            {
                // Clipboard.SetText can throw when another process holds the clipboard. Every
                // exception is caught and turned into a retry message, so a failed copy never
                // closes the window or reaches the caller.
                try
                {
                    // The same conversion as the text box is applied here, so the pasted e-mail
                    // keeps the line breaks on Windows.
                    Clipboard.SetText(Texte.Replace("\n", Environment.NewLine));
                    Outils.Info("Le texte est copié." + Environment.NewLine + Environment.NewLine
                              + "Vous pouvez le coller dans un e-mail (Ctrl + V).");
                }
                catch (Exception)
                {
                    Outils.Info("Impossible de copier le texte pour le moment. Réessayez.");
                }
            };
            Controls.Add(copier);

            // Principal is the flag Fen_VueIntervenants uses to highlight a button, so "Fermer" is
            // drawn as the main action.
            BoutonCampinGest fermer = new BoutonCampinGest { Text = "Fermer", Location = new Point(920, 656), Size = new Size(90, 28), Principal = true };
            fermer.Click += (s, x) => Close();
            Controls.Add(fermer);
            // As CancelButton, "Fermer" is clicked by the Escape key, which runs the same Close
            // handler.
            CancelButton = fermer;
            // Focus moves to "Fermer" only after the window is displayed, because focusing earlier
            // does not stick. This keeps the caret out of the text box, and Enter or Space then
            // closes the window.
            Shown += (s, x) => fermer.Focus();
        }

        /// <summary>
        /// Texte is a concatenation of literals with "\n" line separators only, and both users
        /// above convert them. Sections are numbered 1 to 8. Any change here shows in both the
        /// window and the copied e-mail.
        /// </summary>
        private static string Texte => ""
            + "ACCÈS DISTANT SÉCURISÉ PAR RELAIS (TÉLÉPHONES ANDROID ET PC PORTABLES) - SoftyGest Projet®\n"
            + "Fonctionnement et sécurité, à l'attention de la personne qui gère le réseau.\n"
            + "\n"
            + "En bref : vos données restent chez vous, sur votre PC serveur. Vos téléphones et vos PC portables"
            + " s'y connectent de partout, par une liaison cryptée de bout en bout. Rien à installer ni à régler"
            + " sur votre box. Ce n'est ni du SaaS, ni du « cloud » : rien n'est stocké en dehors de chez vous.\n"
            + "\n"
            + "1) À QUOI ÇA SERT\n"
            + "Au bureau, les téléphones Android et les PC se connectent directement au PC serveur par le réseau local."
            + " L'accès à distance leur permet de se connecter aussi hors du bureau (4G, Wi-Fi d'un hôtel...), par Internet,"
            + " sans VPN et sans aucun réglage sur la box ou le routeur. Le basculement est automatique : rien à choisir.\n"
            + "Sur un PC portable à distance, le logiciel est un peu moins réactif qu'au bureau (chaque échange"
            + " avec la base passe par Internet).\n"
            + "Les données restent sur le PC serveur du client : rien n'est stocké chez BELVIDEX.\n"
            + "\n"
            + "2) PRINCIPE : UN RELAIS (TUNNEL INVERSÉ)\n"
            + "   Téléphone ou PC portable  --->  Relais BELVIDEX. (203.0.113.7, port 443)  <---  PC serveur\n"
            + "Le PC serveur ouvre LUI-MÊME une connexion SORTANTE vers le relais et la garde ouverte (elle est"
            + " rétablie toute seule après une coupure). Quand un téléphone ou un PC hors du bureau se présente au relais, le relais demande au PC serveur d'ouvrir une connexion sortante de plus, puis il recopie les octets"
            + " entre les deux, sans pouvoir les lire.\n"
            + "Aucune connexion n'entre jamais sur le réseau du client.\n"
            + "\n"
            + "3) CE QU'IL FAUT SUR LE RÉSEAU DU CLIENT\n"
            + "- Aucun port entrant, aucune redirection de port, aucun VPN.\n"
            + "- Le PC serveur doit pouvoir sortir en TCP vers 203.0.113.7 sur le port 443 (connexion directe, sans proxy).\n"
            + "- IMPORTANT : sur le port 443, ce flux N'EST PAS du HTTPS standard (le cryptage est fait par le logiciel lui-même). Un pare-feu qui inspecte le HTTPS (déchiffrement SSL/TLS) ou qui filtre les protocoles sur le port 443 peut le bloquer : il faut alors autoriser l'adresse 203.0.113.7 pour le PC serveur, sans inspection.\n"
            + "- Le PC serveur doit rester allumé et relié à Internet pendant les heures d'utilisation (mise en veille désactivée).\n"
            + "- La connexion est tenue par le service Windows « SoftyGestProjetLicence » (installé avec le PC serveur, démarrage automatique). Rien ne passe par les écrans du logiciel.\n"
            + "\n"
            + "4) SÉCURITÉ\n"
            + "- Appairage : chaque téléphone est autorisé une fois depuis le PC (Paramétrage > Accès à distance), avec un code à usage unique valable 5 minutes. Le téléphone reçoit alors sa propre clé secrète (256 bits), gardée dans le coffre-fort d'Android. Un PC portable s'autorise de la même façon, au bureau (bouton « Autoriser ce PC à distance ») : sa clé est gardée cryptée par Windows sur ce PC. Aucun secret commun n'est livré dans l'application.\n"
            + "- Cryptage de bout en bout entre l'appareil (téléphone ou PC) et le PC serveur : AES-256-GCM, une clé par sens, nouvelle à chaque connexion (tirée de la clé du téléphone et de nombres au hasard des deux côtés). Toute donnée modifiée, rejouée ou déplacée en route coupe la connexion.\n"
            + "- Authentification mutuelle : l'appareil et le PC serveur se prouvent qu'ils connaissent la clé du téléphone, sans jamais la transmettre.\n"
            + "- Le relais ne connaît aucune clé : il ne peut ni lire les données, ni se faire passer pour l'appareil ou pour le PC serveur.\n"
            + "- Le PC serveur prouve son identité au relais par une signature (ECDSA P-256) : personne ne peut prendre sa place.\n"
            + "- Accès limité : à distance, un appareil n'atteint QUE la base de données SoftyGest Projet et le service de licence de ce PC (ports locaux 3110 et 3115). Jamais Windows, les fichiers, les partages ou le reste du réseau.\n"
            + "- Un appareil inconnu, ou appairé à un dossier où l'accès à distance n'est pas coché, est refusé avant d'atteindre la base.\n"
            + "- Chaque téléphone ou PC connecté compte comme un poste dans les licences flottantes.\n"
            + "\n"
            + "5) LE RELAIS BELVIDEX.\n"
            + "- Serveur privé virtuel hébergé en France (Hostinger), administré par BELVIDEX.\n"
            + "- Programme lancé sous un utilisateur sans droits, seuls les ports 22 (administration) et 443 ouverts, mises à jour de sécurité automatiques.\n"
            + "- Journal : identifiant du PC serveur, adresses IP, heures, durées et volumes des connexions. Jamais le contenu (il est crypté).\n"
            + "\n"
            + "6) ACTIVER, ARRÊTER, RETIRER UN APPAREIL\n"
            + "- Activer : Paramétrage > Accès à distance, case « Accès à distance » (réglage propre à chaque dossier). L'appareil doit ensuite se connecter une fois au bureau pour recevoir l'adresse du PC serveur sur le relais.\n"
            + "- PC portable : au bureau, dossier ouvert, Paramétrage > Accès à distance, bouton « Autoriser ce PC à distance ». Il apparaît alors dans la liste comme « PC » suivi de son nom.\n"
            + "- Arrêter : décocher la case. La liaison avec le relais et les appareils connectés à distance sont coupés immédiatement.\n"
            + "- Retirer un appareil (perdu, volé, salarié parti) : le supprimer de la liste. Il est refusé dès sa connexion suivante (au plus tard quand il quitte l'application).\n"
            + "\n"
            + "7) AU BUREAU\n"
            + "Au bureau, le téléphone (Wi-Fi) ou le PC se connecte d'abord directement au PC serveur, sur les"
            + " ports TCP 3110 (base de données) et 3115 (service de licence). Les règles du pare-feu Windows sont créées par l'installation du PC serveur."
            + " L'appareil et le PC serveur doivent être sur le même réseau local. Si le PC serveur n'est pas joignable directement, l'appareil passe par le relais.\n"
            + "\n"
            + "8) DÉPANNAGE : LE VOYANT DE LA FENÊTRE DES TÉLÉPHONES\n"
            + "- Vert « active » : le PC serveur est relié au relais, les appareils peuvent se connecter à distance.\n"
            + "- Orange « connexion en cours » : le PC essaie de joindre le relais (nouvel essai toutes les "
            + "5 secondes à 1 minute). S'il reste orange : vérifier"
            + " l'accès Internet du PC serveur et la sortie TCP vers 203.0.113.7:443 (point 3).\n"
            + "- Rouge « impossible » : le message indique la cause.\n"
            + "- Rouge « service de licence injoignable » : le service « SoftyGestProjetLicence » est arrêté sur le PC serveur, ou ce PC n'arrive pas à le joindre.\n"
            + "- Gris « désactivé » : la case n'est pas cochée.\n"
            + "Sur le téléphone, l'onglet Plus indique « Connexion : au bureau (Wi-Fi) » ou « à distance (par Internet) ». Sur un PC, la barre du bas indique « (à distance, par Internet) » après « Mode Client/Serveur ».";
    }
}
