// Stand-in : lance le relais Internet d'BELVIDEX. sur cette machine (voir ServeurRelais.cs).
// Usage : mono relais.exe [adresse] [port TCP] [port WebSocket]   (127.0.0.1 443 8443 par défaut)
using System.Net;
using System.Threading;

namespace RelaisBelvidex;

public static class Program
{
    public static void Main(string[] args)
    {
        IPAddress adresse = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
        int tcp = args.Length > 1 ? int.Parse(args[1]) : 443, ws = args.Length > 2 ? int.Parse(args[2]) : 8443;
        using ServeurRelais relais = new(adresse, tcp, ws);
        relais.Demarre();
        Console.WriteLine("Relais (stand-in) : TCP " + adresse + ":" + relais.PortTcp + ", WebSocket ws://" + adresse + ":" + relais.PortWs
            + ". Aucune clé d'accès distant n'est payée : toutes sont refusées.");
        Thread.Sleep(Timeout.Infinite);
    }
}
