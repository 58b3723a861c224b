// Stand-in : le relais Internet d'BELVIDEX. (203.0.113.7 ; TCP 443 pour le logiciel, wss 8443 pour la passerelle
// de l'application web des téléphones). Il met en relation deux connexions sortantes et recopie les octets (ou les
// messages WebSocket) sans les lire. Ici en clair (ws://), sur l'adresse donnée au lancement.
//
// TCP : « PC <spki> [clé] [TEST] » -> DEFI / SIGNE -> « OK id fin » | « REFUS motif », puis la liaison de contrôle
// (PING/PONG, ATTEND <empreinte>, le relais envoie « OUVRE <jeton> [APPAIRAGE] ») ; « DONNEES <jeton> » (le PC
// ouvre le canal demandé) ; côté appareil « TEL <id> » -> OK | ABSENT, et « APPAIRE <empreinte> » -> OK id | INCONNU.
// WebSocket : /ws/pc?id= (passerelle : OK id, ATTEND, OUVRE <jeton> [APPAIRAGE] [LIEU=BUREAU]), /ws/donnees?jeton=,
// et côté téléphone /ws/tel?pc= -> OK | ABSENT, /ws/appaire?empreinte= -> OK id | INCONNU.
//
// La clé d'accès distant (CleDistance) est un achat : ce relais refuse toute clé (non payée). Seul l'appel
// AccepteCle, fait par un test, en rend une valable.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RelaisBelvidex;

public sealed class ServeurRelais : IDisposable
{
    private readonly TcpListener _tcp, _ws;
    private volatile bool _arret;
    private readonly object _verrou = new();
    private readonly Dictionary<string, (string Fin, string Pc)> _cles = new();          // clé -> fin (aaaammjj), PC lié
    private readonly Dictionary<string, Controle> _pcs = new();                          // "T" ou "W" + identifiant
    private readonly Dictionary<string, (Controle Pc, DateTime Fin)> _attentes = new();  // "T" ou "W" + empreinte du code
    private readonly ConcurrentDictionary<string, TaskCompletionSource<object>> _jetons = new();

    /// <summary>Intervalle des PING sur la liaison de contrôle d'un PC.</summary>
    public TimeSpan Ping { get; set; } = TimeSpan.FromSeconds(30);

    public ServeurRelais(IPAddress adresse, int portTcp, int portWs)
    {
        _tcp = new TcpListener(adresse, portTcp);
        _ws = new TcpListener(adresse, portWs);
    }

    public int PortTcp => ((IPEndPoint)_tcp.LocalEndpoint).Port;
    public int PortWs => ((IPEndPoint)_ws.LocalEndpoint).Port;

    public void Demarre()
    {
        _tcp.Start();
        _ws.Start();
        Ecoute(_tcp, ServiceTcp);
        Ecoute(_ws, ServiceWs);
    }

    /// <summary>
    /// Rend valable une clé d'accès distant jusqu'à fin (aaaammjj). Réservé aux tests : rien d'autre ne l'appelle.
    /// Une fin passée retire le PC relié par cette clé, comme à la fin du contrat.
    /// </summary>
    public void AccepteCle(string cle, string fin)
    {
        Controle? retire = null;
        string refus;
        lock (_verrou)
        {
            string pc = _cles.TryGetValue(cle, out (string Fin, string Pc) k) ? k.Pc : "";
            _cles[cle] = (fin, pc);
            refus = Refus(cle, pc, out _);
            if (refus != "" && pc != "") _pcs.TryGetValue("T" + pc, out retire);
        }
        if (retire == null) return;
        try { retire.Ecrit("REFUS " + refus); } catch (Exception) { }
        retire.Ferme();
    }

    public void Dispose()
    {
        _arret = true;
        _tcp.Stop();
        _ws.Stop();
        lock (_verrou)
            foreach (Controle c in _pcs.Values.ToList()) c.Ferme();
    }

