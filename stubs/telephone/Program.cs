// Stand-in : l'application web des téléphones (PWA ; ses pages ne sont pas dans ce dépôt). Ce client d'exemple fait
// la part du téléphone auprès de la passerelle (PasserellePwa), par le relais : appairage avec le code affiché par le
// logiciel, connexion, identification du collaborateur (ou son premier mot de passe s'il n'en a pas), lecture des
// projets et des postes connectés ; pour une étape : avancement (%), commentaire, document joint (envoyé par morceaux
// puis relu), document supprimé, son détail et ses documents ; enfin la déconnexion.
// Usage : mono telephone.exe <relais> <code d'appairage | -> <collaborateur> <mot de passe>
//           [<n° d'étape> [<pourcent | -> [<commentaire | -> [<fichier à joindre | -> [<n° de document à supprimer>]]]]]
//   ex. mono telephone.exe ws://127.0.0.1:8443 ABCD-EFGH-JKLM "Marie Dubois" D 12 50
//       mono telephone.exe ws://127.0.0.1:8443 - "Marie Dubois" D 12 - "Carrelage posé" photo.jpg
//       mono telephone.exe ws://127.0.0.1:8443 - "Marie Dubois" D 12 - - - 7
// L'appareil appairé (identifiant, clé, passerelle) est gardé dans telephone.txt, du dossier courant ; « - » à la place
// du code le reprend, ailleurs il passe l'argument.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using PasserellePwa;
using ZalriTix.Commun;

if (args.Length < 4)
{
    Console.WriteLine("Usage : telephone.exe <relais> <code d'appairage | -> <collaborateur> <mot de passe>"
        + " [<n° d'étape> [<pourcent | -> [<commentaire | -> [<fichier à joindre | -> [<n° de document à supprimer>]]]]]");
    return 2;
}
string relais = args[0].TrimEnd('/'), fichier = "telephone.txt";
string? Arg(int i) => args.Length > i && args[i] != "-" ? args[i] : null;

async Task<ClientWebSocket> Ouvre(string chemin)
{
    ClientWebSocket ws = new();
    await ws.ConnectAsync(new Uri(relais + chemin), CancellationToken.None);
    return ws;
}

// Appairage : le relais mène au PC qui attend ce code ; la clé de l'appareil revient chiffrée par la clé d'échange.
if (args[1] != "-")
{
    string code = ProtocoleTelephone.Normalise(args[1]);
    string idTel = ProtocoleTelephone.NouvelAlea(), alea = ProtocoleTelephone.NouvelAlea();
    string nom = ProtocoleTelephone.NomVersReseau("Pixel d'essai");
    byte[] echange = ProtocoleTelephone.CleAppairage(code, alea);
    using ClientWebSocket ws = await Ouvre("/ws/appaire?empreinte=" + ProtocoleTelephone.EmpreinteCode(code));
    string ok = await Relais.LitTexteAsync(ws, 200) ?? "";
    if (!ok.StartsWith("OK ")) { Console.WriteLine("Appairage : aucun PC n'attend ce code (" + ok + ")."); return 1; }
    await Relais.EnvoieAsync(ws, ProtocoleTelephone.EnteteAppairage + " " + idTel + " " + alea + " " + nom + " "
        + ProtocoleTelephone.Preuve(echange, idTel, ProtocoleTelephone.NomDepuisReseau(nom)));
    string reponse = await Relais.LitTexteAsync(ws, 4000) ?? "";
    if (!reponse.Contains('|')) { Console.WriteLine("Appairage refusé : " + reponse); return 1; }
    string[] cle = ProtocoleTelephone.Dechiffre(echange, reponse).Split('\n');
    File.WriteAllLines(fichier, [idTel, cle[0], ok.Substring(3)]);
    Console.WriteLine("Appairé au dossier « " + cle[1] + " ».");
}

