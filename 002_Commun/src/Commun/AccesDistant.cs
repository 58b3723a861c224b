/*
 * Connects a PC to a server PC's licence service and Firebird database either directly over the
 * local network or through an outbound-only relay. Pairing derives a key from a one-time code and
 * receives a PC identifier and key in return. AppaireCePC does this on the server PC and
 * RejointAvecCode on a remote PC. Both store identifier, key and relay identifier per folder in a
 * DPAPI-protected file. At start-up, Choisit prefers the local network; otherwise it checks the
 * relay and opens loopback listeners, and Cible redirects connection targets to them. Choisit sets
 * the shared static state that Cible, FluxDocuments and NomProgramme read, and Arrete clears it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ZalriTix.Commun
{
    /// <summary>
    /// Accès à distance permanent avec identifiant RELAIS. BELVIDEX. détient un relais public
    /// qui met en relation deux PC exclusivement sortants : ni le PC serveur ni
    /// le PC distant n'ouvrent de port entrant, donc aucune redirection de port nulle part.
    /// </summary>
    public static class AccesDistant
    {
        private const string NomFichier = "ACCESDISTANT.dat";
        /// <summary>
        /// When true, Choisit skips the local-network check and goes straight to the relay.
        /// </summary>
        public static bool ForcerRelais { get; } = false;
        private static int _portFirebirdServeur;
        private static TcpListener _porteFirebird;
        private static TcpListener _porteLicence;
        /// <summary>
        /// Captured by Choisit only after a relay check succeeds; Arrete leaves it in place, so
        /// FluxDocuments and NomProgramme depend on an earlier successful Choisit.
        /// </summary>
        private static (string Id, byte[] Cle, string IdRelais) _identite;
        /// <summary>
        /// True only between a successful relay setup in Choisit and the next Arrete.
        /// </summary>
        public static bool Actif { get; private set; }

        private static string Fichier(string dossier) => Path.Combine(Dossiers.Rep(dossier), NomFichier);

        /// <summary>Identifiant, clé et identifiant relais du PC serveur (DPAPI).</summary>
        public static (string Id, byte[] Cle, string IdRelais)? Identite(string dossier)
        {
            // Any failure while reading, unprotecting or parsing yields null, the same result as a
            // folder that was never paired.
            try
            {
                var f = Fichier(dossier);
                if (!File.Exists(f)) return null;
                var lignes = Encoding.UTF8.GetString(MotDePasseServeur.Dpapi(File.ReadAllBytes(f), false)).Split('\n');
                // The content must have at least three newline-separated lines, and the first two
                // must pass Hexa with 32 and 64 respectively.
                if (lignes.Length < 3 || !TunnelTelephone.Hexa(lignes[0], 32) || !TunnelTelephone.Hexa(lignes[1], 64)) return null;
                // The third line is the relay identifier, which may be empty when the server had
                // none to give.
                return (lignes[0], Convert.FromHexString(lignes[1]), lignes[2].Trim());
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Writes the same three-line layout that Identite parses back, passed through Dpapi with
        /// true before writing.
        /// </summary>
        private static void Enregistre(string dossier, string idTel, byte[] cle, string idRelais)
        {
            // Creates the folder's directory first so the write cannot fail on a folder that does
            // not exist yet.
            Directory.CreateDirectory(Dossiers.Rep(dossier));
            File.WriteAllBytes(Fichier(dossier),
                MotDePasseServeur.Dpapi(Encoding.UTF8.GetBytes(idTel + "\n" + Convert.ToHexString(cle) + "\n" + idRelais), true));
        }

        // === SERVEUR : autorise ce PC (appariement par code) et obtient l'identifiant relais ===
        public static string AppaireCePC()
        {
            // The server-side pairing talks to the licence service on Parametres.Serveur directly,
            // without the relay.
            var hote = Parametres.Serveur;
            var (_, code) = Telephones.CreeCode();
            var idTel = ProtocoleTelephone.NouvelAlea();
            var nC = ProtocoleTelephone.NouvelAlea();
            var cleA = ProtocoleTelephone.CleAppairage(code, nC);
            var mEncodee = ProtocoleTelephone.NomVersReseau("PC " + Environment.MachineName);
            // The proof covers the name decoded back from its network form, not the raw machine
            // name.
            var pA = ProtocoleTelephone.Preuve(cleA, idTel, ProtocoleTelephone.NomDepuisReseau(mEncodee));
            var reponse = Demande(hote, ServiceLicence.Port, "TELRALOR-TEL-APPAIRE " + idTel + " " + nC + " " + mEncodee + " " + pA);
            // An empty reply, meaning no line came back, is treated the same as an explicit REFUS.
            if (reponse == "" || reponse == "REFUS")
                throw new InvalidOperationException("Le PC serveur a refusé l'autorisation de ce PC."
                    + System.Environment.NewLine + System.Environment.NewLine
                    + "Vérifiez que le service « SelviViaProjetLicence » tourne sur le PC serveur.");
            // The reply is encrypted with the pairing key; its first line is the new key in
            // hexadecimal.
            var cleHexa = ProtocoleTelephone.Dechiffre(cleA, reponse).Split('\n')[0];
            var cle = Convert.FromHexString(cleHexa);
            // aussitôt après l'appariement, on récupère l'identifiant relais de ce dossier
            var idRel = DemandeIdRelais(hote, idTel, cle);
            // Saved under the current folder even when idRel is empty, so a later Choisit on the
            // local network can fill the relay identifier in.
            Enregistre(Globales.gsNomBase, idTel, cle, idRel);
            if (idRel == "")
                return "Ce PC est autorisé, mais l'accès à distance n'est pas encore coché pour ce dossier."
                    + System.Environment.NewLine + System.Environment.NewLine
                    + "Cochez « Accès à distance » ici, puis ouvrez une fois le dossier au bureau sur ce PC : il recevra alors l'adresse du relais.";
            return "Ce PC est autorisé à se connecter à distance à ce dossier."
                + System.Environment.NewLine + System.Environment.NewLine
                + "Hors du bureau (hôtel, 4G...), il passera tout seul par le relais d'BELVIDEX. à l'ouverture du dossier.";
        }

        // === PC POUR ACCÈS AU DOSSIER : code communiqué par le bureau, puis relais inter-PC ===
        public static string RejointAvecCode(string code)
        {
            // The remote PC never reaches the server directly; every exchange goes through the
            // relay.
            var idTel = ProtocoleTelephone.NouvelAlea();
            var nC = ProtocoleTelephone.NouvelAlea();
            var cleT = ProtocoleTelephone.CleAppairage(code, nC);
            // établit la paire côté relais, avec le PC serveur
            var mEncodee = ProtocoleTelephone.NomVersReseau("PC " + Environment.MachineName);
            var pT = ProtocoleTelephone.Preuve(cleT, idTel, ProtocoleTelephone.NomDepuisReseau(mEncodee));
            string idRelais, cleHexa, nom, adresseServeur;
            using (var tcp = new TcpClient())
            {
                // Allows ten seconds to connect, then twenty seconds per read and ten per write.
                if (!tcp.ConnectAsync(TunnelTelephone.Relais.Hote, TunnelTelephone.Relais.Port).Wait(10000))
                    throw new InvalidOperationException("Impossible de joindre le relais d'BELVIDEX. Vérifiez la connexion Internet de ce PC.");
                tcp.ReceiveTimeout = 20000; tcp.SendTimeout = 10000;
                var s = tcp.GetStream();
                // The relay receives only EmpreinteCode of the code and must answer with exactly
                // two tokens, "OK" followed by the relay identifier.
                TunnelTelephone.EcritLigne(s, "APPAIRE " + ProtocoleTelephone.EmpreinteCode(code));
                var reponseRelais = TunnelTelephone.LitLigne(s).Trim().Split(' ');
                if (reponseRelais.Length != 2 || reponseRelais[0] != "OK")
                    throw new InvalidOperationException("Code inconnu ou expiré." + System.Environment.NewLine
                        + System.Environment.NewLine + "Vérifiez le code (il ne sert qu'une fois et n'est valable que 5 minutes),"
                        + " ou demandez-en un nouveau au bureau. L'accès à distance doit aussi être activé sur le PC serveur.");
                idRelais = reponseRelais[1];
                // Sends the same pairing line as AppaireCePC, on this relay connection instead of
                // the local network.
                TunnelTelephone.EcritLigne(s, "TELRALOR-TEL-APPAIRE " + idTel + " " + nC + " " + mEncodee + " " + pT);
                var reponse = TunnelTelephone.LitLigne(s).Trim();
                if (reponse == "NONDISTANT")
                    throw new InvalidOperationException("Ce dossier n'est pas ouvert à l'accès à distance."
                        + "\n\n"
                        + "Demandez à votre bureau de l'activer sur le PC (menu Paramétrage, Accès à distance), puis ressaisissez le même code.");
                if (reponse == "" || reponse == "REFUS")
                    throw new InvalidOperationException("Le PC serveur a refusé ce code. Demandez-en un nouveau au bureau.");
                // Decrypted lines are key, folder name and server address; a missing name or
                // address becomes empty.
                var rep = ProtocoleTelephone.Dechiffre(cleT, reponse).Split('\n');
                cleHexa = rep[0];
                nom = rep.Length > 1 ? rep[1].Trim() : "";
                adresseServeur = rep.Length > 2 ? rep[2].Trim() : "";
            }
            // Checked after the relay socket is closed, so nothing is saved when the reply lacks a
            // folder name.
            if (nom == "") throw new InvalidOperationException("Réponse incomplète du PC serveur.");
            var cle = Convert.FromHexString(cleHexa);
            // demande au PC serveur, par le relais, le chemin de la base
            var nFB = ProtocoleTelephone.NouvelAlea();
            // A second exchange, now through an encrypted tunnel keyed with the received key. The
            // reply is decrypted with CleConnexion of that key and the fresh nonce nFB.
            var reponseFB = DemandeParRelais(idRelais, idTel, cle, "TELRALOR-TEL-MDP " + idTel + " " + nFB);
            if (reponseFB == "" || reponseFB == "INCONNU")
                throw new InvalidOperationException("Le PC serveur ne reconnaît pas ce PC.");
            var inFB = ProtocoleTelephone.Dechiffre(ProtocoleTelephone.CleConnexion(cle, nFB), reponseFB).Split('\n');
            // The third decrypted line is the database path; when empty,
            // Dossiers.BaseSurServeur(nom) is used instead.
            var adresse = inFB.Length > 2 ? inFB[2].Trim() : "";
            var nomLocal = nom;
            var n = 2;
            while (Dossiers.Existe(nomLocal)) nomLocal = nom + " " + n++;
            Dossiers.Cree(nomLocal, "CS");
            Globales.gsAdresseServeur = adresseServeur != "" ? adresseServeur : "localhost";
            // The Firebird port is fixed here rather than taken from the server's reply.
            Globales.gnPort = 3110;
            Globales.gsCheminBaseServeur = adresse != "" ? adresse : Dossiers.BaseSurServeur(nom);
            Dossiers.EnregistreConnexionClientServeur(nomLocal);
            // Stored under the local folder name so that Choisit finds this identity when the
            // folder is opened.
            Enregistre(nomLocal, idTel, cle, idRelais);
            return nomLocal;
        }

        /// <summary>Envoie une ligne au service de licence du PC serveur par le relais, derrière une paire de sockets locale, et rend la réponse.</summary>
        private static string DemandeParRelais(string idRelais, string idTel, byte[] cle, string ligne)
        {
            var (tuyau, flux, cleEnvoi, cleReception) = TunnelTelephone.OuvreDepuisTelephone(idRelais, idTel, cle, 'L');
            // The bridge thread carries traffic between the tunnel stream and one end of a local
            // socket pair, encrypting and decrypting with the two keys. The other end is used here
            // for plain text.
            var (local, tunnel) = TunnelTelephone.PaireLocale();
            var pont = new Thread(() => TunnelTelephone.Relie(flux, new NetworkStream(local, true), cleEnvoi, cleReception)) { IsBackground = true };
            pont.Start();
            try
            {
                tunnel.ReceiveTimeout = 20000;
                using var s = new NetworkStream(tunnel, true);
                var d = Encoding.UTF8.GetBytes(ligne + "\n");
                s.Write(d, 0, d.Length);
                return TunnelTelephone.LitLigne(s).Trim();
            }
            finally
            {
                // Waits up to two seconds for the bridge, then disposes the tunnel whether or not
                // the bridge has ended.
                pont.Join(2000);
                tuyau.Dispose();
            }
        }

        /// <summary>Redemande l'identifiant relais au PC serveur (chaîne vide s'il n'en donne pas).</summary>
        private static string DemandeIdRelais(string hote, string idTel, byte[] cle, int port = ServiceLicence.Port)
        {
            // Each request uses a fresh nonce, which also keys the decryption of the reply.
            var nM = ProtocoleTelephone.NouvelAlea();
            var reponse = Demande(hote, port, "TELRALOR-TEL-MDP " + idTel + " " + nM);
            if (reponse == "" || reponse == "INCONNU") return "";
            var inf = ProtocoleTelephone.Dechiffre(ProtocoleTelephone.CleConnexion(cle, nM), reponse).Split('\n');
            // The relay identifier is the fifth line; a shorter reply gives an empty string.
            return inf.Length >= 5 ? inf[4].Trim() : "";
        }

        /// <summary>Demande directe sur le réseau local du PC serveur (à ses ports habituels).</summary>
        private static string Demande(string hote, int port, string ligne, int delai = 5000)
        {
            using var tcp = new TcpClient();
            // Fails with IOException if the connection is not made within delai, five seconds by
            // default.
            if (!tcp.ConnectAsync(hote, port).Wait(delai))
                throw new System.IO.IOException("Le service de licence du PC serveur ne répond pas.");
            tcp.ReceiveTimeout = 15000; tcp.SendTimeout = 15000;
            using var s = tcp.GetStream();
            var d = Encoding.UTF8.GetBytes(ligne + "\n");
            s.Write(d, 0, d.Length);
            return TunnelTelephone.LitLigne(s).Trim();
        }

        // === START en mode CLIENT/SERVEUR ===
        private static string _serveur = "";

        /// <summary>Réseau local d'abord : s'il est joignable, il prime et l'on met l'identifiant relais à jour.</summary>
        public static void Choisit(string dossier, string serveur, int portFirebird)
        {
            // Stops any earlier listeners first, so they are closed even when this call returns
            // early.
            Arrete();
            var idn = Identite(dossier);
            if (idn == null) return; // ancien dossier jamais appairé : rien à faire
            var idTel = idn.Value.Id; var cle = idn.Value.Cle; var idRelais = idn.Value.IdRelais;
            // A reply on the licence port within 1.5 s keeps the folder on the direct connection.
            // In that case Actif stays false and the saved relay identifier is refreshed,
            // rewritten only when it changed.
            if (!ForcerRelais && Joignable(serveur, ServiceLicence.Port, 1500))
            {
                try
                {
                    var nouveau = DemandeIdRelais(serveur, idTel, cle);
                    if (nouveau != idRelais) Enregistre(dossier, idTel, cle, nouveau);
                }
                catch (Exception) { }
                return;
            }
            if (idRelais == "")
                return; // ni réseau, ni relais : connexion normale, l'erreur Firebird parlera d'elle-même
            try
            {
                // Opens a licence tunnel and disposes it at once, only to prove that relay and
                // server answer before anything is redirected.
                var (tuyau, _, _, _) = TunnelTelephone.OuvreDepuisTelephone(idRelais, idTel, cle, 'L');
                tuyau.Dispose();
            }
            catch (Exception e)
            {
                Outils.Info("Le PC serveur n'est pas joignable sur le réseau, ni à distance par Internet."
                    + Environment.NewLine + Environment.NewLine + e.Message);
                return;
            }
            // Identity and server must be set before Porte, which copies _identite into its accept
            // loop; Actif is set last, once both listeners exist.
            _identite = (idTel, cle, idRelais);
            _serveur = serveur; _portFirebirdServeur = portFirebird;
            _porteFirebird = Porte('F');
            _porteLicence = Porte('L');
            Actif = true;
        }

        private static bool Joignable(string hote, int port, int delai)
        {
            try
            {
                using var t = new TcpClient();
                return t.ConnectAsync(hote, port).Wait(delai) && t.Connected;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Clearing Actif first makes Cible stop redirecting. Stopping each listener makes its
        /// AcceptSocket throw, which ends the accept loop in Porte.
        /// </summary>
        public static void Arrete()
        {
            Actif = false;
            try { _porteFirebird?.Stop(); } catch (Exception) { }
            try { _porteLicence?.Stop(); } catch (Exception) { }
            _porteLicence = null; _porteFirebird = null;
        }

        /// <summary>Réécrit la cible (ports Licence et Firebird du serveur) vers les ports locaux où arrivent les tunnels.</summary>
        public static (string Hote, int Port) Cible(string hote, int port)
        {
            if (!Actif || !string.Equals(hote?.Trim(), _serveur?.Trim(), StringComparison.OrdinalIgnoreCase))
                return (hote, port);
            if (port == ServiceLicence.Port && _porteLicence != null)
                return ("127.0.0.1", ((IPEndPoint)_porteLicence.LocalEndpoint).Port);
            if (port == _portFirebirdServeur && _porteFirebird != null)
                return ("127.0.0.1", ((IPEndPoint)_porteFirebird.LocalEndpoint).Port);
            return (hote, port);
        }

        /// <summary>Flux vers les documents du PC serveur, par un tunnel ouvert dans la foulée.</summary>
        public static Stream FluxDocuments()
        {
            // The background thread owns the tunnel and disposes it when the bridge ends; the
            // caller owns the returned stream. Here the roles of the two socket ends are the
            // reverse of those in DemandeParRelais.
            var (tuyau, flux, cleEnvoi, cleReception) = TunnelTelephone.OuvreDepuisTelephone(_identite.IdRelais, _identite.Id, _identite.Cle, 'D');
            var (local, tunnel) = TunnelTelephone.PaireLocale();
            new Thread(() => { using (tuyau) TunnelTelephone.Relie(flux, new NetworkStream(tunnel, true), cleEnvoi, cleReception); })
            { IsBackground = true, Name = "AccesDistantDocuments" }.Start();
            return new NetworkStream(local, true);
        }

        /// <summary>Nom de programme de la connexion Firebird en accès à distance.</summary>
        public static string NomProgramme => Actif ? "ELMEFEN-ANDROID-" + _identite.Id : null;

        /// <summary>
        /// Listens on loopback port 0 so the OS chooses a free port, which Cible later reads from
        /// LocalEndpoint.
        /// </summary>
        private static TcpListener Porte(char cible)
        {
            var ecoute = new TcpListener(IPAddress.Loopback, 0);
            ecoute.Start();
            // The identity is copied once, so each accepted connection uses the identity that was
            // current when the listener started.
            var identite = _identite;
            new Thread(() =>
            {
                while (true)
                {
                    Socket s;
                    try { s = ecoute.AcceptSocket(); }
                    catch (Exception) { break; }
                    // Each accepted socket gets its own thread and, in Relie, its own tunnel.
                    new Thread(() => Relie(s, cible, identite)) { IsBackground = true, Name = "AccesDistant" }.Start();
                }
            })
            { IsBackground = true, Name = "AccesDistantPorte" }.Start();
            return ecoute;
        }

        /// <summary>
        /// Opens a tunnel toward the given target per connection. On success the NetworkStream owns
        /// the socket; on any failure the socket is disposed here instead.
        /// </summary>
        private static void Relie(Socket s, char cible, (string Id, byte[] Cle, string IdRelais) identite)
        {
            try
            {
                s.NoDelay = true;
                var (tuyau, flux, cleEnvoi, cleReception) = TunnelTelephone.OuvreDepuisTelephone(identite.IdRelais, identite.Id, identite.Cle, cible);
                using (tuyau)
                    TunnelTelephone.Relie(flux, new NetworkStream(s, true), cleEnvoi, cleReception);
            }
            catch (Exception) { try { s.Dispose(); } catch (Exception) { } }
        }
    }
}
