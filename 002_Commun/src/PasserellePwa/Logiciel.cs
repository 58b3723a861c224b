/*
 * Exposes one compile-time constant string as the software's code.
 */
namespace PasserellePwa;
public static class Logiciel
{
    public const string Code = "PROJET";
}