    private void Ecoute(TcpListener ecoute, Action<TcpClient> service)
    {
        new Thread(() =>
        {
            while (!_arret)
            {
                TcpClient c;
                try { c = ecoute.AcceptTcpClient(); }
                catch (Exception) { break; }
                new Thread(() => service(c)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true, Name = "RelaisEcoute" }.Start();
    }

    private static void Journal(string texte) => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + "  " + texte);

    private static string Alea() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    // ================= TCP : le logiciel (PC serveur, PC portables) =================

    private void ServiceTcp(TcpClient c)
    {
        bool garde = false;
        try
        {
            c.NoDelay = true;
            c.ReceiveTimeout = 30000;
            NetworkStream s = c.GetStream();
            string[] l = LitLigne(s).Trim().Split(' ');
            if (l[0] == "PC" && l.Length >= 2) ConnexionPc(c, s, l);
            else if (l[0] == "DONNEES" && l.Length == 2)
            {
                if (_jetons.TryRemove(l[1], out TaskCompletionSource<object>? t)) garde = t.TrySetResult(c);
            }
            else if (l[0] == "TEL" && l.Length == 2) AppareilTcp(c, s, "T" + l[1], null);
            else if (l[0] == "APPAIRE" && l.Length == 2) AppareilTcp(c, s, null, "T" + l[1]);
        }
        catch (Exception) { }
        finally
        {
            if (!garde) c.Dispose();
        }
    }

    private void ConnexionPc(TcpClient c, NetworkStream s, string[] l)
    {
        byte[] spki = Convert.FromBase64String(l[1]);
        ECDsa cle = new ECDsaOpenSsl();
        cle.ImportSubjectPublicKeyInfo(spki, out _);
        string id = Convert.ToHexString(SHA256.HashData(spki), 0, 16);
        bool essai = l[l.Length - 1] == "TEST";
        string cleAcces = l.Length >= 3 && l[2] != "TEST" ? l[2] : "";
        string defi = Alea();
        EcritLigne(s, "DEFI " + defi);
        string[] r = LitLigne(s).Trim().Split(' ');
        if (r.Length != 2 || r[0] != "SIGNE"
            || !cle.VerifyData(Encoding.ASCII.GetBytes("RELAIS-O2C|" + defi), Convert.FromBase64String(r[1]), HashAlgorithmName.SHA256))
        {
            EcritLigne(s, "REFUS SIGNATURE");
            return;
        }
        string fin, refus;
        lock (_verrou)
        {
            refus = Refus(cleAcces, id, out fin);
            if (refus == "" && !essai) _cles[cleAcces] = (fin, id);   // la clé est désormais celle de ce PC
        }
        if (refus != "")
        {
            Journal("PC " + id.Substring(0, 8) + " refusé : " + refus);
            EcritLigne(s, "REFUS " + refus);
            return;
        }
        EcritLigne(s, "OK " + id + " " + fin);
        if (essai) return;

        Controle ctl = new("T" + id, id, ((IPEndPoint)c.Client.RemoteEndPoint).Address, ligne => EcritLigne(s, ligne), c.Dispose);
        Enregistre(ctl);
        Timer ping = new(_ => { try { ctl.Ecrit("PING"); } catch (Exception) { ctl.Ferme(); } }, null, Ping, Ping);
        try
        {
            c.ReceiveTimeout = 0;
            while (!_arret)
            {
                string m = LitLigne(s).Trim();
                if (m == "") break;
                string[] b = m.Split(' ');
                if (b[0] == "ATTEND" && b.Length == 2)
                    lock (_verrou) _attentes["T" + b[1]] = (ctl, DateTime.Now.AddMinutes(5));
            }
        }
        finally
        {
            ping.Dispose();
            Retire(ctl);
        }
    }

    private string Refus(string cle, string id, out string fin)
    {
        fin = "";
        if (cle == "") return "CLE_ABSENTE";
        if (!_cles.TryGetValue(cle, out (string Fin, string Pc) k)) return "CLE_INCONNUE";
        fin = k.Fin;
        if (string.CompareOrdinal(k.Fin, DateTime.Today.ToString("yyyyMMdd")) < 0) return "CLE_EXPIREE " + k.Fin;
        if (k.Pc != "" && k.Pc != id) return "AUTRE_PC";
        return "";
    }

    private void AppareilTcp(TcpClient c, NetworkStream s, string? pc, string? empreinte)
    {
        Controle? ctl = Cherche(pc, empreinte);
        if (ctl == null)
        {
            EcritLigne(s, empreinte != null ? "INCONNU" : "ABSENT");
            return;
        }
        if (Ouvre(ctl, empreinte != null ? " APPAIRAGE" : "") is not TcpClient donnees)
        {
            EcritLigne(s, empreinte != null ? "INCONNU" : "ABSENT");
            return;
        }
        using (donnees)
        {
            EcritLigne(s, empreinte != null ? "OK " + ctl.Id : "OK");
            c.ReceiveTimeout = 0;
            donnees.ReceiveTimeout = 0;
            donnees.NoDelay = true;
            Thread t = new(() => Copie(c, donnees)) { IsBackground = true };
            t.Start();
            Copie(donnees, c);
            t.Join();
        }
    }

    /// <summary>Recopie un sens ; à la fin, la fin est transmise à l'autre bout.</summary>
    private static void Copie(TcpClient de, TcpClient vers)
    {
        byte[] tampon = new byte[16 * 1024];
        try
        {
            NetworkStream e = de.GetStream(), s = vers.GetStream();
            int n;
            while ((n = e.Read(tampon, 0, tampon.Length)) > 0) s.Write(tampon, 0, n);
        }
        catch (Exception) { }
        try { vers.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { }
    }

    // ================= Commun : PC connectés, codes en attente, canaux =================

    private void Enregistre(Controle ctl)
    {
        lock (_verrou)
        {
            if (_pcs.TryGetValue(ctl.Cle, out Controle? ancien)) ancien.Ferme();
            _pcs[ctl.Cle] = ctl;
        }
        Journal("PC " + ctl.Id.Substring(0, Math.Min(8, ctl.Id.Length)) + " relié (" + (ctl.Cle[0] == 'T' ? "logiciel" : "passerelle") + ").");
    }

    private void Retire(Controle ctl)
    {
        ctl.Fermee = true;
        lock (_verrou)
            if (_pcs.TryGetValue(ctl.Cle, out Controle? c) && c == ctl) _pcs.Remove(ctl.Cle);
    }

    /// <summary>Le PC nommé, ou celui qui attend ce code (le code ne sert qu'une fois).</summary>
    private Controle? Cherche(string? pc, string? empreinte)
    {
        lock (_verrou)
        {
            if (pc != null) return _pcs.TryGetValue(pc, out Controle? c) ? c : null;
            bool trouve = _attentes.TryGetValue(empreinte!, out (Controle Pc, DateTime Fin) a);
            _attentes.Remove(empreinte!);
            return trouve && a.Fin > DateTime.Now && !a.Pc.Fermee ? a.Pc : null;
        }
    }

    /// <summary>Demande au PC d'ouvrir un canal et attend qu'il arrive (10 s au plus).</summary>
    private object? Ouvre(Controle pc, string suite)
    {
        string jeton = Alea();
        TaskCompletionSource<object> t = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _jetons[jeton] = t;
        try { pc.Ecrit("OUVRE " + jeton + suite); }
        catch (Exception) { }
        bool arrive = t.Task.Wait(10000);
        _jetons.TryRemove(jeton, out _);
        return arrive ? t.Task.Result : null;
    }

    private sealed class Controle
    {
        private readonly Action<string> _ecrit;
        private readonly Action _ferme;
        public Controle(string cle, string id, IPAddress ip, Action<string> ecrit, Action ferme)
        {
            Cle = cle; Id = id; Ip = ip; _ecrit = ecrit; _ferme = ferme;
        }
        public string Cle { get; }
        public string Id { get; }
        public IPAddress Ip { get; }
        public volatile bool Fermee;
        public void Ecrit(string ligne) { lock (this) _ecrit(ligne); }
        public void Ferme() { Fermee = true; try { _ferme(); } catch (Exception) { } }
    }

    // ================= WebSocket : la passerelle de l'application web et les téléphones =================

    private void ServiceWs(TcpClient c)
    {
        bool garde = false;
        try
        {
            c.NoDelay = true;
            c.ReceiveTimeout = 30000;
            NetworkStream s = c.GetStream();
            string[] requete = LitLigne(s).Split(' ');
            string cleWs = "", ligne;
            while ((ligne = LitLigne(s)) != "")
                if (ligne.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                    cleWs = ligne.Substring(18).Trim();
            if (requete.Length < 2 || requete[0] != "GET" || cleWs == "")
            {
                Ecrit(s, "HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return;
            }
            Uri u = new("http://relais" + requete[1]);
            Dictionary<string, string> q = u.Query.TrimStart('?').Split(['&'], StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(['='], 2)).ToDictionary(p => p[0], p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "");
            string accepte = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(cleWs + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            Ecrit(s, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accepte + "\r\n\r\n");
            c.ReceiveTimeout = 0;
            Ws ws = new(c, s);
            string V(string nom) => q.TryGetValue(nom, out string? v) ? v : "";
            switch (u.AbsolutePath)
            {
                case "/ws/pc" when V("id") != "": Passerelle(ws, V("id")); break;
                case "/ws/donnees":
                    if (_jetons.TryRemove(V("jeton"), out TaskCompletionSource<object>? t)) garde = t.TrySetResult(ws);
                    break;
                case "/ws/tel": Telephone(ws, "W" + V("pc"), null); break;
                case "/ws/appaire": Telephone(ws, null, "W" + V("empreinte")); break;
            }
        }
        catch (Exception) { }
        finally
        {
            if (!garde) c.Dispose();
        }
    }

    private void Passerelle(Ws ws, string id)
    {
        Controle ctl = new("W" + id, id, ws.Ip, ws.Texte, ws.Ferme);
        ws.Texte("OK " + id);
        Enregistre(ctl);
        try
        {
            while (!_arret)
            {
                (int Op, bool Fin, byte[] Donnees)? m = ws.Lit();
                if (m == null || m.Value.Op == 8) break;
                if (m.Value.Op == 9) { ws.Ecrit(10, m.Value.Donnees); continue; }
                string[] b = Encoding.UTF8.GetString(m.Value.Donnees).Trim().Split(' ');
                if (m.Value.Op == 1 && b[0] == "ATTEND" && b.Length == 2)
                    lock (_verrou) _attentes["W" + b[1]] = (ctl, DateTime.Now.AddMinutes(5));
            }
        }
        finally { Retire(ctl); }
    }

    private void Telephone(Ws tel, string? pc, string? empreinte)
    {
        Controle? ctl = Cherche(pc, empreinte);
        // Même adresse publique que la passerelle : le téléphone est au bureau.
        string lieu = ctl != null && empreinte == null && ctl.Ip.Equals(tel.Ip) ? " LIEU=BUREAU" : "";
        if (ctl == null || Ouvre(ctl, empreinte != null ? " APPAIRAGE" : lieu) is not Ws donnees)
        {
            tel.Texte(empreinte != null ? "INCONNU" : "ABSENT");
            tel.Ecrit(8, []);
            return;
        }
        using (donnees)
        {
            tel.Texte(empreinte != null ? "OK " + ctl.Id : "OK");
            Thread t = new(() => Transmet(tel, donnees)) { IsBackground = true };
            t.Start();
            Transmet(donnees, tel);
            t.Join(5000);
        }
    }

    /// <summary>Transmet les messages d'un bout à l'autre, jusqu'à la fermeture de l'un d'eux.</summary>
    private static void Transmet(Ws de, Ws vers)
    {
        try
        {
            while (true)
            {
                (int Op, bool Fin, byte[] Donnees)? m = de.Lit();
                if (m == null) break;
                if (m.Value.Op == 9) { de.Ecrit(10, m.Value.Donnees); continue; }
                if (m.Value.Op == 10) continue;
                vers.Ecrit(m.Value.Op, m.Value.Donnees, m.Value.Fin);
                if (m.Value.Op == 8) return;
            }
            vers.Ecrit(8, []);
        }
        catch (Exception) { try { vers.Ecrit(8, []); } catch (Exception) { } }
    }

    /// <summary>Une connexion WebSocket, côté serveur (trames reçues masquées, envoyées en clair).</summary>
    private sealed class Ws : IDisposable
    {
        private readonly TcpClient _c;
        private readonly Stream _s;
        public Ws(TcpClient c, Stream s) { _c = c; _s = s; Ip = ((IPEndPoint)c.Client.RemoteEndPoint).Address; }
        public IPAddress Ip { get; }

        public (int Op, bool Fin, byte[] Donnees)? Lit()
        {
            byte[] e = new byte[2];
            if (!LitTout(_s, e)) return null;
            long l = e[1] & 0x7F;
            if (l >= 126)
            {
                byte[] x = new byte[l == 126 ? 2 : 8];
                if (!LitTout(_s, x)) return null;
                l = 0;
                foreach (byte b in x) l = (l << 8) | b;
            }
            if (l > 16 * 1024 * 1024) return null;
            // A frame whose mask bit is clear is read as it stands here. RFC 6455 has a server
            // close the connection on an unmasked client frame. The three reserved bits of the
            // first byte are never checked either, where the RFC fails the connection on a nonzero
            // value that no negotiated extension defines.
            byte[] masque = new byte[(e[1] & 0x80) != 0 ? 4 : 0], d = new byte[l];
            if (!LitTout(_s, masque) || !LitTout(_s, d)) return null;
            for (int i = 0; i < d.Length && masque.Length == 4; i++) d[i] ^= masque[i % 4];
            return (e[0] & 0x0F, (e[0] & 0x80) != 0, d);
        }

        public void Ecrit(int op, byte[] d, bool fin = true)
        {
            using MemoryStream m = new();
            m.WriteByte((byte)((fin ? 0x80 : 0) | op));
            if (d.Length < 126) m.WriteByte((byte)d.Length);
            else if (d.Length <= 0xFFFF) { m.WriteByte(126); m.WriteByte((byte)(d.Length >> 8)); m.WriteByte((byte)d.Length); }
            else { m.WriteByte(127); for (int i = 7; i >= 0; i--) m.WriteByte((byte)((long)d.Length >> (8 * i))); }
            m.Write(d, 0, d.Length);
            lock (this) _s.Write(m.ToArray(), 0, (int)m.Length);
        }

        public void Texte(string t) => Ecrit(1, Encoding.UTF8.GetBytes(t));
        public void Ferme() => _c.Dispose();
        public void Dispose() => _c.Dispose();
    }

    // ================= Lignes =================

    private static void Ecrit(Stream s, string texte)
    {
        byte[] d = Encoding.UTF8.GetBytes(texte);
        s.Write(d, 0, d.Length);
    }

    private static void EcritLigne(Stream s, string ligne) => Ecrit(s, ligne + "\n");

    /// <summary>Une ligne, lue octet par octet ("" à la fin du flux).</summary>
    private static string LitLigne(Stream s)
    {
        using MemoryStream m = new();
        int b;
        while ((b = s.ReadByte()) >= 0 && b != '\n')
        {
            if (m.Length > 64 * 1024) throw new IOException("ligne trop longue");
            m.WriteByte((byte)b);
        }
        return Encoding.UTF8.GetString(m.ToArray()).TrimEnd('\r');
    }

    private static bool LitTout(Stream s, byte[] tampon)
    {
        int lu = 0;
        while (lu < tampon.Length)
        {
            int n = s.Read(tampon, lu, tampon.Length - lu);
            if (n <= 0) return false;
            lu += n;
        }
        return true;
    }
}
