// Stand-in : l'application web des téléphones (PWA ; ses pages ne sont pas dans ce dépôt). Ce client d'exemple fait
// la part du téléphone auprès de la passerelle (PasserellePwa), par le relais : appairage avec le code affiché par le
// logiciel, connexion, identification du collaborateur, lecture des projets, avancement (%) d'une étape.
// Usage : mono telephone.exe <relais> <code d'appairage | -> <collaborateur> <mot de passe> [<n° d'étape> <pourcent>]
//   ex. mono telephone.exe ws://127.0.0.1:8443 ABCD-EFGH-JKLM "Marie Dubois" D 12 50
// L'appareil appairé (identifiant, clé, passerelle) est gardé dans telephone.txt, du dossier courant ; « - » le reprend.
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using PasserellePwa;
using ZalriTix.Commun;

if (args.Length < 4)
{
    Console.WriteLine("Usage : telephone.exe <relais> <code d'appairage | -> <collaborateur> <mot de passe> [<n° d'étape> <pourcent>]");
    return 2;
}
string relais = args[0].TrimEnd('/'), fichier = "telephone.txt";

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
    await Demande(new() { ["op"] = "login", ["id"] = qui["id"]!.GetValue<long>(), ["empreinte"] = Demarrage.EmpreinteMotDePasse(args[3]) });
    JsonObject contexte = await Demande(new() { ["op"] = "contexte" });
    foreach (JsonNode? p in contexte["projets"]!.AsArray())
    {
        Console.WriteLine($"Projet « {p!["nom"]} » : fin {p["fin"]}, {p["pourcent"]} %, {p["nbConflits"]} conflit(s)");
        foreach (JsonNode? e in contexte["lignes"]![p["id"]!.ToString()]!.AsArray())
            Console.WriteLine($"  {e!["id"],5}  {new string(' ', 2 * e["niveau"]!.GetValue<int>())}{e["nom"]} : fin {e["fin"]}, {e["pourcent"]} %"
                + (e["sienne"]!.GetValue<bool>() ? " (à moi)" : "") + (e["conflit"]!.GetValue<string>() != "" ? "  CONFLIT " + e["conflit"] : ""));
    }
    if (args.Length >= 6)
    {
        await Demande(new() { ["op"] = "pourcent", ["id"] = long.Parse(args[4]), ["pourcent"] = int.Parse(args[5]) });
        Console.WriteLine("Étape " + args[4] + " : " + args[5] + " % fait.");
    }
    await Relais.FermeAsync(session);
    return 0;
}
catch (InvalidOperationException e)
{
    Console.WriteLine(e.Message);
    return 1;
}
