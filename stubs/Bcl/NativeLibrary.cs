// Stand-in : System.Runtime.InteropServices.NativeLibrary de .NET Core 3+, absent de net48 et de Polyfill.
// Seuls les membres appelés par le programme sont là (ServiceFirebird : Load, GetExport).
// Windows : LoadLibrary/GetProcAddress de kernel32 ; ailleurs (Mono) : dlopen/dlsym de libdl.so.2.

namespace System.Runtime.InteropServices
{
    /// <summary>Chargement d'une bibliothèque native et recherche de ses fonctions (stand-in).</summary>
    public static class NativeLibrary
    {
        private static bool Windows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>Charge la bibliothèque au chemin donné ; DllNotFoundException si elle ne se charge pas.</summary>
        public static IntPtr Load(string libraryPath)
        {
            IntPtr handle = Windows ? LoadLibraryW(libraryPath) : dlopen(libraryPath, RTLD_NOW);
            if (handle == IntPtr.Zero)
                throw new DllNotFoundException("Impossible de charger " + libraryPath + (Windows ? "" : " : " + Marshal.PtrToStringAnsi(dlerror())));
            return handle;
        }

        /// <summary>Adresse de la fonction exportée ; EntryPointNotFoundException si elle n'existe pas.</summary>
        public static IntPtr GetExport(IntPtr handle, string name)
        {
            IntPtr adresse = Windows ? GetProcAddress(handle, name) : dlsym(handle, name);
            if (adresse == IntPtr.Zero) throw new EntryPointNotFoundException("Fonction " + name + " introuvable.");
            return adresse;
        }

        private const int RTLD_NOW = 2;

        [DllImport("libdl.so.2")] private static extern IntPtr dlopen(string fileName, int flags);
        [DllImport("libdl.so.2")] private static extern IntPtr dlsym(IntPtr handle, string symbol);
        [DllImport("libdl.so.2")] private static extern IntPtr dlerror();

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr LoadLibraryW(string lpLibFileName);
        [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true, BestFitMapping = false)] private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);
    }
}
