/*
 * Keeps an outbound WebSocket control link to a relay and retries 10 seconds after any failure or
 * end of that link. A valid OUVRE message from the relay starts a separate data WebSocket on its
 * own task, which either answers one pairing request or runs a device session. While the link is
 * up, a background loop polls every 3 seconds for pending codes and sends their fingerprints as
 * ATTEND messages, at most once a minute per fingerprint. Every socket is recorded in one shared
 * concurrent set, so cancelling the stop token aborts them all at once. Relais caps message sizes
 * and time-limits sends and closes, and Journal writes timestamped log lines one at a time through
 * a replaceable output.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PasserellePwa;

/// <summary>
/// Passerelle de SoftyGest Projet 2. Tourne sur le PC serveur pour qu'un téléphone (PWA) puisse y lire
/// et y renseigner les projets.
///
/// Reliée au relais par une liaison sortante ; le relais ne sert qu'à transporter les messages.
/// Une liaison coupée est refaite après 10 secondes.
/// </summary>
public static class Passerelle
{
    /// <summary>Relais public de SoftyGest Projet.</summary>
    public const string AdresseRelaisParDefaut = "wss://203.0.113.7:8443";

    /// <summary>
    /// Holds every open socket, control and data alike, and CoupeTout reads only the keys. It is
    /// concurrent because data tasks add and remove entries while CoupeTout may be enumerating
    /// them.
    /// </summary>
    private static readonly ConcurrentDictionary<WebSocket, byte> Ouvertes = new();

    /// <summary>Dit quels dossiers sont servis par ce PC.</summary>
    public static string Presentation()
    {
        StringBuilder sb = new();
        // The warning is only reported and nothing is stopped, so the gateway still runs when this
        // check fails.
        if (!ServeurLocal.Pret) sb.AppendLine("ATTENTION : ce PC n'est pas le serveur de SoftyGest Projet (mot de passe du serveur Firebird introuvable).");
        List<string> dossiers = ServeurLocal.Dossiers();
        sb.AppendLine(dossiers.Count == 0
            ? "ATTENTION : aucun dossier client/serveur dont ce PC est le serveur."
            : $"Dossiers client/serveur de ce PC : {string.Join(", ", dossiers)}.");
        // Identite may create the identity file the first time it is called.
        sb.Append($"Identifiant de la passerelle : {Identite()}");
        return sb.ToString();
    }

    /// <summary>Programme principal. Ne rend la main qu'à l'arrêt demandé.</summary>
    public static async Task TourneAsync(string relais, CancellationToken arret)
    {
        // Read once per run, so every reconnection presents the same id to the relay.
        string id = Identite();
        bool connecte = false;
        using CancellationTokenRegistration coupe = arret.Register(CoupeTout);

        while (!arret.IsCancellationRequested)
        {
            ClientWebSocket? ws = null;
            try
            {
                ws = new ClientWebSocket();
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                Ouvertes[ws] = 0;            // enregistrée avant Connect pour pouvoir l'abandonner

                using (CancellationTokenSource delai = CancellationTokenSource.CreateLinkedTokenSource(arret))
                {
                    // Gives the connection 15 seconds. The source is linked to the stop token, so
                    // stopping also cancels a connection attempt.
                    delai.CancelAfter(TimeSpan.FromSeconds(15));
                    await ws.ConnectAsync(new Uri($"{relais}/ws/pc?id={id}"), delai.Token);
                }

                // The relay must answer exactly "OK <id>". A closed socket or a reply over 200
                // bytes gives null and fails the same way.
                string? ok = await Relais.LitTexteAsync(ws, 200);
                if (ok != $"OK {id}") throw new IOException("Réponse inattendue du relais.");
                Journal.Ecrit($"Connectée au relais ({relais}).");
                connecte = true;

                // The read loop in ControleAsync only ends by throwing, so control always reaches
                // the catch and the finally.
                await ControleAsync(ws, relais, arret);
            }
            catch (Exception e)
            {
                // Aborts caused by a stop end the loop without writing a log line.
                if (arret.IsCancellationRequested) break;
                if (connecte) Journal.Ecrit($"Liaison avec le relais coupée : {e.Message}");
                else Journal.Ecrit($"Relais injoignable ({e.Message}). Nouvel essai dans 10 secondes.");
                connecte = false;
            }
            finally
            {
                if (ws is not null)
                {
                    Ouvertes.TryRemove(ws, out _);
                    ws.Dispose();
                }
            }

            // Both a lost link and a failed attempt wait 10 seconds. A stop during this wait
            // leaves the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(10), arret); }
            catch (OperationCanceledException) { break; }
        }

        // Also aborts any data connections that are still open.
        CoupeTout();
        Journal.Ecrit("Passerelle arrêtée.");
    }

    private static void CoupeTout()
    {
        foreach (WebSocket ws in Ouvertes.Keys)
        {
            // Exceptions are swallowed so that one failing socket does not stop the others from
            // being aborted.
            try { ws.Abort(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Tant que la liaison avec le relais vit. Le relais demande l'ouverture d'une liaison de données (OUVRE) ;
    /// les codes en attente sur ce PC lui sont signalés (ATTEND).
    /// </summary>
    private static async Task ControleAsync(ClientWebSocket ws, string relais, CancellationToken arretGeneral)
    {
        using CancellationTokenSource arret = CancellationTokenSource.CreateLinkedTokenSource(arretGeneral);
        SemaphoreSlim ecriture = new(1, 1);          // une seule écriture à la fois sur la connexion

        async Task AvisAttenteAsync()
        {
            Dictionary<string, DateTime> deja = [];  // empreinte -> dernier avis, pour n'avertir que toutes les minutes
            while (!arret.IsCancellationRequested)
            {
                try
                {
                    foreach (string code in ServeurLocal.CodesEnAttente())
                    {
                        string empreinte = ZalriTix.Commun.ProtocoleTelephone.EmpreinteCode(code);
                        // Example: a fingerprint is sent at 10:00:00 and skipped at 10:00:30.
                        // Because of the 3-second poll, it is sent again at about 10:01:01.
                        if (deja.TryGetValue(empreinte, out DateTime quand) && DateTime.UtcNow - quand < TimeSpan.FromMinutes(1)) continue;
                        deja[empreinte] = DateTime.UtcNow;
                        // Waits on the linked token, so ending the link releases a blocked writer.
                        await ecriture.WaitAsync(arret.Token);
                        try { await Relais.EnvoieAsync(ws, $"ATTEND {empreinte}"); } finally { ecriture.Release(); }
                    }
                }
                catch (Exception) when (!arret.IsCancellationRequested) { }
                try { await Task.Delay(TimeSpan.FromSeconds(3), arret.Token); } catch (OperationCanceledException) { }
            }
        }

        // Runs alongside the read loop below and shares the socket with it. Writes go through the
        // semaphore.
        Task avisAttente = Task.Run(AvisAttenteAsync);
        try
        {
            while (true)
            {
                // A message over 200 bytes or a close gives null, which ends the link.
                string? message = await Relais.LitTexteAsync(ws, 200);
                if (message is null) throw new IOException("fermée par le relais");
                string[] m = message.Split(' ');
                // Example: "OUVRE <32 hex digits> APPAIRAGE LIEU=bureau" gives appairage true and
                // lieu "bureau". Malformed tokens and any other message are ignored without a
                // reply.
                if (m.Length >= 2 && m[0] == "OUVRE" && m[1].Length == 32 && m[1].All(Uri.IsHexDigit))
                {
                    // Sur sa propre tâche, pour ne pas geler la lecture du contrôle.
                    bool appairage = m.Skip(2).Contains("APPAIRAGE");
                    // Substring(5) removes "LIEU=". Without it the location is an empty string.
                    // Because the message is split on spaces, a location cannot contain one.
                    string lieu = m.Skip(2).FirstOrDefault(x => x.StartsWith("LIEU="))?.Substring(5) ?? "";
                    // Not awaited. ConnexionAsync catches and logs its own exceptions.
                    _ = Task.Run(() => ConnexionAsync(relais, m[1], appairage, lieu));
                }
            }
        }
        finally
        {
            // Stops the notification loop. Awaiting it ensures nothing is still writing when
            // TourneAsync disposes the socket.
            arret.Cancel();
            try { await avisAttente; } catch (Exception) { }
        }
    }

    private static async Task ConnexionAsync(string relais, string jeton, bool appairage, string lieu)
    {
        using ClientWebSocket ws = new();
        // Registered so that a stop aborts it. The 10-second connect timeout below is not tied to
        // the stop token.
        Ouvertes[ws] = 0;
        try
        {
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            using (CancellationTokenSource delai = new(TimeSpan.FromSeconds(10)))
                await ws.ConnectAsync(new Uri($"{relais}/ws/donnees?jeton={jeton}"), delai.Token);

            if (appairage)
            {
                // Any other first message returns without a reply, and the socket is then
                // disposed.
                string? demande = await Relais.LitTexteAsync(ws, 1000);
                if (demande?.StartsWith("TELRALOR-TEL-APPAIRE ") == true)
                {
                    // The answer is sent unchanged. Only "REFUS" is logged as a refusal.
                    string reponse = ServeurLocal.Demande(demande);
                    await Relais.EnvoieAsync(ws, reponse);
                    Journal.Ecrit(reponse == "REFUS" ? "Appairage refusé (code faux ou expiré)." : "Appairage d'un navigateur fait.");
                    await Relais.FermeAsync(ws);
                }
                return;
            }

            Journal.Ecrit("Navigateur : demande de connexion reçue.");
            using (var session = new SessionAppareil(ws, lieu))
                await session.DerouleAsync();
            await Relais.FermeAsync(ws);
        }
        catch (Exception e)
        {
            Journal.Ecrit($"Connexion d'un navigateur interrompue : {e.GetType().Name} : {e.Message}");
        }
        finally
        {
            // Runs before the using declaration disposes the socket.
            Ouvertes.TryRemove(ws, out _);
        }
    }

    private static string Identite()
    {
        // CommonApplicationData is shared by all users, so every account on the machine gets the
        // same identity.
        string dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SOFTYGESTPWA");
        string chemin = Path.Combine(dossier, "passerelle-SOFTYGESTPROJET2.id");
        try
        {
            string actuel = File.Exists(chemin) ? File.ReadAllText(chemin).Trim() : "";
            // Accepts only 32 hex digits and upper-cases them to match the format produced by
            // ToHexString. Read errors fall through to a new identity.
            if (actuel.Length == 32 && actuel.All(Uri.IsHexDigit)) return actuel.ToUpperInvariant();
        }
        catch (Exception) { }

        // 16 random bytes become 32 upper-case hex characters. The write is outside the try, so a
        // write failure reaches the caller.
        string nouveau = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        Directory.CreateDirectory(dossier);
        File.WriteAllText(chemin, nouveau);
        return nouveau;
    }
}

/// <summary>Lecture et envoi des messages texte sur une WebSocket.</summary>
public static class Relais
{
    /// <summary>Lit un message texte complet. Rend null si la connexion se ferme ou dépasse <paramref name="maxi"/> octets.</summary>
    public static async Task<string?> LitTexteAsync(WebSocket ws, int maxi)
    {
        byte[] tampon = new byte[16 * 1024];
        using MemoryStream message = new();
        WebSocketReceiveResult r;
        do
        {
            // No token is passed here, so only a close or an Abort (as in CoupeTout) ends a
            // pending read.
            try { r = await ws.ReceiveAsync(tampon, CancellationToken.None); }
            catch (WebSocketException) { return null; }
            catch (OperationCanceledException) { return null; }
            if (r.MessageType == WebSocketMessageType.Close) return null;
            message.Write(tampon, 0, r.Count);
            // Checked after each fragment. With maxi 200, a 200-byte message passes and a 201-byte
            // one gives null.
            if (message.Length > maxi) return null;
        } while (!r.EndOfMessage);
        return Encoding.UTF8.GetString(message.ToArray());
    }

    public static async Task EnvoieAsync(WebSocket ws, string texte)
    {
        using CancellationTokenSource delai = new(TimeSpan.FromSeconds(30));
        // Sent as a single final frame. If 30 seconds pass first, the send is cancelled and
        // throws.
        await ws.SendAsync(Encoding.UTF8.GetBytes(texte), WebSocketMessageType.Text, true, delai.Token);
    }

    public static async Task FermeAsync(WebSocket ws)
    {
        try
        {
            using CancellationTokenSource delai = new(TimeSpan.FromSeconds(5));
            // Closes only an open socket, and ignores any error because closing here is
            // best-effort.
            if (ws.State == WebSocketState.Open) await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", delai.Token);
        }
        catch (Exception) { }
    }
}

/// <summary>Journal court.</summary>
public static class Journal
{
    private static readonly object Verrou = new();
    /// <summary>
    /// Public and replaceable. It writes to the console by default.
    /// </summary>
    public static Action<string> Sortie = Console.WriteLine;

    public static void Ecrit(string texte)
    {
        lock (Verrou)
        {
            // The lock keeps lines from concurrent tasks apart. Errors from Sortie are swallowed,
            // so logging never fails the caller.
            try { Sortie($"{DateTime.Now:dd/MM HH:mm:ss}  {texte}"); } catch (Exception) { }
        }
    }
}
