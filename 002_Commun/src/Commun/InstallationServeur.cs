using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Bdd = ZalriTix.Commun.Bdd;

namespace ZalriTix.Commun;

/// <summary>Installation du serveur de données sur le PC serveur.
///
/// <para>Lancée en administrateur par <c>/installserveur</c> ; le déroulement est noté dans un
/// compte rendu, lu ensuite par le processus qui l'a demandée.</para></summary>
internal static class InstallationServeur
{
    /// <summary>Nom de l'instance du serveur.</summary>
    public const string Instance = "GARRANO";

    public const string NomServiceFirebird = "FirebirdServerGARRANO";

    /// <summary>Ligne posée tout à la fin : sert à reconnaître une installation qui s'est
    /// conclue.</summary>
    public const string Fin = "INSTALLATION TERMINEE";

    /// <summary>Compte rendu de l'installation.</summary>
    public static string FichierCompteRendu
        => System.IO.Path.Combine(Dossiers.RepDonneesCommun, "Installation_serveur.txt");

    /// <summary>
    /// Every failure, including a missing file, a refused password step or a service that never
    /// starts, ends in one "ERREUR :" line and skips the rest. Nothing is rethrown, so the report
    /// is the only result the calling process gets.
    /// </summary>
    public static void Installe()
    {
        try
        {
            Directory.CreateDirectory(Dossiers.RepDonneesCommun);
            // This overwrites the previous report, so it holds only this run's lines.
            File.WriteAllText(FichierCompteRendu,
                "Installation du PC serveur, " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + Environment.NewLine);

            string dossier = Bdd.DossierFirebirdEmbarque;
            string instsvc = System.IO.Path.Combine(dossier, "instsvc.exe");

            if (!File.Exists(instsvc))
            {
                throw new FileNotFoundException("Fichier Firebird absent : " + instsvc);
            }

            // Un Firebird déjà installé sur le PC (une autre instance, une ancienne version) : on
            // n'y touche pas.
            var autre = Services()
                .FirstOrDefault(s => s.ServiceName.StartsWith("FirebirdServer", StringComparison.OrdinalIgnoreCase)
                                     && !s.ServiceName.Equals(NomServiceFirebird, StringComparison.OrdinalIgnoreCase));

            // Le mot de passe est fixé d'abord : si Firebird refuse de le créer, le serveur demeure
            // tel qu'il était.
            string baseComptes = System.IO.Path.Combine(dossier, "security5.fdb");
            string modele = System.IO.Path.Combine(dossier, "security5.fdb.vierge");

            // Une base des comptes absente est remise depuis le modèle vierge gardé à côté.
            if (!File.Exists(baseComptes))
            {
                // The template is used only when the accounts database is missing. An existing
                // database is never overwritten.
                if (!File.Exists(modele))
                {
                    throw new FileNotFoundException(
                        "Fichier Firebird absent : " + baseComptes + ". Réinstallez le logiciel.");
                }

                File.Copy(modele, baseComptes);
                Note("Base des comptes du serveur remise (copie vierge).");
            }

            // This is read once, before anything changes. The same value decides the stop, the
            // restart after a failed password step and the removal.
            bool déjàInstallé = ServeurInstalle;

            if (déjàInstallé)
            {
                Commande(instsvc, "stop -n GARRANO", dossier);
            }

            Note("Mot de passe du serveur Firebird...");

            // A nonzero exit code, or -1 when the process could not start, counts as failure. The
            // service has only been stopped at this point, so restarting it restores the previous
            // state.
            if (Commande(ServiceLicence.Programme, ServiceLicence.Arguments("/initsysdba"), dossier) != 0)
            {
                // Le serveur, lui, n'avait rien de différent, on le relance sur ce qu'il était.
                if (déjàInstallé)
                {
                    Commande(instsvc, "start -n GARRANO", dossier);
                }

                throw new InvalidOperationException(
                    "Le mot de passe du serveur Firebird n'a pas pu être créé. Le serveur n'a pas été modifié.");
            }

            Note("Service du serveur Firebird...");

            if (déjàInstallé)
            {
                // The service is removed and installed again so that its registration is rebuilt
                // with automatic start. The exit codes of remove, install and start are ignored;
                // the wait below is what detects a failed start.
                Commande(instsvc, "remove -n GARRANO", dossier);
            }

            // Service en démarrage automatique, puis lancé.
            Commande(instsvc, "install -auto -n GARRANO", dossier);
            Commande(instsvc, "start -n GARRANO", dossier);

            // WaitForStatus throws after 30 s if the service is not running. The outer catch turns
            // that into an ERREUR line. On Mono the filter accepts the missing service manager
            // only when instsvc reports "running"; otherwise the exception goes to the outer
            // catch.
            using (System.ServiceProcess.ServiceController controleur = new(NomServiceFirebird))
            {
                try
                {
                    controleur.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running,
                                             TimeSpan.FromSeconds(30));
                }
                catch (NotImplementedException) when (EtatInstsvc().Contains("running"))
                {
                    // Mono : pas de gestionnaire des services Windows ; instsvc dit le serveur lancé.
                }
            }

            // The old rule is deleted first so that reruns do not pile up duplicate rules. The
            // error when no such rule exists is only noted in the report.
            Commande("netsh", "advfirewall firewall delete rule name=\"GARRANO Firebird\"", dossier);
            Commande("netsh",
                     "advfirewall firewall add rule name=\"GARRANO Firebird\" dir=in action=allow protocol=TCP localport="
                     + 3110, dossier);

            Note("Service de licence...");
            ServiceLicence.Installe();

            // This must stay the very last step. InstalleAvecAutorisation treats the run as
            // successful only when this line is present.
            Note(Fin);
        }
        catch (Exception e)
        {
            Note("ERREUR : " + e.Message);
        }
    }

    /// <summary>
    /// Writing the report is best effort. A failed write is dropped so that it never hides the
    /// error being reported.
    /// </summary>
    private static void Note(string texte)
    {
        try
        {
            File.AppendAllText(FichierCompteRendu,
                DateTime.Now.ToString("HH:mm:ss") + "  " + texte + Environment.NewLine);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns -1 when the process does not start. Standard output is read to the end before
    /// standard error.
    /// </summary>
    private static int Commande(string programme, string arguments, string dossier)
    {
        System.Diagnostics.ProcessStartInfo start = new(programme, arguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WorkingDirectory = dossier,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        using System.Diagnostics.Process? process = System.Diagnostics.Process.Start(start);

        if (process is null)
        {
            return -1;
        }

        string sortie = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit(60000);

        if (sortie.Trim() != "")
        {
            // Multi-line output is folded into a single report line. Any report line containing
            // "ERREUR", even command output, is later shown to the user.
            Note("  " + System.IO.Path.GetFileName(programme) + " " + arguments + " : " + sortie.Trim().Replace(Environment.NewLine, " / "));
        }

        return process.ExitCode;
    }

    /// <summary>
    /// Any failure while listing services counts as not installed.
    /// </summary>
    public static bool ServeurInstalle
    {
        get
        {
            try
            {
                return Services()
                    .Any(s => s.ServiceName.Equals(NomServiceFirebird, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>Les services du PC. Mono n'a pas de gestionnaire des services Windows : le seul connu est
    /// alors le serveur Firebird, si instsvc le dit installé.</summary>
    private static Service[] Services()
    {
        try
        {
            return System.ServiceProcess.ServiceController.GetServices().Select(s => new Service(s.ServiceName)).ToArray();
        }
        catch (NotImplementedException)
        {
            // Contains is case-sensitive here and needs the exact text "GARRANO IS installed".
            return EtatInstsvc().Contains(Instance + " IS installed") ? [new(NomServiceFirebird)] : [];
        }
    }

    private sealed record Service(string ServiceName);

    /// <summary>Ce que instsvc dit du serveur (installé, lancé) ; vide s'il ne répond pas.</summary>
    private static string EtatInstsvc()
    {
        try
        {
            System.Diagnostics.ProcessStartInfo start = new(System.IO.Path.Combine(Bdd.DossierFirebirdEmbarque, "instsvc.exe"), "query")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using System.Diagnostics.Process process = System.Diagnostics.Process.Start(start)!;
            string sortie = process.StandardOutput.ReadToEnd();
            process.WaitForExit(60000);
            return sortie;
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>Relance en administrateur, attend la fin, et vérifie que tout s'est bien passé ; le
    /// message d'erreur est rendu tel quel, prêt à montrer.</summary>
    public static string InstalleAvecAutorisation()
    {
        // The old report is deleted first so that a "Fin" line from an earlier run cannot pass for
        // success.
        try { File.Delete(FichierCompteRendu); }
        catch (Exception) { }

        Cursor.Current = Cursors.WaitCursor;

        try
        {
            ServiceLicence.RelanceEnAdministrateur("/installserveur");
        }
        finally
        {
            Cursor.Current = Cursors.Default;
        }

        string compteRendu = "";

        try
        {
            compteRendu = File.ReadAllText(FichierCompteRendu);
        }
        catch (Exception) { }

        // Success depends only on the report. A run that never started, for example because
        // elevation was declined, leaves no report and falls to the message below.
        if (compteRendu.Contains(Fin))
        {
            return "";
        }

        // Note writes lines ending in Environment.NewLine, so splitting on the same separator gets
        // back each noted line.
        string erreurs = string.Join(Environment.NewLine,
            compteRendu.Split(Environment.NewLine, StringSplitOptions.None).Where(l => l.Contains("ERREUR")));

        return erreurs != "" ? erreurs : "Installation annulée ou refusée par Windows.";
    }

    /// <summary>Réinstalle le serveur de ce PC, après confirmation de l'utilisateur.</summary>
    public static bool Repare()
    {
        if (!Outils.OuiNon(
                "Réparer le serveur de données de ce PC ?" + Environment.NewLine + Environment.NewLine
                + "À faire seulement sur le PC serveur de l'entreprise, celui qui garde les données." + Environment.NewLine
                + "Les données ne sont pas touchées : seuls le serveur et son mot de passe sont refaits."
                + Environment.NewLine + Environment.NewLine + "Windows va vous demander l'autorisation."))
        {
            return false;
        }

        string erreurs = InstalleAvecAutorisation();

        if (erreurs != "")
        {
            Outils.Erreur("La réparation du serveur n'a pas pu se faire." + Environment.NewLine
                          + Environment.NewLine + erreurs);

            return false;
        }

        // After the server and its password are rebuilt, the cached password is dropped and pooled
        // connections are cleared so that later connections are opened again.
        MotDePasseServeur.OublieCache();
        FirebirdSql.Data.FirebirdClient.FbConnection.ClearAllPools();

        Outils.Info("Le serveur de données est réparé.");

        return true;
    }

    /// <summary>Fixe le mot de passe du serveur ; 0 si tout s'est bien passé, 1 sinon, l'erreur
    /// étant notée au compte rendu.</summary>
    public static int InitialiseSysdba()
    {
        // The error goes to the same report with the "ERREUR" marker, so InstalleAvecAutorisation
        // shows it to the user.
        string erreur = MotDePasseServeur.Prepare();

        if (erreur != "")
        {
            Note("ERREUR (mot de passe) : " + erreur);
        }

        return erreur == "" ? 0 : 1;
    }
}