string[] appareil = File.ReadAllLines(fichier);
using ClientWebSocket session = await Ouvre("/ws/tel?pc=" + appareil[2]);
string etat = await Relais.LitTexteAsync(session, 200) ?? "";
if (etat != "OK") { Console.WriteLine("La passerelle ne répond pas (" + etat + ")."); return 1; }
string aleaCnx = ProtocoleTelephone.NouvelAlea();
byte[] k = ProtocoleTelephone.CleConnexion(Convert.FromHexString(appareil[1]), aleaCnx);
await Relais.EnvoieAsync(session, "BONJOUR " + appareil[0] + " " + aleaCnx);
long n = 0;
async Task<JsonObject> Lit()
{
    string brut = await Relais.LitTexteAsync(session, 12 * 1024 * 1024) ?? "";
    if (brut == "INCONNU") throw new InvalidOperationException("Cet appareil n'est pas appairé à un dossier du PC serveur.");
    JsonObject r = (JsonObject)JsonNode.Parse(ProtocoleTelephone.Dechiffre(k, brut))!;
    if (r["ok"]?.GetValue<bool>() != true) throw new InvalidOperationException(r["message"]?.GetValue<string>() ?? "refusé");
    if (r["absente"] != null) throw new InvalidOperationException("Cette étape n'existe plus.");
    return r;
}
async Task<JsonObject> Demande(JsonObject d)
{
    d["n"] = ++n;
    await Relais.EnvoieAsync(session, ProtocoleTelephone.Chiffre(k, d.ToJsonString()));
    return await Lit();
}
try
{
    Console.WriteLine("Connecté au dossier « " + (await Lit())["dossier"] + " ».");
    JsonNode? qui = (await Demande(new() { ["op"] = "collaborateurs" }))["liste"]!.AsArray()
        .FirstOrDefault(c => string.Equals(c!["nom"]!.GetValue<string>(), args[2], StringComparison.CurrentCultureIgnoreCase));
    if (qui == null) throw new InvalidOperationException("Collaborateur inconnu : " + args[2]);
    // Sans mot de passe, le collaborateur choisit le premier (creemdp) au lieu de se connecter (login).
    bool premier = !qui["mdp"]!.GetValue<bool>();
    JsonObject moi = await Demande(new() { ["op"] = premier ? "creemdp" : "login", ["id"] = qui["id"]!.GetValue<long>(), ["empreinte"] = args[3] == "" ? "" : Demarrage.EmpreinteMotDePasse(args[3]) });
    Console.WriteLine((premier ? "Premier mot de passe enregistré ; identifié : " : "Identifié : ") + moi["nom"]);
    JsonObject contexte = await Demande(new() { ["op"] = "contexte" });
    foreach (JsonNode? p in contexte["projets"]!.AsArray())
    {
        Console.WriteLine($"Projet « {p!["nom"]} » : fin {p["fin"]}, {p["pourcent"]} %, {p["nbConflits"]} conflit(s)");
        foreach (JsonNode? e in contexte["lignes"]![p["id"]!.ToString()]!.AsArray())
            Console.WriteLine($"  {e!["id"],5}  {new string(' ', 2 * e["niveau"]!.GetValue<int>())}{e["nom"]} : fin {e["fin"]}, {e["pourcent"]} %"
                + (e["sienne"]!.GetValue<bool>() ? " (à moi)" : "") + (e["conflit"]!.GetValue<string>() != "" ? "  CONFLIT " + e["conflit"] : ""));
    }
    JsonObject postes = await Demande(new() { ["op"] = "postes" });
    Console.WriteLine($"Postes connectés : {postes["licences"]}" + (postes["demo"]!.GetValue<bool>() ? " (démo)" : $" sur {postes["maxi"]} licence(s)"));
    foreach (JsonNode? p in postes["liste"]!.AsArray()) Console.WriteLine("  " + p!["libelle"]);
    if (Arg(4) is string numero)
    {
        long id = long.Parse(numero);
        long idProjet = contexte["lignes"]!.AsObject().SelectMany(p => p.Value!.AsArray())
            .FirstOrDefault(e => e!["id"]!.GetValue<long>() == id)?["idProjet"]!.GetValue<long>() ?? 0;
        if (Arg(5) is string pourcent)
        {
            await Demande(new() { ["op"] = "pourcent", ["id"] = id, ["pourcent"] = int.Parse(pourcent) });
            Console.WriteLine("Étape " + id + " : " + pourcent + " % fait.");
        }
        if (Arg(6) is string texte) await Demande(new() { ["op"] = "commente", ["id"] = id, ["texte"] = texte });
        if (Arg(7) is string chemin)
        {
            // Envoi : nom, taille et empreinte SHA-256 d'abord, puis le contenu en base64 par morceaux ; relu de même
            // (la passerelle rend 1 Mo au plus par doclit, et lit 12 Mo au plus par demande chiffrée).
            const int Morceau = 256 * 1024;
            byte[] contenu = File.ReadAllBytes(chemin);
            await Demande(new() { ["op"] = "docenvoi", ["idEtape"] = id, ["nom"] = Path.GetFileName(chemin), ["taille"] = contenu.Length,
                ["empreinte"] = Convert.ToHexString(SHA256.HashData(contenu)) });
            for (int i = 0; i < contenu.Length; i += Morceau)
                await Demande(new() { ["op"] = "docmorceau", ["contenu"] = Convert.ToBase64String(contenu, i, Math.Min(Morceau, contenu.Length - i)) });
            long idDoc = (await Demande(new() { ["op"] = "docfin" }))["id"]!.GetValue<long>();
            JsonObject info = await Demande(new() { ["op"] = "docinfo", ["id"] = idDoc });
            using MemoryStream relu = new();
            while (relu.Length < info["taille"]!.GetValue<long>())
                relu.Write(Convert.FromBase64String((await Demande(new() { ["op"] = "doclit", ["id"] = idDoc, ["debut"] = relu.Length, ["longueur"] = Morceau }))["contenu"]!.GetValue<string>()));
            Console.WriteLine($"Document {idDoc} « {info["nom"]} » joint en {(contenu.Length + Morceau - 1) / Morceau} morceau(x), relu : {relu.Length} octets, "
                + (Convert.ToHexString(SHA256.HashData(relu.ToArray())) == info["empreinte"]!.GetValue<string>() ? "empreinte identique." : "EMPREINTE DIFFÉRENTE."));
        }
        if (Arg(8) is string doc)
        {
            await Demande(new() { ["op"] = "docsupprime", ["id"] = long.Parse(doc) });
            Console.WriteLine("Document " + doc + " supprimé.");
        }
        JsonObject etape = await Demande(new() { ["op"] = "etape", ["id"] = id, ["idProjet"] = idProjet });
        Console.WriteLine($"Étape {id} : {etape["nbDocs"]} document(s), commentaire « {etape["commentaire"]} »");
        foreach (JsonNode? d in (await Demande(new() { ["op"] = "docs", ["idProjet"] = idProjet, ["idEtape"] = id }))["liste"]!.AsArray())
            Console.WriteLine($"  {d!["id"],5}  {d["nom"]} ({d["taille"]} octets, {(d["deLEtape"]!.GetValue<bool>() ? "de l'étape" : "du projet")}), ajouté le {d["ajout"]} par {d["ajoutPar"]}");
    }
    await Demande(new() { ["op"] = "deconnecte" });
    Console.WriteLine("Déconnecté.");
    await Relais.FermeAsync(session);
    return 0;
}
catch (InvalidOperationException e)
{
    Console.WriteLine(e.Message);
    return 1;
}
