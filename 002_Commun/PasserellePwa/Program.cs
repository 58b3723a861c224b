// Démarrage de la passerelle (Passerelle.TourneAsync) : sur le PC serveur, jusqu'à Ctrl+C.
// Usage : PasserellePwa.exe [adresse du relais]   (wss://203.0.113.7:8443 par défaut ; ws://127.0.0.1:8443 pour un relais sur ce PC)
using PasserellePwa;

string relais = args.Length > 0 ? args[0].TrimEnd('/') : Passerelle.AdresseRelaisParDefaut;
using CancellationTokenSource arret = new();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; arret.Cancel(); };
Console.WriteLine(Passerelle.Presentation());
await Passerelle.TourneAsync(relais, arret.Token);
