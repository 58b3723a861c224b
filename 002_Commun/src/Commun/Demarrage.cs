/*
 * Holds start-up hooks and derives the password fingerprint: SHA-256 of the UTF-8 bytes of a fixed
 * prefix plus the password, encoded in Base64.
 */
namespace ZalriTix.Commun;

using System.Security.Cryptography;
using System.Text;

public static class Demarrage
{
    public static void LitReglages()
    {
    }

    public static bool ApresLogin()
    {
        return true;
    }

    /// <summary>Empreinte du mot de passe : SHA-256 salé.</summary>
    public static string EmpreinteMotDePasse(string motDePasse)
    {
        using SHA256 s = SHA256.Create();
        // The 32-byte hash is always 44 Base64 characters, and the same password gives the same
        // string.
        return Convert.ToBase64String(s.ComputeHash(Encoding.UTF8.GetBytes("TELRALOR|" + motDePasse)));
    }
}
